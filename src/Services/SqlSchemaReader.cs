/*
 * Builds a DatabaseSchema over one open connection with a fixed series of catalog queries. It
 * reads the server identity first, then the user tables into a dictionary keyed by object_id.
 * Columns, indexes, foreign keys, defaults, checks and triggers are then attached through that
 * dictionary, and views, procedures and functions are added to the schema itself. The table query
 * must run first, because every later table-level query drops rows whose parent id is not in the
 * dictionary. ReadRows reads each query to the end before the next one starts, since one
 * SqlConnection carries one open reader at a time unless MARS is enabled.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Services
{
    /// <summary>
    /// Reads the user objects of the database named in a connection string into a DatabaseSchema,
    /// through SQL Server's catalog views. Each kind of object is one plain query, joined up here
    /// by object_id, so the compare service sees the same shape whatever the server version.
    /// </summary>
    public class SqlSchemaReader
    {
        public DatabaseSchema ReadSchema(string connectionString)
        {
            var schema = new DatabaseSchema();
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();

                // A one-row query, so the lambda runs once; the values are stored exactly as the
                // server returns them.
                ReadRows(conn, "SELECT DB_NAME() AS DatabaseName, @@SERVERNAME AS ServerName, @@VERSION AS SqlServerVersion", r =>
                {
                    schema.DatabaseName = Text(r, "DatabaseName");
                    schema.ServerName = Text(r, "ServerName");
                    schema.SqlServerVersion = Text(r, "SqlServerVersion");
                });

                // Tables are keyed by object_id so every later query can attach its rows; objects
                // of tables that are not user tables find no entry and are passed over.
                var tables = new Dictionary<int, TableSchema>();
                ReadRows(conn, @"
SELECT t.object_id, s.name AS SchemaName, t.name AS TableName
FROM sys.tables t
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.is_ms_shipped = 0
ORDER BY s.name, t.name", r =>
                {
                    var table = new TableSchema { SchemaName = Text(r, "SchemaName"), TableName = Text(r, "TableName") };
                    // The object_id keys the lookups, while schema.Tables keeps the query's order:
                    // schema name, then table name.
                    tables[Int(r, "object_id")] = table;
                    schema.Tables.Add(table);
                });

                // Columns must come before indexes, because ReadIndexes flags primary-key columns
                // through table.GetColumn(name) and sets no flag when that returns null.
                ReadColumns(conn, tables);
                ReadIndexes(conn, tables);
                ReadForeignKeys(conn, tables);

                // ReadColumns already copies each default's definition onto its column as
                // DefaultValue; this query keeps the defaults again as named constraints. Rows of
                // objects that are not user tables are dropped by the lookup.
                ReadRows(conn, @"
SELECT dc.parent_object_id, dc.name, c.name AS ColumnName, dc.definition
FROM sys.default_constraints dc
JOIN sys.columns c ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
ORDER BY dc.name", r =>
                {
                    if (!tables.TryGetValue(Int(r, "parent_object_id"), out var table)) return;
                    table.DefaultConstraints.Add(new DefaultConstraintSchema
                    {
                        ConstraintName = Text(r, "name"),
                        TableName = table.TableName,
                        SchemaName = table.SchemaName,
                        ColumnName = Text(r, "ColumnName"),
                        Definition = Text(r, "definition")
                    });
                });

                // A table-level check has parent_column_id 0, so the LEFT JOIN leaves its column
                // null.
                ReadRows(conn, @"
SELECT cc.parent_object_id, cc.name, cc.definition, cc.is_disabled, c.name AS ColumnName
FROM sys.check_constraints cc
LEFT JOIN sys.columns c ON c.object_id = cc.parent_object_id AND c.column_id = cc.parent_column_id
ORDER BY cc.name", r =>
                {
                    if (!tables.TryGetValue(Int(r, "parent_object_id"), out var table)) return;
                    table.CheckConstraints.Add(new CheckConstraintSchema
                    {
                        ConstraintName = Text(r, "name"),
                        TableName = table.TableName,
                        SchemaName = table.SchemaName,
                        ColumnName = Text(r, "ColumnName"),
                        Definition = Text(r, "definition"),
                        IsDisabled = Bool(r, "is_disabled")
                    });
                });

                // Triggers also attach through the table dictionary. Routines need only the
                // schema, because views, procedures and functions are not owned by a table.
                ReadTriggers(conn, tables);
                ReadRoutines(conn, schema);
            }
            return schema;
        }

        private static void ReadColumns(SqlConnection conn, Dictionary<int, TableSchema> tables)
        {
            // sys.columns also lists columns of views, table types and system objects; the tables
            // lookup at the top of the row lambda discards them. Joining sys.types on user_type_id
            // gives an alias type's own name rather than its base type.
            ReadRows(conn, @"
SELECT c.object_id, c.name, ty.name AS DataType, c.max_length, c.precision, c.scale,
       c.is_nullable, c.is_identity, c.column_id, dc.definition AS DefaultDefinition
FROM sys.columns c
JOIN sys.types ty ON ty.user_type_id = c.user_type_id
LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
ORDER BY c.object_id, c.column_id", r =>
            {
                if (!tables.TryGetValue(Int(r, "object_id"), out var table)) return;
                string type = Text(r, "DataType");
                string lower = type.ToLowerInvariant();
                var column = new ColumnSchema
                {
                    ColumnName = Text(r, "name"),
                    TableName = table.TableName,
                    DataType = type,
                    IsNullable = Bool(r, "is_nullable"),
                    IsIdentity = Bool(r, "is_identity"),
                    OrdinalPosition = Int(r, "column_id"),
                    DefaultValue = Text(r, "DefaultDefinition")
                };
                // max_length is in bytes; the models hold characters, so the two-byte n-types are
                // halved. -1 (MAX) is kept as it is.
                if (lower == "char" || lower == "varchar" || lower == "binary" || lower == "varbinary" ||
                    lower == "nchar" || lower == "nvarchar")
                {
                    int bytes = Int(r, "max_length");
                    // Example: nvarchar(50) reports 100 bytes and becomes 50, varchar(50) stays
                    // 50, and nvarchar(max) stays -1. For char, varchar, binary and varbinary one
                    // byte is one character, so their first letter is not n and the byte count is
                    // kept.
                    column.MaxLength = bytes == -1 || lower[0] != 'n' ? bytes : bytes / 2;
                }
                // Precision and scale are set only for exact numerics; other types leave both
                // unset.
                if (lower == "decimal" || lower == "numeric")
                {
                    column.Precision = Int(r, "precision");
                    column.Scale = Int(r, "scale");
                }
                table.Columns.Add(column);
            });
        }

        private static void ReadIndexes(SqlConnection conn, Dictionary<int, TableSchema> tables)
        {
            // Keyed by table and index id, the pair sys.index_columns uses.
            var indexes = new Dictionary<string, IndexSchema>();
            // type > 0 leaves out heaps, which appear in sys.indexes as type 0 with a null name.
            ReadRows(conn, @"
SELECT i.object_id, i.index_id, i.name, i.is_unique, i.type_desc, i.is_primary_key, i.is_disabled,
       i.filter_definition
FROM sys.indexes i
WHERE i.type > 0
ORDER BY i.object_id, i.index_id", r =>
            {
                if (!tables.TryGetValue(Int(r, "object_id"), out var table)) return;
                var index = new IndexSchema
                {
                    IndexName = Text(r, "name"),
                    TableName = table.TableName,
                    SchemaName = table.SchemaName,
                    IsUnique = Bool(r, "is_unique"),
                    IsClustered = Text(r, "type_desc") == "CLUSTERED",
                    IsPrimaryKey = Bool(r, "is_primary_key"),
                    IsDisabled = Bool(r, "is_disabled"),
                    FilterDefinition = Text(r, "filter_definition")
                };
                // An index on object 1234 with index_id 2 is stored under "1234/2". Index ids are
                // unique only within a table, so both parts are needed.
                indexes[Int(r, "object_id") + "/" + Int(r, "index_id")] = index;
                table.Indexes.Add(index);
                if (index.IsPrimaryKey)
                    table.PrimaryKey = new PrimaryKeySchema { ConstraintName = index.IndexName, TableName = table.TableName };
            });

            ReadRows(conn, @"
SELECT ic.object_id, ic.index_id, c.name, ic.key_ordinal, ic.is_descending_key, ic.is_included_column
FROM sys.index_columns ic
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
ORDER BY ic.object_id, ic.index_id, ic.key_ordinal, ic.index_column_id", r =>
            {
                if (!indexes.TryGetValue(Int(r, "object_id") + "/" + Int(r, "index_id"), out var index)) return;
                string name = Text(r, "name");
                // Included columns go only to IncludeColumns and never mark a primary-key column.
                if (Bool(r, "is_included_column"))
                {
                    index.IncludeColumns.Add(name);
                    return;
                }
                index.KeyColumns.Add(new IndexColumnSchema
                {
                    ColumnName = name,
                    KeyOrdinal = Int(r, "key_ordinal"),
                    IsDescending = Bool(r, "is_descending_key")
                });
                if (index.IsPrimaryKey)
                {
                    // The plain indexer is enough here, because an index enters the indexes
                    // dictionary only after its table was found in tables.
                    var table = tables[Int(r, "object_id")];
                    table.PrimaryKey.ColumnNames.Add(name);
                    var column = table.GetColumn(name);
                    if (column != null) column.IsPrimaryKey = true;
                }
            });
        }

        private static void ReadForeignKeys(SqlConnection conn, Dictionary<int, TableSchema> tables)
        {
            // Keyed by the constraint's own object_id, which sys.foreign_key_columns reports as
            // constraint_object_id.
            var keys = new Dictionary<int, ForeignKeySchema>();
            ReadRows(conn, @"
SELECT fk.object_id, fk.parent_object_id, fk.name, fk.delete_referential_action_desc,
       fk.update_referential_action_desc, fk.is_disabled, rs.name AS ReferencedSchema, rt.name AS ReferencedTable
FROM sys.foreign_keys fk
JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id
JOIN sys.schemas rs ON rs.schema_id = rt.schema_id
ORDER BY fk.name", r =>
            {
                if (!tables.TryGetValue(Int(r, "parent_object_id"), out var table)) return;
                // The catalog spells the actions NO_ACTION, SET_NULL...; the compare service
                // writes them after ON DELETE / ON UPDATE, where T-SQL wants NO ACTION, SET NULL.
                var key = new ForeignKeySchema
                {
                    ConstraintName = Text(r, "name"),
                    TableName = table.TableName,
                    SchemaName = table.SchemaName,
                    ReferencedSchemaName = Text(r, "ReferencedSchema"),
                    ReferencedTableName = Text(r, "ReferencedTable"),
                    DeleteAction = Text(r, "delete_referential_action_desc").Replace('_', ' '),
                    UpdateAction = Text(r, "update_referential_action_desc").Replace('_', ' '),
                    IsDisabled = Bool(r, "is_disabled")
                };
                keys[Int(r, "object_id")] = key;
                table.ForeignKeys.Add(key);
            });

            ReadRows(conn, @"
SELECT fkc.constraint_object_id, pc.name AS ColumnName, rc.name AS ReferencedColumn
FROM sys.foreign_key_columns fkc
JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
ORDER BY fkc.constraint_object_id, fkc.constraint_column_id", r =>
            {
                if (!keys.TryGetValue(Int(r, "constraint_object_id"), out var key)) return;
                key.Columns.Add(Text(r, "ColumnName"));
                key.ReferencedColumns.Add(Text(r, "ReferencedColumn"));
            });
        }

        private static void ReadTriggers(SqlConnection conn, Dictionary<int, TableSchema> tables)
        {
            var triggers = new Dictionary<int, TriggerSchema>();
            // parent_class = 1 keeps triggers defined on objects; database-level DDL triggers have
            // parent_class 0 and no table.
            ReadRows(conn, @"
SELECT tr.object_id, tr.parent_id, tr.name, tr.is_disabled, tr.is_instead_of_trigger, m.definition
FROM sys.triggers tr
LEFT JOIN sys.sql_modules m ON m.object_id = tr.object_id
WHERE tr.parent_class = 1
ORDER BY tr.name", r =>
            {
                if (!tables.TryGetValue(Int(r, "parent_id"), out var table)) return;
                var trigger = new TriggerSchema
                {
                    TriggerName = Text(r, "name"),
                    TableName = table.TableName,
                    SchemaName = table.SchemaName,
                    Definition = Text(r, "definition"),
                    Timing = Bool(r, "is_instead_of_trigger") ? "INSTEAD OF" : "AFTER",
                    IsDisabled = Bool(r, "is_disabled")
                };
                triggers[Int(r, "object_id")] = trigger;
                table.Triggers.Add(trigger);
            });

            // A trigger fires on several events, one row each, and they are joined into Events:
            // INSERT then UPDATE gives "INSERT, UPDATE". Ordering by type gives the same string on
            // every read.
            ReadRows(conn, "SELECT te.object_id, te.type_desc FROM sys.trigger_events te ORDER BY te.object_id, te.type", r =>
            {
                if (!triggers.TryGetValue(Int(r, "object_id"), out var trigger)) return;
                string ev = Text(r, "type_desc");
                trigger.Events = string.IsNullOrEmpty(trigger.Events) ? ev : trigger.Events + ", " + ev;
            });
        }

        private static void ReadRoutines(SqlConnection conn, DatabaseSchema schema)
        {
            // Encrypted modules have a NULL definition; the LEFT JOIN keeps them listed.
            ReadRows(conn, @"
SELECT v.name, s.name AS SchemaName, m.definition
FROM sys.views v
JOIN sys.schemas s ON s.schema_id = v.schema_id
LEFT JOIN sys.sql_modules m ON m.object_id = v.object_id
WHERE v.is_ms_shipped = 0
ORDER BY v.name", r => schema.Views.Add(new ViewSchema
            {
                ViewName = Text(r, "name"),
                SchemaName = Text(r, "SchemaName"),
                Definition = Text(r, "definition")
            }));

            // Parameters of all routines are read in one pass and grouped by object_id for the
            // procedure and function queries below. parameter_id 0, a scalar function's return
            // value, is left out by the WHERE clause.
            var parameters = new Dictionary<int, List<RoutineParameterSchema>>();
            ReadRows(conn, @"
SELECT p.object_id, p.name, p.parameter_id, ty.name AS DataType, p.max_length, p.precision, p.scale, p.is_output
FROM sys.parameters p
JOIN sys.types ty ON ty.user_type_id = p.user_type_id
WHERE p.parameter_id > 0
ORDER BY p.object_id, p.parameter_id", r =>
            {
                int id = Int(r, "object_id");
                if (!parameters.TryGetValue(id, out var list))
                    parameters[id] = list = new List<RoutineParameterSchema>();
                string type = Text(r, "DataType");
                string lower = type.ToLowerInvariant();
                bool isDecimal = lower == "decimal" || lower == "numeric";
                list.Add(new RoutineParameterSchema
                {
                    ParameterName = Text(r, "name"),
                    OrdinalPosition = Int(r, "parameter_id"),
                    DataType = type,
                    MaxLength = Int(r, "max_length"),
                    Precision = isDecimal ? Int(r, "precision") : (int?)null,
                    Scale = isDecimal ? Int(r, "scale") : (int?)null,
                    IsOutput = Bool(r, "is_output")
                });
            });

            ReadRows(conn, @"
SELECT p.object_id, p.name, s.name AS SchemaName, m.definition
FROM sys.procedures p
JOIN sys.schemas s ON s.schema_id = p.schema_id
LEFT JOIN sys.sql_modules m ON m.object_id = p.object_id
WHERE p.is_ms_shipped = 0
ORDER BY p.name", r => schema.StoredProcedures.Add(new StoredProcedureSchema
            {
                Name = Text(r, "name"),
                SchemaName = Text(r, "SchemaName"),
                Definition = Text(r, "definition"),
                Parameters = ParametersOf(parameters, Int(r, "object_id"))
            }));

            // FN is scalar, IF is inline table-valued and TF is multi-statement table-valued;
            // other module types are not selected.
            ReadRows(conn, @"
SELECT o.object_id, o.name, s.name AS SchemaName, o.type, m.definition
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id
LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id
WHERE o.type IN ('FN', 'IF', 'TF') AND o.is_ms_shipped = 0
ORDER BY o.name", r =>
            {
                // type is a fixed char(2) column, trimmed before the compare. Every row here is
                // FN, IF or TF, so anything that is not FN or IF maps to TABLE.
                string type = Text(r, "type").Trim();
                schema.Functions.Add(new FunctionSchema
                {
                    Name = Text(r, "name"),
                    SchemaName = Text(r, "SchemaName"),
                    Definition = Text(r, "definition"),
                    FunctionType = type == "FN" ? "SCALAR" : type == "IF" ? "INLINE_TABLE" : "TABLE",
                    Parameters = ParametersOf(parameters, Int(r, "object_id"))
                });
            });
        }

        private static List<RoutineParameterSchema> ParametersOf(Dictionary<int, List<RoutineParameterSchema>> parameters, int objectId)
        {
            // A routine without parameters gets a fresh empty list, never null.
            return parameters.TryGetValue(objectId, out var list) ? list : new List<RoutineParameterSchema>();
        }

        /// <summary>
        /// The reader is disposed before returning, which frees the connection for the next
        /// command. An exception from the query or the callback leaves ReadSchema after the using
        /// blocks have closed the reader and the connection.
        /// </summary>
        private static void ReadRows(SqlConnection conn, string sql, Action<SqlDataReader> onRow)
        {
            using (var cmd = new SqlCommand(sql, conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    onRow(reader);
            }
        }

        private static string Text(SqlDataReader r, string column)
        {
            object value = r[column];
            // DBNull maps to null, not to an empty string. This happens for an encrypted module's
            // definition, a table-level check's ColumnName and a column without a default.
            return value == DBNull.Value ? null : Convert.ToString(value);
        }

        private static int Int(SqlDataReader r, string column)
        {
            // Convert accepts the tinyint, smallint and int catalog columns alike, such as
            // precision, max_length and column_id; a NULL value makes it throw.
            return Convert.ToInt32(r[column]);
        }

        private static bool Bool(SqlDataReader r, string column)
        {
            // The catalog's bit columns arrive as bool and convert directly.
            return Convert.ToBoolean(r[column]);
        }
    }
}
