/*
 * Drives the settings panel as a user would and checks its effects through the settings file on
 * disk and through private fields read by name. Each test runs on the UI thread via the harness
 * and opens a fresh panel. Saved rereads the file on every call, so an assertion sees only what
 * the panel has already written. Input arrives as clicks, raised key and mouse events, injected
 * keystrokes, or focus changes made with xdotool.
 */
using System.Text.Json;
using static MiningOverlay.Tests.Harness;

namespace MiningOverlay.Tests;

public class PanelTests
{
    private static Settings Saved() => JsonSerializer.Deserialize<Settings>(File.ReadAllText(Settings.PathOnDisk))!;

    [Fact]
    public void ChoosingAShipSavesIt() => OnUiThread(() =>
    {
        var panel = ShowPanel();
        ((ComboBox)Field(panel, "ships")).SelectedItem = "ARGO MOLE";
        // Nothing else is clicked, so selecting an item must be enough to write the settings file.
        Assert.Equal("ARGO MOLE", Saved().Ship);
    });

    [Fact]
    public void AddShipStartsFromTheSelectedLayoutAndIgnoresBlankOrTakenNames() => OnUiThread(() =>
    {
        var layout = new Profile(.1, .2, .03, .04, .5, .6);
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.PathOnDisk)!);
        // The file is seeded so that the selected ship's layout is a distinctive value that a new
        // ship can be checked against.
        File.WriteAllText(Settings.PathOnDisk, JsonSerializer.Serialize(new Settings { Ship = "Drake Golem", Ships = { ["Drake Golem"] = layout } }));
        var panel = ShowPanel();
        var name = Find<TextBox>(panel, ""); var add = Find<Button>(panel, "Add ship");
        // Whitespace is rejected, an existing name is not added twice, and the padded name is
        // trimmed before it is stored.
        foreach (var ship in new[] { "  ", "ARGO MOLE", " Drake Vulture " }) { name.Text = ship; add.PerformClick(); }
        // The file held only Drake Golem, yet the expected keys put MISC Prospector and ARGO MOLE
        // ahead of it and append the new ship last.
        Assert.Equal(["MISC Prospector", "ARGO MOLE", "Drake Golem", "Drake Vulture"], Saved().Ships.Keys);
        Assert.Equal(layout, Saved().Ships["Drake Vulture"]);
        Assert.Equal("Drake Vulture", Saved().Ship);
    });

    [Fact]
    public void MissingNullOrMalformedSettingsFallBackToTheDefaults() => OnUiThread(() =>
    {
        // No file is written before this first panel opens, which covers the missing-file case.
        Assert.Equal("MISC Prospector", ((ComboBox)Field(ShowPanel(), "ships")).SelectedItem);
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.PathOnDisk)!);
        File.WriteAllText(Settings.PathOnDisk, "null");
        Assert.Equal("Ctrl + Shift + M", ((Label)Field(ShowPanel(), "shortcut")).Text);
        // The JSON is cut off partway through a key, so parsing fails and the defaults are
        // expected rather than a partly read ship.
        File.WriteAllText(Settings.PathOnDisk, "{\"Ship\": \"ARGO MOLE\", \"Ships\": {\"ARGO");
        Assert.Equal("MISC Prospector", ((ComboBox)Field(ShowPanel(), "ships")).SelectedItem);
    });

    [Fact]
    public void PositionOverlayStoresTheDraggedBoxOnSaveAndKeepsTheOldOneOnCancel() => OnUiThread(() =>
    {
        var panel = ShowPanel();
        void Edit(string button)
        {
            // The timer is started before the editor is opened, so the drag runs from its ticks
            // once a visible LayoutEditor shows up. Until then, each tick returns without doing
            // anything.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<LayoutEditor>().FirstOrDefault(form => form.Visible) is not { } editor) return;
                // The timer is disposed on the first tick that finds the editor, so each Edit
                // drags and closes the editor only once.
                timer.Dispose();
                var region = (Panel)Field(editor, "region");
                var press = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);
                Cursor.Position = new(600, 600);
                Raise(region, "OnMouseDown", press);
                // Moving the cursor from (600, 600) to (640, 620) drags the box by (40, 20), which
                // is the offset checked after Save.
                Cursor.Position = new(640, 620);
                Raise(region, "OnMouseMove", press);
                Raise(region, "OnMouseUp", press);
                Find<Button>(editor, button).PerformClick();
            };
            timer.Start();
            Find<Button>(panel, "Position overlay").PerformClick();
        }
        Edit("Cancel");
        // After Cancel, the panel's in-memory settings must still hold the default profile, not
        // only the file.
        Assert.Equal(new Profile(), ((Settings)Field(panel, "settings")).Ships["MISC Prospector"]);
        Edit("Save");
        var screen = Screen.PrimaryScreen!.Bounds;
        // Both sides are cropped against the same screen, so the check passes however the profile
        // stores its fractions.
        Assert.Equal(new Profile().Crop(screen).Location + new Size(40, 20), Saved().Ships["MISC Prospector"].Crop(screen).Location);
    });

    [Fact]
    public void EnableButtonSwitchesScanning() => OnUiThread(() =>
    {
        var panel = ShowPanel();
        var toggle = Find<Button>(panel, "Enable"); var status = (Label)Field(panel, "status");
        toggle.PerformClick();
        Assert.Equal("Disable", toggle.Text); Assert.StartsWith("Enabled •", status.Text);
        toggle.PerformClick();
        Assert.Equal("Enable", toggle.Text); Assert.Equal("Disabled", status.Text);
    });

    [Fact]
    public void GlobalHotkeyTogglesScanning() => OnUiThread(() =>
    {
        var panel = ShowPanel();
        var toggle = Find<Button>(panel, "Enable");
        Key("ctrl+shift+m");
        Assert.True(Pump(() => toggle.Text == "Disable"));
        Key("ctrl+shift+m");
        Assert.True(Pump(() => toggle.Text == "Enable"));
    });

    [Fact]
    public void ChangeHotkeyLearnsAFreeCombinationWithAModifier() => OnUiThread(() =>
    {
        var panel = ShowPanel();
        var shortcut = (Label)Field(panel, "shortcut"); var toggle = Find<Button>(panel, "Enable"); var change = Find<Button>(panel, "Change hotkey");
        void Press(Keys keys) => Raise(panel, "OnKeyDown", new KeyEventArgs(keys));
        change.PerformClick(); Press(Keys.K);
        Assert.Equal("Include Ctrl, Shift, or Alt", shortcut.Text);
        Press(Keys.Escape);
        Assert.Equal("Ctrl + Shift + M", shortcut.Text);
        // Registering Ctrl+Alt+J elsewhere first makes that combination taken. The modifier value
        // 3 combines the Win32 Alt and Control flags and matches the 3u saved for Ctrl+Alt+K
        // below.
        Assert.True(Desktop.RegisterHotKey(0, 9, 3, (uint)Keys.J));
        change.PerformClick(); Press(Keys.J | Keys.Control | Keys.Alt);
        // The test's own registration is released straight after the press, so only the panel's
        // check at capture time sees the conflict.
        Desktop.UnregisterHotKey(0, 9);
        Assert.Equal("Unavailable. Try another combination.", shortcut.Text);
        // After a rejected combination, capture is still active, because this press is accepted
        // without clicking Change hotkey again.
        Press(Keys.K | Keys.Control | Keys.Alt);
        Assert.Equal("Ctrl + Alt + K", shortcut.Text);
        Assert.Equal((3u, Keys.K), (Saved().Modifiers, Saved().Key));
        Key("ctrl+shift+m");
        // The old combination must stop toggling, so nothing may change within 500 ms.
        Assert.False(Pump(() => toggle.Text == "Disable", 500));
        Key("ctrl+alt+k");
        Assert.True(Pump(() => toggle.Text == "Disable"));
    });

    [Fact]
    public void TestLabelShowsCopperAtTheLabelAnchorForEightSeconds() => OnUiThread(() =>
    {
        var panel = ShowPanel();
        var overlay = (Overlay)Field(panel, "overlay"); var status = (Label)Field(panel, "status");
        var screen = Screen.PrimaryScreen!.Bounds; var profile = new Profile();
        Find<Button>(panel, "Test label (8 sec)").PerformClick();
        Assert.True(overlay.Visible);
        Assert.Equal(Overlay.LabelBounds("3x Copper", new((int)(screen.Width * profile.LabelX), (int)(screen.Height * profile.LabelY))), overlay.Bounds);
        Assert.Equal("Preview active • switch back to the game now", status.Text);
        // The preview must stay up for at least 7 seconds and be gone within 2 more, which
        // brackets the eight-second display.
        Assert.False(Pump(() => !overlay.Visible, 7000));
        Assert.True(Pump(() => !overlay.Visible, 2000));
        Assert.Equal("Disabled • use the toggle hotkey in game", status.Text);
        var bounds = Overlay.LabelBounds("3x Copper", new(500, 300));
        // With the anchor at (500, 300), the label's horizontal centre sits at x 500 and its top
        // edge at y 300.
        Assert.Equal(new Point(500, 300), new Point(bounds.X + bounds.Width / 2, bounds.Y));
    });

    [Fact]
    public void GameFrameIsTheClientAreaOfTheGamesWindowOnly() => OnUiThread(() =>
    {
        using var game = new Form { Text = "Star Citizen", FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new(100, 50), ClientSize = new(640, 360) };
        using var launcher = new Form { Text = "RSI Launcher", FormBorderStyle = FormBorderStyle.None };
        // A predicate that never holds makes Pump simply run messages for 300 ms, so both windows
        // are shown before they are queried.
        game.Show(); launcher.Show(); Pump(() => false, 300);
        Assert.Equal(game.RectangleToScreen(game.ClientRectangle), Desktop.GameFrame(game.Handle));
        // Only the window titled Star Citizen counts. For any other window, GameFrame returns
        // Rectangle.Empty.
        Assert.Equal(Rectangle.Empty, Desktop.GameFrame(launcher.Handle));
    });

    [Fact]
    public void ScanShowsTheOreByTheHudNumberWhileTheGameIsInFront() => OnUiThread(() =>
    {
        var screen = Screen.PrimaryScreen!.Bounds;
        using var picture = Frame(screen.Size, "12,720", new(1017, 395), 11, new(1002, 395));
        using var game = new Form { Text = "Star Citizen", FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = screen, BackgroundImage = picture };
        var panel = ShowPanel();
        var overlay = (Overlay)Field(panel, "overlay"); var status = (Label)Field(panel, "status"); var lastScan = (Label)Field(panel, "lastScan");
        game.Show(); Pump(() => false, 300);
        // Focus is moved with xdotool, so the game window is really in front when scanning starts.
        System.Diagnostics.Process.Start("xdotool", $"windowfocus {game.Handle}")!.WaitForExit();
        Find<Button>(panel, "Enable").PerformClick();
        Assert.True(Pump(() => lastScan.Text == "Last scan: 12,720 • 3x Copper" && overlay.Visible), lastScan.Text);
        Assert.Equal("Enabled • tracking HUD marker", status.Text);
        // A brightness above .35 keeps the label text from being too dark to read.
        Assert.True(((Label)overlay.Controls[0]).ForeColor.GetBrightness() > .35);
        System.Diagnostics.Process.Start("xdotool", $"windowfocus {panel.Handle}")!.WaitForExit();
        // Moving focus back to the panel pauses scanning and hides the overlay without turning
        // scanning off.
        Assert.True(Pump(() => status.Text == "Paused • switch back to Star Citizen" && !overlay.Visible));
    });
}
