/*
 * Shows a window that compares the schema of a standard database against a database on a customer
 * SQL Server, then lets the user act on the differences. The constructor creates the reader,
 * compare, script and export services, seeds the filter lists and tests the standard connection.
 * Connect fills the customer database list. Compare reads both schemas on a worker task, stores
 * the outcome in _currentResult and binds it to the grid. Filtering, script generation, export,
 * copy and sync then work from that shared result or from the grid's checked rows. Side tools back
 * up the customer database with T-SQL, browse server folders, open migration history, and discover
 * SQL Server instances from the network and the local registry.
 */
using DatabaseStructureCompare.Helpers;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DatabaseStructureCompare.Forms
{
    /// <summary>
    /// The customer server, user and password fields are overwritten from the text boxes on each
    /// Connect click. Every later customer connection string is built from them, so listing,
    /// backup, compare, sync and history all run under the values entered at the most recent
    /// Connect.
    /// </summary>
    public class FrmDatabaseStructureCompare : Form
    {
        /// <summary>
        /// Holds the last comparison result. It is null before the first Compare and after Clear;
        /// the handlers that read it test for null first, and PerformComparison assigns it only
        /// after both schema reads and the compare succeed.
        /// </summary>
        private CompareResult _currentResult;
        /// <summary>
        /// Created once in the constructor and reused by every comparison, script build and export.
        /// PerformComparison copies the reader and compare service into locals before passing them
        /// to the worker task.
        /// </summary>
        private readonly SqlSchemaReader _schemaReader;
        private readonly DatabaseCompareService _compareService;
        private readonly SqlScriptGenerator _scriptGenerator;
        private readonly ExportService _exportService;

        // STD = ฐานมาตรฐาน ติดตั้งได้ทุกสาขา แนบไปพร้อมโปรแกรม
        // !! แก้ค่าด้านล่างเพื่อเปลี่ยน STD database ทั้งหมด
        private static readonly string STD_SERVER = ZallaRix.Properties.Settings.Default.StdServer;
        /// <summary>
        /// Login used together with STD_SERVER for the standard databases; GetStdConnectionString
        /// is the only method that reads these values.
        /// </summary>
        private const string STD_USER = "sa";
        private const string STD_PASSWORD = "<STD_PASSWORD>";

        // ── SQL Instance info ──────────────────────────────────
        private class SqlServerInstanceInfo
        {
            /// <summary>
            /// FullName is the value the picker returns and writes into the server box. It is the
            /// bare host for a default instance and host\instance for a named one. Source is
            /// compared against the literal "Local" both for sorting and for row colour.
            /// </summary>
            public string ServerName { get; set; }
            public string InstanceName { get; set; }
            public string FullName { get; set; }
            public string Version { get; set; }
            public bool IsClustered { get; set; }
            public string Source { get; set; }  // "Network" | "Local"
        }

        /// <summary>
        /// Starting values for the customer connection; btnConnectCustomer_Click replaces all three
        /// from the text boxes. Before the first Connect, btnBrowseBackupFolder_Click still passes
        /// its non-empty check and builds its connection string from these initial values.
        /// </summary>
        private string _customerServer = @"sqlhost.example\MSSQLSERVER2019";
        private string _customerUser = "sa";
        private string _customerPassword = "<CUSTOMER_PASSWORD>";

        /// <summary>
        /// InitializeComponent must run first because SetupUI fills controls it creates. SetupUI
        /// also opens a test connection to the standard server on the UI thread, so constructing
        /// the form waits until that attempt succeeds or fails.
        /// </summary>
        public FrmDatabaseStructureCompare()
        {
            InitializeComponent();
            // Appends the build text to the caption that InitializeComponent set.
            Text += " - " + BuildInfo.DisplayText;
            _schemaReader = new SqlSchemaReader();
            _compareService = new DatabaseCompareService();
            _scriptGenerator = new SqlScriptGenerator();
            _exportService = new ExportService();
            SetupUI();
        }

        /// <summary>
        /// Order matters: the grid is configured and the filter lists are filled before anything
        /// can bind a result, and the standard connection test runs last, once its combo box
        /// exists.
        /// </summary>
        private void SetupUI()
        {
            DataGridViewHelper.SetupComparisonGrid(dgvDifferences);
            SetupFilterDropdowns();
            InitializeStdDatabase();
        }


        /// <summary>
        /// Index 0 of each list is an "all" entry. ApplyFilter treats any index above 0 as an
        /// active filter and parses the item text back into the enum, so the other items must stay
        /// identical to the enum names. Setting SelectedIndex here raises SelectedIndexChanged, but
        /// ApplyFilter returns at once because no result exists yet.
        /// </summary>
        private void SetupFilterDropdowns()
        {
            cboFilterRisk.Items.Clear();
            cboFilterRisk.Items.Add("All Risk");
            cboFilterRisk.Items.Add(RiskLevel.Low.ToString());
            cboFilterRisk.Items.Add(RiskLevel.Medium.ToString());
            cboFilterRisk.Items.Add(RiskLevel.High.ToString());
            cboFilterRisk.SelectedIndex = 0;

            cboFilterType.Items.Clear();
            cboFilterType.Items.Add("All Types");
            // Built from the enum itself, so any DifferenceType value added later appears in the
            // list without further changes.
            foreach (DifferenceType type in Enum.GetValues(typeof(DifferenceType)))
            {
                cboFilterType.Items.Add(type.ToString());
            }
            cboFilterType.SelectedIndex = 0;
        }

        /// <summary>
        /// Filters are chained lazily and combine as AND. For example, risk High, type "All Types"
        /// and table text "cust" keep only High differences whose TableName contains "cust" in any
        /// case, such as "Customer" or "tblCustOrders". Each call rebinds the grid to a fresh list
        /// and reapplies the risk colours, because a new BindingSource drops the earlier row
        /// styling.
        /// </summary>
        private void ApplyFilter()
        {
            if (_currentResult == null) return;

            IEnumerable<CompareDifference> filtered = _currentResult.Differences.AsEnumerable();

            // Filter by Risk Level
            if (cboFilterRisk.SelectedIndex > 0 &&
                Enum.TryParse(cboFilterRisk.SelectedItem.ToString(), out RiskLevel selectedRisk))
            {
                filtered = filtered.Where(d => d.RiskLevel == selectedRisk);
            }

            // Filter by Difference Type
            if (cboFilterType.SelectedIndex > 0 &&
                Enum.TryParse(cboFilterType.SelectedItem.ToString(), out DifferenceType selectedType))
            {
                // Works the same way as the risk filter, matching on DifferenceType.
                filtered = filtered.Where(d => d.DifferenceType == selectedType);
            }

            // Filter by Table name (text box)
            string tableFilter = txtFilterTable.Text.Trim();
            // Text is trimmed first, so whitespace alone applies no filter. While a filter is
            // active, differences with a null TableName are always excluded.
            if (!string.IsNullOrEmpty(tableFilter))
            {
                filtered = filtered.Where(d =>
                    d.TableName != null &&
                    d.TableName.IndexOf(tableFilter, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Convert to List for DataGridView binding
            var filteredList = filtered.ToList();
            // The list holds the same CompareDifference objects as _currentResult, so values set
            // on them, such as IsSelected, carry across every refilter.
            dgvDifferences.DataSource = new BindingSource { DataSource = filteredList };
            DataGridViewHelper.ApplyRiskLevelColors(dgvDifferences);

            // Filtered count over total; for example, 3 of 12 differences matching gives "Showing
            // 3 / 12".
            lblFilterCount.Text = $"Showing {filteredList.Count} / {_currentResult.Differences.Count}";
        }

        /// <summary>
        /// Each filter control reruns ApplyFilter at once, so the table box refilters on every
        /// keystroke.
        /// </summary>
        private void cboFilterRisk_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        private void cboFilterType_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        private void txtFilterTable_TextChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Each assignment raises its change event only if the value actually changes, so
        /// ApplyFilter runs zero to three times here; the last run applies no filter.
        /// </summary>
        private void btnClearFilter_Click(object sender, EventArgs e)
        {
            cboFilterRisk.SelectedIndex = 0;
            cboFilterType.SelectedIndex = 0;
            txtFilterTable.Text = "";
        }

        /// <summary>
        /// A DataGridView checkbox normally holds its new value until the cell leaves edit mode.
        /// Committing on the dirty event writes the click into the bound object right away, so
        /// Select/Deselect, script generation and sync see the latest state.
        /// </summary>
        private void dgvDifferences_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Commit checkbox edits immediately so UI stays in sync
            if (dgvDifferences.IsCurrentCellDirty)
            {
                dgvDifferences.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        // ── STD: fixed list ────────────────────────────────────────────────

        private void InitializeStdDatabase()
        {
            // The standard database names are fixed. The combo is not a DropDownList, so a name
            // can also be typed; TestStdConnection and PerformComparison both read its Text.
            cboStdDatabase.Items.Clear();
            cboStdDatabase.Items.Add("GoldSystem2020");
            cboStdDatabase.Items.Add("JewelrySystem2020");
            cboStdDatabase.Items.Add("PawnShop2020");
            
            cboStdDatabase.SelectedIndex = 0;
            // Provisional status that TestStdConnection overwrites immediately with the connection
            // outcome.
            lblStdStatus.Text = "พร้อม";
            lblStdStatus.ForeColor = Color.Green;
            btnRetryStd.Visible = false;
            // The standard connection is tested only here and from the Retry button; changing the
            // combo selection wires no handler and does not retest.
            TestStdConnection();
        }

        /// <summary>
        /// Opens and closes a connection to the chosen standard database; no query is run. Success
        /// turns the label green. Failure turns it red, writes the exception message to the status
        /// bar and reveals the Retry button.
        /// </summary>
        private void TestStdConnection()
        {
            try
            {
                string selectedDatabase = cboStdDatabase.Text;

                // Reached when the combo text is empty or whitespace; returns before any
                // connection attempt.
                if (string.IsNullOrWhiteSpace(selectedDatabase))
                {
                    lblStdStatus.Text = "กรุณาเลือก Database";
                    lblStdStatus.ForeColor = Color.Orange;
                    return;
                }

                // Opening alone is the test. The using block closes the connection as soon as the
                // label is updated.
                using (SqlConnection conn = new SqlConnection(GetStdConnectionString(selectedDatabase)))
                {
                    conn.Open();
                    lblStdStatus.Text = "เชื่อมต่อสำเร็จ";
                    lblStdStatus.ForeColor = Color.Green;
                }
            }
            catch (Exception ex)
            {
                lblStdStatus.Text = "เชื่อมต่อไม่สำเร็จ";
                lblStdStatus.ForeColor = Color.Red;
                lblStatus.Text = "STD Error: " + ex.Message;
                btnRetryStd.Visible = true;
            }
        }

        private void btnRetryStd_Click(object sender, EventArgs e)
        {
            TestStdConnection();
        }


        /// <summary>
        /// The fields are assigned before validation, so even a rejected click replaces the stored
        /// server, user and password. The password is taken untrimmed, while server and user are
        /// trimmed.
        /// </summary>
        private void btnConnectCustomer_Click(object sender, EventArgs e)
        {
            _customerServer = txtCustomerServer.Text.Trim();
            _customerUser = txtCustomerUser.Text.Trim();
            _customerPassword = txtCustomerPassword.Text;

            // Both server and user are required; the password may be empty.
            if (string.IsNullOrWhiteSpace(_customerServer))
            {
                MessageBox.Show("กรุณาระบุ Server", "ข้อมูลไม่ครบ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCustomerServer.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(_customerUser))
            {
                MessageBox.Show("กรุณาระบุ Username", "ข้อมูลไม่ครบ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCustomerUser.Focus();
                return;
            }

            Cursor = Cursors.WaitCursor;
            lblCustomerStatus.Text = "กำลังเชื่อมต่อ...";
            lblCustomerStatus.ForeColor = Color.Orange;

            // The database list is cleared and disabled before the attempt. A failed or empty
            // result therefore leaves no stale names, and the Backup button is disabled meanwhile.
            cboCustomerDatabase.Enabled = false;
            cboCustomerDatabase.Items.Clear();
            UpdateBackupButtonEnabled();

            try
            {
                // Runs synchronously on the UI thread; the wait cursor is the only feedback until
                // the query returns or the 10-second connect timeout fails.
                List<string> availableDbs = GetAvailableCustomerDatabases(_customerServer);
                if (availableDbs.Count > 0)
                {
                    cboCustomerDatabase.Items.AddRange(availableDbs.ToArray());
                    // Setting SelectedIndex raises SelectedIndexChanged while the combo is still
                    // disabled, so that update keeps Backup off. The explicit
                    // UpdateBackupButtonEnabled after Enabled becomes true is what turns it on.
                    cboCustomerDatabase.SelectedIndex = 0;
                    cboCustomerDatabase.Enabled = true;
                    lblCustomerStatus.Text = $" พบ {availableDbs.Count} database(s)";
                    lblCustomerStatus.ForeColor = Color.Green;
                    UpdateBackupButtonEnabled();
                }
                else
                {
                    // An empty list, meaning only system databases exist, is treated as a failure:
                    // the combo stays disabled, so Compare, Backup and History remain unavailable.
                    lblCustomerStatus.Text = " ไม่พบ database";
                    lblCustomerStatus.ForeColor = Color.Red;
                    MessageBox.Show("ไม่พบ database บน server นี้", "ไม่พบข้อมูล", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    cboCustomerDatabase.Enabled = false;
                    UpdateBackupButtonEnabled();
                }
            }
            catch (Exception ex)
            {
                lblCustomerStatus.Text = " เชื่อมต่อไม่สำเร็จ";
                lblCustomerStatus.ForeColor = Color.Red;
                MessageBox.Show($"ไม่สามารถเชื่อมต่อได้:\n{ex.Message}", "เชื่อมต่อล้มเหลว", MessageBoxButtons.OK, MessageBoxIcon.Error);
                cboCustomerDatabase.Enabled = false;
                UpdateBackupButtonEnabled();
            }
            finally
            {
                // Runs for success, empty result and exception alike, so the cursor is always
                // restored.
                Cursor = Cursors.Default;
            }
        }

        private void cboCustomerDatabase_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateBackupButtonEnabled();
        }

        // ── Enable Backup only when a customer DB is ready ─────────────────
        private void UpdateBackupButtonEnabled()
        {
            // Both conditions are needed. After a failed connect the combo is disabled, and after
            // clearing it has no selected item.
            btnBackupCustomer.Enabled = cboCustomerDatabase.Enabled && cboCustomerDatabase.SelectedItem != null;
        }

        // ── Browse backup folder from customer server ──────────────────────
        private void btnBrowseBackupFolder_Click(object sender, EventArgs e)
        {
            // With no customer database chosen, the folder browser connects to master, so a folder
            // can be picked even before the list is filled. The dialog gets the current text as
            // its starting path, and the box is changed only on OK with a non-blank path.
            string selectedDb = cboCustomerDatabase.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(_customerServer) || string.IsNullOrWhiteSpace(_customerUser))
            {
                MessageBox.Show("กรุณาเชื่อมต่อ Customer Server ก่อน", "ข้อมูลไม่ครบ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(selectedDb))
                selectedDb = "master";

            string customerConnString = GetCustomerConnectionString(_customerServer, selectedDb);
            string currentPath = txtBackupFolder.Text;

            using (var dialog = new FrmServerFolderBrowser(customerConnString, currentPath))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    txtBackupFolder.Text = dialog.SelectedPath;
                }
            }
        }

        // ── Backup the selected customer database via T-SQL ────────────────
        private async void btnBackupCustomer_Click(object sender, EventArgs e)
        {
            // Reads the database from the combo and the server from the stored field. It refuses
            // to run until both exist, which in practice means after a successful Connect.
            string dbName = cboCustomerDatabase.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(_customerServer) || string.IsNullOrWhiteSpace(dbName))
            {
                MessageBox.Show("กรุณาเชื่อมต่อและเลือก Customer Database ก่อน", "ข้อมูลไม่ครบ",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any folder given here is passed to SQL Server's BACKUP command. It is therefore a
            // path as seen by the database server, not by this client machine.
            string customFolder = txtBackupFolder.Text.Trim();

            DialogResult confirm = MessageBox.Show(
                string.IsNullOrEmpty(customFolder)
                    ? $"ต้องการ Backup database '{dbName}' ที่เครื่องลูกค้าหรือไม่?\n(ไฟล์ .bak จะถูกบันทึกไว้ในโฟลเดอร์สำรองข้อมูลของ SQL Server)"
                    : $"ต้องการ Backup database '{dbName}' ที่เครื่องลูกค้าไปที่\n'{customFolder}' หรือไม่?",
                "ยืนยันการสำรองข้อมูล",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes)
                return;

            // Backup, Connect and Compare are disabled for the duration, so the stored customer
            // fields and the database combo cannot be replaced while the backup runs.
            btnBackupCustomer.Enabled = false;
            btnConnectCustomer.Enabled = false;
            btnCompare.Enabled = false;
            Cursor = Cursors.WaitCursor;
            progressBar.Visible = true;
            lblStatus.Text = "กำลังสำรองข้อมูล...";

            try
            {
                // The backup runs on a thread-pool task so the window stays responsive. Exceptions
                // from the connection or the BACKUP command resurface at the await and land in the
                // catch.
                await Task.Run(() => BackupCustomerDatabase(_customerServer, dbName, customFolder));
                lblStatus.Text = "สำรองข้อมูลเสร็จสิ้น";
                MessageBox.Show("สำรองข้อมูลเสร็จสิ้นบนเครื่องลูกค้า", "สำเร็จ", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "สำรองข้อมูลล้มเหลว";
                MessageBox.Show($"ไม่สามารถสำรองข้อมูลได้:\n{ex.Message}", "ผิดพลาด", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Connect and Compare are re-enabled unconditionally. Backup is recomputed from
                // the combo state instead of being forced on.
                progressBar.Visible = false;
                Cursor = Cursors.Default;
                btnConnectCustomer.Enabled = true;
                btnCompare.Enabled = true;
                UpdateBackupButtonEnabled();
            }
        }

        // ── Runs BACKUP DATABASE on the customer server ────────────────────
        private void BackupCustomerDatabase(string server, string databaseName, string preferredFolder)
        {
            // Connects to the target database itself, not master. The folder is chosen in this
            // order: the user's folder, then the server's registry default, then a fixed
            // installation path. Example: database Sales with folder D:\Bak becomes
            // D:\Bak\Sales_yyyyMMdd_HHmmss.bak, with the client's current time filled in.
            string connStr = GetCustomerConnectionString(server, databaseName);
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                string backupDir = null;

                // Prefer the folder chosen by the user, else the server's default backup folder
                if (!string.IsNullOrWhiteSpace(preferredFolder))
                {
                    backupDir = preferredFolder;
                }
                else
                {
                    // Uses the same open connection, so reading the registry needs no second
                    // login.
                    backupDir = GetSqlDefaultBackupDirectory(conn);
                }

                // Reached when the registry read failed, returned NULL or returned an empty
                // string.
                if (string.IsNullOrWhiteSpace(backupDir))
                    backupDir = @"C:\Program Files\Microsoft SQL Server\MSSQL15.MSSQLSERVER\MSSQL\Backup";

                // A trailing backslash is added so the file name can be concatenated directly.
                if (!backupDir.EndsWith(@"\"))
                    backupDir += @"\";

                // The timestamp comes from this machine's clock, not the server's. Backups of the
                // same database in different seconds get distinct names.
                string backupFileName = $"{databaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.bak";
                string fullPath = backupDir + backupFileName;

                using (var cmd = conn.CreateCommand())
                {
                    // One hour, in seconds. Without it the ADO.NET default of 30 seconds would
                    // abort most backups of any real size.
                    cmd.CommandTimeout = 3600; // backups can take a while
                    // The database name is placed in brackets with any ']' doubled, so a name like
                    // a]b is written as [a]]b]. The file path and backup set name go in as
                    // parameters. INIT and FORMAT overwrite any existing media at that file, and
                    // STATS = 5 makes the server emit progress messages every 5 percent, which
                    // this code does not read.
                    cmd.CommandText = $"BACKUP DATABASE [{databaseName.Replace("]", "]]")}] TO DISK = @path WITH INIT, FORMAT, NAME = @name, STATS = 5";
                    cmd.Parameters.AddWithValue("@path", fullPath);
                    cmd.Parameters.AddWithValue("@name", $"{databaseName}_auto_backup");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Asks the server for its own configured backup folder through xp_instance_regread and
        /// returns it as text. Null comes back for a NULL or missing value and for any exception,
        /// such as lacking permission to run the procedure. BackupCustomerDatabase then falls back
        /// to its fixed path.
        /// </summary>
        private string GetSqlDefaultBackupDirectory(SqlConnection openConnection)
        {
            try
            {
                using (var cmd = openConnection.CreateCommand())
                {
                    cmd.CommandText = @"DECLARE @dir NVARCHAR(512);
EXEC master.dbo.xp_instance_regread
    N'HKEY_LOCAL_MACHINE',
    N'SOFTWARE\Microsoft\Microsoft SQL Server\MSSQLServer',
    N'BackupDirectory',
    @dir OUTPUT,
    'no_output';
SELECT @dir;";
                    object scalar = cmd.ExecuteScalar();
                    return scalar == DBNull.Value || scalar == null ? null : Convert.ToString(scalar);
                }
            }
            catch
            {
                return null;
            }
        }

        // ── Connection strings & Discovery ───────────────────────────────

        private string GetStdConnectionString(string databaseName)
        {
            // Builds the connection string for the standard server and login, using the database
            // from the combo and a 10-second connect timeout.
            return new SqlConnectionStringBuilder()
            {
                DataSource = STD_SERVER,
                InitialCatalog = databaseName,
                UserID = STD_USER,
                Password = STD_PASSWORD,
                ConnectTimeout = 10
            }.ConnectionString;
        }

        /// <summary>
        /// Built from the stored _customerUser and _customerPassword at the moment of the call, so
        /// a later Connect changes which login all subsequent customer operations use.
        /// </summary>
        private string GetCustomerConnectionString(string server, string databaseName)
        {
            return new SqlConnectionStringBuilder()
            {
                DataSource = server,
                InitialCatalog = databaseName,
                UserID = _customerUser,
                Password = _customerPassword,
                ConnectTimeout = 10
            }.ConnectionString;
        }

        /// <summary>
        /// Connects to master and lists databases with database_id above 4, which skips the four
        /// system databases (master, tempdb, model, msdb), sorted by name. Returns an empty list
        /// when the server has only system databases.
        /// </summary>
        private List<string> GetAvailableCustomerDatabases(string server)
        {
            var databases = new List<string>();
            // Connect to master to list accessible user databases
            string connStr = new SqlConnectionStringBuilder()
            {
                DataSource = server,
                InitialCatalog = "master",
                UserID = _customerUser,
                Password = _customerPassword,
                ConnectTimeout = 10
            }.ConnectionString;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(
                    "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", conn);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        databases.Add(reader["name"].ToString());
                }
            }
            return databases;
        }

        /// <summary>
        /// Requires a successful customer connection, meaning an enabled combo with a selection,
        /// and non-blank standard text, whether typed or picked. PerformComparison is async void,
        /// so this handler returns at its first await.
        /// </summary>
        private void btnCompare_Click(object sender, EventArgs e)
        {
            if (!cboCustomerDatabase.Enabled || cboCustomerDatabase.SelectedItem == null)
            {
                MessageBox.Show("กรุณาเชื่อมต่อและเลือก Customer Database ก่อน", "ข้อมูลไม่ครบ",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(cboStdDatabase.Text))
            {
                MessageBox.Show("กรุณาเลือกหรือพิมพ์ชื่อ STD Database", "ข้อมูลไม่ครบ",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cboStdDatabase.Focus();
                return;
            }
            PerformComparison();
        }

        private async void PerformComparison()
        {
            // Trimmed here, whereas btnCompare_Click only checked for whitespace, so a padded
            // typed name still connects correctly.
            string stdDatabaseName = cboStdDatabase.Text.Trim();

            SetBusy(true);
            lblStatus.Text = "กำลังเปรียบเทียบ...";

            // All connection strings and the customer database name are read from controls on the
            // UI thread, before Task.Run, so the worker never touches a control.
            string stdConnString = GetStdConnectionString(stdDatabaseName);
            string customerDbName = cboCustomerDatabase.SelectedItem.ToString();
            string customerConnString = GetCustomerConnectionString(_customerServer, customerDbName);

            try
            {
                var schemaReader = _schemaReader;
                var compareService = _compareService;

                // The standard schema is read first, then the customer schema, one after the
                // other. The standard schema is passed as the source and the customer schema as
                // the target; GetSummaryText labels SourceDatabase as STD on that basis. If either
                // read throws, _currentResult keeps its previous value.
                CompareResult result = await Task.Run(() =>
                {
                    DatabaseSchema stdSchema = schemaReader.ReadSchema(
                        stdConnString);
                    DatabaseSchema customerSchema = schemaReader.ReadSchema(
                        customerConnString);
                    return compareService.Compare(stdSchema, customerSchema);
                });

                // ResetFilter can raise the filter events against the new result before
                // DisplayResults runs; DisplayResults then rebinds the full, unfiltered list
                // anyway.
                _currentResult = result;
                ResetFilter();
                DisplayResults();
                // Select all rows after comparison, then deselect the ones that need manual review
                DataGridViewHelper.SelectAll(dgvDifferences);
                foreach (var diff in _currentResult.Differences)
                {
                    if (diff.RecommendedAction != null &&
                        diff.RecommendedAction.StartsWith("Review manually", StringComparison.OrdinalIgnoreCase))
                    {
                        diff.IsSelected = false;
                    }
                }
                // The loop set IsSelected on the bound objects directly, not through the grid.
                // ResetBindings(false) makes the grid reread and repaint those unchecked boxes.
                if (dgvDifferences.DataSource is BindingSource bindingSource)
                {
                    bindingSource.ResetBindings(false);
                }
                lblStatus.Text = $"เสร็จสิ้น - พบความแตกต่าง {_currentResult.Differences.Count} รายการ (⚠️ รายการที่ต้อง review manually ถูก deselect โดยอัตโนมัติ)";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"เกิดข้อผิดพลาด:\n{ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "เกิดข้อผิดพลาด";
            }
            finally
            {
                // Runs on success and failure, so the buttons and cursor are always restored.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Enables or disables Compare, Connect and Backup together, and shows the marquee progress
        /// bar and wait cursor, while a comparison runs.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnCompare.Enabled = !busy;
            btnConnectCustomer.Enabled = !busy;
            btnBackupCustomer.Enabled = !busy;
            progressBar.Visible = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void ResetFilter()
        {
            cboFilterRisk.SelectedIndex = 0;
            cboFilterType.SelectedIndex = 0;
            txtFilterTable.Text = "";
        }

        /// <summary>
        /// Binds the complete difference list through the helper rather than ApplyFilter, so the
        /// count reads total over total, for example "Showing 12 / 12". Script, selection, export
        /// and sync buttons need at least one difference. History only needs a non-empty stored
        /// server name.
        /// </summary>
        private void DisplayResults()
        {
            if (_currentResult == null) return;

            DataGridViewHelper.BindComparisonResult(dgvDifferences, _currentResult);

            // Update count and summary
            lblFilterCount.Text = $"Showing {_currentResult.Differences.Count} / {_currentResult.Differences.Count}";
            txtSummary.Text = GetSummaryText();

            // Enable/Disable buttons
            bool hasDifferences = _currentResult.HasDifferences();
            bool connected = !string.IsNullOrEmpty(_customerServer);
            btnGenerateScript.Enabled = hasDifferences;
            btnSelectAll.Enabled = hasDifferences;
            btnDeselectAll.Enabled = hasDifferences;
            btnExportReport.Enabled = hasDifferences;
            btnSyncToTarget.Enabled = hasDifferences;
            btnViewHistory.Enabled = connected;
        }

        /// <summary>
        /// Lists source and target names, the comparison time, the total, a count per risk level,
        /// and a count per difference type. Types with a zero count are left out, so 5 differences
        /// spread over two types produce just two type lines.
        /// </summary>
        private string GetSummaryText()
        {
            if (_currentResult == null)
                return "ยังไม่ได้ทำการเปรียบเทียบ";

            var sb = new StringBuilder();
            sb.AppendLine("สรุปผลการเปรียบเทียบ");
            sb.AppendLine("==================");
            sb.AppendLine();
            sb.AppendLine($"STD Database     : {_currentResult.SourceDatabase.DatabaseName} on {_currentResult.SourceDatabase.ServerName}");
            sb.AppendLine($"Customer Database: {_currentResult.TargetDatabase.DatabaseName} on {_currentResult.TargetDatabase.ServerName}");
            sb.AppendLine($"วันที่เปรียบเทียบ  : {_currentResult.ComparisonDate:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            sb.AppendLine($"ความแตกต่างทั้งหมด: {_currentResult.Differences.Count}");
            sb.AppendLine();
            sb.AppendLine("ระดับความเสี่ยง:");
            sb.AppendLine($"  ต่ำ (Low)    : {_currentResult.GetCountByRiskLevel(RiskLevel.Low)}");
            sb.AppendLine($"  กลาง (Medium): {_currentResult.GetCountByRiskLevel(RiskLevel.Medium)}");
            sb.AppendLine($"  สูง (High)   : {_currentResult.GetCountByRiskLevel(RiskLevel.High)}");
            sb.AppendLine();
            sb.AppendLine("ประเภทความแตกต่าง:");

            foreach (DifferenceType type in Enum.GetValues(typeof(DifferenceType)))
            {
                int count = _currentResult.GetDifferencesByType(type).Count;
                if (count > 0)
                    sb.AppendLine($"  {type}: {count}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The items come from the grid's checked rows, not from _currentResult, so whatever the
        /// grid currently holds decides what is scripted. The grid is bound to the filtered list
        /// after any filter change.
        /// </summary>
        private void btnGenerateScript_Click(object sender, EventArgs e)
        {
            if (_currentResult == null || !_currentResult.HasDifferences())
            {
                MessageBox.Show("ไม่มีความแตกต่างที่จะสร้าง script", "แจ้งเตือน",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selected = DataGridViewHelper.GetSelectedDifferences(dgvDifferences);
            if (selected.Count == 0)
            {
                MessageBox.Show("กรุณาเลือกรายการอย่างน้อย 1 รายการ", "ไม่มีรายการที่เลือก",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // On success the Script tab is brought forward. If the generator throws, the error
                // is shown and the previous script text stays untouched.
                txtScript.Text = _scriptGenerator.GenerateScript(selected);
                tabControl.SelectedTab = tabScript;
                lblStatus.Text = $"สร้าง script สำเร็จ ({selected.Count} รายการ)";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"เกิดข้อผิดพลาด:\n{ex.Message}",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// The whitespace check also matters because Clipboard.SetText throws on an empty string.
        /// </summary>
        private void btnCopyScript_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtScript.Text))
            {
                MessageBox.Show("ไม่มี script กรุณาสร้าง script ก่อน", "ไม่มี Script",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Clipboard.SetText(txtScript.Text);
            lblStatus.Text = "คัดลอก script แล้ว";
            MessageBox.Show("คัดลอก script เรียบร้อยแล้ว", "สำเร็จ",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Default name is UpdateScript_ followed by a local timestamp. File.WriteAllText
        /// overwrites an existing file and writes UTF-8.
        /// </summary>
        private void btnSaveScript_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtScript.Text))
            {
                MessageBox.Show("ไม่มี script กรุณาสร้าง script ก่อน", "ไม่มี Script",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "SQL Script Files (*.sql)|*.sql|All Files (*.*)|*.*";
                sfd.DefaultExt = "sql";
                sfd.FileName = $"UpdateScript_{DateTime.Now:yyyyMMdd_HHmmss}.sql";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        File.WriteAllText(sfd.FileName, txtScript.Text);
                        lblStatus.Text = "บันทึก script ที่: " + sfd.FileName;
                        MessageBox.Show($"บันทึกเรียบร้อยแล้ว:\n{sfd.FileName}", "สำเร็จ",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"เกิดข้อผิดพลาด:\n{ex.Message}",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// The format follows the extension of the chosen file, lower-cased, so report.CSV goes to
        /// CSV. Any extension other than .csv or .txt, including one typed by hand, produces HTML.
        /// Write errors and errors from opening the file are both caught and shown.
        /// </summary>
        private void btnExportReport_Click(object sender, EventArgs e)
        {
            if (_currentResult == null || !_currentResult.HasDifferences())
            {
                MessageBox.Show("ไม่มีข้อมูลที่จะ export", "ไม่มีข้อมูล",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "HTML Report (*.html)|*.html|CSV File (*.csv)|*.csv|Text Report (*.txt)|*.txt";
                sfd.DefaultExt = "html";
                sfd.FileName = $"ComparisonReport_{DateTime.Now:yyyyMMdd_HHmmss}";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        switch (Path.GetExtension(sfd.FileName).ToLower())
                        {
                            case ".csv":
                                _exportService.ExportToCsv(_currentResult, sfd.FileName);
                                break;
                            case ".txt":
                                _exportService.ExportToText(_currentResult, sfd.FileName);
                                break;
                            default:
                                _exportService.ExportToHtml(_currentResult, sfd.FileName);
                                break;
                        }
                        lblStatus.Text = "Export รายงานที่: " + sfd.FileName;
                        if (MessageBox.Show($"Export เรียบร้อยแล้ว:\n{sfd.FileName}\n\nต้องการเปิดไฟล์หรือไม่?",
                            "สำเร็จ", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            Process.Start(sfd.FileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"เกิดข้อผิดพลาด:\n{ex.Message}",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Toggles every row in the grid through the helper; the status bar confirms it.
        /// </summary>
        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            DataGridViewHelper.SelectAll(dgvDifferences);
            lblStatus.Text = "เลือกทั้งหมดแล้ว";
        }

        private void btnDeselectAll_Click(object sender, EventArgs e)
        {
            DataGridViewHelper.DeselectAll(dgvDifferences);
            lblStatus.Text = "ยกเลิกการเลือกทั้งหมดแล้ว";
        }

        /// <summary>
        /// _currentResult is cleared before ResetFilter, so the filter events it raises find no
        /// result and return at once. In the reverse order they would rebind the old result into
        /// the grid that was just cleared.
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("ต้องการล้างข้อมูลทั้งหมดหรือไม่?", "ยืนยัน",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _currentResult = null;
                dgvDifferences.DataSource = null;
                txtScript.Clear();
                txtSummary.Clear();
                lblFilterCount.Text = "";
                ResetFilter();
                btnGenerateScript.Enabled = false;
                btnSelectAll.Enabled = false;
                btnDeselectAll.Enabled = false;
                btnExportReport.Enabled = false;
                lblStatus.Text = "ล้างข้อมูลแล้ว";
            }
        }

        /// <summary>
        /// Builds a script from the checked rows and hands it to the preview dialog, along with the
        /// target connection string and whether any chosen item is High risk. The dialog decides
        /// whether to run it. Source names come from the result, falling back to STD_SERVER and an
        /// empty database name.
        /// </summary>
        private void btnSyncToTarget_Click(object sender, EventArgs e)
        {
            if (_currentResult == null || !_currentResult.HasDifferences())
            {
                MessageBox.Show("ไม่มีความแตกต่างที่จะ sync", "ไม่มีข้อมูล",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selected = DataGridViewHelper.GetSelectedDifferences(dgvDifferences);
            if (selected.Count == 0)
            {
                MessageBox.Show("กรุณาเลือกรายการที่จะ sync ก่อน", "ไม่มีรายการที่เลือก",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An empty string is used when nothing is selected, so the connection string is still
            // built.
            string customerDb = cboCustomerDatabase.SelectedItem?.ToString() ?? "";
            string targetConnString = GetCustomerConnectionString(_customerServer, customerDb);
            string script = _scriptGenerator.GenerateScript(selected);

            bool hasHigh = selected.Exists(d => d.RiskLevel == RiskLevel.High);

            using (var previewDialog = new FrmSyncPreview(
                script, targetConnString,
                _currentResult?.SourceDatabase?.ServerName ?? STD_SERVER,
                _currentResult?.SourceDatabase?.DatabaseName ?? "",
                _customerServer, customerDb, hasHigh))
            {
                // The status text is updated whenever the dialog closes, whatever the user did in
                // it.
                previewDialog.ShowDialog(this);
                lblStatus.Text = "ปิด Sync Preview แล้ว";
            }
        }

        /// <summary>
        /// Needs both a stored server and a selected database. The history form gets a customer
        /// connection string built from the current stored login.
        /// </summary>
        private void btnViewHistory_Click(object sender, EventArgs e)
        {
            string customerDb = cboCustomerDatabase.SelectedItem?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(_customerServer) || string.IsNullOrWhiteSpace(customerDb))
            {
                MessageBox.Show("กรุณาเชื่อมต่อและเลือก Customer Database ก่อนดู History",
                    "ข้อมูลไม่ครบ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var form = new FrmMigrationHistory(GetCustomerConnectionString(_customerServer, customerDb)))
            {
                form.ShowDialog(this);
            }
        }

        private void FrmDatabaseStructureCompare_Load(object sender, EventArgs e)
        {
            // Load runs after the constructor. This replaces any standard-connection error text
            // that TestStdConnection placed in the status bar, while lblStdStatus keeps its own
            // result.
            lblStatus.Text = "พร้อม";
        }

        // ── ค้นหา SQL Server instances แล้วให้ผู้ใช้เลือก ───────

        private async void btnBrowseServer_Click(object sender, EventArgs e)
        {
            // Disable launch button while scanning (user feedback)
            btnBrowseServer.Enabled = false;
            // Application.DoEvents processes pending paint messages, so the hourglass and status
            // text appear before the scan starts.
            btnBrowseServer.Text = "⏳";
            lblStatus.Text = "กำลังค้นหา SQL Server instances...";
            Application.DoEvents();

            List<SqlServerInstanceInfo> instances;
            try
            {
                // Enumerate instances on a background task to avoid blocking the UI thread
                instances = await Task.Run(() => DiscoverSqlInstances());
            }
            catch (Exception ex)
            {
                // On failure the button is reset and the method returns before the picker is
                // shown.
                lblStatus.Text = $"ค้นหา instances ล้มเหลว: {ex.Message}";

                btnBrowseServer.Enabled = true;
                btnBrowseServer.Text = "🔍";
                return;
            }
            finally
            {
                // Runs after both the normal and the exception path, so the button always returns
                // to its normal icon.
                btnBrowseServer.Enabled = true;
                btnBrowseServer.Text = "🔍";
            }

            // An empty list ends the flow with a hint to type the server name; the server box is
            // left unchanged.
            if (instances.Count == 0)
            {
                lblStatus.Text = "ไม่พบ SQL Server instances บนเครือข่าย";
                MessageBox.Show("ไม่พบ SQL Server instances บนเครือข่ายนี้\n\nสาเหตุที่เป็นไปได้:\n• SQL Server Browser service ถูกปิด\n• Firewall block UDP port 1434\n• Instance ไม่ได้เปิด broadcast\n\nกรุณาพิมพ์ Server name โดยตรง",
                    "ไม่พบ Instance", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            lblStatus.Text = $"พบ {instances.Count} instance(s)";
            // Returns null on cancel. Only a non-empty choice is written to the server box, and no
            // connection is attempted; the user still presses Connect.
            string selectedServer = ShowInstancePickerDialog(instances);
            if (!string.IsNullOrEmpty(selectedServer))
            {
                txtCustomerServer.Text = selectedServer;
                lblStatus.Text = "เลือก server: " + selectedServer;
            }
        }

        /// <summary>
        /// Merges network-announced and locally registered instances, removing duplicates by
        /// FullName in any case. Network results are added first, so an instance found both ways
        /// keeps its Network entry. Each source has its own try block, so one failing still returns
        /// the other's results. Example order: Network SRV2, Local PC1\SQLEXPRESS, Network SRV1
        /// sorts to PC1\SQLEXPRESS, SRV1, SRV2.
        /// </summary>
        private List<SqlServerInstanceInfo> DiscoverSqlInstances()
        {
            var instances = new List<SqlServerInstanceInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Instances announced on the network (SQL Server Browser)
            try
            {
                // The enumerator broadcasts a query and waits for replies, which can take seconds;
                // this is why the caller runs discovery on a worker task.
                foreach (DataRow row in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
                {
                    string serverName = row["ServerName"]?.ToString() ?? "";
                    string instanceName = row["InstanceName"]?.ToString() ?? "";
                    string version = row["Version"]?.ToString() ?? "";
                    // Only the text "Yes" in any case counts as clustered; "No", an empty value or
                    // DBNull all give false.
                    bool isClustered = row["IsClustered"]?.ToString()?.Equals("Yes", StringComparison.OrdinalIgnoreCase) ?? false;
                    // A blank instance name or MSSQLSERVER marks the default instance, which is
                    // reached by the bare server name.
                    string fullName = string.IsNullOrEmpty(instanceName) || instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? serverName
                        : serverName + "\\" + instanceName;

                    // HashSet.Add returns false for a name already seen, so only the first
                    // occurrence is kept; rows with an empty name are skipped.
                    if (!string.IsNullOrEmpty(fullName) && seen.Add(fullName))
                    {
                        instances.Add(new SqlServerInstanceInfo
                        {
                            ServerName = serverName,
                            InstanceName = instanceName,
                            FullName = fullName,
                            Version = version,
                            IsClustered = isClustered,
                            Source = "Network"
                        });
                    }
                }
            }
            catch
            {
            }

            // Instances installed on this machine
            try
            {
                foreach (var local in GetLocalSqlInstances())
                {
                    if (seen.Add(local.FullName))
                        instances.Add(local);
                }
            }
            catch
            {
            }

            // Local instances first, then by name
            instances.Sort((x, y) =>
            {
                bool xLocal = x.Source == "Local";
                bool yLocal = y.Source == "Local";
                if (xLocal != yLocal)
                    return xLocal ? -1 : 1;
                return string.Compare(x.FullName, y.FullName, StringComparison.OrdinalIgnoreCase);
            });
            return instances;
        }

        /// <summary>
        /// Reads the InstalledInstances list under both the 64-bit and the WOW6432Node roots. An
        /// instance registered under both is returned twice here; the seen set in
        /// DiscoverSqlInstances removes the second copy. Names are built from this machine's name,
        /// for example PC1 for a default instance and PC1\SQLEXPRESS for a named one.
        /// </summary>
        private List<SqlServerInstanceInfo> GetLocalSqlInstances()
        {
            var instances = new List<SqlServerInstanceInfo>();
            string machineName = Environment.MachineName;
            string[] registryRoots =
            {
                @"SOFTWARE\Microsoft\Microsoft SQL Server",
                @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server"
            };

            foreach (string root in registryRoots)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (key == null)
                            continue;

                        // The cast yields null when the value is missing or not a string array,
                        // and that root is skipped.
                        var installed = key.GetValue("InstalledInstances") as string[];
                        if (installed == null)
                            continue;

                        foreach (string instance in installed)
                        {
                            bool isDefault = instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
                            string fullName = isDefault ? machineName : machineName + "\\" + instance;
                            string version = "";
                            try
                            {
                                // Default instance: root\MSSQLServer\CurrentVersion. Named
                                // instance: root\<instance>\MSSQLServer\CurrentVersion. If this
                                // lookup fails, the version stays empty and the instance is still
                                // listed.
                                string versionKeyPath = isDefault
                                    ? root + @"\MSSQLServer\CurrentVersion"
                                    : root + "\\" + instance + @"\MSSQLServer\CurrentVersion";
                                using (RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(versionKeyPath))
                                {
                                    version = versionKey?.GetValue("CurrentVersion")?.ToString() ?? "";
                                }
                            }
                            catch
                            {
                            }

                            instances.Add(new SqlServerInstanceInfo
                            {
                                ServerName = machineName,
                                InstanceName = isDefault ? "" : instance,
                                FullName = fullName,
                                Version = version,
                                IsClustered = false,
                                Source = "Local"
                            });
                        }
                    }
                }
                catch
                {
                }
            }
            return instances;
        }

        /// <summary>
        /// Builds a modal picker in code. Each row's Tag holds FullName, and local rows are dark
        /// blue. OK and Cancel carry their own DialogResult, and are also the Enter and Esc
        /// buttons. Returns null on cancel, or on OK with no row selected.
        /// </summary>
        private string ShowInstancePickerDialog(List<SqlServerInstanceInfo> instances)
        {
            string selected = null;
            using (var dlg = new Form())
            {
                dlg.Text = "เลือก SQL Server Instance";
                dlg.Size = new Size(560, 420);
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;

                var lblInfo = new Label
                {
                    Text = $"พบ {instances.Count} SQL Server instance(s) — ดับเบิลคลิกหรือเลือกแล้วกด ตกลง",
                    Location = new Point(10, 10),
                    Size = new Size(530, 18),
                    Font = new Font("Microsoft Sans Serif", 8.5f)
                };

                var lv = new ListView
                {
                    Location = new Point(10, 34),
                    Size = new Size(530, 300),
                    View = View.Details,
                    FullRowSelect = true,
                    GridLines = true,
                    MultiSelect = false
                };
                lv.Columns.Add("Server / Instance", 220);
                lv.Columns.Add("Source", 70);
                lv.Columns.Add("Version", 100);
                lv.Columns.Add("Cluster", 70);

                foreach (var info in instances)
                {
                    var item = new ListViewItem(info.FullName);
                    item.SubItems.Add(info.Source);
                    item.SubItems.Add(info.Version);
                    item.SubItems.Add(info.IsClustered ? "Yes" : "");
                    item.Tag = info.FullName;
                    if (info.Source == "Local")
                        item.ForeColor = Color.DarkBlue;
                    lv.Items.Add(item);
                }

                var btnOk = new Button
                {
                    Text = "ตกลง",
                    DialogResult = DialogResult.OK,
                    Location = new Point(350, 345),
                    Size = new Size(90, 28)
                };
                var btnCancel = new Button
                {
                    Text = "ยกเลิก",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(450, 345),
                    Size = new Size(90, 28)
                };
                var lblHint = new Label
                {
                    Text = "💡 ถ้าไม่พบ instance ที่ต้องการ ให้พิมพ์ server name โดยตรงในช่อง Server",
                    Location = new Point(10, 342),
                    Size = new Size(330, 32),
                    ForeColor = Color.Gray,
                    Font = new Font("Microsoft Sans Serif", 7.5f)
                };

                dlg.Controls.AddRange(new Control[] { lblInfo, lv, btnOk, btnCancel, lblHint });
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                lv.DoubleClick += (s, ev) =>
                {
                    if (lv.SelectedItems.Count > 0)
                    {
                        // Double-click records the choice and closes with OK. The check after
                        // ShowDialog then reads the same selected row again.
                        selected = lv.SelectedItems[0].Tag.ToString();
                        dlg.DialogResult = DialogResult.OK;
                        dlg.Close();
                    }
                };

                if (dlg.ShowDialog(this) == DialogResult.OK && lv.SelectedItems.Count > 0)
                {
                    selected = lv.SelectedItems[0].Tag.ToString();
                }
            }
            return selected;
        }

        /// <summary>
        /// Copies the grid as tab-separated text: a header row, then one row per grid row, with
        /// hidden columns left out. Columns follow their index in the Columns collection. Tabs and
        /// line breaks inside a value become spaces, so "a\r\nb" is copied as "a b" and every
        /// record stays on one line.
        /// </summary>
        private void btnCopyDiff_Click(object sender, EventArgs e)
        {
            // Also covers a filter that hides every row, because it counts grid rows, not
            // differences.
            if (_currentResult == null || dgvDifferences.Rows.Count == 0)
            {
                MessageBox.Show("ไม่มีข้อมูล diff กรุณา Compare ก่อน", "ไม่มีข้อมูล",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Build tab-separated text from DataGridView visible columns
            var sb = new StringBuilder();

            // Header row — only visible columns
            var headers = new List<string>();
            foreach (DataGridViewColumn col in dgvDifferences.Columns)
            {
                if (col.Visible) headers.Add(col.HeaderText);
            }
            sb.AppendLine(string.Join("\t", headers));

            // Data rows
            foreach (DataGridViewRow row in dgvDifferences.Rows)
            {
                // The grid disallows adding rows, so this skip only matters if that setting
                // changes.
                if (row.IsNewRow) continue;
                var cells = new List<string>();
                foreach (DataGridViewColumn col in dgvDifferences.Columns)
                {
                    if (!col.Visible) continue;
                    var val = row.Cells[col.Index].Value;
                    string text = val == null ? "" : val.ToString();
                    // Escape tabs/newlines inside values
                    text = text.Replace("\t", " ").Replace("\r\n", " ").Replace("\n", " ");
                    cells.Add(text);
                }
                sb.AppendLine(string.Join("\t", cells));
            }

            Clipboard.SetText(sb.ToString());
            // Rows.Count is the grid's current row count, so after filtering it reports the
            // filtered number.
            lblStatus.Text = $"คัดลอก diff {dgvDifferences.Rows.Count} แถวแล้ว (วางใน Excel หรือ Notepad ได้เลย)";
            MessageBox.Show($"คัดลอก {dgvDifferences.Rows.Count} รายการแล้ว\nวางใน Excel หรือ Notepad ได้เลย",
                "คัดลอกสำเร็จ", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// components is null unless designer components are added, so only the base form's
        /// disposal runs in practice.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Creates every control, sets positions and sizes for a 12 by 25 font scale, and wires all
        /// event handlers; cboStdDatabase gets none. Initial states matter: the customer combo
        /// starts disabled as a DropDownList; Backup, Sync and History start disabled; Retry and
        /// the marquee progress bar are hidden; the password box is masked; the server box starts
        /// as "." for the local default instance.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmDatabaseStructureCompare));
            this.tabControl = new TabControl();
            this.tabCompare = new TabPage();
            this.btnCopyDiff = new Button();
            this.pnlFilter = new Panel();
            this.lblFilterRisk = new Label();
            this.cboFilterRisk = new ComboBox();
            this.lblFilterType = new Label();
            this.cboFilterType = new ComboBox();
            this.lblFilterTable = new Label();
            this.txtFilterTable = new TextBox();
            this.btnClearFilter = new Button();
            this.lblFilterCount = new Label();
            this.dgvDifferences = new DataGridView();
            this.btnSelectAll = new Button();
            this.btnDeselectAll = new Button();
            this.btnGenerateScript = new Button();
            this.btnExportReport = new Button();
            this.tabScript = new TabPage();
            this.txtScript = new TextBox();
            this.btnCopyScript = new Button();
            this.btnSaveScript = new Button();
            this.tabSummary = new TabPage();
            this.txtSummary = new TextBox();
            this.grpStd = new GroupBox();
            this.lblStdDatabaseLabel = new Label();
            this.cboStdDatabase = new ComboBox();
            this.lblStdStatus = new Label();
            this.btnRetryStd = new Button();
            this.grpCustomer = new GroupBox();
            this.btnBackupCustomer = new Button();
            this.lblCustomerServerLabel = new Label();
            this.txtCustomerServer = new TextBox();
            this.btnBrowseBackupFolder = new Button();
            this.btnBrowseServer = new Button();
            this.lblCustomerUserLabel = new Label();
            this.txtBackupFolder = new TextBox();
            this.lblBackupPathLabel = new Label();
            this.txtCustomerUser = new TextBox();
            this.lblCustomerPasswordLabel = new Label();
            this.txtCustomerPassword = new TextBox();
            this.lblCustomerDbLabel = new Label();
            this.cboCustomerDatabase = new ComboBox();
            this.btnConnectCustomer = new Button();
            this.lblCustomerStatus = new Label();
            this.btnCompare = new Button();
            this.btnClear = new Button();
            this.btnSyncToTarget = new Button();
            this.btnViewHistory = new Button();
            this.lblStatus = new Label();
            this.progressBar = new ProgressBar();
            this.tabControl.SuspendLayout();
            this.tabCompare.SuspendLayout();
            this.pnlFilter.SuspendLayout();
            ((ISupportInitialize)this.dgvDifferences).BeginInit();
            this.tabScript.SuspendLayout();
            this.tabSummary.SuspendLayout();
            this.grpStd.SuspendLayout();
            this.grpCustomer.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tabControl.Controls.Add(this.tabCompare);
            this.tabControl.Controls.Add(this.tabScript);
            this.tabControl.Controls.Add(this.tabSummary);
            this.tabControl.Location = new Point(24, 313);
            this.tabControl.Margin = new Padding(6);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new Size(2320, 923);
            this.tabControl.TabIndex = 6;
            // 
            // tabCompare
            // 
            this.tabCompare.Controls.Add(this.btnCopyDiff);
            this.tabCompare.Controls.Add(this.pnlFilter);
            this.tabCompare.Controls.Add(this.dgvDifferences);
            this.tabCompare.Controls.Add(this.btnSelectAll);
            this.tabCompare.Controls.Add(this.btnDeselectAll);
            this.tabCompare.Controls.Add(this.btnGenerateScript);
            this.tabCompare.Controls.Add(this.btnExportReport);
            this.tabCompare.Location = new Point(8, 39);
            this.tabCompare.Margin = new Padding(6);
            this.tabCompare.Name = "tabCompare";
            this.tabCompare.Padding = new Padding(6);
            this.tabCompare.Size = new Size(2304, 876);
            this.tabCompare.TabIndex = 0;
            this.tabCompare.Text = "Comparison Results";
            this.tabCompare.UseVisualStyleBackColor = true;
            // 
            // btnCopyDiff
            // 
            this.btnCopyDiff.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCopyDiff.Location = new Point(436, 808);
            this.btnCopyDiff.Margin = new Padding(6);
            this.btnCopyDiff.Name = "btnCopyDiff";
            this.btnCopyDiff.Size = new Size(200, 54);
            this.btnCopyDiff.TabIndex = 11;
            this.btnCopyDiff.Text = "Copy Diff";
            this.btnCopyDiff.UseVisualStyleBackColor = true;
            this.btnCopyDiff.Click += new EventHandler(this.btnCopyDiff_Click);
            // 
            // pnlFilter
            // 
            this.pnlFilter.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.pnlFilter.BorderStyle = BorderStyle.FixedSingle;
            this.pnlFilter.Controls.Add(this.lblFilterRisk);
            this.pnlFilter.Controls.Add(this.cboFilterRisk);
            this.pnlFilter.Controls.Add(this.lblFilterType);
            this.pnlFilter.Controls.Add(this.cboFilterType);
            this.pnlFilter.Controls.Add(this.lblFilterTable);
            this.pnlFilter.Controls.Add(this.txtFilterTable);
            this.pnlFilter.Controls.Add(this.btnClearFilter);
            this.pnlFilter.Controls.Add(this.lblFilterCount);
            this.pnlFilter.Location = new Point(12, 12);
            this.pnlFilter.Margin = new Padding(6);
            this.pnlFilter.Name = "pnlFilter";
            this.pnlFilter.Size = new Size(2278, 60);
            this.pnlFilter.TabIndex = 10;
            // 
            // lblFilterRisk
            // 
            this.lblFilterRisk.AutoSize = true;
            this.lblFilterRisk.Location = new Point(8, 15);
            this.lblFilterRisk.Margin = new Padding(6, 0, 6, 0);
            this.lblFilterRisk.Name = "lblFilterRisk";
            this.lblFilterRisk.Size = new Size(60, 25);
            this.lblFilterRisk.TabIndex = 0;
            this.lblFilterRisk.Text = "Risk:";
            // 
            // cboFilterRisk
            // 
            this.cboFilterRisk.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboFilterRisk.Location = new Point(76, 10);
            this.cboFilterRisk.Margin = new Padding(6);
            this.cboFilterRisk.Name = "cboFilterRisk";
            this.cboFilterRisk.Size = new Size(176, 33);
            this.cboFilterRisk.TabIndex = 1;
            this.cboFilterRisk.SelectedIndexChanged += new EventHandler(this.cboFilterRisk_SelectedIndexChanged);
            // 
            // lblFilterType
            // 
            this.lblFilterType.AutoSize = true;
            this.lblFilterType.Location = new Point(276, 15);
            this.lblFilterType.Margin = new Padding(6, 0, 6, 0);
            this.lblFilterType.Name = "lblFilterType";
            this.lblFilterType.Size = new Size(66, 25);
            this.lblFilterType.TabIndex = 2;
            this.lblFilterType.Text = "Type:";
            // 
            // cboFilterType
            // 
            this.cboFilterType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboFilterType.Location = new Point(352, 10);
            this.cboFilterType.Margin = new Padding(6);
            this.cboFilterType.Name = "cboFilterType";
            this.cboFilterType.Size = new Size(316, 33);
            this.cboFilterType.TabIndex = 3;
            this.cboFilterType.SelectedIndexChanged += new EventHandler(this.cboFilterType_SelectedIndexChanged);
            // 
            // lblFilterTable
            // 
            this.lblFilterTable.AutoSize = true;
            this.lblFilterTable.Location = new Point(692, 15);
            this.lblFilterTable.Margin = new Padding(6, 0, 6, 0);
            this.lblFilterTable.Name = "lblFilterTable";
            this.lblFilterTable.Size = new Size(72, 25);
            this.lblFilterTable.TabIndex = 4;
            this.lblFilterTable.Text = "Table:";
            // 
            // txtFilterTable
            // 
            this.txtFilterTable.Location = new Point(772, 10);
            this.txtFilterTable.Margin = new Padding(6);
            this.txtFilterTable.Name = "txtFilterTable";
            this.txtFilterTable.Size = new Size(296, 31);
            this.txtFilterTable.TabIndex = 5;
            this.txtFilterTable.TextChanged += new EventHandler(this.txtFilterTable_TextChanged);
            // 
            // btnClearFilter
            // 
            this.btnClearFilter.Location = new Point(1088, 6);
            this.btnClearFilter.Margin = new Padding(6);
            this.btnClearFilter.Name = "btnClearFilter";
            this.btnClearFilter.Size = new Size(160, 46);
            this.btnClearFilter.TabIndex = 6;
            this.btnClearFilter.Text = "Clear Filter";
            this.btnClearFilter.UseVisualStyleBackColor = true;
            this.btnClearFilter.Click += new EventHandler(this.btnClearFilter_Click);
            // 
            // lblFilterCount
            // 
            this.lblFilterCount.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblFilterCount.AutoSize = true;
            this.lblFilterCount.Location = new Point(1960, 15);
            this.lblFilterCount.Margin = new Padding(6, 0, 6, 0);
            this.lblFilterCount.Name = "lblFilterCount";
            this.lblFilterCount.Size = new Size(0, 25);
            this.lblFilterCount.TabIndex = 7;
            // 
            // dgvDifferences
            // 
            this.dgvDifferences.AllowUserToAddRows = false;
            this.dgvDifferences.AllowUserToDeleteRows = false;
            this.dgvDifferences.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.dgvDifferences.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvDifferences.Location = new Point(12, 85);
            this.dgvDifferences.Margin = new Padding(6);
            this.dgvDifferences.Name = "dgvDifferences";
            this.dgvDifferences.RowHeadersWidth = 82;
            this.dgvDifferences.Size = new Size(2280, 708);
            this.dgvDifferences.TabIndex = 0;
            this.dgvDifferences.CurrentCellDirtyStateChanged += new EventHandler(this.dgvDifferences_CurrentCellDirtyStateChanged);
            // 
            // btnSelectAll
            // 
            this.btnSelectAll.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnSelectAll.Location = new Point(12, 808);
            this.btnSelectAll.Margin = new Padding(6);
            this.btnSelectAll.Name = "btnSelectAll";
            this.btnSelectAll.Size = new Size(200, 54);
            this.btnSelectAll.TabIndex = 1;
            this.btnSelectAll.Text = "Select All";
            this.btnSelectAll.UseVisualStyleBackColor = true;
            this.btnSelectAll.Click += new EventHandler(this.btnSelectAll_Click);
            // 
            // btnDeselectAll
            // 
            this.btnDeselectAll.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnDeselectAll.Location = new Point(224, 808);
            this.btnDeselectAll.Margin = new Padding(6);
            this.btnDeselectAll.Name = "btnDeselectAll";
            this.btnDeselectAll.Size = new Size(200, 54);
            this.btnDeselectAll.TabIndex = 2;
            this.btnDeselectAll.Text = "Deselect All";
            this.btnDeselectAll.UseVisualStyleBackColor = true;
            this.btnDeselectAll.Click += new EventHandler(this.btnDeselectAll_Click);
            // 
            // btnGenerateScript
            // 
            this.btnGenerateScript.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnGenerateScript.Location = new Point(1860, 808);
            this.btnGenerateScript.Margin = new Padding(6);
            this.btnGenerateScript.Name = "btnGenerateScript";
            this.btnGenerateScript.Size = new Size(220, 54);
            this.btnGenerateScript.TabIndex = 3;
            this.btnGenerateScript.Text = "Generate Script";
            this.btnGenerateScript.UseVisualStyleBackColor = true;
            this.btnGenerateScript.Click += new EventHandler(this.btnGenerateScript_Click);
            // 
            // btnExportReport
            // 
            this.btnExportReport.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnExportReport.Location = new Point(2092, 808);
            this.btnExportReport.Margin = new Padding(6);
            this.btnExportReport.Name = "btnExportReport";
            this.btnExportReport.Size = new Size(200, 54);
            this.btnExportReport.TabIndex = 4;
            this.btnExportReport.Text = "Export Report";
            this.btnExportReport.UseVisualStyleBackColor = true;
            this.btnExportReport.Click += new EventHandler(this.btnExportReport_Click);
            // 
            // tabScript
            // 
            this.tabScript.Controls.Add(this.txtScript);
            this.tabScript.Controls.Add(this.btnCopyScript);
            this.tabScript.Controls.Add(this.btnSaveScript);
            this.tabScript.Location = new Point(8, 39);
            this.tabScript.Margin = new Padding(6);
            this.tabScript.Name = "tabScript";
            this.tabScript.Padding = new Padding(6);
            this.tabScript.Size = new Size(2304, 876);
            this.tabScript.TabIndex = 1;
            this.tabScript.Text = "Generated Script";
            this.tabScript.UseVisualStyleBackColor = true;
            // 
            // txtScript
            // 
            this.txtScript.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtScript.Font = new Font("Tahoma", 9F);
            this.txtScript.Location = new Point(12, 12);
            this.txtScript.Margin = new Padding(6);
            this.txtScript.Multiline = true;
            this.txtScript.Name = "txtScript";
            this.txtScript.ScrollBars = ScrollBars.Both;
            this.txtScript.Size = new Size(2276, 816);
            this.txtScript.TabIndex = 0;
            this.txtScript.WordWrap = false;
            // 
            // btnCopyScript
            // 
            this.btnCopyScript.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCopyScript.Location = new Point(1860, 842);
            this.btnCopyScript.Margin = new Padding(6);
            this.btnCopyScript.Name = "btnCopyScript";
            this.btnCopyScript.Size = new Size(220, 54);
            this.btnCopyScript.TabIndex = 1;
            this.btnCopyScript.Text = "Copy Script";
            this.btnCopyScript.UseVisualStyleBackColor = true;
            this.btnCopyScript.Click += new EventHandler(this.btnCopyScript_Click);
            // 
            // btnSaveScript
            // 
            this.btnSaveScript.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnSaveScript.Location = new Point(2092, 842);
            this.btnSaveScript.Margin = new Padding(6);
            this.btnSaveScript.Name = "btnSaveScript";
            this.btnSaveScript.Size = new Size(200, 54);
            this.btnSaveScript.TabIndex = 2;
            this.btnSaveScript.Text = "Save Script";
            this.btnSaveScript.UseVisualStyleBackColor = true;
            this.btnSaveScript.Click += new EventHandler(this.btnSaveScript_Click);
            // 
            // tabSummary
            // 
            this.tabSummary.Controls.Add(this.txtSummary);
            this.tabSummary.Location = new Point(8, 39);
            this.tabSummary.Margin = new Padding(6);
            this.tabSummary.Name = "tabSummary";
            this.tabSummary.Size = new Size(2304, 876);
            this.tabSummary.TabIndex = 2;
            this.tabSummary.Text = "Summary";
            this.tabSummary.UseVisualStyleBackColor = true;
            // 
            // txtSummary
            // 
            this.txtSummary.Dock = DockStyle.Fill;
            this.txtSummary.Font = new Font("Tahoma", 9F);
            this.txtSummary.Location = new Point(0, 0);
            this.txtSummary.Margin = new Padding(6);
            this.txtSummary.Multiline = true;
            this.txtSummary.Name = "txtSummary";
            this.txtSummary.ReadOnly = true;
            this.txtSummary.ScrollBars = ScrollBars.Both;
            this.txtSummary.Size = new Size(2304, 876);
            this.txtSummary.TabIndex = 0;
            this.txtSummary.WordWrap = false;
            // 
            // grpStd
            // 
            this.grpStd.Controls.Add(this.lblStdDatabaseLabel);
            this.grpStd.Controls.Add(this.cboStdDatabase);
            this.grpStd.Controls.Add(this.lblStdStatus);
            this.grpStd.Controls.Add(this.btnRetryStd);
            this.grpStd.Location = new Point(24, 23);
            this.grpStd.Margin = new Padding(6);
            this.grpStd.Name = "grpStd";
            this.grpStd.Padding = new Padding(6);
            this.grpStd.Size = new Size(1024, 106);
            this.grpStd.TabIndex = 0;
            this.grpStd.TabStop = false;
            this.grpStd.Text = "STD Database (ผู้พัฒนาตัวอย่าง)";
            // 
            // lblStdDatabaseLabel
            // 
            this.lblStdDatabaseLabel.AutoSize = true;
            this.lblStdDatabaseLabel.Location = new Point(20, 42);
            this.lblStdDatabaseLabel.Margin = new Padding(6, 0, 6, 0);
            this.lblStdDatabaseLabel.Name = "lblStdDatabaseLabel";
            this.lblStdDatabaseLabel.Size = new Size(110, 25);
            this.lblStdDatabaseLabel.TabIndex = 0;
            this.lblStdDatabaseLabel.Text = "Database:";
            // 
            // cboStdDatabase
            // 
            this.cboStdDatabase.FormattingEnabled = true;
            this.cboStdDatabase.Location = new Point(140, 37);
            this.cboStdDatabase.Margin = new Padding(6);
            this.cboStdDatabase.Name = "cboStdDatabase";
            this.cboStdDatabase.Size = new Size(400, 33);
            this.cboStdDatabase.TabIndex = 1;
            // 
            // lblStdStatus
            // 
            this.lblStdStatus.AutoSize = true;
            this.lblStdStatus.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.lblStdStatus.ForeColor = Color.Green;
            this.lblStdStatus.Location = new Point(560, 42);
            this.lblStdStatus.Margin = new Padding(6, 0, 6, 0);
            this.lblStdStatus.Name = "lblStdStatus";
            this.lblStdStatus.Size = new Size(126, 29);
            this.lblStdStatus.TabIndex = 2;
            this.lblStdStatus.Text = "สถานะ Std";
            // 
            // btnRetryStd
            // 
            this.btnRetryStd.Location = new Point(840, 35);
            this.btnRetryStd.Margin = new Padding(6);
            this.btnRetryStd.Name = "btnRetryStd";
            this.btnRetryStd.Size = new Size(164, 46);
            this.btnRetryStd.TabIndex = 3;
            this.btnRetryStd.Text = "🔄 Retry";
            this.btnRetryStd.UseVisualStyleBackColor = true;
            this.btnRetryStd.Visible = false;
            this.btnRetryStd.Click += new EventHandler(this.btnRetryStd_Click);
            // 
            // grpCustomer
            // 
            this.grpCustomer.Controls.Add(this.btnBackupCustomer);
            this.grpCustomer.Controls.Add(this.lblCustomerServerLabel);
            this.grpCustomer.Controls.Add(this.txtCustomerServer);
            this.grpCustomer.Controls.Add(this.btnBrowseBackupFolder);
            this.grpCustomer.Controls.Add(this.btnBrowseServer);
            this.grpCustomer.Controls.Add(this.lblCustomerUserLabel);
            this.grpCustomer.Controls.Add(this.txtBackupFolder);
            this.grpCustomer.Controls.Add(this.lblBackupPathLabel);
            this.grpCustomer.Controls.Add(this.txtCustomerUser);
            this.grpCustomer.Controls.Add(this.lblCustomerPasswordLabel);
            this.grpCustomer.Controls.Add(this.txtCustomerPassword);
            this.grpCustomer.Controls.Add(this.lblCustomerDbLabel);
            this.grpCustomer.Controls.Add(this.cboCustomerDatabase);
            this.grpCustomer.Controls.Add(this.btnConnectCustomer);
            this.grpCustomer.Controls.Add(this.lblCustomerStatus);
            this.grpCustomer.Location = new Point(1060, 23);
            this.grpCustomer.Margin = new Padding(6);
            this.grpCustomer.Name = "grpCustomer";
            this.grpCustomer.Padding = new Padding(6);
            this.grpCustomer.Size = new Size(1284, 221);
            this.grpCustomer.TabIndex = 1;
            this.grpCustomer.TabStop = false;
            this.grpCustomer.Text = "Customer Database";
            // 
            // btnBackupCustomer
            // 
            this.btnBackupCustomer.Enabled = false;
            this.btnBackupCustomer.Location = new Point(1012, 142);
            this.btnBackupCustomer.Margin = new Padding(6);
            this.btnBackupCustomer.Name = "btnBackupCustomer";
            this.btnBackupCustomer.Size = new Size(252, 46);
            this.btnBackupCustomer.TabIndex = 13;
            this.btnBackupCustomer.Text = "⛁ Backup";
            this.btnBackupCustomer.UseVisualStyleBackColor = true;
            this.btnBackupCustomer.Click += new EventHandler(this.btnBackupCustomer_Click);
            // 
            // lblCustomerServerLabel
            // 
            this.lblCustomerServerLabel.AutoSize = true;
            this.lblCustomerServerLabel.Location = new Point(40, 42);
            this.lblCustomerServerLabel.Margin = new Padding(6, 0, 6, 0);
            this.lblCustomerServerLabel.Name = "lblCustomerServerLabel";
            this.lblCustomerServerLabel.Size = new Size(81, 25);
            this.lblCustomerServerLabel.TabIndex = 0;
            this.lblCustomerServerLabel.Text = "Server:";
            // 
            // txtCustomerServer
            // 
            this.txtCustomerServer.Location = new Point(132, 37);
            this.txtCustomerServer.Margin = new Padding(6);
            this.txtCustomerServer.Name = "txtCustomerServer";
            this.txtCustomerServer.Size = new Size(386, 31);
            this.txtCustomerServer.TabIndex = 1;
            this.txtCustomerServer.Text = ".";
            // 
            // btnBrowseBackupFolder
            // 
            this.btnBrowseBackupFolder.Location = new Point(776, 142);
            this.btnBrowseBackupFolder.Margin = new Padding(6);
            this.btnBrowseBackupFolder.Name = "btnBrowseBackupFolder";
            this.btnBrowseBackupFolder.Size = new Size(104, 46);
            this.btnBrowseBackupFolder.TabIndex = 12;
            this.btnBrowseBackupFolder.Text = "...";
            this.btnBrowseBackupFolder.UseVisualStyleBackColor = true;
            this.btnBrowseBackupFolder.Click += new EventHandler(this.btnBrowseBackupFolder_Click);
            // 
            // btnBrowseServer
            // 
            this.btnBrowseServer.Location = new Point(534, 33);
            this.btnBrowseServer.Margin = new Padding(6);
            this.btnBrowseServer.Name = "btnBrowseServer";
            this.btnBrowseServer.Size = new Size(104, 46);
            this.btnBrowseServer.TabIndex = 2;
            this.btnBrowseServer.Text = "🔍";
            this.btnBrowseServer.UseVisualStyleBackColor = true;
            this.btnBrowseServer.Click += new EventHandler(this.btnBrowseServer_Click);
            // 
            // lblCustomerUserLabel
            // 
            this.lblCustomerUserLabel.AutoSize = true;
            this.lblCustomerUserLabel.Location = new Point(656, 42);
            this.lblCustomerUserLabel.Margin = new Padding(6, 0, 6, 0);
            this.lblCustomerUserLabel.Name = "lblCustomerUserLabel";
            this.lblCustomerUserLabel.Size = new Size(63, 25);
            this.lblCustomerUserLabel.TabIndex = 2;
            this.lblCustomerUserLabel.Text = "User:";
            // 
            // txtBackupFolder
            // 
            this.txtBackupFolder.Location = new Point(132, 150);
            this.txtBackupFolder.Margin = new Padding(6);
            this.txtBackupFolder.Name = "txtBackupFolder";
            this.txtBackupFolder.Size = new Size(628, 31);
            this.txtBackupFolder.TabIndex = 11;
            // 
            // lblBackupPathLabel
            // 
            this.lblBackupPathLabel.AutoSize = true;
            this.lblBackupPathLabel.Location = new Point(0, 163);
            this.lblBackupPathLabel.Margin = new Padding(6, 0, 6, 0);
            this.lblBackupPathLabel.Name = "lblBackupPathLabel";
            this.lblBackupPathLabel.Size = new Size(120, 25);
            this.lblBackupPathLabel.TabIndex = 10;
            this.lblBackupPathLabel.Text = "Backup dir:";
            // 
            // txtCustomerUser
            // 
            this.txtCustomerUser.Location = new Point(728, 37);
            this.txtCustomerUser.Margin = new Padding(6);
            this.txtCustomerUser.Name = "txtCustomerUser";
            this.txtCustomerUser.Size = new Size(148, 31);
            this.txtCustomerUser.TabIndex = 3;
            this.txtCustomerUser.Text = "sa";
            // 
            // lblCustomerPasswordLabel
            // 
            this.lblCustomerPasswordLabel.AutoSize = true;
            this.lblCustomerPasswordLabel.Location = new Point(892, 42);
            this.lblCustomerPasswordLabel.Margin = new Padding(6, 0, 6, 0);
            this.lblCustomerPasswordLabel.Name = "lblCustomerPasswordLabel";
            this.lblCustomerPasswordLabel.Size = new Size(112, 25);
            this.lblCustomerPasswordLabel.TabIndex = 4;
            this.lblCustomerPasswordLabel.Text = "Password:";
            // 
            // txtCustomerPassword
            // 
            this.txtCustomerPassword.Location = new Point(1012, 37);
            this.txtCustomerPassword.Margin = new Padding(6);
            this.txtCustomerPassword.Name = "txtCustomerPassword";
            this.txtCustomerPassword.PasswordChar = '*';
            this.txtCustomerPassword.Size = new Size(244, 31);
            this.txtCustomerPassword.TabIndex = 5;
            this.txtCustomerPassword.Text = "<CUSTOMER_PASSWORD>";
            // 
            // lblCustomerDbLabel
            // 
            this.lblCustomerDbLabel.AutoSize = true;
            this.lblCustomerDbLabel.Location = new Point(10, 96);
            this.lblCustomerDbLabel.Margin = new Padding(6, 0, 6, 0);
            this.lblCustomerDbLabel.Name = "lblCustomerDbLabel";
            this.lblCustomerDbLabel.Size = new Size(110, 25);
            this.lblCustomerDbLabel.TabIndex = 6;
            this.lblCustomerDbLabel.Text = "Database:";
            // 
            // cboCustomerDatabase
            // 
            this.cboCustomerDatabase.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboCustomerDatabase.Enabled = false;
            this.cboCustomerDatabase.FormattingEnabled = true;
            this.cboCustomerDatabase.Location = new Point(132, 90);
            this.cboCustomerDatabase.Margin = new Padding(6);
            this.cboCustomerDatabase.Name = "cboCustomerDatabase";
            this.cboCustomerDatabase.Size = new Size(502, 33);
            this.cboCustomerDatabase.TabIndex = 7;
            this.cboCustomerDatabase.SelectedIndexChanged += new EventHandler(this.cboCustomerDatabase_SelectedIndexChanged);
            // 
            // btnConnectCustomer
            // 
            this.btnConnectCustomer.Location = new Point(1012, 87);
            this.btnConnectCustomer.Margin = new Padding(6);
            this.btnConnectCustomer.Name = "btnConnectCustomer";
            this.btnConnectCustomer.Size = new Size(252, 46);
            this.btnConnectCustomer.TabIndex = 8;
            this.btnConnectCustomer.Text = "Connect";
            this.btnConnectCustomer.UseVisualStyleBackColor = true;
            this.btnConnectCustomer.Click += new EventHandler(this.btnConnectCustomer_Click);
            // 
            // lblCustomerStatus
            // 
            this.lblCustomerStatus.AutoSize = true;
            this.lblCustomerStatus.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.lblCustomerStatus.Location = new Point(656, 104);
            this.lblCustomerStatus.Margin = new Padding(6, 0, 6, 0);
            this.lblCustomerStatus.Name = "lblCustomerStatus";
            this.lblCustomerStatus.Size = new Size(200, 29);
            this.lblCustomerStatus.TabIndex = 9;
            this.lblCustomerStatus.Text = "จำนวน Database";
            // 
            // btnCompare
            // 
            this.btnCompare.BackColor = Color.FromArgb(0, 120, 215);
            this.btnCompare.FlatStyle = FlatStyle.Flat;
            this.btnCompare.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.btnCompare.ForeColor = Color.White;
            this.btnCompare.Location = new Point(2108, 254);
            this.btnCompare.Margin = new Padding(6);
            this.btnCompare.Name = "btnCompare";
            this.btnCompare.Size = new Size(236, 58);
            this.btnCompare.TabIndex = 4;
            this.btnCompare.Text = "▶ Compare";
            this.btnCompare.UseVisualStyleBackColor = false;
            this.btnCompare.Click += new EventHandler(this.btnCompare_Click);
            // 
            // btnClear
            // 
            this.btnClear.Location = new Point(1936, 256);
            this.btnClear.Margin = new Padding(6);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new Size(160, 58);
            this.btnClear.TabIndex = 5;
            this.btnClear.Text = "Clear";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new EventHandler(this.btnClear_Click);
            // 
            // btnSyncToTarget
            // 
            this.btnSyncToTarget.BackColor = Color.FromArgb(0, 140, 0);
            this.btnSyncToTarget.Enabled = false;
            this.btnSyncToTarget.FlatStyle = FlatStyle.Flat;
            this.btnSyncToTarget.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.btnSyncToTarget.ForeColor = Color.White;
            this.btnSyncToTarget.Location = new Point(1680, 256);
            this.btnSyncToTarget.Margin = new Padding(6);
            this.btnSyncToTarget.Name = "btnSyncToTarget";
            this.btnSyncToTarget.Size = new Size(244, 58);
            this.btnSyncToTarget.TabIndex = 9;
            this.btnSyncToTarget.Text = "⚡ Sync to Target";
            this.btnSyncToTarget.UseVisualStyleBackColor = false;
            this.btnSyncToTarget.Click += new EventHandler(this.btnSyncToTarget_Click);
            // 
            // btnViewHistory
            // 
            this.btnViewHistory.Enabled = false;
            this.btnViewHistory.Location = new Point(1436, 256);
            this.btnViewHistory.Margin = new Padding(6);
            this.btnViewHistory.Name = "btnViewHistory";
            this.btnViewHistory.Size = new Size(232, 58);
            this.btnViewHistory.TabIndex = 10;
            this.btnViewHistory.Text = "📋 History";
            this.btnViewHistory.UseVisualStyleBackColor = true;
            this.btnViewHistory.Click += new EventHandler(this.btnViewHistory_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new Point(24, 1265);
            this.lblStatus.Margin = new Padding(6, 0, 6, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(74, 25);
            this.lblStatus.TabIndex = 7;
            this.lblStatus.Text = "Ready";
            // 
            // progressBar
            // 
            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(400, 1256);
            this.progressBar.Margin = new Padding(6);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(1944, 35);
            this.progressBar.Style = ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 8;
            this.progressBar.Visible = false;
            // 
            // FrmDatabaseStructureCompare
            // 
            this.AutoScaleDimensions = new SizeF(12F, 25F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(2368, 1310);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnViewHistory);
            this.Controls.Add(this.btnSyncToTarget);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.btnCompare);
            this.Controls.Add(this.grpStd);
            this.Controls.Add(this.grpCustomer);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new Padding(6);
            this.MinimumSize = new Size(1524, 888);
            this.Name = "FrmDatabaseStructureCompare";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "RALRAREX Database Compare";
            this.Load += new EventHandler(this.FrmDatabaseStructureCompare_Load);
            this.tabControl.ResumeLayout(false);
            this.tabCompare.ResumeLayout(false);
            this.pnlFilter.ResumeLayout(false);
            this.pnlFilter.PerformLayout();
            ((ISupportInitialize)this.dgvDifferences).EndInit();
            this.tabScript.ResumeLayout(false);
            this.tabScript.PerformLayout();
            this.tabSummary.ResumeLayout(false);
            this.tabSummary.PerformLayout();
            this.grpStd.ResumeLayout(false);
            this.grpStd.PerformLayout();
            this.grpCustomer.ResumeLayout(false);
            this.grpCustomer.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Stays null because InitializeComponent adds no components to it; Dispose checks it
        /// before disposing.
        /// </summary>
        private IContainer components = null;
        private TabControl tabControl;
        private TabPage tabCompare;
        private Panel pnlFilter;
        private Label lblFilterRisk;
        private ComboBox cboFilterRisk;
        private Label lblFilterType;
        private ComboBox cboFilterType;
        private Label lblFilterTable;
        private TextBox txtFilterTable;
        private Button btnClearFilter;
        private Label lblFilterCount;
        private TabPage tabScript;
        private TabPage tabSummary;
        private GroupBox grpStd;
        private Label lblStdDatabaseLabel;
        private ComboBox cboStdDatabase;
        private Label lblStdStatus;
        private Button btnRetryStd;
        private GroupBox grpCustomer;
        private Label lblCustomerServerLabel;
        private TextBox txtCustomerServer;
        private Button btnBrowseServer;
        private Label lblCustomerUserLabel;
        private TextBox txtCustomerUser;
        private Label lblCustomerPasswordLabel;
        private TextBox txtCustomerPassword;
        private Label lblCustomerDbLabel;
        private ComboBox cboCustomerDatabase;
        private Button btnConnectCustomer;
        private Label lblCustomerStatus;
        private Button btnCompare;
        private Button btnSyncToTarget;
        private Button btnViewHistory;
        private Button btnClear;
        private DataGridView dgvDifferences;
        private Button btnSelectAll;
        private Button btnDeselectAll;
        private Button btnGenerateScript;
        private Button btnExportReport;
        private TextBox txtScript;
        private Button btnCopyScript;
        private Button btnSaveScript;
        private TextBox txtSummary;
        private Label lblStatus;
        private ProgressBar progressBar;
        private Button btnCopyDiff;
        /// <summary>
        /// Backup controls: txtBackupFolder holds the optional server-side folder that
        /// btnBackupCustomer_Click passes to BackupCustomerDatabase, and btnBrowseBackupFolder
        /// fills it.
        /// </summary>
        private Button btnBackupCustomer;
        private Label lblBackupPathLabel;
        private TextBox txtBackupFolder;
        private Button btnBrowseBackupFolder;
    }
}
