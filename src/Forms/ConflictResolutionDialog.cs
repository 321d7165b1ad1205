/*
 * Shows a fixed-size dialog that lists only the fields where the software employee and the device
 * employee of one sync record differ, with a Software or Device choice for each. The constructor
 * trims and compares the three values once and stores them. BuildUI then lays out one table row
 * per mismatch and keeps that row's radio buttons in fields, which BtnOk_Click reads to pick the
 * final values. Saving writes the employee through DbManager. Only when a software value was
 * chosen and the device is reported connected are the chosen values also written to the device
 * through SBXPCDLL; the device snapshot takes them once the device holds them.
 */
using AttendanceManager.Database;
using AttendanceManager.Models;
using sbxpc;

namespace AttendanceManager.Forms;

public class ConflictResolutionDialog : Form
{
    /// <summary>
    /// Source of both employee records and the BiometricId; BtnOk_Click changes its
    /// SoftwareEmployee in place before saving it.
    /// </summary>
    private readonly SyncRecord _rec;
    private readonly string _serial;
    /// <summary>
    /// Queried only when Save is pressed, so the device's connection state at that moment decides
    /// whether a push is tried.
    /// </summary>
    private readonly Func<bool> _isConnected;

    // radio buttons per mismatched field (named so we can read them later)
    private RadioButton? _rdoNameSw, _rdoNameDev;
    /// <summary>
    /// These stay null for fields that match, which is why the click handler checks the mismatch
    /// flag or uses ?. before reading them.
    /// </summary>
    private RadioButton? _rdoCardSw, _rdoCardDev;
    private RadioButton? _rdoPwSw, _rdoPwDev;

    private readonly bool _nameMismatch, _cardMismatch, _pwMismatch;
    /// <summary>
    /// Trimmed copies, with a null record or value read as empty; both the comparisons and the
    /// saved values use these rather than the raw record values.
    /// </summary>
    private readonly string _swName, _devName;
    private readonly string _swCard, _devCard;
    private readonly string _swPw,   _devPw;

    public ConflictResolutionDialog(SyncRecord rec, string serial, Func<bool> isConnected)
    {
        _rec       = rec;
        _serial    = serial;
        _isConnected = isConnected;

        var sw  = rec.SoftwareEmployee;
        var dev = rec.DeviceEmployee;

        _swName = (sw?.EmployeeName ?? "").Trim();
        _devName= (dev?.EmployeeName ?? "").Trim();
        _swCard = (sw?.CardNo ?? "").Trim();
        _devCard= (dev?.CardNo ?? "").Trim();
        _swPw   = (sw?.Password ?? "").Trim();
        _devPw  = (dev?.Password ?? "").Trim();

        // The comparison ignores case after trimming, so " Ann Lee" and "ann lee" count as equal
        // and get no row.
        _nameMismatch = !string.Equals(_swName,  _devName, StringComparison.OrdinalIgnoreCase);
        _cardMismatch = !string.Equals(_swCard,  _devCard, StringComparison.OrdinalIgnoreCase);
        _pwMismatch   = !string.Equals(_swPw,    _devPw,   StringComparison.OrdinalIgnoreCase);

        BuildUI();
    }

