using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a FOREIGN KEY constraint
    /// </summary>
    public class ForeignKeySchema
    {
        /// <summary>
        /// Constraint name (e.g., "FK_OrderDetails_Orders")
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// Table name (child table containing the FK)
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Schema name (child table's schema)
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Column(s) in child table that form the FK
        /// </summary>
        public List<string> Columns { get; set; }

        /// <summary>
        /// Referenced table name (parent table)
        /// </summary>
        public string ReferencedTableName { get; set; }

        /// <summary>
        /// Referenced schema name (parent table's schema)
        /// </summary>
        public string ReferencedSchemaName { get; set; }

        /// <summary>
        /// Referenced column(s) in parent table
        /// </summary>
        public List<string> ReferencedColumns { get; set; }

        /// <summary>
        /// DELETE action: CASCADE, NO_ACTION, SET_NULL, SET_DEFAULT
        /// </summary>
        public string DeleteAction { get; set; }

        /// <summary>
        /// UPDATE action: CASCADE, NO_ACTION, SET_NULL, SET_DEFAULT
        /// </summary>
        public string UpdateAction { get; set; }

        /// <summary>
        /// Is the FK disabled (with NOCHECK)
        /// </summary>
        public bool IsDisabled { get; set; }

        /// <summary>
        /// Lists start empty and both schemas default to dbo, so the comparison below can be called
        /// on a newly built key.
        /// </summary>
        public ForeignKeySchema()
        {
            Columns = new List<string>();
            ReferencedColumns = new List<string>();
            SchemaName = "dbo";
            ReferencedSchemaName = "dbo";
        }

        /// <summary>
        /// Get column names as comma-separated string
        /// </summary>
        public string GetColumnList()
        {
            return string.Join(", ", Columns.Select(c => $"[{c}]"));
        }

        /// <summary>
        /// Get referenced column names as comma-separated string
        /// </summary>
        public string GetReferencedColumnList()
        {
            return string.Join(", ", ReferencedColumns.Select(c => $"[{c}]"));
        }

        /// <summary>
        /// Check if this FK has the same definition as another
        /// </summary>
        public bool IsSameDefinition(ForeignKeySchema other)
        {
            // Constraint name, child table and disabled state are not part of the comparison.
            if (other == null) return false;

            // Compare referenced table
            if (!ReferencedTableName.Equals(other.ReferencedTableName, StringComparison.OrdinalIgnoreCase))
                return false;

            if (!ReferencedSchemaName.Equals(other.ReferencedSchemaName, StringComparison.OrdinalIgnoreCase))
                return false;

            // Compare column names (sorted for order-independent comparison, case-insensitive)
            var thisCols = Columns.OrderBy(c => c).ToList();
            var otherCols = other.Columns.OrderBy(c => c).ToList();
            // Column names compare case-insensitively and without regard to their order in the
            // key.
            if (!thisCols.SequenceEqual(otherCols, StringComparer.OrdinalIgnoreCase)) return false;

            // Parent columns are compared paired with their child columns, so keys that map the
            // same columns differently stay apart.
            var thisRefCols = Columns.Zip(ReferencedColumns, (c, r) => c + "→" + r).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            var otherRefCols = other.Columns.Zip(other.ReferencedColumns, (c, r) => c + "→" + r).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            if (!thisRefCols.SequenceEqual(otherRefCols, StringComparer.OrdinalIgnoreCase)) return false;

            // Compare cascade actions
            if (DeleteAction != other.DeleteAction || UpdateAction != other.UpdateAction)
                return false;

            return true;
        }

        public override string ToString()
        {
            return $"{ConstraintName}: [{SchemaName}].[{TableName}] ({GetColumnList()}) → [{ReferencedSchemaName}].[{ReferencedTableName}] ({GetReferencedColumnList()})";
        }
    }
}
