/*
 * Gates program start behind a PIN. btnOk_Click rejects an empty entry, then asks IsRightPin to
 * hash it and compare the hash with the stored one; only a match sets DialogResult.OK and closes
 * the form. Cancel and Escape close the form with DialogResult.Cancel through the button's
 * DialogResult and the form's CancelButton.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DatabaseStructureCompare.Forms
{
    /// <summary>
    /// PIN asked before the main window. OK closes the dialog with DialogResult.OK only for the
    /// right PIN; an empty or a wrong one is reported and the dialog stays open.
    /// </summary>
    public class FrmPinPrompt : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label lblPin;
        private TextBox txtPin;
        private Button btnOk;
        private Button btnCancel;

        public FrmPinPrompt()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the SHA-256 of the PIN is kept, in the PinSha256 application setting. An empty
        /// setting matches no PIN, so without a configured hash the program does not open.
        /// </summary>
        private static bool IsRightPin(string pin)
        {
            string expected = (ZallaRix.Properties.Settings.Default.PinSha256 ?? "").Trim();
            if (expected.Length == 0)
                return false;
            using (SHA256 sha256 = SHA256.Create())
            {
                // The hash is written as upper-case hex with BitConverter's dashes removed, 64
                // characters for 32 bytes. The ordinal case-insensitive compare lets the setting
                // hold the hex in either case, and the Trim above tolerates stray spaces around
                // it.
                string actual = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(pin)))
                    .Replace("-", "");
                return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // A blank entry is stopped here, so it never reaches the hashing step.
            if (string.IsNullOrEmpty(txtPin.Text))
            {
                MessageBox.Show("กรุณาระบุ PIN", "ข้อมูลไม่ครบ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPin.Focus();
                return;
            }
            if (!IsRightPin(txtPin.Text))
            {
                MessageBox.Show("PIN ไม่ถูกต้อง", "PIN ไม่ถูกต้อง", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Selecting the rejected text lets the next attempt overwrite it in one keystroke.
                txtPin.SelectAll();
                txtPin.Focus();
                return;
            }
            // btnOk has no DialogResult of its own, so Enter through AcceptButton still passes
            // through these checks; only this line makes ShowDialog return OK.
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
            this.lblPin = new Label();
            this.txtPin = new TextBox();
            this.btnOk = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            //
            // lblPin
            //
            this.lblPin.AutoSize = true;
            this.lblPin.Location = new Point(12, 15);
            this.lblPin.Name = "lblPin";
            this.lblPin.Size = new Size(28, 13);
            this.lblPin.TabIndex = 0;
            this.lblPin.Text = "PIN:";
            //
            // txtPin
            //
            this.txtPin.Location = new Point(60, 12);
            this.txtPin.Name = "txtPin";
            this.txtPin.PasswordChar = '*';
            this.txtPin.Size = new Size(190, 20);
            this.txtPin.TabIndex = 1;
            //
            // btnOk
            //
            this.btnOk.Location = new Point(94, 44);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new Size(75, 26);
            this.btnOk.TabIndex = 2;
            this.btnOk.Text = "ตกลง";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            //
            // btnCancel
            //
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(175, 44);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 26);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "ยกเลิก";
            this.btnCancel.UseVisualStyleBackColor = true;
            //
            // FrmPinPrompt
            //
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(264, 82);
            this.Controls.Add(this.lblPin);
            this.Controls.Add(this.txtPin);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmPinPrompt";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "RALRAREX Database Compare";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
