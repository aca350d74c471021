// Stand-in for SQL Server (see README): sessions and the statements a batch holds, parsed with
// ScriptDom and run against the in-memory server state: logins, databases, DDL, INSERT, IF /
// BEGIN..END, DECLARE / SET / SELECT @v, PRINT, EXEC('...') and the extended procedures.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public sealed class Message
    {
        public int Number;
        public byte State = 1;
        public byte Class;
        public string Text;
    }

    public sealed class RowCount
    {
        public long Count;
        public bool Counted;
    }

    /// <summary>What a batch sends back, in order: result sets, messages and row counts.</summary>
    public sealed class Output
    {
        public readonly List<object> Items = new List<object>();
    }

    public sealed class Engine
    {
        public readonly ServerState State = new ServerState();

        /// <summary>Runs a setup script (logins, databases, objects, rows) as sa would.</summary>
        public void RunScript(string sql)
        {
            var session = new Session(this) { LoggedIn = true };
            session.Execute(sql, null, new Output());
        }

        public static TSqlScript Parse(string sql)
        {
            var parser = new TSql160Parser(true);
            var fragment = parser.Parse(new StringReader(sql), out IList<ParseError> errors);
            if (errors.Count > 0)
                throw new SqlError(102, errors[0].Message + " (line " + errors[0].Line + ")", 15);
            return (TSqlScript)fragment;
        }
    }

    public sealed class Session
    {
        private readonly Engine _engine;
        private List<Database> _snapshot;
        private string _database = "master";
        public bool LoggedIn;
        public bool NoCount;
        public long TransactionId;

        public Session(Engine engine)
        {
            _engine = engine;
        }

        public Database Database => _engine.State.GetDatabase(_database) ?? _engine.State.GetDatabase("master");
        public bool InTransaction => _snapshot != null;

        public void Use(string name)
        {
            if (_engine.State.GetDatabase(name) == null)
                throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            _database = _engine.State.GetDatabase(name).Name;
        }

        public void Login(string user, string password, string database)
        {
            lock (_engine.State.Lock)
            {
                Login login = _engine.State.Logins.FirstOrDefault(l => Names.Equal(l.Name, user));
                if (login == null || login.Password != password)
                    throw new SqlError(18456, "Login failed for user '" + user + "'.", 14);
                string name = string.IsNullOrEmpty(database) ? login.DefaultDatabase : database;
                if (_engine.State.GetDatabase(name) == null)
                    throw new SqlError(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.", 11);
                _database = _engine.State.GetDatabase(name).Name;
                LoggedIn = true;
            }
        }

        public void Execute(string sql, Dictionary<string, object> parameters, Output output)
        {
            if (!LoggedIn)
                throw new SqlError(18456, "Login failed.", 14);
            TSqlScript script = Engine.Parse(sql);
            // One lock over the whole server state runs every batch of every session one at a
            // time, whereas SQL Server runs sessions' statements concurrently.
            lock (_engine.State.Lock)
            {
                foreach (TSqlBatch batch in script.Batches)
                    new Executor(_engine, this, sql, output, parameters).Run(batch.Statements);
            }
        }

        // Transactions keep a copy of every database taken at BEGIN; ROLLBACK puts it back.
        public void BeginTransaction()
        {
            lock (_engine.State.Lock)
            {
                // A second BEGIN inside an open transaction fails here with 3902, unlike SQL
                // Server, which accepts it and raises @@TRANCOUNT.
                if (_snapshot != null)
                    throw new SqlError(3902, "The stand-in does not nest transactions.");
                _snapshot = _engine.State.Snapshot();
                TransactionId++;
            }
        }

        public void Commit()
        {
            if (_snapshot == null)
                throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            _snapshot = null;
        }

        public void Rollback()
        {
            lock (_engine.State.Lock)
            {
                if (_snapshot == null)
                    throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                // Rollback puts back the whole server's database list as taken at BEGIN, so work
                // by other sessions since then is undone too, whereas SQL Server undoes only this
                // transaction's own changes; logins are outside the snapshot and stay as they are.
                _engine.State.Databases = _snapshot;
                _snapshot = null;
            }
        }

        /// <summary>A connection closed inside a transaction rolls it back.</summary>
        public void Close()
        {
            if (_snapshot != null)
                Rollback();
        }
    }

    public sealed partial class Executor
    {
        private readonly Engine _engine;
        private readonly Session _session;
        private readonly string _sql;
        private readonly Output _output;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SqlType> _variableTypes = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);

        public Executor(Engine engine, Session session, string sql, Output output, Dictionary<string, object> parameters)
        {
            _engine = engine;
            _session = session;
            _sql = sql;
            _output = output;
            if (parameters != null)
                foreach (var p in parameters)
                    _variables[p.Key] = p.Value;
        }

        private Database Database => _session.Database;

        private string Text(TSqlFragment f) => _sql.Substring(f.StartOffset, f.FragmentLength);

        public void Run(IEnumerable<TSqlStatement> statements)
        {
            foreach (TSqlStatement statement in statements)
                Run(statement);
        }

        private object GetVariable(string name)
        {
            if (!_variables.TryGetValue(name, out object v))
                throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            return v;
        }

        private void SetVariable(string name, object value)
        {
            if (!_variables.ContainsKey(name))
                throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
            _variables[name] = _variableTypes.TryGetValue(name, out SqlType t) ? Values.ConvertTo(value, t) : value;
        }

        private void Print(string text, int number = 0, byte cls = 0)
        {
            _output.Items.Add(new Message { Number = number, Class = cls, Text = text ?? "" });
        }

        private void Done(long count)
        {
            _output.Items.Add(new RowCount { Count = count, Counted = !_session.NoCount });
        }

        private void Run(TSqlStatement statement)
        {
            switch (statement)
            {
                case SelectStatement select:
                {
                    if (select.Into != null || select.WithCtesAndXmlNamespaces != null)
                        throw Unsupported(select);
                    QueryExpression query = select.QueryExpression;
                    while (query is QueryParenthesisExpression p) query = p.QueryExpression;
                    if (!(query is QuerySpecification spec))
                        throw Unsupported(query);
                    ResultSet rs = Select(spec, null);
                    if (rs != null)
                        _output.Items.Add(rs);
                    break;
                }
                case IfStatement ifs:
                    if (Test(ifs.Predicate, null) == true)
                        Run(ifs.ThenStatement);
                    else if (ifs.ElseStatement != null)
                        Run(ifs.ElseStatement);
                    break;
                case BeginEndBlockStatement block:
                    Run(block.StatementList.Statements);
                    break;
                case PrintStatement print:
                    Print(Values.ToText(Eval(print.Expression, null)));
                    break;
                case DeclareVariableStatement declare:
                    foreach (DeclareVariableElement d in declare.Declarations)
                    {
                        SqlType type = DataType(d.DataType);
                        _variableTypes[d.VariableName.Value] = type;
                        _variables[d.VariableName.Value] = d.Value == null ? null : Values.ConvertTo(Eval(d.Value, null), type);
                    }
                    break;
                case SetVariableStatement set:
                    SetVariable(set.Variable.Name, Eval(set.Expression, null));
                    break;
                case PredicateSetStatement predicate:
                    // Session options are accepted; NOCOUNT is the one the replies depend on.
                    if ((predicate.Options & SetOptions.NoCount) != 0)
                        _session.NoCount = predicate.IsOn;
                    break;
                case UseStatement use:
                    _session.Use(use.DatabaseName.Value);
                    break;
                case ExecuteStatement exec:
                    Execute(exec);
                    break;
                case CreateLoginStatement login:
                    CreateLogin(login);
                    break;
                case CreateDatabaseStatement db:
                    if (_engine.State.GetDatabase(db.DatabaseName.Value) != null)
                        throw new SqlError(1801, "Database '" + db.DatabaseName.Value + "' already exists. Choose a different database name.");
                    _engine.State.Databases.Add(new Database { Id = _engine.State.Databases.Max(d => d.Id) + 1, Name = db.DatabaseName.Value });
                    break;
                case InsertStatement insert:
                    Insert(insert);
                    break;
                case BackupDatabaseStatement backup:
                    Backup(backup);
                    break;
                default:
                    RunDefinition(statement);
                    break;
            }
        }

        private void CreateLogin(CreateLoginStatement login)
        {
            if (!(login.Source is PasswordCreateLoginSource source))
                throw Unsupported(login);
            if (_engine.State.Logins.Any(l => Names.Equal(l.Name, login.Name.Value)))
                throw new SqlError(15025, "The server principal '" + login.Name.Value + "' already exists.");
            var created = new Login { Name = login.Name.Value, Password = source.Password.Value };
            foreach (var option in source.Options.OfType<IdentifierPrincipalOption>())
                if (option.OptionKind == PrincipalOptionKind.DefaultDatabase)
                    created.DefaultDatabase = option.Identifier.Value;
            _engine.State.Logins.Add(created);
        }

        /// <summary>EXEC('...' + @v) runs the text as a batch of its own; EXEC proc runs an extended procedure.</summary>
        private void Execute(ExecuteStatement exec)
        {
            ExecutableEntity entity = exec.ExecuteSpecification.ExecutableEntity;
            if (entity is ExecutableStringList list)
            {
                string text = string.Concat(list.Strings.Select(s => Values.ToText(Eval(s, null))));
                TSqlScript script = Engine.Parse(text);
                foreach (TSqlBatch batch in script.Batches)
                    new Executor(_engine, _session, text, _output, null).Run(batch.Statements);
                return;
            }
            if (entity is ExecutableProcedureReference proc && proc.ProcedureReference.ProcedureReference != null)
            {
                string name = proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
                ExtendedProcedure(name, proc.Parameters);
                return;
            }
            throw Unsupported(exec);
        }

        public SqlType DataType(DataTypeReference reference)
        {
            string name = reference.Name.BaseIdentifier.Value.ToLowerInvariant();
            var parameters = (reference as ParameterizedDataTypeReference)?.Parameters ?? new List<Literal>();
            int Param(int i) => parameters.Count > i ? (parameters[i] is MaxLiteral ? -1 : int.Parse(parameters[i].Value)) : -2;
            if (name == "sysname")
                return new SqlType("nvarchar", 128);
            if (name.EndsWith("char") || name.EndsWith("binary"))
                return new SqlType(name, Param(0) == -2 ? 1 : Param(0));
            if (name == "decimal" || name == "numeric")
                return new SqlType(name, 0, Param(0) == -2 ? 18 : Param(0), Param(1) == -2 ? 0 : Param(1));
            return new SqlType(name);
        }

        /// <summary>A table, catalog view or view-less name of the FROM clause.</summary>
        private Relation Resolve(SchemaObjectName name)
        {
            Database db = Database;
            if (name.DatabaseIdentifier != null)
                db = _engine.State.GetDatabase(name.DatabaseIdentifier.Value)
                     ?? throw new SqlError(208, "Invalid object name '" + Text(name) + "'.");
            string schema = name.SchemaIdentifier?.Value;
            Relation view = Catalog.View(_engine.State, db, schema, name.BaseIdentifier.Value);
            if (view != null)
                return view;
            Table table = db.Find<Table>(schema, name.BaseIdentifier.Value)
                          ?? throw new SqlError(208, "Invalid object name '" + Text(name) + "'.");
            var relation = new Relation(table.Name) { Columns = table.Columns.Select(c => c.Name).ToArray(), Types = table.Columns.Select(c => c.Type).ToArray() };
            relation.Rows.AddRange(table.Rows);
            return relation;
        }

        private Table GetTable(SchemaObjectName name)
        {
            Database db = name.DatabaseIdentifier == null ? Database : _engine.State.GetDatabase(name.DatabaseIdentifier.Value);
            Table t = db?.Find<Table>(name.SchemaIdentifier?.Value, name.BaseIdentifier.Value);
            if (t == null)
                throw new SqlError(4902, "Cannot find the object \"" + Text(name) + "\" because it does not exist or you do not have permissions.");
            return t;
        }

        // ── INSERT ──────────────────────────────────────────────────────────

        private void Insert(InsertStatement insert)
        {
            InsertSpecification spec = insert.InsertSpecification;
            if (!(spec.Target is NamedTableReference target) || !(spec.InsertSource is ValuesInsertSource source))
                throw Unsupported(insert);
            Table table;
            try { table = GetTable(target.SchemaObject); }
            catch (SqlError) { throw new SqlError(208, "Invalid object name '" + Text(target.SchemaObject) + "'."); }
            List<int> columns = spec.Columns.Count == 0
                ? Enumerable.Range(0, table.Columns.Count).Where(i => !table.Columns[i].Identity).ToList()
                : spec.Columns.Select(c =>
                {
                    int i = table.ColumnIndex(c.MultiPartIdentifier.Identifiers.Last().Value);
                    if (i < 0) throw InvalidColumn(c);
                    return i;
                }).ToList();
            int count = 0;
            foreach (RowValue rowValue in source.RowValues)
            {
                // A count mismatch in either direction gives error 110 with the fewer-columns
                // text, whereas SQL Server raises 109 when the column list is longer than the
                // values.
                if (rowValue.ColumnValues.Count != columns.Count)
                    throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 15);
                var row = new object[table.Columns.Count];
                var given = new bool[table.Columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    Column c = table.Columns[columns[i]];
                    if (c.Identity)
                        throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + table.Name + "' when IDENTITY_INSERT is set to OFF.");
                    row[columns[i]] = rowValue.ColumnValues[i] is DefaultLiteral ? DefaultOf(c) : Values.ConvertTo(Eval(rowValue.ColumnValues[i], null), c.Type, c.Name);
                    given[columns[i]] = true;
                }
                // Rows are stored one at a time, so when a later row of a multi-row VALUES list
                // fails, the earlier rows stay in the table, unlike SQL Server, where the whole
                // INSERT statement fails and adds none.
                AddRow(table, row, given);
                count++;
            }
            Done(count);
        }

        private object DefaultOf(Column c)
        {
            if (c.Default == null) return null;
            var expr = new TSql160Parser(true).ParseExpression(new StringReader(c.Default.Expression), out IList<ParseError> errors);
            return Values.ConvertTo(new Executor(_engine, _session, c.Default.Expression, _output, null).Eval(expr, null), c.Type);
        }

        /// <summary>Fills identities and defaults, then checks what SQL Server checks on INSERT.</summary>
        private void AddRow(Table table, object[] row, bool[] given)
        {
            for (int i = 0; i < table.Columns.Count; i++)
            {
                Column c = table.Columns[i];
                if (c.Identity)
                {
                    row[i] = Values.ConvertTo(table.NextIdentity, c.Type);
                    table.NextIdentity += c.IdentityIncrement;
                }
                else if (!given[i])
                    row[i] = DefaultOf(c);
                if (row[i] == null && !c.Nullable)
                    throw new SqlError(515, "Cannot insert the value NULL into column '" + c.Name + "', table '" + Database.Name + "." + table.Schema + "." + table.Name + "'; column does not allow nulls. INSERT fails.");
            }
            foreach (Index index in table.Indexes.Where(ix => ix.Unique))
            {
                int[] keys = index.Keys.Select(k => table.ColumnIndex(k.Name)).ToArray();
                if (table.Rows.Any(r => keys.All(k => Values.Compare(r[k], row[k]) == 0)))
                {
                    string key = string.Join(", ", keys.Select(k => Values.ToText(row[k])));
                    if (index.Constraint != null)
                        throw new SqlError(2627, "Violation of " + (index.PrimaryKey ? "PRIMARY KEY" : "UNIQUE KEY") + " constraint '" + index.Name + "'. Cannot insert duplicate key in object '" + table.Schema + "." + table.Name + "'. The duplicate key value is (" + key + ").", 14);
                    throw new SqlError(2601, "Cannot insert duplicate key row in object '" + table.Schema + "." + table.Name + "' with unique index '" + index.Name + "'. The duplicate key value is (" + key + ").", 14);
                }
            }
            foreach (ForeignKey fk in table.ForeignKeys.Where(f => !f.Disabled))
            {
                object[] values = fk.Columns.Select(c => row[table.ColumnIndex(c)]).ToArray();
                if (values.Any(v => v == null)) continue;
                int[] refs = fk.ReferencedColumns.Select(c => fk.Referenced.ColumnIndex(c)).ToArray();
                if (!fk.Referenced.Rows.Any(r => refs.Select((k, i) => Values.Compare(r[k], values[i]) == 0).All(x => x)))
                    throw new SqlError(547, "The INSERT statement conflicted with the FOREIGN KEY constraint \"" + fk.Name + "\". The conflict occurred in database \"" + Database.Name + "\", table \"" + fk.Referenced.Schema + "." + fk.Referenced.Name + "\".");
            }
            foreach (CheckConstraint check in table.Checks.Where(c => !c.Disabled))
            {
                var predicate = new TSql160Parser(true).ParseBooleanExpression(new StringReader(check.Definition), out IList<ParseError> errors);
                var relation = new Relation(table.Name) { Columns = table.Columns.Select(c => c.Name).ToArray(), Types = table.Columns.Select(c => c.Type).ToArray() };
                var executor = new Executor(_engine, _session, check.Definition, _output, null);
                if (executor.Test(predicate, new Env().With(table.Name, relation, row)) == false)
                    throw new SqlError(547, "The INSERT statement conflicted with the CHECK constraint \"" + check.Name + "\". The conflict occurred in database \"" + Database.Name + "\", table \"" + table.Schema + "." + table.Name + "\".");
            }
            table.Rows.Add(row);
        }
    }
}
