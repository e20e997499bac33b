using System.IO;
using System.Text.Json;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Keeps the user's settings as JSON in %AppData%\VelraLin\settings.json.
/// </summary>
public sealed class VelraLinSettingsService
{
    public const string FileName = "settings.json";

    public static string SettingsPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraLin", FileName);

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public VelraLinSettings Load()
    {
        VelraLinSettings settings;
        try
        {
            settings = File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<VelraLinSettings>(File.ReadAllText(SettingsPath)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            settings = new();
        }
        settings.NormalizeAiSettings();
        // Deserialization builds the dictionary with the default comparer; folder paths compare
        // ignoring case.
        settings.FolderExpansionStates = new(settings.FolderExpansionStates, StringComparer.OrdinalIgnoreCase);
        return settings;
    }

    /// <summary>
    /// Writes a unique temp file and then moves it over the settings file, so readers never see a
    /// partly written file. The finally block removes the temp file if the move did not happen.
    /// </summary>
    public void Save(VelraLinSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
            File.Move(temporary, SettingsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
