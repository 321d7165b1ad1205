/*
 * Two modal dialogs. ShiftDialog edits a Shift object. The constructor picks the instance and the
 * mode, builds the controls, then fills them from that shift. On Save it validates the code and
 * name, checks for a duplicate code only when adding, copies the control values back into the
 * object and saves it through Database.DbManager. It closes with OK only after that save succeeds.
 * PromptDialog asks for a single text value and refuses to close with OK while the trimmed input
 * is empty.
 */
using AttendanceManager.Models;

namespace AttendanceManager.Forms
{
    public class ShiftDialog : Form
    {
        /// <summary>
        /// When editing, this is the caller's own instance, updated in place on Save; when adding,
        /// it is the default shift built in the constructor.
        /// </summary>
        public Shift Shift { get; private set; }
        /// <summary>
        /// Set once in the constructor. It drives the title, makes the code box read-only and turns
        /// off the duplicate-code check.
        /// </summary>
        private readonly bool _isEdit;

        private TextBox txtShiftCode = null!, txtShiftName = null!;
        private DateTimePicker dtpStart = null!, dtpEnd = null!;
        private NumericUpDown numLateTol = null!, numOTAfter = null!;
        private ComboBox cboFirstWeeklyOff = null!, cboSecondWeeklyOff = null!;
        private Button btnSave = null!, btnCancel = null!;

        public ShiftDialog(Shift? existing)
        {
            _isEdit = existing != null;
            Shift = existing ?? new Shift
            {
                ShiftCode = "",
                ShiftName = "",
                StartTime = "09:00",
                EndTime = "18:00",
                LateToleranceMinutes = 10,
                OTAfterMinutes = 0,
                FirstWeeklyOff = "Friday",
                SecondWeeklyOff = "None"
            };

            // The order matters: InitializeComponent reads _isEdit for the title and read-only
            // code box, and PopulateFields needs the controls to exist.
            InitializeComponent();
            PopulateFields();
        }

