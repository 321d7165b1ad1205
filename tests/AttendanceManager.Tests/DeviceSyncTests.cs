/*
 * Device Sync (frmDeviceSync, ConflictResolutionDialog): the classification of office staff
 * against a terminal's snapshot, the view's filter and its no-terminal paths, the push below the
 * view's dialogs, and the conflict dialog's field-by-field choice.
 */
using System.IO;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Tests
{
    public class DeviceSyncTests : TestEnv
    {
        const int Mach = 41;
        string TerminalFile => Path.Combine(Terminals, "127.0.0.1_5005.txt");

        /// <summary>A live terminal SIM1 on machine 41, registered as the Devices view's connect does.</summary>
        void Connect()
        {
            File.WriteAllText(TerminalFile, "serial SIM1\npassword 0\nuser 1 0 1 Ann Lee\nenroll 1 11 100\n");
            DbManager.SaveDevice(new Device { DeviceName = "Gate", ConnectionType = "TCP", IPAddress = "127.0.0.1", Port = 5005, MachineNumber = Mach });
            Assert.True(SBXPCDLL.ConnectTcpip(Mach, "127.0.0.1", 5005, 0));
            DbManager.RegisterDeviceSerial("SIM1", "Gate", Mach);
        }

        static void Snap(string id, string name, string card = "", string pw = "", string serial = "SIM1", string device = "Gate")
            => DbManager.UpsertDeviceSnapshot(serial, Mach, device, id, name, 1, "", 0, card, pw);

        static void Emp(string code, string name, string card = "", string pw = "", string bio = null)
            => DbManager.UpsertEmployee(new Employee { EmpCode = code, BiometricId = bio ?? code, EmployeeName = name, CardNo = card, Password = pw });

        static RoundedButton Btn(frmDeviceSync v, string name) => Reflect.Get<RoundedButton>(v, name);

        static List<DataGridViewRow> Rows(frmDeviceSync v) => Reflect.Get<DataGridView>(v, "grid").Rows.Cast<DataGridViewRow>().ToList();

        [Fact]
        public void ViewClassifiesStaffAgainstTheLiveTerminalsSnapshotAndFilters()
        {
            Connect();
            Snap("1", "Ann Lee", card: "100");
            Snap("2", "Bob Chen");
            Snap("3", "Cy Ray");
            Emp("1", "Ann Lee", card: "100");
            Emp("2", "Robert Chen");
            Emp("5", "Eve Moss");

            using var view = new frmDeviceSync();
            Assert.Equal("All (4)", Btn(view, "btnFilterAll").Text);
            Assert.Equal("Mismatch (1)", Btn(view, "btnFilterMismatch").Text);
            Assert.Equal("Device Only (1)", Btn(view, "btnFilterDeviceOnly").Text);
            Assert.Equal("Software Only (1)", Btn(view, "btnFilterSwOnly").Text);
            Assert.Equal("Synced (1)", Btn(view, "btnFilterSynced").Text);
            Assert.Equal(4, Rows(view).Count);
            // Painting the rows is where Mono threw, as it left the cell style without a font.
            var grid = Reflect.Get<DataGridView>(view, "grid");
            using (var bmp = new Bitmap(grid.Width, grid.Height)) grid.DrawToBitmap(bmp, new Rectangle(Point.Empty, grid.Size));

            Reflect.Call(view, "SetFilter", SyncState.DeviceOnly, Btn(view, "btnFilterDeviceOnly"));
            var row = Assert.Single(Rows(view));
            Assert.Equal("3", row.Cells["EmpId"].Value);
            Assert.Equal("↓ Import", row.Cells["Action"].Value);

            Reflect.Call(view, "SetFilter", SyncState.SoftwareOnly, Btn(view, "btnFilterSwOnly"));
            row = Assert.Single(Rows(view));
            Assert.Equal("Eve Moss", row.Cells["SwName"].Value);
            Assert.Equal("↑ Push", row.Cells["Action"].Value);
            Assert.True(Btn(view, "btnPushAllSwOnly").Enabled);
        }

        [Fact]
        public void ClassificationMatchesByBiometricIdElseCodeAndComparesTrimmedIgnoringCase()
        {
            DbManager.RegisterDeviceSerial("SIM1", "Gate", Mach);
            Snap("1", " ann lee ", card: "100", pw: "12");
            Snap("2", "Bob", card: "200");
            Snap("3", "Cy", pw: "9");
            Snap("305", "Dee");
            Snap("E8", "Fay");
            Snap("9", "Gus");
            Snap("6", "Hal", serial: "SIM2", device: "Back");
            Emp("1", "Ann Lee", card: "100", pw: "12");
            Emp("2", "Bob", card: "201");
            Emp("3", "Cy", pw: "8");
            Emp("E12", "Dee", bio: "305");
            Emp("E8", "Fay", bio: "");
            Emp("6", "Hal");

            var recs = DbManager.GetSyncClassificationBySerial("SIM1").ToDictionary(r => r.BiometricId);
            Assert.Equal(7, recs.Count);
            Assert.Equal(SyncState.Synced, recs["1"].State);
            Assert.Equal(SyncState.Mismatch, recs["2"].State);
            Assert.Equal(SyncState.Mismatch, recs["3"].State);
            Assert.Equal(SyncState.Synced, recs["305"].State);
            Assert.Equal("E12", recs["305"].SoftwareEmployee.EmpCode);
            Assert.Equal(SyncState.Synced, recs["E8"].State);
            Assert.Equal(SyncState.DeviceOnly, recs["9"].State);
            Assert.Null(recs["9"].SoftwareEmployee);
            // Held only by another terminal: software-only here, yet listed as enrolled there.
            Assert.Equal(SyncState.SoftwareOnly, recs["6"].State);
            Assert.Equal("Back", recs["6"].EnrolledOnDevices);
        }

        [Fact]
        public void WithoutALiveTerminalTheViewSaysWhyAndOffersNoPush()
        {
            using (var empty = new frmDeviceSync())
                Assert.StartsWith("No device snapshot found", Reflect.Get<Label>(empty, "lblNoData").Text);

            Connect();
            Snap("3", "Cy Ray");
            Emp("5", "Eve Moss");
            SBXPCDLL.Disconnect(Mach);
            using (var offline = new frmDeviceSync())
            {
                Assert.StartsWith("No connected devices found", Reflect.Get<Label>(offline, "lblNoData").Text);
                Assert.Empty(Reflect.Get<ComboBox>(offline, "cmbDevice").Items);
                Assert.Equal("All (0)", Btn(offline, "btnFilterAll").Text);
            }

            // The terminal drops after the view loaded: pushes turn to "No Connection", imports stay.
            Assert.True(SBXPCDLL.ConnectTcpip(Mach, "127.0.0.1", 5005, 0));
            using var view = new frmDeviceSync();
            SBXPCDLL.Disconnect(Mach);
            Reflect.Call(view, "SetFilter", null, Btn(view, "btnFilterAll"));
            Assert.Equal("No Connection", Rows(view).Single(r => (string)r.Cells["EmpId"].Value == "5").Cells["Action"].Value);
            Assert.False(Btn(view, "btnPushAllSwOnly").Enabled);
            Assert.True(Btn(view, "btnImportAllDeviceOnly").Enabled);
        }

        // PushSingle and Push All end in a message box, so this drives the call they make to the
        // terminal, on the disabled device as they do, and the snapshot row they then write.
        [Fact]
        public void PushWritesNameCardAndEncodedPinToTheTerminalAndComesBackSynced()
        {
            Connect();
            Emp("7", "Gina Ortiz", card: "555", pw: "42", bio: "");
            var emp = DbManager.GetEmployees().Single(e => e.EmpCode == "7");
            SBXPCDLL.EnableDevice(Mach, 0);
            Assert.True(frmEmployees.PushOneEmployee(Mach, emp.EnrollNumber, emp, null, out string err, 0), err);
            SBXPCDLL.EnableDevice(Mach, 1);

            var file = File.ReadAllText(TerminalFile);
            Assert.Contains("user 7 0 1 Gina Ortiz", file);
            Assert.Contains("enroll 7 11 555", file);
            Assert.Contains("enroll 7 15 53", file);

            // No BiometricId, so the row goes under the code, with the card and PIN pushed.
            string credKey = !string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
            DbManager.UpsertDeviceSnapshot("SIM1", Mach, "Gate", credKey, emp.EmployeeName, emp.IsActive, "Card,PW", 0, emp.CardNo ?? "", emp.Password ?? "");
            Assert.Equal(SyncState.Synced, DbManager.GetSyncClassificationBySerial("SIM1").Single(r => r.BiometricId == "7").State);
        }

        // Save ends in a message box, so this checks the rows the dialog offers: one per field
        // that differs after trimming and ignoring case, with the software value ticked.
        [Fact]
        public void ConflictDialogOffersOnlyTheDifferingFields()
        {
            var rec = new SyncRecord
            {
                State = SyncState.Mismatch, BiometricId = "1",
                SoftwareEmployee = new Employee { EmpCode = "1", EmployeeName = "ann lee ", CardNo = "100", Password = "12" },
                DeviceEmployee = new DeviceEmployee { BiometricId = "1", EmployeeName = "Ann Lee", CardNo = "101", Password = "" },
            };
            using var dlg = new ConflictResolutionDialog(rec, "SIM1", () => false);
            Assert.Null(Reflect.Get<RadioButton>(dlg, "_rdoNameSw"));
            Assert.True(Reflect.Get<RadioButton>(dlg, "_rdoCardSw").Checked);
            Assert.False(Reflect.Get<RadioButton>(dlg, "_rdoCardDev").Checked);
            Assert.NotNull(Reflect.Get<RadioButton>(dlg, "_rdoPwDev"));
        }
    }
}
