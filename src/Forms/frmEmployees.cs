/*
 * Shows the staff list as a searchable grid and handles every employee action on it. LoadEmployees
 * rebuilds the grid from the database and joins each employee with device-snapshot data for the
 * Enrolled On, Credentials and Role columns. It keeps _employees in the same order as the grid
 * rows, so the selection handlers can turn a row index straight back into an Employee. CSV import
 * and export, add, profile view and delete write through DbManager and then reload the grid.
 * Device work goes through the sbxpc SDK. A push disables the terminal, refuses to go on if the
 * terminal holds unknown enroll numbers, writes each employee's credentials and name, records the
 * result in the snapshot and re-enables the terminal. A pull reads users and credentials into the
 * snapshot and into a per-serial fingerprint store, which later pushes choose from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Forms
{
    /// <summary>
    /// A UserControl placed inside the main window. Every action that changes data calls back into
    /// _main afterwards to refresh the counts and the status bar.
    /// </summary>
    public class frmEmployees : UserControl
    {
        /// <summary>
        /// The owning window, used only for RefreshCounts and SetStatus after data changes.
        /// </summary>
        private frmMain _main;
        private DataGridView grid;
        private TextBox txtSearch;
        private RoundedButton btnImportCsv, btnExportCsv, btnAddNew, btnDelete,
                            btnPushToDevice, btnPullFromDevice, btnDeviceSync, btnRefresh;
        /// <summary>
        /// Value labels inside the three stat pills. RefreshSummary fills them from database-wide
        /// counts, not from the filtered grid.
        /// </summary>
        private Label _lblStatTotal, _lblStatActive, _lblStatInactive;
        private Label lblCount;
        /// <summary>
        /// The employees currently shown, in grid-row order. Row i of grid always describes
        /// _employees[i], because LoadEmployees adds rows in list order and no column can be
        /// sorted.
        /// </summary>
        private List<Employee> _employees = new List<Employee>();
        /// <summary>
        /// Read by the Device Sync button's Paint handler and written only by RefreshSyncBadge.
        /// </summary>
        private bool _hasSyncIssues = false;

        public frmEmployees(frmMain main)
        {
            // Font-based auto scaling uses a 7x15 base, so the control resizes with the host font.
            // BuildUI also multiplies its own hand-picked pixel sizes by the DPI factor.
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            _main = main;
            // BuildUI must run first. LoadEmployees fills grid, lblCount and the stat labels, and
            // RefreshSyncBadge invalidates btnDeviceSync, and all of these are created there.
            BuildUI();
            LoadEmployees();
            RefreshSyncBadge();
        }

        private void BuildUI()
        {
            // S is the DPI factor applied to the hand-picked sizes. At S = 1.5 the 44px stats
            // panel becomes 66px and the 260px search box becomes 390px. Sizes written without S,
            // such as the 30px button heights, stay fixed.
            float S = UiKit.DpiScale(this);

            BackColor = Theme.FormBackground;

            // ── DARK HEADER ──────────────────────
            var header = UiKit.MakePageHeader("WORKFORCE", "Employee Management");

            // ── STATS ROW ─────────────────────────
            var statsPanel = new Panel { Dock = DockStyle.Top, Height = (int)(44 * S), BackColor = Theme.FormBackground,
                Padding = new Padding((int)(16 * S), (int)(6 * S), (int)(16 * S), (int)(6 * S)) };
            var statsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill,
                BackColor = Color.Transparent, WrapContents = false, AutoSize = false };
            // MakeStatPill returns the pill and its number label. Only the labels are kept, as
            // fields, so RefreshSummary can update them later.
            var (totalPill,  lblTotal)    = UiKit.MakeStatPill("Total",    Color.FromArgb(122, 110, 146), S);
            var (activePill, lblActive)   = UiKit.MakeStatPill("Active",   Theme.BadgeActive, S);
            var (inactPill,  lblInactive) = UiKit.MakeStatPill("Inactive", Color.FromArgb(108, 117, 125), S);
            _lblStatTotal    = lblTotal;
            _lblStatActive   = lblActive;
            _lblStatInactive = lblInactive;
            statsFlow.Controls.Add(totalPill);
            statsFlow.Controls.Add(activePill);
            statsFlow.Controls.Add(inactPill);
            statsPanel.Controls.Add(statsFlow);

            // ── BUTTON ROW ────────────────────────
            btnImportCsv      = MakeButton("↑  Import CSV", Theme.SuccessDark);
            btnExportCsv      = MakeButton("↓  Export CSV", Theme.SuccessDark);
            btnAddNew         = MakeButton("＋  Add New",    Theme.ButtonPrimary);
            btnDelete         = MakeGhostButton("✕  Delete", Theme.Danger);
            btnPushToDevice   = MakeButton("⬆  Push to Device",      Theme.ButtonPrimary);
            btnPullFromDevice = MakeGhostButton("⬇  Pull from Device", Theme.ButtonPrimary);
            btnDeviceSync     = MakeGhostButton("↻  Device Sync",      Theme.ButtonPrimary);
            btnRefresh        = MakeGhostButton("↺  Refresh",          Color.FromArgb(100, 116, 139));

            // Its TextChanged handler reloads from the database on every keystroke, using the
            // current text as the filter.
            txtSearch = new TextBox
            {
                Width = (int)(260 * S), Height = 30,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 4, 8, 4)
            };

            // Two action rows, each wrapping so nothing is clipped on any width
            var rowA = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Padding = new Padding(16, 6, 8, 4), BackColor = Color.Transparent
            };
            rowA.Controls.Add(txtSearch);
            rowA.Controls.Add(btnImportCsv);
            rowA.Controls.Add(btnExportCsv);
            rowA.Controls.Add(btnAddNew);
            rowA.Controls.Add(btnDelete);

            var rowB = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true, Padding = new Padding(16, 4, 8, 4), BackColor = Color.Transparent
            };
            // The device actions sit on a second wrapping row, below the search box and the CSV
            // and record actions.
            rowB.Controls.Add(btnPushToDevice);
            rowB.Controls.Add(btnPullFromDevice);
            rowB.Controls.Add(btnDeviceSync);
            rowB.Controls.Add(btnRefresh);

            lblCount = new Label
            {
                Dock = DockStyle.Bottom, Height = 25,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.TextMuted,
                Font = new Font("Segoe UI", 8F),
                Padding = new Padding(8, 0, 0, 0)
            };

            // ── GRID ──────────────────────────────
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Theme.GridHeaderDark,
                    ForeColor = Theme.GridHeaderText,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    SelectionBackColor = Theme.GridHeaderDark,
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
            UiKit.ScaleGridChrome(grid, S, 34, 40);
            // The column Names are the keys that the painting handlers and the width setup look
            // up. The Add order fixes the cell order that LoadEmployees passes to Rows.Add, so the
            // two must change together.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "SlNo",         HeaderText = "Sl.",          MinimumWidth = 36 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EmpCode",      HeaderText = "Employee ID",  MinimumWidth = 75 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EmployeeName", HeaderText = "Name",          MinimumWidth = 110 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Department",   HeaderText = "Department",    MinimumWidth = 100 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Designation",  HeaderText = "Designation",   MinimumWidth = 100 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Devices",      HeaderText = "Enrolled On",  MinimumWidth = 130 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Credentials",  HeaderText = "Credentials",  MinimumWidth = 80 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Role",         HeaderText = "Role",          MinimumWidth = 60 });
            // Per-column auto sizing is turned off first so the fixed widths below stick. Four
            // text columns are then switched back to Fill.
            foreach (DataGridViewColumn c in grid.Columns)
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns["SlNo"].Width       = (int)(40 * S);
            grid.Columns["EmpCode"].Width    = (int)(90 * S);
            grid.Columns["Credentials"].Width = (int)(95 * S);
            grid.Columns["Role"].Width       = (int)(70 * S);
            // Fill columns share the leftover width by FillWeight 35:25:25:15. With 500px to
            // spare, Name gets 175px, Department and Designation get 125px each and Enrolled On
            // gets 75px. None goes below its MinimumWidth.
            grid.Columns["EmployeeName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["EmployeeName"].FillWeight    = 35;
            grid.Columns["EmployeeName"].MinimumWidth  = (int)(110 * S);
            grid.Columns["Department"].AutoSizeMode    = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["Department"].FillWeight      = 25;
            grid.Columns["Department"].MinimumWidth    = (int)(90 * S);
            grid.Columns["Designation"].AutoSizeMode   = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["Designation"].FillWeight     = 25;
            grid.Columns["Designation"].MinimumWidth   = (int)(90 * S);
            grid.Columns["Devices"].AutoSizeMode       = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["Devices"].FillWeight         = 15;
            grid.Columns["Devices"].MinimumWidth       = (int)(90 * S);
            // With no sorting, row indexes stay aligned with _employees. The delete, push and
            // profile handlers index _employees by row index.
            foreach (DataGridViewColumn c in grid.Columns)
                c.SortMode = DataGridViewColumnSortMode.NotSortable;

            // WinForms docks controls from the last added to the first. So header takes the top
            // edge, then stats, rowA and rowB stack below it, lblCount takes the bottom, and the
            // grid card fills what remains. Changing this Add order changes the layout.
            Controls.Add(UiKit.WrapInCard(grid, DockStyle.Fill, 0, 16, 6));
            Controls.Add(lblCount);
            Controls.Add(rowB);
            Controls.Add(rowA);
            Controls.Add(statsPanel);
            Controls.Add(header);

            btnImportCsv.Click += BtnImportCsv_Click;
            btnExportCsv.Click += BtnExportCsv_Click;
            btnAddNew.Click += BtnAddNew_Click;
            btnDelete.Click += BtnDelete_Click;
            btnPushToDevice.Click += BtnPushToDevice_Click;
            btnPullFromDevice.Click += BtnPullFromDevice_Click;
            btnDeviceSync.Click += BtnDeviceSync_Click;
            // Refresh and search both reload with the current search text, so a filter the user
            // has typed survives a refresh.
            btnRefresh.Click += (s, e) => LoadEmployees(txtSearch.Text);
            txtSearch.TextChanged += (s, e) => LoadEmployees(txtSearch.Text);
            // A double-click opens the read-only profile through EditSelectedRow.
            grid.CellDoubleClick += Grid_CellDoubleClick;

            UiKit.ApplyHeaderPainting(grid);
            // Both CellPainting handlers run for every cell, and each returns early for columns it
            // does not own. Devices is painted as chips; Department, Designation and Role are
            // painted as badges.
            grid.CellPainting  += Grid_DevicesCellPainting;
            grid.CellPainting  += Grid_BadgeCellPainting;

            // Dark red badge dot drawn on top of Device Sync button when issues exist
            btnDeviceSync.Paint += (s, pe) =>
            {
                // The Paint handler runs after the button draws itself, so the dot overlays the
                // button face, and only while _hasSyncIssues is true.
                if (!_hasSyncIssues) return;
                var g = pe.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The dot is 11px wide and sits 4px from the top-right corner. The white ellipse
                // is 1px larger on each side, which gives the dot a ring. On a 120px-wide button
                // bx is 105.
                int bw = 11, bx = btnDeviceSync.Width - bw - 4, by = 4;
                g.FillEllipse(Brushes.White, bx - 1, by - 1, bw + 2, bw + 2);
                using (var brush = new SolidBrush(Theme.Danger))
                    g.FillEllipse(brush, bx, by, bw, bw);
            };

        }

        /// <summary>
        /// Paints the Enrolled On cell as a row of rounded chips, one per comma-separated device
        /// name built by LoadEmployees.
        /// </summary>
        private void Grid_DevicesCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "Devices") return;

            // Paints the background, border, focus and selection but not the cell text. The chips
            // are drawn below, and setting e.Handled then stops the grid's default text rendering.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border |
                                  DataGridViewPaintParts.Focus | DataGridViewPaintParts.SelectionBackground);

            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            string raw = e.Value?.ToString() ?? "";
            // An empty value means the employee was found in no device snapshot, so the cell shows
            // a faded dash instead of chips.
            if (string.IsNullOrEmpty(raw))
            {
                TextRenderer.DrawText(g, "—", e.CellStyle.Font,
                    new Rectangle(e.CellBounds.X + 10, e.CellBounds.Y, 14, e.CellBounds.Height),
                    Color.FromArgb(180, 190, 205),
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
                e.Handled = true;
                return;
            }

            // The chip colours change on selection so the chips stay readable over the selection
            // background.
            bool isSelected = (e.State & DataGridViewElementStates.Selected) != 0;
            var chipBg   = isSelected ? Color.FromArgb(178, 150, 225) : Color.FromArgb(219, 234, 254);
            var chipFg   = isSelected ? Color.FromArgb(46, 37, 65) : Color.FromArgb(30, 64, 175);
            using var chipBrush = new SolidBrush(chipBg);
            using var chipFont = new Font("Segoe UI", 7.5F);

            // Chips start 8px into the cell and must end 4px before its right edge. Each is 18px
            // tall and vertically centred.
            float x     = e.CellBounds.X + 8f;
            float maxX  = e.CellBounds.Right - 4f;
            float chipH = 18f;
            float chipY = e.CellBounds.Y + (e.CellBounds.Height - chipH) / 2f;

            foreach (var dev in raw.Split(','))
            {
                var name = dev.Trim();
                // Doubled or trailing commas produce empty pieces, and these are skipped.
                if (name.Length == 0) continue;
                // A chip's width is the text width plus 6px of padding on each side. In a 150px
                // cell at X = 0, maxX is 146. Chips 50px wide land at 8 and then at 63 (after a
                // 5px gap). A third chip would end at 168, so only two show, and the rest are
                // dropped without any marker.
                float chipW = TextRenderer.MeasureText(g, name, chipFont).Width + 12f;
                if (x + chipW > maxX) break;  // no room for more chips in this cell

                // A radius of 9 is half the 18px height, so each chip's ends are full semicircles.
                using var path = ChipPath(x, chipY, chipW, chipH, 9f);
                g.FillPath(chipBrush, path);
                TextRenderer.DrawText(g, name, chipFont,
                    new Rectangle((int)x, (int)chipY, (int)chipW, (int)chipH),
                    chipFg,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                x += chipW + 5f;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Builds a closed rounded-rectangle path from four corner arcs of diameter 2r, going
        /// clockwise from the top-left. The caller owns the returned path and disposes it, as the
        /// using in the chip loop does.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath ChipPath(float x, float y, float w, float h, float r)
        {
            float d = r * 2f;
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            p.AddArc(x,         y,         d, d, 180, 90);
            p.AddArc(x + w - d, y,         d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d,   0, 90);
            p.AddArc(x,         y + h - d, d, d,  90, 90);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Draws Department, Designation and Role values as coloured badges through
        /// UiKit.DrawCellBadge. Role badges get their own colours; the other two share one scheme.
        /// </summary>
        private void Grid_BadgeCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var colName = grid.Columns[e.ColumnIndex].Name;
            if (colName != "Department" && colName != "Designation" && colName != "Role") return;

            var text = e.Value?.ToString();
            // Returns without setting e.Handled, so blank cells in these columns are painted
            // normally by the grid.
            if (string.IsNullOrWhiteSpace(text)) return;

            Color bg, fg;
            if (colName == "Role")
            {
                // Purple accent for roles
                bg = Color.FromArgb(232, 222, 255);
                fg = Color.FromArgb(82, 0, 184);
            }
            else
            {
                // Light-grey chip — distinguishes badge from plain white data rows
                bg = Color.FromArgb(240, 237, 248);
                fg = Color.FromArgb(107, 97, 130);
            }

            UiKit.DrawCellBadge(e, text, bg, fg);
        }

        /// <summary>
        /// The filled button style: white text on the given colour, auto width with 10px side
        /// padding, and a fixed 30px height.
        /// </summary>
        private RoundedButton MakeButton(string text, Color color) => new RoundedButton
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

        /// <summary>
        /// The outline variant: a white face, with the text and a 1px border in the accent colour.
        /// </summary>
        private RoundedButton MakeGhostButton(string text, Color accentColor) => new RoundedButton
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
        /// Maps device privilege codes to labels. 0 and any value not listed show as User.
        /// </summary>
        private static string PrivLabel(int privilege) => privilege switch { 1=>"Admin", 2=>"Enroll Mgr", 3=>"Setup Mgr", _=>"User" };

        /// <summary>
        /// Rebuilds the grid from DbManager.GetEmployees(filter) and overlays two snapshot lookups
        /// on each employee. The row order it produces is what every row-index lookup in this class
        /// relies on.
        /// </summary>
        private void LoadEmployees(string filter = "")
        {
            _employees = DbManager.GetEmployees(filter);
            grid.Rows.Clear();

            // Device snapshot is the source of truth for which devices a user is on.
            Dictionary<string, List<string>> allDeviceNames = new(StringComparer.OrdinalIgnoreCase);
            // If the snapshot read fails, the dictionary stays empty. The page still lists
            // employees, only with blank Enrolled On cells.
            try { allDeviceNames = DbManager.GetAllEmployeeDeviceNamesSnapshot(); } catch { }

            // Credentials + privilege from the local snapshot
            Dictionary<string, (string CredTypes, int Privilege)> credMap = new(StringComparer.OrdinalIgnoreCase);
            // If this read fails, credMap stays empty and every row falls back to the local Card
            // and PW values further down.
            try { credMap = DbManager.GetEmployeeCredentialInfo(); } catch { }

            int sl = 1;
            foreach (var emp in _employees)
            {
                // Snapshot lookup: try EmpCode first, fall back to BiometricId
                List<string>? devNames = null;
                // TryGetValue sets devNames to null on a miss. So the second lookup, by
                // BiometricId, happens only when EmpCode finds nothing and BiometricId is not
                // empty.
                if (!allDeviceNames.TryGetValue(emp.EmpCode ?? "", out devNames))
                    if (!string.IsNullOrEmpty(emp.BiometricId))
                        allDeviceNames.TryGetValue(emp.BiometricId, out devNames);
                // The names are joined with a comma and no space, and Grid_DevicesCellPainting
                // splits on that comma.
                string devDisplay = devNames != null && devNames.Count > 0
                    ? string.Join(",", devNames) : "";

                // Snapshot-first credentials and privilege
                string credKey = !string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
                // A missing key leaves credInfo as the default tuple (CredTypes null, Privilege 0).
                // When the first key finds no credentials, EmpCode is tried, so an employee
                // recorded under either identity is matched.
                credMap.TryGetValue(credKey ?? "", out var credInfo);
                if (string.IsNullOrEmpty(credInfo.CredTypes) && !string.IsNullOrEmpty(emp.EmpCode))
                    credMap.TryGetValue(emp.EmpCode, out credInfo);

                string credDisplay = credInfo.CredTypes ?? "";
                // Role is shown only when credentials exist. An employee with no credentials
                // therefore shows a blank Role rather than User.
                string roleDisplay = string.IsNullOrEmpty(credDisplay) ? "" : PrivLabel(credInfo.Privilege);

                // If snapshot has no credentials yet (never pulled from device), fall back to
                // what's in our local SQLite so the UI reflects what will be pushed.
                if (string.IsNullOrEmpty(credDisplay))
                {
                    // Example: a CardNo and a password give "Card,PW" with the role User. With
                    // neither, Credentials and Role both stay blank.
                    var credParts = new List<string>();
                    if (!string.IsNullOrEmpty(emp.CardNo))   credParts.Add("Card");
                    if (!string.IsNullOrEmpty(emp.Password)) credParts.Add("PW");
                    if (credParts.Count > 0)
                    {
                        credDisplay = string.Join(",", credParts);
                        roleDisplay = PrivLabel(0); // 0 = User (we don't store privilege locally yet)
                    }
                }

                // sl numbers the rows from 1 in display order. It restarts on every reload, so it
                // is not a stable identifier for an employee.
                int idx = grid.Rows.Add(sl++, emp.EmpCode, emp.EmployeeName, emp.Department, emp.Designation,
                               devDisplay, credDisplay, roleDisplay);
                // Any IsActive value other than 1 greys out the whole row.
                if (emp.IsActive != 1)
                {
                    grid.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(160, 160, 170);
                    grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(238, 240, 244);
                }
            }

            // This count reflects the filtered list, while RefreshSummary shows database-wide
            // totals.
            lblCount.Text = $"  Showing {_employees.Count} employee(s)";
            RefreshSummary();
        }

        /// <summary>
        /// Reads the total and active counts straight from the database and derives inactive from
        /// them; for example, 120 total and 97 active show 23 inactive. Any exception shows "?" in
        /// all three pills.
        /// </summary>
        private void RefreshSummary()
        {
            try
            {
                int total = DbManager.GetEmployeeCount();
                int active = DbManager.GetActiveEmployeeCount();
                int inactive = total - active;
                _lblStatTotal.Text = total.ToString();
                _lblStatActive.Text = active.ToString();
                _lblStatInactive.Text = inactive.ToString();
            }
            catch
            {
                _lblStatTotal.Text = _lblStatActive.Text = _lblStatInactive.Text = "?";
            }
        }

        // ── ADD / EDIT EMPLOYEE ────────────────────────────────
        private void BtnAddNew_Click(object? sender, EventArgs e)
        {
            // Passing null opens the edit dialog in add mode. On OK, its Result and
            // SelectedDevices are saved.
            using var dlg = new frmEmployeeEdit(null);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    // The upsert runs before the device-access save, because the access list is
                    // keyed by the EmpCode just written. If either call throws, the error is shown
                    // and the reload is skipped.
                    DbManager.UpsertEmployee(dlg.Result);
                    DbManager.SaveEmployeeDeviceAccess(dlg.Result.EmpCode, dlg.SelectedDevices);
                    LoadEmployees(txtSearch.Text);
                    _main.RefreshCounts();
                    _main.SetStatus($"Employee '{dlg.Result.EmployeeName}' added.");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to save employee:\n{ex.Message}", "Save Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void BtnEdit_Click(object? sender, EventArgs e) => EditSelectedRow();

        /// <summary>
        /// Header double-clicks (row -1) are ignored. Any body row opens the profile of the first
        /// selected row.
        /// </summary>
        private void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            EditSelectedRow();
        }

        /// <summary>
        /// Edit requests open the profile dialog, and an OK result from it triggers a reload.
        /// </summary>
        private void EditSelectedRow() => ViewSelectedRowProfile();

        /// <summary>Shows a read-only profile card for the selected employee.</summary>
        private void ViewSelectedRowProfile()
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("Please select an employee to view profile.", "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // SelectedRows[0] is used even when several rows are selected. The bounds check covers
            // a grid that is out of step with _employees.
            int idx = grid.SelectedRows[0].Index;
            if (idx < 0 || idx >= _employees.Count) return;

            var emp = _employees[idx];
            using var dlg = new frmEmployeeProfile(emp);
            // Only OK triggers a reload; cancelling leaves the grid as it was.
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // Reload so the grid reflects any changes (e.g. CardNo updated)
                LoadEmployees(txtSearch.Text);
                _main.RefreshCounts();
            }
        }

        // ── IMPORT CSV ─────────────────────────────────────────
        private void BtnImportCsv_Click(object? sender, EventArgs e)
        {
            // The dialog starts on the Desktop, and its filter still allows any file type.
            using var ofd = new OpenFileDialog
            {
                Title = "Select Employee CSV File",
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            if (ofd.ShowDialog() != DialogResult.OK) return;

            try
            {
                // Read and parse failures reach the outer catch. Per-row database failures are
                // counted below and do not stop the import.
                var imported = ParseEmployeeCsv(ofd.FileName);
                if (imported.Count == 0)
                {
                    MessageBox.Show("No employee records found in the file.\nMake sure the CSV has a header row.",
                        "No Data", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var confirm = MessageBox.Show(
                    $"Found {imported.Count} employee(s) in the file.\n\nImport now? Existing employees with same code will be updated.",
                    "Confirm Import", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (confirm != DialogResult.Yes) return;

                int success = 0, errors = 0;
                var errList = new System.Text.StringBuilder();

                // Each row goes to DbManager.UpsertEmployee on its own. A row that throws is
                // recorded in errList, and the remaining rows continue.
                foreach (var emp in imported)
                {
                    try
                    {
                        // ParseEmployeeCsv keeps rows that have only a name. Those rows are
                        // rejected here and reported as skipped.
                        if (string.IsNullOrWhiteSpace(emp.EmpCode))
                        {
                            errors++;
                            errList.AppendLine($"Skipped: empty EmpCode for '{emp.EmployeeName}'");
                            continue;
                        }
                        DbManager.UpsertEmployee(emp);
                        success++;
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        errList.AppendLine($"Error for {emp.EmpCode}: {ex.Message}");
                    }
                }

                // Reloads without a filter argument, so the grid lists all employees even if the
                // search box still holds text.
                LoadEmployees();
                _main.RefreshCounts();
                _main.SetStatus($"CSV Import complete: {success} imported, {errors} errors");

                string msg = $"Import complete!\n\nImported: {success}\nErrors: {errors}";
                // Error details are appended only when there were errors, and the message box
                // shows every collected line.
                if (errors > 0) msg += $"\n\nDetails:\n{errList}";
                MessageBox.Show(msg, "Import Result",
                    MessageBoxButtons.OK, errors > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to read CSV file:\n{ex.Message}", "Import Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Maps columns by header name rather than by position, so columns can appear in any order
        /// and unknown columns are ignored. Returns an empty list when the file has fewer than two
        /// lines, i.e. no data rows after the header.
        /// </summary>
        private List<Employee> ParseEmployeeCsv(string filePath)
        {
            var list = new List<Employee>();
            var lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
            if (lines.Length < 2) return list;

            // Parse header to map column names to indices
            var headers = SplitCsvLine(lines[0]);
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Header names are trimmed and matched ignoring case. If a name repeats, the later
            // column wins, because the assignment overwrites the earlier index.
            for (int i = 0; i < headers.Length; i++)
                colMap[headers[i].Trim()] = i;

            for (int lineIdx = 1; lineIdx < lines.Length; lineIdx++)
            {
                var line = lines[lineIdx];
                // Blank lines anywhere after the header are skipped.
                if (string.IsNullOrWhiteSpace(line)) continue;

                var cols = SplitCsvLine(line);

                // Fields absent from the header come back as empty strings from GetCol. Password
                // and EnrollNumber are not read from the file. IsActive becomes 0 only for the
                // exact text "0"; blank, "1", "false" or a missing column all import as active.
                var emp = new Employee
                {
                    EmployeeName       = GetCol(cols, colMap, "EmployeeName"),
                    FatherName         = GetCol(cols, colMap, "FatherName"),
                    EmpCode            = GetCol(cols, colMap, "EmpCode"),
                    CardNo             = GetCol(cols, colMap, "CardNo"),
                    ProximityCardNo    = GetCol(cols, colMap, "ProximityCardNo"),
                    EmailID            = GetCol(cols, colMap, "EmailID"),
                    PhoneNo            = GetCol(cols, colMap, "PhoneNo"),
                    MobileNo           = GetCol(cols, colMap, "MobileNo"),
                    Department         = GetCol(cols, colMap, "Department"),
                    Designation        = GetCol(cols, colMap, "Designation"),
                    CompanyName        = GetCol(cols, colMap, "CompanyName"),
                    OfficeTimePolicy   = GetCol(cols, colMap, "OfficeTimePolicy"),
                    DateOfBirth        = GetCol(cols, colMap, "DateOfBirth"),
                    DateOfJoin         = GetCol(cols, colMap, "DateOfJoin"),
                    ShiftCode          = GetCol(cols, colMap, "ShiftCode"),
                    WeeklyOff          = GetCol(cols, colMap, "WeeklyOff"),
                    BiometricId        = GetCol(cols, colMap, "BiometricId"),
                    FirstWeeklyOff     = GetCol(cols, colMap, "FirstWeeklyOff"),
                    SecondWeeklyOff    = GetCol(cols, colMap, "SecondWeeklyOff"),
                    ValidityStart      = GetCol(cols, colMap, "ValidityStart"),
                    ValidityEnd        = GetCol(cols, colMap, "ValidityEnd"),
                    IsActive           = GetCol(cols, colMap, "IsActive") == "0" ? 0 : 1,
                };

                // Fallback: try "Empcode" if "EmpCode" missing
                if (string.IsNullOrEmpty(emp.EmpCode))
                    emp.EmpCode = GetCol(cols, colMap, "Empcode");

                // A row is kept if it has an EmpCode or a name. The import loop later rejects the
                // rows that have only a name.
                if (!string.IsNullOrWhiteSpace(emp.EmpCode) || !string.IsNullOrWhiteSpace(emp.EmployeeName))
                    list.Add(emp);
            }

            return list;
        }

        /// <summary>
        /// Returns the trimmed cell. It returns an empty string when the header lacks the name or
        /// the row is too short; for example, a row with 3 cells asked for column index 5.
        /// </summary>
        private string GetCol(string[] cols, Dictionary<string, int> map, string name)
        {
            return map.TryGetValue(name, out int idx) && idx < cols.Length ? cols[idx].Trim() : "";
        }

        /// <summary>
        /// Splits one line on commas that are outside double quotes. Example: a,"b, c",d gives the
        /// three fields a, "b, c" and d. A line ending in a comma gives a trailing empty field, and
        /// an empty string gives one empty field.
        /// </summary>
        private string[] SplitCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            var current = new System.Text.StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Inside quotes a doubled quote is one quote character, as Q writes it; any other
                // quote character toggles quoted mode and is not copied into the field.
                if (c == '"' && inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append(c); i++; continue; }
                if (c == '"') { inQuotes = !inQuotes; continue; }
                if (c == ',' && !inQuotes) { result.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }
            // The last field is added after the loop, because no comma follows it.
            result.Add(current.ToString());
            return result.ToArray();
        }

        // ── EXPORT CSV ─────────────────────────────────────────
        private void BtnExportCsv_Click(object? sender, EventArgs e)
        {
            // The default file name carries today's date in yyyyMMdd form.
            using var sfd = new SaveFileDialog
            {
                Title = "Export Employees",
                Filter = "CSV Files (*.csv)|*.csv",
                FileName = $"Employees_{DateTime.Now:yyyyMMdd}.csv"
            };

            if (sfd.ShowDialog() != DialogResult.OK) return;

            var sb = new System.Text.StringBuilder();
            // The header names match those ParseEmployeeCsv looks up, so an exported file can be
            // imported again. IsActive is written unquoted, as its number.
            sb.AppendLine("EmpCode,BiometricId,EmployeeName,FatherName,CardNo,Department,Designation,CompanyName,PhoneNo,MobileNo,EmailID,DateOfBirth,DateOfJoin,ShiftCode,WeeklyOff,FirstWeeklyOff,SecondWeeklyOff,ValidityStart,ValidityEnd,IsActive");

            // Exports _employees, i.e. only the rows the current search shows, in grid order.
            foreach (var emp in _employees)
            {
                sb.AppendLine($"{Q(emp.EmpCode)},{Q(emp.BiometricId)},{Q(emp.EmployeeName)},{Q(emp.FatherName)}," +
                    $"{Q(emp.CardNo)},{Q(emp.Department)},{Q(emp.Designation)},{Q(emp.CompanyName)},{Q(emp.PhoneNo)}," +
                    $"{Q(emp.MobileNo)},{Q(emp.EmailID)},{Q(emp.DateOfBirth)},{Q(emp.DateOfJoin)},{Q(emp.ShiftCode)}," +
                    $"{Q(emp.WeeklyOff)},{Q(emp.FirstWeeklyOff)},{Q(emp.SecondWeeklyOff)},{Q(emp.ValidityStart)}," +
                    $"{Q(emp.ValidityEnd)},{emp.IsActive}");
            }

            // WriteAllText replaces any existing file at that path with the new UTF-8 content; a
            // file that cannot be written is reported instead.
            try { File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8); }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to write CSV file:\n{ex.Message}", "Export Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _main.SetStatus($"Exported {_employees.Count} employees to {Path.GetFileName(sfd.FileName)}");
            MessageBox.Show($"Exported {_employees.Count} employees successfully.", "Export Done",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Wraps every value in double quotes and doubles any embedded quotes; null becomes an
        /// empty quoted field. Example: ab"c becomes "ab""c".
        /// </summary>
        private string Q(string? s) => $"\"{(s ?? "").Replace("\"", "\"\"")}\"";

        // ── DELETE ─────────────────────────────────────────────
        private void BtnDelete_Click(object? sender, EventArgs e)
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("Select at least one employee to delete.", "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Collect unique employees by row index
            var toDelete = new List<Employee>();
            // The SortedSet removes duplicate rows and orders the employees by row index, which is
            // also the order of the confirmation list.
            var seenIdx = new SortedSet<int>();
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                if (row.Index >= 0 && row.Index < _employees.Count)
                    seenIdx.Add(row.Index);
            }
            foreach (int i in seenIdx)
                toDelete.Add(_employees[i]);
            if (toDelete.Count == 0) return;

            // Known devices
            List<AttendanceManager.Models.Device> connectedDevs;
            // If devices cannot be loaded, every enrolled machine number is later reported as an
            // offline "Device #n".
            try { connectedDevs = DbManager.GetDevices(); }
            catch { connectedDevs = new List<AttendanceManager.Models.Device>(); }

            // ToDictionary throws if two devices share a MachineNumber.
            var devLookup = connectedDevs.ToDictionary(d => d.MachineNumber);

            // Union of all devices any selected employee is enrolled on
            var allEnrolled = new HashSet<int>();
            // Merges two sources for each employee: the saved access list, and the machine numbers
            // returned for the employee's EmpCode and BiometricId. A device counts if either
            // source lists it.
            foreach (var emp in toDelete)
            {
                foreach (int mn in DbManager.GetEmployeeDeviceAccess(emp.EmpCode))
                    allEnrolled.Add(mn);
                foreach (int mn in DbManager.GetEmployeeCurrentDeviceMachineNumbers(emp.EmpCode, emp.BiometricId ?? ""))
                    allEnrolled.Add(mn);
            }

            var liveDevices = new List<AttendanceManager.Models.Device>();
            var offlineDeviceNames = new List<string>();
            foreach (int mn in allEnrolled)
            {
                bool online = false;
                // Each machine is probed live, and an exception from the SDK counts as offline.
                try { online = sbxpc.SBXPCDLL.GetDeviceStatus(mn, 1, out _); } catch { }
                // A machine number with no Device record is listed as "Device #n" under offline,
                // even if it answers, because there is no record to act on.
                if (devLookup.TryGetValue(mn, out var knownDev))
                {
                    if (online) liveDevices.Add(knownDev);
                    else        offlineDeviceNames.Add(knownDev.DeviceName);
                }
                else
                {
                    offlineDeviceNames.Add($"Device #{mn}");
                }
            }

            // Build confirmation message
            var msg = new System.Text.StringBuilder();
            msg.AppendLine($"Delete {toDelete.Count} employee(s)?");
            msg.AppendLine();
            foreach (var emp in toDelete)
                msg.AppendLine($"  • {emp.EmployeeName}  (ID: {emp.EmpCode})");

            if (liveDevices.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine("Will be unenrolled from connected device(s):");
                foreach (var d in liveDevices)
                    msg.AppendLine($"  • {d.DeviceName}");
            }
            if (offlineDeviceNames.Count > 0)
            {
                msg.AppendLine();
                msg.AppendLine("Offline — must be removed manually from device(s):");
                foreach (var n in offlineDeviceNames)
                    msg.AppendLine($"  • {n}");
            }
            // With no enrolled machines, the dialog says so instead of listing devices.
            if (allEnrolled.Count == 0)
            {
                msg.AppendLine();
                msg.AppendLine("(Not enrolled on any devices)");
            }

            msg.AppendLine();
            msg.AppendLine("This cannot be undone.");

            var confirm = MessageBox.Show(msg.ToString(), "Confirm Delete",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;

            // Delete from each live device (for all selected employees)
            int[] credTypes = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 14, 15 };
            // Every listed credential type is deleted for every selected employee, with the
            // numbers passed to DeleteEnrollData as they stand. A failure on one type is ignored,
            // so the remaining types and employees are still tried.
            foreach (var dev in liveDevices)
            {
                // The device is disabled around the deletions and re-enabled in finally, so it is
                // re-enabled even if the loop throws.
                sbxpc.SBXPCDLL.EnableDevice(dev.MachineNumber, 0);
                try
                {
                    // Employees without a positive EnrollNumber have no device identity and are
                    // removed only locally.
                    foreach (var emp in toDelete)
                        if (emp.EnrollNumber > 0)
                            foreach (int ct in credTypes)
                                try { sbxpc.SBXPCDLL.DeleteEnrollData(dev.MachineNumber, emp.EnrollNumber, dev.MachineNumber, ct); } catch { }
                }
                finally { sbxpc.SBXPCDLL.EnableDevice(dev.MachineNumber, 1); }
            }

            // Remove locally
            foreach (var emp in toDelete)
            {
                // Local removal runs for every selected employee, whatever happened on the devices
                // and including offline ones. It clears the master record, the snapshot row keyed
                // by BiometricId or EmpCode, and the device-access list.
                DbManager.DeleteEmployee(emp.EmpCode);
                DbManager.DeleteEmployeeFromSnapshot(!string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode);
                DbManager.SaveEmployeeDeviceAccess(emp.EmpCode, new List<int>());
            }

            LoadEmployees(txtSearch.Text);
            _main.RefreshCounts();
            _main.SetStatus($"{toDelete.Count} employee(s) deleted.");
        }

        // ── PUSH TO DEVICE ─────────────────────────────────────
        private void BtnPushToDevice_Click(object? sender, EventArgs e)
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("No employees are currently selected.\n\n" +
                    "Please select one or more employees from the list before pushing to a device.\n\n" +
                    "Tip: Use Ctrl+Click to select individual employees, or Ctrl+A to select all visible employees.",
                    "No Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Resolve unique employees by row index (multi-select safe)
            var rowIndices = new SortedSet<int>();
            foreach (DataGridViewRow row in grid.SelectedRows)
            {
                if (row.Index >= 0 && row.Index < _employees.Count)
                    rowIndices.Add(row.Index);
            }
            // Employees without a positive EnrollNumber are dropped without notice when others
            // remain. The message below appears only when none of the selection qualifies.
            var toAdd = rowIndices.Select(i => _employees[i]).Where(emp => emp.EnrollNumber > 0).ToList();

            if (toAdd.Count == 0)
            {
                MessageBox.Show("The selected employee(s) do not have a valid Enroll Number assigned.\n\n" +
                    "Please assign an Enroll Number to each employee before pushing to a device.",
                    "Invalid Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            List<AttendanceManager.Models.Device> devices;
            try { devices = DbManager.GetDevices(); }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load device list:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Only devices that answer GetDeviceStatus right now are offered.
            var connected = new List<AttendanceManager.Models.Device>();
            foreach (var d in devices)
                if (IsDeviceMachineConnected(d.MachineNumber)) connected.Add(d);

            if (connected.Count == 0)
            {
                MessageBox.Show(
                    "No devices are currently connected.\n\n" +
                    "Steps to connect:\n" +
                    "1. Click 'Devices' in the left menu\n" +
                    "2. Select your device and click 'Connect'\n" +
                    "3. Return here and try again.",
                    "No Device Connected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool pushAll = false;
            // A single connected device is used without asking. With several, PickDevice returns a
            // device, returns null on cancel, or sets pushAll.
            AttendanceManager.Models.Device? dev = connected.Count == 1
                ? connected[0]
                : PickDevice(connected, "Push Employees to Device", "Push to Selected",
                             "Select a connected device to upload employees to:",
                             Color.FromArgb(23, 162, 184), out pushAll, showPushAll: true);

            // pushAll is checked first because the Push to All button closes the picker with
            // Cancel, so dev is null in that case too.
            if (pushAll) { PushToAllDevices(connected, toAdd); return; }
            if (dev == null) return;

            int machineNum = dev.MachineNumber;

            var confirmMsg =
                $"Push {toAdd.Count} selected employee(s) to '{dev.DeviceName}' (#{machineNum})?\n\n" +
                $"No users will be deleted from the device.";

            if (MessageBox.Show(confirmMsg, "Push to Device", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // ── Determine destination model for fingerprint compatibility checking ──────
            _ = sbxpc.SBXPCDLL.GetProductCode(machineNum, out string dstModel);
            // The destination counts as P40 when its product code contains "P40" in any letter
            // case. An empty code counts as non-P40.
            bool dstIsP40 = (dstModel ?? "").Contains("P40", StringComparison.OrdinalIgnoreCase);

            _ = sbxpc.SBXPCDLL.GetSerialNumber(machineNum, out string deviceSerial);
            deviceSerial = (deviceSerial ?? "").Trim();
            // When the SDK returns no serial, the machine number as text becomes the snapshot
            // serial; for example, machine 3 becomes "3".
            if (string.IsNullOrEmpty(deviceSerial)) deviceSerial = machineNum.ToString();

            string fpStoreRoot = System.IO.Path.Combine(DbManager.AppDataDir, "fp_store");
            bool   hasAnyFp;
            bool   p40Conflict;
            // Chooses which fp_store subfolder supplies templates for this destination. Null means
            // no fingerprints are pushed.
            string? fpSourceDir = SelectFpSourceDir(
                fpStoreRoot, dstModel ?? "", dstIsP40, out hasAnyFp, out p40Conflict);

            // The notice appears only when fingerprint stores exist but none suits the
            // destination. The push still continues without fingerprints.
            if (hasAnyFp && fpSourceDir == null && p40Conflict)
            {
                MessageBox.Show(
                    dstIsP40
                        ? $"No fingerprint templates from a P40 device were found in the local store.\n\n" +
                          $"Fingerprint data collected from non-P40 devices is not compatible with the P40 " +
                          $"sensor. Employees must re-enroll fingerprints directly on the {dstModel} device.\n\n" +
                          $"Name and card credentials will still be pushed."
                        : $"Fingerprint templates in the local store were captured from a P40 device.\n\n" +
                          $"P40 fingerprint data uses a proprietary sensor format exclusive to P40 hardware " +
                          $"and cannot be transferred to {dstModel}.\n\n" +
                          $"Name and card credentials will still be pushed. Employees must re-enroll " +
                          $"fingerprints directly on the destination device.",
                    "Fingerprint Compatibility Notice", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // EnableDevice(machineNum, 0) disables the terminal for the writes. If that call
            // fails, nothing has been written yet, so the handler stops here.
            if (!sbxpc.SBXPCDLL.EnableDevice(machineNum, 0))
            {
                MessageBox.Show($"Device '{dev.DeviceName}' (#{machineNum}) did not respond to EnableDevice command.\n\n" +
                    $"The device may have disconnected. Please go to Devices tab and reconnect.", "Device Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Collects every positive enroll number on the device. On a read failure the device is
            // re-enabled before returning.
            var deviceEnrollNumbers = new HashSet<int>();
            try
            {
                if (sbxpc.SBXPCDLL.ReadAllUserID(machineNum))
                    while (sbxpc.SBXPCDLL.GetAllUserID(machineNum, out int de, out _, out _, out _, out _))
                        if (de > 0) deviceEnrollNumbers.Add(de);
            }
            catch (Exception ex)
            {
                sbxpc.SBXPCDLL.EnableDevice(machineNum, 1);
                MessageBox.Show($"Failed to read device user list:\n{ex.Message}", "Sync Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The known numbers are all database employees plus the push list, so pushing an
            // employee who is already on the device is allowed.
            var knownEnrollNumbers = new HashSet<int>();
            foreach (var emp in DbManager.GetEmployees(""))
                if (emp.EnrollNumber > 0) knownEnrollNumbers.Add(emp.EnrollNumber);
            foreach (var emp in toAdd)
                if (emp.EnrollNumber > 0) knownEnrollNumbers.Add(emp.EnrollNumber);

            // Any enroll number on the device that the software does not know aborts the whole
            // push, leaving the device untouched. Up to 10 IDs are listed; for example, 12 unknown
            // IDs show the first 10 followed by "...".
            var unknownOnDevice = deviceEnrollNumbers.Where(id => !knownEnrollNumbers.Contains(id)).ToList();
            if (unknownOnDevice.Count > 0)
            {
                sbxpc.SBXPCDLL.EnableDevice(machineNum, 1);
                string idList = string.Join(", ", unknownOnDevice.Take(10));
                if (unknownOnDevice.Count > 10) idList += "...";
                MessageBox.Show(
                    $"{unknownOnDevice.Count} user(s) on '{dev.DeviceName}' are not recognized by the software:\n" +
                    $"  IDs: {idList}\n\n" +
                    "Use 'Pull from Device' to download them, then 'Device Sync' to import.\n" +
                    "After importing, retry the push.",
                    "Unrecognized Users on Device", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The progress maximum is the number of employees. The step counter is the
            // progress position and is incremented before each employee.
            var prog = new ProgressDialog($"Pushing to '{dev.DeviceName}'...", toAdd.Count);
            prog.Show();
            int okCount = 0, failCount = 0, step = 0;
            var failDetails = new System.Text.StringBuilder();

            // The credential map is loaded once for the loop; its privilege value is what gets
            // pushed.
            var pushCreds = DbManager.GetEmployeeCredentialInfo();

            foreach (var emp in toAdd)
            {
                step++;
                prog.Update(step, $"Pushing: {emp.EmpCode} — {emp.EmployeeName}...");
                Application.DoEvents();

                try
                {
                    int enrollNum = emp.EnrollNumber;
                    string credKey = !string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
                    // A missing key leaves the default tuple, so privilege becomes 0 (User).
                    pushCreds.TryGetValue(credKey, out var credInfo);
                    int privilege = credInfo.Privilege;
                    // PushOneEmployee expects a device that is already disabled. It returns false,
                    // with pushErr filled, when no credential could be written.
                    if (PushOneEmployee(machineNum, enrollNum, emp, fpSourceDir, out string pushErr, privilege))
                    {
                        okCount++;
                        // Access is granted only on success, so a failed employee keeps its
                        // previous device list.
                        DbManager.GrantDeviceAccess(emp.EmpCode, machineNum);

                        // Collect which credentials were actually written so we can record
                        // them in the snapshot.
                        var pushedCreds = new List<string>();
                        // The snapshot tags come from the employee's fields and the fingerprint
                        // source folder, not from a read-back of the device. For example, a CardNo
                        // plus any slot file from 0 to 9 gives "Card,FP", and FP is added once
                        // however many slot files exist.
                        if (!string.IsNullOrWhiteSpace(emp.CardNo))   pushedCreds.Add("Card");
                        if (!string.IsNullOrWhiteSpace(emp.Password))  pushedCreds.Add("PW");
                        if (fpSourceDir != null)
                        {
                            for (int fi = 0; fi <= 9; fi++)
                            {
                                if (System.IO.File.Exists(
                                    System.IO.Path.Combine(fpSourceDir, $"{enrollNum}_fp{fi}.dat")))
                                { pushedCreds.Add("FP"); break; }
                            }
                        }

                        // Record serial→deviceName mapping while we have both handy.
                        DbManager.RegisterDeviceSerial(deviceSerial, dev.DeviceName, machineNum);

                        // Write to device snapshot.
                        DbManager.UpsertDeviceSnapshot(
                            deviceSerial, machineNum, dev.DeviceName,
                            credKey, emp.EmployeeName,
                            emp.IsActive,
                            string.Join(",", pushedCreds),
                            privilege,
                            emp.CardNo ?? "",
                            emp.Password ?? "");
                    }
                    else
                    {
                        // Failures are collected with the employee code, name and reason for the
                        // final message.
                        failCount++;
                        failDetails.AppendLine($"{emp.EmpCode} ({emp.EmployeeName}): {pushErr}");
                    }
                }
                catch (Exception ex)
                {
                    failCount++;
                    failDetails.AppendLine($"{emp.EmpCode} ({emp.EmployeeName}): Exception — {ex.Message}");
                }
            }

            // Exceptions for each employee are caught inside the loop, so this re-enable is
            // reached once the device has been disabled.
            sbxpc.SBXPCDLL.EnableDevice(machineNum, 1);
            prog.Close();
            _main.SetStatus($"Push complete — {okCount}/{toAdd.Count} succeeded.");

            string resultMsg =
                $"Push Complete\n\n" +
                $"Successfully uploaded: {okCount}\n" +
                $"Failed: {failCount}\n" +
                $"Total selected: {toAdd.Count}";

            if (failCount > 0)
            {
                resultMsg += $"\n\nFailed employees:\n{failDetails}";
                MessageBox.Show(resultMsg, "Push Completed with Warnings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show(resultMsg, "Push Completed Successfully",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // Push selected employees to ALL connected devices.
        private void PushToAllDevices(List<AttendanceManager.Models.Device> connected,
                                       List<Employee> toAdd)
        {
            // Pushes the same employees to every connected device in turn. For each device it
            // applies the same steps as the single push: disable, unknown-user check, push and
            // snapshot. A device that fails a check is skipped and noted in the summary instead of
            // stopping the run.
            var empList = new System.Text.StringBuilder();
            foreach (var emp in toAdd)
                empList.AppendLine($"  • {emp.EmployeeName}  (ID: {emp.EmpCode})");

            var devList = new System.Text.StringBuilder();
            foreach (var dev in connected)
                devList.AppendLine($"  • {dev.DeviceName}  (ID: #{dev.MachineNumber})");

            var confirm = MessageBox.Show(
                $"Push {toAdd.Count} selected employee(s) to ALL {connected.Count} connected device(s)?\n\n" +
                $"Employees:\n{empList}" +
                $"Devices:\n{devList}" +
                $"\nNo existing users will be deleted from any device.",
                "Push All — Confirm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            // The push button stays disabled for the whole run and is re-enabled in the outer
            // finally.
            btnPushToDevice.Enabled = false;
            Application.DoEvents();

            // Resolve fp store root once (same for all devices)
            var fpStoreRoot = System.IO.Path.Combine(DbManager.AppDataDir, "fp_store");
            var pushCreds = DbManager.GetEmployeeCredentialInfo();  // loaded once, shared across all devices

            var summary = new System.Text.StringBuilder();
            int totalOk = 0, totalFail = 0, devsDone = 0;

            // One progress bar covers every device-and-employee pair; with 3 devices and 4
            // employees it runs to 12.
            var prog = new ProgressDialog($"Pushing to {connected.Count} device(s)...", connected.Count * toAdd.Count);
            prog.Show();
            int step = 0;

            try
            {
                foreach (var dev in connected)
                {
                    int machineNum = dev.MachineNumber;

                    // ── Detect destination model and serial for this device ──────────────
                    _ = sbxpc.SBXPCDLL.GetProductCode(machineNum, out string dstModel);
                    // Model, serial and fingerprint source are worked out per device, since each
                    // destination can need a different store.
                    bool dstIsP40 = (dstModel ?? "").Contains("P40", StringComparison.OrdinalIgnoreCase);

                    _ = sbxpc.SBXPCDLL.GetSerialNumber(machineNum, out string deviceSerial);
                    deviceSerial = (deviceSerial ?? "").Trim();
                    if (string.IsNullOrEmpty(deviceSerial)) deviceSerial = machineNum.ToString();

                    string? fpSourceDir = SelectFpSourceDir(
                        fpStoreRoot, dstModel ?? "", dstIsP40, out _, out _);

                    // ── Disable, check users, push all ──────────────────────────────
                    if (!sbxpc.SBXPCDLL.EnableDevice(machineNum, 0))
                    {
                        summary.AppendLine($"  • {dev.DeviceName}: could not disable device — skipped.");
                        // A skipped device still advances step by the employee count, so the bar
                        // stays aligned for later devices. Skipping the first of 3 devices with 4
                        // employees moves step from 0 to 4.
                        step += toAdd.Count;
                        continue;
                    }

                    // Build set of enrollNumbers present in the app DB and the push list;
                    // skip the device if it holds enrollNumbers that are in neither set
                    var devEnrolls = new HashSet<int>();
                    // A failed read here is ignored and leaves devEnrolls empty, so the device is
                    // then treated as holding no users.
                    try
                    {
                        if (sbxpc.SBXPCDLL.ReadAllUserID(machineNum))
                            while (sbxpc.SBXPCDLL.GetAllUserID(machineNum, out int de, out _, out _, out _, out _))
                                if (de > 0) devEnrolls.Add(de);
                    }
                    catch { }

                    // The known set is rebuilt from the database for each device.
                    var knownEnrolls = new HashSet<int>();
                    foreach (var emp in DbManager.GetEmployees(""))
                        if (emp.EnrollNumber > 0) knownEnrolls.Add(emp.EnrollNumber);
                    foreach (var emp in toAdd)
                        if (emp.EnrollNumber > 0) knownEnrolls.Add(emp.EnrollNumber);

                    // The same rule as the single push, except the device is recorded as skipped
                    // and the run moves on to the next one.
                    var unknownOnDevice = devEnrolls.Where(id => !knownEnrolls.Contains(id)).ToList();
                    if (unknownOnDevice.Count > 0)
                    {
                        sbxpc.SBXPCDLL.EnableDevice(machineNum, 1);
                        string idList = string.Join(", ", unknownOnDevice.Take(10));
                        if (unknownOnDevice.Count > 10) idList += "...";
                        summary.AppendLine($"  • {dev.DeviceName}: skipped — {unknownOnDevice.Count} unrecognized user(s) (IDs: {idList}). Use Pull → Device Sync first.");
                        step += toAdd.Count;
                        continue;
                    }

                    int devOk = 0, devFail = 0;
                    // This finally re-enables the current device even if the loop throws, before
                    // the next device starts.
                    try
                    {
                        foreach (var emp in toAdd)
                        {
                            step++;
                            prog.Update(step, $"[{dev.DeviceName}] {emp.EmpCode} — {emp.EmployeeName}...");
                            Application.DoEvents();
                            try
                            {
                                int enrollNum = emp.EnrollNumber;
                                string credKey = !string.IsNullOrEmpty(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
                                pushCreds.TryGetValue(credKey, out var credInfo);
                                int privilege = credInfo.Privilege;
                                // The failure detail is discarded; only the per-device counts are
                                // reported.
                                if (PushOneEmployee(machineNum, enrollNum, emp, fpSourceDir, out string _, privilege))
                                {
                                    devOk++;
                                    DbManager.GrantDeviceAccess(emp.EmpCode, machineNum);

                                    // Track which credentials were pushed for snapshot upsert
                                    var pCreds = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(emp.CardNo))   pCreds.Add("Card");
                                    if (!string.IsNullOrWhiteSpace(emp.Password))  pCreds.Add("PW");
                                    if (fpSourceDir != null)
                                    {
                                        for (int fi = 0; fi <= 9; fi++)
                                            if (System.IO.File.Exists(
                                                System.IO.Path.Combine(fpSourceDir, $"{enrollNum}_fp{fi}.dat")))
                                            { pCreds.Add("FP"); break; }
                                    }

                                    DbManager.RegisterDeviceSerial(deviceSerial, dev.DeviceName, machineNum);
                                    DbManager.UpsertDeviceSnapshot(
                                        deviceSerial, machineNum, dev.DeviceName,
                                        credKey, emp.EmployeeName,
                                        emp.IsActive, string.Join(",", pCreds), privilege,
                                        emp.CardNo ?? "", emp.Password ?? "");
                                }
                                else devFail++;
                            }
                            catch { devFail++; }
                        }
                    }
                    finally
                    {
                        sbxpc.SBXPCDLL.EnableDevice(machineNum, 1);
                    }

                    totalOk   += devOk;
                    totalFail += devFail;
                    devsDone++;
                    summary.AppendLine($"  • {dev.DeviceName}: {devOk} pushed, {devFail} failed.");
                }

                // The grid is reloaded once after all devices. The summary gives each device's
                // pushed and failed counts, or its skip reason.
                LoadEmployees(txtSearch.Text);
                _main.RefreshCounts();
                _main.SetStatus($"Push All done — {totalOk} push(es) across {devsDone} device(s).");
                MessageBox.Show(
                    $"Push All Complete\n\n" +
                    $"Devices processed: {devsDone}/{connected.Count}\n" +
                    $"Total pushed: {totalOk}  |  Failed: {totalFail}\n\n" +
                    summary,
                    "Push All Complete",
                    MessageBoxButtons.OK,
                    totalFail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception outside the per-employee catches lands here and ends the run for
                // the remaining devices.
                MessageBox.Show("Push All error:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                _main.SetStatus("Push All error");
            }
            finally
            {
                prog.Close();
                // Always re-enable the push button.
                btnPushToDevice.Enabled = true;
            }
        }

        // Pushes one employee to an already-disabled device.
        // Returns true on success; errorDetail is populated on failure.
        // privilege: 0=User, 1=Admin, 2=EnrollManager, 3=SetupManager.
        internal static bool PushOneEmployee(int machineNum, int enrollNum,
            AttendanceManager.Models.Employee emp, string? fpSourceDir,
            out string errorDetail, int privilege = 0)
        {
            // Credentials are written in a fixed order: card, password, then fingerprint slots,
            // then the name. anySet becomes true only through a successful credential write, and
            // that flag is the return value.
            errorDetail = "";
            // The template length in ints. Pull writes files of one flag int followed by this many
            // ints, and the read loop below expects exactly that layout.
            const int MAX_TEMPLATE = 354;
            var zeroBuf = new int[MAX_TEMPLATE];
            // A pinned all-zero buffer, shared by the slot 14 and fallback writes and freed in the
            // outer finally.
            var hZero = System.Runtime.InteropServices.GCHandle.Alloc(zeroBuf,
                System.Runtime.InteropServices.GCHandleType.Pinned);
            try
            {
                bool anySet = false;

                // ── Card ──────────────────────────────────────────────────
                int cardNo = 0;
                // The card counts only if CardNo parses as a positive Int32. "00123" becomes 123,
                // while "A12", "0" or a value above int.MaxValue go to the else branch.
                bool cardOk = !string.IsNullOrWhiteSpace(emp.CardNo) &&
                    int.TryParse(emp.CardNo, out cardNo) && cardNo > 0;

                if (cardOk)
                {
                    if (sbxpc.SBXPCDLL.SetEnrollData1(machineNum, enrollNum, 11, privilege, IntPtr.Zero, cardNo))
                        anySet = true;
                }
                else
                {
                    // Without a usable card, slot 14 is written with the zero buffer. Its result
                    // is ignored and does not set anySet.
                    sbxpc.SBXPCDLL.SetEnrollData1(machineNum, enrollNum, 14, privilege, hZero.AddrOfPinnedObject(), 0);
                }

                // ── Password ──────────────────────────────────────────────
                if (!string.IsNullOrWhiteSpace(emp.Password))
                {
                    try
                    {
                        // EncodePassword throws on a non-digit character. The catch swallows it,
                        // so that password is simply not sent.
                        int encPwd = EncodePassword(emp.Password);
                        if (encPwd > 0 &&
                            sbxpc.SBXPCDLL.SetEnrollData1(machineNum, enrollNum, 15, privilege, IntPtr.Zero, encPwd))
                            anySet = true;
                    }
                    catch { }
                }

                // ── Fingerprints — backup number 0–9 ────────
                if (!string.IsNullOrEmpty(fpSourceDir))
                {
                    // Each file <enrollNum>_fp<slot>.dat in the chosen store is written to the
                    // same slot number. Missing slots are skipped, and a damaged file only loses
                    // that one slot.
                    for (int fi = 0; fi <= 9; fi++)
                    {
                        var filePath = System.IO.Path.Combine(fpSourceDir, $"{enrollNum}_fp{fi}.dat");
                        if (!System.IO.File.Exists(filePath)) continue;
                        try
                        {
                            int[] template = new int[MAX_TEMPLATE];
                            using (var br = new System.IO.BinaryReader(System.IO.File.OpenRead(filePath)))
                            {
                                // The stored flag is read to keep the layout aligned but is not
                                // sent to the device.
                                br.ReadInt32(); // flag
                                for (int j = 0; j < MAX_TEMPLATE; j++) template[j] = br.ReadInt32();
                            }
                            // The array is pinned so the SDK can read it through a raw pointer,
                            // and it is freed in finally after the call.
                            var hTemplate = System.Runtime.InteropServices.GCHandle.Alloc(template,
                                System.Runtime.InteropServices.GCHandleType.Pinned);
                            try
                            {
                                if (sbxpc.SBXPCDLL.SetEnrollData1(machineNum, enrollNum, fi, privilege,
                                    hTemplate.AddrOfPinnedObject(), 0))
                                    anySet = true;
                            }
                            finally { hTemplate.Free(); }
                        }
                        catch { }
                    }
                }

                // The name is written whatever happened above, and the result of the call is not
                // checked.
                sbxpc.SBXPCDLL.SetUserName1(machineNum, enrollNum, emp.EmployeeName ?? "");

                // With nothing written, slot 14 and then slot 15 are tried with the zero buffer.
                // Success of either counts the push as successful. errorDetail gets both error
                // codes only when both fail.
                if (!anySet)
                {
                    if (!sbxpc.SBXPCDLL.SetEnrollData1(machineNum, enrollNum, 14, privilege, hZero.AddrOfPinnedObject(), 0))
                    {
                        sbxpc.SBXPCDLL.GetLastError(machineNum, out int e14);
                        if (!sbxpc.SBXPCDLL.SetEnrollData1(machineNum, enrollNum, 15, privilege, hZero.AddrOfPinnedObject(), 0))
                        {
                            sbxpc.SBXPCDLL.GetLastError(machineNum, out int e15);
                            errorDetail = $"no credentials; slot14 err={e14}, slot15 err={e15}";
                        }
                        else anySet = true;
                    }
                    else anySet = true;
                }

                return anySet;
            }
            finally
            {
                // Frees the pinned zero buffer on every path, including exceptions.
                hZero.Free();
            }
        }

        // Selects the best fingerprint source directory given the destination device type.
        //
        // Priority:
        //   1. Exact model match (e.g. P205 ← P205 store)
        //   2. Cross-family non-P40      (P205 ↔ P310)
        //   3. Any non-P40 store
        //   4. null  (P40 dest with only non-P40 stores → skip fingerprints)
        //
        // P40 destinations always use the P40 store; fall back to null if none exists.
        internal static string? SelectFpSourceDir(string fpStoreRoot, string dstModel,
            bool dstIsP40, out bool hasAnyStore, out bool p40Conflict)
        {
            // Both out flags start false, so every early return leaves them false. A missing or
            // empty root means there is no store at all.
            hasAnyStore  = false;
            p40Conflict  = false;
            if (!System.IO.Directory.Exists(fpStoreRoot)) return null;

            var dirs = System.IO.Directory.GetDirectories(fpStoreRoot);
            if (dirs.Length == 0) return null;

            var p40Dirs        = new List<string>();
            var nonP40Dirs     = new List<string>();
            string? exactMatch = null;
            string? crossMatch = null;

            bool dstIs205 = dstModel.Contains("P205", StringComparison.OrdinalIgnoreCase);
            bool dstIs310 = dstModel.Contains("P310", StringComparison.OrdinalIgnoreCase);

            foreach (var subdir in dirs)
            {
                // A subfolder counts only if it has device.info and at least one *_fp*.dat file.
                // Its model is the trimmed content of device.info, which Pull writes.
                var metaPath = System.IO.Path.Combine(subdir, "device.info");
                if (!System.IO.File.Exists(metaPath)) continue;
                if (System.IO.Directory.GetFiles(subdir, "*_fp*.dat").Length == 0) continue;

                var model  = System.IO.File.ReadAllText(metaPath).Trim();
                var isP40  = model.Contains("P40", StringComparison.OrdinalIgnoreCase);
                hasAnyStore = true;

                if (isP40)
                {
                    p40Dirs.Add(subdir);
                }
                else
                {
                    nonP40Dirs.Add(subdir);
                    // The exact match compares the whole model string, ignoring case. Only the
                    // first qualifying folder is kept, so directory enumeration order decides
                    // ties.
                    if (exactMatch == null &&
                        string.Equals(model, dstModel, StringComparison.OrdinalIgnoreCase))
                        exactMatch = subdir;
                    if (crossMatch == null)
                    {
                        // Example: for destination "P205" with stores from "P310" and "P205", the
                        // P205 folder is the exact match and the P310 folder the cross match, and
                        // the exact match is returned.
                        bool srcIs205 = model.Contains("P205", StringComparison.OrdinalIgnoreCase);
                        bool srcIs310 = model.Contains("P310", StringComparison.OrdinalIgnoreCase);
                        // Only cross-family pair accepted
                        if ((dstIs205 && srcIs310) || (dstIs310 && srcIs205))
                            crossMatch = subdir;
                    }
                }
            }

            if (!hasAnyStore) return null;

            // A P40 destination takes only P40 stores. With stores present but none of them P40,
            // p40Conflict is set and null is returned.
            if (dstIsP40)
            {
                if (p40Dirs.Count > 0) return p40Dirs[0];
                p40Conflict = true;
                return null;
            }

            // Non-P40 destination: prefer exact model, then cross-family, then any non-P40
            if (exactMatch != null) return exactMatch;
            if (crossMatch != null) return crossMatch;
            if (nonP40Dirs.Count > 0) return nonP40Dirs[0];

            // All stores are P40 — can't use any
            if (p40Dirs.Count > 0) p40Conflict = true;
            return null;
        }

        /// <summary>
        /// Packs up to the first 4 characters as base-16 digits, each stored as its value plus 1,
        /// with the first character in the lowest nibble. Example: "12" gives 3 for "2", then 3*16
        /// + 2 = 50. Characters after the fourth are ignored, an empty string gives 0, and a
        /// non-digit makes Convert.ToInt16 throw.
        /// </summary>
        internal static int EncodePassword(string pwd)
        {
            int len = System.Math.Min(pwd.Length, 4);
            int encoded = 0;
            for (; len > 0; len--)
                encoded = encoded * 16 + Convert.ToInt16(pwd.Substring(len - 1, 1)) + 1;
            return encoded;
        }

        // Reverse of EncodePassword: devices store passwords as base-16 accumulation + 1
        // per digit.  Decoding gives the original ASCII string (e.g. "1234" back).
        internal static string DecodePassword(int encoded)
        {
            // Takes nibbles from the lowest upward, subtracts 1 from each, and stops at a zero
            // nibble. Example: 50 gives 50 % 16 = 2, which is "1", then 3, which is "2", so "12".
            // Likewise 21554 gives "1234". Zero or negative input returns an empty string.
            if (encoded <= 0) return "";
            var sb = new System.Text.StringBuilder();
            for (; encoded > 0; encoded /= 16)
            {
                int digit = encoded % 16;
                if (digit == 0) break;
                sb.Append((char)('0' + digit - 1));
            }
            return sb.ToString();
        }

        private bool IsDeviceConnected()
        {
            try
            {
                return sbxpc.SBXPCDLL.GetDeviceStatus(Program.gMachineNumber, 1, out _);
            }
            catch { return false; }
        }

        // Check connection on a specific device (not just main machine)
        private bool IsDeviceMachineConnected(int machineNumber)
        {
            // Any SDK exception is treated as not connected.
            try { return sbxpc.SBXPCDLL.GetDeviceStatus(machineNumber, 1, out _); }
            catch { return false; }
        }

        // Shows a device picker dialog. Returns the picked device, or null if cancelled.
        // `pushAll` is set true when the user chose "Push to All".
        private AttendanceManager.Models.Device? PickDevice(
            List<AttendanceManager.Models.Device> devices,
            string titleText, string actionText, string instrText,
            Color headerBgColor, out bool pushAll,
            bool showPushAll = false)
        {
            // Lists the devices in the order given, so the selected list index maps straight back
            // to devices. Both callers pass two or more devices; setting SelectedIndex to 0 would
            // throw on an empty list.
            pushAll = false;
            AttendanceManager.Models.Device? picked = null;
            // A lambda cannot assign an out parameter, so the click handler sets this local, which
            // is copied to pushAll just before returning.
            bool pushAllLocal = false;

            using var dlg = new Form
            {
                Text = "Select Device",
                Size = new Size(460, 320),
                MinimumSize = new Size(460, 320),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(248, 249, 250)
            };

            var hdr = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = headerBgColor,
                                   Padding = new Padding(16, 0, 0, 0) };
            hdr.Controls.Add(new Label
            {
                Text = titleText,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            });

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(233, 236, 239) };
            var btnOk = new RoundedButton
            {
                Text = actionText,
                Size = new Size(136, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = headerBgColor,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                DialogResult = DialogResult.OK
            };
            var btnCancel = new RoundedButton
            {
                Text = "Cancel",
                Size = new Size(88, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Theme.Secondary,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                DialogResult = DialogResult.Cancel
            };

            // Push to All option (adds a third button when requested)
            RoundedButton? btnPushAllDlg = null;
            if (showPushAll)
            {
                btnPushAllDlg = new RoundedButton
                {
                    Text = "Push to All",
                    Size = new Size(110, 32),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    BackColor = Color.FromArgb(52, 58, 64),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold)
                };
                // Push to All has no DialogResult of its own, so ShowDialog returns Cancel and
                // picked stays null. Only the flag signals the choice.
                btnPushAllDlg.Click += (s2, e2) =>
                {
                    pushAllLocal = true;
                    dlg.DialogResult = DialogResult.Cancel; // reuse cancel to close dialog
                    dlg.Close();
                };
                footer.Controls.Add(btnPushAllDlg);
            }

            footer.Controls.AddRange(new Control[] { btnOk, btnCancel });
            // Buttons are placed right to left on every layout pass: Cancel 12px from the right
            // edge, OK 8px left of it, and Push to All 8px left of OK, all vertically centred.
            // With a 444px client width, Cancel starts at 344, OK at 200 and Push to All at 82.
            footer.Layout += (s, ev) =>
            {
                int right = footer.ClientSize.Width - 12;
                btnCancel.Location = new Point(right - btnCancel.Width, (footer.ClientSize.Height - btnCancel.Height) / 2);
                btnOk.Location = new Point(btnCancel.Left - btnOk.Width - 8, btnCancel.Top);
                if (btnPushAllDlg != null)
                    btnPushAllDlg.Location = new Point(btnOk.Left - btnPushAllDlg.Width - 8, btnCancel.Top);
            };

            var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 8) };
            var instr = new Label
            {
                Text = instrText,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Theme.TextSecondary,
                Dock = DockStyle.Top,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var listbox = new ListBox
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5F),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Theme.TextPrimary,
                ItemHeight = 26
            };
            foreach (var d in devices)
            {
                // Serial devices show their COM port; other devices show their IP address and
                // port.
                string addr = d.ConnectionType == "Serial"
                    ? $"COM{d.ComPort}"
                    : $"{d.IPAddress}:{d.Port}";
                listbox.Items.Add($"  {d.DeviceName}   -   {addr}   (ID: {d.MachineNumber})");
            }
            listbox.SelectedIndex = 0;

            content.Controls.Add(listbox);
            content.Controls.Add(instr);
            dlg.Controls.Add(content);
            dlg.Controls.Add(footer);
            dlg.Controls.Add(hdr);
            dlg.AcceptButton = btnOk;
            dlg.CancelButton = btnCancel;

            // A device is returned only for OK with a selection. Cancel, closing the window and
            // Push to All all return null.
            if (dlg.ShowDialog(this) == DialogResult.OK && listbox.SelectedIndex >= 0)
                picked = devices[listbox.SelectedIndex];

            pushAll = pushAllLocal;
            return picked;
        }

        // ── PULL FROM DEVICE ───────────────────────────────────
        private void BtnPullFromDevice_Click(object? sender, EventArgs e)
        {
            // Find all devices that are currently physically connected
            List<AttendanceManager.Models.Device> devices;
            // If the device list cannot be loaded, the pull stops before the SDK is used.
            try { devices = DbManager.GetDevices(); }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load device list:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var connected = new List<AttendanceManager.Models.Device>();
            foreach (var d in devices)
            {
                if (IsDeviceMachineConnected(d.MachineNumber))
                    connected.Add(d);
            }

            if (connected.Count == 0)
            {
                MessageBox.Show(
                    "No devices are currently connected.\n\n" +
                    "Steps to connect:\n" +
                    "1. Click 'Devices' in the left menu\n" +
                    "2. Select your device and click 'Connect'\n" +
                    "3. Return here and try again.",
                    "No Device Connected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Let user pick which device to pull from (or auto-select if only one)
            AttendanceManager.Models.Device? dev;
            // A single connected device is used directly. PickDevice is called without the Push to
            // All option, so its flag is discarded.
            if (connected.Count == 1)
            {
                dev = connected[0];
            }
            else
            {
                dev = PickDevice(connected,
                    "Pull Employees from Device", "Pull Employees",
                    "Select a connected device to download employees from:",
                    Color.FromArgb(32, 201, 151), out _);
                if (dev == null) return;
            }

            int pulled = PullFromDevice(dev, question => MessageBox.Show(question, "Confirm Pull",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            if (pulled == 0) return;

            MessageBox.Show(
                $"Pull complete from '{dev.DeviceName}'!\n\n" +
                $"  {pulled} employee(s) saved to device snapshot.\n\n" +
                $"Click 'Device Sync' to review and import unrecognised employees into the master list.",
                "Pull Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Pulls one connected terminal's users: fills blank office cards and PINs, stores the
        /// templates, then, when confirm answers the question with true, writes every user with
        /// its credentials, card and PIN into the terminal's snapshot. Returns the number of users
        /// snapshotted, or 0 when the pull stopped.
        /// </summary>
        internal int PullFromDevice(AttendanceManager.Models.Device dev, Func<string, bool> confirm)
        {
            int machineNum = dev.MachineNumber;

            // Read all users from device
            var deviceEmployees = new List<(int EnrollNum, string Name, bool IsActive)>();
            // GetAllUserID returns one row per credential, so a user with a card and two
            // fingerprints appears three times. seenUsers makes sure each user is recorded once.
            var seenUsers = new HashSet<int>();

            // Credentials found on the device per user, and raw privilege
            var userCreds = new Dictionary<int, HashSet<string>>();
            // Holds the highest privilege seen across each user's rows.
            var userPrivilegeRaw = new Dictionary<int, int>();
            int totalCredRows = 0;

            // Fingerprint slots found per user
            var templateNums = new Dictionary<int, List<int>>();

            var prog = new ProgressDialog($"Reading employees from '{dev.DeviceName}'...", 1, indeterminate: true);
            prog.Show(this);
            Application.DoEvents();

            try
            {
                // ReadAllUserID loads the user list, and GetAllUserID then returns one row per
                // call until it reports false.
                if (!sbxpc.SBXPCDLL.ReadAllUserID(machineNum))
                {
                    sbxpc.SBXPCDLL.GetLastError(machineNum, out int errCode);
                    prog.Close();
                    MessageBox.Show(
                        $"Device '{dev.DeviceName}' did not respond to the read command.\n\n" +
                        $"Error code: {errCode}\n\n" +
                        $"Try reconnecting the device and try again.",
                        "Read Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 0;
                }

                while (sbxpc.SBXPCDLL.GetAllUserID(machineNum, out int enrollNum, out _,
                    out int backupNumber, out int privilege, out int enable))
                {
                    // Rows with non-positive enroll numbers are skipped and not counted.
                    if (enrollNum <= 0) continue;
                    totalCredRows++;

                    // The name and enable state come from the first row only, and the name is
                    // fetched once per user.
                    if (seenUsers.Add(enrollNum))
                    {
                        sbxpc.SBXPCDLL.GetUserName1(machineNum, enrollNum, out string name);
                        deviceEmployees.Add((enrollNum, name ?? "", enable == 1));
                        userCreds[enrollNum] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        userPrivilegeRaw[enrollNum] = privilege;
                    }
                    else if (privilege > userPrivilegeRaw.GetValueOrDefault(enrollNum)) // keep highest privilege
                    {
                        // Keeps the highest privilege seen; for example, rows with 0 and then 1
                        // store 1.
                        userPrivilegeRaw[enrollNum] = privilege;
                    }

                    // Backup numbers:
                    //   0–9, 20–29 : fingerprint slots   11 : card
                    //   15         : password            17 : face
                    //   18         : QR code
                    if (backupNumber >= 0 && backupNumber <= 9 ||
                        backupNumber >= 20 && backupNumber <= 29)
                    {
                        // Backup numbers 20–29 fold onto slots 0–9 (23 becomes slot 3), and each
                        // slot is listed once per user.
                        int fpIdx = backupNumber >= 20 ? backupNumber - 20 : backupNumber;
                        userCreds[enrollNum].Add("FP");
                        if (!templateNums.ContainsKey(enrollNum))
                            templateNums[enrollNum] = new List<int>();
                        if (!templateNums[enrollNum].Contains(fpIdx))
                            templateNums[enrollNum].Add(fpIdx);
                    }
                    else
                    {
                        // The remaining backup numbers map to credential tags; numbers not listed
                        // add nothing.
                        string? tag = backupNumber switch
                        {
                            11 => "Card",
                            15 => "PW",
                            17 => "Face",
                            18 => "QR",
                            _  => null
                        };
                        if (tag != null) userCreds[enrollNum].Add(tag);
                    }

                    // The label update and DoEvents run for every row, so the dialog stays
                    // responsive during long reads.
                    prog.UpdateLabel($"Reading...  {deviceEmployees.Count} employee(s)  ({totalCredRows} credential records scanned)");
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                prog.Close();
                MessageBox.Show($"An error occurred while reading from '{dev.DeviceName}':\n{ex.Message}",
                    "Read Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }

            // An empty device ends the pull with nothing written locally.
            if (deviceEmployees.Count == 0)
            {
                prog.Close();
                MessageBox.Show($"No employees were found on '{dev.DeviceName}'.",
                    "No Employees Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            // ── Download fingerprint templates to local store ──────────────────
            int templatesDownloaded = 0;
            int cardsUpdated        = 0;
            int passwordsSaved      = 0;
            var devCards            = new Dictionary<int, string>();
            var devPins             = new Dictionary<int, string>();
            string? fpSaveDir       = null;

            // Get device serial (used as folder name) and product code (stored as device.info)
            sbxpc.SBXPCDLL.GetSerialNumber(machineNum, out string devSerial);
            // The serial names the fp_store folder, and the model goes into that folder's
            // device.info, which SelectFpSourceDir reads to match destinations.
            sbxpc.SBXPCDLL.GetProductCode(machineNum, out string devModel);
            devSerial = (devSerial ?? "").Trim();
            devModel  = (devModel  ?? "").Trim();

            // The store folder is created only when some user has fingerprint rows and the device
            // reported a serial. Otherwise fpSaveDir stays null, and no templates or users.tsv are
            // written.
            if (templateNums.Count > 0 && !string.IsNullOrEmpty(devSerial))
            {
                fpSaveDir = System.IO.Path.Combine(
                    DbManager.AppDataDir, "fp_store", devSerial);
                System.IO.Directory.CreateDirectory(fpSaveDir);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(fpSaveDir, "device.info"),
                    devModel);
            }

            // Keeps one employee per enroll number. GroupBy with First keeps the earliest when
            // several share a number, so ToDictionary never sees a duplicate key.
            var empByEnroll = DbManager.GetEmployees("")
                .Where(emp => emp.EnrollNumber > 0)
                .GroupBy(emp => emp.EnrollNumber)
                .ToDictionary(g => g.Key, g => g.First());

            // Disable device while reading credentials.
            sbxpc.SBXPCDLL.EnableDevice(machineNum, 0);
            // The device is disabled for all the template, card and password reads and is
            // re-enabled in finally.
            try
            {
                // Templates are fetched in enroll-number order, then slot order.
                if (fpSaveDir != null)
                    foreach (var userSlots in templateNums.OrderBy(x => x.Key))
                        foreach (int fpIdx in userSlots.Value.OrderBy(x => x))
                        {
                            prog.UpdateLabel($"Downloading fingerprints: user {userSlots.Key} slot {fpIdx}...");
                            Application.DoEvents();

                            // 354 ints, the same length PushOneEmployee reads back.
                            int[] fpTemplate = new int[354];
                            var hTemplate = System.Runtime.InteropServices.GCHandle.Alloc(fpTemplate,
                                System.Runtime.InteropServices.GCHandleType.Pinned);
                            try
                            {
                                if (sbxpc.SBXPCDLL.GetEnrollData1(machineNum, userSlots.Key, fpIdx,
                                        out int fpFlag, hTemplate.AddrOfPinnedObject(), out _))
                                {
                                    // An all-zero buffer is treated as an empty slot and not
                                    // saved. A saved file holds the flag followed by the 354 ints
                                    // and replaces any earlier file for that user and slot.
                                    if (fpTemplate.Any(v => v != 0))
                                    {
                                        using var fs = System.IO.File.Create(
                                            System.IO.Path.Combine(fpSaveDir,
                                                $"{userSlots.Key}_fp{fpIdx}.dat"));
                                        using var bw = new System.IO.BinaryWriter(fs);
                                        bw.Write(fpFlag);
                                        foreach (int v in fpTemplate) bw.Write(v);
                                        templatesDownloaded++;
                                    }
                                }
                            }
                            finally { hTemplate.Free(); }
                        }

                // ── Download card numbers → update local employee records ──────────
                foreach (var (enrollNum, name, _) in deviceEmployees)
                {
                    if (enrollNum <= 0) continue;
                    prog.UpdateLabel($"Reading card: user {enrollNum} ({name})...");
                    Application.DoEvents();

                    // Every card from slot 11 is kept for the snapshot. It is copied only to a
                    // matched employee whose CardNo is blank: existing card numbers are never
                    // overwritten, and device users with no matching employee get nothing.
                    if (sbxpc.SBXPCDLL.GetEnrollData1(machineNum, enrollNum, 11,
                            out _, IntPtr.Zero, out int cardNum) && cardNum > 0)
                    {
                        devCards[enrollNum] = cardNum.ToString();
                        if (empByEnroll.TryGetValue(enrollNum, out var empObj) &&
                            string.IsNullOrWhiteSpace(empObj.CardNo))
                        {
                            DbManager.UpdateEmployeeCardNo(empObj.EmpCode, devCards[enrollNum]);
                            cardsUpdated++;
                        }
                    }
                }

                // ── Download passwords → update local employee records ─────────────
                // Try backup 15 first, fall back to backup 10 if 15 is missing.
                foreach (var (enrollNum, name, _) in deviceEmployees)
                {
                    if (enrollNum <= 0) continue;
                    prog.UpdateLabel($"Reading password: user {enrollNum} ({name})...");
                    Application.DoEvents();

                    // A failed call, or a zero value, on slot 15 triggers the slot 10 read.
                    bool pwFound = sbxpc.SBXPCDLL.GetEnrollData1(machineNum, enrollNum, 15,
                            out _, IntPtr.Zero, out int encPwd);
                    if (!pwFound || encPwd == 0)
                        pwFound = sbxpc.SBXPCDLL.GetEnrollData1(machineNum, enrollNum, 10,
                            out _, IntPtr.Zero, out encPwd);

                    // Every decoded password is kept for the snapshot, and it fills only a blank
                    // local password. An empty decode, as when the lowest nibble is 0, is not saved.
                    devPins[enrollNum] = pwFound && encPwd > 0 ? DecodePassword(encPwd) : "";
                    if (!string.IsNullOrEmpty(devPins[enrollNum]) &&
                        empByEnroll.TryGetValue(enrollNum, out var empForPw) &&
                        string.IsNullOrWhiteSpace(empForPw.Password))
                    {
                        DbManager.UpdateEmployeePassword(empForPw.EmpCode, devPins[enrollNum]);
                        passwordsSaved++;
                    }
                }
            }
            finally
            {
                sbxpc.SBXPCDLL.EnableDevice(machineNum, 1);
            }

            // ── Save users list for identity-based fingerprint push ────────────
            if (fpSaveDir != null)
            {
                // users.tsv is rewritten on each pull. Each line holds the enroll number, name and
                // highest privilege, tab-separated, with the last column left empty.
                using var sw = new System.IO.StreamWriter(
                    System.IO.Path.Combine(fpSaveDir, "users.tsv"), append: false);
                sw.WriteLine("# enrollNum\tname\tprivilege\tcredentials(bNum:pw,...)");
                foreach (var (enrollNum, name, _) in deviceEmployees)
                {
                    int priv = userPrivilegeRaw.GetValueOrDefault(enrollNum);
                    sw.WriteLine($"{enrollNum}\t{name}\t{priv}\t");
                }
            }

            prog.Close();

            // Counts of zero are left out, and with none at all, extraLine is empty.
            var extraInfo = new List<string>();
            if (templatesDownloaded > 0) extraInfo.Add($"{templatesDownloaded} fingerprint template(s) downloaded.");
            if (cardsUpdated        > 0) extraInfo.Add($"{cardsUpdated} card number(s) saved to employee records.");
            if (passwordsSaved      > 0) extraInfo.Add($"{passwordsSaved} password(s) saved to employee records.");
            // Fingerprint templates, card numbers and passwords are already saved before this
            // question is asked. Answering No only skips the snapshot, the grid refresh and the
            // badge update.
            string extraLine = extraInfo.Count > 0 ? string.Join("\n", extraInfo) + "\n\n" : "";

            // Show confirmation — just download to snapshot; import via Device Sync
            if (!confirm(
                $"Found {deviceEmployees.Count} employee(s) on '{dev.DeviceName}'.\n\n" +
                extraLine +
                $"These will be saved to the device snapshot.\n" +
                $"Use 'Device Sync' to review and import them into the master employee list.\n\n" +
                $"Continue?"))
                return 0;

            // ── Save device snapshot ───────────────────────────────
            var snapProg = new ProgressDialog($"Saving snapshot for '{dev.DeviceName}'...", 1, indeterminate: true);
            snapProg.Show(this);
            Application.DoEvents();

            // Without a serial, the machine number as text becomes the snapshot serial, the same
            // fallback the push uses.
            if (string.IsNullOrWhiteSpace(devSerial))
                devSerial = dev.MachineNumber.ToString();
            DbManager.RegisterDeviceSerial(devSerial, dev.DeviceName, dev.MachineNumber);

            try
            {
                // Each user is upserted under its enroll number as text, with tags from userCreds,
                // the highest privilege, the enable state, and the card and decoded PIN read
                // above.
                foreach (var (enrollNum, name, isActive) in deviceEmployees)
                {
                    string credStr  = userCreds.ContainsKey(enrollNum) ? string.Join(",", userCreds[enrollNum]) : "";
                    int    privilege = userPrivilegeRaw.GetValueOrDefault(enrollNum);
                    DbManager.UpsertDeviceSnapshot(devSerial, dev.MachineNumber, dev.DeviceName,
                        enrollNum.ToString(), name, isActive ? 1 : 0, credStr, privilege,
                        devCards.GetValueOrDefault(enrollNum), devPins.GetValueOrDefault(enrollNum));
                }
            }
            finally { snapProg.Close(); }

            // ── Refresh grid — device data lives in snapshot, not master list.
            LoadEmployees(txtSearch.Text);
            _main.RefreshCounts();
            _main.SetStatus($"Pull complete: {deviceEmployees.Count} employee(s) snapshotted from '{dev.DeviceName}'");
            // Refreshes the badge, since the new snapshot may have created sync issues.
            RefreshSyncBadge();
            return deviceEmployees.Count;
        }

        // ── DEVICE SYNC ────────────────────────────────────────
        private void BtnDeviceSync_Click(object? sender, EventArgs e)
        {
            // Opens Device Sync modally over the host form. After it closes, the grid and badge
            // are refreshed whatever the dialog result.
            using var syncForm = new frmDeviceSync();
            syncForm.ShowDialog(FindForm());
            LoadEmployees(txtSearch.Text);
            RefreshSyncBadge();
        }

        /// <summary>
        /// A failed HasAnySyncIssues check clears the flag, so no dot is shown. Invalidate repaints
        /// btnDeviceSync so its Paint handler adds or removes the dot.
        /// </summary>
        public void RefreshSyncBadge()
        {
            try { _hasSyncIssues = DbManager.HasAnySyncIssues(); }
            catch { _hasSyncIssues = false; }
            btnDeviceSync.Invalidate();
        }
    }
}
