/*
 * Shows how the local employee list lines up with the stored enrollment snapshot of one connected
 * biometric device, and lets staff act on each difference. LoadDeviceDropdown lists only devices
 * that answer a live status check. Choosing one runs LoadClassification, which fetches the
 * SyncRecords for that serial. RefreshGrid then draws them under the current filter, while the
 * filter buttons and the footer show counts. Grid clicks and footer buttons lead to import
 * (database only), push (writes to the device, which is disabled during the upload) or the
 * conflict dialog. Each of these ends with LoadClassification, so rows and counts are rebuilt from
 * fresh data, and every action depends on the shared _selectedSerial.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Forms;

/// <summary>
/// Holds no data of its own beyond the loaded record list, the active filter and the selected
/// serial; everything else is re-read from DbManager or the device on each reload.
/// </summary>
public class frmDeviceSync : Form
{
    private ComboBox     cmbDevice;
    private RoundedButton
                  btnRefresh, btnFilterAll, btnFilterMismatch,
                  btnFilterDeviceOnly, btnFilterSwOnly, btnFilterSynced;
    private DataGridView grid;
    private Label        lblNoData, lblCounts;
    private RoundedButton btnImportAllDeviceOnly, btnPushAllSwOnly;

    /// <summary>
    /// Full classification for the selected device, never filtered; counts and bulk actions read
    /// from here, while the grid shows a filtered view of it.
    /// </summary>
    private List<SyncRecord> _allRecords = new();
    /// <summary>
    /// Null means the All filter; otherwise only records in this state are drawn.
    /// </summary>
    private SyncState?       _activeFilter;
    /// <summary>
    /// Kept across dropdown reloads so Refresh can reselect the same device, and used by every
    /// action to find the machine number.
    /// </summary>
    private string?          _selectedSerial;

    /// <summary>
    /// Combo box entry: the ComboBox shows ToString, so the label text is what the user sees, while
    /// Serial is what the form reads back on selection.
    /// </summary>
    private sealed class DeviceItem
    {
        public string Serial { get; }
        private readonly string _display;
        public DeviceItem(string serial, string display) { Serial = serial; _display = display; }
        public override string ToString() => _display;
    }

    /// <summary>
    /// BuildUI must run first because LoadDeviceDropdown fills cmbDevice and may hide the grid or
    /// show lblNoData, all of which it creates.
    /// </summary>
    public frmDeviceSync()
    {
        BuildUI();
        LoadDeviceDropdown();
    }

    private void BuildUI()
    {
        Text = "Device Employee Sync";
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        // Scale factor used below to size the grid columns, so fixed pixel widths stay readable on
        // high-DPI screens.
        float dpi = UiKit.DpiScale(this);
        Size = new(980, 640);
        MinimumSize = new(740, 460);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.FormBackground2;
        Font = new("Segoe UI", 9f);

        var hdr = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Theme.SyncHeader };
        hdr.Controls.Add(new Label
        {
            Text = "Device Employee Sync",
            Font = new("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Color.White, Left = 16, Top = 10, AutoSize = true,
        });
        hdr.Controls.Add(new Label
        {
            Text = "Compare the master employee list against each device's enrollment snapshot.",
            Font = new("Segoe UI", 8.5f), ForeColor = Theme.TextSubtle,
            Left = 16, Top = 40, AutoSize = true,
        });

        var devPanel = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
        devPanel.Controls.Add(new Label
        {
            Text = "Select Device:", Font = new("Segoe UI", 9f, FontStyle.Bold),
            Left = 12, Top = 14, AutoSize = true,
        });
        cmbDevice = new ComboBox
        {
            Left = 120, Top = 9, Width = 320, Height = 26,
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new("Segoe UI", 9f),
        };
        btnRefresh = new RoundedButton
        {
            Text = "↻ Refresh", Left = 450, Top = 9, Width = 95, Height = 28,
            BackColor = Theme.ButtonPrimary, ForeColor = Color.White, Font = new("Segoe UI", 9f),
        };
        devPanel.Controls.Add(cmbDevice);
        devPanel.Controls.Add(btnRefresh);

        var filterBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Theme.FilterBackground,
            Padding = new(6, 5, 6, 5), WrapContents = true,
        };
        btnFilterAll        = MakeFilterBtn("All",           Theme.FilterBtnAll);
        btnFilterMismatch   = MakeFilterBtn("Mismatch",      Theme.FilterMismatch);
        btnFilterDeviceOnly = MakeFilterBtn("Device Only",   Theme.FilterDeviceOnly);
        btnFilterSwOnly     = MakeFilterBtn("Software Only", Theme.FilterSwOnly);
        btnFilterSynced     = MakeFilterBtn("Synced",        Theme.FilterSynced);
        filterBar.Controls.Add(btnFilterAll);
        filterBar.Controls.Add(btnFilterMismatch);
        filterBar.Controls.Add(btnFilterDeviceOnly);
        filterBar.Controls.Add(btnFilterSwOnly);
        filterBar.Controls.Add(btnFilterSynced);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 50, BackColor = Theme.FilterBackground,
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
            Padding = new(10, 9, 10, 9),
        };
        btnImportAllDeviceOnly = new RoundedButton
        {
            Text = "Import all from Device",
            AutoSize = true, Height = 32,
            Padding = new(14, 0, 14, 0),
            Margin  = new(0, 0, 8, 0),
            BackColor = Theme.SyncActionSync, ForeColor = Color.White,
            Font = new("Segoe UI", 9f),
            Enabled = false,
        };
        btnPushAllSwOnly = new RoundedButton
        {
            Text = "Push All to Device",
            AutoSize = true, Height = 32,
            Padding = new(14, 0, 14, 0),
            Margin  = new(0, 0, 8, 0),
            BackColor = Theme.ButtonPrimary, ForeColor = Color.White,
            Font = new("Segoe UI", 9f),
            Enabled = false,
        };
        var btnClose = new RoundedButton
        {
            Text = "Close", AutoSize = true, Height = 32,
            Padding = new(14, 0, 14, 0), Margin = new(0, 0, 8, 0),
            BackColor = Theme.Secondary, ForeColor = Color.White,
            Font = new("Segoe UI", 9f),
        };
        lblCounts = new Label
        {
            AutoSize = true, Margin = new(6, 9, 0, 0),
            ForeColor = Theme.TextMuted, Font = new("Segoe UI", 8.5f),
        };
        footer.Controls.Add(btnImportAllDeviceOnly);
        footer.Controls.Add(btnPushAllSwOnly);
        footer.Controls.Add(btnClose);
        footer.Controls.Add(lblCounts);

        // Shares the fill area with the grid; the code keeps only one of the two visible at a
        // time, and its text is replaced depending on why there is nothing to show.
        lblNoData = new Label
        {
            Dock = DockStyle.Fill,
            Text = "No device snapshot found.\n\nConnect a device — employees are pulled automatically on connection.",
            Font = new("Segoe UI", 11f), ForeColor = Theme.TextMuted,
            TextAlign = ContentAlignment.MiddleCenter, Visible = false,
        };

        grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AllowUserToAddRows = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersDefaultCellStyle = new()
            {
                BackColor = Theme.GridHeader, ForeColor = Theme.GridHeaderText,
                Font = new("Segoe UI", 9f, FontStyle.Bold),
                SelectionBackColor = Theme.GridHeader,
            },
            EnableHeadersVisualStyles = false,
            DefaultCellStyle = new()
            {
                // Set here as Mono, unlike .NET, does not fill a replaced style's blanks from the grid.
                Font = new("Segoe UI", 9f), ForeColor = Theme.TextPrimary,
                SelectionForeColor = Theme.TextPrimary,
            },
        };
        UiKit.ScaleGridChrome(grid, dpi, 34, 28);
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "EmpId", HeaderText = "Employee ID",
            Width = (int)(100 * dpi),
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "SwName", HeaderText = "Software Name",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 35, MinimumWidth = (int)(100 * dpi),
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "DevName", HeaderText = "Device Name",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 35, MinimumWidth = (int)(100 * dpi),
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "OnDevices", HeaderText = "Enrolled On",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            FillWeight = 30, MinimumWidth = (int)(100 * dpi),
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "PulledAt", HeaderText = "Last Pulled",
            Width = (int)(128 * dpi),
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "StateCol", HeaderText = "Status",
            Width = (int)(105 * dpi),
        });
        // UseColumnTextForButtonValue is off so each row's button shows its own label ("↓ Import",
        // "⚡ Resolve", "↑ Push", "No Connection" or blank), taken from the value RefreshGrid puts
        // in the cell.
        grid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Action", HeaderText = "Action",
            Width = (int)(90 * dpi), FlatStyle = FlatStyle.Flat, UseColumnTextForButtonValue = false,
        });
        // Sorting is turned off, so rows stay in the order GetSyncClassificationBySerial returns,
        // with each row's Tag matching its drawn tint and button.
        foreach (DataGridViewColumn col in grid.Columns)
            col.SortMode = DataGridViewColumnSortMode.NotSortable;

        // WinForms docks controls in reverse order of adding, so hdr, added last, takes the top
        // edge first, then devPanel, filterBar and the bottom footer, and the Fill grid and label,
        // added first, get whatever space is left.
        Controls.Add(grid);
        Controls.Add(lblNoData);
        Controls.Add(footer);
        Controls.Add(filterBar);
        Controls.Add(devPanel);
        Controls.Add(hdr);

        // Wire events after all controls are created and positioned
        cmbDevice.SelectedIndexChanged += (s, e) =>
        {
            // Clearing the items in LoadDeviceDropdown can raise this event with no selection; the
            // null check stops that from loading an empty device.
            if (cmbDevice.SelectedItem != null)
                LoadClassification();
        };

        // Refresh reloads the device dropdown from DB
        btnRefresh.Click         += (s, e) => LoadDeviceDropdown();

        btnFilterAll.Click        += (s, e) => SetFilter(null,                    btnFilterAll);
        btnFilterMismatch.Click   += (s, e) => SetFilter(SyncState.Mismatch,      btnFilterMismatch);
        btnFilterDeviceOnly.Click += (s, e) => SetFilter(SyncState.DeviceOnly,    btnFilterDeviceOnly);
        btnFilterSwOnly.Click     += (s, e) => SetFilter(SyncState.SoftwareOnly,  btnFilterSwOnly);
        btnFilterSynced.Click     += (s, e) => SetFilter(SyncState.Synced,        btnFilterSynced);
        btnImportAllDeviceOnly.Click += BtnImportAll_Click;
        btnPushAllSwOnly.Click       += BtnPushAll_Click;
        btnClose.Click               += (s, e) => Close();

        grid.CellClick += Grid_CellClick;
    }

    /// <summary>
    /// AutoSize is off and the width fixed at 140, so the buttons keep their size when
    /// UpdateFilterButtonCounts changes their text to include counts.
    /// </summary>
    private static RoundedButton MakeFilterBtn(string text, Color color) =>
        new()
        {
            Text = text, BackColor = color, ForeColor = Color.White,
            Font = new("Segoe UI", 8.5f, FontStyle.Bold),
            AutoSize = false, Width = 140, Height = 30,
            Margin = new(3, 0, 3, 0),
        };

    /// <summary>
    /// Rebuilds the device list from stored snapshots, keeps only devices that are live right now
    /// and tries to reselect the device that was showing before.
    /// </summary>
    private void LoadDeviceDropdown()
    {
        string? previousSerial = _selectedSerial;

        // The named handler is detached while the items change and attached again only once the
        // list is good; since -= always comes before +=, it is never attached twice, even after an
        // early return below.
        cmbDevice.SelectedIndexChanged -= CmbDevice_Changed;
        cmbDevice.Items.Clear();

        var snapshots = DbManager.GetDevicesWithSnapshots();

        // No snapshots at all: clear the records so the filter counts read zero, and set the
        // message text again because the branch below may have changed it.
        if (snapshots.Count == 0)
        {
            _allRecords.Clear();
            lblNoData.Text    = "No device snapshot found.\n\nConnect a device — employees are pulled automatically on connection.";
            lblNoData.Visible = true;
            grid.Visible      = false;
            UpdateFilterButtonCounts();
            return;
        }

        // reselect counts only devices that were added, not snapshot positions. Example: snapshots
        // A (offline), B, C (the previous serial) give items B and C, so reselect becomes 1. If
        // the previous serial is gone, it stays 0 and the first live device is chosen.
        int reselect      = 0;
        int displayIndex  = 0;

        foreach (var (serial, deviceName, enrolled, machNo) in snapshots)
        {
            bool live = false;
            try
            {
                // Any exception from the status call leaves live false, so a device that cannot be
                // reached is simply left out of the list.
                live = SBXPCDLL.GetDeviceStatus(machNo, 1, out _);
            }
            catch { }

            if (!live) continue;

            cmbDevice.Items.Add(new DeviceItem(serial, $"{deviceName}  ({enrolled} enrolled)"));

            if (serial == previousSerial)
                reselect = displayIndex;

            displayIndex++;
        }

        // Snapshots exist but none of their devices answered, so there is nothing to compare
        // against.
        if (cmbDevice.Items.Count == 0)
        {
            _allRecords.Clear();
            lblNoData.Text    = "No connected devices found.\n\nConnect a device in the Devices tab, then click Refresh.";
            lblNoData.Visible = true;
            grid.Visible      = false;
            UpdateFilterButtonCounts();
            return;
        }

        cmbDevice.SelectedIndexChanged += CmbDevice_Changed;
        // Clear left the selection at -1, so this assignment always changes the index, fires the
        // handler and loads the classification.
        cmbDevice.SelectedIndex = reselect;
    }

    private void CmbDevice_Changed(object? sender, EventArgs e) => LoadClassification();

    /// <summary>
    /// Central reload used after every action: fetches the records for the selected serial, resets
    /// the view to All and redraws the counts, the grid and the footer. Resetting the filter means
    /// a user on, say, Mismatch is put back on All after an import or resolve.
    /// </summary>
    private void LoadClassification()
    {
        if (cmbDevice.SelectedItem is not DeviceItem item) return;
        _selectedSerial = item.Serial;
        _allRecords     = DbManager.GetSyncClassificationBySerial(_selectedSerial);
        _activeFilter   = null;
        HighlightActiveFilter(btnFilterAll);
        UpdateFilterButtonCounts();
        RefreshGrid();
    }

    /// <summary>
    /// Live check for the selected device: maps its serial to a machine number through the
    /// database, then asks the device. A missing serial, an unknown device or any exception all
    /// count as not connected.
    /// </summary>
    private bool IsSelectedDeviceConnected()
    {
        if (string.IsNullOrEmpty(_selectedSerial)) return false;
        try
        {
            var info = DbManager.GetDeviceSerialInfo(_selectedSerial);
            if (info == null) return false;
            return SBXPCDLL.GetDeviceStatus(info.Value.MachineNumber, 1, out _);
        }
        catch { return false; }
    }

    /// <summary>
    /// Finds the full Device row by matching the machine number stored for the serial; returns null
    /// when the serial, its info or a matching device is missing, and the push paths then stop
    /// without a message.
    /// </summary>
    private Device? GetSelectedDevice()
    {
        if (string.IsNullOrEmpty(_selectedSerial)) return null;
        var info = DbManager.GetDeviceSerialInfo(_selectedSerial);
        if (info == null) return null;
        return DbManager.GetDevices().Find(d => d.MachineNumber == info.Value.MachineNumber);
    }

    /// <summary>
    /// Redraws the rows for the current filter only; the footer and button counts always come from
    /// the whole list, so hidden rows are still counted.
    /// </summary>
    private void RefreshGrid()
    {
        grid.Rows.Clear();
        grid.Visible      = true;
        lblNoData.Visible = false;
        // Asked once per redraw so every software-only row in this pass shows the same push label
        // and colour.
        bool connected = IsSelectedDeviceConnected();

        var visible = _activeFilter.HasValue
            ? _allRecords.FindAll(r => r.State == _activeFilter.Value)
            : _allRecords;

        foreach (var rec in visible)
        {
            string bio = !string.IsNullOrEmpty(rec.BiometricId) ? rec.BiometricId : "—";
            // Only three states get an action; synced and any other state get an empty label. A
            // software-only row on an offline device still routes to PushSingle, which checks the
            // connection again.
            string actionLabel =
                rec.State == SyncState.DeviceOnly ? "↓ Import"  :
                rec.State == SyncState.Mismatch    ? "⚡ Resolve" :
                rec.State == SyncState.SoftwareOnly ? (connected ? "↑ Push" : "No Connection") : "";

            int rowIdx = grid.Rows.Add(
                bio,
                rec.SoftwareName, rec.DeviceName, rec.EnrolledOnDevices,
                rec.DevicePulledAt, rec.StateLabel, actionLabel);

            var row = grid.Rows[rowIdx];
            // The record kept on the row is what Grid_CellClick reads, so clicks act on the object
            // drawn and not on a grid position.
            row.Tag = rec;

            // Tinted row bg
            Color tint = rec.State switch
            {
                SyncState.Mismatch      => Theme.TintMismatch,
                SyncState.DeviceOnly    => Theme.TintDeviceOnly,
                SyncState.SoftwareOnly  => Theme.TintSwOnly,
                _                      => Theme.TintSynced,
            };
            row.DefaultCellStyle.BackColor          = tint;
            // The selected row is shown as a darker version of its own tint, so the status colour
            // stays recognisable while it is selected.
            row.DefaultCellStyle.SelectionBackColor = DarkenColor(tint);

            // Status column: always bold
            row.Cells["StateCol"].Style.Font = new("Segoe UI", 8.5f, FontStyle.Bold);

            // Action button cell
            var actionCell = row.Cells["Action"];
            switch (rec.State)
            {
                case SyncState.DeviceOnly:
                    actionCell.Style.BackColor = Theme.SyncActionSync;
                    actionCell.Style.ForeColor = Color.White;
                    actionCell.Style.Font      = new("Segoe UI", 8.5f, FontStyle.Bold);
                    break;
                case SyncState.Mismatch:
                    actionCell.Style.BackColor = Theme.SyncActionRevert;
                    actionCell.Style.ForeColor = Color.White;
                    actionCell.Style.Font      = new("Segoe UI", 8.5f, FontStyle.Bold);
                    break;
                case SyncState.SoftwareOnly:
                    if (connected)
                    {
                        actionCell.Style.BackColor = Theme.ButtonPrimary;
                        actionCell.Style.ForeColor = Color.White;
                        actionCell.Style.Font      = new("Segoe UI", 8.5f, FontStyle.Bold);
                    }
                    else
                    {
                        actionCell.Style.BackColor = Color.FromArgb(180, 180, 180);
                        actionCell.Style.ForeColor = Color.White;
                        actionCell.Style.Font      = new("Segoe UI", 8f);
                    }
                    break;
                // Synced rows get text and background both set to the row tint, so their button
                // cell looks empty; a click on it matches no branch in Grid_CellClick.
                default:
                    actionCell.Style.BackColor = tint;
                    actionCell.Style.ForeColor = tint;
                    break;
            }
        }

        UpdateFooter();
    }

    /// <summary>
    /// Counts cover all loaded records whatever the filter. Example: 10 records, 3 of them
    /// mismatched, give "All (10)" and "Mismatch (3)".
    /// </summary>
    private void UpdateFilterButtonCounts()
    {
        int total    = _allRecords.Count;
        int mismatch = CountState(SyncState.Mismatch);
        int devOnly  = CountState(SyncState.DeviceOnly);
        int swOnly   = CountState(SyncState.SoftwareOnly);
        int synced   = CountState(SyncState.Synced);

        btnFilterAll.Text        = $"All ({total})";
        btnFilterMismatch.Text   = $"Mismatch ({mismatch})";
        btnFilterDeviceOnly.Text = $"Device Only ({devOnly})";
        btnFilterSwOnly.Text     = $"Software Only ({swOnly})";
        btnFilterSynced.Text     = $"Synced ({synced})";
    }

    /// <summary>
    /// Import All needs only device-only records because it writes to the database alone; Push All
    /// also needs a live device because it uploads.
    /// </summary>
    private void UpdateFooter()
    {
        int  devOnly   = CountState(SyncState.DeviceOnly);
        int  swOnly    = CountState(SyncState.SoftwareOnly);
        bool connected = IsSelectedDeviceConnected();

        btnImportAllDeviceOnly.Enabled = devOnly > 0;
        btnImportAllDeviceOnly.Text    = $"Import all from Device ({devOnly})";

        btnPushAllSwOnly.Enabled       = swOnly > 0 && connected;
        btnPushAllSwOnly.Text          = $"Push All to Device ({swOnly})";

        lblCounts.Text =
            $"Mismatch: {CountState(SyncState.Mismatch)}   " +
            $"Device Only: {CountState(SyncState.DeviceOnly)}   " +
            $"Software Only: {swOnly}   " +
            $"Synced: {CountState(SyncState.Synced)}";
    }

    /// <summary>
    /// Scans the whole list on every call; the lists are rebuilt on each reload, so the counts
    /// never go stale.
    /// </summary>
    private int CountState(SyncState s) => _allRecords.FindAll(r => r.State == s).Count;

    /// <summary>
    /// Changing the filter only redraws from _allRecords; nothing is re-read from the database.
    /// </summary>
    private void SetFilter(SyncState? state, RoundedButton btn)
    {
        _activeFilter = state;
        HighlightActiveFilter(btn);
        RefreshGrid();
    }

    // Marks the active filter with a border and a bold font
    private void HighlightActiveFilter(RoundedButton active)
    {
        foreach (var btn in new[]
            { btnFilterAll, btnFilterMismatch, btnFilterDeviceOnly,
              btnFilterSwOnly, btnFilterSynced })
        {
            btn.BorderSize  = ReferenceEquals(btn, active) ? 2 : 0;
            btn.BorderColor = Color.White;
            btn.Font        = new("Segoe UI", 8.5f,
                ReferenceEquals(btn, active) ? FontStyle.Bold : FontStyle.Regular);
        }
    }

    /// <summary>
    /// Ignores header clicks (row index below zero) and clicks outside the Action column, then
    /// dispatches on the state of the record stored in the row's Tag.
    /// </summary>
    private void Grid_CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Action"].Index) return;
        var rec = (SyncRecord)grid.Rows[e.RowIndex].Tag!;

        if (rec.State == SyncState.DeviceOnly) ImportSingle(rec);
        else if (rec.State == SyncState.Mismatch) ResolveConflict(rec);
        else if (rec.State == SyncState.SoftwareOnly) PushSingle(rec);
    }

    /// <summary>
    /// Adds one device-only user to the local employee list, using the device's ID as both employee
    /// code and biometric ID, and the device's name and active flag.
    /// </summary>
    private void ImportSingle(SyncRecord rec)
    {
        // Reads the classification again instead of trusting the grid: if any record with the same
        // biometric ID is now in a state other than device-only, the row is stale, so the list is
        // reloaded and nothing is written.
        var check = DbManager.GetSyncClassificationBySerial(_selectedSerial!);
        int existing = check.FindAll(r =>
            r.BiometricId == rec.BiometricId && r.State != SyncState.DeviceOnly).Count;

        if (existing > 0)
        {
            MessageBox.Show("This record already has a matching employee. Click Refresh.",
                "Already Matched", MessageBoxButtons.OK, MessageBoxIcon.Information);
            LoadClassification();
            return;
        }

        // DeviceEmployee is taken to be present for device-only records; the card and password
        // below are written only when the device holds a non-blank value.
        DbManager.UpsertEmployee(new Employee
        {
            EmpCode     = rec.BiometricId,
            BiometricId = rec.BiometricId,
            EmployeeName = rec.DeviceName,
            IsActive    = rec.DeviceEmployee!.IsActive,
        });

        // Write card number and password from the device enrollment into the software record
        int cardsRead = 0, pwdsRead = 0;
        if (!string.IsNullOrWhiteSpace(rec.DeviceEmployee.CardNo))
        {
            DbManager.UpdateEmployeeCardNo(rec.BiometricId, rec.DeviceEmployee.CardNo);
            cardsRead++;
        }
        if (!string.IsNullOrWhiteSpace(rec.DeviceEmployee.Password))
        {
            DbManager.UpdateEmployeePassword(rec.BiometricId, rec.DeviceEmployee.Password);
            pwdsRead++;
        }

        // Reloading lets this record match its new employee and leave the device-only list before
        // the message is shown.
        LoadClassification();

        string msg = $"'{rec.DeviceName}' imported to the master employee list.\n\nEmployee ID: {rec.BiometricId}";
        if (cardsRead > 0)  msg += $"\nCard number read from device and saved.";
        if (pwdsRead  > 0)  msg += $"\nPassword read from device and saved.";
        msg += "\n\nGo to the Employees tab to fill in additional details.";

        MessageBox.Show(msg, "Imported", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Works from the records loaded at the last LoadClassification and imports each one the same
    /// way as ImportSingle. The message counts how many of them brought a card number or password.
    /// </summary>
    private void BtnImportAll_Click(object? sender, EventArgs e)
    {
        var devOnly = _allRecords.FindAll(r => r.State == SyncState.DeviceOnly);
        if (devOnly.Count == 0) return;

        if (MessageBox.Show(
                $"Import all {devOnly.Count} device-only employee(s) to the master list?",
                "Confirm Import All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        int cardsRead = 0, pwdsRead = 0;
        // Each record goes to the database on its own; one failing call is not caught here, so
        // records handled before it stay imported.
        foreach (var rec in devOnly)
        {
            DbManager.UpsertEmployee(new Employee
            {
                EmpCode = rec.BiometricId, BiometricId = rec.BiometricId,
                EmployeeName = rec.DeviceName, IsActive = rec.DeviceEmployee!.IsActive,
            });
            if (!string.IsNullOrWhiteSpace(rec.DeviceEmployee.CardNo))
            {
                DbManager.UpdateEmployeeCardNo(rec.BiometricId, rec.DeviceEmployee.CardNo);
                cardsRead++;
            }
            if (!string.IsNullOrWhiteSpace(rec.DeviceEmployee.Password))
            {
                DbManager.UpdateEmployeePassword(rec.BiometricId, rec.DeviceEmployee.Password);
                pwdsRead++;
            }
        }

        // Reloaded once after the whole batch instead of once per employee.
        LoadClassification();

        var sb = new StringBuilder();
        sb.AppendLine($"{devOnly.Count} employee(s) imported.");
        if (cardsRead > 0) sb.AppendLine($"{cardsRead} card number(s) read from device and saved.");
        if (pwdsRead  > 0) sb.AppendLine($"{pwdsRead} password(s) read from device and saved.");
        sb.Append("Edit details from the Employees tab.");

        MessageBox.Show(sb.ToString(), "Import Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Uploads one software-only employee to the selected device: it checks the connection, a
    /// usable enroll number and the device row, then finds the fingerprint folder and the
    /// credential code, disables the device, pushes, and on success records the new enrollment
    /// locally.
    /// </summary>
    private void PushSingle(SyncRecord rec)
    {
        if (!IsSelectedDeviceConnected())
        {
            MessageBox.Show(
                "The selected device is not connected.\n\nGo to the Devices tab, connect the device, then try again.",
                "Device Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Redrawing after a failed check turns the push buttons into "No Connection" for every
            // row.
            RefreshGrid();
            return;
        }

        var emp = rec.SoftwareEmployee;
        // An enroll number of 0 is treated as having no numeric employee ID, so nothing is sent to
        // the device.
        if (emp == null || emp.EnrollNumber == 0)
        {
            MessageBox.Show(
                "This employee does not have a valid numeric Employee ID.\n\nSet a numeric Employee ID in the Employees tab first.",
                "Invalid Employee ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var dev = GetSelectedDevice();
        if (dev == null) return;

        int  machNo  = dev.MachineNumber;
        int  enrno   = emp.EnrollNumber;

        // Pick the fingerprint template folder matching the device model
        string fpStore = Path.Combine(DbManager.AppDataDir, "fp_store");
        // The product code read from the device decides which fingerprint template folder is used.
        // A null code is treated as empty, so the P40 check is false.
        SBXPCDLL.GetProductCode(machNo, out string productCode);
        bool isP40 = (productCode ?? "").Contains("P40", StringComparison.OrdinalIgnoreCase);
        string? fpDir = frmEmployees.SelectFpSourceDir(fpStore, productCode ?? "", isP40, out _, out _);

        var credInfo  = DbManager.GetEmployeeCredentialInfo();
        // Credential info is looked up by biometric ID, or by employee code when that is empty.
        // Example: a key with Item2 equal to 3 gives credCode 3, and a missing key gives 0.
        string credKey = !string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
        int credCode  = credInfo.TryGetValue(credKey, out var cred) ? cred.Privilege : 0;

        // Disable device for exclusive access during the upload
        SBXPCDLL.EnableDevice(machNo, 0);
        try
        {
            if (frmEmployees.PushOneEmployee(machNo, enrno, emp, fpDir, out string err, credCode))
            {
                // Record that this software employee is now on the device so the
                // snapshot reflects the new state immediately, without waiting for
                // the next connection refresh.
                DbManager.GrantDeviceAccess(emp.EmpCode, machNo);

                var pushed = new List<string>();
                if (!string.IsNullOrWhiteSpace(emp.CardNo))   pushed.Add("Card");
                if (!string.IsNullOrWhiteSpace(emp.Password)) pushed.Add("PW");
                // Only the existence of the template files is checked, named
                // {enroll}_fp{0..9}.dat. For enroll 42, finding 42_fp0.dat through 42_fp9.dat adds
                // "FP" once and stops, so the snapshot might read "Card,PW,FP".
                if (fpDir != null)
                {
                    for (int finger = 0; finger <= 9; finger++)
                    {
                        if (File.Exists(Path.Combine(fpDir, $"{emp.EnrollNumber}_fp{finger}.dat")))
                        {
                            pushed.Add("FP");
                            break;
                        }
                    }
                }

                // The snapshot row is keyed by biometric ID, or by employee code when that is
                // empty (credKey), so that the next classification matches it to this employee.
                DbManager.UpsertDeviceSnapshot(
                    _selectedSerial!,
                    machNo,
                    dev.DeviceName,
                    credKey,
                    emp.EmployeeName,
                    emp.IsActive,
                    string.Join(",", pushed),
                    credCode,
                    emp.CardNo ?? "",
                    emp.Password ?? "");

                LoadClassification();
                MessageBox.Show(
                    $"'{emp.EmployeeName}' (ID: {enrno}) pushed to '{dev.DeviceName}' successfully.",
                    "Push Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(
                    $"Push failed for '{emp.EmployeeName}'.\n\nDetails: {err}",
                    "Push Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Runs even when PushOneEmployee or the snapshot write throws, so the device is never
            // left disabled after this method.
            SBXPCDLL.EnableDevice(machNo, 1);
        }
    }

    /// <summary>
    /// Batch version of PushSingle: only software-only employees with an enroll number above 0 are
    /// sent, the device is disabled once for the whole batch, and one failed employee does not stop
    /// the rest.
    /// </summary>
    private void BtnPushAll_Click(object? sender, EventArgs e)
    {
        var swOnly = _allRecords.FindAll(r => r.State == SyncState.SoftwareOnly);
        if (swOnly.Count == 0) return;

        if (!IsSelectedDeviceConnected())
        {
            MessageBox.Show(
                "The selected device is not connected.\n\nGo to the Devices tab, connect the device, then try again.",
                "Device Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            RefreshGrid();
            return;
        }

        var dev = GetSelectedDevice();
        if (dev == null) return;

        // Skip employees with no valid enroll number
        var eligible = swOnly.FindAll(r => r.SoftwareEmployee != null && r.SoftwareEmployee.EnrollNumber > 0);
        // Example: with 6 software-only records of which 2 have enroll number 0, the confirmation
        // offers 4, and the 2 are skipped without being listed.
        if (eligible.Count == 0)
        {
            MessageBox.Show(
                "None of the software-only employees have a valid numeric Employee ID.\n\nSet numeric Employee IDs in the Employees tab first.",
                "Nothing to Push", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (MessageBox.Show(
                $"Push {eligible.Count} software-only employee(s) to '{dev.DeviceName}'?\n\nNo existing device users will be removed.",
                "Confirm Push All",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        int machNo = dev.MachineNumber;

        string fpStore = Path.Combine(DbManager.AppDataDir, "fp_store");
        SBXPCDLL.GetProductCode(machNo, out string productCode);
        bool isP40 = (productCode ?? "").Contains("P40", StringComparison.OrdinalIgnoreCase);
        string? fpDir = frmEmployees.SelectFpSourceDir(fpStore, productCode ?? "", isP40, out _, out _);

        int ok = 0, fail = 0;
        var sb = new StringBuilder();
        // Credential info is loaded once and used for every employee in the loop, with the same
        // key choice and 0 fallback as PushSingle.
        var credInfo = DbManager.GetEmployeeCredentialInfo();

        SBXPCDLL.EnableDevice(machNo, 0);
        try
        {
            foreach (var rec in eligible)
            {
                var emp = rec.SoftwareEmployee!;
                string credKey = !string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
                int credCode  = credInfo.TryGetValue(credKey, out var cred) ? cred.Privilege : 0;
                if (frmEmployees.PushOneEmployee(machNo, emp.EnrollNumber, emp, fpDir, out string err, credCode))
                {
                    ok++;
                    DbManager.GrantDeviceAccess(emp.EmpCode, machNo);
                    var pushed = new List<string>();
                    if (!string.IsNullOrWhiteSpace(emp.CardNo))   pushed.Add("Card");
                    if (!string.IsNullOrWhiteSpace(emp.Password)) pushed.Add("PW");
                    if (fpDir != null)
                    {
                        for (int finger = 0; finger <= 9; finger++)
                        {
                            if (File.Exists(Path.Combine(fpDir, $"{emp.EnrollNumber}_fp{finger}.dat")))
                            {
                                pushed.Add("FP");
                                break;
                            }
                        }
                    }
                    DbManager.UpsertDeviceSnapshot(
                        _selectedSerial!, machNo, dev.DeviceName,
                        credKey, emp.EmployeeName,
                        emp.IsActive, string.Join(",", pushed), credCode, emp.CardNo ?? "", emp.Password ?? "");
                }
                else
                {
                    // Failures are collected as "code (name): error" lines and shown only when at
                    // least one push failed.
                    fail++;
                    sb.AppendLine($"{emp.EmpCode} ({emp.EmployeeName}): {err}");
                }
            }
        }
        finally
        {
            SBXPCDLL.EnableDevice(machNo, 1);
        }

        // Reloaded once after the device is enabled again, so the rows that succeeded leave the
        // software-only list together.
        LoadClassification();

        // Example: 5 eligible, 4 accepted and 1 rejected gives "Uploaded: 4 success, 1 failed (out
        // of 5)" with the warning icon and one detail line.
        string summary = $"Push Complete!\n\nUploaded: {ok} success, {fail} failed (out of {eligible.Count})";
        if (fail > 0)
        {
            summary += $"\n\nDetails:\n{sb}";
            MessageBox.Show(summary, "Push Completed with Warnings",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            MessageBox.Show(summary, "Push Completed Successfully",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// The dialog gets the connection check as a delegate, so it can ask about the device itself
    /// rather than rely on a value taken when it opened. The list is reloaded whatever the dialog's
    /// result.
    /// </summary>
    private void ResolveConflict(SyncRecord rec)
    {
        using (var dlg = new ConflictResolutionDialog(rec, _selectedSerial!, IsSelectedDeviceConnected))
        {
            dlg.ShowDialog(this);
        }
        LoadClassification();
    }

    /// <summary>
    /// Subtracts the amount from each channel and stops at zero. Example: (200, 230, 20) becomes
    /// (170, 200, 0). This overload of FromArgb always returns an opaque colour.
    /// </summary>
    private static Color DarkenColor(Color c, int amount = 30) =>
        Color.FromArgb(
            Math.Max(0, c.R - amount),
            Math.Max(0, c.G - amount),
            Math.Max(0, c.B - amount));
}
