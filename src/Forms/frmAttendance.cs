/*
 * Builds an attendance screen hosted by a main form: BuildUI creates the filter bar, action bar,
 * grid and count label and wires the buttons. Search and Clear run LoadRecords, which replaces
 * _records with a store query and refills the grid from it. Download clears the stored logs, reads
 * every connected device in turn, saves what each returns, then reloads the grid with the current
 * filters. Export writes whatever _records last held, so the grid and the exported file always
 * match. Grid cells in the verify column are painted as coloured badges through a CellPainting
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Forms
{
    /// <summary>
    /// User control that is placed inside frmMain and reports progress back to it through SetStatus
    /// and RefreshCounts.
    /// </summary>
    public class frmAttendance : UserControl
    {
        private readonly frmMain _main;
        /// <summary>
        /// Fields marked null! are assigned in BuildUI, which the constructor calls before anything
        /// else can reach them.
        /// </summary>
        private DataGridView grid = null!;
        private DateTimePicker dtFrom = null!, dtTo = null!;
        private TextBox txtEmpFilter = null!;
        private RoundedButton btnDownload = null!, btnSearch = null!, btnExportCsv = null!, btnClearFilter = null!;
        private Label lblCount = null!;
        /// <summary>
        /// Holds the rows last loaded into the grid; it starts empty so an export before any search
        /// or download is refused.
        /// </summary>
        private List<AttendanceRecord> _records = new();

        public frmAttendance(frmMain main)
        {
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            _main = main;
            // BuildUI must run before the label text is set, because lblCount is created there and
            // is null until then.
            BuildUI();
            // The grid is not filled at construction; it stays empty until Search, Clear or a
            // download calls LoadRecords.
            lblCount.Text = "  No records loaded — click 'Download from Device' to fetch logs.";
        }

        private void BuildUI()
        {
            // Scale factor used below to widen fixed column widths; if it returns 1.5, the
            // Employee ID column becomes 135 pixels instead of 90.
            float dpi = UiKit.DpiScale(this);
            BackColor = Theme.FormBackground;

            // ── Header strip ───────────────────────────────────────────
            Panel header = UiKit.MakePageHeader("TRACKING", "Attendance Logs");

            // ── Filter card ────────────────────────────────────────────
            FlowLayoutPanel pnlTop = new()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(16, 6, 8, 4),
                BackColor = Color.Transparent
            };

            pnlTop.Controls.Add(MakeLabel("From:"));
            // Default range starts a week before today and ends today; the Clear button restores
            // exactly these values.
            dtFrom = new DateTimePicker
            {
                Width = 115,
                Value = DateTime.Today.AddDays(-7),
                Format = DateTimePickerFormat.Short,
                Margin = new Padding(0, 4, 8, 4)
            };
            pnlTop.Controls.Add(dtFrom);

            pnlTop.Controls.Add(MakeLabel("To:"));
            dtTo = new DateTimePicker
            {
                Width = 115,
                Value = DateTime.Today,
                Format = DateTimePickerFormat.Short,
                Margin = new Padding(0, 4, 8, 4)
            };
            pnlTop.Controls.Add(dtTo);

            pnlTop.Controls.Add(MakeLabel("Employee:"));
            txtEmpFilter = new TextBox
            {
                Width = 150,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 4, 8, 4)
            };
            pnlTop.Controls.Add(txtEmpFilter);

            btnSearch = MakeButton("⌕  Search",       Theme.ButtonPrimary);
            btnClearFilter = MakeGhostButton("✕  Clear", Color.FromArgb(100, 116, 139));
            pnlTop.Controls.Add(btnSearch);
            pnlTop.Controls.Add(btnClearFilter);

            // ── Action card ────────────────────────────────────────────
            FlowLayoutPanel pnlActions = new()
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(16, 4, 8, 4),
                BackColor = Color.Transparent
            };
            btnDownload  = MakeButton("⬇  Download from Device", Theme.ButtonPrimary);
            btnExportCsv = MakeButton("↓  Export CSV",           Theme.SuccessDark);
            pnlActions.Controls.Add(btnDownload);
            pnlActions.Controls.Add(btnExportCsv);

            // ── Count label ────────────────────────────────────────────
            lblCount = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 25,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.TextMuted,
                Font = new Font("Segoe UI", 8F),
                Padding = new Padding(5, 0, 0, 0)
            };

            // ── Grid ───────────────────────────────────────────────────
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Theme.GridHeader,
                    ForeColor = Theme.GridHeaderText,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    SelectionBackColor = Theme.GridHeader,
                    Padding = new Padding(8, 0, 0, 0)
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Padding = new Padding(8, 0, 0, 0),
                    Font = new Font("Segoe UI", 9F),
                    ForeColor = Color.Black,
                    SelectionBackColor = Theme.RowSelection,
                    SelectionForeColor = Theme.RowSelectionFore
                },
                GridColor = Color.FromArgb(240, 237, 248),
                EnableHeadersVisualStyles = false
            };
            // Row and header heights are handed to UiKit with the same scale factor so they stay
            // in proportion to the scaled column widths.
            UiKit.ScaleGridChrome(grid, dpi, 32, 40);

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "EmpCode",
                HeaderText = "Employee ID",
                MinimumWidth = 80
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "EmployeeName",
                HeaderText = "Name",
                MinimumWidth = 120
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PunchDate",
                HeaderText = "Date",
                MinimumWidth = 90
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PunchTime",
                HeaderText = "Time",
                MinimumWidth = 80
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "VerifyMode",
                HeaderText = "Verify Method",
                MinimumWidth = 110
            });
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Device",
                HeaderText = "Device #",
                MinimumWidth = 70
            });

            // Automatic sizing is turned off per column so the explicit widths below stick; only
            // the name column is then switched to Fill to absorb leftover width.
            foreach (DataGridViewColumn col in grid.Columns)
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns["EmpCode"].Width    = (int)(90 * dpi);
            grid.Columns["PunchDate"].Width  = (int)(105 * dpi);
            grid.Columns["PunchTime"].Width  = (int)(80 * dpi);
            grid.Columns["VerifyMode"].Width = (int)(120 * dpi);
            grid.Columns["Device"].Width     = (int)(80 * dpi);
            grid.Columns["EmployeeName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["EmployeeName"].MinimumWidth = (int)(120 * dpi);
            // Sorting is disabled so rows keep the order returned by the store, which is also the
            // order written by the export.
            foreach (DataGridViewColumn col in grid.Columns)
                col.SortMode = DataGridViewColumnSortMode.NotSortable;

            // The Fill card is added first on purpose: docked controls are laid out from the last
            // added to the first, so the label, header and both bars claim their edges before the
            // card takes the remaining space.
            Controls.Add(UiKit.WrapInCard(grid, DockStyle.Fill, 0, 16, 6));

            Controls.Add(pnlActions);
            Controls.Add(pnlTop);
            Controls.Add(header);
            Controls.Add(lblCount);

            UiKit.ApplyHeaderPainting(grid);
            // Custom painting is attached after the grid is fully built so the handler can look up
            // columns by name.
            grid.CellPainting += Grid_VerifyModePainting;

            btnSearch.Click      += (s, e) => LoadRecords();
            // Clear resets the filters to the same defaults used at start-up and then reloads, so
            // the grid never shows rows that disagree with the visible filters.
            btnClearFilter.Click += (s, e) =>
            {
                txtEmpFilter.Text = "";
                dtFrom.Value = DateTime.Today.AddDays(-7);
                dtTo.Value   = DateTime.Today;
                LoadRecords();
            };
            btnDownload.Click  += BtnDownload_Click;
            btnExportCsv.Click += BtnExportCsv_Click;
        }

        private Label MakeLabel(string text) =>
            new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(4, 9, 3, 0),
                Font = new Font("Segoe UI", 9F),
                ForeColor = Theme.TextMuted
            };

        private RoundedButton MakeButton(string text, Color color) =>
            new RoundedButton
            {
                Text = text,
                BackColor = color,
                ForeColor = Color.White,
                Height = 30,
                AutoSize = true,
                Padding = new Padding(10, 0, 10, 0),
                Margin = new Padding(0, 4, 6, 4),
                Font = new Font("Segoe UI", 9F)
            };

        // Outlined / ghost button — white fill, accent-colored border + text
        private RoundedButton MakeGhostButton(string text, Color accentColor) =>
            new RoundedButton
            {
                Text = text,
                BackColor = Color.White,
                ForeColor = accentColor,
                BorderSize = 1,
                BorderColor = accentColor,
                Height = 30,
                AutoSize = true,
                Padding = new Padding(10, 0, 10, 0),
                Margin = new Padding(0, 4, 6, 4),
                Font = new Font("Segoe UI", 9F)
            };

        /// <summary>
        /// Queries the store with the current date pickers and employee text, then rebuilds the
        /// grid from scratch, so repeated searches never append to old rows.
        /// </summary>
        private void LoadRecords()
        {
            _records = DbManager.GetAttendanceLogs(dtFrom.Value, dtTo.Value, txtEmpFilter.Text);
            grid.Rows.Clear();
            // Date and time go into separate text columns; a punch at 08:05:09 shows as HH:mm:ss
            // in the Time column and yyyy-MM-dd in the Date column.
            foreach (var r in _records)
                grid.Rows.Add(r.EmpCode, r.EmployeeName,
                              r.PunchDateTime.ToString("yyyy-MM-dd"),
                              r.PunchDateTime.ToString("HH:mm:ss"),
                              r.VerifyModeText,
                              r.DeviceMachineNumber);
            // The count label reflects the range that was queried, using the picker values at the
            // moment of the load.
            lblCount.Text = $"  Showing {_records.Count} record(s) from {dtFrom.Value:dd MMM yyyy} to {dtTo.Value:dd MMM yyyy}";
        }

        /// <summary>
        /// Replaces the normal drawing of verify-method cells with a coloured badge whose colours
        /// depend on the cell text.
        /// </summary>
        private void Grid_VerifyModePainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            // Negative indexes belong to header cells, which are painted elsewhere and must be
            // left alone here.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "VerifyMode") return;

            string? text = e.Value?.ToString();
            // Empty cells fall through to the grid's normal painting, so no empty badge is drawn.
            if (string.IsNullOrWhiteSpace(text)) return;

            Color bg, fg;
            // Matching is exact and case-sensitive on the displayed text; any other value, such as
            // a new method name, gets the neutral grey badge from the default branch.
            switch (text)
            {
                case "Fingerprint":
                    bg = Color.FromArgb(220, 252, 231);
                    fg = Color.FromArgb(22, 163, 74);
                    break;
                case "Card":
                    bg = Color.FromArgb(232, 222, 255);
                    fg = Color.FromArgb(107, 33, 168);
                    break;
                case "Password":
                    bg = Color.FromArgb(254, 249, 195);
                    fg = Color.FromArgb(161, 98, 7);
                    break;
                default:
                    bg = Color.FromArgb(241, 245, 249);
                    fg = Color.FromArgb(100, 116, 139);
                    break;
            }
            UiKit.DrawCellBadge(e, text, bg, fg);
        }

        /// <summary>
        /// Finds the connected devices, asks for confirmation, wipes the stored logs and then
        /// downloads from each device, collecting per-device results into one summary.
        /// </summary>
        private void BtnDownload_Click(object? sender, EventArgs e)
        {
            List<Device> allDevices;
            // A failure to read the device list stops here before anything is cleared or disabled.
            try { allDevices = DbManager.GetDevices(); }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load device list:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var connected = new List<Device>();
            // Only devices that report a live connection are used; one that throws during the
            // check counts as disconnected.
            foreach (var d in allDevices)
                if (IsDeviceConnected(d.MachineNumber)) connected.Add(d);

            if (connected.Count == 0)
            {
                MessageBox.Show(
                    "No devices are currently connected.\n\n" +
                    "Steps to connect:\n" +
                    "1. Click 'Devices' in the left menu\n" +
                    "2. Select your device and click 'Connect'\n" +
                    "3. Return here and try again.",
                    "No Device Connected",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var listSb = new System.Text.StringBuilder();
            foreach (var d in connected) listSb.AppendLine($"  • {d.DeviceName}  (ID: #{d.MachineNumber})");

            // Anything other than Yes cancels, again before the store is touched.
            if (MessageBox.Show(
                    $"Will download from {connected.Count} connected device(s):\n" +
                    $"{listSb}" +
                    "\n\nDo you want to continue?",
                    "Download Attendance — Confirm",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The button is disabled to block a second download while this one runs; the finally
            // block re-enables it on every path past this point.
            btnDownload.Enabled = false;
            // Pumps pending messages so the disabled button and status text repaint before the
            // long blocking work starts.
            Application.DoEvents();

            int totalDownloaded = 0, devicesSucceeded = 0, devicesFailed = 0;
            var deviceResults = new System.Text.StringBuilder();

            try
            {
                _main.SetStatus("Clearing existing attendance logs...");
                Application.DoEvents();
                // All stored logs are removed up front, so after the loop the store holds only
                // what this run saved; a device that fails contributes no rows.
                DbManager.ClearAttendanceLogs();

                foreach (var device in connected)
                {
                    _main.SetStatus($"Downloading from {device.DeviceName} (#{device.MachineNumber})...");
                    Application.DoEvents();
                    try
                    {
                        // The device must first load its log buffer; GetAllGLogData below then
                        // returns one entry per call until it reports false.
                        if (!SBXPCDLL.ReadAllGLogData(device.MachineNumber))
                        {
                            deviceResults.AppendLine($"  • {device.DeviceName}: failed to read (device may have disconnected).");
                            devicesFailed++;
                            continue;
                        }

                        // Entries are buffered per device and saved in one call after the loop, so
                        // an exception partway through discards that device's entries without
                        // affecting the others.
                        var records = new List<AttendanceRecord>();
                        while (SBXPCDLL.GetAllGLogData(device.MachineNumber,
                                   out int _, out int enrollNo, out int _, out int verifyMode,
                                   out int year, out int month, out int day,
                                   out int hour, out int minute, out int second))
                        {
                            // Entries with a year outside 2000 to 2100 are skipped before a
                            // DateTime is built; an invalid month, day or time still throws and is
                            // caught by the per-device handler.
                            if (year < 2000 || year > 2100) continue;
                            records.Add(new AttendanceRecord
                            {
                                EmpCode              = enrollNo.ToString(),
                                PunchDateTime        = new DateTime(year, month, day, hour, minute, second),
                                VerifyMode           = verifyMode,
                                DeviceMachineNumber  = device.MachineNumber
                            });
                        }

                        // A device with no entries still counts as succeeded, with a zero line in
                        // the summary.
                        if (records.Count > 0) DbManager.SaveAttendanceLogs(records);
                        totalDownloaded += records.Count;
                        devicesSucceeded++;
                        // Success lines go into the same builder as failures so the summary lists
                        // every device in the order processed.
                        deviceResults.AppendLine($"  • {device.DeviceName}: {records.Count} record(s) downloaded.");
                    }
                    catch (Exception ex)
                    {
                        // Per-device errors are recorded and the loop moves on to the next device.
                        deviceResults.AppendLine($"  • {device.DeviceName}: error — {ex.Message}");
                        devicesFailed++;
                    }
                }

                _main.RefreshCounts();
                // Reloading uses the current filters, so downloaded punches outside the selected
                // range are saved but not shown.
                LoadRecords();

                // The failed part appears only when there were failures; two successes and one
                // failure read as 'Devices: 2 succeeded, 1 failed'.
                string summary =
                    $"Download complete!\n\n" +
                    $"Devices: {devicesSucceeded} succeeded{(devicesFailed > 0 ? $", {devicesFailed} failed" : "")}\n" +
                    $"Total records downloaded: {totalDownloaded}\n\n" +
                    deviceResults.ToString();

                _main.SetStatus($"Downloaded {totalDownloaded} record(s) from {devicesSucceeded} device(s)");
                MessageBox.Show(summary, "Download Complete",
                    MessageBoxButtons.OK, devicesFailed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download error:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _main.SetStatus("Download error");
            }
            finally
            {
                btnDownload.Enabled = true;
            }
        }

        /// <summary>
        /// Returns the status call's result as the connection test and maps any exception to false,
        /// so one faulty device cannot stop the scan.
        /// </summary>
        private bool IsDeviceConnected(int machineNumber)
        {
            try
            {
                return SBXPCDLL.GetDeviceStatus(machineNumber, 1, out uint _);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the rows last loaded into _records, not a fresh query, so the file matches what
        /// the grid is showing.
        /// </summary>
        private void BtnExportCsv_Click(object? sender, EventArgs e)
        {
            if (_records.Count == 0) { MessageBox.Show("No records to export. Run a search first."); return; }

            // The suggested file name uses the pickers' dates in yyyyMMdd form, so a range of a
            // week produces a name with both end dates.
            using var dlg = new SaveFileDialog
            {
                Title    = "Export Attendance",
                Filter   = "CSV Files (*.csv)|*.csv",
                FileName = $"Attendance_{dtFrom.Value:yyyyMMdd}_to_{dtTo.Value:yyyyMMdd}.csv"
            };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            var sb = new System.Text.StringBuilder();
            // The header row names six columns that match the six fields written per record below.
            sb.AppendLine("EmpCode,EmployeeName,Date,Time,VerifyMethod,DeviceNo");
            // Only the employee name is passed through Q; the other fields are written as they
            // are.
            foreach (var r in _records)
                sb.AppendLine($"{r.EmpCode},{Q(r.EmployeeName)},{r.PunchDateTime:yyyy-MM-dd},{r.PunchDateTime:HH:mm:ss},{r.VerifyModeText},{r.DeviceMachineNumber}");

            // Encoding.UTF8 makes WriteAllText emit a byte-order mark before the text, and the
            // call overwrites any existing file the user chose. A file that cannot be written is
            // reported and nothing is counted as exported.
            try { System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8); }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to write CSV file:\n" + ex.Message, "Export Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _main.SetStatus($"Exported {_records.Count} records to {System.IO.Path.GetFileName(dlg.FileName)}");
            MessageBox.Show($"Exported {_records.Count} records successfully.", "Export Done");
        }

        /// <summary>
        /// Wraps a field in double quotes and doubles inner quotes; null becomes an empty quoted
        /// field, and Ann "A" Lee becomes "Ann ""A"" Lee".
        /// </summary>
        private string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    }
}
