/*
 * Shows the sync history kept in one customer database as a three-level drill-down. On load every
 * batch fills the top list. Selecting a batch queries its steps into the middle list, and
 * selecting a step writes its message and script into the read-only text box. Each list row
 * carries its MigrationBatch or MigrationDetail in Tag, so the selection handlers read the model
 * back without another lookup; only the batch handler goes back to the database, with the batch
 * id. Errors from either query are shown in the status label instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;

namespace DatabaseStructureCompare.Forms
{
    /// <summary>
    /// Lists the sync runs MigrationHistoryService saved in the customer database; choosing a run
    /// lists its steps, and choosing a step shows its script and message.
    /// </summary>
    public class FrmMigrationHistory : Form
    {
        /// <summary>
        /// Kept for the form's lifetime and passed to every history query; the form itself never
        /// opens a connection.
        /// </summary>
        private readonly string _connectionString;
        private readonly MigrationHistoryService _historyService = new MigrationHistoryService();

        private System.ComponentModel.IContainer components = null;
        private ListView lvBatches;
        private ListView lvDetails;
        private TextBox txtDetail;
        private Label lblStatus;
        private Button btnClose;

        public FrmMigrationHistory(string connectionString)
        {
            InitializeComponent();
            _connectionString = connectionString;
        }

        private void FrmMigrationHistory_Load(object sender, EventArgs e)
        {
            try
            {
                // GetBatches returns an empty list for a database that has no history tables.
                List<MigrationBatch> batches = _historyService.GetBatches(_connectionString);
                foreach (MigrationBatch b in batches)
                {
                    // A fixed pattern with the invariant culture keeps the timestamp the same
                    // under any Windows regional setting, including non-Gregorian calendars.
                    var item = new ListViewItem(b.ExecutedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    // The sub-items must stay in the same order as the columns added in
                    // InitializeComponent: Status, Total, Success, Fail, Skipped, Rolled Back, STD
                    // Database, By.
                    item.SubItems.Add(b.Status);
                    item.SubItems.Add(b.TotalChanges.ToString());
                    item.SubItems.Add(b.SuccessCount.ToString());
                    item.SubItems.Add(b.FailureCount.ToString());
                    item.SubItems.Add(b.SkippedCount.ToString());
                    // Only rolled-back batches show text in this column; false leaves the cell
                    // blank so those rows stand out.
                    item.SubItems.Add(b.RolledBack ? "Yes" : "");
                    item.SubItems.Add(b.SourceDatabase);
                    item.SubItems.Add(b.ExecutedBy);
                    // The whole batch rides in Tag so lvBatches_SelectedIndexChanged can read
                    // BatchId and Notes without another query.
                    item.Tag = b;
                    lvBatches.Items.Add(item);
                }
                lblStatus.Text = batches.Count == 0
                    ? "ยังไม่มีประวัติการ Sync ในฐานข้อมูลนี้"
                    : $"พบ {batches.Count} รายการ";
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "อ่านประวัติไม่สำเร็จ: " + ex.Message;
            }
        }

        private void lvBatches_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both lower panes are cleared before the empty check. ListView also raises
            // SelectedIndexChanged when the old row is deselected, and that call takes the early
            // return. Because the clearing comes first, steps of the previously chosen batch never
            // stay beside another batch or no batch.
            lvDetails.Items.Clear();
            txtDetail.Clear();
            if (lvBatches.SelectedItems.Count == 0)
                return;
            var batch = (MigrationBatch)lvBatches.SelectedItems[0].Tag;
            try
            {
                foreach (MigrationDetail d in _historyService.GetBatchDetails(_connectionString, batch.BatchId))
                {
                    var item = new ListViewItem(d.ObjectName);
                    item.SubItems.Add(d.ObjectType);
                    item.SubItems.Add(d.Success ? "OK" : "FAIL");
                    // One decimal with the invariant culture, so a step that took 12.36 ms shows
                    // 12.4 with a dot on every machine.
                    item.SubItems.Add(d.DurationMs.ToString("0.0", CultureInfo.InvariantCulture));
                    item.SubItems.Add(d.Message);
                    item.Tag = d;
                    lvDetails.Items.Add(item);
                }
                // Batch B1 with notes nightly shows "B1 - nightly"; empty or null notes show the
                // id alone.
                lblStatus.Text = string.IsNullOrEmpty(batch.Notes) ? batch.BatchId : batch.BatchId + " - " + batch.Notes;
            }
            catch (Exception ex)
            {
                lblStatus.ForeColor = Color.Red;
                lblStatus.Text = "อ่านรายละเอียดไม่สำเร็จ: " + ex.Message;
            }
        }

        private void lvDetails_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lvDetails.SelectedItems.Count == 0)
            {
                txtDetail.Clear();
                return;
            }
            var d = (MigrationDetail)lvDetails.SelectedItems[0].Tag;
            // The message is prefixed with -- so it reads as a SQL comment above the script it
            // describes.
            txtDetail.Text = "-- " + d.Message + Environment.NewLine + d.Script;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// HideSelection false keeps the chosen batch and step highlighted while focus moves to the
        /// other list. MultiSelect false means SelectedItems[0] is the only selection the handlers
        /// ever have to read.
        /// </summary>
        private void InitializeComponent()
        {
            this.lvBatches = new ListView();
            this.lvDetails = new ListView();
            this.txtDetail = new TextBox();
            this.lblStatus = new Label();
            this.btnClose = new Button();
            this.SuspendLayout();
            //
            // lvBatches
            //
            this.lvBatches.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lvBatches.FullRowSelect = true;
            this.lvBatches.GridLines = true;
            this.lvBatches.HideSelection = false;
            this.lvBatches.Location = new Point(12, 12);
            this.lvBatches.MultiSelect = false;
            this.lvBatches.Name = "lvBatches";
            this.lvBatches.Size = new Size(860, 180);
            this.lvBatches.TabIndex = 0;
            this.lvBatches.View = View.Details;
            this.lvBatches.Columns.Add("Executed At", 130);
            this.lvBatches.Columns.Add("Status", 110);
            this.lvBatches.Columns.Add("Total", 50);
            this.lvBatches.Columns.Add("Success", 60);
            this.lvBatches.Columns.Add("Fail", 50);
            this.lvBatches.Columns.Add("Skipped", 60);
            this.lvBatches.Columns.Add("Rolled Back", 80);
            this.lvBatches.Columns.Add("STD Database", 150);
            this.lvBatches.Columns.Add("By", 100);
            this.lvBatches.SelectedIndexChanged += new EventHandler(this.lvBatches_SelectedIndexChanged);
            //
            // lvDetails
            //
            this.lvDetails.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lvDetails.FullRowSelect = true;
            this.lvDetails.GridLines = true;
            this.lvDetails.HideSelection = false;
            this.lvDetails.Location = new Point(12, 200);
            this.lvDetails.MultiSelect = false;
            this.lvDetails.Name = "lvDetails";
            this.lvDetails.Size = new Size(860, 150);
            this.lvDetails.TabIndex = 1;
            this.lvDetails.View = View.Details;
            this.lvDetails.Columns.Add("Step", 90);
            this.lvDetails.Columns.Add("Type", 60);
            this.lvDetails.Columns.Add("Result", 60);
            this.lvDetails.Columns.Add("ms", 60);
            this.lvDetails.Columns.Add("Message", 560);
            this.lvDetails.SelectedIndexChanged += new EventHandler(this.lvDetails_SelectedIndexChanged);
            //
            // txtDetail
            //
            this.txtDetail.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtDetail.Font = new Font("Tahoma", 9F);
            this.txtDetail.Location = new Point(12, 358);
            this.txtDetail.Multiline = true;
            this.txtDetail.Name = "txtDetail";
            this.txtDetail.ReadOnly = true;
            this.txtDetail.ScrollBars = ScrollBars.Both;
            this.txtDetail.Size = new Size(860, 160);
            this.txtDetail.TabIndex = 2;
            this.txtDetail.WordWrap = false;
            //
            // lblStatus
            //
            this.lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblStatus.Location = new Point(12, 530);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(750, 20);
            this.lblStatus.TabIndex = 3;
            //
            // btnClose
            //
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.DialogResult = DialogResult.Cancel;
            this.btnClose.Location = new Point(772, 526);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 28);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            //
            // FrmMigrationHistory
            //
            this.CancelButton = this.btnClose;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(884, 566);
            this.Controls.Add(this.lvBatches);
            this.Controls.Add(this.lvDetails);
            this.Controls.Add(this.txtDetail);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnClose);
            this.MinimumSize = new Size(700, 500);
            this.Name = "FrmMigrationHistory";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Migration History";
            this.Load += new EventHandler(this.FrmMigrationHistory_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
