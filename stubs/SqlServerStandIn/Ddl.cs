// Stand-in for SQL Server (see README): CREATE / ALTER of tables, constraints and indexes, and
// CREATE / DROP of views, procedures, functions and triggers, with the errors SQL Server raises
// for them; the
// extended procedures and BACKUP DATABASE the program calls, over this machine's folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public sealed partial class Executor
    {
        private void RunDefinition(TSqlStatement statement)
        {
            switch (statement)
            {
                case CreateTableStatement create: CreateTable(create); break;
                case AlterTableAddTableElementStatement add: AlterTableAdd(add); break;
                case AlterTableAlterColumnStatement alter: AlterColumn(alter); break;
                case AlterTableDropTableElementStatement drop: AlterTableDrop(drop); break;
                case CreateIndexStatement index: CreateIndex(index); break;
                case DropObjectsStatement dropObjects: DropObjects(dropObjects); break;
                case ViewStatementBody view: DefineModule(view, view.SchemaObjectName, "V"); break;
                case ProcedureStatementBody proc: DefineModule(proc, proc.ProcedureReference.Name, "P"); break;
                case FunctionStatementBody func:
                    DefineModule(func, func.Name, func.ReturnType is ScalarFunctionReturnType ? "FN" : func.ReturnType is SelectFunctionReturnType ? "IF" : "TF");
                    break;
                case TriggerStatementBody trigger: DefineModule(trigger, trigger.Name, "TR"); break;
                default: throw Unsupported(statement);
            }
        }

        private static SqlError Exists(string name) => new SqlError(2714, "There is already an object named '" + name + "' in the database.");

        private string NewName(string prefix, Table table, string column = null)
        {
            string Part(string s) => s.Length > 8 ? s.Substring(0, 8) : s;
            return prefix + "__" + Part(table.Name) + "__" + (column == null ? "" : Part(column) + "__") + Database.NewObjectId().ToString("X8");
        }

        private void CheckFreeName(string schema, string name)
        {
            if (Database.FindAny(schema, name) != null)
                throw Exists(name);
        }

        // ── Tables ──────────────────────────────────────────────────────────

        private void CreateTable(CreateTableStatement create)
        {
            if (create.SelectStatement != null || create.AsNode || create.AsEdge)
                throw Unsupported(create);
            string schema = create.SchemaObjectName.SchemaIdentifier?.Value ?? "dbo";
            string name = create.SchemaObjectName.BaseIdentifier.Value;
            // Temporary tables are refused here, while SQL Server creates them in tempdb. CREATE
            // TABLE AS SELECT and graph node or edge tables, checked above, are refused the same
            // way.
            if (name.StartsWith("#"))
                throw Unsupported(create);
            CheckFreeName(schema, name);
            var table = new Table { ObjectId = Database.NewObjectId(), Schema = schema, Name = name };
            foreach (ColumnDefinition column in create.Definition.ColumnDefinitions)
                AddColumn(table, column, true);
            foreach (ConstraintDefinition constraint in create.Definition.TableConstraints)
                AddConstraint(table, constraint, null, true);
            Database.Objects.Add(table);
        }

        private void AddColumn(Table table, ColumnDefinition definition, bool creating)
        {
            string name = definition.ColumnIdentifier.Value;
            if (table.GetColumn(name) != null)
                throw new SqlError(2705, "Column names in each table must be unique. Column name '" + name + "' in table '" + table.Name + "' is specified more than once.");
            // Computed columns are refused here, though SQL Server accepts them.
            if (definition.ComputedColumnExpression != null || definition.DataType == null)
                throw Unsupported(definition);
            var column = new Column { Name = name, Type = DataType(definition.DataType) };
            if (definition.IdentityOptions != null)
            {
                column.Identity = true;
                column.Nullable = false;
                if (definition.IdentityOptions.IdentitySeed != null)
                    table.NextIdentity = column.IdentitySeed = Convert.ToInt64(Values.ToNumber(Eval(definition.IdentityOptions.IdentitySeed, null)));
                if (definition.IdentityOptions.IdentityIncrement != null)
                    column.IdentityIncrement = Convert.ToInt64(Values.ToNumber(Eval(definition.IdentityOptions.IdentityIncrement, null)));
            }
            foreach (var nullable in definition.Constraints.OfType<NullableConstraintDefinition>())
                column.Nullable = nullable.Nullable;
            bool keyColumn = definition.Constraints.OfType<UniqueConstraintDefinition>().Any(u => u.IsPrimaryKey);
            if (keyColumn && creating && !definition.Constraints.OfType<NullableConstraintDefinition>().Any())
                column.Nullable = false;

            int index = table.Columns.Count;
            table.Columns.Add(column);
            var filled = new List<object[]>();
            try
            {
                if (definition.DefaultConstraint != null)
                    AddDefault(table, column, definition.DefaultConstraint.ConstraintIdentifier?.Value, definition.DefaultConstraint.Expression);
                // Rows already there get the default (or the next identity), or NULL.
                foreach (object[] row in table.Rows)
                {
                    var grown = new object[table.Columns.Count];
                    Array.Copy(row, grown, row.Length);
                    if (column.Identity)
                    {
                        grown[index] = Values.ConvertTo(table.NextIdentity, column.Type);
                        table.NextIdentity += column.IdentityIncrement;
                    }
                    else
                        grown[index] = DefaultOf(column);
                    if (grown[index] == null && !column.Nullable)
                        throw new SqlError(4901, "ALTER TABLE only allows columns to be added that can contain nulls, or have a DEFAULT definition specified, or the column being added is an identity or timestamp column, or alternatively if none of the previous conditions are satisfied the table must be empty to allow addition of this column. Column '" + name + "' cannot be added to non-empty table '" + table.Name + "' because it does not satisfy these conditions.");
                    filled.Add(grown);
                }
                foreach (ConstraintDefinition constraint in definition.Constraints.Where(c => !(c is NullableConstraintDefinition)))
                    AddConstraint(table, constraint, name, creating);
            }
            catch
            {
                table.Columns.RemoveAt(index);
                throw;
            }
            for (int i = 0; i < filled.Count; i++)
                table.Rows[i] = filled[i];
        }

        private void AddConstraint(Table table, ConstraintDefinition constraint, string column, bool creating)
        {
            string name = constraint.ConstraintIdentifier?.Value;
            switch (constraint)
            {
                case UniqueConstraintDefinition key:
                {
                    var columns = key.Columns.Count > 0
                        ? key.Columns.Select(c => new IndexColumn { Name = c.Column.MultiPartIdentifier.Identifiers.Last().Value, Descending = c.SortOrder == SortOrder.Descending }).ToList()
                        : new List<IndexColumn> { new IndexColumn { Name = column } };
                    AddKey(table, name, columns, key.IsPrimaryKey, key.Clustered, creating);
                    break;
                }
                case ForeignKeyConstraintDefinition fk:
                {
                    var columns = fk.Columns.Count > 0 ? fk.Columns.Select(c => c.Value).ToList() : new List<string> { column };
                    AddForeignKey(table, name, columns, fk);
                    break;
                }
                case CheckConstraintDefinition check:
                    AddCheck(table, name, column, check.CheckCondition);
                    break;
                case DefaultConstraintDefinition def:
                {
                    string target = def.Column?.Value ?? column;
                    Column c = table.GetColumn(target) ?? throw new SqlError(1752, "Column '" + target + "' in table '" + table.Name + "' is invalid for creating a default constraint.");
                    AddDefault(table, c, name, def.Expression);
                    break;
                }
                default:
                    throw Unsupported(constraint);
            }
        }

        private void AddKey(Table table, string name, List<IndexColumn> columns, bool primary, bool? clustered, bool creating)
        {
            if (primary && table.PrimaryKey != null)
                throw new SqlError(1779, "Table '" + table.Name + "' already has a primary key defined on it.");
            name = name ?? NewName(primary ? "PK" : "UQ", table);
            CheckFreeName(table.Schema, name);
            foreach (IndexColumn c in columns)
            {
                Column col = table.GetColumn(c.Name) ?? throw new SqlError(1911, "Column name '" + c.Name + "' does not exist in the target table or view.");
                if (primary && col.Nullable)
                {
                    if (!creating)
                        throw new SqlError(8111, "Cannot define PRIMARY KEY constraint on nullable column in table '" + table.Name + "'.");
                    col.Nullable = false;
                }
            }
            bool isClustered = clustered ?? (primary && !table.Indexes.Any(i => i.Clustered));
            var index = new Index
            {
                Name = name, Unique = true, Clustered = isClustered, PrimaryKey = primary, UniqueConstraint = !primary, Keys = columns,
                Constraint = new KeyConstraint { ObjectId = Database.NewObjectId(), Schema = table.Schema, Name = name, IsPrimary = primary, Table = table }
            };
            AddIndex(table, index, false);
        }

        private void AddIndex(Table table, Index index, bool replace)
        {
            Index existing = table.Indexes.FirstOrDefault(i => Names.Equal(i.Name, index.Name));
            if (index.Clustered && table.Indexes.Any(i => i.Clustered && i != existing))
                throw new SqlError(1902, "Cannot create more than one clustered index on table '" + table.Schema + "." + table.Name + "'. Drop the existing clustered index '" + table.Indexes.First(i => i.Clustered).Name + "' before creating another.");
            int[] keys = index.Keys.Select(k => table.ColumnIndex(k.Name)).ToArray();
            if (index.Unique)
            {
                var seen = new HashSet<string>();
                foreach (object[] row in table.Rows)
                    if (!seen.Add(string.Join("\u0001", keys.Select(k => Values.ToText(row[k])?.ToUpperInvariant()))))
                        throw new SqlError(1505, "The CREATE UNIQUE INDEX statement terminated because a duplicate key was found for the object name '" + table.Schema + "." + table.Name + "' and the index name '" + index.Name + "'.");
            }
            index.IndexId = index.Clustered ? 1 : Math.Max(1, table.Indexes.Where(i => i != existing).Select(i => i.IndexId).DefaultIfEmpty(1).Max()) + 1;
            if (replace)
                table.Indexes[table.Indexes.IndexOf(existing)] = index;
            else
                table.Indexes.Add(index);
        }

        private void AddForeignKey(Table table, string name, List<string> columns, ForeignKeyConstraintDefinition fk)
        {
            name = name ?? NewName("FK", table, columns[0]);
            CheckFreeName(table.Schema, name);
            Table referenced = Database.Find<Table>(fk.ReferenceTableName.SchemaIdentifier?.Value, fk.ReferenceTableName.BaseIdentifier.Value)
                               ?? throw new SqlError(1767, "Foreign key '" + name + "' references invalid table '" + Text(fk.ReferenceTableName) + "'.");
            List<string> refColumns = fk.ReferencedTableColumns.Count > 0
                ? fk.ReferencedTableColumns.Select(c => c.Value).ToList()
                : referenced.PrimaryKey?.Keys.Select(k => k.Name).ToList() ?? new List<string>();
            foreach (string c in columns)
                if (table.GetColumn(c) == null)
                    throw new SqlError(1769, "Foreign key '" + name + "' references invalid column '" + c + "' in referencing table '" + table.Name + "'.");
            foreach (string c in refColumns)
                if (referenced.GetColumn(c) == null)
                    throw new SqlError(1770, "Foreign key '" + name + "' references invalid column '" + c + "' in referenced table '" + referenced.Name + "'.");
            bool keyed = referenced.Indexes.Any(i => i.Unique && i.Keys.Count == refColumns.Count && i.Keys.All(k => refColumns.Any(c => Names.Equal(c, k.Name))));
            if (!keyed || refColumns.Count != columns.Count)
                throw new SqlError(1776, "There are no primary or candidate keys in the referenced table '" + referenced.Schema + "." + referenced.Name + "' that match the referencing column list in the foreign key '" + name + "'.");
            var key = new ForeignKey
            {
                ObjectId = Database.NewObjectId(), Schema = table.Schema, Name = name, Table = table, Columns = columns.Select(c => table.GetColumn(c).Name).ToList(),
                Referenced = referenced, ReferencedColumns = refColumns.Select(c => referenced.GetColumn(c).Name).ToList(),
                DeleteAction = Action(fk.DeleteAction), UpdateAction = Action(fk.UpdateAction)
            };
            int[] own = key.Columns.Select(table.ColumnIndex).ToArray();
            int[] refs = key.ReferencedColumns.Select(referenced.ColumnIndex).ToArray();
            foreach (object[] row in table.Rows)
            {
                if (own.Any(i => row[i] == null)) continue;
                if (!referenced.Rows.Any(r => refs.Select((k, i) => Values.Compare(r[k], row[own[i]]) == 0).All(x => x)))
                    throw new SqlError(547, "The ALTER TABLE statement conflicted with the FOREIGN KEY constraint \"" + name + "\". The conflict occurred in database \"" + Database.Name + "\", table \"" + referenced.Schema + "." + referenced.Name + "\".");
            }
            table.ForeignKeys.Add(key);
        }

        private static string Action(DeleteUpdateAction action)
        {
            switch (action)
            {
                case DeleteUpdateAction.Cascade: return "CASCADE";
                case DeleteUpdateAction.SetNull: return "SET_NULL";
                case DeleteUpdateAction.SetDefault: return "SET_DEFAULT";
                default: return "NO_ACTION";
            }
        }

        private void AddCheck(Table table, string name, string column, BooleanExpression condition)
        {
            name = name ?? NewName("CK", table, column);
            CheckFreeName(table.Schema, name);
            var check = new CheckConstraint { ObjectId = Database.NewObjectId(), Schema = table.Schema, Name = name, Table = table, Column = column, Definition = "(" + Text(condition) + ")" };
            var relation = new Relation(table.Name) { Columns = table.Columns.Select(c => c.Name).ToArray(), Types = table.Columns.Select(c => c.Type).ToArray() };
            foreach (object[] row in table.Rows)
                if (Test(condition, new Env().With(table.Name, relation, row)) == false)
                    throw new SqlError(547, "The ALTER TABLE statement conflicted with the CHECK constraint \"" + name + "\". The conflict occurred in database \"" + Database.Name + "\", table \"" + table.Schema + "." + table.Name + "\".");
            table.Checks.Add(check);
        }

        private void AddDefault(Table table, Column column, string name, ScalarExpression expression)
        {
            if (column.Default != null)
                throw new SqlError(1781, "Column already has a DEFAULT bound to it.");
            name = name ?? NewName("DF", table, column.Name);
            CheckFreeName(table.Schema, name);
            // SQL Server keeps a default in parentheses, a number in two pairs: 0 is stored as ((0)).
            ScalarExpression inner = expression;
            while (inner is ParenthesisExpression p) inner = p.Expression;
            string text = Text(inner);
            bool number = inner is IntegerLiteral || inner is NumericLiteral || inner is UnaryExpression u && (u.Expression is IntegerLiteral || u.Expression is NumericLiteral);
            string definition = number ? "((" + text + "))" : "(" + text + ")";
            column.Default = new DefaultConstraint { ObjectId = Database.NewObjectId(), Schema = table.Schema, Name = name, Table = table, Column = column.Name, Definition = definition, Expression = text };
        }

        private void AlterTableAdd(AlterTableAddTableElementStatement add)
        {
            Table table = GetTable(add.SchemaObjectName);
            foreach (ColumnDefinition column in add.Definition.ColumnDefinitions)
                AddColumn(table, column, false);
            foreach (ConstraintDefinition constraint in add.Definition.TableConstraints)
                AddConstraint(table, constraint, null, false);
        }

        private void AlterColumn(AlterTableAlterColumnStatement alter)
        {
            Table table = GetTable(alter.SchemaObjectName);
            string name = alter.ColumnIdentifier.Value;
            int index = table.ColumnIndex(name);
            if (index < 0)
                throw new SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '" + name + "' does not exist in table '" + table.Name + "'.");
            if (alter.DataType == null)
                throw Unsupported(alter);
            Column column = table.Columns[index];
            SqlType type = DataType(alter.DataType);
            // Without NULL or NOT NULL the altered column allows nulls, as SQL Server does.
            bool nullable = alter.AlterTableAlterColumnOption != AlterTableAlterColumnOption.NotNull;
            // What SQL Server refuses to alter under an index or constraint: a primary key column
            // at all, an indexed column unless a varchar / nvarchar / varbinary only grows, a key
            // column of a foreign key, and the type of a column with a default.
            bool unchanged = type.ToString() == column.Type.ToString();
            bool grows = type.Name == column.Type.Name && (type.Name == "varchar" || type.Name == "nvarchar" || type.Name == "varbinary")
                         && (type.Length == -1 || (column.Type.Length != -1 && type.Length >= column.Type.Length));
            var dependents = new List<string>();
            foreach (Index i in table.Indexes.Where(i => i.Keys.Any(k => Names.Equal(k.Name, name)) || i.Includes.Any(c => Names.Equal(c, name))))
                if (i.PrimaryKey ? !unchanged || nullable : !unchanged && !grows)
                    dependents.Add(i.Name);
            if (!unchanged)
                dependents.AddRange(table.ForeignKeys.Where(f => f.Columns.Any(c => Names.Equal(c, name)))
                    .Concat(Database.Tables.SelectMany(t => t.ForeignKeys).Where(f => f.Referenced == table && f.ReferencedColumns.Any(c => Names.Equal(c, name))))
                    .Select(f => f.Name));
            if (column.Default != null && type.Name != column.Type.Name)
                dependents.Add(column.Default.Name);
            if (dependents.Count > 0)
            {
                foreach (string d in dependents)
                    Print("The object '" + d + "' is dependent on column '" + name + "'.", 5074, 16);
                throw new SqlError(4922, "ALTER TABLE ALTER COLUMN " + name + " failed because one or more objects access this column.");
            }
            var converted = new List<object>();
            foreach (object[] row in table.Rows)
            {
                if (row[index] == null && !nullable)
                    throw new SqlError(515, "Cannot insert the value NULL into column '" + name + "', table '" + Database.Name + "." + table.Schema + "." + table.Name + "'; column does not allow nulls. UPDATE fails.");
                converted.Add(Values.ConvertTo(row[index], type, name));
            }
            for (int i = 0; i < table.Rows.Count; i++)
                table.Rows[i][index] = converted[i];
            column.Type = type;
            column.Nullable = nullable;
        }

        private void AlterTableDrop(AlterTableDropTableElementStatement drop)
        {
            Table table = GetTable(drop.SchemaObjectName);
            foreach (AlterTableDropTableElement element in drop.AlterTableDropTableElements)
            {
                string name = element.Name.Value;
                // Dropping a column is refused here, though SQL Server allows ALTER TABLE DROP
                // COLUMN.
                if (element.TableElementType != TableElementType.Constraint && element.TableElementType != TableElementType.NotSpecified)
                    throw Unsupported(element);
                Index key = table.Indexes.FirstOrDefault(i => i.Constraint != null && Names.Equal(i.Name, name));
                ForeignKey fk = table.ForeignKeys.FirstOrDefault(f => Names.Equal(f.Name, name));
                CheckConstraint check = table.Checks.FirstOrDefault(c => Names.Equal(c.Name, name));
                Column withDefault = table.Columns.FirstOrDefault(c => c.Default != null && Names.Equal(c.Default.Name, name));
                if (key != null)
                {
                    ForeignKey referencing = Database.Tables.SelectMany(t => t.ForeignKeys).FirstOrDefault(f => f.Referenced == table &&
                        f.ReferencedColumns.Count == key.Keys.Count && f.ReferencedColumns.All(c => key.Keys.Any(k => Names.Equal(k.Name, c))));
                    if (referencing != null)
                    {
                        Print("The constraint '" + name + "' is being referenced by table '" + referencing.Table.Name + "', foreign key constraint '" + referencing.Name + "'.", 3725, 16);
                        throw new SqlError(3727, "Could not drop constraint. See previous errors.");
                    }
                    table.Indexes.Remove(key);
                }
                else if (fk != null) table.ForeignKeys.Remove(fk);
                else if (check != null) table.Checks.Remove(check);
                else if (withDefault != null) withDefault.Default = null;
                else if (!element.IsIfExists)
                {
                    Print("'" + name + "' is not a constraint.", 3728, 16);
                    throw new SqlError(3727, "Could not drop constraint. See previous errors.");
                }
            }
        }

        // ── Indexes ─────────────────────────────────────────────────────────

        private void CreateIndex(CreateIndexStatement create)
        {
            Table table = GetTable(create.OnName);
            bool dropExisting = create.IndexOptions.OfType<IndexStateOption>().Any(o => o.OptionKind == IndexOptionKind.DropExisting && o.OptionState == OptionState.On);
            Index existing = table.Indexes.FirstOrDefault(i => Names.Equal(i.Name, create.Name.Value));
            if (existing != null && !dropExisting)
                throw new SqlError(1913, "The operation failed because an index or statistics with name '" + create.Name.Value + "' already exists on table '" + table.Schema + "." + table.Name + "'.");
            if (existing == null && dropExisting)
                throw new SqlError(7999, "Could not find any index named '" + create.Name.Value + "' for table '" + table.Name + "'.");
            var index = new Index
            {
                Name = create.Name.Value, Unique = create.Unique, Clustered = create.Clustered == true,
                Filter = create.FilterPredicate == null ? null : "(" + Text(create.FilterPredicate) + ")",
                Keys = create.Columns.Select(c => new IndexColumn { Name = c.Column.MultiPartIdentifier.Identifiers.Last().Value, Descending = c.SortOrder == SortOrder.Descending }).ToList(),
                Includes = create.IncludeColumns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList()
            };
            foreach (string column in index.Keys.Select(k => k.Name).Concat(index.Includes))
                if (table.GetColumn(column) == null)
                    throw new SqlError(1911, "Column name '" + column + "' does not exist in the target table or view.");
            if (existing?.Constraint != null)
            {
                // Rebuilding a key's index keeps its constraint, as long as it stays unique.
                if (!index.Unique)
                    throw new SqlError(1907, "Cannot recreate index '" + index.Name + "'. The new index definition does not match the constraint being enforced by the existing index.");
                index.Constraint = existing.Constraint;
                index.PrimaryKey = existing.PrimaryKey;
                index.UniqueConstraint = existing.UniqueConstraint;
            }
            AddIndex(table, index, existing != null);
        }

        // ── Views, procedures, functions, triggers ──────────────────────────

        private void DefineModule(TSqlStatement statement, SchemaObjectName name, string code)
        {
            string schema = name.SchemaIdentifier?.Value ?? "dbo";
            bool alter = statement.GetType().Name.StartsWith("Alter");
            bool createOrAlter = statement.GetType().Name.StartsWith("CreateOrAlter");
            Module existing = Database.AllObjects().OfType<Module>().FirstOrDefault(m => Names.Equal(m.Name, name.BaseIdentifier.Value) && Names.Equal(m.Schema, schema));
            if (existing == null && Database.FindAny(schema, name.BaseIdentifier.Value) != null)
                throw Exists(name.BaseIdentifier.Value);
            if (existing != null && !alter && !createOrAlter)
                throw Exists(name.BaseIdentifier.Value);
            if (existing == null && alter)
                throw new SqlError(208, "Invalid object name '" + Text(name) + "'.");

            var module = new Module
            {
                ObjectId = existing?.ObjectId ?? Database.NewObjectId(), Schema = schema, Name = name.BaseIdentifier.Value,
                Code = code, Definition = Text(statement)
            };
            // WITH ENCRYPTION hides the text: sys.sql_modules gives NULL for it.
            if ((statement as ViewStatementBody)?.ViewOptions.Any(o => o.OptionKind == ViewOptionKind.Encryption) == true
                || (statement as ProcedureStatementBody)?.Options.Any(o => o.OptionKind == ProcedureOptionKind.Encryption) == true
                || (statement as FunctionStatementBody)?.Options.Any(o => o.OptionKind == FunctionOptionKind.Encryption) == true
                || (statement as TriggerStatementBody)?.Options.Any(o => o.OptionKind == TriggerOptionKind.Encryption) == true)
                module.Definition = null;
            if (statement is ProcedureStatementBodyBase routine)
                foreach (ProcedureParameter p in routine.Parameters)
                    module.Parameters.Add(new Parameter { Name = p.VariableName.Value, Type = DataType(p.DataType), Output = p.Modifier == ParameterModifier.Output });
            if (statement is ViewStatementBody view)
                CheckReferencedTables(view.SelectStatement);
            if (statement is TriggerStatementBody trigger)
            {
                module.Parent = Database.Find<Table>(trigger.TriggerObject.Name.SchemaIdentifier?.Value, trigger.TriggerObject.Name.BaseIdentifier.Value)
                    ?? throw new SqlError(8197, "The object '" + Text(trigger.TriggerObject.Name) + "' does not exist or is invalid for this operation.");
                module.InsteadOf = trigger.TriggerType == TriggerType.InsteadOf;
                foreach (TriggerAction action in trigger.TriggerActions)
                    module.Events.Add(action.TriggerActionType.ToString().ToUpperInvariant());
                if (existing != null) module.Parent.Triggers.Remove(existing);
                module.Parent.Triggers.Add(module);
                return;
            }
            if (existing != null)
                Database.Objects[Database.Objects.IndexOf(existing)] = module;
            else
                Database.Objects.Add(module);
        }

        /// <summary>A view is bound to its tables when created: a missing one is error 208.</summary>
        private void CheckReferencedTables(TSqlFragment select)
        {
            var finder = new TableFinder();
            select.Accept(finder);
            foreach (SchemaObjectName name in finder.Names)
                Resolve(name);
        }

        private sealed class TableFinder : TSqlFragmentVisitor
        {
            public readonly List<SchemaObjectName> Names = new List<SchemaObjectName>();
            public override void Visit(NamedTableReference node) => Names.Add(node.SchemaObject);
        }

        private void DropObjects(DropObjectsStatement drop)
        {
            string code, typeName;
            switch (drop)
            {
                case DropViewStatement _: code = "V"; typeName = "view"; break;
                case DropProcedureStatement _: code = "P"; typeName = "procedure"; break;
                case DropFunctionStatement _: code = "F*"; typeName = "function"; break;
                case DropTriggerStatement _: code = "TR"; typeName = "trigger"; break;
                // DROP TABLE and drops of other object kinds are refused here, though SQL Server
                // carries them out.
                default: throw Unsupported(drop);
            }
            foreach (SchemaObjectName name in drop.Objects)
            {
                SchemaObject o = Database.AllObjects().FirstOrDefault(x => Names.Equal(x.Name, name.BaseIdentifier.Value) &&
                    (name.SchemaIdentifier == null || Names.Equal(x.Schema, name.SchemaIdentifier.Value)) &&
                    (code == "F*" ? x.TypeCode == "FN" || x.TypeCode == "IF" || x.TypeCode == "TF" : x.TypeCode == code));
                if (o == null)
                {
                    if (drop.IsIfExists) continue;
                    throw new SqlError(3701, "Cannot drop the " + typeName + " '" + Text(name) + "', because it does not exist or you do not have permission.", 11);
                }
                if (o is Module m && m.Parent != null)
                    m.Parent.Triggers.Remove(m);
                else
                    Database.Objects.Remove(o);
            }
        }

        // ── Extended procedures and BACKUP, over this machine's folders ─────

        /// <summary>
        /// Windows paths map onto this machine as SQL Server on Linux maps them: C:\ is /, and \ is /.
        /// Another drive letter does not exist here.
        /// </summary>
        public static string LocalPath(string path)
        {
            if (path == null) return null;
            if (path.Length >= 2 && path[1] == ':')
                return char.ToUpperInvariant(path[0]) == 'C' ? "/" + path.Substring(2).Replace('\\', '/').TrimStart('/') : null;
            return path.Replace('\\', '/');
        }

        public static string WindowsPath(string local) => "C:" + local.Replace('/', '\\');

        private void ExtendedProcedure(string name, IList<ExecuteParameter> parameters)
        {
            object Arg(int i) => i < parameters.Count ? Eval(parameters[i].ParameterValue, null) : null;
            switch (name.ToLowerInvariant())
            {
                case "xp_fixeddrives":
                {
                    var rs = new ResultSet();
                    rs.Columns.Add(new ResultColumn { Name = "drive", Type = SqlType.NVarChar });
                    rs.Columns.Add(new ResultColumn { Name = "MB free", Type = SqlType.Int });
                    // Only drive C is reported, with the free space of this machine's root folder.
                    // SQL Server lists every fixed drive of its host.
                    rs.Rows.Add(new object[] { "C", (int)Math.Min(int.MaxValue, new DriveInfo("/").AvailableFreeSpace / (1024 * 1024)) });
                    _output.Items.Add(rs);
                    break;
                }
                case "xp_dirtree":
                {
                    string local = LocalPath(Values.ToText(Arg(0)));
                    int depth = parameters.Count > 1 ? Convert.ToInt32(Values.ToNumber(Arg(1))) : 0;
                    bool files = parameters.Count > 2 && Values.ToNumber(Arg(2)) != 0;
                    var rs = new ResultSet();
                    rs.Columns.Add(new ResultColumn { Name = "subdirectory", Type = SqlType.NVarChar });
                    rs.Columns.Add(new ResultColumn { Name = "depth", Type = SqlType.Int });
                    if (files) rs.Columns.Add(new ResultColumn { Name = "file", Type = SqlType.Int });
                    if (local != null && Directory.Exists(local))
                        DirTree(rs, local, 1, depth <= 0 ? int.MaxValue : depth, files);
                    _output.Items.Add(rs);
                    break;
                }
                case "xp_instance_regread":
                {
                    // Only the default backup folder is known; it is the stand-in's own folder.
                    ExecuteParameter output = parameters.FirstOrDefault(p => p.IsOutput);
                    // Any value name other than BackupDirectory yields NULL here, whatever the
                    // registry holds. SQL Server reads the value named by the root, key and value
                    // arguments.
                    string value = Names.Equal(Values.ToText(Arg(2)), "BackupDirectory") && _engine.State.BackupDirectory != null
                        ? WindowsPath(_engine.State.BackupDirectory) : null;
                    if (output?.ParameterValue is VariableReference v)
                        SetVariable(v.Name, value);
                    break;
                }
                default:
                    // Every extended procedure other than the three above fails with 2812 here,
                    // even ones that SQL Server provides.
                    throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
            }
        }

        private static void DirTree(ResultSet rs, string folder, int level, int maxDepth, bool files)
        {
            IEnumerable<string> entries;
            try { entries = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList(); }
            catch (UnauthorizedAccessException) { return; }
            foreach (string dir in entries)
            {
                rs.Rows.Add(files ? new object[] { Path.GetFileName(dir), level, 0 } : new object[] { Path.GetFileName(dir), level });
                if (level < maxDepth)
                    DirTree(rs, dir, level + 1, maxDepth, files);
            }
            if (files)
                foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    rs.Rows.Add(new object[] { Path.GetFileName(file), level, 1 });
        }

        private void Backup(BackupDatabaseStatement backup)
        {
            string dbName = backup.DatabaseName.Identifier?.Value ?? Values.ToText(Eval(backup.DatabaseName.ValueExpression, null));
            Database db = _engine.State.GetDatabase(dbName)
                          ?? throw new SqlError(911, "Database '" + dbName + "' does not exist. Make sure that the name is entered correctly.");
            // Only a single DISK device is accepted here. SQL Server can also stripe a backup over
            // several devices and write to URL or TAPE.
            if (backup.Devices.Count != 1 || backup.Devices[0].DeviceType != DeviceType.Disk)
                throw Unsupported(backup);
            string path = Values.ToText(Eval(backup.Devices[0].PhysicalDevice, null));
            string local = LocalPath(path);
            if (local == null || !Directory.Exists(Path.GetDirectoryName(local)))
            {
                // The message always cites operating system error 3, whatever made the path
                // unusable, including a drive letter other than C.
                Print("Cannot open backup device '" + path + "'. Operating system error 3(The system cannot find the path specified.).", 3201, 16);
                throw new SqlError(3013, "BACKUP DATABASE is terminating abnormally.");
            }
            int stats = 0;
            // Only STATS is read. Options such as INIT, FORMAT or COMPRESSION are ignored, and the
            // file is always overwritten (FileMode.Create), while SQL Server by default appends a
            // new backup set to an existing file.
            foreach (BackupOption option in backup.Options)
                if (option.OptionKind == BackupOptionKind.Stats)
                    stats = option.Value == null ? 10 : Convert.ToInt32(Values.ToNumber(Eval(option.Value, null)));

            // The file holds the database as the stand-in keeps it, behind a readable header.
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var file = new FileStream(local, FileMode.Create, FileAccess.Write))
            {
                byte[] header = System.Text.Encoding.ASCII.GetBytes("SQL Server stand-in backup of " + db.Name + "\n");
                file.Write(header, 0, header.Length);
                formatter.Serialize(file, db);
            }
            if (stats > 0)
                for (int percent = stats; percent <= 100; percent += stats)
                    Print(percent + " percent processed.", 3211);
            // The page count comes from the output file's size in 8 KB steps; for example, a
            // 20000-byte file gives 20000 / 8192 + 1 = 3 pages. The time and rate printed below
            // are fixed, while SQL Server reports the pages it copied and the time it measured.
            long pages = Math.Max(1, new FileInfo(local).Length / 8192 + 1);
            Print("Processed " + pages + " pages for database '" + db.Name + "', file '" + db.Name + "' on file 1.", 4035);
            Print("BACKUP DATABASE successfully processed " + pages + " pages in 0.010 seconds (1.000 MB/sec).", 3014);
        }
    }
}
