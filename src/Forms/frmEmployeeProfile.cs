/*
 * Shows one employee as a read-only profile card in a modal dialog. The constructor lists the
 * fields that frmEmployeeEdit edits as label and value rows, then the terminals the employee is
 * enrolled on according to the device snapshot, matched the way the Employees grid matches them:
 * EmpCode first, BiometricId second. Edit opens frmEmployeeEdit on the same Employee. When that
 * returns OK, the record and its device access are saved through DbManager exactly as the grid's
 * Add does, and the card closes with DialogResult.OK so the caller reloads. Close returns Cancel
 * and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Models;

namespace AttendanceManager.Forms;

public class frmEmployeeProfile : Form
{
    /// <summary>
    /// The caller's own instance. The edit dialog writes into it in place, so after a save the
    /// caller's list already holds the new values even before it reloads.
    /// </summary>
    private readonly Employee _employee;

    private TableLayoutPanel tlpDetails = null!;
    private RoundedButton btnEdit = null!, btnClose = null!;

    public frmEmployeeProfile(Employee employee)
    {
        _employee = employee;
        InitializeComponent();
        PopulateDetails();
    }

    // ── Layout ──────────────────────────────────────────────────────────────
    private void InitializeComponent()
    {
        Text            = "Employee Profile — " + (_employee.EmployeeName ?? "");
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode   = AutoScaleMode.Font;
        Size            = new Size(480, 640);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = false;
        MinimizeBox     = false;
        BackColor       = Theme.FormBackground2;
        Font            = new Font("Segoe UI", 9F);

        // ── Header: name, then code and designation ─────────────────────
        var pnlHeader = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 64,
            BackColor = Theme.Surface,
            Padding   = new Padding(16, 10, 16, 6)
        };
        var lblName = new Label
        {
            Text      = OrDash(_employee.EmployeeName),
            Dock      = DockStyle.Top,
            Height    = 26,
            AutoEllipsis = true,
            Font      = new Font("Segoe UI", 13F, FontStyle.Bold),
            ForeColor = Theme.ProfileNameFg
        };
        var lblSub = new Label
        {
            Text      = string.IsNullOrEmpty(_employee.Designation)
                            ? OrDash(_employee.EmpCode)
                            : $"{OrDash(_employee.EmpCode)}  ·  {_employee.Designation}",
            Dock      = DockStyle.Top,
            Height    = 20,
            AutoEllipsis = true,
            Font      = new Font("Segoe UI", 9F),
            ForeColor = Theme.ProfileSubFg
        };
        // Docked Top controls stack in reverse order of adding, so the name goes in last.
        pnlHeader.Controls.Add(lblSub);
        pnlHeader.Controls.Add(lblName);

        // ── Button panel (docked bottom) ─────────────────────────────────
        var pnlButtons = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 46,
            BackColor = Theme.FormPanel
        };
        btnEdit = new RoundedButton
        {
            Text      = "Edit",
            Width     = 90, Height = 30,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.EditProfileBtn,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9F, FontStyle.Bold)
        };
        btnClose = new RoundedButton
        {
            Text      = "Close",
            Width     = 80, Height = 30,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.Secondary,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9F),
            DialogResult = DialogResult.Cancel
        };
        pnlButtons.Controls.Add(btnEdit);
        pnlButtons.Controls.Add(btnClose);
        pnlButtons.Layout += (s, ev) =>
        {
            int bx = pnlButtons.ClientSize.Width - 12;
            int by = (pnlButtons.ClientSize.Height - btnEdit.Height) / 2;
            btnClose.Location = new Point(bx - btnClose.Width, by);
            btnEdit.Location  = new Point(btnClose.Left - btnEdit.Width - 8, by);
        };

        // ── Body: label / value rows ─────────────────────────────────────
        tlpDetails = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            AutoScroll  = true,
            ColumnCount = 2,
            Padding     = new Padding(16, 10, 16, 6)
        };
        tlpDetails.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F)); // label
        tlpDetails.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));  // value

        // Fill first, then the docked edges, so the body takes only the space between them.
        Controls.Add(tlpDetails);
        Controls.Add(pnlButtons);
        Controls.Add(pnlHeader);
        // No AcceptButton: Enter should not open the editor by accident. Esc closes with Cancel.
        CancelButton = btnClose;

        btnEdit.Click += BtnEdit_Click;
    }

    /// <summary>
    /// Adds the rows in the same order as the edit dialog's columns, left column first. Dates and
    /// other strings are shown as stored; empty values show a dash, as the grid does.
    /// </summary>
    private void PopulateDetails()
    {
        var e = _employee;
        AddRow("Employee Name",     e.EmployeeName);
        AddRow("Father Name",       e.FatherName);
        AddRow("Mobile No",         e.MobileNo);
        AddRow("Email",             e.EmailID);
        AddRow("Date of Birth",     e.DateOfBirth);
        AddRow("Date of Joining",   e.DateOfJoin);
        AddRow("Department",        e.Department);
        AddRow("Designation",       e.Designation);
        AddRow("Branch Name",       e.BranchName);
        AddRow("Company",           e.CompanyName);
        AddRow("Employee Code",     e.EmpCode);
        AddRow("Card No",           e.CardNo);
        // The PIN itself is not shown on a read-only card, only whether one is set.
        AddRow("Password",          string.IsNullOrEmpty(e.Password) ? "" : "••••");
        AddRow("Shift",             e.ShiftCode);
        AddRow("First Weekly Off",  e.FirstWeeklyOff);
        AddRow("Second Weekly Off", e.SecondWeeklyOff);
        AddRow("Validity Start",    e.ValidityStart);
        AddRow("Validity End",      e.ValidityEnd);
        AddRow("Status",            e.IsActive == 1 ? "Active" : "Inactive");
        AddRow("Enrolled On",       string.Join(", ", LoadEnrolledDeviceNames(e)));
    }

    /// <summary>
    /// Appends one AutoSize row. Long values wrap inside the value column instead of widening it.
    /// </summary>
    private void AddRow(string label, string? value)
    {
        int row = tlpDetails.RowCount++;
        tlpDetails.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tlpDetails.Controls.Add(new Label
        {
            Text      = label,
            AutoSize  = true,
            Margin    = new Padding(0, 4, 8, 4),
            Font      = new Font("Segoe UI", 9F),
            ForeColor = Theme.ProfileLabelFg
        }, 0, row);
        tlpDetails.Controls.Add(new Label
        {
            Text        = OrDash(value),
            AutoSize    = true,
            MaximumSize = new Size(290, 0),
            Margin      = new Padding(0, 4, 0, 4),
            Font        = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor   = Theme.ProfileValueFg
        }, 1, row);
    }

    /// <summary>
    /// Empty or null text shows as a dash.
    /// </summary>
    private static string OrDash(string? value) => string.IsNullOrEmpty(value) ? "—" : value!;

    /// <summary>
    /// Terminal names from the device snapshot, looked up by EmpCode and, only when that finds
    /// nothing, by BiometricId, the same lookup frmEmployees uses for its Enrolled On chips. A
    /// failed snapshot read gives an empty list, so the card still opens.
    /// </summary>
    private static List<string> LoadEnrolledDeviceNames(Employee emp)
    {
        try
        {
            var all = DbManager.GetAllEmployeeDeviceNamesSnapshot();
            if (all.TryGetValue(emp.EmpCode ?? "", out var names)) return names;
            if (!string.IsNullOrEmpty(emp.BiometricId) && all.TryGetValue(emp.BiometricId, out names))
                return names;
        }
        catch { }
        return new List<string>();
    }

    // ── Edit ────────────────────────────────────────────────────────────────
    private void BtnEdit_Click(object? sender, EventArgs e)
    {
        // Edit mode writes into _employee only when its Save passes validation, so cancelling the
        // edit dialog leaves the employee and the database untouched.
        using var dlg = new frmEmployeeEdit(_employee);
        if (dlg.ShowDialog(this) == DialogResult.OK)
            SaveEdited(dlg);
    }

    /// <summary>
    /// Saves an edit dialog that returned OK, in the same order as the grid's Add: the upsert
    /// first, then the device-access list keyed by the code just written. On success the card's
    /// DialogResult becomes OK, which closes it when shown modally. On failure the error is shown
    /// and the card stays open with its DialogResult unchanged.
    /// </summary>
    private void SaveEdited(frmEmployeeEdit dlg)
    {
        try
        {
            DbManager.UpsertEmployee(dlg.Result);
            DbManager.SaveEmployeeDeviceAccess(dlg.Result.EmpCode, dlg.SelectedDevices);
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to save employee:\n{ex.Message}", "Save Error",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
