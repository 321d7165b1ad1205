/*
 * The Attendance view (frmAttendance): search by date range and employee, clear the filter, the
 * connection test the download starts from, and the CSV field quoting of the export. Download and
 * Export themselves run only behind a confirmation box or a save dialog, so punches are stored
 * here the way the download stores them, through DbManager.SaveAttendanceLogs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Tests
{
    /// <summary>
    /// Drives frmAttendance, built on a new frmMain, through its private controls and methods
    /// reached with Reflect, and checks the grid, the count label and the stored record list. Each
    /// test first stores punches through DbManager, then sets the date pickers and the filter text
    /// and clicks Search or Clear by calling the buttons' OnClick. Rows flattens each grid row into
    /// its cell values joined by '|', so each expected row reads code|name|date|time|mode|machine.
    /// IsDeviceConnected and Q are invoked directly by name.
    /// </summary>
    public class AttendanceTests : TestEnv
    {
        readonly frmAttendance view;

        /// <summary>
        /// The view is built once per test instance, so each test starts from its own form and its
        /// own main window.
        /// </summary>
        public AttendanceTests() => view = new frmAttendance(new frmMain());

        /// <summary>
        /// The machine number defaults to 1 and becomes the last column of a flattened row.
        /// </summary>
        static AttendanceRecord Punch(string code, DateTime at, int mode, int machine = 1) =>
            new() { EmpCode = code, PunchDateTime = at, VerifyMode = mode, DeviceMachineNumber = machine };

        /// <summary>
        /// OnClick raises the button's Click event as a press would, without the form ever being
        /// shown.
        /// </summary>
        void Click(string button) => Reflect.Call(Reflect.Get<Button>(view, button), "OnClick", EventArgs.Empty);

        /// <summary>
        /// A null cell value joins as an empty string, so a punch with no stored employee shows
        /// '||' where the name would be.
        /// </summary>
        List<string> Rows() => Reflect.Get<DataGridView>(view, "grid").Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();

        [Fact]
        public void SearchTakesWholeDaysAndMatchesEmployeeCodeOrName()
        {
            DbManager.UpsertEmployee(new Employee { EmpCode = "7", EmployeeName = "Alice Martin" });
            DbManager.SaveAttendanceLogs(new List<AttendanceRecord>
            {
                Punch("7", new DateTime(2026, 3, 9, 23, 59, 59), 407),
                Punch("7", new DateTime(2026, 3, 10, 0, 0, 0), 409),
                Punch("8", new DateTime(2026, 3, 10, 12, 0, 0), 5, 2),
                Punch("7", new DateTime(2026, 3, 11, 23, 59, 59), 42),
                Punch("7", new DateTime(2026, 3, 12, 0, 0, 0), 407),
            });
            // The pickers hold times of day, yet the search takes whole days: 10 Mar 15:30 to 11
            // Mar 08:00 still keeps 00:00:00 on the 10th and 23:59:59 on the 11th, and drops the
            // punches one second either side.
            Reflect.Get<DateTimePicker>(view, "dtFrom").Value = new DateTime(2026, 3, 10, 15, 30, 0);
            Reflect.Get<DateTimePicker>(view, "dtTo").Value = new DateTime(2026, 3, 11, 8, 0, 0);
            var filter = Reflect.Get<TextBox>(view, "txtEmpFilter");

            Click("btnSearch");
            // Rows come newest first. Code 8 has no Employee row, so its name is blank, and mode 5
            // shows as 'Other (5)'.
            Assert.Equal(new[]
            {
                "7|Alice Martin|2026-03-11|23:59:59|Password|1",
                "8||2026-03-10|12:00:00|Other (5)|2",
                "7|Alice Martin|2026-03-10|00:00:00|Card|1",
            }, Rows());
            Assert.StartsWith("  Showing 3 record(s)", Reflect.Get<Label>(view, "lblCount").Text);

            // Lower-case 'alice' matches 'Alice Martin', which keeps code 7's two punches in
            // range.
            filter.Text = "alice";
            Click("btnSearch");
            Assert.Equal(2, Rows().Count);
            // The private _records list is filtered along with the grid.
            Assert.Equal(2, Reflect.Get<List<AttendanceRecord>>(view, "_records").Count);

            // '8' matches the code of a punch whose employee is not stored.
            filter.Text = "8";
            Click("btnSearch");
            Assert.Equal("8||2026-03-10|12:00:00|Other (5)|2", Assert.Single(Rows()));
        }

        [Fact]
        public void ClearResetsTheFilterToTheLastWeekAndReloads()
        {
            // The punches fall at −8 days, −7 days and today, which brackets the seven-day window
            // that Clear restores.
            DbManager.SaveAttendanceLogs(new List<AttendanceRecord>
            {
                Punch("1", DateTime.Today.AddDays(-8).AddHours(9), 407),
                Punch("1", DateTime.Today.AddDays(-7).AddHours(9), 407),
                Punch("2", DateTime.Today.AddHours(9), 409),
            });
            Reflect.Get<TextBox>(view, "txtEmpFilter").Text = "2";
            Reflect.Get<DateTimePicker>(view, "dtFrom").Value = DateTime.Today.AddDays(-30);
            Click("btnSearch");
            Assert.Single(Rows());

            // Clear reloads as well: the punch at −8 days drops out, the one at exactly −7 days
            // stays, and code 2's punch from today comes first.
            Click("btnClearFilter");
            Assert.Equal("", Reflect.Get<TextBox>(view, "txtEmpFilter").Text);
            Assert.Equal(DateTime.Today.AddDays(-7), Reflect.Get<DateTimePicker>(view, "dtFrom").Value.Date);
            Assert.Equal(DateTime.Today, Reflect.Get<DateTimePicker>(view, "dtTo").Value.Date);
            Assert.Equal(new[] { "2", "1" }, Rows().Select(r => r.Split('|')[0]));
        }

        [Fact]
        public void DownloadUsesOnlyConnectedTerminals()
        {
            File.WriteAllText(Path.Combine(Terminals, "127.0.0.1_5005.txt"), "serial S1\nglog 1 407 2026-03-10 08:00:00\n");
            try
            {
                // Machine number 3 is the one the connect registers. Number 4 is never connected,
                // so it reads false.
                Assert.True(SBXPCDLL.ConnectTcpip(3, "127.0.0.1", 5005, 0));
                Assert.True((bool)Reflect.Call(view, "IsDeviceConnected", 3));
                Assert.False((bool)Reflect.Call(view, "IsDeviceConnected", 4));
            }
            finally { SBXPCDLL.Disconnect(3); }
            // After the Disconnect in finally, number 3 reads false again, so the check follows
            // the SDK's current state.
            Assert.False((bool)Reflect.Call(view, "IsDeviceConnected", 3));
        }

        [Fact]
        public void ExportQuotesTheNameField()
        {
            Assert.Equal("\"Ann \"\"A\"\" Lee, Jr\"", Reflect.Call(view, "Q", "Ann \"A\" Lee, Jr"));
            Assert.Equal("\"\"", Reflect.Call(view, "Q", new object[] { null }));
        }
    }
}
