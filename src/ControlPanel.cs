/*
 * Provides the settings window for a screen-reading mining overlay: the user picks a ship profile
 * and a display, positions the OCR box, and turns scanning on or off with a button or a global
 * hotkey. When scanning is on, a 300 ms timer runs Scan. Scan captures a padded region around the
 * profile's box, reads a number with Program.ReadSignal, matches it against the signature table
 * and draws a label on the Overlay next to the digits. A shared generation counter, bumped by
 * ResetReading, makes in-flight scans and the test preview discard their results once anything has
 * changed. The busy flag stops async timer ticks from overlapping.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Media.Ocr;

namespace MiningOverlay;

internal sealed class ControlPanel : Form
{
    /// <summary>
    /// Two hotkey ids take turns, so a new combination can be registered under the spare id before
    /// the current one is released.
    /// </summary>
    private const int HotkeyToggle = 1, HotkeyStandby = 2;
    /// <summary>
    /// Modifier flags passed to RegisterHotKey; ModNoRepeat makes Windows send a single message per
    /// press instead of one per key auto-repeat.
    /// </summary>
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000;
    private const int WmHotkey = 0x0312;
    private readonly Settings settings;
    private readonly SignatureTable signatures;
    private readonly OcrEngine? ocr;
    private readonly Overlay overlay;
    private readonly System.Windows.Forms.Timer timer;
    private readonly ComboBox ships = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox screens = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly Label status = new() { AutoSize = true };
    private readonly Label lastScan = new() { AutoSize = true, Text = "Last scan: none" };
    private readonly Label shortcut = new() { AutoSize = true };
    private readonly Button toggle = new() { Text = "Enable", AutoSize = true };
    private readonly Button changeKey = new() { Text = "Change hotkey", AutoSize = true };
    /// <summary>
    /// busy covers one scan from capture to display; learning means the next key press becomes the
    /// hotkey; gameSeen only chooses between the two "not in front" status messages.
    /// </summary>
    private bool enabled, busy, learning, closing, gameSeen;
    /// <summary>
    /// generation is read by async work before it awaits and compared afterwards; ResetReading
    /// increments it, so any mismatch marks that work as stale.
    /// </summary>
    private int activeHotkey = HotkeyToggle, generation;
    private CancellationTokenSource? scanCancellation;
    /// <summary>
    /// The last accepted reading, the digits tracker and the miss counter work together so a label
    /// survives a frame where OCR fails but the digits can still be found.
    /// </summary>
    private int? displayedReading;
    private HudDigits? trackedDigits;
    private int missedFrames;
    /// <summary>
    /// The window handle and game frame from the previous tick; any difference between ticks resets
    /// tracking.
    /// </summary>
    private nint previousWindow;
    private Rectangle previousFrame;
    public ControlPanel()
    {
        Text = "BrireNex Mining Overlay";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(500, 490); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; KeyPreview = true;
        BackColor = HudTheme.Background; ForeColor = HudTheme.Text;
        HandleCreated += (_, _) => HudTheme.ApplyTitleBar(this);
        // A missing file, a JSON "null" or malformed JSON all fall back to default settings.
        try { settings = File.Exists(Settings.PathOnDisk) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(Settings.PathOnDisk)) ?? new() : new(); }
        catch (JsonException) { settings = new(); }
        // The timer starts disabled and only runs while SetEnabled leaves scanning on.
        signatures = SignatureTable.Load(); ocr = Desktop.CreateOcr(); overlay = new(); timer = new() { Interval = 300 };
        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(14, 8, 14, 4), AutoScroll = true };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        // Row 0 takes all the remaining height for the scrolling content, and row 1 is a fixed 92
        // px footer.
        layout.ColumnStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.Absolute, 92));
        content.Margin = Padding.Empty; layout.Controls.Add(content, 0, 0); Controls.Add(layout);
        using var brandImageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrireNex-wordmark.png")!;
        // The image is copied into a new Bitmap so it does not depend on the stream, which is
        // disposed when the constructor ends.
        using var brandImageSource = Image.FromStream(brandImageStream); var brandImage = new Bitmap(brandImageSource);
        var footer = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new(0, 3, 12, 4), BackColor = HudTheme.Panel };
        footer.Paint += (_, e) => { using var line = new Pen(HudTheme.Border); e.Graphics.DrawLine(line, 0, 0, footer.Width, 0); };
        var brandBox = new TableLayoutPanel { Dock = DockStyle.Right, Width = 300, RowCount = 3, ColumnCount = 1 };
        brandBox.ColumnStyles.Add(new(SizeType.Percent, 100)); brandBox.RowStyles.Add(new(SizeType.Absolute, 34)); brandBox.RowStyles.Add(new(SizeType.Absolute, 16)); brandBox.RowStyles.Add(new(SizeType.Percent, 100));
        var logo = new PictureBox { Size = new(108, 34), Image = brandImage, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, AccessibleName = "BrireNex", Anchor = AnchorStyles.None, Margin = Padding.Empty };
        // The copied bitmap belongs to the logo and is disposed together with it.
        logo.Disposed += (_, _) => brandImage.Dispose();
        var website = new LinkLabel { AutoSize = true, Text = "brirenex.com", Anchor = AnchorStyles.None, Margin = Padding.Empty, LinkColor = HudTheme.Cyan, ActiveLinkColor = HudTheme.Amber, VisitedLinkColor = HudTheme.Cyan };
        website.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://brirenex.com/") { UseShellExecute = true }); }
            catch (Win32Exception exception) { MessageBox.Show(this, exception.Message, "Could not open BrireNex"); }
        };
        var tagline = new Label { Text = "Track aUEC transfers, check limits and release times, and plan amounts with fees.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopCenter, ForeColor = HudTheme.Muted, Margin = new(0, 2, 0, 0) };
        brandBox.Controls.Add(logo, 0, 0); brandBox.Controls.Add(website, 0, 1); brandBox.Controls.Add(tagline, 0, 2);
        footer.Controls.Add(brandBox); layout.Controls.Add(footer, 0, 1);
        var name = new TextBox { Width = 145, PlaceholderText = "New ship name", BorderStyle = BorderStyle.FixedSingle };
        var add = new Button { Text = "Add ship", AutoSize = true };
        var position = new Button { Text = "Position overlay", AutoSize = true };
        var test = new Button { Text = "Test label (8 sec)", AutoSize = true };
        foreach (Control control in new Control[] { ships, screens, name })
        { control.BackColor = HudTheme.Field; control.ForeColor = HudTheme.Text; control.Margin = new(3, 7, 6, 3); }
        HudTheme.StyleSelector(ships); HudTheme.StyleSelector(screens);
        foreach (var button in new[] { add, position, test, changeKey }) HudTheme.StyleButton(button, false);
        HudTheme.StyleButton(toggle, true);
        shortcut.Padding = new(3, 9, 0, 0); shortcut.ForeColor = HudTheme.Amber;
        var shipRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; shipRow.Controls.AddRange(new Control[] { ships, name, add });
        var displayRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; displayRow.Controls.AddRange(new Control[] { screens, position, test });
        var controlRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; controlRow.Controls.AddRange(new Control[] { toggle, changeKey, shortcut });
        var heading = new Label { Text = "Mining Overlay", AutoSize = true, ForeColor = HudTheme.Text, Margin = new(1, 0, 0, 1) };
        // The heading owns its font and disposes it when the label is disposed.
        var headingFont = new Font(Font.FontFamily, 16, FontStyle.Bold); heading.Font = headingFont; heading.Disposed += (_, _) => headingFont.Dispose();
        var subtitle = new Label { Text = $"Star Citizen • Ship mining data {signatures.Patch}", AutoSize = true, ForeColor = HudTheme.Muted, Margin = new(3, 0, 0, 7) };
        status.ForeColor = HudTheme.Amber; lastScan.ForeColor = HudTheme.Muted;
        content.Controls.AddRange(new Control[] { heading, subtitle, HudTheme.Section("Ship profile", shipRow), HudTheme.Section("HUD placement", displayRow), HudTheme.Section("Scan controls", controlRow), HudTheme.Section("Scan status", status, lastScan) });
        foreach (var ship in settings.Ships.Keys) ships.Items.Add(ship);
        // The selections are made before the change handler is attached below, so loading settings
        // does not trigger a reset or a save.
        ships.SelectedItem = settings.Ship;
        foreach (var screen in Screen.AllScreens) screens.Items.Add(screen.DeviceName);
        screens.SelectedItem = Screen.PrimaryScreen?.DeviceName;
        // Switching ships changes the crop box and the label anchor, so the current reading and
        // label are cleared and the choice is persisted.
        ships.SelectedIndexChanged += (_, _) => { settings.Ship = (string)ships.SelectedItem!; ResetReading(); Save(); };
        add.Click += (_, _) =>
        {
            // Blank names and names that already exist are ignored, so a duplicate key never
            // reaches Dictionary.Add.
            var ship = name.Text.Trim(); if (ship.Length == 0 || settings.Ships.ContainsKey(ship)) return;
            // The new ship starts with the current ship's profile. Selecting it fires
            // SelectedIndexChanged, which makes it the active ship and saves.
            settings.Ships.Add(ship, settings.Ships[settings.Ship]); ships.Items.Add(ship); ships.SelectedItem = ship; name.Clear();
        };
        position.Click += (_, _) =>
        {
            // Scanning is switched off first so no capture runs while the layout is being edited.
            // An unknown device name falls back to the primary screen.
            SetEnabled(false); var device = screens.SelectedItem as string;
            var screen = Screen.AllScreens.FirstOrDefault(item => item.DeviceName == device) ?? Screen.PrimaryScreen!;
            using var editor = new LayoutEditor(screen.Bounds, settings.Ships[settings.Ship]);
            // The panel is made invisible so it does not cover the game while the editor is open;
            // finally restores it even if the dialog throws.
            Opacity = 0; DialogResult result; try { result = editor.ShowDialog(this); }
            finally { Opacity = 1; }
            if (result == DialogResult.OK) { settings.Ships[settings.Ship] = editor.Result; Save(); }
        };
        test.Click += async (_, _) =>
        {
            // SetEnabled has already bumped generation, so run is captured afterwards. Any later
            // reset, such as a toggle or ship change, stops the delayed Hide below from clearing a
            // newer label.
            SetEnabled(false); var run = generation;
            var screen = Screen.AllScreens.FirstOrDefault(item => item.DeviceName == screens.SelectedItem as string) ?? Screen.PrimaryScreen!;
            // A fixed sample text placed at the profile's anchor on the chosen screen, with no ink
            // colour.
            overlay.Display("3x Copper", LabelAnchor(screen.Bounds, settings.Ships[settings.Ship]), null);
            status.Text = "Preview active • switch back to the game now";
            await Task.Delay(TimeSpan.FromSeconds(8));
            if (!closing && run == generation) { overlay.Hide(); status.Text = "Disabled • use the toggle hotkey in game"; }
        };
        toggle.Click += (_, _) => SetEnabled(!enabled);
        changeKey.Click += (_, _) => { learning = !learning; UpdateHotkeyText(); };
        // KeyPreview is set, so the form sees key presses before the focused control while a
        // hotkey is being learned.
        KeyDown += LearnHotkey; timer.Tick += async (_, _) => await Scan();
        Shown += (_, _) =>
        {
            // The window handle exists by the time Shown fires, and RegisterHotKey needs it.
            UpdateHotkeyText(); SetEnabled(false);
            if (!Register(activeHotkey, settings.Modifiers, settings.Key))
                status.Text = "Hotkey unavailable. Choose another combination.";
        };
        // closing is set first, so scans and previews that resume after an await return without
        // touching disposed objects.
        FormClosing += (_, _) => { closing = true; SetEnabled(false); Desktop.UnregisterHotKey(Handle, activeHotkey); timer.Dispose(); overlay.Dispose(); };
    }
    private bool Register(int id, uint mods, Keys key)
    {
        // ModNoRepeat is always added, so the key repeating while held does not toggle scanning
        // again and again.
        return Desktop.RegisterHotKey(Handle, id, mods | ModNoRepeat, (uint)key);
    }
    private void UpdateHotkeyText()
    {
        var parts = new List<string>();
        if ((settings.Modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((settings.Modifiers & ModShift) != 0) parts.Add("Shift");
        if ((settings.Modifiers & ModAlt) != 0) parts.Add("Alt");
        parts.Add(settings.Key.ToString());
        // Modifiers are always listed as Ctrl, Shift, Alt, followed by the key name.
        shortcut.Text = learning ? "Press a combination (Esc cancels)" : string.Join(" + ", parts);
    }
    private void LearnHotkey(object? sender, KeyEventArgs e)
    {
        if (!learning) return;
        e.SuppressKeyPress = true;
        if (e.KeyCode == Keys.Escape) { learning = false; UpdateHotkeyText(); return; }
        // A press of a modifier key alone is swallowed while waiting for the full combination.
        if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu) return;
        uint mods = (e.Control ? ModControl : 0) | (e.Shift ? ModShift : 0) | (e.Alt ? ModAlt : 0);
        if (mods == 0) { shortcut.Text = "Include Ctrl, Shift, or Alt"; return; }
        // The new combination is registered under the spare id first. If that fails, the current
        // hotkey stays active and nothing is changed.
        var next = activeHotkey == HotkeyToggle ? HotkeyStandby : HotkeyToggle;
        if (!Register(next, mods, e.KeyCode)) { shortcut.Text = "Unavailable. Try another combination."; return; }
        Desktop.UnregisterHotKey(Handle, activeHotkey);
        activeHotkey = next; settings.Modifiers = mods; settings.Key = e.KeyCode;
        // SetEnabled is called with the current state to restore the status text and reset any
        // reading.
        learning = false; UpdateHotkeyText(); SetEnabled(enabled); Save();
    }
    protected override void WndProc(ref Message message)
    {
        // Only the currently registered id is handled. Hotkeys are ignored while learning,
        // closing, or while the form itself is disabled.
        if (message.Msg == WmHotkey && message.WParam.ToInt32() == activeHotkey && !learning && !closing && Enabled) SetEnabled(!enabled);
        base.WndProc(ref message);
    }
    /// <summary>
    /// Only I/O and access errors are caught and shown; any other exception propagates.
    /// </summary>
    private void Save() { try { settings.Save(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { MessageBox.Show(this, exception.Message, "Could not save settings"); } }
    private void ResetReading()
    {
        // Bumping generation and cancelling the token both invalidate a scan that is awaiting OCR.
        generation++; scanCancellation?.Cancel(); displayedReading = null; trackedDigits = null; missedFrames = 0; overlay.Hide();
    }
    private void SetEnabled(bool requested)
    {
        // Scanning cannot be enabled without an OCR engine, and every call starts from a clean
        // reading.
        enabled = requested && ocr is not null; gameSeen = false; ResetReading(); timer.Enabled = enabled;
        toggle.Text = enabled ? "Disable" : "Enable";
        status.Text = ocr is null ? "Install a Windows OCR language, then restart." : enabled ? "Enabled • focus Star Citizen" : "Disabled";
    }
    /// <summary>
    /// LabelX and LabelY are fractions of the frame: for a frame at X 0 and 1920 wide, LabelX 0.5
    /// gives X 960.
    /// </summary>
    private static Point LabelAnchor(Rectangle frame, Profile profile) => new(frame.X + (int)(frame.Width * profile.LabelX), frame.Y + (int)(frame.Height * profile.LabelY));
    private async Task Scan()
    {
        if (!enabled || closing) return;
        var foreground = Desktop.GetForegroundWindow();
        var frame = Desktop.GameFrame(foreground);
        // An empty frame means the game is not in front. A moved or resized frame, or a different
        // foreground window, also clears the tracked reading.
        if (frame.IsEmpty || frame != previousFrame || foreground != previousWindow)
        {
            ResetReading(); previousFrame = frame; previousWindow = foreground;
        }
        if (frame.IsEmpty)
        {
            status.Text = gameSeen ? "Paused • switch back to Star Citizen" : "Enabled • bring Star Citizen to the foreground";
            return;
        }
        gameSeen = true;
        // Returns while an earlier scan is still awaiting OCR; the game-frame check above still
        // runs on every tick.
        if (busy) return;
        var profile = settings.Ships[settings.Ship];
        var configured = profile.Crop(frame);
        // The box is padded relative to frame height, more on the left than the right. For a frame
        // 1080 high, that is 33 px on the left, 22 px on the right and 11 px above and below.
        var crop = Rectangle.FromLTRB(configured.Left - frame.Height / 32, configured.Top - frame.Height / 96,
            configured.Right + frame.Height / 48, configured.Bottom + frame.Height / 96);
        crop.Intersect(frame);
        // The padded crop is capped at 640×240 and must lie within one screen for CopyFromScreen.
        // If clipping to the frame cut into the configured box, the crop no longer contains it and
        // is also rejected.
        if (crop.Width > 640 || crop.Height > 240 || !crop.Contains(configured) ||
            !Screen.AllScreens.Any(screen => screen.Bounds.Contains(crop)))
        { ResetReading(); status.Text = "Adjust the OCR box so it fits within one display."; return; }
        // The token is published so that ResetReading can cancel this OCR call.
        var run = generation; var cancellation = new CancellationTokenSource(); scanCancellation = cancellation;
        try
        {
            busy = true;
            using var bitmap = new Bitmap(crop.Width, crop.Height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(crop.Location, Point.Empty, crop.Size);
            // The configured box is shifted into bitmap coordinates, where the crop's top-left
            // corner is 0,0.
            var localOcrRegion = configured; localOcrRegion.Offset(-crop.X, -crop.Y);
            var (signal, tracked, markerArea) = await Program.ReadSignal(ocr!, bitmap, frame.Height, localOcrRegion, cancellation.Token);
            if (closing || run != generation) return;
            // The window changed or moved during OCR, so the capture no longer matches the screen.
            if (Desktop.GetForegroundWindow() != foreground || Desktop.GameFrame(foreground) != frame)
            { ResetReading(); return; }
            var reading = signal?.value;
            var matched = reading is { } exact ? signatures.Match(exact) : null;
            lastScan.Text = reading is { } shown ? $"Last scan: {shown:N0} • {matched ?? "no exact match"}" : "Last scan: no readable signature • check the OCR box";
            // A fresh read replaces the tracker. Otherwise the old digits are looked for in the
            // new bitmap. Two consecutive failures clear everything, and a single miss leaves the
            // previous label showing.
            if (signal is { } fresh) { trackedDigits = new(bitmap, fresh.area); displayedReading = fresh.value; missedFrames = 0; }
            else if (trackedDigits?.Locate(bitmap) is true) { missedFrames = 0; lastScan.Text = $"Last scan: tracking {displayedReading:N0} on the HUD"; }
            else if (++missedFrames >= 2) { trackedDigits = null; displayedReading = null; overlay.Hide(); }
            // A label is drawn only on frames where the digits were read or located.
            if (trackedDigits is { } located && displayedReading is { } value && missedFrames == 0)
            {
                var text = signatures.Match(value) ?? "?"; var label = LabelAnchor(frame, profile);
                // The anchor moves by the distance between the found digits' centre and the box
                // centre. Digits 20 px right of the box centre move the label 20 px right.
                label.Offset(crop.X + located.Center.X - (configured.X + configured.Width / 2),
                    crop.Y + located.Center.Y - (configured.Y + configured.Height / 2));
                var obstacle = markerArea;
                obstacle.Offset(crop.Location);
                // When the label would overlap the marker area, it is moved to just below it.
                if (Overlay.LabelBounds(text, label).IntersectsWith(obstacle)) label.Y = obstacle.Bottom + 1;
                overlay.Display(text, label, located.Ink);
            }
            status.Text = tracked ? "Enabled • tracking HUD marker" : "Enabled • reading configured HUD region";
        }
        catch (Exception exception)
        {
            // A stale scan fails silently; a current one turns scanning off and shows the error.
            if (closing || run != generation) return; SetEnabled(false);
            status.Text = $"Capture paused: {exception.Message}";
        }
        finally { scanCancellation = null; busy = false; cancellation.Dispose(); }
    }
}
