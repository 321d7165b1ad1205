/*
 * Builds the main window: a left sidebar with brand, navigation, a promo image and a footer of
 * counts; a content area that hosts one view at a time; a bottom status bar; and a top-right
 * update button with a red dot. Each navigation click creates a new view with this form as its
 * owner, swaps it in through ShowPanel, and moves the highlight and accent strip through
 * SetActive. SetStatus, RefreshCounts and RefreshSyncBadge are public, so hosted views can call
 * back into the window. On Load the caption is recoloured, the taskbar icon is set and a
 * background version check may reveal the dot.
 */
using System.Runtime.InteropServices;
using AttendanceManager.Helpers;

namespace AttendanceManager.Forms
{
    public class frmMain : Form
    {
        private Panel panelSidebar;
        private Panel panelContent;
        private Button btnDevices, btnEmployees, btnAttendance, btnOfficeManagement, btnReport;
        private Label  lblStatus, lblCounts;
        /// <summary>
        /// Button now highlighted; SetActive uses it to reset the previous button when another one
        /// becomes active.
        /// </summary>
        private Button? _activeNavBtn;
        /// <summary>
        /// Thin accent strip that sits beside navFlow in panelNav, not inside it; a button's Top,
        /// measured inside navFlow, lines up with panelNav because navFlow is docked at panelNav's
        /// top.
        /// </summary>
        private Panel? _activeBar;
        private Button? btnCheckUpdate;
        /// <summary>
        /// Red dot over the update button's corner, shown only while a check has reported a newer
        /// version.
        /// </summary>
        private Panel? pnlUpdateDot;
        /// <summary>
        /// Version details from the last check that found a newer version; a manual check that
        /// finds none sets it back to null.
        /// </summary>
        private GoogleSheetReporter.UpdateInfo? _pendingUpdate;

        // Dark title bar to match sidebar
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);
        /// <summary>
        /// Desktop Window Manager attribute ids for the caption background colour and the caption
        /// text colour.
        /// </summary>
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR    = 36;

        // Set taskbar icon to app.ico
        [DllImport("user32.dll")]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
        /// <summary>
        /// WM_SETICON with ICON_BIG replaces only the window's large icon, which the taskbar shows,
        /// and leaves the small title-bar icon alone.
        /// </summary>
        private const int WM_SETICON = 0x0080;
        private const int ICON_BIG   = 1;
        /// <summary>
        /// Held in a field so the icon whose handle was sent to the window stays referenced for the
        /// form's lifetime.
        /// </summary>
        private System.Drawing.Icon? _taskbarIcon;

        public frmMain()
        {
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            BuildUI();
            // Fills the footer once at start; the method is public so the count can be refreshed
            // after employees change.
            RefreshCounts();
            // These steps need the window handle, so they wait for Load; the update check, being
            // async void, starts last and does not hold up the handler.
            Load += (s, e) =>
            {
                // Dark title bar
                int captionColor = 0x331A21;  // BGR of #211A33
                int textColor    = 0xFFFFFF;
                // The size 4 is the byte size of the int colour passed by reference; the returned
                // result is not checked.
                try
                {
                    DwmSetWindowAttribute(Handle, DWMWA_CAPTION_COLOR, ref captionColor, 4);
                    DwmSetWindowAttribute(Handle, DWMWA_TEXT_COLOR,    ref textColor,    4);
                }
                catch { }
                ApplyDarkTaskbarIcon();
                CheckForUpdateOnStartup();
            };
        }

        /// <summary>
        /// Loads the embedded dark icon and sends it as the big icon; a missing resource returns
        /// early and any failure is swallowed, leaving the icon set in BuildUI.
        /// </summary>
        private void ApplyDarkTaskbarIcon()
        {
            try
            {
                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AttendanceManager.app.ico");
                if (stream == null) return;
                _taskbarIcon = new System.Drawing.Icon(stream);
                SendMessage(Handle, WM_SETICON, ICON_BIG, _taskbarIcon.Handle);
            } catch { }
        }

