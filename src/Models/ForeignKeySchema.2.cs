using System;
using System.Collections.Generic;
using System.Linq;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a single foreign key constraint.
    /// </summary>
    public class ForeignKeySchema
    {
        /// <summary>Constraint name as defined in SQL Server.</summary>
        public string ConstraintName { get; set; }

        /// <summary>The table that owns this foreign key (the "child" table).</summary>
        public string TableName { get; set; }

        /// <summary>
        /// The constructor sets this to dbo.
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// Ordered list of columns on the owning (child) table that form the FK.
        /// For composite keys, columns appear in key order.
        /// </summary>
        public List<string> Columns { get; set; }

        /// <summary>The table referenced by this foreign key (the "parent" table).</summary>
        public string ReferencedTableName { get; set; }

        public string ReferencedSchemaName { get; set; }

        /// <summary>
        /// Ordered list of columns on the referenced (parent) table.
        /// </summary>
        public List<string> ReferencedColumns { get; set; }

        /// <summary>
        /// Action to take when the referenced row is deleted.
        /// Values: NO_ACTION, CASCADE, SET_NULL, SET_DEFAULT.
        /// </summary>
        public string DeleteAction { get; set; }

        /// <summary>
        /// Action to take when the referenced row is updated.
        /// </summary>
        public string UpdateAction { get; set; }

        /// <summary>True if constraint exists but is disabled.</summary>
        public bool IsDisabled { get; set; }

        /// <summary>
        /// Both schema names default to dbo, so a key read without schema names still matches one
        /// that names dbo explicitly.
        /// </summary>
        public ForeignKeySchema()
        {
            Columns           = new List<string>();
            ReferencedColumns = new List<string>();
            SchemaName        = "dbo";
            ReferencedSchemaName = "dbo";
        }

        public string GetColumnList() =>
            string.Join(", ", Columns.Select(c => $"[{c}]"));

        public string GetReferencedColumnList() =>
            string.Join(", ", ReferencedColumns.Select(c => $"[{c}]"));

        /// <summary>
        /// Two FKs are considered the same if they reference the same parent table
        /// with the same columns.  Constraint name is NOT compared
        /// (auto-generated names often differ between environments).
        /// </summary>
        public bool IsSameDefinition(ForeignKeySchema other)
        {
            if (other == null) return false;
            // ReferencedTableName must not be null on this instance, or Equals throws.
            if (!ReferencedTableName.Equals(other.ReferencedTableName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!ReferencedSchemaName.Equals(other.ReferencedSchemaName, StringComparison.OrdinalIgnoreCase))
                return false;
            // Both column lists are sorted before comparing, so [A,B] matches [B,A] even though
            // composite key order is meaningful; the sort uses the default culture comparer.
            if (!Columns.OrderBy(c => c).SequenceEqual(other.Columns.OrderBy(c => c), StringComparer.OrdinalIgnoreCase))
                return false;
            // Parent columns are compared paired with their child columns, so keys that map the
            // same columns differently stay apart.
            if (!Columns.Zip(ReferencedColumns, (c, r) => c + "→" + r).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .SequenceEqual(other.Columns.Zip(other.ReferencedColumns, (c, r) => c + "→" + r).OrderBy(p => p, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
                return false;
            // Delete and update actions are compared case-sensitively, unlike names.
            if (DeleteAction != other.DeleteAction) return false;
            if (UpdateAction != other.UpdateAction) return false;
            return true;
        }

        /// <summary>
        /// Example: "FK_X: [dbo].[Order] ([CustId]) → [dbo].[Customer] ([Id])".
        /// </summary>
        public override string ToString() =>
            $"{ConstraintName}: [{SchemaName}].[{TableName}] ({GetColumnList()}) → " +
            $"[{ReferencedSchemaName}].[{ReferencedTableName}] ({GetReferencedColumnList()})";
    }
}
