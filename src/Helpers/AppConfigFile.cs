using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DatabaseStructureCompare.Helpers
{
    /// <summary>
    /// .NET reads settings from &lt;exe&gt;.config beside the executable, but a bare exe has no
    /// config file, so the configured values are missing.
    /// This writes the app.config embedded in the build next to the exe on first run and
    /// restarts once so .NET re-reads the values.
    /// </summary>
    internal static class AppConfigFile
    {
        private const string ResourceName = "RALRAREX.App.config";
        private const string RestartedArg = "--ralrarex-config-restored";

        /// <summary>
        /// Returns true when a fresh process was launched (caller must exit immediately).
        /// </summary>
        public static bool EnsureNextToExe()
        {
            try
            {
                // Once the config exists this returns false at once, so the copy-and-restart
                // happens only on a first run.
                string configPath = Application.ExecutablePath + ".config";
                if (File.Exists(configPath))
                    return false;

                // Avoid an endless loop if writing failed on the very first pass.
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 1; i < args.Length; i++)
                {
                    // The relaunched process carries RestartedArg. If the config is still missing
                    // then, it carries on without it instead of relaunching forever.
                    if (string.Equals(args[i], RestartedArg))
                        return false;
                }

                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
                {
                    // With no embedded resource there is nothing to write, so the app runs on with
                    // defaults.
                    if (src == null)
                        return false;
                    // CreateNew throws if the file already exists; the catch then returns false
                    // and this process continues.
                    using (var dst = new FileStream(configPath, FileMode.CreateNew, FileAccess.Write))
                        src.CopyTo(dst);
                }

                var psi = new ProcessStartInfo(Application.ExecutablePath, RestartedArg)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath)
                };
                // Returning true makes Main exit, leaving only the new process, which reads the
                // config at start.
                Process.Start(psi);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
