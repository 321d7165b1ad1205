/*
 * Lists the configured attendance terminals in a grid and lets the user add, edit and delete them
 * through a dialog. Connecting, disconnecting and clock sync go through the sbxpc.SBXPCDLL calls.
 * Connection, in-progress and auto-pull state live in static collections keyed by the device's
 * database Id, so they outlive a grid reload and any new instance of the control. A successful
 * connect reads six device facts on a worker thread, caches them and paints the row. It then
 * starts a background pull that writes each enrolled user into the device snapshot, fills blank
 * employee card numbers and passwords, and saves fingerprint templates under the app data folder.
 * Grid row i always shows _devices[i], and the selection, click and status-update code all rely on
 * that.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;


namespace AttendanceManager.Forms
{
    /// <summary>
    /// Handlers run on the UI thread and push device I/O into Task.Run, applying results after the
    /// await; the main form reference is used only for status text, counts and the sync badge.
    /// </summary>
    public class frmDevices : UserControl
    {
        // Track connection state per device
        private static Dictionary<int, bool> _connectionState = new();
        // Track devices currently being connected (async)
        private static HashSet<int> _connectingDevices = new();

        // Devices whose auto-pull of employees (+ credentials) after connecting is running
        private static HashSet<int> _autoPullingDevices = new(); // re-entrancy guard per device
        /// <summary>
        /// Passed as the last argument of ConnectTcpip for TCP devices; nothing in this class
        /// assigns it, so it stays 0.
        /// </summary>
        private static int dev_pass = 0;

        /// <summary>
        /// Used only for SetStatus, RefreshCounts and RefreshSyncBadge, so progress from background
        /// work reaches the main window.
        /// </summary>
        private frmMain _main;
        /// <summary>
        /// Replaced wholesale by LoadDevices; its order must match the grid rows, because handlers
        /// turn a row index straight into _devices[index].
        /// </summary>
        private List<Models.Device> _devices = new();

        // Device info panel
        private Panel pnlDeviceInfo;
        /// <summary>
        /// Assigned through the out parameters of MakeStatCell while the info panel is built, so
        /// none is null once BuildUI has run.
        /// </summary>
        private Label lblInfoProductCode, lblInfoSerial, lblInfoDeviceId, lblInfoTime, lblInfoUsers, lblInfoAdmins;

        // Per-device cached strip values (Device ID, Product Code, Serial, Time, Users, Admins)
        // only populated after a successful connect (where info is freshly read); kept for reuse
        // when the user selects a different row (avoids burning another USB handle that may not be released yet).
        private static Dictionary<int, (string ProductCode, string Serial, string DeviceId, string DeviceTime, string Users, string Admins)> _infoCache = new();

        private DataGridView grid;
        /// <summary>
        /// Enabled flags follow the selected row's state through UpdateButtonsState, except during
        /// a time sync, when SetButtonsEnabled switches them all at once.
        /// </summary>
        private RoundedButton btnAdd, btnEdit, btnDelete, btnConnect, btnDisconnect, btnSyncTime;
        /// <summary>
        /// Shows "Connected: name" only when the device that just connected is the selected row;
        /// Disconnect blanks it.
        /// </summary>
        private Label lblConnected;

        public frmDevices(frmMain main)
        {
            // Font-based autoscaling is set before BuildUI, so the controls created there scale
            // against the 7x15 design font size.
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            _main = main;
            BuildUI();
            // LoadDevices fills the grid, so it has to run after BuildUI has created it.
            LoadDevices();
        }

        private void BuildUI()
        {
            // DPI factor for the fixed pixel sizes below; at 150% scaling it is 1.5, so the
            // 45-pixel Sl. No. column becomes 67 pixels after the int cast.
            float dpi = UiKit.DpiScale(this);
            BackColor = Theme.FormBackground;

            // Header strip
            var header = UiKit.MakePageHeader("MANAGEMENT", "Device Management");

            // Toolbar
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(16, 6, 4, 2),
                BackColor = Color.Transparent
            };
            // Each toolbar button has a white face with coloured text and a matching one-pixel
            // border, and sizes itself to its text.
            btnAdd = MkBtn("＋ Add Device", Color.White, Color.FromArgb(0x52, 0x00, 0xB8), Color.FromArgb(0x52, 0x00, 0xB8), 1);
            btnEdit = MkBtn("✎ Edit", Color.White, Color.FromArgb(0x3D, 0x35, 0x51), Color.FromArgb(0x3D, 0x35, 0x51), 1);
            btnDelete = MkBtn("✕ Delete", Color.White, Color.FromArgb(0xB9, 0x1C, 0x1C), Color.FromArgb(0xB9, 0x1C, 0x1C), 1);
            btnConnect = MkBtn("⚡ Connect", Color.White, Color.FromArgb(0x1A, 0x6E, 0x3C), Color.FromArgb(0x1A, 0x6E, 0x3C), 1);
            btnDisconnect = MkBtn("↩ Disconnect", Color.White, Color.FromArgb(0x6C, 0x75, 0x7D), Color.FromArgb(0x6C, 0x75, 0x7D), 1);
            btnSyncTime = MkBtn("↻ Sync Time", Color.White, Color.FromArgb(0x8A, 0x57, 0x00), Color.FromArgb(0x8A, 0x57, 0x00), 1);
            // Separators group the toolbar into create, modify and device actions; with
            // WrapContents the groups move onto a new line when the page is narrow.
            toolbar.Controls.AddRange(new Control[] {
                btnAdd, MkSep(),
                btnEdit, btnDelete, MkSep(),
                btnConnect, btnDisconnect, btnSyncTime
            });

            // Connected label
            lblConnected = new Label
            {
                Text = "",
                Dock = DockStyle.Bottom,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.Green,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Padding = new Padding(5, 0, 0, 0)
            };

            // Grid
            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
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
                    Padding = new Padding(8, 0, 0, 0),
                },
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Padding = new Padding(8, 0, 0, 0),
                    Font = new Font("Segoe UI", 9F),
                    ForeColor = Color.Black,
                    SelectionBackColor = Theme.RowSelection,
                    SelectionForeColor = Theme.RowSelectionFore,
                },
                GridColor = Color.FromArgb(0xF0, 0xED, 0xF8),
                EnableHeadersVisualStyles = false
            };
            UiKit.ScaleGridChrome(grid, dpi, 34, 40);

            // Grid columns
            grid.Columns.Add("SlNo", "Sl. No.");
            // These column names are the keys the painters, status updates and click handlers look
            // up as strings, so renaming one needs the same change in each of those lookups.
            grid.Columns.Add("DeviceName", "Device Name");
            grid.Columns.Add("MachineNumber", "Device ID");
            grid.Columns.Add("ConnectionType", "Type");
            grid.Columns.Add("IPAddress", "IP Address");
            grid.Columns.Add("Port", "Port");
            grid.Columns.Add("Status", "Status");
            foreach (DataGridViewColumn col in grid.Columns)
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            // Fixed widths for compact columns; Device Name + IP Address share remaining space.
            grid.Columns["SlNo"].Width = (int)(45 * dpi);
            grid.Columns["MachineNumber"].Width = (int)(75 * dpi);
            grid.Columns["ConnectionType"].Width = (int)(72 * dpi);
            grid.Columns["Port"].Width = (int)(58 * dpi);
            grid.Columns["Status"].Width = (int)(110 * dpi);
            // The two Fill columns split the width left by the fixed columns 60:40; with 500 spare
            // pixels DeviceName gets about 300 and IPAddress 200, and neither shrinks below its
            // scaled minimum.
            grid.Columns["DeviceName"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["DeviceName"].FillWeight = 60;
            grid.Columns["DeviceName"].MinimumWidth = (int)(140 * dpi);
            grid.Columns["IPAddress"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["IPAddress"].FillWeight = 40;
            grid.Columns["IPAddress"].MinimumWidth = (int)(120 * dpi);

            // Every row shows the same "Details" caption because UseColumnTextForButtonValue
            // ignores the cell value; whether a click acts is decided in Grid_CellClick.
            var btnCol = new DataGridViewButtonColumn
            {
                Name = "Details",
                HeaderText = "",
                Text = "Details",
                UseColumnTextForButtonValue = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                Width = (int)(72 * dpi),
                FlatStyle = FlatStyle.Flat
            };
            btnCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            btnCol.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnCol.DefaultCellStyle.Padding = new Padding(2);
            grid.Columns.Add(btnCol);
            // Sorting is off for every column, including the button column added last, so rows
            // never reorder away from the _devices list they mirror.
            foreach (DataGridViewColumn col in grid.Columns)
                col.SortMode = DataGridViewColumnSortMode.NotSortable;

            // Device Info Panel (shown at the bottom when connected)
            pnlDeviceInfo = BuildDeviceInfoPanel();

            // Docked controls are laid out from the last added to the first. The info panel
            // therefore takes the very bottom and the connected label sits above it. The header
            // tops the page with the toolbar under it, and the card added first fills the space
            // left.
            Controls.Add(UiKit.WrapInCard(grid, DockStyle.Fill, 0, 16, 6));
            Controls.Add(toolbar);
            Controls.Add(header);
            Controls.Add(lblConnected);
            Controls.Add(pnlDeviceInfo);
            UiKit.ApplyHeaderPainting(grid);
            // Two CellPainting handlers are chained, and each returns early for columns it does
            // not own, so the Status badge and the type, number and mono cells never draw over one
            // another.
            grid.CellPainting += Grid_StatusCellPainting;
            grid.CellPainting += Grid_CellTypePainting;

            // Events
            btnAdd.Click += BtnAdd_Click;
            btnEdit.Click += BtnEdit_Click;
            btnDelete.Click += BtnDelete_Click;
            btnConnect.Click += BtnConnect_Click;
            btnDisconnect.Click += BtnDisconnect_Click;
            btnSyncTime.Click += BtnSyncTime_Click;
            grid.SelectionChanged += Grid_SelectionChanged;
            grid.CellClick += Grid_CellClick;
            // The hover cursor hints whether Details will respond: a hand for a connected device,
            // the no-entry cursor otherwise, using the same connection test as the click handler.
            grid.CellMouseEnter += (s, e) =>
            {
                // The Count check covers a row that exists while _devices does not yet line up
                // with the grid.
                if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["Details"].Index && e.RowIndex < _devices.Count)
                {
                    var device = _devices[e.RowIndex];
                    bool connected = _connectionState.ContainsKey(device.Id) && _connectionState[device.Id];
                    grid.Cursor = connected ? Cursors.Hand : Cursors.No;
                }
            };
            // Leaving any cell resets the cursor, so neither the hand nor the no-entry cursor
            // sticks after moving off the button column.
            grid.CellMouseLeave += (s, e) =>
            {
                grid.Cursor = Cursors.Default;
            };

        }

        // =====================================================================
        private Panel BuildDeviceInfoPanel()
        {
            // Dynamic, responsive widget strip:
            // — Solid panel behind the stats
            //   — Stats grid: 3 columns of (caption above value)
            // No fixed element sizes. Layout fills available width; horizontal
            // divider repositions to follow panel center. lblConnected reports
            // the selected device's runtime status independently of the panel.
            var card = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 130,
                BackColor = Theme.DeviceInfoPanel,
                Visible = false,
                Padding = new Padding(14, 0, 14, 0)
            };

            // ==== Stats grid (3 columns x 2 rows, each cell: caption above value) ====
            var statsGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0),
            };
            // The three widths total exactly 100 percent; the extra 0.01 goes to the last column.
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            statsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            statsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            statsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // Row 0 holds the identity values and row 1 the live values; each call also sets the
            // matching lblInfo field through its out parameter.
            statsGrid.Controls.Add(MakeStatCell("PRODUCT CODE", out lblInfoProductCode), 0, 0);
            statsGrid.Controls.Add(MakeStatCell("SERIAL NUMBER", out lblInfoSerial), 1, 0);
            statsGrid.Controls.Add(MakeStatCell("DEVICE ID", out lblInfoDeviceId), 2, 0);
            statsGrid.Controls.Add(MakeStatCell("DEVICE TIME", out lblInfoTime), 0, 1);
            statsGrid.Controls.Add(MakeStatCell("USER COUNT", out lblInfoUsers), 1, 1);
            statsGrid.Controls.Add(MakeStatCell("ADMIN COUNT", out lblInfoAdmins), 2, 1);

            // ==== Horizontal divider — repositions itself to follow panel center ====
            var divider = new Panel
            {
                Height = 1,
                BackColor = Theme.DeviceInfoDivider,
                Dock = DockStyle.None,
                Left = 0,
            };
            // A local function lets the resize handler and the first call share the same placement
            // logic.
            void RepositionDivider()
            {
                divider.Width = card.ClientSize.Width;
                // Half the card height puts the line between the two 50 percent stat rows; at the
                // default 130-pixel height it sits at y = 65.
                divider.Top = card.Height / 2;
            }

            // Added before the stats grid, so the divider is above it in z-order and stays visible
            // through the transparent table.
            card.Controls.Add(divider);
            card.Controls.Add(statsGrid);
            card.Resize += (s, e) => RepositionDivider();
            // Called once up front because Resize only fires on later size changes.
            RepositionDivider();

            return card;
        }

        private Panel MakeStatCell(string caption, out Label valueLabel)
        {
            // The padding keeps caption and value 16 pixels in from the cell's left edge and clear
            // of the row divider.
            var cell = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(16, 8, 8, 6) };
            var cap = new Label
            {
                Text = caption,
                ForeColor = Theme.DeviceInfoCaption,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                Dock = DockStyle.Top,
                Height = 17,
                TextAlign = ContentAlignment.BottomLeft,
            };
            // Starts as the em dash placeholder this control uses everywhere for a field that
            // could not be read.
            valueLabel = new Label
            {
                Text = "—",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            cell.Controls.Add(valueLabel);  // value FILLS the cell below the caption
            cell.Controls.Add(cap);         // caption docked Top in front
            return cell;
        }

        /// <summary>
        /// Reads the six info values on the calling thread, shows them, and caches them under
        /// deviceId, the same cache the connect handler fills.
        /// </summary>
        private void LoadDeviceInfo(int deviceId, Models.Device d)
        {
            // Turns any read into display text: a throw or a null or blank result becomes "—", and
            // anything else is trimmed.
            static string Safe(Func<string> fn)
            {
                try { var v = fn(); return string.IsNullOrWhiteSpace(v) ? "—" : v.Trim(); }
                catch { return "—"; }
            }

            // The device is disabled with EnableDevice(…,0) for the reads and re-enabled with
            // EnableDevice(…,1); the catch repeats the re-enable so a throw part-way through does
            // not leave the device off.
            try
            {
                // DISABLE device for exclusive access while reading
                sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 0);

                lblInfoProductCode.Text = Safe(() => { sbxpc.SBXPCDLL.GetProductCode(d.MachineNumber, out string v); return v; });
                lblInfoSerial.Text = Safe(() => { sbxpc.SBXPCDLL.GetSerialNumber(d.MachineNumber, out string v); return v; });

                // GetDeviceInfo index 2 feeds the Device ID field; its own try keeps a failure
                // here from skipping the reads that follow.
                try { sbxpc.SBXPCDLL.GetDeviceInfo(d.MachineNumber, 2, out uint vd); lblInfoDeviceId.Text = vd.ToString(); } catch { lblInfoDeviceId.Text = "—"; }
                // Shown as zero-padded date and time separated by three spaces, the same format
                // the connect handler writes to the cache.
                try { if (sbxpc.SBXPCDLL.GetDeviceTime(d.MachineNumber, out int y, out int mo, out int day, out int hh, out int mi, out int ss, out int wd)) lblInfoTime.Text = $"{y:0000}-{mo:00}-{day:00}   {hh:00}:{mi:00}:{ss:00}"; } catch { lblInfoTime.Text = "—"; }

                // Status index 2 fills the user count and index 1 the admin count, the same
                // indexes the connect handler reads.
                lblInfoUsers.Text = Safe(() => { sbxpc.SBXPCDLL.GetDeviceStatus(d.MachineNumber, 2, out uint v); return v.ToString(); });
                lblInfoAdmins.Text = Safe(() => { sbxpc.SBXPCDLL.GetDeviceStatus(d.MachineNumber, 1, out uint v); return v.ToString(); });

                // RE-ENABLE device for normal operation
                sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 1);

                // Cache stats so re-selecting the same row doesn't burn another USB handle
                _infoCache[deviceId] = (lblInfoProductCode.Text, lblInfoSerial.Text, lblInfoDeviceId.Text, lblInfoTime.Text, lblInfoUsers.Text, lblInfoAdmins.Text);

                // The panel only appears on the path where the re-enable and the cache write both
                // succeeded.
                pnlDeviceInfo.Visible = true;
            }
            catch
            {
                // Ensure device is re-enabled even on error
                sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 1);
            }
        }

        /// <summary>
        /// Hides the panel and resets every value to the placeholder, so showing the panel later
        /// never flashes another device's figures.
        /// </summary>
        private void ClearDeviceInfo()
        {
            pnlDeviceInfo.Visible = false;
            lblInfoProductCode.Text = "—";
            lblInfoSerial.Text = "—";
            lblInfoDeviceId.Text = "—";
            lblInfoTime.Text = "—";
            lblInfoUsers.Text = "—";
            lblInfoAdmins.Text = "—";
        }

        /// <summary>
        /// Shared factory for the toolbar buttons; every caller here passes a border size of 1.
        /// </summary>
        internal static RoundedButton MkBtn(string text, Color bg, Color fg, Color border, int borderSz)
            => new RoundedButton { Text = text, BackColor = bg, ForeColor = fg, Height = 32, AutoSize = true, Padding = new Padding(10, 0, 10, 0), Margin = new Padding(0, 4, 4, 4), Font = new Font("Segoe UI", 9F), BorderColor = border, BorderSize = borderSz };
        /// <summary>
        /// One-pixel vertical rule whose 8-pixel top and bottom margins centre it against the
        /// 32-pixel buttons beside it.
        /// </summary>
        internal static Panel MkSep() => new Panel { Width = 1, Height = 20, BackColor = Color.FromArgb(212, 206, 224), Margin = new Padding(2, 8, 2, 8) };

        // =====================================================================
        // Data
        // =====================================================================
        private void LoadDevices()
        {
            // Re-reads all devices from the database and rebuilds each row's status from the
            // static maps keyed by Id, so a reload after add, edit or delete keeps every device's
            // connected badge.
            _devices = Database.DbManager.GetDevices();
            grid.Rows.Clear();
            foreach (var d in _devices)
            {
                bool connected = _connectionState.ContainsKey(d.Id) && _connectionState[d.Id];
                bool connecting = _connectingDevices.Contains(d.Id);
                // These status strings must match the cases in Grid_StatusCellPainting, or the
                // badge falls through to the red default.
                string status = "Disconnected";
                Color statusBg = Color.White;

                if (connecting) { status = "Connecting..."; statusBg = Theme.TintConnecting; }
                else if (connected) { status = "Connected"; statusBg = Theme.TintConnected; }

                // Computed before the add, so the first row gets 1, the second 2, and so on.
                int slNo = grid.Rows.Count + 1;
                grid.Rows.Add(slNo, d.DeviceName, d.MachineNumber, d.ConnectionType, d.IPAddress, d.Port, status);
                // Rows.Add appends, so the last row is the one just added; its whole-row back
                // colour carries the status tint.
                var latestRow = grid.Rows[grid.Rows.Count - 1];
                latestRow.DefaultCellStyle.BackColor = statusBg;

                // Update Details button color
                var detailsCell = latestRow.Cells["Details"];
                // The Details cell colours signal whether the button will work; disconnected rows
                // get the greyed theme colours.
                if (connected)
                {
                    detailsCell.Style.BackColor = Theme.StatusConnected;
                    detailsCell.Style.ForeColor = Color.White;
                }
                else
                {
                    detailsCell.Style.BackColor = Theme.ButtonDisabled;
                    detailsCell.Style.ForeColor = Theme.TextDisabled;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the row index falls outside _devices, so every
        /// caller checks for null before use.
        /// </summary>
        private Models.Device SelectedDevice()
        {
            var row = grid.CurrentRow;
            if (row == null || row.Index < 0 || row.Index >= _devices.Count) return null;
            return _devices[row.Index];
        }

        // =====================================================================
        // CRUD
        // =====================================================================
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // A null argument opens the dialog in create mode; the using declaration disposes it
            // when the handler returns.
            using var dlg = new DeviceDialog(null);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // Only an OK result is saved; the reload afterwards shows the new device in
                // database order.
                Database.DbManager.SaveDevice(dlg.Device);
                LoadDevices();
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            var d = SelectedDevice();
            if (d is null) { MessageBox.Show("Select a device first."); return; }
            // The selected Device object goes to the dialog, and whatever dlg.Device holds on OK
            // is saved.
            using var dlg = new DeviceDialog(d);
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                Database.DbManager.SaveDevice(dlg.Device);
                LoadDevices();
            }
        }

        private void BtnDelete_Click(object sender, EventArgs e)
        {
            var d = SelectedDevice();
            if (d is null) { MessageBox.Show("Select a device first."); return; }
            // Deletion needs an explicit Yes; any other answer leaves the database and the grid
            // untouched.
            if (MessageBox.Show($"Delete '{d.DeviceName}'?", "Confirm",
                MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Database.DbManager.DeleteDevice(d.Id);
                // The reload shifts later rows up, so row indexes keep matching _devices.
                LoadDevices();
            }
        }

        // =====================================================================
        // Button State Management
        // =====================================================================
        private void SetButtonsEnabled(bool enabled)
        {
            // A blanket switch used only around the time sync; it overrides the per-device rules
            // in UpdateButtonsState.
            btnConnect.Enabled = enabled;
            btnDisconnect.Enabled = enabled;
            btnAdd.Enabled = enabled;
            btnEdit.Enabled = enabled;
            btnDelete.Enabled = enabled;
            btnSyncTime.Enabled = enabled;
        }

        private void UpdateButtonsState()
        {
            // Marshals to the UI thread before touching button state, so a call from a worker
            // thread still works.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateButtonsState()));
                return;
            }

            var device = SelectedDevice();
            // With no selection every device action is disabled; Add is left as it was.
            if (device == null)
            {
                btnConnect.Enabled = false;
                btnDisconnect.Enabled = false;
                btnSyncTime.Enabled = false;
                btnEdit.Enabled = false;
                btnDelete.Enabled = false;
                return;
            }

            btnEdit.Enabled = true;
            btnDelete.Enabled = true;

            bool isConnecting = _connectingDevices.Contains(device.Id);
            bool isConnected = _connectionState.ContainsKey(device.Id) && _connectionState[device.Id];

            // While a connect is in flight this toolbar offers no second connect, disconnect or
            // sync for the device; Edit and Delete stay available.
            if (isConnecting)
            {
                // While connecting: disable all except Edit/Delete
                btnConnect.Enabled = false;
                btnDisconnect.Enabled = false;
                btnSyncTime.Enabled = false;
                return;
            }

            // Exactly one of Connect and Disconnect is enabled, and Sync Time follows Disconnect.
            if (isConnected)
            {
                // Connected state
                btnConnect.Enabled = false;
                btnDisconnect.Enabled = true;
                btnSyncTime.Enabled = true;
            }
            else
            {
                // Disconnected state
                btnConnect.Enabled = true;
                btnDisconnect.Enabled = false;
                btnSyncTime.Enabled = false;
            }
        }

        // =====================================================================
        // Grid Status Cell Painting — draws a status badge inside Status column
        // =====================================================================
        private void Grid_StatusCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Header cells (row -1) and the row-header area (column -1) keep default painting.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name != "Status") return;
            var text = e.Value?.ToString();
            if (string.IsNullOrWhiteSpace(text)) return;

            Color badgeBg, textColor, dotColor;
            // The text picks the palette; anything unlisted, such as "Failed" from the connect
            // handler, gets the red default.
            switch (text)
            {
                case "Connected":       badgeBg = Color.FromArgb(232,247,239); textColor = Color.FromArgb(26,110,60);  dotColor = Color.FromArgb(39,174,96);  break;
                case "Disconnected":    badgeBg = Color.FromArgb(245,244,248); textColor = Color.FromArgb(138,130,160); dotColor = Color.FromArgb(176,168,196); break;
                case "Connecting...":  badgeBg = Color.FromArgb(255,248,236); textColor = Color.FromArgb(138,87,0);  dotColor = Color.FromArgb(234,179,8); break;
                case "Reading Info...": badgeBg = Color.FromArgb(219,234,254); textColor = Color.FromArgb(29,78,216); dotColor = Color.FromArgb(59,130,246); break;
                default:                badgeBg = Color.FromArgb(254,226,226); textColor = Color.FromArgb(185,28,28); dotColor = Color.FromArgb(239,68,68); break;
            }
            UiKit.DrawStatusBadge(e, text, badgeBg, textColor, dotColor);
        }

        // =====================================================================
        // Type & connection-meta cell painters
        // =====================================================================
        private void Grid_CellTypePainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Empty cells keep default painting, and the switch ignores Status and Details, which
            // other code draws.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var columnName = grid.Columns[e.ColumnIndex].Name;
            var text = e.Value?.ToString();
            if (string.IsNullOrWhiteSpace(text)) return;

            // The serial number gets muted text, Type gets a pill, and the three numeric or
            // address columns get a monospaced style.
            switch (columnName)
            {
                case "SlNo":           UiKit.DrawMutedNumber(e, text);  break;
                case "ConnectionType": UiKit.DrawTypePill(e, text);     break;
                case "MachineNumber":
                case "IPAddress":
                case "Port":           UiKit.DrawMonoCell(e, text);     break;
            }
        }

        // =====================================================================
        // Update grid row status with color
        // =====================================================================
        private void UpdateGridRowStatus(int deviceId, string status, Color? backColor = null)
        {
            // Switches to the UI thread before touching the grid, so a call from a worker thread
            // still works.
            if (grid.InvokeRequired)
            {
                grid.Invoke(new Action(() => UpdateGridRowStatus(deviceId, status, backColor)));
                return;
            }

            // Rows are matched by position against _devices; the loop finds the row whose device
            // Id matches and stops at the first hit.
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                if (i < _devices.Count && _devices[i].Id == deviceId)
                {
                    grid.Rows[i].Cells["Status"].Value = status;
                    // A null colour resets the row to white instead of keeping its previous tint.
                    if (backColor.HasValue)
                        grid.Rows[i].DefaultCellStyle.BackColor = backColor.Value;
                    else
                        grid.Rows[i].DefaultCellStyle.BackColor = Color.White;
                    break;
                }
            }
        }

        /// <summary>
        /// Recolours only the Details cell of the matching row; whether a click opens diagnostics
        /// is decided by _connectionState, not by these colours.
        /// </summary>
        private void UpdateGridRowDetailsButton(int deviceId, bool connected)
        {
            if (grid.InvokeRequired)
            {
                grid.Invoke(new Action(() => UpdateGridRowDetailsButton(deviceId, connected)));
                return;
            }

            for (int i = 0; i < grid.Rows.Count; i++)
            {
                if (i < _devices.Count && _devices[i].Id == deviceId)
                {
                    var cell = grid.Rows[i].Cells["Details"];
                    if (connected)
                    {
                        cell.Style.BackColor = Theme.ButtonAccent;
                        cell.Style.ForeColor = Color.White;
                    }
                    else
                    {
                        cell.Style.BackColor = Theme.ButtonDisabled;
                        cell.Style.ForeColor = Theme.TextDisabled;
                    }
                    break;
                }
            }
        }

        // =====================================================================
        // Connect / Disconnect (Async with status updates)
        // =====================================================================
        private async void BtnConnect_Click(object sender, EventArgs e)
        {
            // The device is fixed at click time and captured in d, so changing the selection
            // during the awaits does not change which device is connected.
            var d = SelectedDevice();
            if (d is null) { MessageBox.Show("Select a device first."); return; }

            // Check if already connected
            if (_connectionState.ContainsKey(d.Id) && _connectionState[d.Id])
            {
                // A device already marked connected is refused before any SDK call.
                MessageBox.Show("Device is already connected.");
                return;
            }

            // Check if already connecting
            if (_connectingDevices.Contains(d.Id))
            {
                // The second guard stops a double click from starting two concurrent connects for
                // the same device.
                MessageBox.Show("Connection is already in progress for this device.");
                return;
            }

            // Mark as connecting and update UI
            _connectingDevices.Add(d.Id);
            // The row and buttons are updated before the await, so the user sees "Connecting..."
            // while the worker thread blocks on the SDK.
            UpdateGridRowStatus(d.Id, "Connecting...", Theme.TintConnecting);
            UpdateButtonsState();

            // Both are set inside the worker lambda and read only after the await, so no locking
            // is needed.
            bool ok = false;
            string? errMsg = null;

            // Run connection in background thread
            await Task.Run(() =>
            {
                try
                {
                    // Called before every connect attempt, whatever the connection type.
                    sbxpc.SBXPCDLL.DotNET();
                    // The type strings must match exactly, including case; any other value leaves
                    // ok false and ends in the "Connection Failed" message. USB goes through
                    // ConnectSerial with port and baud both 0.
                    if (d.ConnectionType == "TCP")
                        ok = sbxpc.SBXPCDLL.ConnectTcpip(d.MachineNumber, d.IPAddress, d.Port, dev_pass);
                    else if (d.ConnectionType == "Serial")
                        ok = sbxpc.SBXPCDLL.ConnectSerial(d.MachineNumber, d.ComPort, d.Baudrate);
                    else if (d.ConnectionType == "USB")
                        ok = sbxpc.SBXPCDLL.ConnectSerial(d.MachineNumber, 0, 0);
                }
                catch (Exception ex)
                {
                    // Only the message is kept; it is shown after the await, on the UI thread.
                    errMsg = ex.Message;
                }
            });

            // Remove from connecting set
            _connectingDevices.Remove(d.Id);

            // A thrown exception is reported as "Failed" with an error box, separate from a false
            // return, which gets the warning box further down.
            if (errMsg != null)
            {
                _connectionState[d.Id] = false;
                UpdateGridRowStatus(d.Id, "Failed", Theme.TintFailed);
                UpdateGridRowDetailsButton(d.Id, false);
                UpdateButtonsState();
                MessageBox.Show($"Connection error for '{d.DeviceName}': {errMsg}", "Connection Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Stored before the info read, so the device already counts as connected while
            // "Reading Info..." shows.
            _connectionState[d.Id] = ok;

            if (ok)
            {
                // The row stays non-green until the six reads finish; the buttons keep the
                // connecting layout until UpdateButtonsState runs at the end.
                UpdateGridRowStatus(d.Id, "Reading Info...", Theme.TintReading);

                // Read product code / serial / device ID / device time / users / admins in background thread.
                string productCode = "—", serial = "—", deviceId = "—";
                // Each value starts as the placeholder, so a read that returns false or throws
                // leaves "—".
                string deviceTime = "—", users = "—", admins = "—";
                await Task.Run(() =>
                {
                    try
                    {
                        // The reads run with the device disabled and re-enable it afterwards. Each
                        // read has its own try, so one failure does not skip the rest, and the
                        // outer catch still re-enables.
                        sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 0);
                        try { if (sbxpc.SBXPCDLL.GetProductCode(d.MachineNumber, out string v)) productCode = string.IsNullOrWhiteSpace(v) ? "—" : v.Trim(); } catch { }
                        try { if (sbxpc.SBXPCDLL.GetSerialNumber(d.MachineNumber, out string v)) serial = string.IsNullOrWhiteSpace(v) ? "—" : v.Trim(); } catch { }
                        try { if (sbxpc.SBXPCDLL.GetDeviceInfo(d.MachineNumber, 2, out uint v)) deviceId = v.ToString(); } catch { }
                        // Each part is zero-padded, so a reading of 9:05:03 shows as 09:05:03.
                        try { if (sbxpc.SBXPCDLL.GetDeviceTime(d.MachineNumber, out int y, out int mo, out int day, out int hh, out int mi, out int ss, out int wd)) deviceTime = $"{y:0000}-{mo:00}-{day:00}   {hh:00}:{mi:00}:{ss:00}"; } catch { }
                        try { if (sbxpc.SBXPCDLL.GetDeviceStatus(d.MachineNumber, 2, out uint v)) users = v.ToString(); } catch { }
                        try { if (sbxpc.SBXPCDLL.GetDeviceStatus(d.MachineNumber, 1, out uint v)) admins = v.ToString(); } catch { }
                        sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 1);
                    }
                    catch { try { sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 1); } catch { } }
                });

                // Cache info for this device
                _infoCache[d.Id] = (productCode, serial, deviceId, deviceTime, users, admins);

                // The cache entry written just above is what Grid_SelectionChanged reuses when
                // this row is selected again, so the device is not queried on every selection.
                UpdateGridRowStatus(d.Id, "Connected", Theme.TintConnected);
                UpdateGridRowDetailsButton(d.Id, true);

                // Pull users + FP templates in the background so the
                // device's employees land in SQLite without a manual "Pull All" click.
                _ = AutoPullEmployeesAsync(d);

                // Only update selected-device label/info when this device is currently highlighted
                var sel = SelectedDevice();
                // The selection may have moved during the awaits, so the label and panel are
                // filled only when this device is still highlighted; otherwise the cache supplies
                // them on the next selection. The auto-pull has already run up to its first await
                // by this point.
                if (sel != null && sel.Id == d.Id)
                {
                    lblConnected.Text = $"Connected: {d.DeviceName}";
                    // Stores the machine number in a static on Program, where code outside this
                    // control can reach it.
                    Program.gMachineNumber = d.MachineNumber;
                    lblInfoProductCode.Text = productCode;
                    lblInfoSerial.Text = serial;
                    lblInfoDeviceId.Text = deviceId;
                    lblInfoTime.Text = deviceTime;
                    lblInfoUsers.Text = users;
                    lblInfoAdmins.Text = admins;
                    pnlDeviceInfo.Visible = true;
                }
            }
            else
            {
                // A false return from the SDK gets the warning box; the state was already stored
                // as false.
                UpdateGridRowStatus(d.Id, "Failed", Theme.TintFailed);
                UpdateGridRowDetailsButton(d.Id, false);
                MessageBox.Show($"Could not connect to {d.DeviceName}.\nCheck IP address and that the device is online.",
                    "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Runs for both outcomes, so the toolbar matches the selected row, which may by now be
            // another device.
            UpdateButtonsState();
        }

        /// <summary>
        /// Resets the selected device's state, cached info, label and panel, so the next connect
        /// reads the info fresh.
        /// </summary>
        private void BtnDisconnect_Click(object sender, EventArgs e)
        {
            var d = SelectedDevice();
            if (d is null) { MessageBox.Show("Select a device first."); return; }

            sbxpc.SBXPCDLL.Disconnect(d.MachineNumber);
            _connectionState[d.Id] = false;
            _infoCache.Remove(d.Id); // clear stats cache so fresh read is attempted next connect
            lblConnected.Text = "";
            ClearDeviceInfo();
            _main.SetStatus("Disconnected");
            UpdateGridRowStatus(d.Id, "Disconnected", Color.White);
            UpdateGridRowDetailsButton(d.Id, false);
            UpdateButtonsState();
        }

        /// <summary>
        /// Only clicks on the Details column of a real row go on to the connection check.
        /// </summary>
        private void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Details"].Index) return;
            if (e.RowIndex >= _devices.Count) return;

            var device = _devices[e.RowIndex];
            // Clicks on disconnected devices are ignored silently; the greyed colours and the
            // no-entry cursor are the only cue.
            if (!(_connectionState.ContainsKey(device.Id) && _connectionState[device.Id])) return;

            // Shown modally with this control as owner, so the grid cannot be used until the
            // diagnostics window closes.
            using var dlg = new DeviceDiagnosticsForm(device.MachineNumber, device.DeviceName);
            dlg.ShowDialog(this);
        }

        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            var d = SelectedDevice();
            // Hiding the panel on an empty selection keeps stale figures from showing.
            if (d == null) { pnlDeviceInfo.Visible = false; return; }

            // Reuse cached info for the device if it's been read already (avoids burning another USB handle
            // which may not be released by the low-level SDK yet).
            if (_connectionState.ContainsKey(d.Id) && _connectionState[d.Id] && _infoCache.TryGetValue(d.Id, out var info))
            {
                // Cached values are shown only while the device is still marked connected.
                lblInfoProductCode.Text = info.ProductCode;
                lblInfoSerial.Text      = info.Serial;
                lblInfoDeviceId.Text    = info.DeviceId;
                lblInfoTime.Text        = info.DeviceTime;
                lblInfoUsers.Text       = info.Users;
                lblInfoAdmins.Text      = info.Admins;
                pnlDeviceInfo.Visible = true;
            }
            else
            {
                // A connected device with no cache entry also hides the panel; the next successful
                // connect fills it.
                pnlDeviceInfo.Visible = false;
            }
            // Buttons are recalculated on every selection change, including a change to no
            // selection.
            UpdateButtonsState();
        }

        /// <summary>
        /// Started fire-and-forget by the connect handler; every exception is caught below and
        /// shown in the status bar, so the discarded task never faults unobserved.
        /// </summary>
        private async Task AutoPullEmployeesAsync(Models.Device d)
        {
            // The check and the add both run on the UI thread before the first await, so two
            // connects of the same device cannot both pass; the finally removes the Id again.
            if (_autoPullingDevices.Contains(d.Id)) return; // re-entrancy guard
            _autoPullingDevices.Add(d.Id);

            try
            {
                _main.SetStatus($"'{d.DeviceName}': reading employees from device...");

                // Phase one reads the user list on a worker thread and returns four collections.
                // They hold the distinct users in read order, the fingerprint slots and credential
                // type names per enroll number, and the highest privilege seen.
                var (users, fpSlots, credTypes, privileges) = await Task.Run(() =>
                {
                    var users = new List<(int EnrollNum, string Name, bool Enabled)>();
                    var seenEnroll = new HashSet<int>();
                    var fpSlots = new Dictionary<int, List<int>>();
                    var credTypes = new Dictionary<int, HashSet<string>>(); // card type descriptions
                    var privileges = new Dictionary<int, int>();             // enrollNum -> privilege code

                    try
                    {
                        if (!sbxpc.SBXPCDLL.ReadAllUserID(d.MachineNumber))
                            throw new InvalidOperationException("the device did not respond to the read command");
                        // The SDK yields one record per enrolled credential, so a user appears
                        // once per finger, card or password; the loop runs until the call returns
                        // false.
                        while (sbxpc.SBXPCDLL.GetAllUserID(d.MachineNumber,
                            out int enrollNum, out int enMachineNum, out int backupNum, out int privilege, out int enabled))
                        {
                            // Records with a non-positive enroll number are skipped entirely.
                            if (enrollNum <= 0) continue;

                            // The first record of a user adds the name, the enabled flag and an
                            // empty credential set; later records only raise the privilege, so
                            // records with privilege 0 and then 1 end at 1.
                            if (seenEnroll.Add(enrollNum))
                            {
                                sbxpc.SBXPCDLL.GetUserName1(d.MachineNumber, enrollNum, out string nm);
                                users.Add((enrollNum, nm ?? "", enabled == 1));
                                credTypes[enrollNum] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                privileges[enrollNum] = privilege;
                            }
                            else if (privilege > privileges.GetValueOrDefault(enrollNum))
                            {
                                privileges[enrollNum] = privilege; // update if higher
                            }

                            // FP slots: backupNum 0-9 direct, 20-29 with type offset
                            if ((backupNum >= 0 && backupNum <= 9) || (backupNum >= 20 && backupNum <= 29))
                            {
                                // Both fingerprint ranges map onto slots 0 to 9; for user 7,
                                // backupNum 3 and backupNum 23 both give slot 3, which is stored
                                // once.
                                int slot = backupNum >= 20 ? backupNum - 20 : backupNum;
                                if (!fpSlots.ContainsKey(enrollNum)) fpSlots[enrollNum] = new List<int>();
                                if (!fpSlots[enrollNum].Contains(slot)) fpSlots[enrollNum].Add(slot);
                                // Any fingerprint record tags the user with "FP".
                                if (credTypes.ContainsKey(enrollNum)) credTypes[enrollNum].Add("FP");
                            }
                            else
                            {
                                // Other backup numbers map to fixed type names, and unlisted
                                // values add nothing; a user with records 0, 1 and 11 ends with
                                // slots [0, 1] and types FP and Card.
                                string? type = backupNum switch
                                {
                                    11 => "Card",
                                    15 => "PW",
                                    17 => "Face",
                                    18 => "QR",
                                    _  => null
                                };
                                if (type != null && credTypes.ContainsKey(enrollNum))
                                    credTypes[enrollNum].Add(type);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read that fails at the start or midway ends the pull before the
                        // snapshot is cleared, and the catch below reports it.
                        throw new InvalidOperationException("could not read the user list: " + ex.Message, ex);
                    }

                    return (users, fpSlots, credTypes, privileges);
                });

                // The snapshot key is the serial cached at connect when there is one (not the "—"
                // placeholder of an unread serial), otherwise the machine number as text.
                string serial = d.MachineNumber.ToString();
                if (_infoCache.ContainsKey(d.Id))
                {
                    var info = _infoCache[d.Id];
                    if (!string.IsNullOrWhiteSpace(info.Serial) && info.Serial != "—")
                        serial = info.Serial.Trim();
                }

                // Registration and the snapshot clear both happen before the zero-user check, so
                // even a device with no users is registered and its snapshot reset.
                Database.DbManager.RegisterDeviceSerial(serial, d.DeviceName, d.MachineNumber);
                // snapshot-only, never touches the device
                Database.DbManager.ClearDeviceSnapshot(serial);

                // With no users the method stops here, leaving the cached counts and the
                // fingerprint store untouched.
                if (users.Count == 0)
                {
                    _main.SetStatus($"'{d.DeviceName}': connected — no employees found on device.");
                    _main.RefreshSyncBadge();
                    return;
                }

                // snapshot writes off the UI thread
                await Task.Run(() =>
                {
                    // One upsert per distinct user. cardType joins the credential names with
                    // commas, for example "FP,Card", and privilege defaults to 0. The two trailing
                    // values start empty; card and password values are written later through
                    // UpdateDeviceSnapshotCredentials.
                    foreach (var (enrollNum, name, enabled) in users)
                    {
                        string cardType = credTypes.ContainsKey(enrollNum) ? string.Join(",", credTypes[enrollNum]) : "";
                        int privilege = privileges.GetValueOrDefault(enrollNum);
                        Database.DbManager.UpsertDeviceSnapshot(serial, d.MachineNumber, d.DeviceName,
                            enrollNum.ToString(), name, enabled ? 1 : 0, cardType, privilege, "", "");
                    }
                });

                // The cached user count becomes the number of distinct enroll numbers read, which
                // can differ from the status figure read at connect.
                if (_infoCache.ContainsKey(d.Id))
                {
                    var info = _infoCache[d.Id];
                    _infoCache[d.Id] = (info.ProductCode, info.Serial, info.DeviceId, info.DeviceTime,
                        users.Count.ToString(), info.Admins);
                }
                // The selection is read again after the awaits, so the label only changes when
                // this device is still selected.
                var current = SelectedDevice();
                if (current != null && current.Id == d.Id)
                    lblInfoUsers.Text = users.Count.ToString();

                _main.RefreshCounts();
                _main.RefreshSyncBadge();

                // When read (not blank or the "—" placeholder), the product code goes into the
                // fingerprint store's device.info below.
                string productCode = "";
                if (_infoCache.ContainsKey(d.Id))
                {
                    var info = _infoCache[d.Id];
                    if (!string.IsNullOrWhiteSpace(info.ProductCode) && info.ProductCode != "—") productCode = info.ProductCode.Trim();
                }

                // These flags decide whether the second worker pass runs at all: it needs at least
                // one fingerprint slot, or a card or password record.
                bool hasFp = fpSlots.Count > 0;
                bool hasCardOrPw = credTypes.Values.Any(ct => ct.Contains("Card") || ct.Contains("PW"));
                // Read once on the UI thread before the worker pass; updates made during the pass
                // are not reflected in these objects.
                var localEmployees = Database.DbManager.GetEmployees("");

                // enroll number -> existing Employee, for fill-only-if-blank credential writes
                var empByEnroll = new Dictionary<int, Models.Employee>();
                foreach (var emp in localEmployees)
                {
                    // BiometricId is preferred, with EmpCode as the fallback, so a blank
                    // BiometricId and EmpCode "0042" key the employee as 42. Non-numeric or
                    // non-positive keys are skipped, and the first employee to claim a number
                    // keeps it.
                    string key = !string.IsNullOrWhiteSpace(emp.BiometricId) ? emp.BiometricId : emp.EmpCode;
                    if (int.TryParse(key, out int enrollKey) && enrollKey > 0 && !empByEnroll.ContainsKey(enrollKey))
                        empByEnroll[enrollKey] = emp;
                }

                if (hasFp || hasCardOrPw)
                {
                    _main.SetStatus($"'{d.DeviceName}': pulling credential values and FP templates...");

                    var (fpCount, credFailed, cardCount, pwCount) = await Task.Run(() =>
                    {
                        int savedCount = 0, failCount = 0;
                        int cardFilled = 0, pwFilled = 0;
                        // Per-device folder under the app data directory, named with the same
                        // serial the snapshot uses.
                        var devStore = Path.Combine(Database.DbManager.AppDataDir, "fp_store", serial);
                        if (hasFp)
                        {
                            // Old template files are deleted before the new read, so a finger
                            // removed from the device leaves no stale file; a file that cannot be
                            // deleted is skipped.
                            if (Directory.Exists(devStore))
                                foreach (var f in Directory.GetFiles(devStore, "*_fp*.dat")) { try { File.Delete(f); } catch { } }
                            Directory.CreateDirectory(devStore);
                            if (!string.IsNullOrEmpty(productCode)) File.WriteAllText(Path.Combine(devStore, "device.info"), productCode);
                        }

                        try
                        {
                            // The device stays disabled for the whole credential and template
                            // read; the finally re-enables it even when a read throws.
                            sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 0);
                            foreach (var (enrollNum, _, _) in users)
                            {
                                bool hasCard = credTypes.ContainsKey(enrollNum) && credTypes[enrollNum].Contains("Card");
                                bool hasPw = credTypes.ContainsKey(enrollNum) && credTypes[enrollNum].Contains("PW");

                                // Users with no card or password record skip the credential reads.
                                if (hasCard || hasPw)
                                {
                                    string cardNo = "", pw = "";
                                    if (hasCard &&
                                        sbxpc.SBXPCDLL.GetEnrollData1(d.MachineNumber, enrollNum, 11, out _, IntPtr.Zero, out int cardLen) &&
                                        cardLen > 0)
                                    {
                                        // The card value is the cardLen out value written as
                                        // decimal text. It fills the employee's card number only
                                        // when the stored one is blank, so local values are kept.
                                        cardNo = cardLen.ToString();
                                        if (empByEnroll.TryGetValue(enrollNum, out var empForCard) && string.IsNullOrWhiteSpace(empForCard.CardNo))
                                        {
                                            Database.DbManager.UpdateEmployeeCardNo(empForCard.EmpCode, cardNo);
                                            cardFilled++;
                                        }
                                    }

                                    if (hasPw)
                                    {
                                        // Backup number 15 is tried first, and 10 is the fallback
                                        // when 15 fails or gives 0.
                                        bool ok = sbxpc.SBXPCDLL.GetEnrollData1(d.MachineNumber, enrollNum, 15, out _, IntPtr.Zero, out int pwLen);
                                        if (!ok || pwLen == 0)
                                            ok = sbxpc.SBXPCDLL.GetEnrollData1(d.MachineNumber, enrollNum, 10, out _, IntPtr.Zero, out pwLen);
                                        if (ok && pwLen > 0)
                                        {
                                            // The numeric pwLen is passed to
                                            // frmEmployees.DecodePassword. An empty result leaves
                                            // pw empty, and like the card it only fills a blank
                                            // local password.
                                            string decoded = frmEmployees.DecodePassword(pwLen);
                                            if (!string.IsNullOrEmpty(decoded))
                                            {
                                                pw = decoded;
                                                if (empByEnroll.TryGetValue(enrollNum, out var empForPw) && string.IsNullOrWhiteSpace(empForPw.Password))
                                                {
                                                    Database.DbManager.UpdateEmployeePassword(empForPw.EmpCode, pw);
                                                    pwFilled++;
                                                }
                                            }
                                        }
                                    }

                                    // write credentials to snapshot (device is source of truth)
                                    if (!string.IsNullOrEmpty(cardNo) || !string.IsNullOrEmpty(pw))
                                        Database.DbManager.UpdateDeviceSnapshotCredentials(serial, enrollNum.ToString(), cardNo, pw);
                                }
                            }
                            if (hasFp)
                            {
                                // Templates are read in enroll-number order and, within a user, in
                                // slot order, with one pinned buffer per slot.
                                foreach (var userSlots in fpSlots.OrderBy(x => x.Key))
                                {
                                    int enrollNum = userSlots.Key;
                                    foreach (int fpNo in userSlots.Value.OrderBy(x => x))
                                    {
                                        // The buffer is pinned with GCHandle so the garbage
                                        // collector cannot move it while native code writes
                                        // through its raw address; the finally always frees the
                                        // handle.
                                        var templateBuffer = new int[354];
                                        var handle = GCHandle.Alloc(templateBuffer, GCHandleType.Pinned);
                                        try
                                        {
                                            // Only a throw counts as a failure; a false return is
                                            // neither saved nor counted.
                                            if (sbxpc.SBXPCDLL.GetEnrollData1(d.MachineNumber, enrollNum, fpNo,
                                                    out int tpLen, handle.AddrOfPinnedObject(), out _))
                                            {
                                                // An all-zero buffer counts as no template and
                                                // writes no file, even when the call returned true.
                                                bool hasData = templateBuffer.Any(v => v != 0);
                                                if (hasData)
                                                {
                                                    // Named by enroll number and slot, so slot 3 of user
                                                    // 7 becomes 7_fp3.dat.
                                                    string fileName = $"{enrollNum}_fp{fpNo}.dat";
                                                    string filePath = Path.Combine(devStore, fileName);
                                                    using var fs = File.Create(filePath);
                                                    using var writer = new BinaryWriter(fs);
                                                    // The file holds the length as a little-endian int
                                                    // followed by every int of the buffer, so each file
                                                    // has the same size whatever tpLen is.
                                                    writer.Write(tpLen);
                                                    foreach (int val in templateBuffer) writer.Write(val);
                                                    savedCount++;
                                                }
                                            }
                                        }
                                        catch { failCount++; }
                                        finally { handle.Free(); }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            try { sbxpc.SBXPCDLL.EnableDevice(d.MachineNumber, 1); } catch { }
                        }

                        // write users.tsv
                        if (hasFp)
                        {
                            // Written only when templates were pulled, replacing any earlier file:
                            // a comment header, then one tab-separated line per user.
                            using var uw = new StreamWriter(Path.Combine(devStore, "users.tsv"), false);
                            uw.WriteLine("# enrollNum\tname\tenabled");
                            foreach (var (enrollNum, name, enabled) in users)
                                uw.WriteLine($"{enrollNum}\t{name}\t{(enabled ? 1 : 0)}");
                        }

                        // The counts go back to the UI thread for the status summary.
                        return (savedCount, failCount, cardFilled, pwFilled);
                    });

                    var parts = new List<string>();
                    // Card and password counts appear only when non-zero; 12 users, 5 templates
                    // with no failures and 2 filled cards give "'Front Door': 12 employee(s)
                    // pulled — 5 FP template(s), 2 card number(s)."
                    if (hasFp) parts.Add(credFailed > 0 ? $"FP: {fpCount} saved/{credFailed} failed" : $"{fpCount} FP template(s)");
                    if (cardCount > 0) parts.Add($"{cardCount} card number(s)");
                    if (pwCount > 0) parts.Add($"{pwCount} password(s)");
                    string extra = parts.Count > 0 ? " — " + string.Join(", ", parts) : "";
                    _main.SetStatus($"'{d.DeviceName}': {users.Count} employee(s) pulled{extra}.");
                }
                else
                {
                    // With no fingerprint, card or password records, only the user count is
                    // reported.
                    _main.SetStatus($"'{d.DeviceName}': {users.Count} employee(s) pulled.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the user read, the database writes or the file work ends the
                // pull with this message; snapshot rows written before the throw remain.
                _main.SetStatus($"'{d.DeviceName}': auto-pull failed — {ex.Message}");
            }
            finally
            {
                // Removing the Id lets a later connect start a fresh pull.
                _autoPullingDevices.Remove(d.Id);
            }
        }

        /// <summary>
        /// Needs only a selected device; the whole toolbar is disabled while the worker waits on
        /// the device, so no other action starts meanwhile.
        /// </summary>
        private async void BtnSyncTime_Click(object sender, EventArgs e)
        {
            var d = SelectedDevice();
            if (d is null) { MessageBox.Show("Select a device first."); return; }

            SetButtonsEnabled(false);
            _main.SetStatus("Synchronizing device time...");

            bool ok = false;
            await Task.Run(() =>
            {
                // A throw is swallowed and leaves ok false, which is reported as a failure.
                try { ok = sbxpc.SBXPCDLL.SetDeviceTime(d.MachineNumber); } catch { }
            });

            _main.SetStatus(ok ? "Time synchronized" : "Failed to sync time");
            MessageBox.Show(ok ? "Device time synchronized with PC time." : "Failed to sync time.", "Sync Time");
            // Turns all six buttons back on, then applies the per-device rules in
            // UpdateButtonsState, so Connect stays off for a connected device.
            SetButtonsEnabled(true);
            UpdateButtonsState();
        }
    }
}
