/*
 * Builds daily or monthly attendance reports into a grid from punch records fetched through
 * DbManager, and can write the grid to a CSV file. The constructor builds the controls, loads the
 * shift list into `_shifts` and the shift filter, then shows the date controls and columns that
 * match the report type. GenerateReport rebuilds the columns, filters employees by shift and by
 * name/code text, builds a shift-code lookup, and hands both to the daily or monthly generator.
 * Each generator groups punches per employee code, takes each day's earliest and latest punch, and
 * uses IsWeeklyOff and the shift start plus tolerance to classify the day. ExportCsv reads back
 * whatever the grid currently holds, so its columns always follow the report type on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Models;

namespace AttendanceManager.Forms
{
    /// <summary>
    /// The column order set by SetupColumns must match the argument order of every
    /// gridReport.Rows.Add call in the two generators, because rows are added positionally and the
    /// Status tint is looked up by column name.
    /// </summary>
    public class frmReport : UserControl
    {
        /// <summary>
        /// Used only to push progress and result text through SetStatus while a report is
        /// generated.
        /// </summary>
        private frmMain _main;
        private ComboBox cboReportType,
            cboMonth,
            cboShiftFilter;
        private DateTimePicker dtpDailyDate;
        private NumericUpDown numYear;
        private TextBox txtEmpSearch;
        private RoundedButton btnGenerate,
            btnExport;
        private DataGridView gridReport;
        private Label lblSummary;
        /// <summary>
        /// Holds both the daily date picker and the month/year pair at the same position;
        /// UpdateFiltersVisibility keeps only one set visible.
        /// </summary>
        private Panel pnlDateContainer;
        /// <summary>
        /// Starts as an empty list so GenerateReport still runs, with no shift data, if LoadShifts
        /// fails; it is filled only from the constructor.
        /// </summary>
        private List<Shift> _shifts = new();

        // Static flag – only ever true once across the whole app lifetime.
        private static bool _shownFirstOpenWarning = false;

        /// <summary>
        /// The call order matters: BuildUI creates every control that LoadShifts,
        /// UpdateFiltersVisibility and SetupColumns touch, so it must run first.
        /// </summary>
        public frmReport(frmMain main)
        {
            // Font-based scaling is set before any child control is created so they are all laid
            // out against the same base font size.
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            _main = main;
            BuildUI();
            LoadShifts();
            UpdateFiltersVisibility();
            SetupColumns();
        }

        // ── Warning popup ─────────────────────────────────────────────────────
        protected override void OnHandleCreated(EventArgs e)
        {
            // The base call runs first so the handle exists before BeginInvoke, which needs a
            // window handle to post to.
            base.OnHandleCreated(e);
            // The flag is set before the popup is queued, so a recreated handle or a second report
            // control in the same process never queues the reminder again.
            if (!_shownFirstOpenWarning)
            {
                _shownFirstOpenWarning = true;
                // BeginInvoke defers the modal box until handle creation and the current layout
                // have finished, instead of blocking inside the handle-creation event.
                BeginInvoke(new Action(ShowFirstOpenWarning));
            }
        }

        private void ShowFirstOpenWarning()
        {
            MessageBox.Show(
                "Before generating a report, please make sure you have already done the following:\n\n"
                    + "  1.  Pull Employees from all Devices of your premises\n"
                    + "       \u2192 Go to Employees \u2192 Pull from Device\n\n"
                    + "  2.  Download Attendance Logs from all Devices of your premises\n"
                    + "       \u2192 Connect all the Devices \u2192 Go to Attendance \u2192 Click Download from Device\n\n"
                    + "If you have not done these steps yet, the generated report may be\n"
                    + "incomplete or missing data.",
                "Data Sync Reminder",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }

        /// <summary>
        /// Builds every child control and lays the page out from top to bottom: header, filter bar,
        /// action bar, then the grid card filling the space above the summary line.
        /// </summary>
        private void BuildUI()
        {
            // The DPI factor is used here only to scale the grid chrome; SetupColumns reads it
            // again for column minimum widths.
            float s = UiKit.DpiScale(this);

            BackColor = Theme.FormBackground;
            Dock = DockStyle.Fill;

            // ── Page header ───────────────────────────────────────────────
            Panel pnlHeader = UiKit.MakePageHeader("REPORTS", "Attendance Report");

            // ── Filter bar ────────────────────────────────────────────────
            FlowLayoutPanel pnlFilter = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(16, 6, 8, 4),
                BackColor = Color.Transparent,
            };

            pnlFilter.Controls.Add(MakeFilterLabel("Type:"));
            cboReportType = new ComboBox
            {
                Width = 190,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 4, 10, 4),
            };
            cboReportType.Items.Add("Daily Attendance Report");
            cboReportType.Items.Add("Monthly Summary Report");
            // The default index is set before the handler is attached, so the handler does not
            // fire during BuildUI, when the date controls and the grid do not exist yet.
            cboReportType.SelectedIndex = 0;
            // Switching type clears the grid and rebuilds its columns, so an earlier report
            // disappears until Generate is pressed again.
            cboReportType.SelectedIndexChanged += (s, e) =>
            {
                UpdateFiltersVisibility();
                SetupColumns();
            };
            pnlFilter.Controls.Add(cboReportType);

            pnlFilter.Controls.Add(MakeFilterLabel("Date:"));
            pnlDateContainer = new Panel
            {
                Size = new Size(215, 30),
                Margin = new Padding(0, 4, 10, 4),
            };
            // The picker and cboMonth both sit at (0,0) inside pnlDateContainer and overlap;
            // visibility decides which one the user sees.
            dtpDailyDate = new DateTimePicker
            {
                Format = DateTimePickerFormat.Short,
                Width = 110,
                Location = new Point(0, 0),
                Font = new Font("Segoe UI", 9F),
            };
            cboMonth = new ComboBox
            {
                Width = 110,
                Location = new Point(0, 0),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                Visible = false,
            };
            string[] monthList = new string[]
            {
                "January",
                "February",
                "March",
                "April",
                "May",
                "June",
                "July",
                "August",
                "September",
                "October",
                "November",
                "December",
            };
            cboMonth.Items.AddRange(monthList);
            // Months are 1-based and list indexes are 0-based, so March selects index 2;
            // GenerateMonthlyReport and ExportCsv add the 1 back.
            cboMonth.SelectedIndex = DateTime.Today.Month - 1;
            // Placed at x=115, just right of the 110-wide month box, and limited to the years
            // 2000–2100, starting at the current year.
            numYear = new NumericUpDown
            {
                Width = 70,
                Location = new Point(115, 0),
                Minimum = 2000,
                Maximum = 2100,
                Value = DateTime.Today.Year,
                Font = new Font("Segoe UI", 9F),
                Visible = false,
            };
            pnlDateContainer.Controls.Add(dtpDailyDate);
            pnlDateContainer.Controls.Add(cboMonth);
            pnlDateContainer.Controls.Add(numYear);
            pnlFilter.Controls.Add(pnlDateContainer);

            pnlFilter.Controls.Add(MakeFilterLabel("Shift:"));
            cboShiftFilter = new ComboBox
            {
                Width = 140,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 4, 10, 4),
            };
            pnlFilter.Controls.Add(cboShiftFilter);

            pnlFilter.Controls.Add(MakeFilterLabel("Employee:"));
            txtEmpSearch = new TextBox
            {
                Width = 150,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 4, 8, 4),
            };
            pnlFilter.Controls.Add(txtEmpSearch);

            // ── Action bar ───────────────────────────────────────────────
            FlowLayoutPanel pnlActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(16, 4, 8, 4),
                BackColor = Color.Transparent,
            };

            // Both buttons come from MakeButton and differ only in text and colour; their click
            // handlers are wired at the end of BuildUI.
            btnGenerate = MakeButton("▶  Generate Report", Theme.ButtonPrimary);
            btnExport = MakeButton("↓  Export CSV", Theme.SuccessDark);

            pnlActions.Controls.Add(btnGenerate);
            pnlActions.Controls.Add(btnExport);

            // ── Summary bar ───────────────────────────────────────────────
            lblSummary = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 25,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.TextMuted,
                Font = new Font("Segoe UI", 8.5F),
                Padding = new Padding(8, 0, 0, 0),
            };

            // ── Report grid ───────────────────────────────────────────────
            gridReport = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Theme.GridHeader,
                    ForeColor = Theme.GridHeaderText,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    SelectionBackColor = Theme.GridHeader,
                    Padding = new Padding(6, 0, 0, 0),
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Padding = new Padding(8, 0, 0, 0),
                    Font = new Font("Segoe UI", 9F),
                    ForeColor = Color.Black,
                    SelectionBackColor = Theme.RowSelection,
                    SelectionForeColor = Theme.RowSelectionFore,
                },
                GridColor = Color.FromArgb(240, 237, 248),
                EnableHeadersVisualStyles = false,
            };
            UiKit.ScaleGridChrome(gridReport, s);

            // The Fill-docked grid card is added first and the header last because docking lays
            // out from the end of the Controls collection, so the header ends up topmost and the
            // grid gets the space left over.
            Controls.Add(UiKit.WrapInCard(gridReport));
            Controls.Add(lblSummary);
            Controls.Add(pnlActions);
            Controls.Add(pnlFilter);
            Controls.Add(pnlHeader);

            UiKit.ApplyHeaderPainting(gridReport);

            // Handlers are attached only after every control they read has been created.
            btnGenerate.Click += (s, e) => GenerateReport();
            btnExport.Click += (s, e) => ExportCsv();
        }

        /// <summary>
        /// Each call returns a new label, so the same text can be used several times in the flow
        /// panel.
        /// </summary>
        private Label MakeFilterLabel(string text) =>
            new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(4, 9, 3, 0),
                Font = new Font("Segoe UI", 9F),
                ForeColor = Theme.TextMuted,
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
                Font = new Font("Segoe UI", 9F),
            };

        /// <summary>
        /// Fills the shift filter with "All Shifts" at index 0, followed by one entry per shift
        /// code, and keeps the loaded shifts for later lookups.
        /// </summary>
        private void LoadShifts()
        {
            try
            {
                // If GetShifts throws, _shifts keeps its empty list. Reports still run, but with
                // no expected hours and no lateness, and weekly offs come only from employee
                // fields.
                _shifts = DbManager.GetShifts();
                cboShiftFilter.Items.Clear();
                cboShiftFilter.Items.Add("All Shifts");
                foreach (var sh in _shifts)
                {
                    cboShiftFilter.Items.Add(sh.ShiftCode);
                }
                cboShiftFilter.SelectedIndex = 0;
            }
            catch
            {
                // The fallback entry keeps index 0 valid, so GenerateReport can still read a
                // selected item.
                cboShiftFilter.Items.Add("All Shifts");
                cboShiftFilter.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Index 0 is the daily report; the monthly report shows the month and year controls
        /// instead of the date picker.
        /// </summary>
        private void UpdateFiltersVisibility()
        {
            bool isDaily = cboReportType.SelectedIndex == 0;
            dtpDailyDate.Visible = isDaily;
            cboMonth.Visible = !isDaily;
            numYear.Visible = !isDaily;
        }

        /// <summary>
        /// Removes all columns and rows and the summary text, then adds the columns for the
        /// selected report type. Every Generate and every type switch therefore starts from an
        /// empty grid.
        /// </summary>
        private void SetupColumns()
        {
            float s = UiKit.DpiScale(this);

            gridReport.Columns.Clear();
            gridReport.Rows.Clear();
            lblSummary.Text = "";

            if (cboReportType.SelectedIndex == 0)
            {
                // Minimum widths are multiplied by the DPI factor; at s = 1.5 the Employee ID
                // column cannot shrink below 150 px.
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "EmpCode",
                        HeaderText = "Employee ID",
                        MinimumWidth = (int)(100 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "EmployeeName",
                        HeaderText = "Name",
                        MinimumWidth = (int)(130 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "Shift",
                        HeaderText = "Shift",
                        MinimumWidth = (int)(70 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "ExpectedHour",
                        HeaderText = "Expected Hours",
                        MinimumWidth = (int)(110 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "PunchIn",
                        HeaderText = "Punch In",
                        MinimumWidth = (int)(85 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "PunchOut",
                        HeaderText = "Punch Out",
                        MinimumWidth = (int)(85 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "Late",
                        HeaderText = "Late",
                        MinimumWidth = (int)(65 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "WorkHours",
                        HeaderText = "Working Hours",
                        MinimumWidth = (int)(105 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "Status",
                        HeaderText = "Status",
                        MinimumWidth = (int)(85 * s),
                    }
                );

                // Set AutoSizeMode to Fill (will share space as per FillWeight)
                foreach (DataGridViewColumn col in gridReport.Columns)
                {
                    // Fill mode shares the grid width among the columns in proportion to
                    // FillWeight, while still respecting each MinimumWidth.
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                }

                // Set relative proportions using FillWeight
                gridReport.Columns["EmpCode"].FillWeight = 100;
                // Weight 200 against 100 gives the name column twice the share of the Employee ID
                // column.
                gridReport.Columns["EmployeeName"].FillWeight = 200;
                gridReport.Columns["Shift"].FillWeight = 70;
                gridReport.Columns["ExpectedHour"].FillWeight = 110;
                gridReport.Columns["PunchIn"].FillWeight = 85;
                gridReport.Columns["PunchOut"].FillWeight = 85;
                gridReport.Columns["Late"].FillWeight = 65;
                gridReport.Columns["WorkHours"].FillWeight = 105;
                gridReport.Columns["Status"].FillWeight = 85;
            }
            else
            {
                // The first three columns match the daily layout; the rest hold monthly counts,
                // total late minutes and total work time.
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "EmpCode",
                        HeaderText = "Employee ID",
                        MinimumWidth = (int)(100 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "EmployeeName",
                        HeaderText = "Name",
                        MinimumWidth = (int)(130 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "Shift",
                        HeaderText = "Shift",
                        MinimumWidth = (int)(70 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "TotalDays",
                        HeaderText = "Total Days",
                        MinimumWidth = (int)(90 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "PresentDays",
                        HeaderText = "Present",
                        MinimumWidth = (int)(80 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "AbsentDays",
                        HeaderText = "Absent",
                        MinimumWidth = (int)(80 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "LateDays",
                        HeaderText = "Late Days",
                        MinimumWidth = (int)(85 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "WeeklyOffs",
                        HeaderText = "Off Days",
                        MinimumWidth = (int)(80 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "TotalLate",
                        HeaderText = "Total Late (m)",
                        MinimumWidth = (int)(110 * s),
                    }
                );
                gridReport.Columns.Add(
                    new DataGridViewTextBoxColumn
                    {
                        Name = "TotalWorkHours",
                        HeaderText = "Work Hours",
                        MinimumWidth = (int)(95 * s),
                    }
                );

                // Set AutoSizeMode to Fill (will share space as per FillWeight)
                foreach (DataGridViewColumn col in gridReport.Columns)
                {
                    // Same proportional sharing as in the daily layout.
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                }

                // Set relative proportions using FillWeight
                gridReport.Columns["EmpCode"].FillWeight = 100;
                gridReport.Columns["EmployeeName"].FillWeight = 200;
                gridReport.Columns["Shift"].FillWeight = 70;
                gridReport.Columns["TotalDays"].FillWeight = 90;
                gridReport.Columns["PresentDays"].FillWeight = 80;
                gridReport.Columns["AbsentDays"].FillWeight = 80;
                gridReport.Columns["LateDays"].FillWeight = 85;
                gridReport.Columns["WeeklyOffs"].FillWeight = 80;
                gridReport.Columns["TotalLate"].FillWeight = 110;
                gridReport.Columns["TotalWorkHours"].FillWeight = 95;
            }

            foreach (DataGridViewColumn col in gridReport.Columns)
            {
                // Header clicks never reorder rows, so rows stay in employee-list order.
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        /// <summary>
        /// Employee weekly-off fields take precedence. Each slot that is null, empty or "None"
        /// falls back to the shift's value for that same slot, and each slot is checked on its own.
        /// Example: employee first = "Friday", second = "None", shift second = "Saturday" gives
        /// Friday and Saturday as days off.
        /// </summary>
        private bool IsWeeklyOff(DateTime date, Employee emp, Shift shift)
        {
            // DayOfWeek.ToString yields the English enum name such as "Monday", so stored day
            // names must match these names, ignoring case.
            string dayName = date.DayOfWeek.ToString();
            string empOff1 = emp.FirstWeeklyOff;
            string empOff2 = emp.SecondWeeklyOff;

            if (
                string.IsNullOrEmpty(empOff1)
                || empOff1.Equals("None", StringComparison.OrdinalIgnoreCase)
            )
            {
                // With no shift, a "None" slot stays "None", which never equals a day name, so
                // that slot gives no day off.
                if (shift != null)
                {
                    empOff1 = shift.FirstWeeklyOff;
                }
            }
            if (
                string.IsNullOrEmpty(empOff2)
                || empOff2.Equals("None", StringComparison.OrdinalIgnoreCase)
            )
            {
                if (shift != null)
                {
                    empOff2 = shift.SecondWeeklyOff;
                }
            }

            return (
                    empOff1 != null
                    && empOff1.Equals(dayName, StringComparison.OrdinalIgnoreCase)
                )
                || (
                    empOff2 != null
                    && empOff2.Equals(dayName, StringComparison.OrdinalIgnoreCase)
                );
        }

        /// <summary>
        /// Rebuilds the grid for the current filters, collects the matching employees and passes
        /// them to the daily or monthly generator. Any exception, including one thrown partway
        /// through a generator, is reported in a message box, and rows already added stay in the
        /// grid.
        /// </summary>
        private void GenerateReport()
        {
            try
            {
                _main.SetStatus("Generating report...");
                // Clearing first keeps a second Generate from adding rows under the first one.
                SetupColumns();

                bool isDaily = cboReportType.SelectedIndex == 0;
                // Falls back to the "All Shifts" text if nothing is selected, which means no shift
                // filtering.
                string shiftFilter = cboShiftFilter.SelectedItem?.ToString() ?? "All Shifts";
                string searchQuery = txtEmpSearch.Text.Trim();

                // Lookups ignore case, so an employee shift code "gen" finds a shift "GEN".
                // Assigning through the indexer keeps the last of any duplicate codes instead of
                // throwing.
                Dictionary<string, Shift> shiftsMap = new Dictionary<string, Shift>(
                    StringComparer.OrdinalIgnoreCase
                );
                foreach (var sh in _shifts)
                {
                    shiftsMap[sh.ShiftCode] = sh;
                }

                List<Employee> allEmployees = DbManager.GetEmployees("");
                List<Employee> filteredEmployees = new List<Employee>();
                foreach (var emp in allEmployees)
                {
                    // The shift filter compares the selected item text with the employee's shift
                    // code, ignoring case.
                    if (
                        shiftFilter != "All Shifts"
                        && !string.Equals(emp.ShiftCode, shiftFilter, StringComparison.OrdinalIgnoreCase)
                    )
                        continue;

                    // The search keeps an employee whose name or code contains the text, ignoring
                    // case; an empty query keeps every employee.
                    if (
                        !string.IsNullOrEmpty(searchQuery)
                        && !emp.EmployeeName.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                        && !emp.EmpCode.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)
                    )
                        continue;

                    filteredEmployees.Add(emp);
                }

                if (isDaily)
                {
                    GenerateDailyReport(filteredEmployees, shiftsMap);
                }
                else
                {
                    GenerateMonthlyReport(filteredEmployees, shiftsMap);
                }

                _main.SetStatus("Report generated successfully");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to generate report:\n" + ex.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                _main.SetStatus("Report failed");
            }
        }

        /// <summary>
        /// Produces one row per employee for the chosen date: expected hours from the shift, first
        /// and last punch, lateness, span worked and a status with a tinted cell. It then writes
        /// the day's totals to the summary line.
        /// </summary>
        private void GenerateDailyReport(
            List<Employee> employees,
            Dictionary<string, Shift> shiftsMap
        )
        {
            // Only the date part is used, so the time of day in the picker never affects which
            // punches count. The next day is read too, for the end of an overnight shift.
            DateTime rptDate = dtpDailyDate.Value.Date;
            var allLogs = DbManager.GetAttendanceLogs(rptDate, rptDate.AddDays(1), "");

            var recordsMap = new Dictionary<string, List<DateTime>>(
                StringComparer.OrdinalIgnoreCase
            );
            foreach (var rec in allLogs)
            {
                // Punches are grouped by employee code, ignoring case, to match lookups by
                // emp.EmpCode below.
                if (!recordsMap.ContainsKey(rec.EmpCode))
                {
                    recordsMap[rec.EmpCode] = new List<DateTime>();
                }
                recordsMap[rec.EmpCode].Add(rec.PunchDateTime);
            }

            int presentCount = 0,
                absentCount = 0,
                lateCount = 0,
                offCount = 0;

            foreach (var emp in employees)
            {
                // A null shift code is looked up as an empty key, which usually finds nothing and
                // leaves shift null.
                shiftsMap.TryGetValue(emp.ShiftCode ?? "", out Shift shift);

                bool isOff = IsWeeklyOff(rptDate, emp, shift);

                string expHour = "—";
                if (shift != null)
                {
                    // Both times must parse as "HH:mm" under the current culture, or the expected
                    // hours stay "—".
                    if (
                        DateTime.TryParseExact(
                            shift.StartTime,
                            "HH:mm",
                            null,
                            DateTimeStyles.None,
                            out var st
                        )
                        && DateTime.TryParseExact(
                            shift.EndTime,
                            "HH:mm",
                            null,
                            DateTimeStyles.None,
                            out var et
                        )
                    )
                    {
                        int spanMinutes = (int)(et - st).TotalMinutes;
                        // An end before the start is treated as a shift ending the next day. For
                        // 22:00–06:00, −960 + 1440 = 480 minutes, shown as "8h". Equal times give
                        // 0, shown as "—".
                        if (spanMinutes < 0)
                            spanMinutes += 24 * 60;
                        expHour = FmtDuration(spanMinutes);
                    }
                }

                // Only punches that ShiftDay gives the report day count. With none the day is a
                // weekly off or an absence; only these two cases add to offCount and absentCount.
                recordsMap.TryGetValue(emp.EmpCode, out var empLogs);
                empLogs = empLogs?.FindAll(t => ShiftDay(t, shift) == rptDate);
                if (empLogs == null || empLogs.Count == 0)
                {
                    string remark = isOff ? "Weekly Off" : "Absent";
                    if (isOff)
                        offCount++;
                    else
                        absentCount++;

                    gridReport.Rows.Add(
                        emp.EmpCode,
                        emp.EmployeeName,
                        emp.ShiftCode ?? "—",
                        expHour,
                        "—",
                        "—",
                        "—",
                        "—",
                        remark
                    );
                    var row = gridReport.Rows[gridReport.Rows.Count - 1];
                    if (isOff)
                    {
                        row.Cells["Status"].Style.BackColor = Theme.TintTotalRow;
                    }
                    else
                    {
                        row.Cells["Status"].Style.BackColor = Theme.TintAbsent;
                    }
                }
                else
                {
                    // Sorting ascending makes the first entry the earliest punch and the last
                    // entry the latest, whatever order the logs arrived in.
                    empLogs.Sort();
                    DateTime firstPunch = empLogs[0];
                    DateTime lastPunch = empLogs[empLogs.Count - 1];
                    string cIn = firstPunch.ToString("HH:mm:ss");
                    // A single punch has no punch-out time, and its working hours below also stay
                    // "—".
                    string cOut = empLogs.Count > 1 ? lastPunch.ToString("HH:mm:ss") : "—";

                    string lateStr = "—";
                    bool didLate = false;
                    if (shift != null)
                    {
                        if (
                            DateTime.TryParseExact(
                                shift.StartTime,
                                "HH:mm",
                                null,
                                DateTimeStyles.None,
                                out var stTime
                            )
                        )
                        {
                            // The shift start is placed on the report date, so an overnight shift
                            // is measured from its evening start on that same day.
                            DateTime shiftStart = new DateTime(
                                rptDate.Year,
                                rptDate.Month,
                                rptDate.Day,
                                stTime.Hour,
                                stTime.Minute,
                                0
                            );
                            DateTime shiftThreshold = shiftStart.AddMinutes(
                                shift.LateToleranceMinutes
                            );
                            // Late only when the first punch is strictly after start plus
                            // tolerance, yet the minutes count from the shift start. Start 09:00,
                            // tolerance 10, first punch 09:15:30 gives a threshold of 09:10 and 15
                            // late minutes ("15m"); a punch at exactly 09:10:00 is on time.
                            if (firstPunch > shiftThreshold)
                            {
                                var lateMins = (int)(firstPunch - shiftStart).TotalMinutes;
                                lateStr = FmtDuration(lateMins);
                                didLate = true;
                                lateCount++;
                            }
                        }
                    }

                    string hoursStr = "—";
                    if (empLogs.Count > 1)
                    {
                        // The span is cut to whole minutes: 09:02:40 to 17:30:10 is 8h 27m 30s,
                        // giving 507 minutes, shown as "8h 27m".
                        hoursStr = FmtDuration((int)(lastPunch - firstPunch).TotalMinutes);
                    }

                    string finalRemark = didLate ? "Late" : "Present";
                    if (isOff)
                        finalRemark += " (Off-Day)";

                    // Anyone with a punch counts as present, including those working on an off
                    // day, so Present and Weekly Off never count the same employee twice.
                    presentCount++;
                    gridReport.Rows.Add(
                        emp.EmpCode,
                        emp.EmployeeName,
                        emp.ShiftCode ?? "—",
                        expHour,
                        cIn,
                        cOut,
                        lateStr,
                        hoursStr,
                        finalRemark
                    );
                    var newRow = gridReport.Rows[gridReport.Rows.Count - 1];
                    // Tint priority is late, then working on an off day, then plain present.
                    if (didLate)
                    {
                        newRow.Cells["Status"].Style.BackColor = Theme.TintLate;
                    }
                    else if (isOff)
                    {
                        newRow.Cells["Status"].Style.BackColor = Theme.TintWorkOnOff;
                    }
                    else
                    {
                        newRow.Cells["Status"].Style.BackColor = Theme.TintPresent;
                    }
                }
            }

            lblSummary.Text =
                $"  Employees: {employees.Count}   |   Present: {presentCount}   |   Absent: {absentCount}   |   Late: {lateCount}   |   Weekly Off: {offCount}";
        }

        /// <summary>
        /// The day a punch counts for. A shift that ends before it starts runs overnight, and its
        /// day takes punches from halfway through the off hours before its start to halfway
        /// through those after its end: for 22:00–06:00, from 14:00 to 14:00 the next day, so a
        /// 06:02 punch-out counts for the day before. Other shifts, or none, keep the punch's date.
        /// </summary>
        private static DateTime ShiftDay(DateTime punch, Shift shift)
        {
            if (
                shift != null
                && DateTime.TryParseExact(shift.StartTime, "HH:mm", null, DateTimeStyles.None, out var st)
                && DateTime.TryParseExact(shift.EndTime, "HH:mm", null, DateTimeStyles.None, out var et)
                && et < st
            )
                return punch.AddMinutes(-(st.TimeOfDay + et.TimeOfDay).TotalMinutes / 2).Date;
            return punch.Date;
        }

        /// <summary>Formats a duration in whole minutes as "14m" / "2h" / "2h 14m".</summary>
        private static string FmtDuration(int totalMinutes)
        {
            // Zero or negative minutes give "—", so a missing value and a zero value look the same
            // in the grid. Examples: 14 gives "14m", 120 gives "2h", 134 gives "2h 14m".
            if (totalMinutes <= 0)
                return "—";
            int h = totalMinutes / 60,
                m = totalMinutes % 60;
            if (h == 0)
                return $"{m}m";
            if (m == 0)
                return $"{h}h";
            return $"{h}h {m}m";
        }

        /// <summary>
        /// Walks every calendar day of the chosen month for each employee and classifies it as
        /// present, absent or off. It also adds up late days, late minutes and the first-to-last
        /// punch span, then writes one numeric row per employee with no status tint.
        /// </summary>
        private void GenerateMonthlyReport(
            List<Employee> employees,
            Dictionary<string, Shift> shiftsMap
        )
        {
            int targetMonth = cboMonth.SelectedIndex + 1;
            int targetYear = (int)numYear.Value;
            // DaysInMonth handles leap years, so February 2024 has 29 days.
            int daysInMonth = DateTime.DaysInMonth(targetYear, targetMonth);

            DateTime startDate = new DateTime(targetYear, targetMonth, 1);
            // endDate is midnight of the last day, so the filter below compares the punch's day
            // to keep that whole last day.
            DateTime endDate = new DateTime(targetYear, targetMonth, daysInMonth);

            // The day after the month is read too, for the end of an overnight shift.
            var allLogs = DbManager.GetAttendanceLogs(startDate, endDate.AddDays(1), "");

            // Each code's shift decides which day its punches count for (see ShiftDay).
            var shiftOf = new Dictionary<string, Shift>(StringComparer.OrdinalIgnoreCase);
            foreach (var emp in employees)
                shiftOf[emp.EmpCode] = shiftsMap.TryGetValue(emp.ShiftCode ?? "", out var s) ? s : null;

            var recordsMap = new Dictionary<string, Dictionary<int, List<DateTime>>>(
                StringComparer.OrdinalIgnoreCase
            );
            foreach (var rec in allLogs)
            {
                // Every punch whose day, from ShiftDay, falls from the first to the last day of
                // the month is kept.
                DateTime punchDay = ShiftDay(rec.PunchDateTime, shiftOf.GetValueOrDefault(rec.EmpCode));
                if (punchDay < startDate || punchDay > endDate)
                    continue;
                string code = rec.EmpCode;
                // Punches are keyed by day of month, which is safe because all kept punches fall
                // in one month.
                int day = punchDay.Day;

                if (!recordsMap.ContainsKey(code))
                    recordsMap[code] = new Dictionary<int, List<DateTime>>();
                if (!recordsMap[code].ContainsKey(day))
                    recordsMap[code][day] = new List<DateTime>();

                recordsMap[code][day].Add(rec.PunchDateTime);
            }

            foreach (var emp in employees)
            {
                shiftsMap.TryGetValue(emp.ShiftCode ?? "", out Shift shift);

                int presentDays = 0,
                    absentDays = 0,
                    lateDays = 0,
                    offDays = 0,
                    totalLateMins = 0;
                TimeSpan totalWorkHours = TimeSpan.Zero;

                var empLogs = recordsMap.ContainsKey(emp.EmpCode)
                    ? recordsMap[emp.EmpCode]
                    : null;

                // Each day lands in exactly one counter, so present + absent + off always equals
                // daysInMonth.
                for (int d = 1; d <= daysInMonth; d++)
                {
                    DateTime currDate = new DateTime(targetYear, targetMonth, d);
                    bool isOff = IsWeeklyOff(currDate, emp, shift);

                    if (empLogs == null || !empLogs.ContainsKey(d) || empLogs[d].Count == 0)
                    {
                        if (isOff)
                            offDays++;
                        else
                            absentDays++;
                    }
                    else
                    {
                        // Days with punches count as present even on a weekly off; such days never
                        // add to offDays.
                        presentDays++;
                        var dayLogs = empLogs[d];
                        // Sorting in place leaves the list in recordsMap ordered, which is
                        // harmless because each day's list is read only once.
                        dayLogs.Sort();
                        DateTime firstPunch = dayLogs[0];
                        DateTime lastPunch = dayLogs[dayLogs.Count - 1];

                        if (shift != null)
                        {
                            if (
                                DateTime.TryParseExact(
                                    shift.StartTime,
                                    "HH:mm",
                                    null,
                                    DateTimeStyles.None,
                                    out var stTime
                                )
                            )
                            {
                                DateTime shiftStart = new DateTime(
                                    currDate.Year,
                                    currDate.Month,
                                    currDate.Day,
                                    stTime.Hour,
                                    stTime.Minute,
                                    0
                                );
                                DateTime shiftThreshold = shiftStart.AddMinutes(
                                    shift.LateToleranceMinutes
                                );
                                // Same lateness rule as the daily report: strictly past start plus
                                // tolerance, with minutes measured from the shift start and summed
                                // as whole minutes.
                                if (firstPunch > shiftThreshold)
                                {
                                    lateDays++;
                                    totalLateMins += (int)(firstPunch - shiftStart).TotalMinutes;
                                }
                            }
                        }

                        // Days with a single punch count as present but add no work time.
                        if (dayLogs.Count > 1)
                        {
                            totalWorkHours += lastPunch - firstPunch;
                        }
                    }
                }

                // Hours are cut to a whole number and the minutes come from the TimeSpan
                // component, so 170.75 hours shows as "170h 45m". Zero work time shows "0h 0m",
                // not "—".
                string totalHoursStr =
                    $"{(int)totalWorkHours.TotalHours}h {totalWorkHours.Minutes}m";
                // Counts go into the grid as numbers; ExportCsv turns them into text with
                // ToString.
                gridReport.Rows.Add(
                    emp.EmpCode,
                    emp.EmployeeName,
                    emp.ShiftCode ?? "—",
                    daysInMonth,
                    presentDays,
                    absentDays,
                    lateDays,
                    offDays,
                    totalLateMins,
                    totalHoursStr
                );
            }

            lblSummary.Text =
                $"  Generated monthly report for {cboMonth.SelectedItem} {targetYear}   |   Employees processed: {employees.Count}";
        }

        /// <summary>
        /// Writes the grid exactly as shown: one quoted header row, then one quoted row per grid
        /// row.
        /// </summary>
        private void ExportCsv()
        {
            // With AllowUserToAddRows off there is no placeholder row, so zero means nothing was
            // generated or the type was switched after generating.
            if (gridReport.Rows.Count == 0)
            {
                MessageBox.Show(
                    "No report data to export. Please generate a report first.",
                    "No Data",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return;
            }

            using SaveFileDialog sfd = new SaveFileDialog();
            bool isDaily = cboReportType.SelectedIndex == 0;
            sfd.Title = "Export Report";
            sfd.Filter = "CSV Files (*.csv)|*.csv";
            if (isDaily)
            {
                // The suggested file name carries the picker date as yyyyMMdd.
                sfd.FileName = $"Daily_Report_{dtpDailyDate.Value:yyyyMMdd}.csv";
            }
            else
            {
                int targetMonth = cboMonth.SelectedIndex + 1;
                int targetYear = (int)numYear.Value;
                // The month is zero-padded, so March gives "_03" in the suggested name.
                sfd.FileName = $"Monthly_Report_{targetYear}_{targetMonth:00}.csv";
            }

            if (sfd.ShowDialog() != DialogResult.OK)
                return;

            try
            {
                StringBuilder sb = new StringBuilder();
                // Header text is exported rather than the internal column names, with commas only
                // between fields.
                for (int i = 0; i < gridReport.Columns.Count; i++)
                {
                    sb.Append(Q(gridReport.Columns[i].HeaderText));
                    if (i < gridReport.Columns.Count - 1)
                        sb.Append(",");
                }
                sb.AppendLine();

                foreach (DataGridViewRow row in gridReport.Rows)
                {
                    for (int i = 0; i < gridReport.Columns.Count; i++)
                    {
                        object cell = row.Cells[i].Value;
                        // Null cells are written as empty quoted fields, so every row has the same
                        // number of fields as the header.
                        sb.Append(Q(cell?.ToString() ?? ""));
                        if (i < gridReport.Columns.Count - 1)
                            sb.Append(",");
                    }
                    sb.AppendLine();
                }

                // Encoding.UTF8 carries a byte-order mark, so the file starts with one and
                // non-ASCII names are read as UTF-8 by spreadsheet tools.
                File.WriteAllText(sfd.FileName, sb.ToString(), Encoding.UTF8);
                MessageBox.Show(
                    "Report exported successfully.",
                    "Export Done",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to export report:\n" + ex.Message,
                    "Export Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Quotes every field in the CSV manner, doubling embedded quotes: He said "hi" becomes "He
        /// said ""hi""". Null is written as an empty quoted field.
        /// </summary>
        private string Q(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
    }
}
