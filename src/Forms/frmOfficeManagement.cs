/*
 * Keeps the office's lookup data: the work shifts in a grid across the top half, and the
 * departments and designations in two lists side by side below it. Shifts are added and edited
 * through ShiftDialog, which validates and saves them itself; departments and designations are
 * named through PromptDialog and stored through DbManager. Every change reloads the list it
 * touched from the database and reports through the owning window's status bar. Grid row i of the
 * shift grid always shows _shifts[i], and the edit and delete handlers rely on that.
 */
using AttendanceManager.Database;
using AttendanceManager.Models;

namespace AttendanceManager.Forms
{
    /// <summary>
    /// User control hosted by frmMain; the owner is used only for status messages.
    /// </summary>
    public class frmOfficeManagement : UserControl
    {
        private readonly frmMain _main;
        /// <summary>
        /// Replaced wholesale by LoadShifts; its order matches the shift grid rows.
        /// </summary>
        private List<Shift> _shifts = new();

        /// <summary>
        /// Fields marked null! are assigned in BuildUI, which the constructor calls before anything
        /// else can reach them.
        /// </summary>
        private DataGridView gridShifts = null!, gridDepartments = null!, gridDesignations = null!;
        private RoundedButton btnAddShift = null!, btnEditShift = null!, btnDeleteShift = null!;
        private RoundedButton btnAddDepartment = null!, btnDeleteDepartment = null!;
        private RoundedButton btnAddDesignation = null!, btnDeleteDesignation = null!;

        public frmOfficeManagement(frmMain main)
        {
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            _main = main;
            BuildUI();
            // The loads fill the grids, so they run after BuildUI has created them.
            LoadShifts();
            LoadDepartments();
            LoadDesignations();
        }