        private void BuildUI()
        {
            Text = "NorvaRen";
            Size = new Size(1100, 700);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.FormBackground;

            // Light title bar icon
            try
            {
                using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AttendanceManager.app_light.ico");
                // Setting Icon gives the window both its icons from the light image;
                // ApplyDarkTaskbarIcon later replaces only the big one.
                if (stream != null) Icon = new System.Drawing.Icon(stream);
            }
            catch { }

            // ── Sidebar ──────────────────────────────────────────
            panelSidebar = new Panel
            {
                Dock = DockStyle.Left,
                Width = 240,
                BackColor = Theme.Sidebar
            };

            // Brand
            var panelBrand = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = Color.Transparent
            };

            var picBrand = new PictureBox
            {
                Left      = 12,
                Top       = 18,
                Width     = 44,
                Height    = 44,
                SizeMode  = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // A missing or unreadable resource leaves the brand picture empty instead of stopping
            // the build.
            try
            {
                var stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("AttendanceManager.Symbol_Light_Transparent.png");
                if (stream != null)
                    picBrand.Image = new Bitmap(stream);
            }
            catch { }

            var lblBrand = new Label
            {
                Text      = "PRILAFEN TIME\nATTENDANCE",
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 10, FontStyle.Bold),
                Left      = 62,
                Top       = 0,
                Width     = 160,
                Height    = 80,
                TextAlign = ContentAlignment.MiddleLeft
            };

            panelBrand.Controls.Add(picBrand);
            panelBrand.Controls.Add(lblBrand);

            // Nav buttons
            var panelNav = new Panel { Dock = DockStyle.Fill };
            // Lets the navigation list scroll when the sidebar is too short to show every entry.
            panelNav.AutoScroll = true;
            panelNav.BackColor = Color.Transparent;

            // Grows and shrinks to fit its entries, so its PreferredSize.Height is the height the
            // navigation needs, which the sidebar resize handler subtracts.
            var navFlow = new FlowLayoutPanel
            {
                Dock          = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                WrapContents  = false,
                AutoSize      = true,
                AutoSizeMode  = AutoSizeMode.GrowAndShrink,
                BackColor     = Color.Transparent
            };

            var lblNavManagement = new Label
            {
                Text      = "MANAGEMENT",
                Width     = 200,
                Height    = 20,
                Margin    = new Padding(14, 2, 0, 2),
                ForeColor = Theme.NavSectionLabel,
                Font      = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize  = false
            };
            // The first argument is a glyph from the Segoe MDL2 Assets font, drawn by
            // MakeSidebarButton; the order these are added to navFlow sets their top-to-bottom
            // order.
            btnDevices           = MakeSidebarButton("\uE713", "Devices");
            btnOfficeManagement  = MakeSidebarButton("\uE8F4", "Office Management");
            btnEmployees  = MakeSidebarButton("\uE716", "Employees");

            var lblNavTrack = new Label
            {
                Text      = "TRACKING",
                Width     = 200,
                Height    = 20,
                Margin    = new Padding(14, 2, 0, 2),
                ForeColor = Theme.NavSectionLabel,
                Font      = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize  = false
            };
            btnAttendance = MakeSidebarButton("\uE787", "Attendance");
            btnReport     = MakeSidebarButton("\uE9D2", "Report");

            navFlow.Controls.Add(lblNavManagement);
            navFlow.Controls.Add(btnDevices);
            navFlow.Controls.Add(btnOfficeManagement);
            navFlow.Controls.Add(btnEmployees);
            navFlow.Controls.Add(lblNavTrack);
            navFlow.Controls.Add(btnAttendance);
            navFlow.Controls.Add(btnReport);

            // Active indicator bar
            _activeBar = new Panel
            {
                Width     = 3,
                Left      = 0,
                BackColor = Theme.NavAccent
            };

