/*
 * Checks a SQL Server release table for a newer build of this program and, if one is found, swaps
 * the running executable for it. RunOnLaunch reads the newest row for this product with
 * ReadLatest, compares versions and checks a throttle file, then opens FrmUpdating. That dialog
 * runs DownloadAndInstall on a worker thread and starts the new process. The attempt file and the
 * log both live in one temp folder and are shared by the static methods. Files named with .new and
 * .old next to the executable carry the swap across two launches.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using DatabaseStructureCompare.Helpers;

namespace DatabaseStructureCompare.Services
{
    // Self-update on launch: if dbo.UpdateDatabaseCompare holds a newer version than this
    // build, the exe is replaced with the one stored in the table and restarted before the
    // main window opens.
    internal static class SelfUpdater
    {
        internal const string Product = "ZallaRix";

        /// <summary>
        /// Shared by the attempt file and update.log, so throttling and logging keep working even
        /// when the program folder is read-only.
        /// </summary>
        private static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "ZallaRix-update");
        /// <summary>
        /// Holds one line of the form "&lt;version&gt; &lt;timestamp&gt;", written by MarkAttempt
        /// and parsed by RecentlyAttempted.
        /// </summary>
        private static string AttemptFile { get { return Path.Combine(WorkDir, "attempt.txt"); } }

        // Returns true when the exe was updated and restarted; the caller must exit.
        // An unreachable update server must not block the tool, so failures are logged
        // and return false to fall through to the main window.
        public static bool RunOnLaunch()
        {
            // Removes what an earlier swap left behind: .old is the executable that was renamed
            // away, which can be deleted now that it is no longer running, and .new is a download
            // that never got installed. Failures are ignored.
            string exePath = Application.ExecutablePath;
            TryDelete(exePath + ".old");
            TryDelete(exePath + ".new");

            string currentVersion = BuildInfo.Version;
            // When BuildInfo.IsReleaseVersion rejects the running build's version, no update check
            // is made at all.
            if (!BuildInfo.IsReleaseVersion(currentVersion))
            {
                return false;
            }

            try
            {
                Release release = ReadLatest();
                if (release == null)
                {
                    return false;
                }
                // The server's version goes through the same check, and a rejected row is logged
                // with its AutoNo.
                if (!BuildInfo.IsReleaseVersion(release.Version))
                {
                    Log("ignored release row " + release.AutoNo + ": bad version '" + release.Version + "'");
                    return false;
                }

                // An ordinal string comparison, which matches version order only when both strings
                // use the same fixed-width layout. For example, 1.2.10 is newer than 1.2.09
                // because the character '1' sorts after '0'. An equal or older row returns false,
                // so the program never downgrades itself.
                if (string.CompareOrdinal(release.Version, currentVersion) <= 0)
                {
                    return false;
                }

                if (RecentlyAttempted(release.Version))
                {
                    Log("update to " + release.Version + " failed recently - not retrying yet");
                    return false;
                }
                // Recorded before the dialog opens, so if the process dies during the swap, the
                // next launch within six hours skips this version. RunAsync clears the record only
                // after a successful install.
                MarkAttempt(release.Version);

                // ShowDialog blocks until RunAsync closes the dialog, and Restarted is true only
                // when the new process was started.
                using (FrmUpdating dialog = new FrmUpdating(release, currentVersion, exePath))
                {
                    dialog.ShowDialog();
                    return dialog.Restarted;
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled further down, such as conversion errors in
                // ReadLatest or failures while building the dialog.
                Log("update check aborted: " + ex.Message);
                return false;
            }
        }

        // The auto-update server, where dbo.UpdateDatabaseCompare lives.
        // Short timeouts on purpose - network detection must not hang the tool for long.
        private static string ConnectionString(int connectTimeoutSeconds)
        {
            // The server comes from the application settings, and the connect timeout is supplied
            // by the caller: 5 seconds for the version check and 10 for the download.
            return new SqlConnectionStringBuilder
            {
                DataSource = ZallaRix.Properties.Settings.Default.UpdateServer,
                InitialCatalog = "BSSAPIConfig",
                UserID = "<db-user>",
                Password = "<db-password>",
                ConnectTimeout = connectTimeoutSeconds,
                ApplicationName = "RALRAREX Database Compare updater"
            }.ConnectionString;
        }

        /// <summary>
        /// One row of the release table, without its binary. FileSize is -1 and Sha256 is "" when
        /// the column is NULL, and Sha256 is stored in lower case.
        /// </summary>
        internal sealed class Release
        {
            public int AutoNo;
            public string Version;
            public int FileSize;
            public string Sha256;
        }

        // Table missing or unreadable (e.g. not created yet) is logged and returns null.
        private static Release ReadLatest()
        {
            // Reads only the metadata of the row with the highest AutoNo, so the launch check
            // avoids transferring the binary.
            using (SqlConnection connection = new SqlConnection(ConnectionString(5)))
            using (SqlCommand command = new SqlCommand(@"
                SELECT TOP 1 AutoNo, Version, FileSize, Sha256
                FROM   dbo.UpdateDatabaseCompare
                WHERE  Product = @p
                ORDER  BY AutoNo DESC", connection))
            {
                command.CommandTimeout = 10;
                command.Parameters.AddWithValue("@p", Product);
                try
                {
                    connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            // An empty table for this product is treated the same as having no
                            // update.
                            return null;
                        }
                        return new Release
                        {
                            AutoNo = Convert.ToInt32(reader["AutoNo"]),
                            Version = reader["Version"] == DBNull.Value ? "" : reader["Version"].ToString().Trim(),
                            FileSize = reader["FileSize"] == DBNull.Value ? -1 : Convert.ToInt32(reader["FileSize"]),
                            Sha256 = reader["Sha256"] == DBNull.Value ? "" : reader["Sha256"].ToString().Trim().ToLowerInvariant()
                        };
                    }
                }
                catch (SqlException ex)
                {
                    Log("cannot read release table: " + ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Fetches the binary by AutoNo with a 120-second command timeout. A NULL value makes the
        /// as-cast return null, and connection errors are left to RunAsync.
        /// </summary>
        private static byte[] Download(Release release)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString(10)))
            using (SqlCommand command = new SqlCommand("SELECT FileData FROM dbo.UpdateDatabaseCompare WHERE AutoNo = @id", connection))
            {
                command.CommandTimeout = 120;
                command.Parameters.AddWithValue("@id", release.AutoNo);
                connection.Open();
                return command.ExecuteScalar() as byte[];
            }
        }

        // Download and integrity-check first, then swap. Rename-then-move works under a
        // running executable (Windows allows renaming a loaded binary); any failure on the
        // second move puts the old binary back.
        private static void DownloadAndInstall(Release release, string exePath)
        {
            byte[] bytes = Download(release);
            // A missing blob, or a size of -1 from a NULL FileSize, can never match, so either
            // case stops the install before anything is written.
            if (bytes == null || bytes.Length != release.FileSize)
            {
                throw new InvalidOperationException("ไฟล์ที่ดาวน์โหลดไม่ครบ (" +
                    (bytes == null ? 0 : bytes.Length) + " / " + release.FileSize + " bytes)");
            }

            string sha;
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter gives text such as "AB-01"; removing the dashes and lower-casing
                // turns it into "ab01", the same form ReadLatest stores.
                sha = BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
            if (sha != release.Sha256)
            {
                throw new InvalidOperationException("ไฟล์ที่ดาวน์โหลดเสีย (SHA-256 ไม่ตรง)");
            }

            string newPath = exePath + ".new";
            string oldPath = exePath + ".old";
            // Written next to the executable, so the later move stays on one volume; this step
            // needs write access to the program folder.
            File.WriteAllBytes(newPath, bytes);

            // The product version embedded in the downloaded file must equal the row's version
            // exactly; if it does not, the .new file is deleted before the error is thrown.
            string fileVersion = (FileVersionInfo.GetVersionInfo(newPath).ProductVersion ?? "").Trim();
            if (fileVersion != release.Version)
            {
                TryDelete(newPath);
                throw new InvalidOperationException("ไฟล์ในฐานเป็นเวอร์ชัน " + fileVersion +
                    " ไม่ใช่ " + release.Version + " ตามที่ประกาศไว้");
            }

            // Clears any stale .old first, because File.Move throws when its destination already
            // exists.
            TryDelete(oldPath);
            // Windows allows renaming a loaded executable, which frees exePath for the new file
            // while this process keeps running.
            File.Move(exePath, oldPath);
            try
            {
                File.Move(newPath, exePath);
            }
            catch
            {
                // Puts the original executable back under its own name before the error is
                // rethrown.
                File.Move(oldPath, exePath);
                throw;
            }
            // BuildInfo.Version here is still the running, older version.
            Log("installed " + release.Version + " over " + BuildInfo.Version + " in " + exePath);
        }

        // ---- throttle: avoid restart loops when a bad release is published ----

        private static bool RecentlyAttempted(string version)
        {
            // Any read or parse error counts as no recent attempt, so the update is tried again.
            try
            {
                if (!File.Exists(AttemptFile))
                {
                    return false;
                }
                // The timestamp uses a 'T' separator and contains no spaces, so a well-formed file
                // splits into exactly two parts.
                string[] parts = File.ReadAllText(AttemptFile).Trim().Split(' ');
                DateTime when;
                // Throttles only the same version within six hours of local time. A different,
                // newer release in the table is tried right away.
                return parts.Length == 2 && parts[0] == version &&
                       DateTime.TryParseExact(parts[1], "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out when) &&
                       (DateTime.Now - when).TotalHours < 6;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Failures are ignored, so when the temp folder cannot be written, throttling is simply
        /// off.
        /// </summary>
        private static void MarkAttempt(string version)
        {
            try
            {
                Directory.CreateDirectory(WorkDir);
                File.WriteAllText(AttemptFile, version + " " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        private static void ClearAttempt()
        {
            TryDelete(AttemptFile);
        }

        /// <summary>
        /// Each line records the time, the running version and the message. Errors are swallowed so
        /// that logging can never block startup.
        /// </summary>
        internal static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(WorkDir);
                File.AppendAllText(Path.Combine(WorkDir, "update.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  [" + BuildInfo.Version + "]  " + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Used for cleanup where a locked or missing file does not matter.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // Shown while the update runs, so the user sees why the window vanishes and
        // returns instead of just a flicker.
        private sealed class FrmUpdating : Form
        {
            private readonly Release _release;
            private readonly string _exePath;
            private readonly Label _label;
            /// <summary>
            /// Read by RunOnLaunch after ShowDialog returns.
            /// </summary>
            public bool Restarted { get; private set; }

            public FrmUpdating(Release release, string currentVersion, string exePath)
            {
                _release = release;
                _exePath = exePath;
                Text = "RALRAREX Database Compare";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                // Without a control box the user cannot close the dialog; it closes only from
                // RunAsync's finally block.
                ControlBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ShowInTaskbar = true;
                // Font-relative, so the dialog keeps its proportions when Windows is
                // using enlarged text.
                AutoScaleMode = AutoScaleMode.Font;
                Font = new Font("Tahoma", 10f);
                // Grows to fit the label plus the padding, so the translated text is never
                // clipped.
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                Padding = new Padding(24, 20, 24, 20);
                // The dialog borrows the executable's icon; if that fails, it keeps the default
                // icon.
                try { Icon = Icon.ExtractAssociatedIcon(exePath); } catch { }

                _label = new Label();
                _label.AutoSize = true;
                _label.Text = "กำลังอัปเดตโปรแกรมอัตโนมัติ\r\n" +
                              "จากเวอร์ชัน " + currentVersion + " เป็น " + release.Version + "\r\n\r\n" +
                              "กรุณารอสักครู่ โปรแกรมจะเปิดขึ้นมาใหม่เอง";
                Controls.Add(_label);

                // Runs after the dialog is visible. RunAsync catches its own exceptions, so this
                // async handler never throws.
                Shown += async delegate { await RunAsync(); };
            }

            private async Task RunAsync()
            {
                try
                {
                    // The download and file swap run on a worker thread, so the dialog stays
                    // responsive. The await returns to the UI thread, where the message box and
                    // Close must run.
                    await Task.Run(delegate { SelfUpdater.DownloadAndInstall(_release, _exePath); });
                    SelfUpdater.ClearAttempt();
                    // Starts the replaced executable from its own folder. Restarted is set only
                    // after the start succeeds.
                    Process.Start(new ProcessStartInfo(_exePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(_exePath) });
                    Restarted = true;
                }
                catch (Exception ex)
                {
                    // Logs the full exception, stack trace included, while the user sees only a
                    // short message.
                    SelfUpdater.Log("update to " + _release.Version + " failed: " + ex);
                    // Access denied while writing next to the executable gets a specific hint
                    // about where to place the program; any other error shows its own message.
                    string detail = ex is UnauthorizedAccessException
                        ? "โฟลเดอร์ที่วางโปรแกรมเขียนไฟล์ไม่ได้ ให้ย้ายโปรแกรมไปไว้ในโฟลเดอร์ของตัวเอง เช่น Desktop หรือ Documents"
                        : ex.Message;
                    // The text mentions the six-hour wait that RecentlyAttempted enforces for this
                    // version.
                    MessageBox.Show(this, "อัปเดตอัตโนมัติเป็นเวอร์ชัน " + _release.Version + " ไม่สำเร็จ\r\n\r\n" +
                        detail + "\r\n\r\nจะเปิดเวอร์ชันเดิมให้ใช้งานต่อ (จะลองอัปเดตใหม่ในอีก 6 ชั่วโมง)",
                        "อัปเดตอัตโนมัติ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // Closing in both cases ends ShowDialog, so RunOnLaunch can go on to the main
                    // window or exit.
                    Close();
                }
            }
        }
    }
}
