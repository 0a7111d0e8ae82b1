/*
 * Persists settings as indented JSON in a per-user folder, which the
 * MELNEVAN_SCREEN_VERTEILER_DATA_ROOT variable can redirect, and lists connected displays with the
 * ids that key each DisplayConfig. Load repairs what it can and falls back to defaults with a
 * Notice when the file cannot be read or parsed. Save writes a temporary file and then moves it
 * over the real one.
 */
using System.Runtime.InteropServices;

namespace Melnevan.ScreenVerteiler;

/// <summary>
/// A display without a saved entry starts enabled, with layout 0 and a 12-pixel gap.
/// </summary>
internal sealed class DisplayConfig { public bool Enabled { get; set; } = true; public int Layout { get; set; } public int Gap { get; set; } = 12; }
internal sealed class Settings
{
    public Dictionary<string, DisplayConfig> Displays { get; set; } = [];
    public bool Paused { get; set; }
    public bool AutoStart { get; set; }
    internal static string Folder => Path.Combine(Environment.GetEnvironmentVariable("MELNEVAN_SCREEN_VERTEILER_DATA_ROOT") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnevan", "ScreenVerteiler");
    internal static string FilePath => Path.Combine(Folder, "settings.json");
    internal static string Notice = "";
    internal static Settings Load(string? path = null)
    {
        path ??= FilePath;
        try
        {
            // A missing file yields defaults without setting Notice; only unreadable or invalid
            // files count as damaged.
            if (!File.Exists(path)) return new();
            var value = System.Text.Json.JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? throw new System.Text.Json.JsonException();
            if (value.Displays is null) throw new System.Text.Json.JsonException();
            value.Displays = value.Displays.Where(x => x.Value is not null).ToDictionary(x => x.Key, x => x.Value);
            // Null entries are dropped, and values are clamped to the ranges the form accepts: gap
            // 0–80, matching the NumericUpDown, and layout within Layouts.Names.
            foreach (var display in value.Displays.Values) { display.Gap = Math.Clamp(display.Gap, 0, 80); display.Layout = Math.Clamp(display.Layout, 0, Layouts.Names.Length - 1); }
            return value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Keeps a timestamped copy of the bad file before defaults are used. The copy does not
            // overwrite, and its failure is ignored so loading still completes.
            try { File.Copy(path, path + ".damaged-" + DateTime.Now.ToString("yyyyMMddHHmmss"), false); } catch (Exception) { }
            Notice = "Beschädigte Einstellungen: sichere Standardwerte wurden geladen.";
            return new();
        }
    }
    internal void Save(string? path = null)
    {
        path ??= FilePath; Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Replacing the file with a move means readers see either the old or the new complete
        // file. Exceptions go to the caller.
        File.Move(tmp, path, true);
    }
}
/// <summary>
/// This text is what the monitor combo box shows. It uses the full Bounds, not the working area.
/// </summary>
internal sealed record DisplayInfo(string Id, string Name, Screen Screen) { public override string ToString() => $"{Name} · {Screen.Bounds.Width} × {Screen.Bounds.Height}"; }
internal static class Displays
{
    internal static List<DisplayInfo> Read()
    {
        var result = new List<DisplayInfo>(); var fallback = 0;
        foreach (var screen in Screen.AllScreens)
        {
            N.DD d = new() { cb = Marshal.SizeOf<N.DD>() };
            var id = screen.DeviceName; var name = $"Anzeige {++fallback}";
            // The DeviceID from N.EnumDisplayDevices becomes the id when it is not blank;
            // otherwise the device name is used. Names are numbered in Screen.AllScreens order.
            if (N.EnumDisplayDevices(screen.DeviceName, 0, ref d, 1)) { id = string.IsNullOrWhiteSpace(d.DeviceID) ? screen.DeviceName : d.DeviceID; name += " · " + d.DeviceString; }
            result.Add(new(id, name, screen));
        }
        return result;
    }
}
