using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DatabaseStructureCompare.Forms;
using Xunit;

namespace DatabaseStructureCompare.Tests
{
    public class StartTests
    {
        [Fact]
        public void First_run_writes_the_embedded_config_beside_the_exe_and_restarts()
        {
            string built = Path.GetDirectoryName(typeof(Helpers.BuildInfo).Assembly.Location);
            string dir = Path.Combine(Path.GetTempPath(), "zallarix-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(built).Where(f => !f.EndsWith(".config")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string exe = Path.Combine(dir, "ZallaRix.exe");
            try
            {
                using (Process first = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
                {
                    // The first process only writes the config, starts its successor and exits.
                    Assert.True(first.WaitForExit(60000));
                    Assert.Equal(0, first.ExitCode);
                }
                string config = File.ReadAllText(exe + ".config");
                Assert.Contains("ZallaRix.Properties.Settings", config);
                Assert.Contains("<value>127.0.0.1,14330</value>", config);
                // The successor carries the restart argument and waits at the PIN prompt.
                Process successor = null;
                for (int i = 0; i < 100 && successor == null; i++)
                {
                    successor = Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains(exe + " --ralrarex-config-restored"));
                    Thread.Sleep(100);
                }
                Assert.NotNull(successor);
                successor.Kill();
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static string CommandLine(Process p)
        {
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' '); }
            catch { return ""; }
        }

        [Fact]
        public void Pin_prompt_refuses_an_empty_and_a_wrong_pin_and_cancel_ends_it()
        {
            Ui.Run(ui =>
            {
                using (var pin = new FrmPinPrompt())
                {
                    int step = 0;
                    DialogResult result = DialogResult.None;
                    ui.FormHandlers.Add(f =>
                    {
                        if (f != pin) return false;
                        switch (step++)
                        {
                            case 0: Ui.Click(pin, "btnOk"); break;
                            case 1:
                                Ui.Find<TextBox>(pin, "txtPin").Text = "1234";
                                Ui.Click(pin, "btnOk");
                                break;
                            default: Ui.Click(pin, "btnCancel"); break;
                        }
                        return false;
                    });
                    result = pin.ShowDialog();
                    Assert.Equal(new[] { "กรุณาระบุ PIN", "PIN ไม่ถูกต้อง" }, ui.Messages);
                    Assert.Equal(DialogResult.Cancel, result);
                }
            });
        }
    }
}
