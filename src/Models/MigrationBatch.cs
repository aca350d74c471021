using System;
using System.Collections.Generic;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Record of one synchronisation run, kept for history.
    /// </summary>
    [Serializable]
    public class MigrationBatch
    {
        /// <summary>Unique identifier for this batch.</summary>
        public string BatchId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>When the batch was executed.</summary>
        public DateTime ExecutedAt { get; set; } = DateTime.Now;

        /// <summary>Who executed the batch (Windows username).</summary>
        public string ExecutedBy { get; set; } = Environment.UserName;

        /// <summary>Source server (STD).</summary>
        public string SourceServer { get; set; }

        /// <summary>Source database (STD).</summary>
        public string SourceDatabase { get; set; }

        /// <summary>Target server (Customer).</summary>
        public string TargetServer { get; set; }

        /// <summary>Target database (Customer).</summary>
        public string TargetDatabase { get; set; }

        /// <summary>Total number of schema changes in this batch.</summary>
        public int TotalChanges { get; set; }

        /// <summary>Number of successfully applied changes.</summary>
        public int SuccessCount { get; set; }

        /// <summary>Number of failed changes.</summary>
        public int FailureCount { get; set; }

        /// <summary>Number of skipped changes.</summary>
        public int SkippedCount { get; set; }

        /// <summary>Total execution time in milliseconds.</summary>
        public double DurationMs { get; set; }

        /// <summary>Whether a transaction was used (for rollback capability).</summary>
        public bool UsedTransaction { get; set; }

        /// <summary>Whether the batch was committed or rolled back.</summary>
        public bool RolledBack { get; set; }

        /// <summary>Overall status: Pending, Success, PartialSuccess, Failed.</summary>
        public string Status { get; set; } = "Pending";

        /// <summary>Notes or error messages from the batch.</summary>
        public string Notes { get; set; }

        /// <summary>Individual migration details.</summary>
        public List<MigrationDetail> Details { get; set; } = new List<MigrationDetail>();
    }
}
