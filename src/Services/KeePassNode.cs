/*
 * Immutable records describe a tree of nodes, each holding host, connection, credential and
 * display settings plus its child nodes, and a smaller record sums up a credential without its
 * password.
 */
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Record equality compares the Children list by reference, not by its items.
/// </summary>
public sealed record KeePassNode(
    string Name,
    string Hostname,
    TargetKind Kind,
    string CredentialName,
    IReadOnlyList<KeePassNode> Children,
    DateTime CreatedAt,
    DateTime LastUpdatedAt,
    string GatewayName = "",
    HostOperatingSystem OperatingSystem = HostOperatingSystem.Windows,
    HostType HostType = HostType.Generic,
    string UserName = "",
    string Password = "",
    CredentialPolicy CredentialPolicy = CredentialPolicy.Inherit,
    TargetIcon Icon = TargetIcon.Server,
    string OwnerNode = "",
    string VirtualMachineState = "",
    bool AllowUntrustedCertificate = false,
    string ProxmoxVmId = "",
    string ProxmoxVmType = "",
    bool PingMonitorEnabled = false,
    bool LivePerformanceCountersEnabled = false,
    string? SubnetCidr = null,
    DiscoveredHostInfo? DiscoveryInfo = null,
    string Description = "",
    bool EnableFileExplorer = false,
    string ApplicationPath = "",
    string ApplicationArguments = "",
    string ApplicationIconData = "",
    DateTimeOffset? LastSeenAtUtc = null,
    string? KeePassEntryId = null)
{
    /// <summary>
    /// Matches the HostType member name against NodeType members, case-sensitively, and falls back
    /// to Generic when no NodeType member has that name.
    /// </summary>
    public NodeType NodeType => Enum.TryParse<NodeType>(HostType.ToString(), out var type) ? type : NodeType.Generic;
}
/// <summary>
/// Carries no password, only the name, user name and timestamps.
/// </summary>
public sealed record CredentialSummary(string Name, string UserName, DateTime CreatedAt, DateTime LastUpdatedAt);
