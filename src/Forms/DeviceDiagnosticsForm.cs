/*
 * Reads a terminal's identity strings, clock, status counters 1 to 8 and settings through
 * sbxpc.SBXPCDLL, and lists each as a Category, Field, Value row. LoadAll runs on Load and on
 * every Refresh: it clears the list, disables the device for the reads, adds one row per read and
 * enables it again. Every read goes through SafeString or SafeUInt, so a throwing call becomes an
 * "ERROR" row instead of ending the pass. Setting 20 is shown most significant byte first, so raw
 * 16909060 (0x01020304) reads 1.2.3.4.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AttendanceManager.Forms;

/// <summary>
/// Shows raw, unvalidated device capabilities and status.
/// </summary>
public class DeviceDiagnosticsForm : Form
{
    /// <summary>
    /// Terminal number passed as the first argument to every library call.
    /// </summary>
    private readonly int _machineNumber;
    private ListView _list = null!;
    private RoundedButton _btnRefresh = null!, _btnClose = null!;

    public DeviceDiagnosticsForm(int machineNumber, string deviceName)
    {
        _machineNumber = machineNumber;
        Text           = "Device Diagnostics — " + deviceName;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode       = AutoScaleMode.Font;
        Width  = 680; Height = 620;
        MinimumSize = new Size(480, 400);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.FormBackground;

        // Diagnostics list
        _list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            GridLines = true, Font = new Font("Consolas", 9F),
            BackColor = Color.White, BorderStyle = BorderStyle.None,
        };
        _list.Columns.Add("Category", 130);
        _list.Columns.Add("Field",    200);
        _list.Columns.Add("Value",    280);
        // Keeps the Value column filling whatever width the first two columns leave, but never
        // narrower than 280. At a client width of 700 it becomes 700 − 130 − 200 = 370; at 560 it
        // stays 280.
        _list.Resize += (_, __) => {
            int rem = _list.ClientSize.Width - _list.Columns[0].Width - _list.Columns[1].Width;
            _list.Columns[2].Width = Math.Max(280, rem);
        };

        // Buttons
        var pnlBtn   = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 42,
            Padding = new Padding(8, 6, 8, 6), BackColor = Color.Transparent
        };
        _btnRefresh  = new RoundedButton { Text = "Refresh", Width = 90, Height = 28, BackColor = Theme.ButtonPrimary, ForeColor = Color.White };
        _btnClose    = new RoundedButton { Text = "Close",   Width = 80, Height = 28, BackColor = Theme.Secondary, ForeColor = Color.White };
        pnlBtn.Controls.AddRange(new Control[] { _btnRefresh, _btnClose });

        Controls.Add(_list);
        Controls.Add(pnlBtn);

        _btnRefresh.Click += (_, __) => LoadAll();
        _btnClose.Click   += (_, __) => Close();
        // The first read happens when the form is shown, not in the constructor.
        Load              += (_, __) => LoadAll();
    }

    private void LoadAll()
    {
        _list.Items.Clear();
        _btnRefresh.Enabled = false;

        // Disable the device while reading to ensure consistent data
        try { sbxpc.SBXPCDLL.EnableDevice(_machineNumber, 0); } catch { }

        // ── Identity ─────────────────────────────────────────────────────
        Add("Identity", "Product Code",  SafeString(() => { string s; sbxpc.SBXPCDLL.GetProductCode(_machineNumber, out s); return s; }));
        Add("Identity", "Serial Number", SafeString(() => { string s; sbxpc.SBXPCDLL.GetSerialNumber(_machineNumber, out s); return s; }));
        Add("Identity", "Unique ID",     SafeString(() => { string s; sbxpc.SBXPCDLL.GetDeviceUniqueID(_machineNumber, out s); return s; }));

        // ── Time ────────────────────────────────────────────────────
        Add("Time", "Device Date/Time", SafeString(() => {
            // A false return from the clock read gives "FAILED" for this row only.
            if (!sbxpc.SBXPCDLL.GetDeviceTime(_machineNumber, out int y, out int mo, out int d, out int h, out int mi, out int s, out int w))
                return "FAILED";
            var days = new[]{"","Sun","Mon","Tue","Wed","Thu","Fri","Sat"};
            // Weekday codes 1 to 7 map Sunday to Saturday, which is why the array has an empty
            // slot 0. Code 2 gives "Mon", and anything outside 1 to 7 gives "?".
            string day = w >= 1 && w <= 7 ? days[w] : "?";
            return $"{y:0000}-{mo:00}-{d:00} {h:00}:{mi:00}:{s:00}  ({day})";
        }));

        // ── Status codes 1..8 ─────────────────────────────────────
        foreach (var (id, name) in new[] {
            (1, "Manager Count"), (2, "User Count"), (3, "Fingerprint Count"),
            (4, "Password Count"), (5, "Supervisor Log Count"), (6, "Attendance Log Count"),
            (7, "Card Count"), (8, "Alarm Status"),
        })
            Add("Status", $"[{id}] {name}", SafeUInt(() => { sbxpc.SBXPCDLL.GetDeviceStatus(_machineNumber, id, out uint v); return v; }));

        // ── Settings 1..26 ───────────────────────────────────────────
        foreach (var (id, name) in new[] {
            (1,  "Manager Count Setting"), (2,  "Device ID"),        (3,  "Language"),
            (4,  "Power Off Time (min)"),  (5,  "Lock Release Time (ms)"),
            (6,  "GLog Warning Level"),    (7,  "SLog Warning Level"), (8,  "Re-Verify Time (s)"),
            (9,  "Baudrate Index"),        (10, "Parity Check"),      (11, "Stop Bit"),
            (12, "Date Separator"),        (13, "Identification Mode"), (14, "Lock Operate"),
            (15, "Door Sensor Type"),      (16, "Door Open Time Limit"), (17, "Anti-Pass"),
            (18, "Auto Sleep Time (s)"),   (19, "Daylight Offset"),   (20, "UDP Server IP"),
            (21, "Use DHCP"),              (22, "Main Lock Group"),   (26, "Wiegand Log Mode")
        })
        {
            // Shows raw value directly - no validation or filtering
            string v = SafeUInt(() => { sbxpc.SBXPCDLL.GetDeviceInfo(_machineNumber, id, out uint d); return d; });
            // For UDP Server IP, convert raw number to dotted-decimal
            if (id == 20 && uint.TryParse(v, out uint rawIp))
                v = $"{(rawIp>>24)&0xFF}.{(rawIp>>16)&0xFF}.{(rawIp>>8)&0xFF}.{rawIp&0xFF}";
            // Wiegand log mode gets a suffix: "1" becomes "1  (IN)", "2" becomes "2  (OUT)", and
            // any other value gets "  (None)"; an "ERROR" row gets none.
            if (id == 26 && v != "ERROR") v += v == "1" ? "  (IN)" : v == "2" ? "  (OUT)" : "  (None)";
            Add("Settings", $"[{id}] {name}", v);
        }

        // Always reached, because each read above catches its own exceptions; an exception from
        // this call itself is discarded.
        try { sbxpc.SBXPCDLL.EnableDevice(_machineNumber, 1); } catch { }

        // Striping runs after all rows exist, so colours alternate starting with white on row 0.
        for (int i = 0; i < _list.Items.Count; i++)
            _list.Items[i].BackColor = i % 2 == 0 ? Color.White : Theme.ListStripe;

        // Column widths follow the longest field and value just loaded.
        _list.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
        _list.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
        _btnRefresh.Enabled = true;
    }

    private void Add(string category, string field, string value)
    {
        var item = new ListViewItem(category);
        item.SubItems.Add(field);
        item.SubItems.Add(value ?? "—");
        _list.Items.Add(item);
    }

    /// <summary>
    /// A null result shows "—" and any exception shows "ERROR", so every row gets a value.
    /// </summary>
    private string SafeString(Func<string?> fn) { try { return fn() ?? "—"; } catch { return "ERROR"; } }
    /// <summary>
    /// Values come out in decimal, which the settings loop relies on when it parses setting 20 and
    /// compares setting 26 with "1" and "2".
    /// </summary>
    private string SafeUInt(Func<uint>   fn) { try { return fn().ToString(); } catch { return "ERROR"; } }
}