        private void BuildUI()
        {
            float dpi = UiKit.DpiScale(this);
            BackColor = Theme.FormBackground;

            Panel header = UiKit.MakePageHeader("MANAGEMENT", "Office Management");

            // ── Shifts ─────────────────────────────────────────────────
            gridShifts = MakeGrid(dpi);
            gridShifts.Columns.Add("ShiftCode", "Code");
            gridShifts.Columns.Add("ShiftName", "Name");
            gridShifts.Columns.Add("StartTime", "Start");
            gridShifts.Columns.Add("EndTime", "End");
            gridShifts.Columns.Add("LateTolerance", "Late Tolerance (min)");
            gridShifts.Columns.Add("OTAfter", "OT After (min)");
            gridShifts.Columns.Add("WeeklyOffs", "Weekly Offs");
            foreach (DataGridViewColumn col in gridShifts.Columns)
            {
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            gridShifts.Columns["ShiftCode"].Width     = (int)(80 * dpi);
            gridShifts.Columns["StartTime"].Width     = (int)(70 * dpi);
            gridShifts.Columns["EndTime"].Width       = (int)(70 * dpi);
            gridShifts.Columns["LateTolerance"].Width = (int)(150 * dpi);
            gridShifts.Columns["OTAfter"].Width       = (int)(115 * dpi);
            // Name and weekly offs share the width left by the fixed columns.
            gridShifts.Columns["ShiftName"].AutoSizeMode  = DataGridViewAutoSizeColumnMode.Fill;
            gridShifts.Columns["ShiftName"].FillWeight    = 60;
            gridShifts.Columns["ShiftName"].MinimumWidth  = (int)(120 * dpi);
            gridShifts.Columns["WeeklyOffs"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridShifts.Columns["WeeklyOffs"].FillWeight   = 40;
            gridShifts.Columns["WeeklyOffs"].MinimumWidth = (int)(120 * dpi);

            btnAddShift    = MkBtn("＋ Add Shift", Theme.ButtonPrimary);
            btnEditShift   = MkBtn("✎ Edit", Theme.TextSecondary);
            btnDeleteShift = MkBtn("✕ Delete", Theme.Danger);
            Control shiftsSection = MakeSection("Shifts", gridShifts,
                btnAddShift, frmDevices.MkSep(), btnEditShift, btnDeleteShift);

            // ── Departments and designations ───────────────────────────
            gridDepartments = MakeListGrid(dpi, "Department");
            btnAddDepartment    = MkBtn("＋ Add", Theme.ButtonPrimary);
            btnDeleteDepartment = MkBtn("✕ Delete", Theme.Danger);
            Control departmentsSection = MakeSection("Departments", gridDepartments,
                btnAddDepartment, btnDeleteDepartment);

            gridDesignations = MakeListGrid(dpi, "Designation");
            btnAddDesignation    = MkBtn("＋ Add", Theme.ButtonPrimary);
            btnDeleteDesignation = MkBtn("✕ Delete", Theme.Danger);
            Control designationsSection = MakeSection("Designations", gridDesignations,
                btnAddDesignation, btnDeleteDesignation);

            // Shifts take the upper 55 percent; the two lists split the rest side by side.
            var lists = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lists.Controls.Add(departmentsSection, 0, 0);
            lists.Controls.Add(designationsSection, 1, 0);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            body.Controls.Add(shiftsSection, 0, 0);
            body.Controls.Add(lists, 0, 1);

            // Docked controls are laid out from the last added to the first, so the header takes
            // the top edge and the body fills what remains.
            Controls.Add(body);
            Controls.Add(header);

            UiKit.ApplyHeaderPainting(gridShifts);
            UiKit.ApplyHeaderPainting(gridDepartments);
            UiKit.ApplyHeaderPainting(gridDesignations);

            btnAddShift.Click    += BtnAddShift_Click;
            btnEditShift.Click   += (s, e) => EditSelectedShift();
            btnDeleteShift.Click += BtnDeleteShift_Click;
            // Header clicks have a negative row index and are ignored.
            gridShifts.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditSelectedShift(); };

            btnAddDepartment.Click     += (s, e) => AddName("Department", DbManager.AddDepartment, LoadDepartments);
            btnDeleteDepartment.Click  += (s, e) => DeleteName(gridDepartments, "Department", DbManager.DeleteDepartment, LoadDepartments);
            btnAddDesignation.Click    += (s, e) => AddName("Designation", DbManager.AddDesignation, LoadDesignations);
            btnDeleteDesignation.Click += (s, e) => DeleteName(gridDesignations, "Designation", DbManager.DeleteDesignation, LoadDesignations);
        }

        /// <summary>
        /// One titled section: a toolbar with the caption and the given buttons above the grid,
        /// which sits in a card filling the rest.
        /// </summary>
        private static Control MakeSection(string title, DataGridView grid, params Control[] buttons)
        {
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(16, 6, 4, 2),
                BackColor = Color.Transparent
            };
            toolbar.Controls.Add(new Label
            {
                Text = title,
                AutoSize = true,
                Margin = new Padding(0, 10, 10, 0),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = Theme.TextSecondary
            });
            toolbar.Controls.AddRange(buttons);

            var section = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Color.Transparent };
            // The Fill card is added first so the toolbar claims the top edge before it.
            section.Controls.Add(UiKit.WrapInCard(grid, DockStyle.Fill, 0, 16, 6));
            section.Controls.Add(toolbar);
            return section;
        }

