/*
 * Holds a named colour preset and custom colour overrides looked up case-insensitively.
 */
namespace DailyList.Core;

public sealed class AppearancePreferences
{
    public string Preset { get; set; } = "Ocean";
    public Dictionary<string, string> CustomColors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
