using System.Linq;
using System.Windows.Forms;
using DatabaseStructureCompare.Forms;
using DatabaseStructureCompare.Models;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>The main window's jobs that read SQL Server, run against the stand-ins.</summary>
    [Collection("SQL Server stand-ins")]
    public class ConnectCompareTests
    {
        /// <summary>
        /// xUnit injects this through the constructor, so every test in the collection talks to the
        /// same running servers.
        /// </summary>
        private readonly StandIns _servers;

        public ConnectCompareTests(StandIns servers) => _servers = servers;

        private void ConnectAndCompare(Form form, string std, string customer)
        {
            StandIns.Connect(form, _servers.CustomerServer, "sa", StandIns.CustomerPassword);
            Ui.Find<ComboBox>(form, "cboStdDatabase").Text = std;
            // The customer database is chosen with SelectedItem, so the name must be one the
            // connect step listed.
            Ui.Find<ComboBox>(form, "cboCustomerDatabase").SelectedItem = customer;
            Ui.Click(form, "btnCompare");
            // The Compare button being enabled again is the condition given here, so the reads
            // after this call see the finished compare.
            Ui.Pump(() => Ui.Find<Button>(form, "btnCompare").Enabled);
        }

        [Fact]
        public void Std_connection_is_tested_at_start_and_retried()
        {
            // The STD server is stopped before the window exists, so the start-up check fails.
            _servers.StopStd();
            try
            {
                Ui.Run(ui =>
                {
                    using (var form = new FrmDatabaseStructureCompare())
                    {
                        // The status label and Retry button are read right after Show, so the
                        // start-up check must have run by then.
                        form.Show();
                        Assert.Equal("เชื่อมต่อไม่สำเร็จ", Ui.Find<Label>(form, "lblStdStatus").Text);
                        Assert.True(Ui.Find<Button>(form, "btnRetryStd").Visible);

                        _servers.StartStd();
                        // SqlClient repeats a failed open's error for five seconds; a user
                        // pressing Retry later meets a fresh pool, as this clear gives.
                        System.Data.SqlClient.SqlConnection.ClearAllPools();
                        Ui.Click(form, "btnRetryStd");
                        Assert.Equal("เชื่อมต่อสำเร็จ", Ui.Find<Label>(form, "lblStdStatus").Text);
                    }
                });
            }
            finally
            {
                // A SocketException from StartStd is swallowed so that the pool clear below still
                // runs.
                try { _servers.StartStd(); } catch (System.Net.Sockets.SocketException) { }
                // Whatever failed above, the tests after this one meet a fresh pool too.
                System.Data.SqlClient.SqlConnection.ClearAllPools();
            }
        }

        [Fact]
        public void Connect_lists_the_customer_databases_and_refuses_bad_input()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    form.Show();
                    // Three bad logins in order: a blank server, an empty username, then a wrong
                    // password; the first two give the form's own messages, and the third gives
                    // the server's login error after the form's prefix.
                    StandIns.Connect(form, " ", "sa", "x");
                    StandIns.Connect(form, _servers.CustomerServer, "", "x");
                    StandIns.Connect(form, _servers.CustomerServer, "sa", "wrong");
                    Assert.Equal(new[] { "กรุณาระบุ Server", "กรุณาระบุ Username" }, ui.Messages.Take(2));
                    Assert.StartsWith("ไม่สามารถเชื่อมต่อได้:\nLogin failed for user 'sa'.", ui.Messages[2]);
                    // After failed logins, the customer database list stays disabled.
                    Assert.False(Ui.Find<ComboBox>(form, "cboCustomerDatabase").Enabled);

                    StandIns.Connect(form, _servers.CustomerServer, "sa", StandIns.CustomerPassword);
                    var databases = Ui.Find<ComboBox>(form, "cboCustomerDatabase");
                    // The connect step lists exactly these three databases, in this order.
                    Assert.Equal(new[] { "GoldShop_Branch1", "JewelryShop_Branch1", "PawnShop_Branch1" }, databases.Items.Cast<string>());
                    Assert.True(databases.Enabled);
                    Assert.True(Ui.Find<Button>(form, "btnBackupCustomer").Enabled);
                }
            });
        }

        [Fact]
        public void Compare_fills_the_grid_and_summary_with_every_kind_of_difference()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    form.Show();
                    ConnectAndCompare(form, "GoldSystem2020", "GoldShop_Branch1");
                    // The private field _currentResult holds the CompareResult that the grid and
                    // summary were built from.
                    var result = (CompareResult)Ui.Field(form, "_currentResult");
                    Assert.Empty(ui.Messages);
                    // There are 39 rows but only 35 distinct difference types, so some types
                    // appear more than once.
                    Assert.Equal(39, Ui.Find<DataGridView>(form, "dgvDifferences").Rows.Count);
                    Assert.Equal(35, result.Differences.Select(d => d.DifferenceType).Distinct().Count());
                    // A missing foreign key's source definition takes the form name: table
                    // (columns) → table (columns).
                    Assert.Equal("FK_SaleDetail_SaleHeader: [dbo].[SaleDetail] ([SaleId]) → [dbo].[SaleHeader] ([SaleId])",
                                 result.Differences.Single(d => d.DifferenceType == DifferenceType.MissingForeignKey).SourceDefinition);
                    string summary = Ui.Find<TextBox>(form, "txtSummary").Text;
                    Assert.Contains("STD Database     : GoldSystem2020 on STDSRV", summary);
                    Assert.Contains("Customer Database: GoldShop_Branch1 on BRANCH1", summary);
                    Assert.Contains("ความแตกต่างทั้งหมด: 39", summary);
                    // Rows whose action says "Review manually" are left unticked after a compare.
                    Assert.All(result.Differences.Where(d => d.RecommendedAction.StartsWith("Review manually")), d => Assert.False(d.IsSelected));
                    Assert.StartsWith("เสร็จสิ้น - พบความแตกต่าง 39 รายการ", Ui.Find<Label>(form, "lblStatus").Text);
                }
            });
        }

        [Fact]
        public void History_of_a_database_without_runs_is_an_empty_list()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    form.Show();
                    // This pair is compared because its customer database has no sync runs.
                    ConnectAndCompare(form, "PawnShop2020", "PawnShop_Branch1");
                    string status = null;
                    // runs starts at -1, so reading 0 proves that the handler ran and found an
                    // empty list.
                    int runs = -1;
                    ui.FormHandlers.Add(f =>
                    {
                        if (!(f is FrmMigrationHistory history)) return false;
                        status = Ui.Find<Label>(history, "lblStatus").Text;
                        runs = Ui.Find<ListView>(history, "lvBatches").Items.Count;
                        return true;
                    });
                    Ui.Click(form, "btnViewHistory");
                    // An empty list is shown with a status text rather than as an error message.
                    Assert.Equal(0, runs);
                    Assert.Equal("ยังไม่มีประวัติการ Sync ในฐานข้อมูลนี้", status);
                }
            });
        }
    }
}
