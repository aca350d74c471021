using System;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Outcome of one executed or previewed change within a batch.
    /// </summary>
    [Serializable]
    public class MigrationDetail
    {
        /// <summary>Unique identifier for this detail record.</summary>
        public string DetailId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>When this change was executed.</summary>
        public DateTime ExecutedAt { get; set; } = DateTime.Now;

        /// <summary>Name of the database object affected (Table, Column, Index, etc.).</summary>
        public string ObjectName { get; set; }

        /// <summary>Type of database object.</summary>
        public string ObjectType { get; set; }

        /// <summary>SQL script that was generated for this change.</summary>
        public string Script { get; set; }

        /// <summary>Whether this individual change was successful.</summary>
        public bool Success { get; set; }

        /// <summary>Error or info message for this change.</summary>
        public string Message { get; set; }

        /// <summary>Execution time for this specific change in milliseconds.</summary>
        public double DurationMs { get; set; }
    }
}