            panelNav.Controls.Add(navFlow);
            // Added after navFlow, so SetActive must bring it to front for it to draw over the
            // active button's left edge.
            panelNav.Controls.Add(_activeBar);

            // Footer counts
            lblCounts = new Label
            {
                ForeColor = Theme.SidebarSubtext,
                Font      = new Font("Segoe UI", 8f),
                Dock      = DockStyle.Bottom,
                Height    = 60,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding   = new Padding(5)
            };

            // Advertisement panel
            var pnlAd = new Panel
            {
                Dock      = DockStyle.Bottom,
                Height    = 240,
                BackColor = Color.Transparent,
                Padding   = new Padding(8, 4, 8, 4),
                Cursor    = Cursors.Hand
            };
            var picAd = new PictureBox
            {
                Dock      = DockStyle.Fill,
                SizeMode  = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Cursor    = Cursors.Hand
            };
            // The promo image comes from ad.png beside the executable; when the file is absent or
            // fails to load, the panel stays blank but is still clickable.
            try
            {
                var adPath = System.IO.Path.Combine(Application.StartupPath, "ad.png");
                if (System.IO.File.Exists(adPath))
                    picAd.Image = new Bitmap(adPath);
            }
            catch { }

            // One handler serves both panel and picture, so a click on the padding or the image
            // opens the same address in the default browser; UseShellExecute is what lets a web
            // address be opened, and launch failures are swallowed.
            EventHandler openAd = (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://prilafen.example/") { UseShellExecute = true }); }
                catch { }
            };
            pnlAd.Click  += openAd;
            picAd.Click  += openAd;
            pnlAd.Controls.Add(picAd);

            // Adjust ad panel height as sidebar height changes
            panelSidebar.Resize += (s, e) =>
            {
                // Space left after brand (80), navigation and footer (60) goes to the promo,
                // clamped to 60..300. Example: sidebar 640 high, navigation 248 → 640−80−248−60 =
                // 252 kept; a 900-high sidebar gives 512, capped at 300; a very short one still
                // gets 60.
                int brandHeight  = 80;
                int footerHeight = 60;
                int available    = panelSidebar.Height - brandHeight - navFlow.PreferredSize.Height - footerHeight;
                int adHeight     = Math.Max(60, Math.Min(300, available));
                pnlAd.Height     = adHeight;
            };

            panelSidebar.Controls.Add(pnlAd);
            panelSidebar.Controls.Add(lblCounts);
            panelSidebar.Controls.Add(panelNav);
            panelSidebar.Controls.Add(panelBrand);

