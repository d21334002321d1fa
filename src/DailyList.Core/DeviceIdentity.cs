/*
 * Keeps one GUID per data directory in device-id.txt, returning the stored value when it parses
 * and otherwise creating, writing and returning a new one.
 */
namespace DailyList.Core;

/// <summary>Persists a stable identifier for this device.</summary>
public sealed class DeviceIdentity
{
    private readonly string _path;

    public DeviceIdentity(string? dataDirectory = null)
    {
        var directory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriteVel", "DailyList", "Data");
        _path = Path.Combine(directory, "device-id.txt");
    }

    public string GetOrCreate()
    {
        // A missing file, or one whose content does not parse as a GUID, is silently overwritten,
        // so the identifier then changes.
        if (File.Exists(_path) && Guid.TryParse(File.ReadAllText(_path).Trim(), out var existing))
            return existing.ToString();

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var replacement = Guid.NewGuid().ToString();
        File.WriteAllText(_path, replacement);
        return replacement;
    }
}
