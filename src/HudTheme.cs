/*
 * Gives WinForms forms and controls a shared dark look from one fixed colour palette.
 * ApplyTitleBar asks the desktop window manager, through a native call on the form's handle, for a
 * dark title bar. StyleButton and StyleSelector restyle existing controls in place. Section builds
 * a bordered panel that stacks a heading above the given controls. The helpers share no state
 * beyond the palette, so they can be called in any order.
 */
namespace MiningOverlay;
internal static class HudTheme {
  /// <summary>
  /// All the helpers below read these colours. They are static readonly, so the palette is fixed
  /// once the class is initialised.
  /// </summary>
  internal static readonly Color Background = Color.FromArgb(8, 17, 25), Panel = Color.FromArgb(15, 30, 40), Field = Color.FromArgb(8, 22, 31), Border = Color.FromArgb(39, 73, 89), Text = Color.FromArgb(223, 236, 240), Muted = Color.FromArgb(162, 184, 194), Cyan = Color.FromArgb(106, 228, 224), Amber = Color.FromArgb(246, 208, 126);
  /// <summary>
  /// A zero result means success. ApplyTitleBar uses this to decide whether to retry.
  /// </summary>
  [System.Runtime.InteropServices.DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int data, int size);
  /// <summary>
  /// If the first attribute is refused (non-zero result), 19 is tried. The outcome of that retry is
  /// ignored.
  /// </summary>
  internal static void ApplyTitleBar(Form form) { int dark = 1; if (DwmSetWindowAttribute(form.Handle, 20, ref dark, 4) != 0) DwmSetWindowAttribute(form.Handle, 19, ref dark, 4); }
  /// <summary>
  /// Primary buttons get a cyan border and cyan text on a teal background, and others use Border
  /// and Field. Setting UseVisualStyleBackColor to false lets the chosen BackColor show.
  /// </summary>
  internal static void StyleButton(Button button, bool primary = false) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = primary ? Cyan : Border; button.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 63, 74); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(22, 52, 66); button.BackColor = primary ? Color.FromArgb(20, 54, 61) : Field; button.ForeColor = primary ? Cyan : Text; button.Padding = new(8, 2, 8, 2); button.MinimumSize = new(0, 30); button.UseVisualStyleBackColor = false; button.Cursor = Cursors.Hand; }
  /// <summary>
  /// OwnerDrawFixed hands all item painting to the DrawItem handler. Each call adds another
  /// handler, so styling one selector twice paints every item twice.
  /// </summary>
  internal static void StyleSelector(ComboBox selector) { selector.FlatStyle = FlatStyle.Flat; selector.DrawMode = DrawMode.OwnerDrawFixed; selector.DrawItem += (_, e) => {
    // Only list items get the highlight; the closed box's edit area keeps the plain field colour.
    using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? Color.FromArgb(29, 63, 74) : Field);
    // Index is negative when nothing is selected. The background is still painted and no text is
    // drawn.
    e.Graphics.FillRectangle(brush, e.Bounds); if (e.Index < 0) return;
    // The text rectangle is shifted 5 pixels right and narrowed by 5, so text stays off the left
    // edge.
    var text = e.Bounds; text.X += 5; text.Width -= 5; TextRenderer.DrawText(e.Graphics, selector.GetItemText(selector.Items[e.Index]), e.Font, text, Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
  }; }
  /// <summary>
  /// The panel is at least 470 wide, grows and shrinks to fit, and stacks children top-down without
  /// wrapping.
  /// </summary>
  internal static Control Section(string heading, params Control[] content) { var panel = new FlowLayoutPanel { BackColor = Panel, FlowDirection = FlowDirection.TopDown, WrapContents = false, MinimumSize = new(470, 0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(8, 4, 8, 4), Margin = new(0, 0, 0, 5) };
    // Draws a one-pixel border and a cyan accent over the top edge's first 40 pixels, from x 0 to
    // 39.
    panel.Paint += (_, e) => { ControlPaint.DrawBorder(e.Graphics, panel.ClientRectangle, Border, ButtonBorderStyle.Solid); using var accent = new Pen(Cyan); e.Graphics.DrawLine(accent, 0, 0, 39, 0); };
    // The heading is added before the content, so it appears first in the top-down flow.
    panel.Controls.Add(new Label { Text = heading, AutoSize = true, ForeColor = Cyan, Margin = new(3, 1, 3, 1) }); panel.Controls.AddRange(content); return panel; }
}
