/*
 * Shows a small fixed dialog, with no close box, centred on its parent. It holds a progress bar
 * above a status message and serves long jobs that report progress in steps. The constructor fixes
 * the step count and whether the bar only animates. Callers then call Update with the current step
 * and a message, or UpdateLabel to change only the message. Each call repaints at once, so the new
 * state shows even while the caller keeps the UI thread busy.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AttendanceManager.Forms
{
    public class ProgressDialog : Form
    {
        private ProgressBar bar;
        private Label lblMsg;
        private int _total;

        public ProgressDialog(string title, int total, bool indeterminate = false)
        {
            // Clamped to at least 1 so the bar's Maximum is never zero; a total of 0 or less gives
            // a one-step bar.
            _total = Math.Max(total, 1);
            Text             = title;
            Size             = new Size(420, 130);
            FormBorderStyle  = FormBorderStyle.FixedDialog;
            StartPosition    = FormStartPosition.CenterParent;
            ControlBox       = false;
            BackColor        = Color.FromArgb(248, 249, 250);

            bar = new ProgressBar
            {
                Dock          = DockStyle.Top,
                Height        = 20,
                Maximum       = _total,
                Minimum       = 0,
                Style         = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks,
                MarqueeAnimationSpeed = indeterminate ? 30 : 100
            };

            lblMsg = new Label
            {
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font      = new Font("Segoe UI", 9f),
                ForeColor = Theme.TextSecondary,
                Padding   = new Padding(8, 0, 8, 0)
            };

            // The fill label goes in first and the top-docked bar last; the control added last is
            // docked first, so the bar takes the top strip and the label fills the space below it.
            Controls.Add(lblMsg);
            Controls.Add(bar);
        }

        public void Update(int current, string msg)
        {
            // Steps past the total are capped, so a total of 10 and a current of 12 shows a full
            // bar instead of going out of range.
            bar.Value  = Math.Min(current, _total);
            lblMsg.Text = msg;
            Refresh();
        }

        public void UpdateLabel(string msg)
        {
            lblMsg.Text = msg;
            Refresh();
        }
    }
}
