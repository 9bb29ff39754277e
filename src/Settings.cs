/*
 * Holds each ship's crop and label placement as fractions of the game's client area, along with
 * the chosen ship and the hotkey, saved as indented JSON.
 */
namespace MiningOverlay;
public record Profile(double X = .4970703125, double Y = .3446180555555556, double Width = .0185546875, double Height = .014756944444444444, double LabelX = .50634765625, double LabelY = .3611111111111111) {
  /// <summary>
  /// With a 2048×1152 frame the defaults give a 38×17 crop at (1018, 397), shifted by the frame's
  /// screen origin; sizes never round below 1.
  /// </summary>
  public Rectangle Crop(Rectangle frame) => new(frame.X + (int)Math.Round(X * frame.Width), frame.Y + (int)Math.Round(Y * frame.Height), Math.Max(1, (int)Math.Round(Width * frame.Width)), Math.Max(1, (int)Math.Round(Height * frame.Height)));
}
public sealed class Settings {
  internal static readonly string PathOnDisk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiningOverlay", "settings.json");
  public string Ship { get; set; } = "MISC Prospector"; public uint Modifiers { get; set; } = 6; public Keys Key { get; set; } = Keys.M;
  public Dictionary<string, Profile> Ships { get; set; } = new() { ["MISC Prospector"] = new(), ["ARGO MOLE"] = new(), ["Drake Golem"] = new() };
  /// <summary>
  /// Writes a temporary file and then moves it over the old one, so the old settings remain until
  /// the new file is complete.
  /// </summary>
  public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!); var temporary = PathOnDisk + ".tmp"; File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); File.Move(temporary, PathOnDisk, true); }
}
