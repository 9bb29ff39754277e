/*
 * Lets the user place the OCR crop box (the blue panel) and the overlay label (the green preview)
 * over the game's frame, and returns them as a Profile. The form covers the frame exactly and has
 * no border, so its client pixels are frame pixels. Both controls start from the given profile and
 * are turned back into fractions of the frame size on Save. Each draggable control gets its
 * handlers from Drag. Cancel leaves Result as the profile that was passed in.
 */
namespace MiningOverlay;
internal sealed class LayoutEditor : Form {
  public Profile Result { get; private set; }
  private readonly Rectangle frame;
  private readonly Label preview = new() { Text = "3x Copper", AutoSize = true, ForeColor = Color.PaleGreen, BackColor = Color.FromArgb(35, 45, 40), Cursor = Cursors.SizeAll };
  private readonly Panel region = new() { BackColor = Color.FromArgb(5, 80, 110), Cursor = Cursors.SizeAll }, grip = new() { Size = new(9, 9), BackColor = Color.White, Cursor = Cursors.SizeNWSE };
  public LayoutEditor(Rectangle frame, Profile profile) {
    this.frame = frame; Result = profile; Text = "Position overlay"; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = frame;
    BackColor = Color.Black; Opacity = 0.52; TopMost = true; ShowInTaskbar = false;
    var bar = new FlowLayoutPanel { AutoSize = true, BackColor = HudTheme.Panel, Padding = new(8) };
    var save = new Button { Text = "Save", AutoSize = true }; var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
    HudTheme.StyleButton(save, true); HudTheme.StyleButton(cancel);
    bar.Controls.AddRange([save, cancel, new Label { AutoSize = true, Padding = new(0, 7, 0, 0), ForeColor = HudTheme.Text, Text = "Drag the blue OCR box and green text independently. Drag the white corner to resize." }]);
    Controls.AddRange([bar, preview, region]); region.Controls.Add(grip); grip.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
    // Crop with a zero origin gives coordinates inside this form. With the default profile and a
    // 2048×1152 frame, the box is 38×17 at (1018, 397).
    region.Bounds = profile.Crop(new(Point.Empty, frame.Size)); grip.Location = new(region.Width - grip.Width, region.Height - grip.Height);
    // LabelX is the label's horizontal centre, so half the preview's width is subtracted, as
    // Overlay.LabelBounds does.
    preview.Location = new((int)(profile.LabelX * frame.Width) - preview.PreferredWidth / 2, (int)(profile.LabelY * frame.Height));
    Drag(preview, preview, false); Drag(region, region, false); Drag(grip, region, true); bar.BringToFront(); CancelButton = cancel;
    // Stores fractions of the frame: a box at Left 1018 in a 2048-wide frame gives X = .497.
    // LabelX comes from the preview's centre and LabelY from its top.
    save.Click += (_, _) => { Result = new(region.Left/(double)frame.Width, region.Top/(double)frame.Height, region.Width/(double)frame.Width, region.Height/(double)frame.Height, (preview.Left+preview.Width/2d)/frame.Width, preview.Top/(double)frame.Height); DialogResult = DialogResult.OK; };
  }
  /// <summary>
  /// The handle receives the mouse and the target moves or resizes; the grip passes region as its
  /// target. The delta comes from screen positions because the handle itself moves under the
  /// cursor.
  /// </summary>
  private void Drag(Control handle, Control target, bool resize) { var start = Point.Empty; Rectangle original = default;
    handle.MouseDown += (_, e) => { if (e.Button != MouseButtons.Left) return; start = Cursor.Position; original = target.Bounds; handle.Capture = true; };
    // Only a left-button MouseDown sets Capture, so a drag that started elsewhere is ignored.
    handle.MouseMove += (_, e) => { if (e.Button != MouseButtons.Left || !handle.Capture) return; var delta = Cursor.Position - (Size)start;
      // Size stays at least 12 px and at most 480×180 or the space left in the frame; Max(12, …)
      // keeps the upper bound from falling below 12. Moves keep the whole target inside the frame,
      // so a 38-wide box in a 2048-wide frame stops at Left 2010.
      if (resize) target.Size = new(Math.Clamp(original.Width + delta.X, 12, Math.Max(12, Math.Min(480, frame.Width - target.Left))), Math.Clamp(original.Height + delta.Y, 12, Math.Max(12, Math.Min(180, frame.Height - target.Top))));
      else target.Location = new(Math.Clamp(original.X + delta.X, 0, Math.Max(0, frame.Width - target.Width)), Math.Clamp(original.Y + delta.Y, 0, Math.Max(0, frame.Height - target.Height)));
    }; handle.MouseUp += (_, _) => handle.Capture = false; }
}
