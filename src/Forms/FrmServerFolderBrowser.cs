/*
 * Builds a lazily loaded folder tree of the SQL Server host. Load adds the fixed drives as root
 * nodes and opens the tree toward the starting path. The first expansion of each node replaces its
 * placeholder child with the real subfolders. Every node keeps its full server path in Tag, which
 * both the expansion query and SelectedPath read. All server calls go through Query, which turns
 * any failure into a red status message and a null result, so callers simply stop.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;

namespace DatabaseStructureCompare.Forms
{
    /// <summary>
    /// Folder picker for the SQL Server machine, where BACKUP writes. The folders are read on the
    /// server with xp_fixeddrives and xp_dirtree, so the paths are the server's, not this PC's.
    /// </summary>
    public class FrmServerFolderBrowser : Form
    {
        // Placeholder child that makes an unread folder expandable; replaced when it is opened.
        private const string PendingNode = "...";

        /// <summary>
        /// A fresh connection is opened from this string on every Query call; nothing stays open
        /// between expansions.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// The starting folder, which may be empty; OpenPath then does nothing and only the drives
        /// are shown.
        /// </summary>
        private readonly string _currentPath;

        /// <summary>The folder chosen with OK; stays null on Cancel.</summary>
        public string SelectedPath { get; private set; }

        private System.ComponentModel.IContainer components = null;
        private TreeView tvFolders;
        private Label lblStatus;
        private Button btnOk;
        private Button btnCancel;

        public FrmServerFolderBrowser(string connectionString, string currentPath)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _currentPath = currentPath;
        }

        private void FrmServerFolderBrowser_Load(object sender, EventArgs e)
        {
            // xp_fixeddrives gives bare drive letters in its first column, such as C. A null
            // result means the error is already shown, and no nodes are added.
            List<string> drives = Query("EXEC master.dbo.xp_fixeddrives", null);
            if (drives == null)
                return;
            foreach (string drive in drives)
                tvFolders.Nodes.Add(NewFolderNode(drive + @":\", drive + ":"));
            lblStatus.Text = $"พบ {drives.Count} ไดรฟ์บน SQL Server";
            // This must run after the drive nodes exist, because OpenPath only walks nodes already
            // in the tree. Each Expand it calls raises BeforeExpand, which loads that level from
            // the server before the next segment is searched.
            OpenPath(_currentPath);
        }

        /// <summary>
        /// Opens the tree along the given path as far as its folders exist and selects the last
        /// one found, so the browser starts where the backup folder box already points.
        /// </summary>
        private void OpenPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            TreeNodeCollection nodes = tvFolders.Nodes;
            TreeNode found = null;
            // For D:\SQL\Backup the segments are D:, SQL, Backup. The walk stops at the first
            // segment that matches no node and keeps the deepest match, so a partly missing path
            // still opens as far as it exists.
            foreach (string part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TreeNode next = null;
                foreach (TreeNode node in nodes)
                {
                    // Matched without regard to case, as Windows folder names are.
                    if (string.Equals(node.Text, part, StringComparison.OrdinalIgnoreCase))
                    {
                        next = node;
                        break;
                    }
                }
                if (next == null)
                    break;
                found = next;
                // Expanding raises BeforeExpand synchronously, so found.Nodes already holds the
                // real subfolders when the next segment is searched.
                found.Expand();
                nodes = found.Nodes;
            }
            if (found != null)
                tvFolders.SelectedNode = found;
        }

        private void tvFolders_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            TreeNode node = e.Node;
            // Only a node whose sole child is the placeholder is still unread. Nodes loaded
            // earlier keep their children and skip the query, and a folder found empty has no
            // children left to trigger it again.
            if (node.Nodes.Count != 1 || node.Nodes[0].Text != PendingNode)
                return;
            string path = (string)node.Tag;
            // depth 1 lists only the direct subfolders; file = 0 leaves files out.
            List<string> folders = Query("EXEC master.sys.xp_dirtree @path, 1, 0", path);
            // The placeholder is removed even when the read fails, so a failed node shows no
            // children afterwards.
            node.Nodes.Clear();
            if (folders == null)
                return;
            folders.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders)
                node.Nodes.Add(NewFolderNode(path.TrimEnd('\\') + "\\" + folder, folder));
            lblStatus.Text = path;
        }

        private static TreeNode NewFolderNode(string path, string text)
        {
            // Tag holds the full server path while Text holds only the folder name shown in the
            // tree.
            var node = new TreeNode(text) { Tag = path };
            node.Nodes.Add(PendingNode);
            return node;
        }

        /// <summary>
        /// Returns the first column of every row, or null after showing the error: a server that
        /// refuses the extended procedures must not close the dialog or the program.
        /// </summary>
        private List<string> Query(string sql, string path)
        {
            try
            {
                var values = new List<string>();
                using (var conn = new SqlConnection(_connectionString))
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // Only the xp_dirtree call supplies a path; the drive query passes null and
                    // gets no parameter.
                    if (path != null)
                        cmd.Parameters.AddWithValue("@path", path);
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            values.Add(Convert.ToString(reader[0]));
                    }
                }
                return values;
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "อ่านโฟลเดอร์ไม่สำเร็จ: " + ex.Message;
                return null;
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            if (tvFolders.SelectedNode == null)
            {
                MessageBox.Show("กรุณาเลือกโฟลเดอร์", "ข้อมูลไม่ครบ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The result is the node's Tag, the full path, not its display text: choosing the
            // drive node C: returns C:\.
            SelectedPath = (string)tvFolders.SelectedNode.Tag;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tvFolders = new TreeView();
            this.lblStatus = new Label();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            //
            // tvFolders
            //
            this.tvFolders.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tvFolders.HideSelection = false;
            this.tvFolders.Location = new Point(12, 12);
            this.tvFolders.Name = "tvFolders";
            this.tvFolders.Size = new Size(410, 300);
            this.tvFolders.TabIndex = 0;
            this.tvFolders.BeforeExpand += new TreeViewCancelEventHandler(this.tvFolders_BeforeExpand);
            //
            // lblStatus
            //
            this.lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblStatus.Location = new Point(12, 318);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(410, 30);
            this.lblStatus.TabIndex = 1;
            //
            // btnOk
            //
            this.btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnOk.Location = new Point(256, 352);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(80, 28);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "ตกลง";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            //
            // btnCancel
            //
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(342, 352);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(80, 28);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "ยกเลิก";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // FrmServerFolderBrowser
            //
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(434, 392);
            this.Controls.Add(this.tvFolders);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.MinimizeBox = false;
            this.Name = "FrmServerFolderBrowser";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "เลือกโฟลเดอร์บน SQL Server";
            this.Load += new EventHandler(this.FrmServerFolderBrowser_Load);
            this.ResumeLayout(false);
        }
    }
}
