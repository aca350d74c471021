using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DatabaseStructureCompare.Tests
{
    /// <summary>Copies of the built program run as a user starts them: their own folder, mono, the test's display.</summary>
    internal sealed class App : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zallarix-app-" + Guid.NewGuid().ToString("N"));
        public readonly string Temp;
        public string Exe => Path.Combine(Folder, "ZallaRix.exe");

        public App(string builtFolder, bool withConfig = true)
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(builtFolder).Where(f => withConfig || !f.EndsWith(".config")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // The program's temporary folder (the update log and throttle live there) is the test's own.
            Temp = Path.Combine(Folder, "tmp");
            Directory.CreateDirectory(Temp);
        }

        public Process Start()
        {
            // The copy connects to the display and may leave it again before the test host does.
            Ui.OpenDisplay();
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false, WorkingDirectory = Folder };
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            return Process.Start(psi);
        }

        /// <summary>The processes running this copy's exe, the restarted successor among them.</summary>
        public Process[] Running(string argument = "")
        {
            return Process.GetProcesses().Where(p => CommandLine(p).Contains(Exe + argument)).ToArray();
        }

        public static string CommandLine(Process p)
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' '); }
            catch { return ""; }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
        }

        public string UpdateLog
        {
            get
            {
                string log = Path.Combine(Temp, "ZallaRix-update", "update.log");
                return File.Exists(log) ? File.ReadAllText(log) : "";
            }
        }

        public void Dispose()
        {
            foreach (Process p in Running())
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
