using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseStructureCompare.Forms;
using SqlServerStandIn;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>
    /// Backup of the customer database and the server-side folder browser, from the main window,
    /// against a customer stand-in whose folders are this machine's (C:\ is /).
    /// </summary>
    [Collection("SQL Server stand-ins")]
    public sealed class BackupTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps separate runs from sharing a tree, and every folder the tests
        /// create sits under it, so Dispose removes them all in one recursive delete.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zallarix-backup-" + Guid.NewGuid().ToString("N"));
        private readonly TdsListener _customer;

        public BackupTests()
        {
            Engine engine = StandIns.Load("customer.sql", "BRANCH1");
            // This is where the backup lands when the folder box is empty, as the first test's
            // second step checks.
            engine.State.BackupDirectory = Path.Combine(_root, "default");
            Directory.CreateDirectory(engine.State.BackupDirectory);
            // chosen\daily exists up front so the browser test finds exactly one subfolder, daily,
            // under chosen.
            Directory.CreateDirectory(Path.Combine(_root, "chosen", "daily"));
            // Connect reads the port back from _customer.Port rather than assuming one.
            _customer = StandIns.Listen(engine, 0);
        }

        public void Dispose()
        {
            _customer.Dispose();
            Directory.Delete(_root, true);
        }

        private static string Windows(string local) => "C:" + local.Replace('/', '\\');

        /// <summary>
        /// The server text is host,port, the SQL Server form for naming a port.
        /// </summary>
        private void Connect(Form form) => StandIns.Connect(form, "127.0.0.1," + _customer.Port);

        private static void Backup(Form form)
        {
            Ui.Click(form, "btnBackupCustomer");
            // The Connect button being enabled again is the condition given here, so the folder
            // checks after each Backup call follow the form re-enabling its controls.
            Ui.Pump(() => Ui.Find<Button>(form, "btnConnectCustomer").Enabled);
        }

        [Fact]
        public void Backup_writes_the_database_to_the_chosen_or_the_default_folder()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    Connect(form);
                    var folder = Ui.Find<TextBox>(form, "txtBackupFolder");
                    // The box takes the Windows-style path, because the server resolves folders
                    // through its own drive view.
                    folder.Text = Windows(Path.Combine(_root, "chosen", "daily"));
                    Backup(form);
                    // Single also proves that exactly one file was written.
                    string written = Directory.GetFiles(Path.Combine(_root, "chosen", "daily")).Single();
                    // The file name is the database name, then an eight-digit and a six-digit
                    // group, then .bak.
                    Assert.Matches(@"GoldShop_Branch1_\d{8}_\d{6}\.bak$", written);
                    Assert.True(new FileInfo(written).Length > 1000);

                    // With the box empty, the backup goes to engine.State.BackupDirectory, set in
                    // the constructor.
                    folder.Text = "";
                    Backup(form);
                    Assert.Single(Directory.GetFiles(Path.Combine(_root, "default"), "GoldShop_Branch1_*.bak"));
                    Assert.Equal("สำรองข้อมูลเสร็จสิ้น", Ui.Find<Label>(form, "lblStatus").Text);

                    // Only C: is mapped, as the browser test's drive list shows, so the server
                    // reports the device error and the form shows it after its own prefix.
                    folder.Text = @"D:\Backup";
                    Backup(form);
                    Assert.StartsWith("ไม่สามารถสำรองข้อมูลได้:\nCannot open backup device 'D:\\Backup\\GoldShop_Branch1_", ui.Messages.Last());
                    Assert.Equal("สำรองข้อมูลล้มเหลว", Ui.Find<Label>(form, "lblStatus").Text);
                }
            });
        }

        [Fact]
        public void Folder_browser_opens_at_the_current_folder_and_ok_or_cancel_decide()
        {
            Ui.Run(ui =>
            {
                using (var form = new FrmDatabaseStructureCompare())
                {
                    Connect(form);
                    var folder = Ui.Find<TextBox>(form, "txtBackupFolder");
                    string chosen = Windows(Path.Combine(_root, "chosen"));
                    folder.Text = chosen;
                    string[] drives = null;
                    string[] subfolders = null;
                    ui.FormHandlers.Add(f =>
                    {
                        // Other forms are ignored, so only the folder browser is handled here.
                        if (!(f is FrmServerFolderBrowser browser)) return false;
                        var tree = Ui.Find<TreeView>(browser, "tvFolders");
                        drives = tree.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                        // These are read before anything changes, so they show the state the
                        // browser opened in.
                        subfolders = tree.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                        tree.SelectedNode.Expand();
                        // The first child of the opening node is daily, the only folder under
                        // chosen.
                        tree.SelectedNode = tree.SelectedNode.Nodes[0];
                        Ui.Click(browser, "btnOk");
                        return false;
                    });
                    Ui.Click(form, "btnBrowseBackupFolder");
                    // Only C: is offered, and the browser opened with chosen selected, since its
                    // sole child is daily.
                    Assert.Equal(new[] { "C:" }, drives);
                    Assert.Equal(new[] { "daily" }, subfolders);
                    Assert.Equal(chosen + @"\daily", folder.Text);

                    // Clearing drops the first handler so that it cannot answer the second dialog.
                    ui.FormHandlers.Clear();
                    ui.FormHandlers.Add(f =>
                    {
                        if (!(f is FrmServerFolderBrowser browser)) return false;
                        var tree = Ui.Find<TreeView>(browser, "tvFolders");
                        // Selecting the drive root and then cancelling must leave the box as the
                        // first OK set it.
                        tree.SelectedNode = tree.Nodes[0];
                        Ui.Click(browser, "btnCancel");
                        return false;
                    });
                    Ui.Click(form, "btnBrowseBackupFolder");
                    Assert.Equal(chosen + @"\daily", folder.Text);
                }
            });
        }
    }
}
