/*
 * Gives each test a fresh, empty data folder: XDG_DATA_HOME (Mono's LocalApplicationData) and HOME
 * (Mono's registry under ~/.mono) point at a new temporary folder, terminals are read from a
 * folder inside it, and the database is initialised there as Program.Main does.
 */
using System.IO;
using AttendanceManager.Database;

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
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("SBXPC_TERMINALS", Terminals);
            DbManager.Initialize();
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
