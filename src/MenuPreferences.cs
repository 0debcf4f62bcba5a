/*
 * The user's menu visibility choices, in the shape of ColumnPreferences: a map from menu key to
 * visible, saved as JSON in the user's PLATI folder. A missing or unreadable file gives empty
 * preferences, which show every menu entry.
 */
using System.Text.Json;

namespace Plati;

sealed class MenuPreferences
{
    public Dictionary<string, bool> Visibility { get; set; } = new();
    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PLATI", "MenuVisibility.json");
    internal static MenuPreferences Default => Load();
    internal static MenuPreferences Load(string? path = null)
    {
        try
        {
            MenuPreferences? result = JsonSerializer.Deserialize<MenuPreferences>(File.ReadAllText(path ?? FilePath));
            return result != null && result.Visibility != null ? result : new MenuPreferences();
        }
        catch { return new MenuPreferences(); }
    }
    internal MenuPreferences Clone() => new() { Visibility = new Dictionary<string, bool>(Visibility) };
    internal void Save(string? path = null)
    {
        string target = path ?? FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, JsonSerializer.Serialize(this)); File.Move(tmp, target, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
