using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents the complete schema of a database
    /// </summary>
    public class DatabaseSchema
    {
        public string DatabaseName { get; set; }
        public string ServerName { get; set; }
        public string SqlServerVersion { get; set; }
        
        /// <summary>
        /// The constructor always fills these lists, so callers can count and search them without
        /// null checks.
        /// </summary>
        public List<TableSchema> Tables { get; set; }
        public List<ViewSchema> Views { get; set; }
        public List<StoredProcedureSchema> StoredProcedures { get; set; }
        public List<FunctionSchema> Functions { get; set; }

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
            // Returns the first match or null when none is found; table names differing only in
            // case are treated as one, and schema is not part of the match.
            return Tables.FirstOrDefault(t => 
                t.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get view by name (case-insensitive)
        /// </summary>
        public ViewSchema GetView(string viewName)
        {
            // Returns the first match ignoring case, or null when none is found.
            return Views.FirstOrDefault(v => 
                v.ViewName.Equals(viewName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get stored procedure by name (case-insensitive)
        /// </summary>
        public StoredProcedureSchema GetStoredProcedure(string name)
        {
            return StoredProcedures.FirstOrDefault(s => 
                s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get function by name (case-insensitive)
        /// </summary>
        public FunctionSchema GetFunction(string name)
        {
            return Functions.FirstOrDefault(f => 
                f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Get total column count across all tables
        /// </summary>
        public int GetTotalColumnCount()
        {
            // Throws if any table has a null Columns list.
            return Tables.Sum(t => t.Columns.Count);
        }

        /// <summary>
        /// Get total table count with primary keys
        /// </summary>
        public int GetTablesWithPrimaryKeyCount()
        {
            return Tables.Count(t => t.HasPrimaryKey());
        }

        public override string ToString()
        {
            // Example: "Sales on SRV1 (12 tables, 3 views, 5 procs, 2 functions)".
            return $"{DatabaseName} on {ServerName} ({Tables.Count} tables, {Views.Count} views, " +
                   $"{StoredProcedures.Count} procs, {Functions.Count} functions)";
        }
    }
}
