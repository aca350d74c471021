// Stand-in for SQL Server (see README): the catalog views and INFORMATION_SCHEMA views the
// program reads, computed from what a database holds, with the columns those queries use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    public static class Catalog
    {
        private static readonly string[] Schemas = { null, "dbo", "guest", "INFORMATION_SCHEMA", "sys" };

        public static object SchemaId(string name)
        {
            int i = Array.FindIndex(Schemas, s => s != null && Names.Equal(s, name));
            return i < 0 ? null : (object)i;
        }

        /// <summary>Splits "[db].[dbo].[Name]" into its parts without brackets or quotes.</summary>
        public static string[] SplitName(string name)
        {
            var parts = new List<string>();
            var current = new System.Text.StringBuilder();
            bool bracket = false;
            foreach (char c in name.Trim())
            {
                if (c == '[' && !bracket) bracket = true;
                else if (c == ']' && bracket) bracket = false;
                else if (c == '.' && !bracket)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else if (c != '"') current.Append(c);
            }
            parts.Add(current.ToString());
            return parts.ToArray();
        }

        /// <summary>
        /// A schema other than the four built-in ones gets schema_id 1 here, the id of dbo, where
        /// SQL Server would give that schema its own id.
        /// </summary>
        private static int SchemaOf(SchemaObject o) => (int)(SchemaId(o.Schema) ?? 1);

        private static string TypeDesc(SchemaObject o)
        {
            switch (o.TypeCode)
            {
                case "U": return "USER_TABLE";
                case "V": return "VIEW";
                case "P": return "SQL_STORED_PROCEDURE";
                case "FN": return "SQL_SCALAR_FUNCTION";
                case "IF": return "SQL_INLINE_TABLE_VALUED_FUNCTION";
                case "TF": return "SQL_TABLE_VALUED_FUNCTION";
                case "TR": return "SQL_TRIGGER";
                case "PK": return "PRIMARY_KEY_CONSTRAINT";
                case "UQ": return "UNIQUE_CONSTRAINT";
                case "F": return "FOREIGN_KEY_CONSTRAINT";
                case "C": return "CHECK_CONSTRAINT";
                default: return "DEFAULT_CONSTRAINT";
            }
        }

        private static int ParentOf(SchemaObject o)
        {
            switch (o)
            {
                case DefaultConstraint d: return d.Table.ObjectId;
                case CheckConstraint c: return c.Table.ObjectId;
                case ForeignKey f: return f.Table.ObjectId;
                case KeyConstraint k: return k.Table.ObjectId;
                case Module m when m.Parent != null: return m.Parent.ObjectId;
                default: return 0;
            }
        }

        /// <summary>The view of that name, or null when the name is not a catalog view.</summary>
        public static Relation View(ServerState server, Database db, string schema, string name)
        {
            string key = (schema ?? "").ToLowerInvariant() + "." + name.ToLowerInvariant();
            switch (key)
            {
                case "sys.databases":
                {
                    var r = new Relation(name, "name", "database_id:int", "create_date:datetime", "state_desc");
                    // Every database reports today's date at midnight as create_date and ONLINE as
                    // state_desc here, while SQL Server gives the real creation time and the
                    // current state.
                    foreach (Database d in server.Databases) r.Add(d.Name, d.Id, DateTime.Today, "ONLINE");
                    return r;
                }
                case "sys.schemas":
                {
                    var r = new Relation(name, "name", "schema_id:int", "principal_id:int");
                    // Only the four built-in schemas are listed, each with principal_id 1. SQL
                    // Server also lists the fixed database role schemas and gives guest,
                    // INFORMATION_SCHEMA and sys their own owners.
                    for (int i = 1; i < Schemas.Length; i++) r.Add(Schemas[i], i, 1);
                    return r;
                }
                case "sys.objects":
                case "sys.tables":
                case "sys.views":
                case "sys.procedures":
                {
                    var r = new Relation(name, "object_id:int", "name", "schema_id:int", "parent_object_id:int", "type", "type_desc",
                        "create_date:datetime", "modify_date:datetime", "is_ms_shipped:bit");
                    IEnumerable<SchemaObject> objects = db.AllObjects();
                    if (key == "sys.tables") objects = objects.Where(o => o.TypeCode == "U");
                    if (key == "sys.views") objects = objects.Where(o => o.TypeCode == "V");
                    if (key == "sys.procedures") objects = objects.Where(o => o.TypeCode == "P");
                    foreach (SchemaObject o in objects)
                        r.Add(o.ObjectId, o.Name, SchemaOf(o), ParentOf(o), o.TypeCode.PadRight(2), TypeDesc(o), o.Created, o.Created, false);
                    return r;
                }
                case "sys.types":
                {
                    var r = new Relation(name, "name", "system_type_id:int", "user_type_id:int", "max_length:int", "precision:int", "scale:int", "is_user_defined:bit");
                    foreach (string t in SqlType.Names)
                    {
                        var type = new SqlType(t, t.EndsWith("char") || t.EndsWith("binary") ? 8000 : 0, 18);
                        r.Add(t, t == "sysname" ? 231 : type.TypeId, type.TypeId, type.MaxLengthBytes, type.SysPrecision, type.SysScale, false);
                    }
                    return r;
                }
                case "sys.columns":
                {
                    var r = new Relation(name, "object_id:int", "name", "column_id:int", "system_type_id:int", "user_type_id:int",
                        "max_length:int", "precision:int", "scale:int", "is_nullable:bit", "is_identity:bit", "default_object_id:int");
                    // Only table columns are listed here. SQL Server's sys.columns also holds the
                    // columns of views and table-valued functions.
                    foreach (Table t in db.Tables)
                        for (int i = 0; i < t.Columns.Count; i++)
                        {
                            Column c = t.Columns[i];
                            r.Add(t.ObjectId, c.Name, i + 1, c.Type.TypeId, c.Type.TypeId, c.Type.MaxLengthBytes, c.Type.SysPrecision,
                                c.Type.SysScale, c.Nullable, c.Identity, c.Default?.ObjectId ?? 0);
                        }
                    return r;
                }
                case "sys.default_constraints":
                {
                    var r = new Relation(name, "object_id:int", "name", "schema_id:int", "parent_object_id:int", "parent_column_id:int", "type", "definition");
                    foreach (Table t in db.Tables)
                        for (int i = 0; i < t.Columns.Count; i++)
                            if (t.Columns[i].Default != null)
                                r.Add(t.Columns[i].Default.ObjectId, t.Columns[i].Default.Name, SchemaOf(t), t.ObjectId, i + 1, "D ", t.Columns[i].Default.Definition);
                    return r;
                }
                case "sys.check_constraints":
                {
                    var r = new Relation(name, "object_id:int", "name", "schema_id:int", "parent_object_id:int", "parent_column_id:int", "type", "definition", "is_disabled:bit");
                    foreach (Table t in db.Tables)
                        foreach (CheckConstraint c in t.Checks)
                            r.Add(c.ObjectId, c.Name, SchemaOf(t), t.ObjectId, c.Column == null ? 0 : t.ColumnIndex(c.Column) + 1, "C ", c.Definition, c.Disabled);
                    return r;
                }
                case "sys.indexes":
                {
                    var r = new Relation(name, "object_id:int", "name", "index_id:int", "type:int", "type_desc", "is_unique:bit", "is_primary_key:bit",
                        "is_unique_constraint:bit", "is_disabled:bit", "has_filter:bit", "filter_definition");
                    foreach (Table t in db.Tables)
                    {
                        if (!t.Indexes.Any(i => i.Clustered))
                            r.Add(t.ObjectId, null, 0, 0, "HEAP", false, false, false, false, false, null);
                        foreach (Index i in t.Indexes)
                            r.Add(t.ObjectId, i.Name, i.IndexId, i.Clustered ? 1 : 2, i.Clustered ? "CLUSTERED" : "NONCLUSTERED", i.Unique, i.PrimaryKey,
                                i.UniqueConstraint, i.Disabled, i.Filter != null, i.Filter);
                    }
                    return r;
                }
                case "sys.index_columns":
                {
                    var r = new Relation(name, "object_id:int", "index_id:int", "index_column_id:int", "column_id:int", "key_ordinal:int",
                        "is_descending_key:bit", "is_included_column:bit");
                    foreach (Table t in db.Tables)
                        foreach (Index i in t.Indexes)
                        {
                            int n = 0;
                            foreach (IndexColumn k in i.Keys)
                                r.Add(t.ObjectId, i.IndexId, ++n, t.ColumnIndex(k.Name) + 1, n, k.Descending, false);
                            foreach (string inc in i.Includes)
                                r.Add(t.ObjectId, i.IndexId, ++n, t.ColumnIndex(inc) + 1, 0, false, true);
                        }
                    return r;
                }
                case "sys.foreign_keys":
                {
                    var r = new Relation(name, "object_id:int", "name", "schema_id:int", "parent_object_id:int", "referenced_object_id:int",
                        "delete_referential_action:int", "delete_referential_action_desc", "update_referential_action:int",
                        "update_referential_action_desc", "is_disabled:bit", "type");
                    foreach (Table t in db.Tables)
                        foreach (ForeignKey f in t.ForeignKeys)
                            r.Add(f.ObjectId, f.Name, SchemaOf(t), t.ObjectId, f.Referenced.ObjectId, ActionCode(f.DeleteAction), f.DeleteAction,
                                ActionCode(f.UpdateAction), f.UpdateAction, f.Disabled, "F ");
                    return r;
                }
                case "sys.foreign_key_columns":
                {
                    var r = new Relation(name, "constraint_object_id:int", "constraint_column_id:int", "parent_object_id:int", "parent_column_id:int",
                        "referenced_object_id:int", "referenced_column_id:int");
                    foreach (Table t in db.Tables)
                        foreach (ForeignKey f in t.ForeignKeys)
                            for (int i = 0; i < f.Columns.Count; i++)
                                r.Add(f.ObjectId, i + 1, t.ObjectId, t.ColumnIndex(f.Columns[i]) + 1, f.Referenced.ObjectId, f.Referenced.ColumnIndex(f.ReferencedColumns[i]) + 1);
                    return r;
                }
                case "sys.triggers":
                {
                    var r = new Relation(name, "object_id:int", "name", "parent_class:int", "parent_id:int", "type", "is_disabled:bit", "is_instead_of_trigger:bit", "is_ms_shipped:bit");
                    foreach (Table t in db.Tables)
                        foreach (Module m in t.Triggers)
                            r.Add(m.ObjectId, m.Name, 1, t.ObjectId, "TR", m.Disabled, m.InsteadOf, false);
                    return r;
                }
                case "sys.trigger_events":
                {
                    var r = new Relation(name, "object_id:int", "type:int", "type_desc");
                    foreach (Table t in db.Tables)
                        foreach (Module m in t.Triggers)
                            foreach (string e in m.Events)
                                r.Add(m.ObjectId, e == "INSERT" ? 1 : e == "UPDATE" ? 2 : 3, e);
                    return r;
                }
                case "sys.sql_modules":
                {
                    var r = new Relation(name, "object_id:int", "definition", "uses_ansi_nulls:bit", "uses_quoted_identifier:bit");
                    foreach (SchemaObject o in db.AllObjects())
                        if (o is Module m)
                            r.Add(m.ObjectId, m.Definition, true, true);
                    return r;
                }
                case "sys.parameters":
                {
                    var r = new Relation(name, "object_id:int", "name", "parameter_id:int", "system_type_id:int", "user_type_id:int",
                        "max_length:int", "precision:int", "scale:int", "is_output:bit");
                    // Scalar functions get no row with parameter_id 0 for their return type here,
                    // though SQL Server lists one.
                    foreach (Module m in db.Modules)
                        for (int i = 0; i < m.Parameters.Count; i++)
                        {
                            Parameter p = m.Parameters[i];
                            r.Add(m.ObjectId, p.Name, i + 1, p.Type.TypeId, p.Type.TypeId, p.Type.MaxLengthBytes, p.Type.SysPrecision, p.Type.SysScale, p.Output);
                        }
                    return r;
                }
                case "information_schema.columns":
                {
                    var r = new Relation(name, "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION:int",
                        "COLUMN_DEFAULT", "IS_NULLABLE", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH:int", "NUMERIC_PRECISION:int", "NUMERIC_SCALE:int");
                    // Only tables are covered here. SQL Server's INFORMATION_SCHEMA.COLUMNS also
                    // lists the columns of views.
                    foreach (Table t in db.Tables)
                        for (int i = 0; i < t.Columns.Count; i++)
                        {
                            Column c = t.Columns[i];
                            r.Add(db.Name, t.Schema, t.Name, c.Name, i + 1, c.Default?.Definition, c.Nullable ? "YES" : "NO", c.Type.Name,
                                c.Type.IsString || c.Type.IsBinary ? (object)c.Type.Length : null,
                                c.Type.SysPrecision == 0 ? null : (object)c.Type.SysPrecision, c.Type.SysPrecision == 0 ? null : (object)c.Type.SysScale);
                        }
                    return r;
                }
                case "information_schema.table_constraints":
                {
                    var r = new Relation(name, "CONSTRAINT_CATALOG", "CONSTRAINT_SCHEMA", "CONSTRAINT_NAME", "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "CONSTRAINT_TYPE");
                    foreach (Table t in db.Tables)
                    {
                        foreach (Index i in t.Indexes.Where(i => i.Constraint != null))
                            r.Add(db.Name, t.Schema, i.Name, db.Name, t.Schema, t.Name, i.PrimaryKey ? "PRIMARY KEY" : "UNIQUE");
                        foreach (ForeignKey f in t.ForeignKeys)
                            r.Add(db.Name, t.Schema, f.Name, db.Name, t.Schema, t.Name, "FOREIGN KEY");
                        foreach (CheckConstraint c in t.Checks)
                            r.Add(db.Name, t.Schema, c.Name, db.Name, t.Schema, t.Name, "CHECK");
                    }
                    return r;
                }
                case "information_schema.routines":
                {
                    var r = new Relation(name, "SPECIFIC_NAME", "ROUTINE_CATALOG", "ROUTINE_SCHEMA", "ROUTINE_NAME", "ROUTINE_TYPE", "ROUTINE_DEFINITION");
                    foreach (Module m in db.Modules.Where(m => m.Code == "P" || m.Code == "FN" || m.Code == "IF" || m.Code == "TF"))
                        r.Add(m.Name, db.Name, m.Schema, m.Name, m.Code == "P" ? "PROCEDURE" : "FUNCTION", m.Definition);
                    return r;
                }
                default:
                    return null;
            }
        }

        private static int ActionCode(string action) => action == "CASCADE" ? 1 : action == "SET_NULL" ? 2 : action == "SET_DEFAULT" ? 3 : 0;
    }
}
