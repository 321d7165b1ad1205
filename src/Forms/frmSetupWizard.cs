/*
 * Builds a two-screen first-run dialog: a welcome panel whose Get Started button switches to a
 * sign-up form, and a form panel whose Back button switches back. Both panels are built once in
 * the constructor and stay alive, so switching only changes visibility and z-order, and typed
 * values survive a round trip. On Sign Up the required fields are checked and every empty one is
 * tinted. Only a fully valid form is written to settings through DbManager, passed to a background
 * reporter and marked as completed, and then the dialog closes with DialogResult.OK. Small static
 * factories create labels, text boxes, combo boxes and buttons with shared fonts and colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AttendanceManager.Database;
using AttendanceManager.Helpers;

namespace AttendanceManager.Forms
{
    /// <summary>
    /// Callers can treat DialogResult.OK as a finished setup, because DoSignUp is the only place
    /// that sets it, after saving.
    /// </summary>
    public class frmSetupWizard : Form
    {
        // DWM taskbar preview icon management
        private Icon? _taskbarIcon;

        /// <summary>
        /// The Load handler ignores the returned HRESULT, so a rejected attribute leaves the
        /// default title bar. Only a missing DLL or entry point raises an exception, and that is
        /// caught.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        // DWM window attribute constants
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        // Palette
        static readonly Color Indigo = Color.FromArgb(30, 0, 82);
        /// <summary>
        /// Indigo60 fills the Sign Up button and draws the welcome curves, and Indigo20 is the
        /// badge text and the Get Started hover colour.
        /// </summary>
        static readonly Color Indigo60 = Color.FromArgb(123, 51, 224);
        static readonly Color Indigo40 = Color.FromArgb(169, 125, 232);
        static readonly Color Indigo20 = Color.FromArgb(217, 200, 245);
        static readonly Color PageBg = Color.FromArgb(246, 245, 250);
        static readonly Color TextDark = Color.FromArgb(26, 18, 40);
        static readonly Color TextMuted = Color.FromArgb(138, 130, 160);
        static readonly Color Border = Color.FromArgb(212, 206, 224);

        // Layout
        const int BaseW = 980;
        /// <summary>
        /// BaseW and BaseH are both the starting window size and the reference size the welcome
        /// curves are scaled from. LeftW is the width of the image column and of the version label
        /// in the welcome footer.
        /// </summary>
        const int BaseH = 640;
        const int LeftW = 280;
        const int PadL = 48;
        const int MinContentW = 560;

        // Welcome panel
        Panel pnlWelcome;

        // Form panel
        Panel pnlForm;
        /// <summary>
        /// These fields are assigned in BuildFormScreen and stay null until then, so it must run
        /// before any click handler or Rst touches them.
        /// </summary>
        TextBox txtAdminName, txtCompanyName, txtPhone, txtBranches;
        ComboBox cboEmployees, cboUseCase, cboIndustry;
        Button btnGetStarted, btnBack, btnSignUp;
        Label lblSignUpError;

        /// <summary>
        /// Message numbers for the user32 SendMessage overloads declared below.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;
        const int WM_SETICON = 0x0080;
        const int ICON_BIG = 1;

        /// <summary>
        /// This overload marshals lParam as a Unicode string. The IntPtr overload below is the one
        /// ApplyDarkTaskbarIcon uses to pass an icon handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Load is hooked before the panels exist, but it only fires once the window handle is
        /// created, which is after the constructor has built and added both panels.
        /// </summary>
        public frmSetupWizard()
        {
            Text = "Welcome to Prilafen - First Time Setup";
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            Size = new Size(BaseW, BaseH);
            // Stops the window from shrinking below 880x560, which is 100 pixels narrower and 80
            // pixels shorter than the starting size.
            MinimumSize = new Size(880, 560);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Indigo;

            // Window icon
            try
            {
                // If the resource name is not found, the stream is null and the default icon
                // stays. Any exception from building the Icon is swallowed as well.
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AttendanceManager.app_light.ico");
                if (stream != null)
                    Icon = new Icon(stream);
            }
            catch { /* fallback to default */ }

            // This runs in Load because both DWM attributes and WM_SETICON need a real window
            // handle.
            Load += (s, e) =>
            {
                // Titlebar color and icons
                int captionColor = 0x00331A21;
                int textColor    = 0x00FFFFFF;
                try
                {
                    // Each value is passed by reference as a 4-byte int, which matches the size
                    // given in the last argument.
                    DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref captionColor, 4);
                    DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR,    ref textColor,    4);
                }
                catch { /* no dwmapi outside Windows */ }

                // Apply the taskbar icon for the taskbar preview and Alt+Tab
                ApplyDarkTaskbarIcon();
            };

            // These two calls assign pnlWelcome and pnlForm, so they must come before the lines
            // below that use either panel.
            BuildWelcomeScreen();
            BuildFormScreen();

            // Start on welcome screen
            pnlWelcome.BringToFront();
            // The form panel starts hidden, so only the welcome panel is seen whatever stacking
            // order the two filled panels end up in.
            pnlForm.Visible = false;

            Controls.Add(pnlForm);
            Controls.Add(pnlWelcome);
        }
        /// <summary>
        /// Only the big icon is replaced here. The small icon assigned from the constructor is left
        /// as it is.
        /// </summary>
        private void ApplyDarkTaskbarIcon()
        {
            // Use the app.ico resource for the taskbar
            try
            {
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AttendanceManager.app.ico");

                // A missing resource returns early and keeps whatever big icon the window already
                // has.
                if (stream == null) return;

                // The icon is stored in _taskbarIcon so the Icon object stays referenced after
                // this method returns, since only its native handle is handed to the window.
                _taskbarIcon = new Icon(stream);

                // Send WM_SETICON to update the taskbar preview and Alt+Tab app switcher
                SendMessage(Handle, WM_SETICON, (IntPtr)ICON_BIG, _taskbarIcon.Handle);
            }
            catch { /* fallback to default icon */ }
        }

        // ============================================================
        // WELCOME
        // ============================================================
        void BuildWelcomeScreen()
        {
            pnlWelcome = new Panel { Dock = DockStyle.Fill, BackColor = Indigo };

            // The curves are recomputed from the panel's current size on every paint. With a
            // 1960x1280 panel, sx = sy = 2, so the control point (220, -80) lands at (440, -160).
            // Points such as x = -100 make the curves enter from beyond the edge.
            pnlWelcome.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float sx = pnlWelcome.Width  / (float)BaseW;
                float sy = pnlWelcome.Height / (float)BaseH;
                // Alpha falls from 61 to 20 across the four calls, so each later curve is fainter.
                // The first three share one shape, each shifted 160 reference pixels further down.
                DrawCurve(g,  61, -100f*sx, 160f*sy,  220f*sx, -80f*sy,  560f*sx,  -80f*sy,  700f*sx, 200f*sy);
                DrawCurve(g,  46, -100f*sx, 320f*sy,  220f*sx,  80f*sy,  560f*sx,   80f*sy,  700f*sx, 360f*sy);
                DrawCurve(g,  33, -100f*sx, 480f*sy,  220f*sx, 240f*sy,  560f*sx,  240f*sy,  700f*sx, 520f*sy);
                DrawCurve(g,  20,  200f*sx,   0f*sy,  400f*sx, 150f*sy,  300f*sx,  400f*sy,  150f*sx, 580f*sy);
            };

            // Content - vertically centered with TableLayoutPanel
            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
                BackColor = Color.Transparent
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The two 100 percent spacers in rows 0 and 6 split the leftover height equally, which
            // keeps the block vertically centred. For example, 400 spare pixels give 200 above and
            // 200 below.
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));        // top spacer
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));         // badge
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));               // headline
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));               // tagline
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));               // subcopy
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));         // button
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));          // bottom spacer

            // Badge
            var badge = FixedSizeLbl("FIRST-TIME SETUP",
                new Font("Segoe UI", 9f, FontStyle.Bold), Indigo20,
                ContentAlignment.MiddleCenter, 210, 28,
                Color.FromArgb(20, 255, 255, 255));
            // The badge has a fixed 210x28 size and no anchors, so it sits centred in its 28-pixel
            // row. White at alpha 20 gives it a faint translucent fill over the indigo.
            content.Controls.Add(badge, 0, 1);

            // Headline — AutoSize avoids Dock-in-fixed-row clipping
            var headline = AutoTopLbl("Welcome to  Prilafen",
                new Font("Segoe UI", 32f, FontStyle.Bold),
                Color.White, ContentAlignment.MiddleCenter);
            content.Controls.Add(headline, 0, 2);

            // Tagline
            var tagline = AutoTopLbl("TIME ATTENDANCE",
                new Font("Segoe UI", 9f, FontStyle.Bold),
                Color.FromArgb(80, 255, 255, 255), ContentAlignment.MiddleCenter);
            content.Controls.Add(tagline, 0, 3);

            var subcopy = AutoTopLbl(
                "You are one step away from managing your team attendance.\nLets get your workspace ready in under a minute.",
                new Font("Segoe UI", 11f),
                Color.FromArgb(110, 255, 255, 255), ContentAlignment.MiddleCenter);
            content.Controls.Add(subcopy, 0, 4);

            // Anchor None centres the 230x52 button in its 66-pixel row, leaving 7 pixels above
            // and below it.
            btnGetStarted = new Button
            {
                Text      = "Get Started ",
                Font      = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Indigo,
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Size      = new Size(230, 52),
                Anchor    = AnchorStyles.None,
                Cursor    = Cursors.Hand,
            };
            btnGetStarted.FlatAppearance.BorderSize       = 0;
            btnGetStarted.FlatAppearance.MouseOverBackColor = Indigo20;
            // Hover is applied both through FlatAppearance and through BackColor, and the leave
            // handler explicitly restores white.
            btnGetStarted.MouseEnter += (s, e) => btnGetStarted.BackColor = Indigo20;
            btnGetStarted.MouseLeave += (s, e) => btnGetStarted.BackColor = Color.White;
            // This click is the only way from the welcome screen to the form.
            btnGetStarted.Click      += (s, e)  => ShowForm();
            content.Controls.Add(btnGetStarted, 0, 5);

            pnlWelcome.Controls.Add(content);

            // Footer — docked to the bottom
            var welcomeFooter = new Panel { Dock = DockStyle.Bottom, Height = 36,
                                       BackColor = Color.FromArgb(14,255,255,255) };
            // Footer left — version
            var leftLbl = L("NorvaRen · v" + Helpers.AppInfo.Version,
                new Font("Segoe UI", 8.5f),
                Color.FromArgb(45,255,255,255), ContentAlignment.MiddleLeft);
            // The version label matches the image column's width, and its 14-pixel left padding
            // keeps the text off the window edge.
            leftLbl.Dock = DockStyle.Left; leftLbl.Width = LeftW;
            leftLbl.Padding = new Padding(14, 0, 0, 0);

            // Footer right — copyright
            var rightLbl = L("Copyright © 2026 · Pellalix Technologies",
                new Font("Segoe UI", 8.5f),
                Color.FromArgb(45,255,255,255), ContentAlignment.MiddleRight);
            rightLbl.Dock = DockStyle.Right; rightLbl.Width = 180;
            rightLbl.Padding = new Padding(0, 0, 14, 0);

            welcomeFooter.Controls.Add(leftLbl);
            welcomeFooter.Controls.Add(rightLbl);
            pnlWelcome.Controls.Add(welcomeFooter);
        }

        void ShowForm()
        {
            pnlWelcome.Visible = false;
            // Sized first: Mono leaves a hidden docked panel at its default size, and its empty
            // scroll area then throws when shown.
            pnlForm.Size       = ClientSize;
            pnlForm.Visible    = true;
            pnlForm.BringToFront();
            // The null-conditional call puts focus on the first field of the grid.
            txtAdminName?.Focus();
        }

        // ============================================================
        // FORM 
        // ============================================================
        void BuildFormScreen()
        {
            // Layout runs from the outside in: an image column on the left, and on the right a
            // fixed footer with Back and Sign Up below a scrolling area. That area holds the
            // heading, subtitle, field grid and error line.
            pnlForm = new Panel { Dock = DockStyle.Fill, BackColor = Indigo };

            // Left image panel — loaded from embedded resource
            var leftPanel = new Panel { Dock = DockStyle.Left, Width = LeftW, BackColor = Indigo };
            var leftImage = new PictureBox
            {
                Dock     = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor= Indigo
            };
            try
            {
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AttendanceManager.wizard_large.bmp");
                // If the bitmap resource is missing, the picture box stays empty on the indigo
                // background.
                if (stream != null)
                    leftImage.Image = new Bitmap(stream);
            }
            catch { /* fallback to default */ }
            leftPanel.Controls.Add(leftImage);

            var rightOuter = new Panel{ Dock = DockStyle.Fill, BackColor = PageBg };

            // Footer — always visible at bottom, never scrolls
            var foot = new Panel { Dock = DockStyle.Bottom, Height = 62,
                                    BackColor = Color.White };
            // Draws a one-pixel Border-coloured line along the top edge to separate the footer
            // from the fields above it.
            foot.Paint += (s, e) =>
            {
                using var pen = new Pen(Border);
                e.Graphics.DrawLine(pen, 0, 0, foot.Width, 0);
            };

            var lblHint = L("Please fill the form to Sign up",
                new Font("Segoe UI", 9f), TextMuted, ContentAlignment.MiddleLeft);
            lblHint.Dock = DockStyle.Left; lblHint.Width = 310;
            lblHint.Padding = new Padding(20, 0, 0, 0);

            // This right-docked AutoSize flow panel grows to fit both buttons. Its 12-pixel top
            // and bottom padding keeps the 36-pixel buttons near the middle of the 62-pixel
            // footer.
            var footButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, AutoSize = true,
                WrapContents = false, FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 12, 20, 12),
                BackColor = Color.Transparent
            };
            // Back is white with muted text and a grey border, while Sign Up is filled with
            // Indigo60.
            btnBack   = Btn("Back",    Color.White, TextMuted, Border);
            btnSignUp = Btn("Sign Up", Indigo60,    Color.White, Indigo60);
            btnBack.Click   += (s, e) => GoBack();
            btnSignUp.Click += (s, e) => DoSignUp();
            footButtons.Controls.Add(btnBack);
            footButtons.Controls.Add(btnSignUp);
            foot.Controls.Add(lblHint);
            foot.Controls.Add(footButtons);
            rightOuter.Controls.Add(foot);

            // Scrollable middle
            var scroll = new Panel { Dock = DockStyle.Fill };
            // AutoScroll lets the field area scroll when the window is too short for the
            // container, while the footer in rightOuter stays where it is.
            scroll.AutoScroll = true;
            scroll.BackColor  = PageBg;

            // Inner panel — anchored to top, full width of scroll viewer
            var container = new TableLayoutPanel
            {
                Dock             = DockStyle.Top,
                ColumnCount      = 1,
                RowCount         = 4,
                AutoSize         = true,
                AutoSizeMode     = AutoSizeMode.GrowAndShrink,
                MinimumSize      = new Size(MinContentW, 0),
                Padding          = new Padding(PadL, 32, PadL, 20),
                BackColor        = PageBg
            };
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Row heights: heading (auto), subtitle (auto), grid, error
            container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            container.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The grid row is fixed at 312 pixels, exactly 4 groups × (20 + 36 + 22). If the
            // grid's row heights or group count change, this value must change too, or fields get
            // clipped or leave a gap.
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 312f));
            // A fixed 40-pixel row is kept for the error label even while it is hidden.
            container.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));

            var heading = L("Set up your workspace",
                new Font("Segoe UI", 20f, FontStyle.Bold), TextDark,
                ContentAlignment.TopLeft);
            // AutoSize with top docking lets the heading's auto-size row grow to fit the 20-point
            // text.
            heading.AutoSize = true;
            heading.Dock = DockStyle.Top;
            container.Controls.Add(heading, 0, 0);

            var subtitle = L("This helps us personalize Prilafen for your team.  Takes less than a minute.",
                new Font("Segoe UI", 10.5f), TextMuted, ContentAlignment.TopLeft);
            subtitle.AutoSize = true;
            subtitle.Dock = DockStyle.Top;
            container.Controls.Add(subtitle, 0, 1);


            // 2-column, 4-row grid — 7 fields
            var grid = new TableLayoutPanel
            {
                Dock        = DockStyle.Fill,
                ColumnCount = 2,
                RowCount    = 12, // 4 groups × (label+input+spacer)
                BackColor   = Color.Transparent
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            // Each of the 4 groups gets three rows: label, input and an empty spacer. GridFld
            // relies on this 3-row stride.
            for (int i = 0; i < 4; i++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f)); // label
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f)); // input
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f)); // spacer
            }

            txtAdminName   = TB(" e.g. Jamal Uddin");
            txtCompanyName = TB(" e.g. Pellalix Technologies");
            
            txtPhone = TB(" e.g. 01700 000000");
            // Typed characters other than digits, spaces and control keys such as Backspace are
            // swallowed by setting Handled.
            txtPhone.KeyPress += (s,e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != ' ') e.Handled=true; };

            // CB puts "Select..." at index 0, so the real options start at index 1.
            cboEmployees = CB(new[] { "1 - 10", "11 - 50", "51 - 200", "200+" });
            
            txtBranches = TB("");
            // Branches accepts only digits and control keys, with no spaces. An empty box still
            // fails validation in DoSignUp.
            txtBranches.KeyPress += (s,e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled=true; };

            cboUseCase   = CB(new[] { "Time and Attendance", "Access Control", "Both" });
            cboIndustry  = CB(new[] { "Garments", "Manufacturing", "Retail", "Healthcare", "Education", "Other" });
            
            // Seven fields fill the two columns group by group. Group 3 holds only Industry in the
            // left column and leaves its right cell empty. Combo boxes go in through WrapComboBox
            // so they match the text box height.
            GridFld(grid, "Admin Name",       true,  txtAdminName,   0, 0);
            GridFld(grid, "Company Name",     true,  txtCompanyName,  1, 0);
            GridFld(grid, "Phone Number",     true,  txtPhone,        0, 1);
            GridFld(grid, "No. of Employees", true,  WrapComboBox(cboEmployees), 1, 1);
            GridFld(grid, "No. of Branches",  true,  txtBranches,     0, 2);
            GridFld(grid, "Use Case",         true,  WrapComboBox(cboUseCase),    1, 2);
            GridFld(grid, "Industry",         false, WrapComboBox(cboIndustry),   0, 3);

            container.Controls.Add(grid, 0, 2);

            // Error label
            lblSignUpError = L("", new Font("Segoe UI", 9.5f),
                Color.FromArgb(200, 40, 40), ContentAlignment.MiddleLeft);
            lblSignUpError.Dock    = DockStyle.Fill;
            // The error label stays empty and hidden until Err fills and shows it.
            lblSignUpError.Visible = false;
            container.Controls.Add(lblSignUpError, 0, 3);

            scroll.Controls.Add(container);
            rightOuter.Controls.Add(scroll);


            // Add right side (Fill) first, which will fill the remaining space
            pnlForm.Controls.Add(rightOuter);

            // Then add left side (Left) so it sits outside of the right
            pnlForm.Controls.Add(leftPanel);
        }

        /// <summary>
        /// Places a caption at grid row group*3 and its input directly below. For group 2, column 0
        /// that means rows 6 and 7, with row 8 left as the spacer. Left-column cells get a 20-pixel
        /// right margin, which forms the gap between the columns.
        /// </summary>
        void GridFld(TableLayoutPanel grid, string label,
                     bool req, Control input, int col, int group)
        {
            var lbl = L(req ? label + "  *" : label + "  (optional)",
                new Font("Segoe UI", 9f, FontStyle.Bold),
                Color.FromArgb(74, 64, 96), ContentAlignment.BottomLeft);
            lbl.Dock = DockStyle.Fill;
            lbl.Margin = new Padding(0, 0, col == 0 ? 20 : 0, 0);

            input.Dock = DockStyle.Fill;
            input.Margin = new Padding(0, 0, col == 0 ? 20 : 0, 0);

            int r = group * 3;
            grid.Controls.Add(lbl,   col, r);
            grid.Controls.Add(input, col, r + 1);
        }

        // ============================================================
        // ACTIONS
        // ============================================================
        void GoBack()
        {
            // Returns to the welcome screen without clearing typed text or combo selections. Rst
            // only removes red highlights, so reopening the form shows the same values.
            pnlForm.Visible = false;
            pnlWelcome.Visible = true;
            pnlWelcome.BringToFront();
            Rst();
            lblSignUpError.Visible = false;
        }

        void DoSignUp()
        {
            // Clearing every highlight first removes the tint from fields fixed since the last
            // attempt. Each check below sets ok to false without returning early, so all empty
            // required fields are tinted in one pass.
            Rst();
            lblSignUpError.Visible = false;
            bool ok = true;

            // Only check required fields
            if (string.IsNullOrWhiteSpace(txtAdminName.Text))
            {
                Bad(txtAdminName); ok = false;
            }
            if (string.IsNullOrWhiteSpace(txtCompanyName.Text))
            {
                Bad(txtCompanyName); ok = false;
            }
            if (string.IsNullOrWhiteSpace(txtPhone.Text))
            {
                Bad(txtPhone); ok = false;
            }
            // SelectedIndex 0 is the "Select..." entry added by CB, so the <= 0 test treats both
            // the placeholder and no selection (-1) as missing.
            if (cboEmployees.SelectedIndex <= 0)
            {
                Bad(cboEmployees); ok = false;
            }
            // Branches is only checked for being non-blank. The key filter is what keeps typed
            // input to digits.
            if (string.IsNullOrWhiteSpace(txtBranches.Text))
            {
                Bad(txtBranches); ok = false;
            }
            if (cboUseCase.SelectedIndex <= 0)
            {
                Bad(cboUseCase); ok = false;
            }
            // On failure nothing is saved, nothing is reported and the dialog stays open.
            if (!ok) { Err("Please fill in all required fields before continuing."); return; }

            // Save all fields to DB
            DbManager.SaveSetting("AdminName",   txtAdminName.Text.Trim());
            DbManager.SaveSetting("CompanyName", txtCompanyName.Text.Trim());
            DbManager.SaveSetting("Phone",       txtPhone.Text.Trim());
            DbManager.SaveSetting("Employees",   cboEmployees.SelectedItem?.ToString() ?? "");
            DbManager.SaveSetting("Branches",    txtBranches.Text.Trim());
            DbManager.SaveSetting("UseCase",     cboUseCase.SelectedItem?.ToString() ?? "");
            // Industry is optional, so index 0 saves an empty string instead of the placeholder
            // text. The other text values are trimmed before being saved.
            DbManager.SaveSetting("Industry",    cboIndustry.SelectedIndex > 0 ? cboIndustry.SelectedItem.ToString() : "");

            // Non-blocking background log — never shows error to user
            GoogleSheetReporter.SubmitOrQueueAsync(
                GoogleSheetReporter.BuildSignUpPayload(
                    txtAdminName.Text.Trim(),   txtCompanyName.Text.Trim(),
                    txtPhone.Text.Trim(),        cboEmployees.SelectedItem?.ToString() ?? "",
                    txtBranches.Text.Trim(),     cboUseCase.SelectedItem?.ToString() ?? "",
                    cboIndustry.SelectedIndex > 0 ? cboIndustry.SelectedItem.ToString() : "")
            );
            // Mark complete and close
            FirstRunDetector.MarkCompleted();
            // Settings are saved and completion is recorded before DialogResult is set, so if a
            // save throws, the handler stops before this point and the dialog stays open. Close
            // then ends a modal ShowDialog with OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        // ============================================================
        // HELPERS
        // ============================================================
        static Label FixedSizeLbl(string t, Font f, Color c, ContentAlignment a,
                         int w, int h, Color? bg = null)
        {
            var l = L(t, f, c, a);
            l.AutoSize = false;
            l.Size     = new Size(w, h);
            // Anchor None with a fixed size centres the label in its table cell instead of
            // stretching it. The optional bg lets the badge draw its translucent fill.
            l.Anchor   = AnchorStyles.None;
            if (bg.HasValue) l.BackColor = bg.Value;
            return l;
        }

        /// <summary>
        /// Builds a label that fills its parent or table cell.
        /// </summary>
        static Label FillLbl(string t, Font f, Color c, ContentAlignment a)
        { var l = L(t,f,c,a); l.Dock = DockStyle.Fill; return l; }

        static Label AutoTopLbl(string t, Font f, Color c, ContentAlignment a)
        {
            var l = L(t, f, c, a);
            l.AutoSize = true;
            l.Dock     = DockStyle.Top;
            return l;
        }

        /// <summary>
        /// Base factory for every label. A transparent background lets panel colours and the
        /// welcome curves show through, and AutoSize is off so each caller chooses fixed, filled or
        /// automatic sizing.
        /// </summary>
        static Label L(string t, Font f, Color c, ContentAlignment a) =>
            new Label { Text=t, Font=f, ForeColor=c, TextAlign=a,
                         BackColor=Color.Transparent, AutoSize=false };

        /// <summary>
        /// All text inputs share an 11-point font and a white background, which Rst restores after
        /// Bad tints them.
        /// </summary>
        static TextBox TB(string ph) =>
            new TextBox{ Font=new Font("Segoe UI",11f), BorderStyle=BorderStyle.FixedSingle,
                         BackColor=Color.White, ForeColor=TextDark };

        static ComboBox CB(string[] items)
        {
            // DropDownList blocks typed values, so the only possible selections are the
            // placeholder or one of the given items.
            var cb = new ComboBox{ DropDownStyle=ComboBoxStyle.DropDownList,
                                   Font=new Font("Segoe UI",11f), BackColor=Color.White };
            cb.Items.Add("Select...");
            cb.Items.AddRange(items);
            cb.SelectedIndex=0;
            return cb;
        }

        // Wraps a ComboBox in a Panel that matches the input height and fills the cell
        static Control WrapComboBox(ComboBox cb)
        {
            // The height comes from a throwaway TextBox with the same font and border, so wrapped
            // combo boxes line up with the real text boxes. If creating it throws, 30 pixels is
            // used.
            int inputH;
            try { using var tb = new TextBox { Font = new Font("Segoe UI", 11f), BorderStyle = BorderStyle.FixedSingle }; inputH = tb.PreferredHeight; }
            catch { inputH = 30; }

            // MaximumSize caps the height, while its zero width means no width limit. The Fill
            // dock therefore spreads the panel across the cell but not down the whole 36-pixel
            // row.
            var wrap = new Panel {
                BackColor = Color.White,
                Dock = DockStyle.Fill,
                Height = inputH,
                MaximumSize = new Size(0, inputH),
                Padding = new Padding(0)
            };
            cb.Dock = DockStyle.Fill;
            // Bad and Rst change only the combo box colour. The handler below copies that colour
            // to the wrapper, so the whole cell turns red or white together.
            wrap.Controls.Add(cb);
            // Let the panel follow the cb's color at runtime
            cb.BackColorChanged += (s, e) => wrap.BackColor = cb.BackColor;
            return wrap;
        }

        /// <summary>
        /// AutoSize plus 14-pixel side padding sizes each button to its text, and the 8-pixel right
        /// margin spaces neighbouring buttons in the footer flow.
        /// </summary>
        static Button Btn(string text, Color back, Color fore, Color border)
        {
            var b = new Button
            {
                Text = text,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Height = 36,
                AutoSize = true,
                Padding = new Padding(14, 0, 14, 0),
                Margin = new Padding(0, 0, 8, 0),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        /// <summary>
        /// Marks a failed field with a light red background, which Rst undoes.
        /// </summary>
        void Bad(Control c) => c.BackColor = Color.FromArgb(255, 210, 210);
        /// <summary>
        /// Prefixes the message with "!" and makes the error row visible.
        /// </summary>
        void Err(string m) { lblSignUpError.Text = "!  " + m; lblSignUpError.Visible = true; }
        /// <summary>
        /// Resets all seven inputs to white, including the optional Industry box. For combo boxes,
        /// the wrapper panel follows through BackColorChanged.
        /// </summary>
        void Rst()
        {
            foreach (Control c in new Control[] { txtAdminName, txtCompanyName, txtPhone,
                                                   cboEmployees, txtBranches, cboUseCase, cboIndustry })
                c.BackColor = Color.White;
        }

        /// <summary>
        /// Draws one cubic Bézier from (x0, y0) to (x3, y3) through two control points, in Indigo60
        /// at the given alpha with a 1.3-pixel pen that is disposed after each call.
        /// </summary>
        static void DrawCurve(Graphics g, int alpha,
                        float x0, float y0, float x1, float y1,
                        float x2, float y2, float x3, float y3)
        {
            using var p = new Pen(Color.FromArgb(alpha, Indigo60), 1.3f);
            g.DrawBezier(p, new PointF(x0, y0), new PointF(x1, y1),
                             new PointF(x2, y2), new PointF(x3, y3));
        }
    }
}