    private void BuildUI()
    {
        // Each mismatch adds a 50-pixel row under a 32-pixel header; with two mismatches the table
        // is 132 high and the client area is 80 + 132 + 14 + 36 + 20 = 282.
        int mismatches = (_nameMismatch ? 1 : 0) + (_cardMismatch ? 1 : 0) + (_pwMismatch ? 1 : 0);
        int rowH    = 50;
        int tableH  = 32 + mismatches * rowH;
        int btnH    = 36;
        int formW   = 730;
        int formH   = 80 + tableH + 14 + btnH + 20;

        Text            = $"Resolve Conflict — ID #{_rec.BiometricId}";
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode       = AutoScaleMode.Font;
        FormBorderStyle     = FormBorderStyle.FixedDialog;
        StartPosition       = FormStartPosition.CenterParent;
        MaximizeBox         = false;
        MinimizeBox         = false;
        BackColor           = Theme.FormBackground2;
        Font                = new Font("Segoe UI", 9.5f);
        ClientSize          = new Size(formW, formH);

        // header strip
        var pnlHeader = new Panel
        {
            Dock      = DockStyle.Top,
            Height    = 68,
            BackColor = Theme.ErrorHeader
        };
        pnlHeader.Controls.Add(new Label
        {
            Text      = "Resolve Conflict — Enrollment #" + _rec.BiometricId,
            Font      = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.White,
            Left      = 14, Top = 10, AutoSize = true
        });
        pnlHeader.Controls.Add(new Label
        {
            Text      = $"{mismatches} difference(s) found. Tick which value to keep per field, then Save & Push.",
            Font      = new Font("Segoe UI", 8.5f),
            ForeColor = Color.FromArgb(255, 200, 200),
            Left      = 14, Top = 38, Width = formW - 28, Height = 22,
            UseMnemonic = false
        });

        // comparison table
        int tableW = formW - 24;
        var pnlTable = new Panel
        {
            Left = 12, Top = 80, Width = tableW, Height = tableH,
            BackColor = Color.White
        };
        // Draws the table's one-pixel border inside its bounds; AddFieldRow adds the row
        // separators as further Paint handlers.
        pnlTable.Paint += (_, e) =>
        {
            using var brd = new Pen(Color.FromArgb(220, 216, 240));
            e.Graphics.DrawRectangle(brd, 0, 0, pnlTable.Width - 1, pnlTable.Height - 1);
        };

        // column header row
        int x1 = 0, x2 = 100, x3 = 285, x4 = 470;
        // The KEEP column takes whatever width is left, 706 − 470 = 236 at the fixed form width of
        // 730.
        int w1 = 100, w2 = 185, w3 = 185, w4 = tableW - x4;
        AddCell(pnlTable, "FIELD",    x1, 0, w1, 32, bold: true, muted: true, bg: Color.FromArgb(248,246,255));
        AddCell(pnlTable, "SOFTWARE", x2, 0, w2, 32, bold: true, muted: true, bg: Color.FromArgb(248,246,255));
        AddCell(pnlTable, "DEVICE",   x3, 0, w3, 32, bold: true, muted: true, bg: Color.FromArgb(248,246,255));
        AddCell(pnlTable, "KEEP",     x4, 0, w4, 32, bold: true, muted: true, bg: Color.FromArgb(248,246,255));

        // data rows + radio cells
        int rowY = 32;

        // Rows stack in the order name, card, password, each placed at the current rowY, so a
        // skipped field leaves no gap.
        if (_nameMismatch)
        {
            string swName  = string.IsNullOrEmpty(_swName) ? "(empty)" : _swName;
            string devName = string.IsNullOrEmpty(_devName) ? "(empty)" : _devName;
            (_rdoNameSw, _rdoNameDev) = AddFieldRow(pnlTable, rowY, rowH,
                "Name", swName, devName, x1, x2, x3, x4, w1, w2, w3, w4);
            rowY += rowH;
        }
        if (_cardMismatch)
        {
            string swCard  = string.IsNullOrEmpty(_swCard)  ? "(none)" : _swCard;
            string devCard = string.IsNullOrEmpty(_devCard) ? "(none)" : _devCard;
            (_rdoCardSw, _rdoCardDev) = AddFieldRow(pnlTable, rowY, rowH,
                "Card No", swCard, devCard, x1, x2, x3, x4, w1, w2, w3, w4);
            rowY += rowH;
        }
        if (_pwMismatch)
        {
            // The password itself is never shown; its length is hinted with dots capped at ten, so
            // a 14-character password shows as ten dots.
            string swPw  = string.IsNullOrEmpty(_swPw)  ? "(none)" : new string('•', Math.Min(_swPw.Length, 10));
            string devPw = string.IsNullOrEmpty(_devPw) ? "(none)" : new string('•', Math.Min(_devPw.Length, 10));
            (_rdoPwSw, _rdoPwDev) = AddFieldRow(pnlTable, rowY, rowH,
                "Password", swPw, devPw, x1, x2, x3, x4, w1, w2, w3, w4);
        }

        // button row
        int btnY = 80 + tableH + 14;
        // The buttons sit 14 pixels below the table, matching the 14 plus button height reserved
        // in formH.
        var btnOk     = new RoundedButton { Text = "Save & Push to Device", Left = 12,  Top = btnY, Width = 190, Height = btnH, BackColor = Theme.ButtonPrimary, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        var btnCancel = new RoundedButton { Text = "Cancel",                Left = 210, Top = btnY, Width = 100, Height = btnH, BackColor = Theme.Secondary,     ForeColor = Color.White, Font = new Font("Segoe UI", 9f) };

        Controls.Add(pnlHeader);
        Controls.Add(pnlTable);
        Controls.Add(btnOk);
        Controls.Add(btnCancel);

        btnOk.Click     += BtnOk_Click;
        // Cancel closes the dialog without writing anything.
        btnCancel.Click += (_, __) => Close();
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    private static void AddCell(Panel parent, string text, int x, int y, int w, int h,
        bool bold = false, bool muted = false, Color bg = default)
    {
        // An unset bg (the default Color) falls back to white, so only the header cells get their
        // tinted background.
        var lbl = new Label
        {
            Text      = text,
            Font      = new Font("Segoe UI", 8.5f, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = muted ? Color.FromArgb(122, 110, 146) : Theme.TextPrimary,
            BackColor = bg == default ? Color.White : bg,
            Left = x, Top = y, Width = w, Height = h,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 4, 0)
        };
        parent.Controls.Add(lbl);
    }

    /// <summary>
    /// Builds one table row and returns its two radio buttons for the caller to keep. Both buttons
    /// share a new panel, so Windows Forms makes them exclusive within that row only. Software
    /// starts checked, so pressing Save without touching a row keeps the software value.
    /// </summary>
    private static (RadioButton sw, RadioButton dev) AddFieldRow(
        Panel parent,
        int y, int rowH,
        string fieldName,
        string swVal,
        string devVal,
        int x1, int x2, int x3, int x4,
        int w1, int w2, int w3, int w4)
    {
        // row separator line
        int capturedY = y;
        // Each call adds one more handler to the table's Paint event, drawing a line along this
        // row's top edge at capturedY.
        parent.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(240, 237, 248));
            e.Graphics.DrawLine(pen, 0, capturedY, parent.Width, capturedY);
        };

        AddCell(parent, fieldName, x1, y, w1, rowH, bold: true);
        AddCell(parent, swVal,   x2, y, w2, rowH);
        AddCell(parent, devVal,  x3, y, w3, rowH);

        // keep column — radio buttons side by side inside that cell
        var pnlKeep = new Panel { Left = x4 + 4, Top = y, Width = w4 - 4, Height = rowH, BackColor = Color.White };

        var rdoSw = new RadioButton
        {
            Text      = "Software",
            Left      = 4, Top = (rowH - 20) / 2,
            Width     = 90, Height = 20,
            Font      = new Font("Segoe UI", 9f),
            Checked   = true,
            BackColor = Color.White
        };
        var rdoDev = new RadioButton
        {
            Text      = "Device",
            Left      = 98, Top = (rowH - 20) / 2,
            Width     = 80, Height = 20,
            Font      = new Font("Segoe UI", 9f),
            BackColor = Color.White
        };

        pnlKeep.Controls.Add(rdoSw);
        pnlKeep.Controls.Add(rdoDev);
        parent.Controls.Add(pnlKeep);

        return (rdoSw, rdoDev);
    }

