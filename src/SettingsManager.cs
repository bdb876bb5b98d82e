using System;
using System.IO;
using System.Text.Json;

namespace TorbeFen;

/// <summary>
/// What the launcher does when the game starts.
/// </summary>
public enum LauncherAction
{
    Close,
    Hide,
    KeepOpen
}

public class LauncherSettings
{
    public bool IsMuted { get; set; }
    public string SavedSessionToken { get; set; } = "";
    public string SavedEmail { get; set; } = "";
    public LauncherAction ActionOnPlay { get; set; } = LauncherAction.Hide;
    public int RamMb { get; set; } = 4096;
    /// <summary>
    /// The launcher's server: accounts, changelog and mods on port 8081, chat on 6697.
    /// </summary>
    public string ServerAddress { get; set; } = "203.0.113.10";
}

/// <summary>
/// Plain JSON settings in the .belnorel folder, read once; a missing or unreadable file gives the defaults.
/// </summary>
public static class SettingsManager
{
    static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".belnorel", "settings.json");

    public static LauncherSettings Current { get; } = Load();

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsFile)) ?? new LauncherSettings();
        }
        catch { }
        return new LauncherSettings();
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
