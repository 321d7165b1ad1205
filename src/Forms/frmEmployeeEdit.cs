/*
 * Builds a modal dialog that creates a new Employee or edits an existing one in place. The
 * constructor runs in a fixed order: it builds the controls, fills the shift, department and
 * designation lists and the branch suggestions from DbManager, then copies the existing record
 * into the controls. The weekly-off boxes are disabled and follow whichever shift is selected.
 * Save checks the two required fields, writes every control back into Result as strings or 0/1
 * flags, and closes with DialogResult.OK.
 */
namespace AttendanceManager.Forms;

using AttendanceManager.Database;
using AttendanceManager.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

public class frmEmployeeEdit : Form
{
    /// <summary>
    /// Null means add mode. Non-null means edit mode: the employee code becomes read-only and Save
    /// writes into this same instance.
    /// </summary>
    private readonly Employee? _existing;

    private TextBox txtEmployeeName = null!, txtFatherName = null!, txtMobileNo = null!, txtEmail = null!;
    private DateTimePicker dtpDateOfBirth = null!, dtpDateOfJoin = null!;
    private ComboBox cboDepartment = null!, cboDesignation = null!;
    private TextBox txtBranchName = null!, txtCompany = null!;
    private TextBox txtEmpCode = null!, txtCardNo = null!, txtPassword = null!;
    private ComboBox cboShift = null!;
    private ComboBox cboFirstWeeklyOff = null!, cboSecondWeeklyOff = null!;
    private DateTimePicker dtpValidityStart = null!, dtpValidityEnd = null!;
    private ComboBox cboStatus = null!;
    private RoundedButton btnSave = null!, btnCancel = null!;

    /// <summary>
    /// Set in the constructor so it is never null, even when the dialog is cancelled. A new record
    /// starts with IsActive = 1.
    /// </summary>
    public Employee Result { get; private set; }

    /// <summary>
    /// Filled only in edit mode. If the lookup fails, it stays an empty list.
    /// </summary>
    public List<int> SelectedDevices { get; private set; } = new List<int>();

    public frmEmployeeEdit(Employee? existing)
    {
        _existing = existing;
        Result    = existing ?? new Employee { IsActive = 1 };
        InitializeComponent();
        // Must run after InitializeComponent creates the combos and before PopulateFields.
        // PopulateFields can only select items these calls have already added; otherwise the
        // stored shift or department falls back to the first entry.
        LoadShifts();
        LoadLookups();
        PopulateFields();

        if (_existing != null)
        {
            try
            {
                // Any database error is swallowed here, so the dialog still opens.
                SelectedDevices = DbManager.GetEmployeeDeviceAccess(_existing.EmpCode);
            }
            catch { }
        }
    }

    // ── Layout ──────────────────────────────────────────────────────────────
    private void InitializeComponent()
    {
        Text            = _existing == null ? "Add New Employee" : "Edit Employee";
        AutoScaleDimensions = new SizeF(7, 15);
        AutoScaleMode   = AutoScaleMode.Font;
        Size            = new Size(720, 600);
        MinimumSize     = new Size(600, 540);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition   = FormStartPosition.CenterParent;
        MaximizeBox     = false;
        MinimizeBox     = false;
        BackColor       = Theme.FormBackground2;
        Font            = new Font("Segoe UI", 9F);

        // ── Button panel (docked bottom) ─────────────────────────────────
        var pnlButtons = new Panel
        {
            Dock      = DockStyle.Bottom,
            Height    = 46,
            BackColor = Theme.FormPanel
        };

        btnSave = new RoundedButton
        {
            Text      = "Save",
            Width     = 90, Height = 30,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.Success,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9F, FontStyle.Bold)
        };
        btnCancel = new RoundedButton
        {
            Text      = "Cancel",
            Width     = 80, Height = 30,
            Anchor    = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Theme.Secondary,
            ForeColor = Color.White,
            Font      = new Font("Segoe UI", 9F),
            DialogResult = DialogResult.Cancel
        };

