/*
 * Turns an OCR'd signal reading into rock counts and ore names, using ore base values from an
 * embedded JSON table.
 */
namespace MiningOverlay;
// Loaded and validated from embedded signatures.json.
public sealed record Ore(string Name, int Base);
public sealed record SignatureTable(string Patch, int MaxRocks, Ore[] Ores) {
  public static SignatureTable Load() { using var stream = typeof(SignatureTable).Assembly.GetManifestResourceStream("signatures.json") ?? throw new InvalidDataException("Embedded signature table is missing."); var table = System.Text.Json.JsonSerializer.Deserialize<SignatureTable>(stream); if (table is null || string.IsNullOrWhiteSpace(table.Patch) || table.MaxRocks is < 1 or > 100 || table.Ores is not { Length: > 0 } || table.Ores.Any(ore => ore is null || string.IsNullOrWhiteSpace(ore.Name) || ore.Base is < 1 or > 1_000_000)) throw new InvalidDataException("Invalid signature table."); return table; }
  /// <summary>
  /// An ore matches when the signature is a whole multiple of its Base, from 1 to MaxRocks times;
  /// with Base 3000, 9000 gives "3x" and the name. Take(3) is enough to tell one, two or more
  /// matches apart.
  /// </summary>
  public string? Match(int signature) { var matches = Ores.Where(ore => signature % ore.Base == 0 && signature / ore.Base >= 1 && signature / ore.Base <= MaxRocks).Select(ore => $"{signature / ore.Base}x {ore.Name}").Distinct().Take(3).ToArray(); return matches.Length switch { 0 => null, 1 => matches[0], 2 => string.Join(" / ", matches) + " ?", _ => "Multiple matches ?" }; }
  /// <summary>
  /// Trailing dots are dropped. The text must then be 4 to 8 plain digits, or digit groups split by
  /// a comma or a space: "14,000" and "12 720" parse, but "720" and "1,2345" do not.
  /// </summary>
  public static int? ParseReading(string text) { text = text.Trim().TrimEnd('.'); if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"\A(?:[0-9]{4,8}|[0-9]{1,3}(?:[, \u00a0\u202f][0-9]{3}){1,2})\z")) return null; return int.TryParse(System.Text.RegularExpressions.Regex.Replace(text, "[^0-9]", ""), out var value) ? value : null; }
}
