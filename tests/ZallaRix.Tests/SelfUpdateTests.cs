/*
 * Runs an installed release as a separate process and checks its self-update against a local TDS
 * server loaded from std.sql. The constructor points the copy's UpdateServer setting at that
 * server. Each test then publishes a row with the newer binary, its size and its SHA-256 hash,
 * starts the app, and reads the update log, the file on disk and the running processes. xUnit
 * creates a new instance for each test, and Dispose stops the app and the server, so the tests
 * share no state.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using SqlServerStandIn;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>
    /// The self-update of a release build, started as a user starts it: release 261201.0900 is
    /// installed, and the update server (a stand-in of its own, named in the copy's settings)
    /// announces 261215.0900.
    /// </summary>
    public sealed class SelfUpdateTests : IDisposable
    {
        /// <summary>
        /// Holds one folder per release build under the test output directory.
        /// </summary>
        private static readonly string Builds = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");
        /// <summary>
        /// Port 0 lets the system choose a free port, read back through Port.
        /// </summary>
        private readonly TdsListener _server = StandIns.Listen(StandIns.Load("std.sql", "STDSRV"), 0);
        private readonly App _app = new App(Path.Combine(Builds, "261201.0900"));
        /// <summary>
        /// The newer binary, published as the row's FileData and hashed for its checksum.
        /// </summary>
        private readonly byte[] _newer = File.ReadAllBytes(Path.Combine(Builds, "261215.0900", "ZallaRix.exe"));

        public SelfUpdateTests()
        {
            var config = XDocument.Load(_app.Exe + ".config");
            // SqlClient takes host and port as "host,port"; the setting is rewritten before any
            // test starts the app.
            config.Descendants("setting").Single(s => (string)s.Attribute("name") == "UpdateServer").Element("value").Value = "127.0.0.1," + _server.Port;
            config.Save(_app.Exe + ".config");
        }

        public void Dispose()
        {
            _app.Dispose();
            _server.Dispose();
        }

        /// <summary>
        /// Size and hash are passed separately from the data, so a test can make them disagree with
        /// the bytes.
        /// </summary>
        private void Publish(string version, int size, string sha256)
        {
            using (var c = new SqlConnection($"Data Source=127.0.0.1,{_server.Port};Initial Catalog=BSSAPIConfig;User ID=<db-user>;Password=<db-password>"))
            using (var cmd = new SqlCommand("INSERT INTO dbo.UpdateDatabaseCompare (Product, Version, FileSize, Sha256, FileData) VALUES (@p, @v, @s, @h, @d)", c))
            {
                cmd.Parameters.AddWithValue("@p", "ZallaRix");
                cmd.Parameters.AddWithValue("@v", version);
                cmd.Parameters.AddWithValue("@s", size);
                cmd.Parameters.AddWithValue("@h", sha256);
                cmd.Parameters.AddWithValue("@d", _newer);
                c.Open();
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lowercase hex with no dashes, the form the published row carries.
        /// </summary>
        private string Sha256 => BitConverter.ToString(SHA256.Create().ComputeHash(_newer)).Replace("-", "").ToLowerInvariant();

        [Fact]
        public void A_newer_release_is_downloaded_checked_swapped_in_and_started()
        {
            // The first process exits once it has placed and started the newer release; a minute
            // is allowed for this.
            Publish("261215.0900", _newer.Length, Sha256);
            using (Process first = _app.Start())
                Assert.True(first.WaitForExit(60000));
            Assert.Contains("[261201.0900]  installed 261215.0900 over 261201.0900 in " + _app.Exe, _app.UpdateLog);
            Assert.Equal("261215.0900", FileVersionInfo.GetVersionInfo(_app.Exe).ProductVersion);
            // The new version runs (at its PIN prompt) and has cleared away the old binary.
            App.WaitFor(() => !File.Exists(_app.Exe + ".old"), 20);
            Assert.Single(_app.Running());
            Assert.False(File.Exists(_app.Exe + ".old"));
        }

        [Theory]
        [InlineData("261215.0900", -1, null, "ไฟล์ที่ดาวน์โหลดไม่ครบ")]
        [InlineData("261215.0900", 0, "00", "ไฟล์ที่ดาวน์โหลดเสีย (SHA-256 ไม่ตรง)")]
        [InlineData("261220.0900", 0, null, "ไฟล์ในฐานเป็นเวอร์ชัน 261215.0900 ไม่ใช่ 261220.0900")]
        public void A_bad_release_is_refused_the_old_version_runs_and_is_not_retried_at_once(string version, int sizeOffset, string sha, string reason)
        {
            // Each case breaks one check: a size one byte short, a hash of "00", or a version the
            // published binary does not carry.
            Publish(version, _newer.Length + sizeOffset, sha ?? Sha256);
            // Kept to show that the installed file is unchanged after the refusal.
            byte[] installed = File.ReadAllBytes(_app.Exe);
            _app.Start();
            App.WaitFor(() => _app.UpdateLog.Contains("failed:"));
            Assert.Contains("update to " + version + " failed: System.InvalidOperationException: " + reason, _app.UpdateLog);
            // The refusal is shown in a message box, after which the same binary carries on.
            Assert.Equal(installed, File.ReadAllBytes(_app.Exe));
            Assert.False(File.Exists(_app.Exe + ".new"));
            // The processes still running are killed so the second start runs alone.
            foreach (Process p in _app.Running()) p.Kill();

            _app.Start();
            // Started again right away, the app skips the release that just failed and runs on.
            App.WaitFor(() => _app.UpdateLog.Contains("not retrying yet"));
            Assert.Contains("update to " + version + " failed recently - not retrying yet", _app.UpdateLog);
            Assert.Single(_app.Running());
        }
    }
}
