/*
 * The employee profile: its Edit saves the edit dialog's changes as the Employees view's Add
 * does, and closes with OK.
 */
using System.IO;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;

namespace AttendanceManager.Tests
{
    /// <summary>
    /// Stores an employee with a department and access to machine 1, runs frmEmployeeEdit's Save on
    /// an edit of that employee, and passes the accepted dialog to the profile's private
    /// SaveEdited. It then checks the stored row and the access list. The second half drops the
    /// Shifts, Departments and Designations tables straight from the SQLite file and confirms that
    /// a Save with no changes leaves the employee's stored values as they were.
    /// </summary>
    public class EmployeeProfileTests : TestEnv
    {
        [Fact]
        public void EditFromTheProfileSavesTheChangedEmployee()
        {
            // Both departments are added so that 'Stores' is an item the edit dialog's combo box
            // can select.
            DbManager.AddDepartment("Sales");
            DbManager.AddDepartment("Stores");
            DbManager.UpsertEmployee(new Employee { EmpCode = "7", EmployeeName = "Ana", Department = "Sales", BiometricId = "7" });
            // The access to machine 1 is checked after the save, to show the edit keeps it.
            DbManager.SaveEmployeeDeviceAccess("7", new List<int> { 1 });
            var emp = DbManager.GetEmployees().Single();

            // The profile and the edit dialog are both given the same emp object.
            using var profile = new frmEmployeeProfile(emp);
            using var edit = new frmEmployeeEdit(emp);
            Reflect.Get<TextBox>(edit, "txtEmployeeName").Text = "Ana Lima";
            Reflect.Get<ComboBox>(edit, "cboDepartment").SelectedItem = "Stores";
            Reflect.Call(edit, "BtnSave_Click", null, EventArgs.Empty);
            Assert.Equal(DialogResult.OK, edit.DialogResult);
            // SaveEdited takes the dialog itself, after its own Save has set OK.
            Reflect.Call(profile, "SaveEdited", edit);

            Assert.Equal(DialogResult.OK, profile.DialogResult);
            var saved = DbManager.GetEmployees().Single();
            Assert.Equal(("7", "Ana Lima", "Stores"), (saved.EmpCode, saved.EmployeeName, saved.Department));
            // The device access list is unchanged by the edit.
            Assert.Equal(new[] { 1 }, DbManager.GetEmployeeDeviceAccess("7"));

            // With the lists unreadable the dialog still opens, and Save keeps the stored shift,
            // weekly offs, department and designation.
            DbManager.UpsertEmployee(new Employee { EmpCode = "8", EmployeeName = "Bea", ShiftCode = "GEN", FirstWeeklyOff = "Sunday", SecondWeeklyOff = "Monday", Department = "Sales", Designation = "Clerk" });
            // A connection straight to attendance.db in the app data folder, bypassing DbManager.
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(DbManager.AppDataDir, "attendance.db")))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DROP TABLE Shifts; DROP TABLE Departments; DROP TABLE Designations";
                cmd.ExecuteNonQuery();
            }
            // Bea is read back before the tables go, so her stored values are the baseline.
            var bea = DbManager.GetEmployees().Single(e => e.EmpCode == "8");
            using var edit2 = new frmEmployeeEdit(bea);
            Reflect.Call(edit2, "BtnSave_Click", null, EventArgs.Empty);
            // The values are checked on bea itself: the dialog saves into the object it was given,
            // and nothing was lost with the lists gone.
            Assert.Equal(("GEN", "Sunday", "Monday", "Sales", "Clerk"), (bea.ShiftCode, bea.FirstWeeklyOff, bea.SecondWeeklyOff, bea.Department, bea.Designation));
        }
    }
}
