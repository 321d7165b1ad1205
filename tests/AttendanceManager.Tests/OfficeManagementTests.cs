/*
 * Office Management: shifts through ShiftDialog's Save, departments and designations through
 * PromptDialog, each read back by the view and by the employee dialog.
 */
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;

namespace AttendanceManager.Tests
{
    /// <summary>
    /// Adds, edits and deletes office data, then reloads the view's grids and opens the employee
    /// dialog to confirm each change is visible in both.
    /// </summary>
    public class OfficeManagementTests : TestEnv
    {
        /// <summary>
        /// Fills the dialog and calls its Save handler directly; only the time of day in dtpStart
        /// matters to the grid, and the result is true only when the dialog closed with OK.
        /// </summary>
        static bool SaveShift(Shift? existing, string code, string name, int startHour)
        {
            using var dlg = new ShiftDialog(existing);
            Reflect.Get<TextBox>(dlg, "txtShiftCode").Text = code;
            Reflect.Get<TextBox>(dlg, "txtShiftName").Text = name;
            Reflect.Get<DateTimePicker>(dlg, "dtpStart").Value = DateTime.Today.AddHours(startHour);
            Reflect.Call(dlg, "BtnSave_Click", null, EventArgs.Empty);
            return dlg.DialogResult == DialogResult.OK;
        }

        /// <summary>
        /// Returns the given column of a grid as strings, one per row; a null cell yields null.
        /// </summary>
        static List<string> Column(Control view, string grid, int col) =>
            Reflect.Get<DataGridView>(view, grid).Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells[col].Value?.ToString()).ToList();

        [Fact]
        public void ShiftsAreAddedEditedAndDeleted()
        {
            // Passing null adds a new shift; " night " comes back as "NIGHT", so the code is
            // trimmed and upper-cased.
            Assert.True(SaveShift(null, " night ", "Night Shift", 22));
            var view = new frmOfficeManagement(new frmMain());
            Assert.Equal(new[] { "GEN", "NIGHT" }, Column(view, "gridShifts", 0));
            using (var edit = new frmEmployeeEdit(null))
                Assert.Contains(Reflect.Get<ComboBox>(edit, "cboShift").Items.Cast<object>(),
                    i => (i as Shift)?.ShiftCode == "NIGHT");

            var night = DbManager.GetShifts().Single(s => s.ShiftCode == "NIGHT");
            // Passing the loaded shift makes the dialog edit it, and 21 shows as "21:00" in column
            // 2 of the second row.
            Assert.True(SaveShift(night, "NIGHT", "Night Shift", 21));
            // The view does not refresh itself after a dialog or database change, so its grid is
            // reloaded by hand.
            Reflect.Call(view, "LoadShifts");
            Assert.Equal("21:00", Column(view, "gridShifts", 2)[1]);

            DbManager.DeleteShift("NIGHT");
            Reflect.Call(view, "LoadShifts");
            Assert.Equal(new[] { "GEN" }, Column(view, "gridShifts", 0));
        }

        [Fact]
        public void DepartmentsAndDesignationsAreAddedTrimmedAndDeleted()
        {
            // Sets OK and raises the closing event as the dialog's own OK would; InputText is read
            // afterwards, and "  Sales " comes back as "Sales".
            string Prompt(string typed)
            {
                using var dlg = new PromptDialog("Add Department", "Department name:");
                Reflect.Get<TextBox>(dlg, "txtInput").Text = typed;
                dlg.DialogResult = DialogResult.OK;
                Reflect.Call(dlg, "OnFormClosing", new FormClosingEventArgs(CloseReason.UserClosing, false));
                return dlg.InputText;
            }
            DbManager.AddDepartment(Prompt("  Sales "));
            DbManager.AddDesignation("Clerk");
            var view = new frmOfficeManagement(new frmMain());
            Assert.Equal(new[] { "Sales" }, Column(view, "gridDepartments", 0));
            Assert.Equal(new[] { "Clerk" }, Column(view, "gridDesignations", 0));
            using (var edit = new frmEmployeeEdit(null))
            {
                // The employee dialog lists departments and designations from the database when it
                // opens, so new entries appear with no refresh.
                Assert.Contains("Sales", Reflect.Get<ComboBox>(edit, "cboDepartment").Items.Cast<object>().Select(i => i.ToString()));
                Assert.Contains("Clerk", Reflect.Get<ComboBox>(edit, "cboDesignation").Items.Cast<object>().Select(i => i.ToString()));
            }

            DbManager.DeleteDepartment("Sales");
            DbManager.DeleteDesignation("Clerk");
            Reflect.Call(view, "LoadDepartments");
            Reflect.Call(view, "LoadDesignations");
            Assert.Empty(Column(view, "gridDepartments", 0));
            Assert.Empty(Column(view, "gridDesignations", 0));
        }
    }
}
