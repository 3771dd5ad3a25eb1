/*
 * Keeps desktop settings as indented JSON under the user's local application data folder; Load
 * falls back to defaults when the file or its folder is missing, unreadable, malformed or holds
 * JSON null, and Save creates the folder before writing.
 */
using System.IO;
using System.Text.Json;
namespace Zenmevan.Control.Desktop.Services;
public sealed record DesktopSettings(string GatewayUrl = "https://gateway.example", string Username = "", bool RememberDevice = true)
{
    static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmevan", "Control", "settings.json");
    public static DesktopSettings Load() { try { return JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(SettingsPath)) ?? new(); } catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return new(); } }
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
}
