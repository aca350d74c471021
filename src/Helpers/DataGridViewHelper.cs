using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DatabaseStructureCompare.Models;

namespace DatabaseStructureCompare.Helpers
{
    /// <summary>
    /// Column setup, binding, filtering and checkbox selection for the comparison grid. Selection
    /// state lives on CompareDifference.IsSelected, and the grid only displays it.
    /// </summary>
    public class DataGridViewHelper
    {
        /// <summary>
        /// Setup DataGridView columns for comparison results
        /// </summary>
        public static void SetupComparisonGrid(DataGridView grid)
        {
            // Columns are rebuilt from scratch on each call. AutoGenerateColumns is off, so only
            // the columns below appear.
            grid.Columns.Clear();
            grid.AutoGenerateColumns = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            // The grid stays editable so the checkbox can toggle; every other column sets ReadOnly
            // itself.
            grid.ReadOnly = false; // Allow editing for checkbox

            // Checkbox column for selection
            DataGridViewCheckBoxColumn chkColumn = new DataGridViewCheckBoxColumn
            {
                Name = "colSelected",
                HeaderText = "Select",
                DataPropertyName = "IsSelected",
                Width = 50,
                ReadOnly = false
            };
            // Each DataPropertyName must match a CompareDifference property name for its values to
            // show.
            grid.Columns.Add(chkColumn);

            // Difference Type
            DataGridViewTextBoxColumn colType = new DataGridViewTextBoxColumn
            {
                Name = "colType",
                HeaderText = "Difference Type",
                DataPropertyName = "DifferenceType",
                Width = 150,
                ReadOnly = true
            };
            grid.Columns.Add(colType);

            // Risk Level
            DataGridViewTextBoxColumn colRisk = new DataGridViewTextBoxColumn
            {
                Name = "colRisk",
                HeaderText = "Risk",
                DataPropertyName = "RiskLevel",
                Width = 80,
                ReadOnly = true
            };
            grid.Columns.Add(colRisk);

            // Table Name
            DataGridViewTextBoxColumn colTable = new DataGridViewTextBoxColumn
            {
                Name = "colTable",
                HeaderText = "Table",
                DataPropertyName = "TableName",
                Width = 150,
                ReadOnly = true
            };
            grid.Columns.Add(colTable);

            // Column Name
            DataGridViewTextBoxColumn colColumn = new DataGridViewTextBoxColumn
            {
                Name = "colColumn",
                HeaderText = "Column",
                DataPropertyName = "ColumnName",
                Width = 150,
                ReadOnly = true
            };
            grid.Columns.Add(colColumn);

            // Source Definition
            DataGridViewTextBoxColumn colSource = new DataGridViewTextBoxColumn
            {
                Name = "colSource",
                HeaderText = "STD Definition",
                DataPropertyName = "SourceDefinition",
                Width = 200,
                ReadOnly = true
            };
            grid.Columns.Add(colSource);

            // Target Definition
            DataGridViewTextBoxColumn colTarget = new DataGridViewTextBoxColumn
            {
                Name = "colTarget",
                HeaderText = "Customer Definition",
                DataPropertyName = "TargetDefinition",
                Width = 200,
                ReadOnly = true
            };
            grid.Columns.Add(colTarget);

            // Notes
            DataGridViewTextBoxColumn colNotes = new DataGridViewTextBoxColumn
            {
                Name = "colNotes",
                HeaderText = "Notes",
                DataPropertyName = "Notes",
                Width = 250,
                ReadOnly = true
            };
            grid.Columns.Add(colNotes);

            // Alternate row colors
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.LightGray;
        }

        /// <summary>
        /// Bind data to grid
        /// </summary>
        public static void BindComparisonResult(DataGridView grid, CompareResult result)
        {
            // The full list is kept on the grid, so each filter below starts from every
            // difference again and clearing a filter shows all rows.
            grid.Tag = result?.Differences;
            if (result == null || result.Differences == null)
            {
                grid.DataSource = null;
                return;
            }

            // Wrapping the list in a BindingSource lets the filters swap its DataSource while the
            // grid keeps the same binding.
            grid.DataSource = new BindingSource { DataSource = result.Differences };
            // Colours are stored in cell styles, not in the data, so they must be reapplied after
            // every rebind or filter.
            ApplyRiskLevelColors(grid);
        }

