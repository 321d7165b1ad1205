/*
 * Gives the app version from the running program's product version.
 */
using System.Windows.Forms;

namespace AttendanceManager.Helpers
{
    static class AppInfo
    {
        public static string Version => Application.ProductVersion;
    }
}
