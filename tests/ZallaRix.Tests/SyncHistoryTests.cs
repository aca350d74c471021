/*
 * End-to-end sync tests that drive FrmDatabaseStructureCompare through the Ui harness against a
 * customer database served by a TdsListener, which each test creates and disposes. A test
 * connects, runs Compare, marks differences with Select and applies them in FrmSyncPreview through
 * Apply. It then compares again, or reads the saved runs through FrmMigrationHistory or
 * MigrationHistoryService. The last test calls MigrationExecutor and MigrationHistoryService
 * directly to show which failures they throw and which they absorb.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseStructureCompare.Forms;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using SqlServerStandIn;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>
    /// Sync to Target with Apply, as a user runs it from the main window, against a fresh customer
    /// stand-in for each test; then Compare again and the history of the runs.
    /// </summary>
    [Collection("SQL Server stand-ins")]
    public sealed class SyncHistoryTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// listener loaded from customer.sql and starts from the same customer data.
        /// </summary>
        private readonly TdsListener _customer = StandIns.Listen(StandIns.Load("customer.sql", "BRANCH1"), 0);

        public void Dispose() => _customer.Dispose();

        /// <summary>
        /// Connection string to the customer listener, used for direct service calls. The tests
        /// swap in a wrong password or another catalog name where they need one.
        /// </summary>
        private string Target => $"Data Source=127.0.0.1,{_customer.Port};Initial Catalog=GoldShop_Branch1;User ID=sa;Password={StandIns.CustomerPassword}";

        /// <summary>
        /// Clicking btnCompare starts the work. Pumping runs until the button is enabled again, and
        /// then the form's private _currentResult is read.
        /// </summary>
        private CompareResult Compare(Form form)
        {
            Ui.Click(form, "btnCompare");
            Ui.Pump(() => Ui.Find<Button>(form, "btnCompare").Enabled);
            return (CompareResult)Ui.Field(form, "_currentResult");
        }

        private CompareResult Open(Form form)
        {
            StandIns.Connect(form, "127.0.0.1," + _customer.Port);
            return Compare(form);
        }

        private static void Select(CompareResult result, params string[] picks)
        {
            // Every difference is set, true only when its Type:Table or Type:Table.Column key is
            // in picks, so any earlier selection is cleared.
            foreach (CompareDifference d in result.Differences)
                d.IsSelected = picks.Contains(d.DifferenceType + ":" + d.TableName + (d.ColumnName == null ? "" : "." + d.ColumnName));
        }

        /// <summary>Opens Sync to Target, unticks Preview Only, applies and returns the run.</summary>
        private static MigrationResult Apply(Ui ui, Form form, bool useTransaction, Action<FrmSyncPreview> after = null)
        {
            // Stays null if the preview never produces a Result.
            MigrationResult run = null;
            ui.FormHandlers.Add(f =>
            {
                // The handler sees the preview form repeatedly. While Result is null, it unticks
                // Preview Only, sets the transaction box and clicks btnSimulate once that button
                // is enabled. When Result is set, it records the run, calls after and returns
                // true.
                if (!(f is FrmSyncPreview preview)) return false;
                if (preview.Result == null)
                {
                    if (Ui.Find<Button>(preview, "btnSimulate").Enabled)
                    {
                        Ui.Find<CheckBox>(preview, "chkPreviewOnly").Checked = false;
                        Ui.Find<CheckBox>(preview, "chkUseTransaction").Checked = useTransaction;
                        Ui.Click(preview, "btnSimulate");
                    }
                    return false;
                }
                run = preview.Result;
                after?.Invoke(preview);
                return true;
            });
            Ui.Click(form, "btnSyncToTarget");
            // Cleared after the dialog flow returns, so handlers added later in the test don't run
            // alongside this one.
            ui.FormHandlers.Clear();
            return run;
        }

        [Fact]
        public void Apply_in_a_transaction_changes_the_target_and_compare_no_longer_shows_it()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    var picks = new[] { "MissingColumn:Customer.Email", "MissingTable:Supplier", "MissingIndex:GoldItem", "MissingView:vCustomerSales",
                                        "MissingStoredProcedure:spAddCustomer", "MissingFunction:fnItemsByStatus", "MissingTrigger:trCustomer_Insert",
                                        "DifferentView:vGoldStock", "MissingDefaultConstraint:GoldItem.Status", "DifferentIndex:GoldItem",
                                        "DifferentColumnLength:Customer.FullName" };
                    CompareResult before = Open(form);
                    Select(before, picks);
                    // A unique temporary file name keeps repeated runs from sharing one saved
                    // report.
                    string saved = Path.Combine(Path.GetTempPath(), "zallarix-apply-" + Guid.NewGuid().ToString("N") + ".txt");
                    MigrationResult run = Apply(ui, form, true, preview =>
                    {
                        ui.SavePath = saved;
                        Ui.Click(preview, "btnSave");
                    });

                    Assert.Equal(("Success", 0, false), (run.Status, run.FailureCount, run.RolledBack));
                    Assert.Contains("Apply สำเร็จทั้งหมด!", ui.Messages.Last(m => m.StartsWith("Apply")));
                    Assert.Contains("Status      : Success", File.ReadAllText(saved));
                    File.Delete(saved);

                    // Keys are built the same way as in Select, so they can be intersected with
                    // picks.
                    var left = Compare(form).Differences.Select(d => d.DifferenceType + ":" + d.TableName + (d.ColumnName == null ? "" : "." + d.ColumnName)).ToList();
                    Assert.Empty(left.Intersect(picks));
                    // The index of Supplier and the default value of Status went too; the two history
                    // tables the run was saved in are new, customer-only tables.
                    Assert.Equal(before.Differences.Count - picks.Length - 2 + 2, left.Count);
                    Assert.Contains("ExtraTable:_MigrationBatch", left);
                }
            });
        }

        [Fact]
        public void A_failing_batch_rolls_back_with_the_transaction_and_stops_alone_without_it()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    // IdCardNo holds a NULL, so making it NOT NULL fails.
                    var picks = new[] { "MissingColumn:Customer.Email", "DifferentNullable:Customer.IdCardNo" };
                    Select(Open(form), picks);
                    MigrationResult run = Apply(ui, form, true);
                    // In a transaction, the one failing batch rolls everything back, so Email is
                    // still missing afterwards.
                    Assert.Equal(("RolledBack", true, 1), (run.Status, run.RolledBack, run.FailureCount));
                    Assert.StartsWith("Cannot insert the value NULL into column 'IdCardNo'", run.Details.Last().Message);
                    Assert.Contains(Compare(form).Differences, d => d.ColumnName == "Email");

                    // Compare replaced _currentResult, so the same picks are marked again on the
                    // new result.
                    Select((CompareResult)Ui.Field(form, "_currentResult"), picks);
                    run = Apply(ui, form, false);
                    // Every batch but the failing one ran: the header, the new column and the closing comments.
                    Assert.Equal(("PartialFail", run.TotalChanges - 1, 1, false), (run.Status, run.SuccessCount, run.FailureCount, run.RolledBack));
                    var left = Compare(form).Differences;
                    Assert.DoesNotContain(left, d => d.ColumnName == "Email");
                    Assert.Contains(left, d => d.ColumnName == "IdCardNo");
                }
            });
        }

        [Fact]
        public void History_lists_the_runs_with_their_counts_and_the_steps_of_a_chosen_run()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    Select(Open(form), "MissingColumn:Customer.Email", "DifferentNullable:Customer.IdCardNo");
                    MigrationResult run = Apply(ui, form, true);

                    string[] batch = null, step = null;
                    string detail = null;
                    ui.FormHandlers.Add(f =>
                    {
                        if (!(f is FrmMigrationHistory history)) return false;
                        var batches = Ui.Find<ListView>(history, "lvBatches");
                        // The first row of lvBatches is read as the run just applied. Its sub-item
                        // texts from the second column on are checked against that run.
                        batch = batches.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
                        batches.Items[0].Selected = true;
                        var steps = Ui.Find<ListView>(history, "lvDetails");
                        // Selecting the last step puts its SQL in txtDetail, which here is the
                        // failing ALTER COLUMN.
                        steps.Items[steps.Items.Count - 1].Selected = true;
                        step = steps.Items[steps.Items.Count - 1].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();
                        detail = Ui.Find<TextBox>(history, "txtDetail").Text;
                        return true;
                    });
                    Ui.Click(form, "btnViewHistory");

                    // The row shows RolledBack, the total and success counts of the run, one
                    // failure, zero skips, Yes and GoldSystem2020.
                    Assert.Equal(new[] { "RolledBack", run.TotalChanges.ToString(), run.SuccessCount.ToString(), "1", "0", "Yes", "GoldSystem2020" }, batch.Skip(1).Take(7));
                    // Steps are named Batch# plus their position, so the last one carries
                    // Details.Count.
                    Assert.Equal(("Batch#" + run.Details.Count, "FAIL"), (step[0], step[2]));
                    Assert.Contains("ALTER TABLE [dbo].[Customer] ALTER COLUMN [IdCardNo] varchar(13) NOT NULL", detail);
                }
            });
        }

        [Fact]
        public void A_skipped_step_is_counted_on_screen_and_in_the_saved_history()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    StandIns.Connect(form, "127.0.0.1," + _customer.Port);
                    // Switches both databases to the jewelry pair before Compare, so the history
                    // check reads from the JewelryShop_Branch1 catalog.
                    Ui.Find<ComboBox>(form, "cboStdDatabase").Text = "JewelrySystem2020";
                    Ui.Find<ComboBox>(form, "cboCustomerDatabase").SelectedItem = "JewelryShop_Branch1";
                    // spJewelryPrice is encrypted in STD: its step can only be skipped for review.
                    Select(Compare(form), "MissingColumn:Product.Category", "MissingStoredProcedure:spJewelryPrice");
                    MigrationResult run = Apply(ui, form, true);

                    Assert.Equal("SuccessWithSkips", run.Status);
                    Assert.Contains(ui.Messages, m => m.Contains("Skipped : 1 รายการ"));
                    string target = Target.Replace("GoldShop_Branch1", "JewelryShop_Branch1");
                    // The skip is stored in the saved batch as well as shown on screen.
                    Assert.Equal(1, new MigrationHistoryService().GetBatches(target).Single().SkippedCount);
                }
            });
        }

        [Fact]
        public void Executor_and_history_service_fail_whole()
        {
            // A refused login reaches the caller: Open sits outside the executor's error handling.
            Assert.ThrowsAny<Exception>(() => new MigrationExecutor().Execute("SELECT 1", new SyncOptions { PreviewOnly = false }, Target.Replace(StandIns.CustomerPassword, "wrong")));
            // No options run the script in a transaction.
            MigrationResult bare = new MigrationExecutor().Execute("SELECT 1", null, Target);
            Assert.Equal(("Success", true), (bare.Status, bare.UsedTransaction));

            var history = new MigrationHistoryService();
            // A refused login reads as no history tables, not as an exception.
            Assert.False(history.HistoryTablesExist(Target.Replace(StandIns.CustomerPassword, "wrong")));
            // Two steps under one id break the detail key: the header goes back out with them.
            var twin = new MigrationDetail { DetailId = "same", ObjectName = "Batch#1" };
            var batch = new MigrationBatch { Status = "Success", Details = { twin, new MigrationDetail { DetailId = "same", ObjectName = "Batch#2" } } };
            // A duplicate DetailId makes the save throw. Afterwards the tables exist but hold no
            // batch, so the header was undone together with its details.
            Assert.ThrowsAny<Exception>(() => history.SaveBatch(Target, batch));
            Assert.True(history.HistoryTablesExist(Target));
            Assert.Empty(history.GetBatches(Target));

            // With the duplicate removed, the same batch saves and reads back with its single
            // step.
            batch.Details.RemoveAt(1);
            history.SaveBatch(Target, batch);
            Assert.Equal("Batch#1", history.GetBatchDetails(Target, history.GetBatches(Target).Single().BatchId).Single().ObjectName);
        }
    }
}