        /// <summary>
        /// Apply risk level color coding
        /// </summary>
        public static void ApplyRiskLevelColors(DataGridView grid)
        {
            // Only the Risk cell is coloured. A RiskLevel other than Low, Medium or High keeps a
            // white background. One bold font serves every row of this pass.
            Font boldFont = new Font(grid.Font, FontStyle.Bold);
            foreach (DataGridViewRow row in grid.Rows)
            {
                CompareDifference diff = row.DataBoundItem as CompareDifference;
                if (diff != null)
                {
                    Color riskColor = Color.White;
                    
                    switch (diff.RiskLevel)
                    {
                        case RiskLevel.Low:
                            riskColor = Color.LightGreen;
                            break;
                        case RiskLevel.Medium:
                            riskColor = Color.LightYellow;
                            break;
                        case RiskLevel.High:
                            riskColor = Color.LightPink;
                            break;
                    }

                    // Color the risk level cell (but not the entire row)
                    if (row.Cells["colRisk"] != null)
                    {
                        row.Cells["colRisk"].Style.BackColor = riskColor;
                        row.Cells["colRisk"].Style.ForeColor = Color.Black;
                        row.Cells["colRisk"].Style.Font = boldFont;
                    }
                }
            }
        }

        /// <summary>
        /// Filter grid by risk level
        /// </summary>
        public static void FilterByRiskLevel(DataGridView grid, List<RiskLevel> riskLevels)
        {
            BindingSource bindingSource = grid.DataSource as BindingSource;
            if (bindingSource != null)
            {
                // Filtering starts from the full list BindComparisonResult kept on the grid (or the
                // list bound now, for a grid bound elsewhere). A null or empty riskLevels rebinds
                // every difference.
                List<CompareDifference> allDifferences = grid.Tag as List<CompareDifference> ?? bindingSource.DataSource as List<CompareDifference>;
                if (allDifferences != null)
                {
                    if (riskLevels == null || riskLevels.Count == 0)
                    {
                        bindingSource.DataSource = allDifferences;
                    }
                    else
                    {
                        bindingSource.DataSource = allDifferences
                            .Where(d => riskLevels.Contains(d.RiskLevel))
                            .ToList();
                    }
                    ApplyRiskLevelColors(grid);
                }
            }
        }

        /// <summary>
        /// Filter grid by difference type
        /// </summary>
        public static void FilterByDifferenceType(DataGridView grid, List<DifferenceType> types)
        {
            // Same rule as FilterByRiskLevel, matched on DifferenceType.
            BindingSource bindingSource = grid.DataSource as BindingSource;
            if (bindingSource != null)
            {
                List<CompareDifference> allDifferences = grid.Tag as List<CompareDifference> ?? bindingSource.DataSource as List<CompareDifference>;
                if (allDifferences != null)
                {
                    if (types == null || types.Count == 0)
                    {
                        bindingSource.DataSource = allDifferences;
                    }
                    else
                    {
                        bindingSource.DataSource = allDifferences
                            .Where(d => types.Contains(d.DifferenceType))
                            .ToList();
                    }
                    ApplyRiskLevelColors(grid);
                }
            }
        }

        /// <summary>
        /// Select all rows (checkbox checked)
        /// </summary>
        public static void SelectAll(DataGridView grid)
        {
            // Commit any pending edits
            grid.EndEdit();
            
            // Flags are set on the bound objects. Rows whose DataBoundItem is not a
            // CompareDifference are left untouched.
            foreach (DataGridViewRow row in grid.Rows)
            {
                CompareDifference diff = row.DataBoundItem as CompareDifference;
                if (diff != null)
                {
                    diff.IsSelected = true;
                }
            }
            
            // Refresh the DataSource to reflect changes
            BindingSource bindingSource = grid.DataSource as BindingSource;
            if (bindingSource != null)
            {
                // ResetBindings(false) re-reads values without a schema change, so the checkboxes
                // redraw with the new flags.
                bindingSource.ResetBindings(false);
            }
            
            grid.Refresh();
        }

        /// <summary>
        /// Deselect all rows (checkbox unchecked)
        /// </summary>
        public static void DeselectAll(DataGridView grid)
        {
            // Commit any pending edits
            grid.EndEdit();
            
            // Mirror of SelectAll, clearing the flag instead.
            foreach (DataGridViewRow row in grid.Rows)
            {
                CompareDifference diff = row.DataBoundItem as CompareDifference;
                if (diff != null)
                {
                    diff.IsSelected = false;
                }
            }
            
            // Refresh the DataSource to reflect changes
            BindingSource bindingSource = grid.DataSource as BindingSource;
            if (bindingSource != null)
            {
                bindingSource.ResetBindings(false);
            }
            
            grid.Refresh();
        }

        /// <summary>
        /// Get selected differences
        /// </summary>
        public static List<CompareDifference> GetSelectedDifferences(DataGridView grid)
        {
            List<CompareDifference> selected = new List<CompareDifference>();

            // Only rows present in the grid are examined, so an item hidden by a filter is not
            // returned even if its IsSelected is true.
            foreach (DataGridViewRow row in grid.Rows)
            {
                CompareDifference diff = row.DataBoundItem as CompareDifference;
                if (diff != null && diff.IsSelected)
                {
                    selected.Add(diff);
                }
            }

            return selected;
        }
    }
}