            // ── Content area ──────────────────────────────────────
            panelContent = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(15)
            };

            // ── Status bar ────────────────────────────────────────
            lblStatus = new Label
            {
                Dock      = DockStyle.Bottom,
                Height    = 25,
                BackColor = Theme.StatusBar,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8f),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding   = new Padding(10, 0, 0, 0),
                Text      = "Ready"
            };

            // The status bar, added last, is docked first and spans the full width under the
            // sidebar; the sidebar then takes the left edge and the content panel, added first,
            // fills the rest.
            Controls.Add(panelContent);
            Controls.Add(panelSidebar);
            Controls.Add(lblStatus);

            // Built after the docked panels, so bringing the button and dot to front puts them
            // above the content area they overlap.
            BuildUpdateButton();

            // Every click builds a new view, so a view's on-screen state is not kept when
            // switching away and back, and clicking the active entry reloads it.
            btnDevices.Click          += (s, e) => { ShowPanel(new frmDevices(this));          SetActive(btnDevices); };
            btnEmployees.Click        += (s, e) => { ShowPanel(new frmEmployees(this));        SetActive(btnEmployees); };
            btnAttendance.Click       += (s, e) => { ShowPanel(new frmAttendance(this));       SetActive(btnAttendance); };
            btnOfficeManagement.Click += (s, e) => { ShowPanel(new frmOfficeManagement(this)); SetActive(btnOfficeManagement); };
            btnReport.Click           += (s, e) => { ShowPanel(new frmReport(this));           SetActive(btnReport); };

            // Show devices by default
            ShowPanel(new frmDevices(this));
            SetActive(btnDevices);
        }

        /// <summary>
        /// Adds a free-floating auto-sized button and its dot to the form itself, not to a docked
        /// panel, and keeps both pinned to the top-right on every resize.
        /// </summary>
        private void BuildUpdateButton()
        {
            btnCheckUpdate = new Button
            {
                Text  = "Check for Update",
                Font  = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Theme.TextMuted,
                AutoSize  = true,
                Padding   = new Padding(10, 4, 10, 4),
                Cursor    = Cursors.Hand
            };
            btnCheckUpdate.FlatAppearance.BorderColor  = Theme.CardBorder;
            btnCheckUpdate.FlatAppearance.BorderSize   = 1;
            btnCheckUpdate.Click += (s, e) => ShowUpdateStatus();

            pnlUpdateDot = new Panel { Size = new Size(9, 9), Visible = false };
            // The ellipse is drawn one pixel smaller than the 9×9 panel so its right and bottom
            // edges are not clipped.
            pnlUpdateDot.Paint += (s, e) =>
            {
                using var brush = new SolidBrush(Theme.Danger);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.FillEllipse(brush, 0, 0, pnlUpdateDot.Width - 1, pnlUpdateDot.Height - 1);
            };

            Controls.Add(btnCheckUpdate);
            Controls.Add(pnlUpdateDot);
            btnCheckUpdate.BringToFront();
            pnlUpdateDot.BringToFront();

            PositionUpdateButton();
            Resize += (s, e) => PositionUpdateButton();
        }

        private void PositionUpdateButton()
        {
            // Resize can fire before BuildUpdateButton has created the button, so positioning is
            // skipped until it exists.
            if (btnCheckUpdate == null) return;
            btnCheckUpdate.Top  = 10;
            // Keeps the button 16 pixels in from the right; e.g. client width 1084 and button
            // width 130 give Left 938.
            btnCheckUpdate.Left = ClientSize.Width - btnCheckUpdate.Width - 16;
            // The dot overlaps the button's top-right corner, 6 pixels in from its right edge and
            // 3 above its top.
            pnlUpdateDot!.Left  = btnCheckUpdate.Right - 6;
            pnlUpdateDot.Top    = btnCheckUpdate.Top - 3;
        }

        /// <summary>
        /// Silent check run once from Load: a null result or a version not newer than
        /// AppInfo.Version leaves the dot hidden; otherwise the details are kept and only the dot
        /// is shown, with no dialog.
        /// </summary>
        private async void CheckForUpdateOnStartup()
        {
            var info = await GoogleSheetReporter.GetLatestVersionInfoAsync();
            if (info != null && GoogleSheetReporter.IsNewerVersion(info.Version, AppInfo.Version))
            {
                _pendingUpdate  = info;
                pnlUpdateDot!.Visible = true;
            }
        }

        /// <summary>
        /// The button is disabled and relabelled while awaiting, so repeated clicks cannot start
        /// overlapping checks; the finally block restores its text and state whatever the outcome.
        /// </summary>
        private async void ShowUpdateStatus()
        {
            string original = btnCheckUpdate!.Text;
            btnCheckUpdate.Enabled = false;
            btnCheckUpdate.Text    = "Checking...";
            try
            {
                var info = await GoogleSheetReporter.GetLatestVersionInfoAsync();
                // One flag drives both the stored update and the dot, so a manual check that finds
                // nothing also hides a dot left by the startup check.
                bool available = info != null
                              && GoogleSheetReporter.IsNewerVersion(info.Version, AppInfo.Version);
                _pendingUpdate        = available ? info : null;
                pnlUpdateDot!.Visible = available;

                // available is true only when info is non-null, which is why info can be
                // dereferenced here.
                if (available)
                    frmUpdateAvailable.Show(this, info!.Version, info.Notes, info.DownloadUrl);
                else
                    MessageBox.Show(this, "You're using the latest version.",
                                    "NorvaRen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                btnCheckUpdate.Enabled = true;
                btnCheckUpdate.Text    = original;
            }
        }

        // Segoe MDL2 Assets icon + label nav button
        private Button MakeSidebarButton(string icon, string label)
        {
            // Text stays empty and is drawn in Paint instead, so icon and label can use different
            // fonts at fixed places: the icon centred in a 24-pixel column from x 16, the label
            // from x 48, with an ellipsis if too long.
            var btn = new Button
            {
                Text      = "",
                Width     = 240,
                Height    = 40,
                Margin    = new Padding(0),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font      = new Font("Segoe UI", 10),
                Cursor    = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize          = 0;
            btn.FlatAppearance.MouseOverBackColor  = Theme.SidebarHover;
            btn.FlatAppearance.MouseDownBackColor  = Theme.SidebarActive;

            btn.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                if (!string.IsNullOrEmpty(icon))
                {
                    // Fonts are created on every paint and disposed when the handler ends.
                    using var iconFont = new Font("Segoe MDL2 Assets", 14);
                    TextRenderer.DrawText(g, icon, iconFont,
                        new Rectangle(16, 0, 24, btn.Height),
                        Color.FromArgb(210, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                using var lblFont = new Font("Segoe UI", 10);
                TextRenderer.DrawText(g, label, lblFont,
                    new Rectangle(48, 0, btn.Width - 52, btn.Height),
                    Color.FromArgb(230, 255, 255, 255), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };

            return btn;
        }

        /// <summary>
        /// The previous button goes back to transparent with the normal hover colour; the new one
        /// gets the active colour as both background and hover colour, so hovering does not change
        /// how it looks.
        /// </summary>
        private void SetActive(Button btn)
        {
            if (_activeNavBtn != null)
            {
                _activeNavBtn.BackColor = Color.Transparent;
                _activeNavBtn.FlatAppearance.MouseOverBackColor = Theme.SidebarHover;
            }
            _activeNavBtn = btn;
            btn.BackColor = Theme.SidebarActive;
            btn.FlatAppearance.MouseOverBackColor = Theme.SidebarActive;

            // Slide accent bar to active button
            _activeBar!.Top    = btn.Top;
            _activeBar!.Height = btn.Height;
            _activeBar!.BringToFront();
        }

        /// <summary>
        /// Only one view is hosted at a time: the previous one is removed from the content area
        /// and disposed before the new one is docked to fill it.
        /// </summary>
        public void ShowPanel(Control panel)
        {
            var previous = panelContent.Controls.Cast<Control>().ToList();
            panelContent.Controls.Clear();
            previous.ForEach(c => c.Dispose());
            panel.Dock = DockStyle.Fill;
            panelContent.Controls.Add(panel);
        }

        public void SetStatus(string message)
        {
            // Two leading spaces add to the label's 10-pixel left padding to indent the message.
            lblStatus.Text = "  " + message;
        }

        /// <summary>
        /// Reads the employee count from the database and shows it above the version; if the query
        /// throws, the footer keeps its previous text.
        /// </summary>
        public void RefreshCounts()
        {
            try
            {
                int employees = Database.DbManager.GetEmployeeCount();
                lblCounts.Text = $"Employees: {employees}" +
                                 $"\nPrilafen Time Attendance v{AppInfo.Version}";
            }
            catch { }
        }

        /// <summary>
        /// Passes the call to the Employees view only when that view is the one shown; with any
        /// other view nothing happens.
        /// </summary>
        public void RefreshSyncBadge()
        {
            foreach (Control control in panelContent.Controls)
            {
                if (control is frmEmployees employeesView)
                {
                    employeesView.RefreshSyncBadge();
                    return;
                }
            }
        }
    }
}
