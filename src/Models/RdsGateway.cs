namespace LorneRo.Models;

/// <summary>
/// A Remote Desktop gateway from the vault's Gateways group. Port defaults to 443 when unreadable.
/// </summary>
public sealed record RdsGateway(
    string Name,
    string HostName,
    int Port,
    string Description,
    string? DefaultCredentialName,
    bool UseOverrideCredential);
