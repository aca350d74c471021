using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents the complete schema for a database table including all columns and constraints
    /// </summary>
    public class TableSchema
    {
        /// <summary>
        /// Gets or sets the table name
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the schema name (e.g., "dbo")
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Gets or sets all columns in this table
        /// </summary>
        public List<ColumnSchema> Columns { get; set; }

        /// <summary>
        /// Gets or sets the primary key schema for this table
        /// </summary>
        public PrimaryKeySchema PrimaryKey { get; set; }

        /// <summary>
        /// Gets or sets all foreign keys defined on this table
        /// </summary>
        public List<ForeignKeySchema> ForeignKeys { get; set; }

        /// <summary>
        /// Gets or sets all default constraints defined on columns in this table
        /// </summary>
        public List<DefaultConstraintSchema> DefaultConstraints { get; set; }

        /// <summary>
        /// Gets or sets all check constraints defined on this table
        /// </summary>
        public List<CheckConstraintSchema> CheckConstraints { get; set; }

        /// <summary>
        /// Gets or sets all indexes defined on this table
        /// </summary>
        public List<IndexSchema> Indexes { get; set; }

        /// <summary>
        /// Gets or sets all triggers defined on this table
        /// </summary>
        public List<TriggerSchema> Triggers { get; set; }

        /// <summary>
        /// Initializes a new instance
        /// </summary>
        public TableSchema()
        {
            // Every collection starts empty rather than null, so callers can count or iterate
            // without null checks; a table with no keys or indexes reports zero entries.
            Columns = new List<ColumnSchema>();
            ForeignKeys = new List<ForeignKeySchema>();
            DefaultConstraints = new List<DefaultConstraintSchema>();
            CheckConstraints = new List<CheckConstraintSchema>();
            Indexes = new List<IndexSchema>();
            Triggers = new List<TriggerSchema>();
            // Tables read without a schema fall back to dbo, which matches the default SQL Server
            // schema.
            SchemaName = "dbo";
        }

        /// <summary>
        /// Gets the fully qualified table name
        /// </summary>
        /// <returns>Fully qualified name (e.g., [dbo].[TableName])</returns>
        public string GetFullName()
        {
            // Names are bracketed but not escaped, so a name that itself contains "]" yields an
            // invalid identifier. For schema "dbo" and table "Orders" this returns [dbo].[Orders].
            return $"[{SchemaName}].[{TableName}]";
        }

        /// <summary>
        /// Gets a specific column by name
        /// </summary>
        /// <param name="columnName">The column name to find</param>
        /// <returns>The column schema, or null if not found</returns>
        public ColumnSchema GetColumn(string columnName)
        {
            // Matching ignores case, in line with SQL Server's usual case-insensitive collation,
            // so "OrderId" finds "ORDERID". If two names differ only by case, the first one in
            // list order wins. A column whose name is null throws here.
            return Columns.FirstOrDefault(c => 
                c.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets a foreign key by constraint name
        /// </summary>
        /// <param name="constraintName">The constraint name to find</param>
        /// <returns>The foreign key schema, or null if not found</returns>
        public ForeignKeySchema GetForeignKey(string constraintName)
        {
            // Same case-insensitive, first-match rule as GetColumn; an unnamed foreign key throws.
            return ForeignKeys.FirstOrDefault(fk => 
                fk.ConstraintName.Equals(constraintName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets an index by name
        /// </summary>
        /// <param name="indexName">The index name to find</param>
        /// <returns>The index schema, or null if not found</returns>
        public IndexSchema GetIndex(string indexName)
        {
            // Same case-insensitive, first-match rule; an index with a null name throws.
            return Indexes.FirstOrDefault(ix => 
                ix.IndexName.Equals(indexName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks if the table has a primary key defined
        /// </summary>
        /// <returns>True if a primary key is defined, false otherwise</returns>
        public bool HasPrimaryKey()
        {
            // A PrimaryKeySchema with no columns counts as no primary key, so an empty shell
            // object is treated the same as null.
            return PrimaryKey != null && PrimaryKey.ColumnNames.Count > 0;
        }

        /// <summary>
        /// Returns a string representation of this table schema
        /// </summary>
        /// <returns>A descriptive string</returns>
        public override string ToString()
        {
            return $"{GetFullName()} ({Columns.Count} columns)";
        }
    }
}
