/*
 * Drives FrmDatabaseStructureCompare through its buttons and filter controls with the gold shop
 * pair's result already loaded. The Ui helper runs each test on a UI thread, finds controls by
 * name, clicks them, reads and sets private members by reflection, and answers dialogs through
 * SavePath, MessageAnswer, Messages and FormHandlers. WithResult sets the same state a comparison
 * would, so each test starts from five differences with all but the extra table selected. Tests
 * that save files write to a unique temp path and delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseStructureCompare.Forms;
using DatabaseStructureCompare.Helpers;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>
    /// The main window's jobs on a result DatabaseCompareService built from two schemas, clicked
    /// through the buttons the form wires up. The form is created directly, behind the PIN. Its
    /// constructor tests the STD connection, so these run while the STD stand-in is up: a failed
    /// open would make SqlClient fail the same connection string for the tests after them.
    /// </summary>
    [Collection("SQL Server stand-ins")]
    public class MainFormTests
    {
        /// <summary>
        /// Gives each test a new form, disposed when the body returns, with the result set and
        /// displayed before the body runs.
        /// </summary>
        private static void WithResult(Action<Ui, FrmDatabaseStructureCompare, CompareResult> body)
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    form.Show();
                    var result = new DatabaseCompareService().Compare(Schemas.Std(), Schemas.Customer());
                    // What PerformComparison does with a fresh result.
                    Ui.SetField(form, "_currentResult", result);
                    // The filter is reset before display so the grid shows every difference.
                    Ui.Call(form, "ResetFilter");
                    Ui.Call(form, "DisplayResults");
                    // Lets pending window messages run so the grid and labels are current when the
                    // body reads them.
                    Application.DoEvents();
                    body(ui, form, result);
                }
            });
        }

        /// <summary>
        /// Reads the text of the form's status label.
        /// </summary>
        private static string Status(Form form) => Ui.Find<Label>(form, "lblStatus").Text;

        [Fact]
        public void Filters_narrow_the_grid_and_clear_filter_shows_all_again()
        {
            WithResult((ui, form, result) =>
            {
                var grid = Ui.Find<DataGridView>(form, "dgvDifferences");
                var count = Ui.Find<Label>(form, "lblFilterCount");
                Assert.Equal("Showing 5 / 5", count.Text);

                // Risk Medium leaves only the extra table ShopNote.
                Ui.Find<ComboBox>(form, "cboFilterRisk").SelectedItem = "Medium";
                Assert.Equal("Showing 1 / 5", count.Text);
                Assert.Equal("ShopNote", grid.Rows[0].Cells["colTable"].Value);

                Ui.Click(form, "btnClearFilter");
                // Each filter is tried alone after clearing the others; MissingColumn leaves only
                // Phone.
                Ui.Find<ComboBox>(form, "cboFilterType").SelectedItem = "MissingColumn";
                Assert.Equal("Showing 1 / 5", count.Text);

                Ui.Click(form, "btnClearFilter");
                // The table filter matches "cust" inside Customer regardless of case, keeping that
                // table's two entries: the length change and the missing column.
                Ui.Find<TextBox>(form, "txtFilterTable").Text = "cust";
                Assert.Equal("Showing 2 / 5", count.Text);

                Ui.Click(form, "btnClearFilter");
                Assert.Equal("Showing 5 / 5", count.Text);
                Assert.Equal(5, grid.Rows.Count);

                // The grid helper's filters start from every difference each time.
                Ui.Call(form, "DisplayResults");
                // Medium holds no MissingColumn entry, so a single Phone row shows that the type
                // filter started again from all rows rather than from the Medium ones.
                DataGridViewHelper.FilterByRiskLevel(grid, new List<RiskLevel> { RiskLevel.Medium });
                DataGridViewHelper.FilterByDifferenceType(grid, new List<DifferenceType> { DifferenceType.MissingColumn });
                Assert.Equal("Phone", grid.Rows.Cast<DataGridViewRow>().Single().Cells["colColumn"].Value);
                // A null list removes the filter and shows all five rows again.
                DataGridViewHelper.FilterByRiskLevel(grid, null);
                Assert.Equal(5, grid.Rows.Count);
            });
        }

        [Fact]
        public void Title_shows_the_build_stamp()
        {
            Ui.Run(ui =>
            {
                // The title must match a fixed pattern with the dev version and a build stamp made
                // of digit groups.
                using (var form = new FrmDatabaseStructureCompare())
                    Assert.Matches(@"^RALRAREX Database Compare - เวอร์ชัน dev \(build \d{4}-\d{2}-\d{2} \d{2}:\d{2}\)$", form.Text);
            });
        }

        [Fact]
        public void Select_all_and_deselect_all_set_every_row()
        {
            WithResult((ui, form, result) =>
            {
                // The buttons write IsSelected on the result's own entries, which is what script
                // generation reads later.
                Ui.Click(form, "btnSelectAll");
                Assert.All(result.Differences, d => Assert.True(d.IsSelected));
                Ui.Click(form, "btnDeselectAll");
                Assert.All(result.Differences, d => Assert.False(d.IsSelected));
            });
        }

        [Fact]
        public void Copy_diff_copies_the_visible_rows_as_tab_separated_text()
        {
            WithResult((ui, form, result) =>
            {
                // Only the MissingIndex entry belongs to GoldItem, so one data row follows the
                // header.
                Ui.Find<TextBox>(form, "txtFilterTable").Text = "GoldItem";
                Ui.Click(form, "btnCopyDiff");
                // TrimEnd drops the final line break so it adds no empty line; lines are split on
                // the line feed alone.
                string[] lines = Clipboard.GetText().TrimEnd().Split('\n');
                Assert.Equal(2, lines.Length);
                Assert.StartsWith("Select\tDifference Type\tRisk\tTable", lines[0]);
                Assert.Contains("MissingIndex\tLow\tGoldItem", lines[1]);
            });
        }

        [Fact]
        public void Generate_copy_and_save_script_use_the_selected_rows()
        {
            WithResult((ui, form, result) =>
            {
                Ui.Click(form, "btnDeselectAll");
                Ui.Click(form, "btnGenerateScript");
                // With nothing selected, generation stops with a message, which is captured in
                // Messages.
                Assert.Equal("กรุณาเลือกรายการอย่างน้อย 1 รายการ", ui.Messages.Last());

                // Selecting the Phone entry directly on the result changes what the next
                // generation includes.
                result.Differences.Single(d => d.DifferenceType == DifferenceType.MissingColumn).IsSelected = true;
                Ui.Click(form, "btnGenerateScript");
                string script = Ui.Find<TextBox>(form, "txtScript").Text;
                // Only the selected column addition is scripted, ending in a semicolon; the
                // unselected index is left out.
                Assert.Contains("ALTER TABLE [dbo].[Customer] ADD [Phone] varchar(20) NULL;", script);
                Assert.DoesNotContain("CREATE NONCLUSTERED INDEX", script);

                Ui.Click(form, "btnCopyScript");
                Assert.Equal(script, Clipboard.GetText());

                // SavePath answers the save dialog with a unique file.
                ui.SavePath = Path.Combine(Path.GetTempPath(), "zallarix-script-" + Guid.NewGuid().ToString("N") + ".sql");
                Ui.Click(form, "btnSaveScript");
                Assert.Equal(script, File.ReadAllText(ui.SavePath));
                File.Delete(ui.SavePath);
            });
        }

        [Theory]
        [InlineData(".html", "<td>Tag&lt;b&gt;</td>")]
        [InlineData(".csv", "\"Low\",\"Customer\",\"Phone\"")]
        [InlineData(".txt", "Risk Distribution:")]
        public void Export_report_writes_the_format_of_the_chosen_extension(string extension, string expected)
        {
            WithResult((ui, form, result) =>
            {
                // The extension of the chosen path decides the report format.
                ui.SavePath = Path.Combine(Path.GetTempPath(), "zallarix-report-" + Guid.NewGuid().ToString("N") + extension);
                ui.MessageAnswer = DialogResult.No; // do not open the file afterwards
                // A name from the database that holds markup is shown as text in the HTML report.
                result.Differences.Add(new CompareDifference { DifferenceType = DifferenceType.ExtraTable, TableName = "Tag<b>" });
                Ui.Click(form, "btnExportReport");
                // HTML escapes the added name's markup, CSV quotes each field, and the text report
                // has a risk distribution section.
                Assert.Contains(expected, File.ReadAllText(ui.SavePath));
                File.Delete(ui.SavePath);
            });
        }

        [Fact]
        public void Clear_drops_the_result_and_disables_its_buttons()
        {
            WithResult((ui, form, result) =>
            {
                // Clearing drops the result, empties the grid, disables script generation and sets
                // a status message.
                Ui.Click(form, "btnClear");
                Assert.Null(Ui.Field(form, "_currentResult"));
                Assert.Equal(0, Ui.Find<DataGridView>(form, "dgvDifferences").Rows.Count);
                Assert.False(Ui.Find<Button>(form, "btnGenerateScript").Enabled);
                Assert.Equal("ล้างข้อมูลแล้ว", Status(form));
            });
        }

        [Fact]
        public void Sync_preview_simulates_the_selection_then_saves_and_copies_its_log()
        {
            WithResult((ui, form, result) =>
            {
                string saved = Path.Combine(Path.GetTempPath(), "zallarix-result-" + Guid.NewGuid().ToString("N") + ".txt");
                string log = null;
                MigrationResult run = null;
                // The handler is offered each form that opens; it acts only on the sync preview
                // and ignores the rest by returning false.
                ui.FormHandlers.Add(f =>
                {
                    if (!(f is FrmSyncPreview preview)) return false;
                    // On the first pass no Result exists yet, so it runs Simulate and returns
                    // false; a later pass finds the Result, saves it to the prepared path, copies
                    // the log and returns true.
                    if (preview.Result == null)
                    {
                        // Preview Only is ticked when the dialog opens, so this is Simulate.
                        if (Ui.Find<Button>(preview, "btnSimulate").Enabled)
                            Ui.Click(preview, "btnSimulate");
                        return false;
                    }
                    run = preview.Result;
                    ui.SavePath = saved;
                    Ui.Click(preview, "btnSave");
                    Ui.Click(preview, "btnCopyLog");
                    log = Clipboard.GetText();
                    return true;
                });

                // Opens the sync preview for the selected differences, which the handler above
                // works through.
                Ui.Click(form, "btnSyncToTarget");

                Assert.Equal("ปิด Sync Preview แล้ว", Status(form));
                // A simulated run ends with status PreviewSuccess.
                Assert.Equal("PreviewSuccess", run.Status);
                // Header, column add, column change, index, view drop and create, closing comment.
                Assert.Equal(7, run.TotalChanges);
                // Every batch is simulated, the last one numbered 7/7.
                Assert.Contains("Batch 7/7: simulated", log);
                string text = File.ReadAllText(saved);
                // The saved report lists the status and a skipped count of zero.
                Assert.Contains("Status      : PreviewSuccess", text);
                Assert.Contains("SkippedCount: 0", text);
                File.Delete(saved);
            });
        }
    }
}
