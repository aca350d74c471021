namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Options controlling how schema synchronisation is executed.
    /// </summary>
    public class SyncOptions
    {
        /// <summary>Whether the synchronisation run is saved to history.</summary>
        public bool SaveHistory { get; set; }

        /// <summary>
        /// When true no SQL is actually executed — the engine only logs
        /// what WOULD be done.
        /// </summary>
        public bool PreviewOnly { get; set; } = true;

        /// <summary>
        /// Wrap all DDL in a transaction and roll back on any error.
        /// </summary>
        public bool UseTransaction { get; set; } = true;

        /// <summary>Seconds before a single command times out.</summary>
        public int TimeoutSeconds { get; set; } = 60;
    }
}
