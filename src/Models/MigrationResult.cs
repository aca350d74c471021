/*
 * Carries the outcome of one migration run: counts, timing, transaction outcome and per-change
 * details. Each new instance gets a fresh 32-hex-digit BatchId, the local time of creation and an
 * empty Details list.
 */
using System;
using System.Collections.Generic;

namespace DatabaseStructureCompare.Models
{
    [Serializable]
    public class MigrationResult
    {
        public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
        public bool UsedTransaction { get; set; }
        public bool RolledBack { get; set; }
        public string Status { get; set; }
        public int TotalChanges { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public double DurationMs { get; set; }
        public string Notes { get; set; }
        public DateTime ExecutedAt { get; set; } = DateTime.Now;
        public List<MigrationDetail> Details { get; set; } = new List<MigrationDetail>();
    }
}
