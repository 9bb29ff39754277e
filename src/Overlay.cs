namespace MiningOverlay;

/// <summary>
/// The label over the game. It looks like LayoutEditor's preview label and never takes the focus
/// or the mouse from the game.
/// </summary>
internal sealed class Overlay : Form
{
    private const int WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000, WsExNoActivate = 0x8000000;
    private static readonly Color Backdrop = Color.FromArgb(35, 45, 40);
    private readonly Label label = new() { AutoSize = true, ForeColor = Color.PaleGreen, BackColor = Backdrop, Location = Point.Empty };

    public Overlay()
    {
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false; TopMost = true; BackColor = Backdrop; Opacity = .95; Controls.Add(label);
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get { var parameters = base.CreateParams; parameters.ExStyle |= WsExNoActivate | WsExTransparent | WsExToolWindow | WsExLayered; return parameters; }
    }

    /// <summary>The anchor is the label's horizontal centre and its top, as LayoutEditor saves them.</summary>
    public static Rectangle LabelBounds(string text, Point anchor)
    {
        using var probe = new Label { AutoSize = true, Text = text };
        var size = probe.PreferredSize;
        return new(anchor.X - size.Width / 2, anchor.Y, size.Width, size.Height);
    }

    /// <summary>Shows the text at the anchor, in the HUD's ink when one is given.</summary>
    public void Display(string text, Point anchor, Color? ink)
    {
        label.Text = text; label.ForeColor = ink ?? Color.PaleGreen;
        Bounds = LabelBounds(text, anchor);
        if (!Visible) Show();
    }
}