        /// <summary>
        /// Read-only, single-select grid with the same header and row styling as the other views.
        /// </summary>
        private static DataGridView MakeGrid(float dpi)
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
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
            UiKit.ScaleGridChrome(grid, dpi, 34, 40);
            return grid;
        }

        /// <summary>
        /// A grid with one full-width "Name" column, used for the department and designation lists.
        /// </summary>
        private static DataGridView MakeListGrid(float dpi, string header)
        {
            var grid = MakeGrid(dpi);
            grid.Columns.Add("Name", header);
            grid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["Name"].SortMode = DataGridViewColumnSortMode.NotSortable;
            return grid;
        }

        /// <summary>
        /// Toolbar button from the Devices view's factory, with a white face and the accent colour
        /// for its text and one-pixel border.
        /// </summary>
        private static RoundedButton MkBtn(string text, Color accent)
            => frmDevices.MkBtn(text, Color.White, accent, accent, 1);

        // =====================================================================
        // Data
        // =====================================================================

        /// <summary>
        /// Re-reads every shift and rebuilds the shift grid in the database order (by code).
        /// </summary>
        private void LoadShifts()
        {
            _shifts = DbManager.GetShifts();
            gridShifts.Rows.Clear();
            foreach (var s in _shifts)
            {
                // "Friday" alone, or "Friday, Saturday" when a second weekly off is set.
                string offs = string.IsNullOrEmpty(s.SecondWeeklyOff) || s.SecondWeeklyOff == "None"
                    ? s.FirstWeeklyOff
                    : $"{s.FirstWeeklyOff}, {s.SecondWeeklyOff}";
                gridShifts.Rows.Add(s.ShiftCode, s.ShiftName, s.StartTime, s.EndTime,
                                    s.LateToleranceMinutes, s.OTAfterMinutes, offs);
            }
        }

        /// <summary>Re-reads the department names into their grid.</summary>
        private void LoadDepartments() => FillList(gridDepartments, DbManager.GetDistinctDepartments());

        /// <summary>Re-reads the designation names into their grid.</summary>
        private void LoadDesignations() => FillList(gridDesignations, DbManager.GetDistinctDesignations());

        private static void FillList(DataGridView grid, List<string> names)
        {
            grid.Rows.Clear();
            foreach (var n in names) grid.Rows.Add(n);
        }

        /// <summary>
        /// Returns null when no row is selected or the row falls outside _shifts.
        /// </summary>
        private Shift? SelectedShift()
        {
            if (gridShifts.SelectedRows.Count == 0) return null;
            int idx = gridShifts.SelectedRows[0].Index;
            return idx >= 0 && idx < _shifts.Count ? _shifts[idx] : null;
        }

        // =====================================================================
        // Shifts
        // =====================================================================

        /// <summary>
        /// ShiftDialog refuses an empty code or name and a duplicate code, and saves the shift
        /// itself, so an OK result only needs a reload.
        /// </summary>
        private void BtnAddShift_Click(object? sender, EventArgs e)
        {
            using var dlg = new ShiftDialog(null);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                LoadShifts();
                _main.SetStatus($"Shift '{dlg.Shift.ShiftCode}' added.");
            }
        }

        /// <summary>
        /// Opens the selected shift in ShiftDialog, which saves it on OK; the grid is reloaded
        /// either way, since the dialog edits the listed object in place.
        /// </summary>
        private void EditSelectedShift()
        {
            var shift = SelectedShift();
            if (shift is null)
            {
                MessageBox.Show("Select a shift first.", "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var dlg = new ShiftDialog(shift);
            bool saved = dlg.ShowDialog(this) == DialogResult.OK;
            LoadShifts();
            if (saved) _main.SetStatus($"Shift '{shift.ShiftCode}' updated.");
        }

        private void BtnDeleteShift_Click(object? sender, EventArgs e)
        {
            var shift = SelectedShift();
            if (shift is null)
            {
                MessageBox.Show("Select a shift first.", "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show($"Delete shift '{shift.ShiftCode} - {shift.ShiftName}'?", "Confirm Delete",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            DbManager.DeleteShift(shift.ShiftCode);
            LoadShifts();
            _main.SetStatus($"Shift '{shift.ShiftCode}' deleted.");
        }

        // =====================================================================
        // Departments and designations
        // =====================================================================

        /// <summary>
        /// Asks for a name through PromptDialog, which refuses an empty one and returns it trimmed,
        /// then stores it and reloads the list. kind is "Department" or "Designation".
        /// </summary>
        private void AddName(string kind, Action<string> add, Action reload)
        {
            using var dlg = new PromptDialog($"Add {kind}", $"{kind} name:");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            add(dlg.InputText);
            reload();
            _main.SetStatus($"{kind} '{dlg.InputText}' added.");
        }

        /// <summary>
        /// Removes the name selected in grid after a confirmation, then reloads the list.
        /// </summary>
        private void DeleteName(DataGridView grid, string kind, Action<string> delete, Action reload)
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show($"Select a {kind.ToLower()} first.", "No Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string name = grid.SelectedRows[0].Cells["Name"].Value?.ToString() ?? "";
            if (MessageBox.Show($"Delete {kind.ToLower()} '{name}'?", "Confirm Delete",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            delete(name);
            reload();
            _main.SetStatus($"{kind} '{name}' deleted.");
        }
    }
}
