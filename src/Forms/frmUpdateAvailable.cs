/*
 * Builds, entirely in code, a fixed-size modal dialog that announces a newer version. The static
 * Show method is the only way to open it: it constructs the form, blocks in ShowDialog and then
 * disposes it. The constructor lays out a Theme-coloured header, a message built from the version
 * and the optional notes, and two right-aligned buttons. Download passes the stored link to the
 * shell before closing, while Cancel only closes.
 */
using System.Diagnostics;

namespace AttendanceManager.Forms;

/// <summary>Shown when a newer release is available.</summary>
public class frmUpdateAvailable : Form
{
    /// <summary>
    /// Set once by the constructor and read only by the Download click handler.
    /// </summary>
    private readonly string _downloadUrl;

    /// <summary>
    /// Private so that callers must go through Show, whose using declaration disposes the form
    /// afterwards.
    /// </summary>
    private frmUpdateAvailable(string latestVersion, string notes, string downloadUrl)
    {
        _downloadUrl = downloadUrl;
        Text = "Update Available";
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 190);
        BackColor = Theme.Surface;
        ShowIcon = false;

        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Theme.DialogHeader };
        header.Controls.Add(new Label
        {
            Text = "A new version is available",
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(20, 0, 0, 0),
        });

        var msg = $"Version {latestVersion} is now available.";
        // Notes that are null, empty or only whitespace leave just the version line; otherwise a
        // blank line separates the version line from the notes.
        if (!string.IsNullOrWhiteSpace(notes)) msg += "\n\n" + notes;
        var lbl = new Label
        {
            Text = msg,
            Left = 20, Top = 70, Width = 340, Height = 70,
            ForeColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 10F),
        };

        var cancel = Btn("Cancel", Color.White, Theme.TextMuted, Theme.CardBorder);
        cancel.Size = cancel.GetPreferredSize(Size.Empty);
        cancel.Top = 145;
        // Pins the button's right edge at x=360, which leaves a 20-pixel margin inside the
        // 380-wide client area; a preferred width of 80 gives Left=280.
        cancel.Left = 360 - cancel.Width;
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var download = Btn("Download", Theme.ButtonPrimary, Color.White, Theme.ButtonPrimary);
        download.Size = download.GetPreferredSize(Size.Empty);
        download.Top = 145;
        // Placed 10 pixels left of Cancel: with Cancel at 280 and a preferred width of 100,
        // Download starts at 170.
        download.Left = cancel.Left - 10 - download.Width;
        download.Click += (_, _) =>
        {
            // Shell execution opens the link with the system's default handler; any exception is
            // discarded, and the dialog still closes with OK.
            try { Process.Start(new ProcessStartInfo(_downloadUrl) { UseShellExecute = true }); }
            catch { }
            DialogResult = DialogResult.OK;
            Close();
        };

        Controls.Add(lbl);
        Controls.Add(download);
        Controls.Add(cancel);
        Controls.Add(header);
    }

    public static void Show(IWin32Window owner, string latestVersion, string notes, string downloadUrl)
    {
        using var dlg = new frmUpdateAvailable(latestVersion, notes, downloadUrl);
        // Blocks until the dialog closes; the result is not returned, so callers cannot tell which
        // button was used.
        dlg.ShowDialog(owner);
    }

    private static Button Btn(string text, Color back, Color fore, Color border) => new()
    {
        Text = text,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        BackColor = back,
        ForeColor = fore,
        FlatStyle = FlatStyle.Flat,
        Height = 34,
        AutoSize = true,
        Padding = new Padding(14, 0, 14, 0),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderColor = border, BorderSize = 1 },
    };
}