    // ── OK button — apply all selections and apply device update ──────────────

    private void BtnOk_Click(object? sender, EventArgs e)
    {
        // A field with no mismatch keeps the software value, which equals the device value apart
        // from case.
        string useName  = _nameMismatch  ? (_rdoNameSw?.Checked == true ? _swName  : _devName) : _swName;
        string useCard  = _cardMismatch  ? (_rdoCardSw?.Checked == true ? _swCard  : _devCard) : _swCard;
        string usePw    = _pwMismatch    ? (_rdoPwSw?.Checked   == true ? _swPw    : _devPw)   : _swPw;

        // 1. update software DB
        var emp = _rec.SoftwareEmployee;
        emp.EmployeeName = useName;
        emp.CardNo       = useCard;
        emp.Password     = usePw;
        // The software employee is always saved with the chosen values, whether or not the device
        // is updated afterwards.
        DbManager.UpsertEmployee(emp);

        // 2. check anything actually changed — only push then
        bool somethingChanged =
            (_nameMismatch && _rdoNameSw?.Checked == true) ||
            (_cardMismatch && _rdoCardSw?.Checked == true && !string.IsNullOrWhiteSpace(useCard)) ||
            (_pwMismatch   && _rdoPwSw?.Checked   == true && !string.IsNullOrWhiteSpace(usePw));

        // somethingChanged is true only when a software value was picked for a differing field,
        // since picking Device means the device already holds that value. A chosen card or
        // password must also be non-blank. For example, picking Device for the name and Software
        // for a blank card gives false, so nothing is pushed and the message reports only the
        // database save.
        bool pushedToDevice = false;
        string? pushError = null;
        // The conditions run left to right, so the connection callback is invoked only when a push
        // is wanted and BiometricId parses as an integer.
        if (somethingChanged && int.TryParse(_rec.BiometricId, out int userId) && _isConnected())
        {
            // The machine number and privilege come from the device record and are passed
            // unchanged to each write.
            int mc = _rec.DeviceEmployee.MachineNumber;
            int privilege = _rec.DeviceEmployee.Privilege;
            // Called with 0 before the writes and with 1 in the finally block, so the second call
            // is made even when a write throws.
            SBXPCDLL.EnableDevice(mc, 0);
            try
            {
                // Each chosen write must be sent and accepted for the push to count.
                bool sent = true;
                // update display name if chosen
                if (_nameMismatch && _rdoNameSw!.Checked)
                    sent &= SBXPCDLL.SetUserName1(mc, userId, useName);

                // update card if chosen
                if (_cardMismatch && _rdoCardSw!.Checked && !string.IsNullOrWhiteSpace(useCard))
                    sent &= int.TryParse(useCard, out int cardNum) && cardNum > 0 &&
                            SBXPCDLL.SetEnrollData1(mc, userId, 11, privilege, IntPtr.Zero, cardNum);

                // update password if chosen
                if (_pwMismatch && _rdoPwSw!.Checked && !string.IsNullOrWhiteSpace(usePw))
                {
                    // A card is sent only when it parses as a positive integer, so a card such as
                    // "A12" is saved locally but not sent. Likewise, the password is sent only
                    // when EncodePassword returns a value above zero.
                    int pwInt = frmEmployees.EncodePassword(usePw);
                    sent &= pwInt > 0 && SBXPCDLL.SetEnrollData1(mc, userId, 15, privilege, IntPtr.Zero, pwInt);
                }
                pushedToDevice = sent;
                if (!sent) pushError = "a chosen value was not sent, or the device refused it";
            }
            catch (Exception ex) { pushError = ex.Message; }
            finally
            {
                try { SBXPCDLL.EnableDevice(mc, 1); } catch { }
            }
        }

        // 3. update device snapshot in DB (so dashboard refreshes correctly), once the device
        // holds the chosen values: nothing was to be pushed, or the push went through.
        if (!somethingChanged || pushedToDevice)
        {
            if (_nameMismatch)
                DbManager.UpdateDeviceSnapshotEmployeeName(_serial, _rec.BiometricId, useName);
            // Card and password are written to the snapshot on every such save, while the name
            // is written only when it differed.
            DbManager.SetDeviceSnapshotCredentials(_serial, _rec.BiometricId, useCard, usePw);
        }

        // With no software choices, the message says only that the database was saved. When a push
        // was wanted but a write failed, the reason is added; when it did not happen for another
        // reason above, the not-connected text is added.
        string msg = "Changes saved to database.";
        if (somethingChanged && pushedToDevice)
            msg += "\nYour choices were pushed to the device successfully.";
        else if (somethingChanged && pushError != null)
            msg += $"\n\nThe device was not updated: {pushError}";
        else if (somethingChanged && !pushedToDevice)
            msg += "\n\nDevice was not connected — database updated but device not pushed.\n" +
                   "Reconnect the device to apply the changes there.";

        MessageBox.Show(msg, "Resolved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }
}
