/*
 * Shows a generated schema script and runs it against a target database, either as a preview
 * simulation or as a real apply. The click handler reads options from the checkboxes and asks for
 * confirmation before a real apply. It then hands the script to MigrationExecutor on a worker
 * thread, and each log line that reports is passed back to the UI thread into the log list, which
 * also drives the live batch counter. When the run ends, the result is summarised in the log, the
 * status label and a dialog. It is kept in Result for the save button and the caller, and for real
 * applies it is also written to migration history.
 */
using DatabaseStructureCompare.Models;
using DatabaseStructureCompare.Services;
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace DatabaseStructureCompare.Forms
{
    public class FrmSyncPreview : Form
    {
        /// <summary>
        /// Ten spinner frames, cycled by the timer every 250 ms, so one full turn takes 2.5
        /// seconds.
        /// </summary>
        private static readonly string[] _spinFrames = new[]
        {
            "⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"
        };

        private readonly string _script;
        private readonly string _targetConnectionString;
        private readonly string _sourceServer;
        private readonly string _sourceDatabase;
        private readonly string _targetServer;
        private readonly string _targetDatabase;
        /// <summary>
        /// Set by the caller and read only when applying for real, to add an extra warning before
        /// the usual confirmation.
        /// </summary>
        private readonly bool _hasHighRisk;

        /// <summary>
        /// Holds the outcome of the most recent run that completed. It stays null until then and
        /// keeps its old value if a later run throws.
        /// </summary>
        public MigrationResult Result { get; private set; }

        private int _spinIndex;
        /// <summary>
        /// Text shown after the spinner frame; SetBusy replaces it at the start and end of each
        /// run.
        /// </summary>
        private string _spinBaseText = "";
        /// <summary>
        /// The last X and Y parsed from a log line of the form batch X/Y; SetBusy resets both to
        /// zero.
        /// </summary>
        private int _batchDone;
        private int _batchTotal;

        private System.ComponentModel.IContainer components;
        private TextBox txtScript;
        private CheckBox chkPreviewOnly;
        private CheckBox chkUseTransaction;
        private CheckBox chkSaveHistory;
        private Button btnSimulate;
        private Button btnCopyLog;
        private Button btnClose;
        private ListBox lstLog;
        private Button btnSave;
        private Label lblProgressStatus;
        private ProgressBar progressBar;
        private Label lblBatchCounter;
        private Timer timerSpin;

        /// <summary>
        /// Only the script is required; the other arguments feed the confirmation dialog and the
        /// history record. All three checkboxes start ticked, so the first click is a preview, not
        /// an apply.
        /// </summary>
        public FrmSyncPreview(string script,
                              string targetConnectionString = null,
                              string sourceServer = "", string sourceDatabase = "",
                              string targetServer = "", string targetDatabase = "",
                              bool hasHighRisk = false)
        {
            InitializeComponent();
            _script = script;
            _targetConnectionString = targetConnectionString;
            _sourceServer = sourceServer;
            _sourceDatabase = sourceDatabase;
            _targetServer = targetServer;
            _targetDatabase = targetDatabase;
            _hasHighRisk = hasHighRisk;

            txtScript.Text = script;
            chkPreviewOnly.Checked = true;
            chkUseTransaction.Checked = true;
            chkSaveHistory.Checked = true;
            UpdateApplyButtonLabel();

            // This is hooked up after the initial checks are set, so the label is refreshed by the
            // explicit call above and then on every toggle.
            chkPreviewOnly.CheckedChanged += (s, e) => UpdateApplyButtonLabel();
        }

        /// <summary>
        /// Recolours the run button so the mode is visible: blue for preview, red for a real apply.
        /// </summary>
        private void UpdateApplyButtonLabel()
        {
            btnSimulate.Text = chkPreviewOnly.Checked ? "Simulate (Preview)" : "Apply to Target";
            btnSimulate.BackColor = chkPreviewOnly.Checked
                ? Color.FromArgb(0, 102, 204)
                : Color.FromArgb(180, 30, 30);
            btnSimulate.ForeColor = Color.White;
        }

        // ── Spinner ──────────────────────────────────────────────────────
        private void timerSpin_Tick(object sender, EventArgs e)
        {
            // Wraps modulo the frame count, so index 9 becomes 0.
            _spinIndex = (_spinIndex + 1) % _spinFrames.Length;
            lblProgressStatus.Text = _spinFrames[_spinIndex] + "  " + _spinBaseText;
        }

        /// <summary>
        /// Called with true before a run and with false after it, on both the success and the error
        /// path. Disabling Simulate blocks a second run while one is in flight, and disabling Close
        /// keeps the form open until the worker returns. The batch counter is cleared in both
        /// directions.
        /// </summary>
        private void SetBusy(bool busy, string statusText = "")
        {
            btnSimulate.Enabled = !busy;
            btnClose.Enabled = !busy;
            progressBar.Visible = busy;
            _spinBaseText = statusText;
            _batchDone = 0;
            _batchTotal = 0;
            lblBatchCounter.Text = "";

            if (busy)
            {
                _spinIndex = 0;
                timerSpin.Start();
            }
            else
            {
                timerSpin.Stop();
            }
        }

        /// <summary>
        /// Must run on the UI thread because it touches controls; log lines from the worker thread
        /// reach it through Invoke in btnSimulate_Click. Each message is appended and the list is
        /// scrolled to show it.
        /// </summary>
        private void AddLog(string msg)
        {
            lstLog.Items.Add(msg);
            lstLog.TopIndex = lstLog.Items.Count - 1;

            // Parse "batch X/Y" for live counter
            var m = System.Text.RegularExpressions.Regex.Match(
                msg, @"batch\s+(\d+)/(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Example: "Running Batch 3/12" matches regardless of case and shows Batch 3 / 12. A
            // number too large for int makes TryParse leave that counter at 0.
            if (m.Success)
            {
                int.TryParse(m.Groups[1].Value, out _batchDone);
                int.TryParse(m.Groups[2].Value, out _batchTotal);
                lblBatchCounter.Text = $"Batch {_batchDone} / {_batchTotal}";
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler; the UI stays responsive while the
        /// await runs.
        /// </summary>
        private async void btnSimulate_Click(object sender, EventArgs e)
        {
            bool previewOnly = chkPreviewOnly.Checked;

            // The high-risk warning and the target confirmation are both Yes/No prompts. Any
            // answer but Yes on either one returns before options, the log or the busy state are
            // touched.
            if (!previewOnly && _hasHighRisk)
            {
                var warn = MessageBox.Show(
                    "มีรายการ HIGH RISK อยู่ใน script!\n\n" +
                    "การเปลี่ยนแปลงเหล่านี้อาจทำให้ข้อมูลสูญหายหรือระบบทำงานผิดพลาด\n\n" +
                    "คุณแน่ใจว่าต้องการ Apply ต่อไปหรือไม่?",
                    "High Risk Warning",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (warn != DialogResult.Yes) return;
            }

            if (!previewOnly)
            {
                var confirmMsg =
                    $"กำลังจะ Apply script ไปยัง Database จริง:\n\n" +
                    $"  Server  : {_targetServer}\n" +
                    $"  Database: {_targetDatabase}\n\n" +
                    "ดำเนินการต่อหรือไม่?";
                var confirm = MessageBox.Show(confirmMsg, "ยืนยันการ Apply",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
            }

            // A real apply always saves history whatever the checkbox says; the checkbox only
            // matters in preview mode. The timeout is fixed at 120 seconds.
            var options = new SyncOptions
            {
                PreviewOnly = previewOnly,
                UseTransaction = chkUseTransaction.Checked,
                SaveHistory = !previewOnly || chkSaveHistory.Checked,
                TimeoutSeconds = 120
            };

            // The log is cleared before SetBusy, so the log and the counters both start fresh for
            // this run.
            lstLog.Items.Clear();
            string busyText = previewOnly ? "กำลัง Simulate..." : "กำลัง Apply to Target...";
            SetBusy(true, busyText);

            var exec = new MigrationExecutor();
            var histSvc = new MigrationHistoryService();

            try
            {
                // Execute runs on a thread-pool thread. Its log callback passes each line to the
                // UI thread with Invoke and swallows any exception from that call, so a failure to
                // show a line does not end the run.
                Result = await Task.Run(() => exec.Execute(_script, options, _targetConnectionString,
                    log =>
                    {
                        try
                        {
                            this.Invoke(new Action(() => AddLog(log)));
                        }
                        catch
                        {
                        }
                    }));

                // ── Count skipped ──────────────────────────────────────
                int skippedCount = 0;
                // A detail counts as skipped only if it failed and its message contains "Skipped"
                // or "skipped"; other casings such as "SKIPPED" count as plain failures.
                // btnSave_Click repeats the same rule.
                foreach (var d in Result.Details)
                    if (!d.Success && (d.Message?.Contains("Skipped") == true ||
                                       d.Message?.Contains("skipped") == true))
                        skippedCount++;

                // Save history (only when applying to the target)
                if (!previewOnly && !string.IsNullOrWhiteSpace(_targetConnectionString))
                {
                    try
                    {
                        var batch = new MigrationBatch
                        {
                            BatchId = Result.BatchId,
                            ExecutedAt = Result.ExecutedAt,
                            ExecutedBy = Environment.UserName,
                            SourceServer = _sourceServer,
                            SourceDatabase = _sourceDatabase,
                            TargetServer = _targetServer,
                            TargetDatabase = _targetDatabase,
                            TotalChanges = Result.TotalChanges,
                            SuccessCount = Result.SuccessCount,
                            FailureCount = Result.FailureCount,
                            SkippedCount = skippedCount,
                            Status = Result.Status,
                            DurationMs = Result.DurationMs,
                            UsedTransaction = Result.UsedTransaction,
                            RolledBack = Result.RolledBack,
                            Notes = Result.Notes,
                            Details = Result.Details
                        };
                        histSvc.SaveBatch(_targetConnectionString, batch);
                        AddLog("บันทึก Migration History สำเร็จ");
                    }
                    catch (Exception histEx)
                    {
                        AddLog("บันทึก History ล้มเหลว: " + histEx.Message);
                    }
                }

                // The first matching case wins: rollback, then all skipped, then success with
                // skips, then any failure, then success; otherwise the raw status is shown.
                // Example: Status Success with FailureCount 2 shows Partial.
                string statusLabel =
                    Result.RolledBack ? "Rolled Back" :
                    Result.Status == "AllSkipped" ? "ไม่มีการเปลี่ยนแปลง (ทุกรายการถูก Skip)" :
                    Result.Status == "SuccessWithSkips" ? "สำเร็จบางส่วน" :
                    Result.FailureCount > 0 ? "Partial" :
                    Result.Status == "Success" || Result.Status == "PreviewSuccess" ? "สำเร็จ" : Result.Status;

                AddLog($"Result   : {statusLabel}");
                AddLog($"Total    : {Result.TotalChanges}   Success: {Result.SuccessCount}   Fail: {Result.FailureCount}   Skipped: {skippedCount}");
                if (!string.IsNullOrWhiteSpace(Result.Notes))
                    AddLog($"Notes    : {Result.Notes}");
                AddLog($"Duration : {Result.DurationMs:0.0} ms");

                // Called before the dialogs below so the spinner is stopped while they are shown.
                // This also means the timer cannot overwrite the completion text set next.
                SetBusy(false);

                bool hasSkips = skippedCount > 0 ||
                                Result.Status == "SuccessWithSkips" ||
                                Result.Status == "AllSkipped";

                // Green only with no failures, no rollback and no skips; orange when there are
                // skips but no failures; red otherwise.
                lblProgressStatus.ForeColor = (Result.FailureCount == 0 && !Result.RolledBack && !hasSkips)
                    ? Color.DarkGreen
                    : (hasSkips && Result.FailureCount == 0)
                        ? Color.DarkOrange
                        : Color.DarkRed;

                // Example: 5 total, 3 applied and 2 skipped gives the Applied / Skipped / Total
                // form. With no skips and 5 of 5 succeeding it reads Success: 5 / 5.
                string completionLabel = Result.Status == "AllSkipped"
                    ? $"ไม่มีการเปลี่ยนแปลง — ทุกรายการถูก Skip"
                    : skippedCount > 0
                        ? $"{statusLabel}  —  Applied: {Result.SuccessCount}  /  Skipped: {skippedCount}  /  Total: {Result.TotalChanges}"
                        : $"{statusLabel}  —  Success: {Result.SuccessCount}  /  {Result.TotalChanges}";
                lblProgressStatus.Text = completionLabel;
                lblBatchCounter.Text = "";

                // At most one dialog is shown, checked in this order. The rollback dialog keys on
                // the Status string, not on the RolledBack flag. A preview that is neither rolled
                // back nor all skipped ends without a dialog.
                if (Result.Status == "RolledBack")
                {
                    MessageBox.Show("เกิดข้อผิดพลาด — Transaction ถูก Rollback\n\n" + Result.Notes,
                        "Rolled Back", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (Result.Status == "AllSkipped")
                {
                    MessageBox.Show(
                        "ไม่มีการเปลี่ยนแปลงใดๆ ในฐานข้อมูล\n\n" +
                        $"รายการทั้งหมด ({Result.TotalChanges} รายการ) ถูก Skip เนื่องจาก:\n" +
                        "• มี Risk Level สูง (High Risk)\n" +
                        "• ต้องการการตรวจสอบด้วยตนเอง (Manual Review Required)\n\n" +
                        "กรุณาตรวจสอบ log และทำการแก้ไขด้วยตนเองตามคำแนะนำในแต่ละรายการ",
                        "ไม่มีการเปลี่ยนแปลง",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (!previewOnly && skippedCount > 0)
                {
                    MessageBox.Show(
                        $"Apply เสร็จสิ้น — มีรายการที่ถูก Skip\n\n" +
                        $"Applied : {Result.SuccessCount} รายการ\n" +
                        $"Skipped : {skippedCount} รายการ (High Risk / Manual Review)\n" +
                        $"Failed  : {Result.FailureCount} รายการ\n\n" +
                        "รายการที่ถูก Skip ต้องการการตรวจสอบและแก้ไขด้วยตนเอง\nกรุณาตรวจสอบ log สำหรับรายละเอียด",
                        "Partial Success",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!previewOnly && Result.FailureCount > 0)
                {
                    MessageBox.Show(
                        $"Apply เสร็จสิ้น — มีข้อผิดพลาด {Result.FailureCount} batch(es)\nกรุณาตรวจสอบ log",
                        "Partial Success",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!previewOnly && Result.FailureCount == 0 && skippedCount == 0)
                {
                    MessageBox.Show($"Apply สำเร็จทั้งหมด!\n{Result.SuccessCount} batch(es) executed.",
                        "สำเร็จ", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Re-enables the buttons and stops the spinner when Execute or any later step
                // throws; a throwing Execute leaves Result unchanged.
                SetBusy(false);
                AddLog("ERROR: " + ex.Message);
                lblProgressStatus.ForeColor = Color.DarkRed;
                lblProgressStatus.Text = "เกิดข้อผิดพลาด";
                MessageBox.Show("เกิดข้อผิดพลาด:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes a plain-text report of Result. It needs a completed run and applies the same
        /// skipped rule as the click handler.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            if (Result == null)
            {
                MessageBox.Show("กรุณารัน Simulate/Apply ก่อนบันทึก", "ไม่มีผลลัพธ์",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                // The default name carries the local time as yyyyMMdd_HHmmss, so repeated saves
                // get distinct names unless they fall in the same second.
                dlg.FileName = $"MigrationResult_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    var sb = new StringBuilder();
                    int savedSkipped = 0;
                    foreach (var d in Result.Details)
                        if (!d.Success && (d.Message?.Contains("Skipped") == true ||
                                              d.Message?.Contains("skipped") == true))
                            savedSkipped++;

                    sb.AppendLine("BatchId     : " + Result.BatchId);
                    sb.AppendLine($"ExecutedAt  : {Result.ExecutedAt:yyyy-MM-dd HH:mm:ss}");
                    sb.AppendLine("Status      : " + Result.Status);
                    sb.AppendLine($"TotalChanges: {Result.TotalChanges}");
                    sb.AppendLine($"SuccessCount: {Result.SuccessCount}");
                    sb.AppendLine($"FailureCount: {Result.FailureCount}");
                    sb.AppendLine($"SkippedCount: {savedSkipped}");
                    sb.AppendLine($"DurationMs  : {Result.DurationMs:0.0}");
                    sb.AppendLine($"Transaction : {Result.UsedTransaction}  RolledBack: {Result.RolledBack}");
                    if (!string.IsNullOrWhiteSpace(Result.Notes))
                        sb.AppendLine("Notes       : " + Result.Notes);
                    sb.AppendLine();
                    sb.AppendLine("Details:");
                    foreach (var d in Result.Details)
                    {
                        bool isSkip = !d.Success &&
                                      (d.Message?.Contains("Skipped") == true ||
                                       d.Message?.Contains("skipped") == true);
                        // Skip is tested first because skipped details are also marked
                        // unsuccessful.
                        string status = isSkip ? "SKIP" : d.Success ? "OK" : "FAIL";
                        sb.AppendLine($"  [{status}] {d.ObjectName} ({d.ObjectType}) - {d.Message}");
                    }
                    // UTF-8 keeps any non-ASCII text in the messages intact.
                    System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                    MessageBox.Show("บันทึกเรียบร้อย:\n" + dlg.FileName, "Saved",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Copies every log line, one per line, to the clipboard. Clipboard access can throw while
        /// another process holds it, and that error is shown rather than passed on.
        /// </summary>
        private void btnCopyLog_Click(object sender, EventArgs e)
        {
            if (lstLog.Items.Count == 0)
            {
                MessageBox.Show("ไม่มี log ให้คัดลอก", "ไม่มีข้อมูล",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var sb = new StringBuilder();
            foreach (var item in lstLog.Items)
                sb.AppendLine(item.ToString());
            try
            {
                Clipboard.SetText(sb.ToString());
                MessageBox.Show("คัดลอก log เรียบร้อย", "คัดลอกแล้ว",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("ไม่สามารถคัดลอกได้: " + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void chkPreviewOnly_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// components owns timerSpin, so disposing it also stops and releases the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout in designer style. The progress bar uses marquee style and shows
        /// activity only; the numeric progress comes from lblBatchCounter.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmSyncPreview));
            this.txtScript = new TextBox();
            this.chkPreviewOnly = new CheckBox();
            this.chkUseTransaction = new CheckBox();
            this.chkSaveHistory = new CheckBox();
            this.btnSimulate = new Button();
            this.btnClose = new Button();
            this.lstLog = new ListBox();
            this.btnSave = new Button();
            this.btnCopyLog = new Button();
            this.lblProgressStatus = new Label();
            this.progressBar = new ProgressBar();
            this.lblBatchCounter = new Label();
            this.timerSpin = new Timer(this.components);
            this.SuspendLayout();
            //
            // txtScript
            //
            this.txtScript.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.txtScript.Font = new Font("Tahoma", 9F);
            this.txtScript.Location = new Point(12, 12);
            this.txtScript.Multiline = true;
            this.txtScript.Name = "txtScript";
            this.txtScript.ScrollBars = ScrollBars.Both;
            this.txtScript.Size = new Size(760, 270);
            this.txtScript.TabIndex = 0;
            this.txtScript.WordWrap = false;
            //
            // chkPreviewOnly
            //
            this.chkPreviewOnly.AutoSize = true;
            this.chkPreviewOnly.Location = new Point(12, 312);
            this.chkPreviewOnly.Name = "chkPreviewOnly";
            this.chkPreviewOnly.Size = new Size(88, 17);
            this.chkPreviewOnly.TabIndex = 1;
            this.chkPreviewOnly.Text = "Preview Only";
            this.chkPreviewOnly.UseVisualStyleBackColor = true;
            this.chkPreviewOnly.CheckedChanged += new EventHandler(this.chkPreviewOnly_CheckedChanged);
            //
            // chkUseTransaction
            //
            this.chkUseTransaction.AutoSize = true;
            this.chkUseTransaction.Location = new Point(115, 312);
            this.chkUseTransaction.Name = "chkUseTransaction";
            this.chkUseTransaction.Size = new Size(104, 17);
            this.chkUseTransaction.TabIndex = 2;
            this.chkUseTransaction.Text = "Use Transaction";
            this.chkUseTransaction.UseVisualStyleBackColor = true;
            //
            // chkSaveHistory
            //
            this.chkSaveHistory.AutoSize = true;
            this.chkSaveHistory.Location = new Point(225, 312);
            this.chkSaveHistory.Name = "chkSaveHistory";
            this.chkSaveHistory.Size = new Size(86, 17);
            this.chkSaveHistory.TabIndex = 3;
            this.chkSaveHistory.Text = "Save History";
            this.chkSaveHistory.UseVisualStyleBackColor = true;
            //
            // btnSimulate
            //
            this.btnSimulate.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnSimulate.Location = new Point(12, 338);
            this.btnSimulate.Name = "btnSimulate";
            this.btnSimulate.Size = new Size(160, 28);
            this.btnSimulate.TabIndex = 4;
            this.btnSimulate.Text = "Simulate (Preview)";
            this.btnSimulate.UseVisualStyleBackColor = true;
            this.btnSimulate.Click += new EventHandler(this.btnSimulate_Click);
            //
            // btnClose
            //
            this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnClose.Location = new Point(672, 338);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 28);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            //
            // lstLog
            //
            this.lstLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstLog.Font = new Font("Tahoma", 8.25F);
            this.lstLog.FormattingEnabled = true;
            this.lstLog.Location = new Point(12, 374);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new Size(760, 147);
            this.lstLog.TabIndex = 8;
            //
            // btnSave
            //
            this.btnSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnSave.Location = new Point(180, 338);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(100, 28);
            this.btnSave.TabIndex = 5;
            this.btnSave.Text = "Save Result";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            //
            // btnCopyLog
            //
            this.btnCopyLog.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCopyLog.Location = new Point(286, 338);
            this.btnCopyLog.Name = "btnCopyLog";
            this.btnCopyLog.Size = new Size(90, 28);
            this.btnCopyLog.TabIndex = 6;
            this.btnCopyLog.Text = "Copy Log";
            this.btnCopyLog.UseVisualStyleBackColor = true;
            this.btnCopyLog.Click += new EventHandler(this.btnCopyLog_Click);
            //
            // lblProgressStatus
            //
            this.lblProgressStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblProgressStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.lblProgressStatus.Location = new Point(382, 345);
            this.lblProgressStatus.Name = "lblProgressStatus";
            this.lblProgressStatus.Size = new Size(284, 13);
            this.lblProgressStatus.TabIndex = 9;
            this.lblProgressStatus.Text = "Ready";
            this.lblProgressStatus.TextAlign = ContentAlignment.MiddleCenter;
            //
            // progressBar
            //
            this.progressBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar.Location = new Point(12, 290);
            this.progressBar.MarqueeAnimationSpeed = 30;
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(760, 14);
            this.progressBar.Style = ProgressBarStyle.Marquee;
            this.progressBar.TabIndex = 10;
            this.progressBar.Visible = false;
            //
            // lblBatchCounter
            //
            this.lblBatchCounter.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblBatchCounter.AutoSize = true;
            this.lblBatchCounter.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            this.lblBatchCounter.ForeColor = Color.DimGray;
            this.lblBatchCounter.Location = new Point(384, 345);
            this.lblBatchCounter.Name = "lblBatchCounter";
            this.lblBatchCounter.Size = new Size(0, 13);
            this.lblBatchCounter.TabIndex = 11;
            //
            // timerSpin
            //
            this.timerSpin.Interval = 250;
            this.timerSpin.Tick += new EventHandler(this.timerSpin_Tick);
            //
            // FrmSyncPreview
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 534);
            this.Controls.Add(this.lstLog);
            this.Controls.Add(this.lblBatchCounter);
            this.Controls.Add(this.lblProgressStatus);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCopyLog);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnSimulate);
            this.Controls.Add(this.chkSaveHistory);
            this.Controls.Add(this.chkUseTransaction);
            this.Controls.Add(this.chkPreviewOnly);
            this.Controls.Add(this.txtScript);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MinimumSize = new Size(800, 573);
            this.Name = "FrmSyncPreview";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Sync Preview";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
