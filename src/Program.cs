using DatabaseStructureCompare.Forms;
using DatabaseStructureCompare.Helpers;
using DatabaseStructureCompare.Services;
using System;
using System.Windows.Forms;

namespace DatabaseStructureCompare
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Both calls must come before any form or window is created.
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.SetCompatibleTextRenderingDefault(false);

            // Ensure the embedded app.config is placed beside the exe BEFORE reading
            // any settings -- otherwise the configured values are not found.
            if (AppConfigFile.EnsureNextToExe())
                return; // config was just written - app restarts to apply it

            // Self-update: if a newer release exists, apply it and restart.
            if (SelfUpdater.RunOnLaunch())
                return;

            using (var pin = new FrmPinPrompt())
            {
                // Any result but OK, including closing the dialog, exits before the main form is
                // built.
                if (pin.ShowDialog() != DialogResult.OK) return;
            }

            Application.Run(new FrmDatabaseStructureCompare());
        }
    }
}
