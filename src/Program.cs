/*
 * Starts the app: display settings, database setup, a background resend of any queued sign-up
 * record, the setup wizard on first run, then the main window. Cancelling the wizard exits, and
 * any startup exception is shown in a message box.
 */
using System;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Helpers;
using AttendanceManager.Forms;

namespace AttendanceManager
{
    static class Program
    {
        public static int gMachineNumber = 1;

        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                try
                {
                    // Any exception from this call is ignored so startup continues.
                    sbxpc.SBXPCDLL.DotNET();
                }
                catch { }

                DbManager.Initialize();
                // Not awaited, so the resend runs in the background and never delays startup; it
                // needs the database initialized above.
                GoogleSheetReporter.TryFlushPendingAsync();

                if (FirstRunDetector.IsFirstRun())
                {
                    using var wizard = new frmSetupWizard();
                    if (wizard.ShowDialog() != DialogResult.OK) return;
                }

                Application.Run(new frmMain());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Startup error:\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "AttendanceManager Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
