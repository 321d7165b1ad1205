/*
 * A Button that draws itself as a flat rounded face. It stays a real Button, so Click,
 * DialogResult, AcceptButton and CancelButton, AutoSize with Padding and Enabled behave as usual;
 * only the painting is replaced. OnPaint fills the corners with the first opaque background found
 * up the parent chain, fills the rounded face in BackColor, draws the optional border and centres
 * the text in ForeColor. A disabled button gets Theme's disabled colours, and hover and press tint
 * the face towards the text colour. The standard face is never drawn, so base.OnPaint is skipped
 * and the Paint event is raised here instead, after the face, which lets a handler draw on top
 * (frmEmployees puts its sync-issue dot on the Device Sync button that way).
 */
using System.Drawing.Drawing2D;

namespace AttendanceManager.Forms;

/// <summary>
/// A flat, rounded Button. BackColor is the face, ForeColor the text; BorderColor and BorderSize
/// add an outline, as the ghost buttons and frmDeviceSync's active filter use.
/// </summary>
public class RoundedButton : Button
{
    /// <summary>Corner radius in pixels, capped at half the height so short buttons stay pills.</summary>
    private const int Radius = 6;

    private Color _borderColor = Color.Transparent;
    private int _borderSize;

    /// <summary>
    /// Handlers that draw over the finished face; OnPaint raises them, since base.OnPaint, which
    /// would raise Control's own Paint event, is skipped.
    /// </summary>
    public new event PaintEventHandler? Paint;

    public RoundedButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Colour of the outline drawn when BorderSize is above 0; setting it repaints.</summary>
    public Color BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; Invalidate(); }
    }

    /// <summary>Outline width in pixels (0 for none, callers use 1 or 2); setting it repaints.</summary>
    public int BorderSize
    {
        get => _borderSize;
        set { _borderSize = Math.Max(0, value); Invalidate(); }
    }

    /// <summary>Leaves the whole background to OnPaint, which covers every pixel.</summary>
    protected override void OnPaintBackground(PaintEventArgs pevent) { }

    /// <summary>
    /// Draws the corners, face, border and text, then raises Paint so
    /// handlers draw over the finished face.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var rect = ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0) return;

        using (var corner = new SolidBrush(UiKit.OpaqueBackColor(Parent)))
            g.FillRectangle(corner, rect);

        Color face = Enabled ? BackColor : Theme.ButtonDisabled;
        Color text = Enabled ? ForeColor : Theme.TextDisabled;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = UiKit.RoundedRect(new RectangleF(0, 0, rect.Width - 1, rect.Height - 1), Radius))
        using (var brush = new SolidBrush(face))
            g.FillPath(brush, path);
        if (Enabled && _borderSize > 0)
        {
            float half = _borderSize / 2f;
            var inner = new RectangleF(half, half, rect.Width - 1 - _borderSize, rect.Height - 1 - _borderSize);
            using var path = UiKit.RoundedRect(inner, Radius - half);
            using var pen = new Pen(_borderColor, _borderSize);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = SmoothingMode.Default;

        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                    TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis |
                    (UseMnemonic ? (ShowKeyboardCues ? 0 : TextFormatFlags.HidePrefix) : TextFormatFlags.NoPrefix);
        var textRect = new Rectangle(rect.X + Padding.Left, rect.Y + Padding.Top,
            rect.Width - Padding.Horizontal, rect.Height - Padding.Vertical);
        TextRenderer.DrawText(g, Text, Font, textRect, text, flags);

        Paint?.Invoke(this, e);
    }
}
