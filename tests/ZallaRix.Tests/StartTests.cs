/*
 * Start-up tests for the program. One launches the built executable as a separate process with no
 * config file and follows the first-run path: writing the embedded config, exiting with 0 and
 * leaving a successor running with the restart argument. The other drives FrmPinPrompt inside
 * Ui.Run, where form handlers act on each form that is shown and message box texts are collected
 * in ui.Messages.
 */
using System;
using System.Diagnostics;
using System.IO;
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
            // The program folder is taken from the assembly that holds Helpers.BuildInfo.
            // withConfig: false leaves the exe without its .config.
            using (var app = new App(Path.GetDirectoryName(typeof(Helpers.BuildInfo).Assembly.Location), withConfig: false))
            {
                using (Process first = app.Start())
                {
                    // The first process only writes the config, starts its successor and exits.
                    Assert.True(first.WaitForExit(60000));
                    Assert.Equal(0, first.ExitCode);
                }
                string config = File.ReadAllText(app.Exe + ".config");
                Assert.Contains("ZallaRix.Properties.Settings", config);
                Assert.Contains("<value>127.0.0.1,14330</value>", config);
                // The successor carries the restart argument and waits at the PIN prompt.
                App.WaitFor(() => app.Running(" --ralrarex-config-restored").Length > 0, 10);
                Assert.NotEmpty(app.Running(" --ralrarex-config-restored"));
            }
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
                    // The handler is called with each form that is shown. The step counter clicks
                    // OK with no PIN first, then OK with a wrong PIN, then Cancel.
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
                    // Each refused OK shows one message and keeps the dialog open, so exactly two
                    // messages appear before Cancel closes it.
                    Assert.Equal(new[] { "กรุณาระบุ PIN", "PIN ไม่ถูกต้อง" }, ui.Messages);
                    Assert.Equal(DialogResult.Cancel, result);
                }
            });
        }
    }
}
