using System.IO;
using System.Text.Json;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Reads the gateways list that older versions kept in %AppData%\VelraLin\gateways.json, before
/// gateways moved into the vault.
/// </summary>
public sealed class RdsGatewayPersistenceService
{
    private static readonly string GatewaysPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraLin", "gateways.json");

    /// <summary>
    /// A missing or unreadable file gives an empty list.
    /// </summary>
    public IReadOnlyList<RdsGateway> Load()
    {
        try
        {
            return File.Exists(GatewaysPath)
                ? JsonSerializer.Deserialize<List<RdsGateway>>(File.ReadAllText(GatewaysPath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
