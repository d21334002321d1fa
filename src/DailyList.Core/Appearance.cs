/*
 * Resolves named UI color roles to hex colors, from either one of the built-in preset palettes or
 * the per-role overrides in AppearancePreferences. Get checks overrides before the preset.
 * SetCustomColor switches to "Custom" after first copying every role's current color, and
 * ResetToOcean drops all overrides.
 */
namespace DailyList.Core;

/// <summary>Platform-independent appearance presets and role names shared by all Daily List targets.</summary>
public static class Appearance
{
    public static readonly string[] PresetNames =
        ["Ocean", "Forest", "Plum", "Sunset", "Midnight"];

    /// <summary>
    /// Order matters: Colors pairs each preset's values with these names by position, so a new role
    /// needs a value at the same position in every preset.
    /// </summary>
    public static readonly string[] RoleNames =
    [
        "background", "text", "secondaryText", "button", "buttonText",
        "task", "completedTask", "taskText", "input", "border", "accent",
        "destructive", "celebration", "sparkOne", "sparkTwo", "sparkThree",
        "destructiveText", "success", "warning"
    ];

    /// <summary>
    /// Preset names match ignoring case. "Custom" has no entry here, so a Custom preference that
    /// lacks an override falls back to Ocean in Get.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Presets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ocean"] = Colors("FFFFFF", "193344", "526878", "24728D", "FFFFFF", "F2F8FB", "95D4AC", "193344", "FFFFFF", "CBDDE6", "196A88", "B63847", "F5B65A", "FFF1A6", "F46D75", "FFFFFF", "FFFFFF", "26703E", "926100"),
        ["Forest"] = Colors("F5F9F4", "243C30", "526A5A", "347554", "FFFFFF", "FFFFFF", "A7D5A0", "243C30", "FFFFFF", "CDDDCD", "2D704B", "AF3946", "E7BD6B", "FFF2B6", "EF8C76", "FFFFFF", "FFFFFF", "26703E", "926100"),
        ["Plum"] = Colors("FAF7FC", "3C294C", "736180", "795295", "FFFFFF", "FFFFFF", "C4DFB6", "3C294C", "FFFFFF", "DDD0E6", "795295", "B23858", "B696D2", "FFE49F", "F9A2C8", "FFFFFF", "FFFFFF", "26703E", "926100"),
        ["Sunset"] = Colors("FFF9F3", "52342B", "806155", "B55538", "FFFFFF", "FFFFFF", "BEDCA2", "52342B", "FFFFFF", "E8D6C9", "A54930", "B62F49", "EF9B67", "FFF3A5", "D95879", "FFFFFF", "FFFFFF", "26703E", "926100"),
        ["Midnight"] = Colors("182331", "EDF3FB", "A9BBD0", "375D89", "FFFFFF", "243448", "285F49", "EDF3FB", "202F42", "455B73", "93C8FF", "F18E9A", "273454", "FFE79E", "F8A4D0", "A6DEFF", "182331", "A4E4BF", "FFD082")
    };

    public static string Get(AppearancePreferences preferences, string role)
    {
        // An override beats the preset. A role outside RoleNames that has no override makes the
        // Ocean fallback lookup throw.
        if (preferences.CustomColors.TryGetValue(role, out var custom)) return custom;
        return Presets.TryGetValue(preferences.Preset, out var preset) && preset.TryGetValue(role, out var color)
            ? color
            : Presets["Ocean"][role];
    }

    public static void ResetToOcean(AppearancePreferences preferences)
    {
        preferences.Preset = "Ocean";
        preferences.CustomColors.Clear();
    }

    public static void SetCustomColor(AppearancePreferences preferences, string role, string color)
    {
        if (preferences.Preset != "Custom")
        {
            // Every role's effective color is captured while Preset still names a real palette;
            // once it is "Custom", Get would give Ocean colors for roles without an override.
            // Example: from Forest, all 19 Forest colors are copied, then only the requested role
            // is replaced.
            preferences.CustomColors = RoleNames.ToDictionary(
                currentRole => currentRole,
                currentRole => Get(preferences, currentRole),
                StringComparer.OrdinalIgnoreCase);
            preferences.Preset = "Custom";
        }

        preferences.CustomColors[role] = color;
    }

    private static Dictionary<string, string> Colors(params string[] values)
        => RoleNames
            .Zip(values, (role, value) => new KeyValuePair<string, string>(role, $"#{value}"))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
}
