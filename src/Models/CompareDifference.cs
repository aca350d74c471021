using System;
using System.ComponentModel;

namespace DatabaseStructureCompare.Models
{
    /// <summary>
    /// Represents a single difference found during database structure comparison.
    /// Implements INotifyPropertyChanged for data binding (e.g., checkbox selection).
    /// </summary>
    public class CompareDifference : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field so the setter can raise change notifications for bound checkbox columns.
        /// </summary>
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// No handler attached is allowed; the null-conditional skips raising the event.
        /// </summary>
        private void OnPropertyChanged(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Gets or sets the difference type</summary>
        public DifferenceType DifferenceType { get; set; }

        /// <summary>Gets or sets the risk level</summary>
        public RiskLevel RiskLevel { get; set; }

        /// <summary>Gets or sets the table name where the difference was found</summary>
        public string TableName { get; set; }

        /// <summary>Gets or sets the column name (if the difference is column-level)</summary>
        public string ColumnName { get; set; }

        /// <summary>Gets or sets the source definition</summary>
        public string SourceDefinition { get; set; }

        /// <summary>Gets or sets the target definition</summary>
        public string TargetDefinition { get; set; }

        /// <summary>Gets or sets the recommended action</summary>
        public string RecommendedAction { get; set; }

        /// <summary>Gets or sets whether this difference is selected for alignment</summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            // The event fires only on an actual change, so setting the same value again does not
            // re-notify bound controls.
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        /// <summary>Gets or sets additional notes</summary>
        public string Notes { get; set; }

        /// <summary>
        /// Gets or sets the TableSchema from the source database.
        /// </summary>
        public TableSchema SourceTableSchema { get; set; }

        /// <summary>
        /// Gets or sets the source object definition for views, triggers, procedures, and functions.
        /// </summary>
        public string SourceObjectDefinition { get; set; }

        /// <summary>Gets the object name for display purposes</summary>
        public string GetObjectName()
        {
            // Column-level differences display as "Table.Column", and table-level ones as just the
            // table name.
            if (!string.IsNullOrEmpty(ColumnName))
                return $"{TableName}.{ColumnName}";
            return TableName;
        }

        /// <summary>Gets a human-readable difference type description</summary>
        public string GetDifferenceTypeDescription()
        {
            switch (DifferenceType)
            {
                case DifferenceType.MissingTable: return "Missing Table";
                case DifferenceType.ExtraTable: return "Extra Table";
                case DifferenceType.MissingColumn: return "Missing Column";
                case DifferenceType.ExtraColumn: return "Extra Column";
                case DifferenceType.DifferentColumnType: return "Different Type";
                case DifferenceType.DifferentColumnLength: return "Different Length";
                case DifferenceType.DifferentPrecision: return "Different Precision";
                case DifferenceType.DifferentScale: return "Different Scale";
                case DifferenceType.DifferentNullable: return "Different Nullable";
                case DifferenceType.DifferentDefaultValue: return "Different Default";
                case DifferenceType.MissingPrimaryKey: return "Missing Primary Key";
                case DifferenceType.DifferentPrimaryKey: return "Different Primary Key";
                case DifferenceType.MissingForeignKey: return "Missing Foreign Key";
                case DifferenceType.DifferentForeignKey: return "Different Foreign Key";
                case DifferenceType.ExtraForeignKey: return "Extra Foreign Key";
                case DifferenceType.MissingDefaultConstraint: return "Missing Default Constraint";
                case DifferenceType.DifferentDefaultConstraint: return "Different Default Constraint";
                case DifferenceType.MissingCheckConstraint: return "Missing Check Constraint";
                case DifferenceType.DifferentCheckConstraint: return "Different Check Constraint";
                case DifferenceType.ExtraCheckConstraint: return "Extra Check Constraint";
                case DifferenceType.MissingIndex: return "Missing Index";
                case DifferenceType.DifferentIndex: return "Different Index";
                case DifferenceType.ExtraIndex: return "Extra Index";
                case DifferenceType.MissingView: return "Missing View";
                case DifferenceType.DifferentView: return "Different View";
                case DifferenceType.ExtraView: return "Extra View";
                case DifferenceType.MissingStoredProcedure: return "Missing Stored Proc";
                case DifferenceType.DifferentStoredProcedure: return "Different Stored Proc";
                case DifferenceType.ExtraStoredProcedure: return "Extra Stored Proc";
                case DifferenceType.MissingFunction: return "Missing Function";
                case DifferenceType.DifferentFunction: return "Different Function";
                case DifferenceType.ExtraFunction: return "Extra Function";
                case DifferenceType.MissingTrigger: return "Missing Trigger";
                case DifferenceType.DifferentTrigger: return "Different Trigger";
                case DifferenceType.ExtraTrigger: return "Extra Trigger";
                // Any enum value without an explicit label falls back to its identifier name.
                default: return DifferenceType.ToString();
            }
        }

        /// <summary>Returns a string representation of this difference</summary>
        public override string ToString()
            => $"{GetDifferenceTypeDescription()}: {GetObjectName()} [{RiskLevel}]";
    }
}