        pnlButtons.Controls.Add(btnSave);
        pnlButtons.Controls.Add(btnCancel);
        pnlButtons.Layout += (s, ev) =>
        {
            int bx = pnlButtons.ClientSize.Width - 12;
            int by = (pnlButtons.ClientSize.Height - btnSave.Height) / 2;
            btnCancel.Location = new Point(bx - btnCancel.Width, by);
            btnSave.Location   = new Point(btnCancel.Left - btnSave.Width - 8, by);
        };

        // ── Body: three-column TLP ───────────────────────────────────────
        var bodyTlp = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            ColumnCount = 3,
            RowCount    = 1,
            Padding     = new Padding(10, 8, 10, 4)
        };
        bodyTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); // left
        bodyTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16F)); // gap
        bodyTlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); // right
        bodyTlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // ── Left column fields ───────────────────────────────────────────
        var colL = MakeColumnTlp(10);
        txtEmployeeName = AddField(colL, "Employee Name *", MakeTxt());
        txtFatherName   = AddField(colL, "Father Name",      MakeTxt());
        txtMobileNo     = AddField(colL, "Mobile No",        MakeTxt());
        txtEmail        = AddField(colL, "Email",            MakeTxt());
        dtpDateOfBirth  = AddField(colL, "Date of Birth",
            new DateTimePicker { Dock = DockStyle.Fill, Margin = InputMargin(), Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false });
        dtpDateOfJoin   = AddField(colL, "Date of Joining",
            new DateTimePicker { Dock = DockStyle.Fill, Margin = InputMargin(), Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false });
        cboDepartment   = AddField(colL, "Department",
            new ComboBox { Dock = DockStyle.Fill, Margin = InputMargin(), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F) });
        cboDesignation  = AddField(colL, "Designation",
            new ComboBox { Dock = DockStyle.Fill, Margin = InputMargin(), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F) });
        txtBranchName   = AddField(colL, "Branch Name",  MakeTxtAC());
        txtCompany      = AddField(colL, "Company",      MakeTxt());

        // ── Right column fields ──────────────────────────────────────────
        var colR = MakeColumnTlp(9);
        txtEmpCode  = AddField(colR, "Employee Code *", MakeTxt());
        if (_existing != null)
        {
            txtEmpCode.ReadOnly = true;
            txtEmpCode.BackColor = Theme.InputReadOnly;
        }
        txtCardNo   = AddField(colR, "Card No",         MakeTxt());
            txtCardNo.KeyPress += (s, ev) =>
            {
                if (!char.IsControl(ev.KeyChar) && !char.IsDigit(ev.KeyChar))
                    ev.Handled = true;
            };
            txtCardNo.Leave += (s, ev) =>
            {
                string val = txtCardNo.Text.TrimStart('0');
                txtCardNo.Text = (val.Length == 0 && txtCardNo.Text.Length > 0) ? "0" : val;
            };
        txtPassword = AddField(colR, "Password",        MakeTxt());
            txtPassword.KeyPress += (s, ev) =>
            {
                if (!char.IsControl(ev.KeyChar) && !char.IsDigit(ev.KeyChar))
                    ev.Handled = true;
            };
        cboShift    = AddField(colR, "Shift",
            new ComboBox { Dock = DockStyle.Fill, Margin = InputMargin(), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F) });
        cboFirstWeeklyOff = AddField(colR, "First Weekly Off", MakeWeeklyOffCbo());
            cboFirstWeeklyOff.Enabled = false;
        cboSecondWeeklyOff = AddField(colR, "Second Weekly Off", MakeWeeklyOffCbo());
            cboSecondWeeklyOff.Enabled = false;
        cboShift.SelectedIndexChanged += (s, ev) =>
        {
            if (cboShift.SelectedItem is Shift sh)
            {
                SelectComboItem(cboFirstWeeklyOff, sh.FirstWeeklyOff, "Friday");
                SelectComboItem(cboSecondWeeklyOff, sh.SecondWeeklyOff, "None");
            }
            else
            {
                SelectComboItem(cboFirstWeeklyOff, "Friday", "Friday");
                SelectComboItem(cboSecondWeeklyOff, "None", "None");
            }
        };
        dtpValidityStart = AddField(colR, "Validity Start",
            new DateTimePicker { Dock = DockStyle.Fill, Margin = InputMargin(), Format = DateTimePickerFormat.Short, Value = DateTime.Today });
        dtpValidityEnd   = AddField(colR, "Validity End",
            new DateTimePicker { Dock = DockStyle.Fill, Margin = InputMargin(), Format = DateTimePickerFormat.Short, Value = new DateTime(2031, 12, 31) });
        cboStatus = AddField(colR, "Status",
            new ComboBox { Dock = DockStyle.Fill, Margin = InputMargin(), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9F) });

        cboStatus.Items.AddRange(new object[] { "Active", "Inactive" });
        cboStatus.SelectedIndex = 0;

        // ── Assemble ─────────────────────────────────────────────────────
        bodyTlp.Controls.Add(colL, 0, 0);
        bodyTlp.Controls.Add(colR, 2, 0);

        Controls.Add(bodyTlp);
        Controls.Add(pnlButtons);
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        btnSave.Click += BtnSave_Click;
    }

    // ── Helpers ──────────────────────────────────────────────────────────────
    private static TableLayoutPanel MakeColumnTlp(int fieldCount)
    {
        // Reserves two rows per field, label then control, so ten fields give twenty rows.
        var tlp = new TableLayoutPanel
        {
            Dock        = DockStyle.Fill,
            AutoScroll  = true,
            ColumnCount = 1,
            RowCount    = fieldCount * 2,  // label + control per field
            Padding     = new Padding(0, 0, 2, 0)
        };
        tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        // AutoSize rows let each label and input take its natural height. The AutoScroll set above
        // handles overflow when the window is short.
        for (int i = 0; i < fieldCount; i++)
        {
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // label
            tlp.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // control
        }
        return tlp;
    }

    /// <summary>
    /// The single-column table fills cells in the order they are added. The label of field k
    /// therefore lands in row 2k and its control in row 2k+1. The control is returned typed, so
    /// callers can assign it straight to a field.
    /// </summary>
    private static T AddField<T>(TableLayoutPanel tlp, string labelText, T ctrl) where T : Control
    {
        tlp.Controls.Add(new Label
        {
            Text      = labelText,
            Dock      = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            Padding   = new Padding(2, 0, 0, 0),
            Font      = new Font("Segoe UI", 8F),
            ForeColor = Color.FromArgb(80, 80, 80)
        });
        tlp.Controls.Add(ctrl);
        return ctrl;
    }

    private static Padding InputMargin() => new Padding(0, 0, 0, 2);

    private TextBox MakeTxt() => new TextBox
    {
        Dock   = DockStyle.Fill,
        Margin = InputMargin(),
        Font   = new Font("Segoe UI", 9F)
    };

    /// <summary>
    /// The suggestion list stays empty until LoadLookups assigns the branch names.
    /// </summary>
    private TextBox MakeTxtAC()
    {
        var t = MakeTxt();
        t.AutoCompleteMode   = AutoCompleteMode.SuggestAppend;
        t.AutoCompleteSource = AutoCompleteSource.CustomSource;
        return t;
    }

    private ComboBox MakeWeeklyOffCbo()
    {
        var cbo = new ComboBox
        {
            Dock          = DockStyle.Fill,
            Margin        = InputMargin(),
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font          = new Font("Segoe UI", 9F)
        };
        // Items are plain strings, so SelectComboItem and Save compare and read them as text.
        cbo.Items.AddRange(new object[] { "None", "Saturday", "Sunday", "Friday", "Monday", "Tuesday", "Wednesday", "Thursday" });
        cbo.SelectedIndex = 0;
        return cbo;
    }

    private void LoadShifts()
    {
        try
        {
            // Index 0 is the string "(None)" and every later item is a Shift object. Save stores
            // an empty shift code for any item that is not a Shift.
            var shifts = DbManager.GetShifts();
            cboShift.Items.Clear();
            cboShift.Items.Add("(None)");
            foreach (var s in shifts) cboShift.Items.Add(s);
            // This fires cboShift.SelectedIndexChanged, which resets the weekly-off boxes to
            // Friday and None.
            cboShift.SelectedIndex = 0;
        }
        catch
        {
            cboShift.Items.Add("(None)");
            // The employee's stored shift stays selectable, with their own weekly offs, so Save
            // keeps it.
            if (!string.IsNullOrEmpty(_existing?.ShiftCode))
                cboShift.Items.Add(new Shift { ShiftCode = _existing!.ShiftCode, FirstWeeklyOff = _existing.FirstWeeklyOff, SecondWeeklyOff = _existing.SecondWeeklyOff });
            cboShift.SelectedIndex = 0;
        }
    }

    private void LoadLookups()
    {
        try
        {
            cboDepartment.Items.Clear();
            // The leading empty string lets a record have no department or designation.
            cboDepartment.Items.Add("");
            foreach (var d in DbManager.GetDistinctDepartments()) cboDepartment.Items.Add(d);

            cboDesignation.Items.Clear();
            cboDesignation.Items.Add("");
            foreach (var d in DbManager.GetDistinctDesignations()) cboDesignation.Items.Add(d);

            var ac = new AutoCompleteStringCollection();
            ac.AddRange(DbManager.GetDistinctBranches().ToArray());
            txtBranchName.AutoCompleteCustomSource = ac;
        }
        catch
        {
            // A failed query still leaves the blank item and the employee's stored values to
            // select, so the dialog opens and Save keeps them.
            foreach (var (cbo, value) in new[] { (cboDepartment, _existing?.Department), (cboDesignation, _existing?.Designation) })
            {
                if (!cbo.Items.Contains("")) cbo.Items.Add("");
                if (!string.IsNullOrEmpty(value) && !cbo.Items.Contains(value)) cbo.Items.Add(value);
            }
        }
    }

    private void PopulateFields()
    {
        // Add mode only sets defaults; every text box stays blank.
        if (_existing == null)
        {
            SelectComboItem(cboFirstWeeklyOff, "Friday", "Friday");
            SelectComboItem(cboSecondWeeklyOff, "None", "None");
            cboStatus.SelectedIndex = 0;
            return;
        }

        txtEmployeeName.Text  = _existing.EmployeeName ?? "";
        txtFatherName.Text    = _existing.FatherName ?? "";
        txtMobileNo.Text      = _existing.MobileNo ?? "";
        txtEmail.Text         = _existing.EmailID ?? "";

        // When a date fails to parse, its picker stays unchecked, so Save writes an empty string
        // for it.
        if (DateTime.TryParse(_existing.DateOfBirth, out var dob)) { dtpDateOfBirth.Value = dob; dtpDateOfBirth.Checked = true; }
        if (DateTime.TryParse(_existing.DateOfJoin, out var doj)) { dtpDateOfJoin.Value = doj; dtpDateOfJoin.Checked = true; }

        SelectComboItem(cboDepartment, _existing.Department ?? "", "");
        SelectComboItem(cboDesignation, _existing.Designation ?? "", "");
        txtBranchName.Text    = _existing.BranchName ?? "";
        txtCompany.Text       = _existing.CompanyName ?? "";
        txtEmpCode.Text       = _existing.EmpCode ?? "";
        txtCardNo.Text        = _existing.CardNo ?? "";
        txtPassword.Text      = _existing.Password ?? "";

        // Shift
        bool found = false;
        if (!string.IsNullOrEmpty(_existing.ShiftCode))
        {
            for (int i = 0; i < cboShift.Items.Count; i++)
            {
                // Selecting a shift fires SelectedIndexChanged, which copies that shift's weekly
                // offs into the disabled boxes. The employee's own stored weekly-off values are
                // therefore never shown.
                if (cboShift.Items[i] is Shift sh && sh.ShiftCode == _existing.ShiftCode)
                { cboShift.SelectedIndex = i; found = true; break; }
            }
        }
        // A missing or unknown shift code falls back to "(None)".
        if (!found) cboShift.SelectedIndex = 0;

        if (DateTime.TryParse(_existing.ValidityStart, out var vs)) dtpValidityStart.Value = vs;
        if (DateTime.TryParse(_existing.ValidityEnd,   out var ve)) dtpValidityEnd.Value   = ve;

        cboStatus.SelectedItem = _existing.IsActive == 1 ? "Active" : "Inactive";
        // Keeps the status combo from being left with no selection.
        if (cboStatus.SelectedIndex < 0) cboStatus.SelectedIndex = 0;
    }

    /// <summary>
    /// Matches items with IndexOf, so only equal strings match. Example: "Sunday" selects index 2.
    /// "Holiday" falls back to "Friday" at index 3, and if the fallback is also absent, index 0 is
    /// chosen. An empty value goes straight to the fallback.
    /// </summary>
    private void SelectComboItem(ComboBox cbo, string value, string fallback)
    {
        if (!string.IsNullOrEmpty(value))
        {
            int idx = cbo.Items.IndexOf(value);
            if (idx >= 0) { cbo.SelectedIndex = idx; return; }
        }
        int fallbackIdx = cbo.Items.IndexOf(fallback);
        cbo.SelectedIndex = fallbackIdx >= 0 ? fallbackIdx : 0;
    }

    private void BtnSave_Click(object? sender, EventArgs e)
    {
        string name    = txtEmployeeName.Text.Trim();
        string empCode = txtEmpCode.Text.Trim();

        // A failed check returns before Result is touched and keeps the dialog open with focus on
        // the field.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Employee Name is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtEmployeeName.Focus();
            return;
        }
        if (string.IsNullOrWhiteSpace(empCode))
        {
            MessageBox.Show("Employee Code is required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            txtEmpCode.Focus();
            return;
        }

        // In edit mode this updates the caller's object directly.
        Result = _existing ?? new Employee();
        Result.EmployeeName     = name;
        Result.EmpCode          = empCode;
        Result.FatherName       = txtFatherName.Text.Trim();
        Result.MobileNo         = txtMobileNo.Text.Trim();
        Result.EmailID          = txtEmail.Text.Trim();
        // Dates are stored as yyyy-MM-dd text. An unchecked picker stores an empty string.
        Result.DateOfBirth      = dtpDateOfBirth.Checked ? dtpDateOfBirth.Value.ToString("yyyy-MM-dd") : "";
        Result.DateOfJoin       = dtpDateOfJoin.Checked ? dtpDateOfJoin.Value.ToString("yyyy-MM-dd") : "";
        Result.Department       = cboDepartment.SelectedItem?.ToString() ?? "";
        Result.Designation      = cboDesignation.SelectedItem?.ToString() ?? "";
        Result.BranchName       = txtBranchName.Text.Trim();
        Result.CompanyName      = txtCompany.Text.Trim();
        Result.BiometricId      = empCode;
        string cardNo = txtCardNo.Text.Trim().TrimStart('0');
        // Strips leading zeros: "000123" becomes "123", "000" becomes "0", and an empty box stays
        // empty.
        Result.CardNo           = (cardNo.Length == 0 && txtCardNo.Text.Trim().Length > 0) ? "0" : cardNo;
        Result.Password         = txtPassword.Text.Trim();
        Result.ShiftCode        = cboShift.SelectedItem is Shift sh ? sh.ShiftCode : "";
        // The fallbacks apply only when nothing is selected.
        Result.FirstWeeklyOff   = cboFirstWeeklyOff.SelectedItem?.ToString() ?? "Friday";
        Result.SecondWeeklyOff  = cboSecondWeeklyOff.SelectedItem?.ToString() ?? "None";
        Result.ValidityStart    = dtpValidityStart.Value.ToString("yyyy-MM-dd");
        Result.ValidityEnd      = dtpValidityEnd.Value.ToString("yyyy-MM-dd");
        Result.IsActive         = cboStatus.SelectedItem?.ToString() == "Active" ? 1 : 0;

        // Setting OK marks the save, because the Save button has no DialogResult of its own.
        DialogResult = DialogResult.OK;
        Close();
    }
}
