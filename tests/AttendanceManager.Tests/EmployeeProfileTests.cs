/*
 * The employee profile: its Edit saves the edit dialog's changes as the Employees view's Add
 * does, and closes with OK.
 */
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;

namespace AttendanceManager.Tests
{
    public class EmployeeProfileTests : TestEnv
    {
        [Fact]
        public void EditFromTheProfileSavesTheChangedEmployee()
        {
            DbManager.AddDepartment("Sales");
            DbManager.AddDepartment("Stores");
            DbManager.UpsertEmployee(new Employee { EmpCode = "7", EmployeeName = "Ana", Department = "Sales", BiometricId = "7" });
            DbManager.SaveEmployeeDeviceAccess("7", new List<int> { 1 });
            var emp = DbManager.GetEmployees().Single();

            using var profile = new frmEmployeeProfile(emp);
            using var edit = new frmEmployeeEdit(emp);
            Reflect.Get<TextBox>(edit, "txtEmployeeName").Text = "Ana Lima";
            Reflect.Get<ComboBox>(edit, "cboDepartment").SelectedItem = "Stores";
            Reflect.Call(edit, "BtnSave_Click", null, EventArgs.Empty);
            Assert.Equal(DialogResult.OK, edit.DialogResult);
            Reflect.Call(profile, "SaveEdited", edit);

            Assert.Equal(DialogResult.OK, profile.DialogResult);
            var saved = DbManager.GetEmployees().Single();
            Assert.Equal(("7", "Ana Lima", "Stores"), (saved.EmpCode, saved.EmployeeName, saved.Department));
            Assert.Equal(new[] { 1 }, DbManager.GetEmployeeDeviceAccess("7"));
        }
    }
}
