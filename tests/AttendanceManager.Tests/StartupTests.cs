/*
 * The start-up path: the database that Program.Main initialises on an empty data folder.
 */
using System.IO;
using AttendanceManager.Database;
using Microsoft.Data.Sqlite;

namespace AttendanceManager.Tests
{
    public class StartupTests : TestEnv
    {
        [Fact]
        public void InitializeCreatesSchemaWithGenShiftAndIsRepeatable()
        {
            // Both asserts run against the database the TestEnv constructor already initialised,
            // and the path check keeps every read inside this test's temporary root.
            var db = Path.Combine(DbManager.AppDataDir, "attendance.db");
            Assert.StartsWith(Root, db);
            Assert.Equal("GEN", Assert.Single(DbManager.GetShifts()).ShiftCode);

            string Schema()
            {
                using var conn = new SqliteConnection($"Data Source={db}");
                conn.Open();
                var cmd = conn.CreateCommand();
                // group_concat joins the stored CREATE text of every table and index, so any added
                // or altered object changes the string.
                cmd.CommandText = "SELECT group_concat(sql, ';') FROM sqlite_master";
                return cmd.ExecuteScalar().ToString();
            }
            var before = Schema();
            // This is a second run on the same file, which must leave the schema and the single
            // GEN row unchanged.
            DbManager.Initialize();
            Assert.Equal(before, Schema());
            Assert.Single(DbManager.GetShifts());
        }
    }
}
