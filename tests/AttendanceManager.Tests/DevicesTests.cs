/*
 * The Devices view (frmDevices, DeviceDialog, DeviceDiagnosticsForm): add, edit and delete a
 * terminal, connect with its info panel and the automatic pull of users into the snapshot,
 * disconnect, and the diagnostics read. Each test stays below the view's message boxes and
 * dialogs: Save is clicked on a dialog that is never shown, and Connect is only driven to success.
 */
using System.Collections;
using System.IO;
using System.Linq;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Tests
{
    public class DevicesTests : TestEnv, IDisposable
    {
        /// <summary>
        /// The lines give serial S1 and product P1. Alice (privilege 1) has a slot-0 template and a
        /// slot-11 card. Bob has only a slot-15 value. The two info entries are read back by the
        /// diagnostics test.
        /// </summary>
        const string Terminal = "serial S1\nproduct P1\npassword 0\nclock-offset 0\ninfo 20 16909060\ninfo 26 1\n" +
            "user 1 1 1 Alice Martin\nenroll 1 0 0 0A0B0C0D\nenroll 1 11 10457821\n" +
            "user 2 0 1 Bob Chen\nenroll 2 15 21554\n";

        /// <summary>
        /// The pull reports to the status label that lives on this main window.
        /// </summary>
        readonly frmMain main;
        /// <summary>
        /// Left null until a test opens the view, which is why Dispose checks it.
        /// </summary>
        frmDevices view;

        public DevicesTests() => main = new frmMain();
        DataGridView Grid => Reflect.Get<DataGridView>(view, "grid");
        /// <summary>
        /// The status comes from the main window's lblStatus, where the automatic pull writes its
        /// result.
        /// </summary>
        string Status => Reflect.Get<Label>(main, "lblStatus").Text;
        string Info(string label) => Reflect.Get<Label>(view, label).Text;

        /// <summary>The view's connection state is static and the SDK's too: leave nothing connected.</summary>
        void IDisposable.Dispose()
        {
            // Machine 1 is the number OpenView stores.
            SBXPCDLL.Disconnect(1);
            if (view != null)
                foreach (var f in new[] { "_connectionState", "_infoCache" })
                    Reflect.Get<IDictionary>(view, f).Clear();
            // This calls the inherited Dispose. An explicit interface implementation cannot be
            // called by its simple name, so the call does not recurse.
            Dispose();
        }

        /// <summary>Stores a TCP device on 127.0.0.1:5005, opens the view and selects its row.</summary>
        void OpenView(string terminal)
        {
            File.WriteAllText(Path.Combine(Terminals, "127.0.0.1_5005.txt"), terminal);
            DbManager.SaveDevice(new Device { DeviceName = "Front", ConnectionType = "TCP", IPAddress = "127.0.0.1", Port = 5005, MachineNumber = 1 });
            view = new frmDevices(main);
            // Setting CurrentCell makes the only row current before any handler runs.
            Grid.CurrentCell = Grid.Rows[0].Cells[1];
        }

        /// <summary>Clicks Connect and pumps until the automatic pull has reported.</summary>
        void Connect()
        {
            // The handler is invoked by name with a null sender, since no real click happens.
            Reflect.Call(view, "BtnConnect_Click", null, EventArgs.Empty);
            // Up to 500 rounds of 10 ms, about five seconds, pumping messages so that work the
            // pull posts back to the form can run. The loop stops early once the status mentions
            // either outcome.
            for (int i = 0; i < 500 && !Status.Contains("pulled") && !Status.Contains("no employees"); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // The row's Status cell checks the connect itself, whatever the pull reported.
            Assert.Equal("Connected", Grid.Rows[0].Cells["Status"].Value);
        }

        /// <summary>
        /// Fills the three text boxes and clicks the Save button, found by its text. Because the
        /// dialog is never shown, a DialogResult of OK is the only sign that the entry was
        /// accepted.
        /// </summary>
        static void Save(DeviceDialog dlg, string name, string ip, string machine)
        {
            Reflect.Get<TextBox>(dlg, "txtName").Text = name;
            Reflect.Get<TextBox>(dlg, "txtIP").Text = ip;
            Reflect.Get<TextBox>(dlg, "txtMachineNum").Text = machine;
            Reflect.Call(dlg.Controls.OfType<Button>().Single(b => b.Text == "Save"), "OnClick", EventArgs.Empty);
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
        }

        [Fact]
        public void AddEditAndDeleteADevice()
        {
            view = new frmDevices(main);
            // Add, as BtnAdd_Click does after an OK: the entry is trimmed and Device ID 0 becomes 1.
            var add = new DeviceDialog(null);
            Save(add, "Front", " 127.0.0.1 ", "0");
            // The dialog only builds the Device. Storing it and reloading the grid happen here.
            DbManager.SaveDevice(add.Device);
            Reflect.Call(view, "LoadDevices");
            var d = Assert.Single(DbManager.GetDevices());
            // Port 5005 and type TCP were never typed, so they come from the dialog's defaults.
            Assert.Equal(("Front", "TCP", "127.0.0.1", 5005, 1), (d.DeviceName, d.ConnectionType, d.IPAddress, d.Port, d.MachineNumber));
            Assert.Equal("127.0.0.1", Grid.Rows[0].Cells["IPAddress"].Value);

            // Edit keeps its own IP (no duplicate of itself) and changes the object it was given;
            // a port that is not a number keeps the default.
            var edit = new DeviceDialog(d);
            Reflect.Get<TextBox>(edit, "txtPort").Text = "abc";
            Save(edit, "Front Door", "127.0.0.1", "7");
            // Assert.Same proves the dialog returns the very instance it was given.
            Assert.Same(d, edit.Device);
            DbManager.SaveDevice(edit.Device);
            Reflect.Call(view, "LoadDevices");
            Assert.Equal(("Front Door", 7, 5005), (DbManager.GetDevices().Single().DeviceName, DbManager.GetDevices().Single().MachineNumber, DbManager.GetDevices().Single().Port));
            Assert.Equal("Front Door", Grid.Rows[0].Cells["DeviceName"].Value);

            // Delete, as BtnDelete_Click does after Yes.
            DbManager.DeleteDevice(d.Id);
            Reflect.Call(view, "LoadDevices");
            Assert.Empty(DbManager.GetDevices());
            // After the reload, the grid has no rows left.
            Assert.Equal(0, Grid.Rows.Count);
        }

        [Fact]
        public void ConnectShowsInfoAndPullsUsersWithCredentialsAndTemplates()
        {
            // Employee 1 has a card already (kept); Bob, matched by EmpCode 2, has no password yet.
            DbManager.UpsertEmployee(new Employee { EmpCode = "E1", EmployeeName = "Alice Martin", BiometricId = "1", CardNo = "999" });
            DbManager.UpsertEmployee(new Employee { EmpCode = "2", EmployeeName = "Bob Chen" });
            OpenView(Terminal);
            Connect();

            // Device ID shows machine number 1. Users 2 and Admins 1 match the two user lines, of
            // which only Alice's has privilege 1.
            Assert.Equal(("P1", "S1", "1", "2", "1"),
                (Info("lblInfoProductCode"), Info("lblInfoSerial"), Info("lblInfoDeviceId"), Info("lblInfoUsers"), Info("lblInfoAdmins")));
            // With clock-offset 0, the terminal's date is the PC's date.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Info("lblInfoTime"));
            Assert.Equal("Connected: Front", Info("lblConnected"));
            Assert.False(Reflect.Get<Button>(view, "btnConnect").Enabled);
            Assert.True(Reflect.Get<Button>(view, "btnDisconnect").Enabled && Reflect.Get<Button>(view, "btnSyncTime").Enabled);

            // Connecting registers serial S1 under the device's name.
            Assert.Equal("Front", DbManager.GetDeviceSerialInfo("S1")?.DeviceName);
            var snap = DbManager.GetDeviceSnapshotEmployees("S1").OrderBy(e => e.BiometricId).ToList();
            Assert.Equal(new[] { "1", "2" }, snap.Select(e => e.BiometricId));
            // The snapshot holds the terminal's card 10457821, not the office's 999. Her PIN is
            // empty because she has no slot-15 entry.
            Assert.Equal(("Alice Martin", 1, "10457821", ""), (snap[0].EmployeeName, snap[0].Privilege, snap[0].CardNo, snap[0].Password));
            Assert.Equal(new[] { "Card", "FP" }, snap[0].CredTypes.Split(',').OrderBy(x => x));
            // Bob's slot-15 value 21554 decodes to PIN 1234, and his only credential type is PW.
            Assert.Equal(("Bob Chen", "PW", "", "1234"), (snap[1].EmployeeName, snap[1].CredTypes, snap[1].CardNo, snap[1].Password));

            var emps = DbManager.GetEmployees().ToDictionary(e => e.EmpCode);
            // E1's existing 999 outranks the terminal's card, while Bob's empty Password takes the
            // decoded 1234.
            Assert.Equal(("999", ""), (emps["E1"].CardNo, emps["E1"].Password ?? ""));
            Assert.Equal("1234", emps["2"].Password);

            // A pull whose user read fails is reported and leaves the snapshot as it was.
            SBXPCDLL.Disconnect(1);
            // The method is called directly after Disconnect so that the user read fails. The
            // returned Task is polled while messages are pumped, since its status update reaches
            // the form.
            var task = (Task)Reflect.Call(view, "AutoPullEmployeesAsync", DbManager.GetDevices().Single());
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.Equal("'Front': auto-pull failed — could not read the user list: the device did not respond to the read command", Status.Trim());
            // Both snapshot rows from the first pull are still present.
            Assert.Equal(2, DbManager.GetDeviceSnapshotEmployees("S1").Count);

            // Templates are stored in a folder per serial under fp_store in the app data folder.
            var store = Path.Combine(DbManager.AppDataDir, "fp_store", "S1");
            var template = File.ReadAllBytes(Path.Combine(store, "1_fp0.dat"));
            // The file holds 4 leading bytes, then the template. The template's first bytes are
            // the 0A0B0C0D read from the terminal.
            Assert.Equal(4 + 1416, template.Length);
            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, template.Skip(4).Take(4));
            // device.info holds the product code. SelectFpSourceDir in the Employees tests picks
            // stores by this file.
            Assert.Equal("P1", File.ReadAllText(Path.Combine(store, "device.info")));
        }

        [Fact]
        public void PullWithoutSerialKeysSnapshotByMachineNumber()
        {
            // With no serial or product line, the panel shows '—'. The snapshot and the template
            // folder are keyed by machine number 1 instead, and without a product no device.info
            // is written.
            OpenView("user 1 0 1 Alice\nenroll 1 0 0 0A\n");
            Connect();
            Assert.Equal("—", Info("lblInfoSerial"));
            Assert.Equal("Alice", Assert.Single(DbManager.GetDeviceSnapshotEmployees("1")).EmployeeName);
            // The dash shown on the panel is never used as a snapshot key.
            Assert.Empty(DbManager.GetDeviceSnapshotEmployees("—"));
            Assert.True(File.Exists(Path.Combine(DbManager.AppDataDir, "fp_store", "1", "1_fp0.dat")));
            Assert.False(File.Exists(Path.Combine(DbManager.AppDataDir, "fp_store", "1", "device.info")));
        }

        [Fact]
        public void DisconnectDropsTheConnectionAndClearsThePanel()
        {
            OpenView(Terminal);
            Connect();
            Reflect.Call(view, "BtnDisconnect_Click", null, EventArgs.Empty);

            // GetDeviceStatus returning false shows that the SDK connection for machine 1 is
            // closed.
            Assert.False(SBXPCDLL.GetDeviceStatus(1, 2, out _));
            Assert.Equal("Disconnected", Grid.Rows[0].Cells["Status"].Value);
            // The connected label and every info field are reset, not just the grid status.
            Assert.Equal(("", "—", "—"), (Info("lblConnected"), Info("lblInfoSerial"), Info("lblInfoUsers")));
            Assert.True(Reflect.Get<Button>(view, "btnConnect").Enabled);
            Assert.False(Reflect.Get<Button>(view, "btnDisconnect").Enabled || Reflect.Get<Button>(view, "btnSyncTime").Enabled);
            // A new view of the same device shows it disconnected and no cached panel.
            var again = new frmDevices(main);
            Assert.Equal("Disconnected", Reflect.Get<DataGridView>(again, "grid").Rows[0].Cells["Status"].Value);
        }

        [Fact]
        public void SyncTimeSetsTheSelectedTerminalsClockToThePcs()
        {
            // An offset of 7200 puts the terminal two hours ahead, which the info panel shows
            // after connecting.
            OpenView(Terminal.Replace("clock-offset 0", "clock-offset 7200"));
            Connect();
            // Triple spaces in the label are collapsed, so the date-and-hour prefix can be
            // compared.
            Assert.StartsWith(DateTime.Now.AddHours(2).ToString("yyyy-MM-dd HH"), Info("lblInfoTime").Replace("   ", " "));
            // BtnSyncTime_Click's worker, without its closing message box.
            Assert.True(SBXPCDLL.SetDeviceTime(((Device)Reflect.Call(view, "SelectedDevice")).MachineNumber));
            // SetDeviceTime brings the terminal's offset in the file back to 0, matching the PC
            // clock.
            Assert.Contains("clock-offset 0", File.ReadAllText(Path.Combine(Terminals, "127.0.0.1_5005.txt")));
        }

        [Fact]
        public void DiagnosticsListsIdentityStatusAndDecodedSettings()
        {
            OpenView(Terminal);
            Connect();
            // The form is built without being shown, so LoadAll is called directly to fill _list.
            var form = new DeviceDiagnosticsForm(1, "Front");
            Reflect.Call(form, "LoadAll");
            // The second column is the key (the setting's label) and the third column is its
            // value.
            var rows = Reflect.Get<ListView>(form, "_list").Items.Cast<ListViewItem>()
                .ToDictionary(i => i.SubItems[1].Text, i => i.SubItems[2].Text);

            Assert.Equal("S1", rows["Serial Number"]);
            Assert.Equal("2", rows["[2] User Count"]);
            // One of each: Alice's template and card, and Bob's PIN.
            Assert.Equal(("1", "1", "1"), (rows["[3] Fingerprint Count"], rows["[4] Password Count"], rows["[7] Card Count"]));
            // The date and time end with today's weekday, in three letters and in parentheses.
            Assert.EndsWith($"({DateTime.Now.DayOfWeek.ToString().Substring(0, 3)})", rows["Device Date/Time"]);
            Assert.Equal("1.2.3.4", rows["[20] UDP Server IP"]);
            // Info 26's raw value 1 is shown with its mode label. Language, absent from the file,
            // reads 0.
            Assert.Equal("1  (IN)", rows["[26] Wiegand Log Mode"]);
            Assert.Equal("0", rows["[3] Language"]);
        }
    }
}