        private void InitializeComponent()
        {
            Text = _isEdit ? "Edit Shift" : "Add New Shift";
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(390, 430);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.FormBackground2;
            Font = new Font("Segoe UI", 9f);

            int y = 15;

            AddLabel("Shift Code *", 20, y);
            txtShiftCode = new TextBox { Left = 20, Top = y + 16 + 2, Width = 330, Height = 23 };
            txtShiftCode.ReadOnly = _isEdit;
            txtShiftCode.CharacterCasing = CharacterCasing.Upper;
            Controls.Add(txtShiftCode);
            y += 54;

            AddLabel("Shift Name *", 20, y);
            txtShiftName = new TextBox { Left = 20, Top = y + 16 + 2, Width = 330, Height = 23 };
            Controls.Add(txtShiftName);
            y += 54;

            AddLabel("Start Time", 20, y);
            dtpStart = new DateTimePicker
            {
                Left = 20, Top = y + 16 + 2, Width = 155,
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm",
                ShowUpDown = true
            };
            Controls.Add(dtpStart);

            AddLabel("End Time", 195, y);
            dtpEnd = new DateTimePicker
            {
                Left = 195, Top = y + 16 + 2, Width = 155,
                Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm",
                ShowUpDown = true
            };
            Controls.Add(dtpEnd);
            y += 54;

            AddLabel("Late Tolerance (min)", 20, y);
            numLateTol = new NumericUpDown
            {
                Left = 20, Top = y + 16 + 2, Width = 155,
                Minimum = 0, Maximum = 720, Value = 10
            };
            Controls.Add(numLateTol);

            AddLabel("OT After (min)", 195, y);
            numOTAfter = new NumericUpDown
            {
                Left = 195, Top = y + 16 + 2, Width = 155,
                Minimum = 0, Maximum = 720, Value = 0
            };
            Controls.Add(numOTAfter);
            y += 54;

            AddLabel("First Weekly Off", 20, y);
            cboFirstWeeklyOff = new ComboBox
            {
                Left = 20, Top = y + 16 + 2, Width = 155,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cboFirstWeeklyOff.Items.AddRange(WeekDays);
            Controls.Add(cboFirstWeeklyOff);

            AddLabel("Second Weekly Off", 195, y);
            cboSecondWeeklyOff = new ComboBox
            {
                Left = 195, Top = y + 16 + 2, Width = 155,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cboSecondWeeklyOff.Items.AddRange(WeekDays);
            Controls.Add(cboSecondWeeklyOff);
            y += 64;

            var btnPanel = new Panel { Left = 0, Top = y, Width = ClientSize.Width, Height = 50, BackColor = Theme.FormPanel };

            btnSave = new Button
            {
                Text = "Save", Left = 190, Top = 10, Width = 85, Height = 30,
                BackColor = Theme.Success, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;

            btnCancel = new Button
            {
                Text = "Cancel", Left = 285, Top = 10, Width = 75, Height = 30,
                BackColor = Theme.Secondary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            btnCancel.FlatAppearance.BorderSize = 0;

            btnPanel.Controls.Add(btnSave);
            btnPanel.Controls.Add(btnCancel);
            Controls.Add(btnPanel);

            AcceptButton = btnSave;
            CancelButton = btnCancel;

            btnSave.Click += BtnSave_Click;
        }

        /// <summary>
        /// Each input sits 18 px below its label, and rows are 54 px apart.
        /// </summary>
        private void AddLabel(string text, int x, int y)
        {
            var lbl = new Label
            {
                Text = text, Left = x, Top = y,
                AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80),
                Font = new Font("Segoe UI", 8f)
            };
            Controls.Add(lbl);
        }

        /// <summary>
        /// Index 0, "None", is the fallback selection for both day combos when a stored value is
        /// not in this list.
        /// </summary>
        private static readonly string[] WeekDays = { "None", "Saturday", "Sunday", "Friday", "Monday", "Tuesday", "Wednesday", "Thursday" };

        private void PopulateFields()
        {
            txtShiftCode.Text = Shift.ShiftCode;
            txtShiftName.Text = Shift.ShiftName;
            dtpStart.Value = ParseTime(Shift.StartTime);
            dtpEnd.Value = ParseTime(Shift.EndTime);
            // NumericUpDown throws if the assigned value is outside its 0–720 range, so stored
            // minutes must fall within it.
            numLateTol.Value = Shift.LateToleranceMinutes;
            numOTAfter.Value = Shift.OTAfterMinutes;
            // An empty value becomes "Friday". A value not in WeekDays leaves SelectedIndex at -1,
            // and the next line then falls back to "None".
            cboFirstWeeklyOff.SelectedItem = string.IsNullOrEmpty(Shift.FirstWeeklyOff) ? "Friday" : Shift.FirstWeeklyOff;
            if (cboFirstWeeklyOff.SelectedIndex < 0) cboFirstWeeklyOff.SelectedIndex = 0;
            cboSecondWeeklyOff.SelectedItem = string.IsNullOrEmpty(Shift.SecondWeeklyOff) ? "None" : Shift.SecondWeeklyOff;
            if (cboSecondWeeklyOff.SelectedIndex < 0) cboSecondWeeklyOff.SelectedIndex = 0;
        }

        /// <summary>
        /// Tries strict "HH:mm" first, then a general parse. Anything unparseable becomes 09:00
        /// today, so "18:00" gives today at 18:00 and "abc" gives 09:00.
        /// </summary>
        private DateTime ParseTime(string timeStr)
        {
            if (DateTime.TryParseExact(timeStr, "HH:mm", null, System.Globalization.DateTimeStyles.None, out DateTime dt))
                return dt;
            if (DateTime.TryParse(timeStr, out dt))
                return dt;
            return DateTime.Today.AddHours(9);
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            // Trimmed and uppercased before validation, so " ab1 " is checked and saved as "AB1".
            string code = txtShiftCode.Text.Trim().ToUpper();
            string name = txtShiftName.Text.Trim();

            if (string.IsNullOrEmpty(code))
            {
                MessageBox.Show("Shift Code is required.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtShiftCode.Focus();
                return;
            }

            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Shift Name is required.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtShiftName.Focus();
                return;
            }

            // Runs only when adding, because the code box is read-only in edit mode. The match
            // ignores case. If loading the shifts throws, the check is skipped and the save still
            // goes ahead.
            if (!_isEdit)
            {
                try
                {
                    var shifts = Database.DbManager.GetShifts();
                    if (shifts.Exists(s => s.ShiftCode.Equals(code, StringComparison.OrdinalIgnoreCase)))
                    {
                        MessageBox.Show($"Shift Code '{code}' already exists. Please choose a different code.", "Validation Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtShiftCode.Focus();
                        return;
                    }
                }
                catch { }
            }

            Shift.ShiftCode = code;
            Shift.ShiftName = name;
            // Times are stored as 24-hour "HH:mm" strings, the same format ParseTime reads back.
            Shift.StartTime = dtpStart.Value.ToString("HH:mm");
            Shift.EndTime = dtpEnd.Value.ToString("HH:mm");
            Shift.LateToleranceMinutes = (int)numLateTol.Value;
            Shift.OTAfterMinutes = (int)numOTAfter.Value;
            // Both combos are DropDownList and always have a selection after PopulateFields, so
            // these fallbacks match its defaults.
            Shift.FirstWeeklyOff = cboFirstWeeklyOff.SelectedItem?.ToString() ?? "Friday";
            Shift.SecondWeeklyOff = cboSecondWeeklyOff.SelectedItem?.ToString() ?? "None";

            try
            {
                // DialogResult is set to OK only after SaveShift returns. If it throws, the error
                // is shown and the dialog stays open for another try.
                Database.DbManager.SaveShift(Shift);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save shift to database:\n{ex.Message}", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    public class PromptDialog : Form
    {
        /// <summary>
        /// Assigned only when closing with OK, so after Cancel or the close box it has not been set
        /// here.
        /// </summary>
        public string InputText { get; private set; }
        private TextBox txtInput;

        public PromptDialog(string title, string promptText)
        {
            Text = title;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(350, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Theme.FormBackground2;
            Font = new Font("Segoe UI", 9f);

            var lbl = new Label
            {
                Text = promptText,
                Left = 15, Top = 15, Width = 300,
                AutoSize = true,
                ForeColor = Theme.TextSecondary
            };

            txtInput = new TextBox
            {
                Left = 15, Top = 38, Width = 300,
                Font = new Font("Segoe UI", 9.5f)
            };

            var btnOk = new Button
            {
                Text = "OK",
                Left = 145, Top = 80, Width = 80, Height = 30,
                DialogResult = DialogResult.OK,
                BackColor = Theme.ButtonPrimary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text = "Cancel",
                Left = 235, Top = 80, Width = 80, Height = 30,
                DialogResult = DialogResult.Cancel,
                BackColor = Theme.Secondary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnCancel.FlatAppearance.BorderSize = 0;

            Controls.Add(lbl);
            Controls.Add(txtInput);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);

            // Enter triggers OK and Esc triggers Cancel, both through the buttons' DialogResult
            // values.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Closing with OK runs this check. An empty or whitespace-only input shows a warning and
        /// cancels the close, so the user stays in the dialog.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
            {
                InputText = txtInput.Text.Trim();
                if (string.IsNullOrEmpty(InputText))
                {
                    MessageBox.Show("Value cannot be empty.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }
            }
            base.OnFormClosing(e);
        }
    }
}
