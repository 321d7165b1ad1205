/*
 * Collects a device's name, address, port and terminal number in a modal dialog and writes them
 * into Device only when Save passes validation. The constructor stacks label and text box rows
 * using a shared running y offset. The Save handler rejects empty fields and any address held by
 * another stored device, parses the numbers, and closes with DialogResult.OK. Cancel leaves Device
 * untouched because nothing is assigned before that point.
 */
using System;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Models;

namespace AttendanceManager.Forms;

public class DeviceDialog : Form
{
    private TextBox txtName = null!;
    private TextBox txtIP = null!;
    private TextBox txtPort = null!;
    private TextBox txtMachineNum = null!;
    private Label lblIP = null!;
    private Label lblPort = null!;
    private Label lblMachineNum = null!;

    // Field/button geometry
    private const int LBL_W = 110, TXT_X = 125, TXT_W = 210, ROW_H = 28, GAP = 6;

    /// <summary>
    /// When editing, this is the same instance the caller passed in, so a successful Save changes
    /// it in place. When adding, it is a new object carrying the constructor's defaults.
    /// </summary>
    public Device Device { get; private set; }

    public DeviceDialog(Device? existing)
    {
        // New devices start as TCP on port 5005 with terminal number 1, plus a 115200 baud rate
        // that this dialog never edits.
        Device = existing ?? new Device { ConnectionType = "TCP", Port = 5005, Baudrate = 115200, MachineNumber = 1 };
        Text = existing == null ? "Add Device" : "Edit Device";

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Width = 380;

        int y = 15;

        // Device Name
        MakeLabel("Device Name:", ref y);
        txtName = MakeTextBox(Device.DeviceName ?? "", ref y);

        // IP Address
        lblIP = MakeLabel("IP Address:", ref y);
        txtIP = MakeTextBox(Device.IPAddress ?? "192.168.1.100", ref y);

        // Port
        lblPort = MakeLabel("Port:", ref y);
        txtPort = MakeTextBox(Device.Port.ToString(), ref y);

        // Machine Number
        lblMachineNum = MakeLabel("Device ID:", ref y);
        txtMachineNum = MakeTextBox(Device.MachineNumber.ToString(), ref y);

        // Buttons
        y += 5;
        var btnSave   = new Button { Text = "Save",   Left = 130, Top = y, Width = 90, Height = 30 };
        var btnCancel = new Button { Text = "Cancel", Left = 230, Top = y, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        Controls.Add(btnSave);
        Controls.Add(btnCancel);
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        // With four rows, y reaches 15 + 4 × 34 = 151, the buttons sit at 156, and the client area
        // is 206 pixels tall.
        ClientSize = new System.Drawing.Size(360, y + 50);

        btnSave.Click += (s, e) =>
        {
            string name = txtName.Text.Trim();
            string ip   = txtIP.Text.Trim();

            if (string.IsNullOrEmpty(name)) { MessageBox.Show("Please enter a device name.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (string.IsNullOrEmpty(ip))   { MessageBox.Show("Please enter an IP address.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // Check for duplicate IP address
            try
            {
                var allDevices = DbManager.GetDevices();
                foreach (var existingDevice in allDevices)
                {
                    // The stored address is trimmed and compared ignoring case against the already
                    // trimmed entry. The Id check keeps an edited device from matching its own
                    // record.
                    if (existingDevice.Id != Device.Id && // Skip current device being edited
                        string.Equals(existingDevice.IPAddress?.Trim(), ip, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show($"IP address '{ip}' is already in use by device '{existingDevice.DeviceName}'.", 
                            "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // If the stored devices cannot be read, Save is refused instead of going ahead
                // unchecked.
                MessageBox.Show($"Error checking for duplicate IP addresses: {ex.Message}", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Device.DeviceName    = name;
            Device.ConnectionType = "TCP"; // TCP only
            Device.IPAddress     = ip;
            // An empty or non-numeric port keeps the 5005 default.
            Device.Port = int.TryParse(txtPort.Text, out int port) ? port : 5005;
            // A failed parse leaves machNum at 0, which the next line replaces with 1, as it does
            // any zero or negative entry.
            int.TryParse(txtMachineNum.Text, out int machNum);
            Device.MachineNumber = machNum > 0 ? machNum : 1;
            Device.Password      = 0;

            DialogResult = DialogResult.OK;
            Close();
        };
    }

    private Label MakeLabel(string text, ref int y)
    {
        var lbl = new Label { Text = text, Left = 10, Top = y + 3, Width = LBL_W, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        Controls.Add(lbl);
        y += ROW_H + GAP;
        return lbl;
    }

    private TextBox MakeTextBox(string value, ref int y)
    {
        // Must follow MakeLabel directly, because it subtracts the row height and gap that
        // MakeLabel just added. For y = 15 the label sits at top 18, y becomes 49, and this box
        // goes back to top 15.
        var tb = new TextBox { Left = TXT_X, Top = y - ROW_H - GAP, Width = TXT_W, Text = value };
        Controls.Add(tb);
        return tb;
    }
}
