/*
 * The Employees view: the list and its columns, adding, CSV import and export, delete, push and
 * pull. The buttons' handlers all end in a MessageBox or a file dialog, so the tests drive the
 * methods below them: LoadEmployees, frmEmployeeEdit's save, ParseEmployeeCsv, PushOneEmployee,
 * PullFromDevice, SelectFpSourceDir and the PIN encoding.
 */
using System.IO;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Tests
{
    /// <summary>
    /// Tests frmEmployees and its edit dialog on employees and terminal snapshots stored through
    /// DbManager. The list tests build the view and read its grid cells, stat labels and
    /// _hasSyncIssues flag. The remaining tests call the steps below each button: the edit dialog's
    /// save, ParseEmployeeCsv on files written under Root, the DbManager deletes, PushOneEmployee
    /// and PullFromDevice against terminal files under Terminals, and SelectFpSourceDir on template
    /// folders. The PIN encoding is checked on its own.
    /// </summary>
    public class EmployeesTests : TestEnv
    {
        /// <summary>
        /// Defaults to an active employee with no BiometricId, card or PIN.
        /// </summary>
        static Employee Emp(string code, string name, string bio = "", int active = 1, string card = "", string pw = "")
            => new Employee { EmpCode = code, EmployeeName = name, BiometricId = bio, IsActive = active, CardNo = card, Password = pw };

        static DataGridView Grid(frmEmployees v) => Reflect.Get<DataGridView>(v, "grid");

        /// <summary>
        /// A null cell reads as an empty string, so blank columns compare equal to "".
        /// </summary>
        static string Cell(frmEmployees v, int row, string col) => Grid(v).Rows[row].Cells[col].Value?.ToString() ?? "";

        [Fact]
        public void ListShowsChipsCredentialsRoleTotalsBadgeAndSearch()
        {
            DbManager.UpsertEmployee(Emp("1", "Alice Martin", "1"));
            DbManager.UpsertEmployee(Emp("2", "Bob Chen", "2", active: 0));
            // Alice is on two terminals with role 1 and 0, so her row merges both devices and all
            // three credential types.
            DbManager.UpsertDeviceSnapshot("SN1", 1, "Front Door", "1", "Alice Martin", 1, "FP,Card", 1);
            DbManager.UpsertDeviceSnapshot("SN2", 2, "Back Door", "1", "Alice Martin", 1, "PW", 0);
            // Snapshot user 9 has no office record, so it adds no row.
            DbManager.UpsertDeviceSnapshot("SN1", 1, "Front Door", "9", "Ghost", 1, "Card", 0);

            var v = new frmEmployees(new frmMain());

            Assert.Equal(2, Grid(v).Rows.Count);
            Assert.Equal("Back Door,Front Door", Cell(v, 0, "Devices"));
            Assert.Equal("FP · Card · PW", Cell(v, 0, "Credentials"));
            Assert.Equal("Admin", Cell(v, 0, "Role"));
            // The totals count every employee: two, of whom inactive Bob is the one inactive.
            Assert.Equal(new[] { "2", "1", "1" }, new[] { "_lblStatTotal", "_lblStatActive", "_lblStatInactive" }
                .Select(n => Reflect.Get<Label>(v, n).Text));
            Assert.True(Reflect.Get<bool>(v, "_hasSyncIssues"));   // user 9 is on a terminal only

            // Setting the search text filters the grid at once, while the total stays at 2 because
            // it counts the whole list.
            Reflect.Get<TextBox>(v, "txtSearch").Text = "bob";
            Assert.Equal("Bob Chen", Assert.Single(Grid(v).Rows.Cast<DataGridViewRow>()).Cells["EmployeeName"].Value);
            Assert.Contains("Showing 1 ", Reflect.Get<Label>(v, "lblCount").Text);
            Assert.Equal("2", Reflect.Get<Label>(v, "_lblStatTotal").Text);
        }

        [Fact]
        public void ListMatchesSnapshotByEitherIdAndFallsBackToLocalCredentials()
        {
            // Anna's code E7 differs from her BiometricId 7, which is what matches snapshot id 7.
            // Ben, with no BiometricId, matches by his code 8.
            DbManager.UpsertEmployee(Emp("E7", "Anna", "7"));
            DbManager.UpsertEmployee(Emp("8", "Ben", card: "555", pw: "12", active: 0));
            DbManager.UpsertEmployee(Emp("9", "Cleo"));
            DbManager.UpsertDeviceSnapshot("SN1", 1, "Gate", "7", "anna ", 1, "FP", 2);
            DbManager.UpsertDeviceSnapshot("SN1", 1, "Gate", "8", "Ben", 1, "", 0);

            var v = new frmEmployees(new frmMain());

            // Role 2 shows as 'Enroll Mgr', and the snapshot's 'anna ' still counts as her.
            Assert.Equal(new[] { "Gate", "FP", "Enroll Mgr" }, new[] { "Devices", "Credentials", "Role" }.Select(c => Cell(v, 0, c)));
            // Ben's snapshot row has no credential types, so the list falls back to his stored
            // card and PIN, shown as 'Card,PW'.
            Assert.Equal(new[] { "Gate", "Card,PW", "User" }, new[] { "Devices", "Credentials", "Role" }.Select(c => Cell(v, 1, c)));
            // Cleo is on no terminal, so all three columns are blank.
            Assert.Equal(new[] { "", "", "" }, new[] { "Devices", "Credentials", "Role" }.Select(c => Cell(v, 2, c)));
            // Inactive Ben's row is greyed.
            Assert.Equal(Color.FromArgb(160, 160, 170), Grid(v).Rows[1].DefaultCellStyle.ForeColor);
            Assert.False(Reflect.Get<bool>(v, "_hasSyncIssues"));   // names match, trimmed and in any case

            // Renaming him in the snapshot makes the names differ. RefreshSyncBadge re-reads
            // without rebuilding the view.
            DbManager.UpsertDeviceSnapshot("SN1", 1, "Gate", "8", "Benjamin", 1, "", 0);
            v.RefreshSyncBadge();
            Assert.True(Reflect.Get<bool>(v, "_hasSyncIssues"));
        }

        /// <summary>Add mode's Save, then what BtnAddNew_Click does with the result after its ShowDialog.</summary>
        [Fact]
        public void AddedEmployeeIsSavedAndListed()
        {
            // A null employee puts the dialog in add mode.
            var dlg = new frmEmployeeEdit(null);
            Reflect.Get<TextBox>(dlg, "txtEmployeeName").Text = "  Gina Rossi ";
            Reflect.Get<TextBox>(dlg, "txtEmpCode").Text = "7";
            Reflect.Get<TextBox>(dlg, "txtCardNo").Text = "000420";
            Reflect.Get<TextBox>(dlg, "txtPassword").Text = "1234";
            Reflect.Call(dlg, "BtnSave_Click", null!, EventArgs.Empty);

            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            var e = dlg.Result;
            // The name is trimmed, BiometricId is copied from code 7, card 000420 is stored as
            // 420, and the employee is active by default with no shift.
            Assert.Equal(("Gina Rossi", "7", "7", "420", "1234", 1, ""), (e.EmployeeName, e.EmpCode, e.BiometricId, e.CardNo, e.Password, e.IsActive, e.ShiftCode));

            var v = new frmEmployees(new frmMain());
            // Storing the employee, saving the chosen device access and reloading with an empty
            // search is done here, as the button does after OK.
            DbManager.UpsertEmployee(e);
            DbManager.SaveEmployeeDeviceAccess(e.EmpCode, dlg.SelectedDevices);
            Reflect.Call(v, "LoadEmployees", "");
            Assert.Equal(new[] { "7", "Gina Rossi", "Card,PW", "User" },
                new[] { "EmpCode", "EmployeeName", "Credentials", "Role" }.Select(c => Cell(v, 0, c)));
            Assert.Equal("1", Reflect.Get<Label>(v, "_lblStatActive").Text);
        }

        /// <summary>A file in the export's layout (its header, every value through Q) parses back.</summary>
        [Fact]
        public void ExportedLinesImportBack()
        {
            var v = new frmEmployees(new frmMain());
            string Q(string s) => (string)Reflect.Call(v, "Q", s);
            var csv = Path.Combine(Root, "emp.csv");
            // The header has 20 columns. The row fills them with six values, thirteen pairs of
            // quotes and an unquoted 0, and the comma inside the name must not split the field.
            File.WriteAllText(csv,
                "EmpCode,BiometricId,EmployeeName,FatherName,CardNo,Department,Designation,CompanyName,PhoneNo,MobileNo,EmailID,DateOfBirth,DateOfJoin,ShiftCode,WeeklyOff,FirstWeeklyOff,SecondWeeklyOff,ValidityStart,ValidityEnd,IsActive\n" +
                string.Join(",", new[] { "3", "3", "Diaz, Carla", "", "77", "Ops" }.Select(Q)) + string.Concat(Enumerable.Repeat(",\"\"", 13)) + ",0\n",
                System.Text.Encoding.UTF8);

            var e = Assert.Single((List<Employee>)Reflect.Call(v, "ParseEmployeeCsv", csv));
            Assert.Equal(("3", "3", "Diaz, Carla", "77", "Ops", 0), (e.EmpCode, e.BiometricId, e.EmployeeName, e.CardNo, e.Department, e.IsActive));
        }

        [Fact]
        public void CsvImportMapsColumnsByHeaderName()
        {
            var v = new frmEmployees(new frmMain());
            List<Employee> Parse(string text)
            {
                var f = Path.Combine(Root, "in.csv");
                File.WriteAllText(f, text);
                return (List<Employee>)Reflect.Call(v, "ParseEmployeeCsv", f);
            }

            // Header names are trimmed and matched ignoring case, in any order, and the unknown
            // Extra column is skipped. The blank line and the all-comma row are dropped, the short
            // row leaves EmpCode empty, and the surplus field is ignored.
            var list = Parse(" employeename ,Extra,EMPCODE\r\nAna,x,5\r\n\r\nNo Code,y\r\n,,\r\nBo,z,6,surplus\r\n");
            Assert.Equal(new[] { ("Ana", "5"), ("No Code", ""), ("Bo", "6") }, list.Select(e => (e.EmployeeName, e.EmpCode)));
            // Columns absent from the file leave the card empty and the employee active.
            Assert.All(list, e => Assert.Equal(("", 1), (e.CardNo, e.IsActive)));

            // Only '0' makes an employee inactive. Both 'false' and an empty field give 1.
            Assert.Equal(new[] { 0, 1, 1 }, Parse("EmpCode,IsActive\n1,0\n2,false\n3,\n").Select(e => e.IsActive));
            // A header with no rows gives an empty list.
            Assert.Empty(Parse("EmpCode,EmployeeName\n"));
        }

        /// <summary>The local part of BtnDelete_Click, below its confirmation.</summary>
        [Fact]
        public void DeletedEmployeeLeavesListSnapshotAndAccess()
        {
            DbManager.UpsertEmployee(Emp("4", "Dev Patel"));
            DbManager.UpsertDeviceSnapshot("SN1", 1, "Gate", "4", "Dev Patel", 1, "", 0);
            DbManager.GrantDeviceAccess("4", 3);
            // Machine 1 comes from the snapshot and machine 3 from the granted access.
            Assert.Equal(new[] { 1, 3 }, DbManager.GetEmployeeCurrentDeviceMachineNumbers("4", "").Concat(DbManager.GetEmployeeDeviceAccess("4")));

            var v = new frmEmployees(new frmMain());
            // The three local deletes: the employee row, the snapshot rows for id 4, and the
            // access list set to empty.
            DbManager.DeleteEmployee("4");
            DbManager.DeleteEmployeeFromSnapshot("4");
            DbManager.SaveEmployeeDeviceAccess("4", new List<int>());
            Reflect.Call(v, "LoadEmployees", "");

            Assert.Empty(Grid(v).Rows);
            Assert.Equal("0", Reflect.Get<Label>(v, "_lblStatTotal").Text);
            Assert.Empty(DbManager.GetEmployeeCurrentDeviceMachineNumbers("4", ""));
            Assert.Empty(DbManager.GetEmployeeDeviceAccess("4"));
            // With the only snapshot row gone, no credential info remains.
            Assert.Empty(DbManager.GetEmployeeCredentialInfo());
        }

        /// <summary>What the push does per employee once confirmed: choose a template store, then PushOneEmployee.</summary>
        [Fact]
        public void PushWritesCardPinTemplateAndNameToTerminal()
        {
            var term = Path.Combine(Terminals, "127.0.0.1_5005.txt");
            File.WriteAllText(term, "serial T1\nproduct AM-T200\npassword 0\nuser 1 0 1 Alice Martin\nenroll 1 11 10457821\n");
            // The store is named T0, not the terminal's serial T1, so only the model in
            // device.info can select it.
            var store = Path.Combine(DbManager.AppDataDir, "fp_store", "T0");
            Directory.CreateDirectory(store);
            File.WriteAllText(Path.Combine(store, "device.info"), "AM-T200\n");
            using (var w = new BinaryWriter(File.Create(Path.Combine(store, "7_fp3.dat"))))
                foreach (int i in Enumerable.Range(0, 355)) w.Write(i);   // flag, then 354 ints

            Assert.True(SBXPCDLL.ConnectTcpip(51, "127.0.0.1", 5005, 0));
            try
            {
                // A store with a template exists, so any is true. No conflict arises.
                var dir = frmEmployees.SelectFpSourceDir(Path.Combine(DbManager.AppDataDir, "fp_store"), "AM-T200", false, out bool any, out bool conflict);
                Assert.Equal((store, true, false), (dir, any, conflict));
                // Machine 51, enroll number 7, and privilege 1 as the last argument, which shows
                // as the second field of the user line.
                Assert.True(frmEmployees.PushOneEmployee(51, 7, Emp("7", "Gina Rossi", card: "0042", pw: "1234"), dir, out string err, 1), err);
            }
            finally { SBXPCDLL.Disconnect(51); }

            var lines = File.ReadAllLines(term);
            Assert.Contains("user 7 1 1 Gina Rossi", lines);
            // Card '0042' is sent as 42.
            Assert.Contains("enroll 7 11 42", lines);
            // PIN 1234 is sent as its encoded 21554.
            Assert.Contains("enroll 7 15 21554", lines);
            // The template line carries the ints written after the first one: it starts with 1 and
            // 2 and ends with 354 (0x162), each as little-endian hex.
            Assert.Contains(lines, l => l.StartsWith("enroll 7 3 0 0100000002000000") && l.EndsWith("62010000"));
            // The user already on the terminal is left as it was.
            Assert.Contains("user 1 0 1 Alice Martin", lines);
        }

        [Fact]
        public void PushWithoutCredentialsFallsBackAndReportsAnUnconnectedTerminal()
        {
            var term = Path.Combine(Terminals, "127.0.0.1_5005.txt");
            File.WriteAllText(term, "serial T1\nproduct AM-T200\n");
            Assert.True(SBXPCDLL.ConnectTcpip(52, "127.0.0.1", 5005, 0));
            try
            {
                // A card that is not a positive number and a PIN with a letter are not sent.
                Assert.True(frmEmployees.PushOneEmployee(52, 8, Emp("8", "Hal", card: "A12", pw: "12a"), null, out _));
            }
            finally { SBXPCDLL.Disconnect(52); }
            var lines = File.ReadAllLines(term);
            // Only Hal's user line and a slot-14 entry of 0 are written.
            Assert.Equal(new[] { "user 8 0 1 Hal", "enroll 8 14 0" }, lines.Where(l => l.Contains(" 8 ")));

            // Machine 953 was never connected, so the push returns false and err reports both slot
            // failures.
            Assert.False(frmEmployees.PushOneEmployee(953, 8, Emp("8", "Hal", card: "9"), null, out string err));
            Assert.Equal("no credentials; slot14 err=3, slot15 err=3", err);
        }

        /// <summary>
        /// The pull below its device choice: office blanks are filled before the question, and a
        /// Yes writes every user's card and PIN into the snapshot, whatever the office holds.
        /// </summary>
        [Fact]
        public void PullFillsOfficeBlanksAndSnapshotsEveryCardAndPin()
        {
            File.WriteAllText(Path.Combine(Terminals, "127.0.0.1_5005.txt"), "serial T1\nproduct AM-T200\n" +
                "user 1 1 1 Alice Martin\nenroll 1 11 10457821\nuser 2 0 1 Bob Chen\nenroll 2 11 20483311\nenroll 2 15 21554\n" +
                "user 3 0 1 Carla Diaz\nenroll 3 15 6499\n");
            // Bob is in the office with card 999 and no PIN.
            DbManager.UpsertEmployee(Emp("2", "Bob Chen", card: "999"));
            var dev = new Device { DeviceName = "Gate", MachineNumber = 53 };
            var v = new frmEmployees(new frmMain());
            string question = "";

            Assert.True(SBXPCDLL.ConnectTcpip(53, "127.0.0.1", 5005, 0));
            try
            {
                // The callback stores the question and answers No, so the pull returns 0 and
                // writes no snapshot.
                Assert.Equal(0, v.PullFromDevice(dev, q => { question = q; return false; }));
                // The one password saved is Bob's, the only office blank the terminal could fill.
                Assert.Contains("Found 3 employee(s) on 'Gate'.\n\n1 password(s) saved", question);
                Assert.Empty(DbManager.GetDeviceSnapshotEmployees("T1"));
                // Answering Yes stores all three terminal users and returns 3.
                Assert.Equal(3, v.PullFromDevice(dev, _ => true));
            }
            finally { SBXPCDLL.Disconnect(53); }

            var bob = DbManager.GetEmployees().Single();
            // Bob's office card stays 999, while the snapshot below holds the terminal's 20483311.
            Assert.Equal(("999", "1234"), (bob.CardNo, bob.Password));
            // Carla's slot-15 value 6499 decodes to PIN 2580. Alice has no PIN entry, so hers
            // stays empty.
            Assert.Equal(new[] { ("1", "10457821", ""), ("2", "20483311", "1234"), ("3", "", "2580") },
                DbManager.GetDeviceSnapshotEmployees("T1").OrderBy(e => e.BiometricId).Select(e => (e.BiometricId, e.CardNo, e.Password)));
        }

        [Fact]
        public void TemplateStoreIsChosenByModelAndP40StaysApart()
        {
            var root = Path.Combine(Root, "fp");
            // The P40 flag is passed as true only when the model name contains 'P40'.
            string? Pick(string model, out bool any, out bool conflict)
                => frmEmployees.SelectFpSourceDir(root, model, model.Contains("P40"), out any, out conflict);
            void Store(string name, string model, bool withTemplate = true)
            {
                Directory.CreateDirectory(Path.Combine(root, name));
                File.WriteAllText(Path.Combine(root, name, "device.info"), model);
                // The template file is 8 zero bytes. Only its presence matters here.
                if (withTemplate) File.WriteAllBytes(Path.Combine(root, name, "1_fp0.dat"), new byte[8]);
            }

            // With no stores at all, the result is null and any is false.
            Assert.Null(Pick("P205", out bool any, out _));
            Assert.False(any);
            Store("a", "P310");
            Store("b", "P40-X");
            Store("c", "P205", withTemplate: false);
            Assert.Equal(Path.Combine(root, "a"), Pick("P205", out _, out _));   // cross family; c has no template
            // A P40 model takes only the P40-X store.
            Assert.Equal(Path.Combine(root, "b"), Pick("P40", out _, out _));
            Store("c", "P205");
            // Once c has its own template, c is chosen for P205, with the model matched ignoring
            // case.
            Assert.Equal(Path.Combine(root, "c"), Pick("p205", out _, out _));
            Directory.Delete(Path.Combine(root, "b"), true);
            // With b gone, a P40 finds no store and gets null, even though any and conflict are
            // both true while a and c remain.
            Assert.Null(Pick("P40", out any, out bool conflict));
            Assert.True(any && conflict);
        }

        /// <summary>The PIN rule the pull decodes with (and the push encodes with); values as the sample terminal holds them.</summary>
        [Fact]
        public void PinsEncodeAndDecodeAsTerminalsStoreThem()
        {
            Assert.Equal(21554, frmEmployees.EncodePassword("1234"));
            Assert.Equal("1234", frmEmployees.DecodePassword(21554));
            Assert.Equal("2580", frmEmployees.DecodePassword(6499));
            // The fifth digit of 12345 changes nothing: it encodes the same as 1234.
            Assert.Equal(frmEmployees.EncodePassword("1234"), frmEmployees.EncodePassword("12345"));
            // '0' round-trips, while an empty PIN encodes to 0 and 0 decodes to an empty PIN.
            Assert.Equal("0", frmEmployees.DecodePassword(frmEmployees.EncodePassword("0")));
            Assert.Equal(0, frmEmployees.EncodePassword(""));
            Assert.Equal("", frmEmployees.DecodePassword(0));
            // A letter in the PIN throws a FormatException instead of encoding.
            Assert.ThrowsAny<FormatException>(() => frmEmployees.EncodePassword("1a"));
        }
    }
}
