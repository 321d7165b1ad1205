/*
 * Report (frmReport): the daily report through Generate with the shift and employee filters, and
 * the daily and monthly rules for lateness, weekly offs, expected and worked hours.
 */
using System.Reflection;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;

namespace AttendanceManager.Tests
{
    public class ReportTests : TestEnv, IDisposable
    {
        readonly frmMain _main;
        readonly frmReport _view;

        public ReportTests()
        {
            // The first-open reminder is a message box; mark it shown so nothing can queue it.
            typeof(frmReport).GetField("_shownFirstOpenWarning", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            // GEN is seeded: 09:00-18:00, 10 minutes' tolerance, Friday off.
            DbManager.SaveShift(new Shift { ShiftCode = "NGT", ShiftName = "Night", StartTime = "22:00", EndTime = "06:00", FirstWeeklyOff = "Sunday", SecondWeeklyOff = "Saturday" });
            _main = new frmMain();
            _view = new frmReport(_main);
        }

        public new void Dispose() { _view.Dispose(); _main.Dispose(); base.Dispose(); }

        static void Emp(string code, string name, string shift, string off1 = null, string off2 = null)
            => DbManager.UpsertEmployee(new Employee { EmpCode = code, EmployeeName = name, ShiftCode = shift, FirstWeeklyOff = off1, SecondWeeklyOff = off2 });

        static void Punch(string code, params string[] times)
            => DbManager.SaveAttendanceLogs(times.Select(t => new AttendanceRecord { EmpCode = code, PunchDateTime = DateTime.Parse(t), VerifyMode = 407, DeviceMachineNumber = 1 }).ToList());

        T Get<T>(string name) => Reflect.Get<T>(_view, name);

        List<string> Rows() => Get<DataGridView>("gridReport").Rows.Cast<DataGridViewRow>()
            .Select(r => string.Join(",", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList();

        Dictionary<string, Shift> Shifts() => DbManager.GetShifts().ToDictionary(s => s.ShiftCode);

        [Fact]
        public void GenerateBuildsTheDailyReportForTheChosenShiftAndEmployee()
        {
            Emp("1", "Ann Lee", "GEN");
            Emp("2", "Bob Chen", "GEN");
            Emp("3", "Cy Ray", "NGT");
            Punch("1", "2026-12-14 08:55:10", "2026-12-14 17:33:19");
            Punch("3", "2026-12-14 21:58:00");
            Get<DateTimePicker>("dtpDailyDate").Value = new DateTime(2026, 12, 14);
            Get<ComboBox>("cboShiftFilter").SelectedItem = "GEN";

            Reflect.Call(_view, "GenerateReport");
            Assert.Equal(new[]
            {
                "1,Ann Lee,GEN,9h,08:55:10,17:33:19,—,8h 38m,Present",
                "2,Bob Chen,GEN,9h,—,—,—,—,Absent",
            }, Rows());
            Assert.Contains("Present: 1   |   Absent: 1", Get<Label>("lblSummary").Text);

            Get<TextBox>("txtEmpSearch").Text = "bob";
            Reflect.Call(_view, "GenerateReport");
            Assert.StartsWith("2,Bob Chen", Assert.Single(Rows()));
        }

        [Fact]
        public void DailyRulesForLatenessWeeklyOffsAndHours()
        {
            Emp("1", "Ann", "GEN");
            Emp("2", "Bob", "GEN");
            Emp("3", "Cy", "NGT", "None", "None");
            Emp("4", "Dee", "GEN", "Sunday");
            Emp("5", "Eve", "GEN");
            Emp("6", "Fay", "NGT", "Monday");
            // Sunday 13 December 2026.
            Punch("6", "2026-12-13 06:02:00", "2026-12-13 22:25:00", "2026-12-14 06:05:00");
            Punch("1", "2026-12-13 09:10:00", "2026-12-13 17:00:00");
            Punch("2", "2026-12-13 09:25:30", "2026-12-12 09:00:00");
            Punch("4", "2026-12-13 12:00:00", "2026-12-13 08:00:00");
            Get<DateTimePicker>("dtpDailyDate").Value = new DateTime(2026, 12, 13, 15, 0, 0);

            Reflect.Call(_view, "GenerateDailyReport", DbManager.GetEmployees(""), Shifts());
            Assert.Equal(new[]
            {
                // On the tolerance's edge is on time; past it, lateness counts from the start.
                "1,Ann,GEN,9h,09:10:00,17:00:00,—,7h 50m,Present",
                "2,Bob,GEN,9h,09:25:30,—,25m,—,Late",
                // Blank employee offs fall back to the shift's; an overnight shift spans midnight.
                "3,Cy,NGT,8h,—,—,—,—,Weekly Off",
                "4,Dee,GEN,9h,08:00:00,12:00:00,—,4h,Present (Off-Day)",
                "5,Eve,GEN,9h,—,—,—,—,Absent",
                // The night shift's day runs into the next morning; the morning's punch-out ends
                // the night before.
                "6,Fay,NGT,8h,22:25:00,06:05:00,25m,7h 40m,Late",
            }, Rows());
            Assert.EndsWith("Present: 4   |   Absent: 1   |   Late: 2   |   Weekly Off: 1", Get<Label>("lblSummary").Text);
        }

        [Fact]
        public void MonthlySummaryCountsEveryDayOnceAndSumsLateAndWork()
        {
            Emp("1", "Ann", "GEN");
            Emp("2", "Bob", "");
            Emp("3", "Cy", "NGT");
            // February 2026 has 28 days and four Fridays (6, 13, 20, 27).
            Punch("1", "2026-01-31 23:59:59", "2026-03-01 00:00:00",
                "2026-02-02 09:00:00", "2026-02-02 17:30:00",
                "2026-02-03 17:00:00", "2026-02-03 09:15:40",
                "2026-02-06 08:50:00");
            // Night shifts: the 1st's early punch ends January 31, and March 1's ends February 28.
            Punch("3", "2026-02-01 05:50:00", "2026-02-02 22:20:00", "2026-02-03 06:00:00",
                "2026-02-27 21:55:00", "2026-02-28 06:05:00", "2026-02-28 22:00:00", "2026-03-01 06:00:00");
            Get<ComboBox>("cboReportType").SelectedIndex = 1;
            Get<ComboBox>("cboMonth").SelectedIndex = 1;
            Get<NumericUpDown>("numYear").Value = 2026;

            Reflect.Call(_view, "GenerateMonthlyReport", DbManager.GetEmployees(""), Shifts());
            Assert.Equal(new[]
            {
                // Total days, present, absent, late days, off days, late minutes, work hours.
                "1,Ann,GEN,28,3,22,1,3,15,16h 14m",
                // No shift: only the employee's own Friday off applies, and nobody is late.
                "2,Bob,,28,0,24,0,4,0,0h 0m",
                // Fridays (own) and Saturdays (shift's) off; Friday 27 and Saturday 28 worked.
                "3,Cy,NGT,28,3,19,1,6,20,23h 50m",
            }, Rows());
        }
    }
}
