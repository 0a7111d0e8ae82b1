namespace Melnevan.ScreenVerteiler;

/// <summary>
/// A top-most, click-through, semi-transparent layer over one monitor that previews the zones or
/// shows the display's name.
/// </summary>
internal sealed class Overlay : Form
{
    private Rectangle[] zones = [];
    private int zone = -1;
    /// <summary>
    /// The name shown by Identify; null while the overlay previews zones.
    /// </summary>
    internal string? Identification { get; private set; }

    internal Overlay()
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(11, 19, 32); ForeColor = Color.White;
        Opacity = .30; DoubleBuffered = true;
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Layered and transparent to the mouse, so a drag underneath keeps going; a tool window that
    /// is never activated.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ExStyle |= 0x80000 | 0x20 | 0x80 | 0x8000000; return p; }
    }

    internal void Preview(Rectangle bounds, Rectangle[] zones, int zone)
    {
        Identification = null; this.zones = zones; this.zone = zone; Place(bounds);
    }

    internal void Identify(Rectangle bounds, string name)
    {
        Identification = name; zones = []; zone = -1; Opacity = .85; Place(bounds);
    }

    private void Place(Rectangle bounds)
    {
        Bounds = bounds;
        if (!Visible) Show();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var plain = new SolidBrush(Color.FromArgb(33, 116, 166));
        using var marked = new SolidBrush(Color.FromArgb(120, 200, 255));
        using var big = new Font("Segoe UI", 28, FontStyle.Bold);
        for (var i = 0; i < zones.Length; i++)
        {
            var r = zones[i]; r.Offset(-Left, -Top);
            e.Graphics.FillRectangle(i == zone ? marked : plain, r);
            TextRenderer.DrawText(e.Graphics, (i + 1).ToString(), big, r, ForeColor);
        }
        using var huge = new Font("Segoe UI", 48, FontStyle.Bold);
        if (Identification is not null) TextRenderer.DrawText(e.Graphics, Identification, huge, ClientRectangle, ForeColor);
    }

    /// <summary>
    /// The overlay always covers its monitor in physical pixels, so the rectangle that
    /// WM_DPICHANGED suggests is not applied.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg != 0x02E0) base.WndProc(ref m);
    }
}
