namespace MiningOverlay;
internal static class HudTheme {
  internal static readonly Color Background = Color.FromArgb(8, 17, 25), Panel = Color.FromArgb(15, 30, 40), Field = Color.FromArgb(8, 22, 31), Border = Color.FromArgb(39, 73, 89), Text = Color.FromArgb(223, 236, 240), Muted = Color.FromArgb(162, 184, 194), Cyan = Color.FromArgb(106, 228, 224), Amber = Color.FromArgb(246, 208, 126);
  [System.Runtime.InteropServices.DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int data, int size);
  /// <summary>
  /// If the first attribute is refused (non-zero result), 19 is tried. The outcome of that retry is
  /// ignored.
  /// </summary>
  internal static void ApplyTitleBar(Form form) { int dark = 1; if (DwmSetWindowAttribute(form.Handle, 20, ref dark, 4) != 0) DwmSetWindowAttribute(form.Handle, 19, ref dark, 4); }
  internal static void StyleButton(Button button, bool primary = false) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = primary ? Cyan : Border; button.FlatAppearance.MouseOverBackColor = Color.FromArgb(29, 63, 74); button.FlatAppearance.MouseDownBackColor = Color.FromArgb(22, 52, 66); button.BackColor = primary ? Color.FromArgb(20, 54, 61) : Field; button.ForeColor = primary ? Cyan : Text; button.Padding = new(8, 2, 8, 2); button.MinimumSize = new(0, 30); button.UseVisualStyleBackColor = false; button.Cursor = Cursors.Hand; }
  internal static void StyleSelector(ComboBox selector) { selector.FlatStyle = FlatStyle.Flat; selector.DrawMode = DrawMode.OwnerDrawFixed; selector.DrawItem += (_, e) => {
    // Only list items get the highlight; the closed box's edit area keeps the plain field colour.
    using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0 ? Color.FromArgb(29, 63, 74) : Field);
    // Index is negative when nothing is selected. The background is still painted and no text is
    // drawn.
    e.Graphics.FillRectangle(brush, e.Bounds); if (e.Index < 0) return;
    var text = e.Bounds; text.X += 5; text.Width -= 5; TextRenderer.DrawText(e.Graphics, selector.GetItemText(selector.Items[e.Index]), e.Font, text, Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
  }; }
  internal static Control Section(string heading, params Control[] content) { var panel = new FlowLayoutPanel { BackColor = Panel, FlowDirection = FlowDirection.TopDown, WrapContents = false, MinimumSize = new(470, 0), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(8, 4, 8, 4), Margin = new(0, 0, 0, 5) };
    panel.Paint += (_, e) => { ControlPaint.DrawBorder(e.Graphics, panel.ClientRectangle, Border, ButtonBorderStyle.Solid); using var accent = new Pen(Cyan); e.Graphics.DrawLine(accent, 0, 0, 39, 0); };
    panel.Controls.Add(new Label { Text = heading, AutoSize = true, ForeColor = Cyan, Margin = new(3, 1, 3, 1) }); panel.Controls.AddRange(content); return panel; }
}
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
    // An origin-based frame gives the box in the editor's own client coordinates.
    var r = profile.Crop(new(Point.Empty, frame.Size)); region.Bounds = r; grip.Location = new(region.Width - grip.Width, region.Height - grip.Height);
    // LabelX stores the label's horizontal centre, so half its width is subtracted here and added
    // back when saving.
    preview.Location = new((int)(profile.LabelX * frame.Width) - preview.PreferredWidth / 2, (int)(profile.LabelY * frame.Height));
    Drag(preview, preview, false); Drag(region, region, false); Drag(grip, region, true); bar.BringToFront(); CancelButton = cancel;
    save.Click += (_, _) => { Result = new(region.Left/(double)frame.Width, region.Top/(double)frame.Height, region.Width/(double)frame.Width, region.Height/(double)frame.Height, (preview.Left+preview.Width/2d)/frame.Width, preview.Top/(double)frame.Height); DialogResult = DialogResult.OK; };
  }
  private void Drag(Control handle, Control target, bool resize) { var start = Point.Empty; Rectangle original = default;
    // Capture keeps MouseMove arriving after the pointer leaves the small handle; MouseMove
    // ignores events once capture is lost.
    handle.MouseDown += (_, e) => { if (e.Button != MouseButtons.Left) return; start = Cursor.Position; original = target.Bounds; handle.Capture = true; };
    // Offsets come from the screen cursor position, not e.Location, because the dragged control
    // moves under the pointer and its local coordinates would shift mid-drag.
    handle.MouseMove += (_, e) => { if (e.Button != MouseButtons.Left || !handle.Capture) return; var delta = Cursor.Position - (Size)start;
      // Math.Clamp throws when min exceeds max, so each upper bound is raised to at least the
      // minimum. A box near the right or bottom edge therefore still resizes to 12 px instead of
      // failing. The size stays within 12–480 by 12–180 px, and moving keeps the whole target
      // inside the frame in the same way.
      if (resize) target.Size = new(Math.Clamp(original.Width + delta.X, 12, Math.Max(12, Math.Min(480, frame.Width - target.Left))), Math.Clamp(original.Height + delta.Y, 12, Math.Max(12, Math.Min(180, frame.Height - target.Top))));
      else target.Location = new(Math.Clamp(original.X + delta.X, 0, Math.Max(0, frame.Width - target.Width)), Math.Clamp(original.Y + delta.Y, 0, Math.Max(0, frame.Height - target.Height)));
    }; handle.MouseUp += (_, _) => handle.Capture = false; }
}
public record Profile(double X = .4970703125, double Y = .3446180555555556, double Width = .0185546875, double Height = .014756944444444444, double LabelX = .50634765625, double LabelY = .3611111111111111) {
  /// <summary>
  /// Fractions scale to the given frame and round, and width and height never go below 1 px. On a
  /// 2048x1152 frame the defaults give (1018, 397, 38, 17).
  /// </summary>
  public Rectangle Crop(Rectangle frame) => new(frame.X + (int)Math.Round(X * frame.Width), frame.Y + (int)Math.Round(Y * frame.Height), Math.Max(1, (int)Math.Round(Width * frame.Width)), Math.Max(1, (int)Math.Round(Height * frame.Height)));
}
public sealed class Settings {
  internal static readonly string PathOnDisk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiningOverlay", "settings.json");
  public string Ship { get; set; } = "MISC Prospector"; public uint Modifiers { get; set; } = 6; public Keys Key { get; set; } = Keys.M;
  public Dictionary<string, Profile> Ships { get; set; } = new() { ["MISC Prospector"] = new(), ["ARGO MOLE"] = new(), ["Drake Golem"] = new() };
  /// <summary>
  /// The file is written to a temporary path and then moved over the old one, so a failed write
  /// leaves the previous settings in place.
  /// </summary>
  public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!); var temporary = PathOnDisk + ".tmp"; File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); File.Move(temporary, PathOnDisk, true); }
}
// Loaded and validated from embedded signatures.json.
public sealed record Ore(string Name, int Base);
public sealed record SignatureTable(string Patch, int MaxRocks, Ore[] Ores) {
  /// <summary>
  /// The range checks guarantee every Base is at least 1, which keeps the division in Match
  /// defined.
  /// </summary>
  public static SignatureTable Load() { using var stream = typeof(SignatureTable).Assembly.GetManifestResourceStream("signatures.json") ?? throw new InvalidDataException("Embedded signature table is missing."); var table = System.Text.Json.JsonSerializer.Deserialize<SignatureTable>(stream); if (table is null || string.IsNullOrWhiteSpace(table.Patch) || table.MaxRocks is < 1 or > 100 || table.Ores is not { Length: > 0 } || table.Ores.Any(ore => ore is null || string.IsNullOrWhiteSpace(ore.Name) || ore.Base is < 1 or > 1_000_000)) throw new InvalidDataException("Invalid signature table."); return table; }
  /// <summary>
  /// A match needs an exact multiple of Base with 1..MaxRocks rocks, e.g. 9000 against Base 3000
  /// gives "3x". Taking three is enough to tell two matches from more than two.
  /// </summary>
  public string? Match(int signature) { var matches = Ores.Where(ore => signature % ore.Base == 0 && signature / ore.Base >= 1 && signature / ore.Base <= MaxRocks).Select(ore => $"{signature / ore.Base}x {ore.Name}").Distinct().Take(3).ToArray(); return matches.Length switch { 0 => null, 1 => matches[0], 2 => string.Join(" / ", matches) + " ?", _ => "Multiple matches ?" }; }
  /// <summary>
  /// The input is 4–8 bare digits, or 1–3 digits followed by one or two three-digit groups split by
  /// a comma, space or no-break space. "12,500." becomes 12500, and a bare "999" is rejected. At
  /// most 99,999,999 results, so it fits in an int.
  /// </summary>
  public static int? ParseReading(string text) { text = text.Trim().TrimEnd('.'); if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"\A(?:[0-9]{4,8}|[0-9]{1,3}(?:[, \u00a0\u202f][0-9]{3}){1,2})\z")) return null; return int.TryParse(System.Text.RegularExpressions.Regex.Replace(text, "[^0-9]", ""), out var value) ? value : null; }
}
