/*
 * Gives each test a fresh, empty data folder: XDG_DATA_HOME (Mono's LocalApplicationData) points
 * at a new temporary folder, terminals are read from a folder inside it, and the database is
 * initialised there as Program.Main does. Mono reads HOME, and so places its registry, once at
 * start, so the README's test command runs the tests with HOME at a temporary folder; here the
 * setup-completed key in that registry is removed before each test.
 */
using System.IO;
using AttendanceManager.Database;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AttendanceManager.Tests
{
    public abstract class TestEnv : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "am-test-" + Guid.NewGuid().ToString("N"));
        protected string Terminals => Path.Combine(Root, "terminals");

        protected TestEnv()
        {
            Directory.CreateDirectory(Terminals);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Pellalix\AttendanceManager", false);
            Environment.SetEnvironmentVariable("SBXPC_TERMINALS", Terminals);
            DbManager.Initialize();
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
