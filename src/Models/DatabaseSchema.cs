using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents complete database schema structure
    /// </summary>
    public class DatabaseSchema
    {
        /// <summary>
        /// Database name
        /// </summary>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Server name
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// SQL Server version
        /// </summary>
        public string SqlServerVersion { get; set; }

        /// <summary>
        /// List of tables in the database
        /// </summary>
        public List<TableSchema> Tables { get; set; }

        /// <summary>
        /// List of views in the database
        /// </summary>
        public List<ViewSchema> Views { get; set; }

        /// <summary>
        /// List of stored procedures in the database
        /// </summary>
        public List<StoredProcedureSchema> StoredProcedures { get; set; }

        /// <summary>
        /// List of functions in the database
        /// </summary>
        public List<FunctionSchema> Functions { get; set; }

        /// <summary>
        /// Lists start empty, so counts and lookups work on a schema that has nothing loaded.
        /// </summary>
        public DatabaseSchema()
        {
            Tables = new List<TableSchema>();
            Views = new List<ViewSchema>();
            StoredProcedures = new List<StoredProcedureSchema>();
            Functions = new List<FunctionSchema>();
        }

        /// <summary>
        /// Get table by name (case-insensitive)
        /// </summary>
        public TableSchema GetTable(string tableName)
        {
            // Matches on the name alone, ignoring case. With duplicate names, the first in list
            // order wins, and null means no match.
            return Tables.FirstOrDefault(t => t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        }

        public ViewSchema GetView(string viewName)
        {
            return Views.FirstOrDefault(v => v.ViewName.Equals(viewName, StringComparison.OrdinalIgnoreCase));
        }

        public StoredProcedureSchema GetStoredProcedure(string name)
        {
            return StoredProcedures.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public FunctionSchema GetFunction(string name)
        {
            return Functions.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get total column count across all tables
        /// </summary>
        public int GetTotalColumnCount()
        {
            // Sums column counts across every table in Tables.
            return Tables.Sum(t => t.Columns.Count);
        }

        /// <summary>
        /// Get total table count with primary key
        /// </summary>
        public int GetTablesWithPrimaryKeyCount()
        {
            return Tables.Count(t => t.HasPrimaryKey());
        }

        public override string ToString()
        {
            return $"{DatabaseName} on {ServerName} ({Tables.Count} tables, {Views.Count} views, {StoredProcedures.Count} procs, {Functions.Count} functions)";
        }
    }
}
