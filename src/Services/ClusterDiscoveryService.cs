using System.Net;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Lists a failover cluster's nodes through WMI root\MSCluster, under the cluster's credential.
/// </summary>
public sealed class ClusterDiscoveryService
{
    /// <summary>
    /// Each node comes back as a Hyper-V host node that inherits the cluster's credential, with
    /// the raw MSCluster_Node state code as its Status. The caller places it in the tree.
    /// </summary>
    public Task<IReadOnlyList<MonitoringTarget>> DiscoverNodesAsync(MonitoringTarget cluster) =>
        WmiQuery.RunAsync<IReadOnlyList<MonitoringTarget>>(
            cluster.Credential, Timeout.InfiniteTimeSpan, CancellationToken.None, () =>
                WmiQuery.Select(WmiQuery.Connect(cluster.HostName, @"root\MSCluster"),
                        "SELECT Name, State FROM MSCluster_Node")
                    .Select(node => ToNodeTarget(cluster, (string)node["Name"], node["State"]?.ToString()))
                    .ToList());

    /// <summary>
    /// MSCluster_Node gives the node's short name. When the cluster is addressed by a DNS name,
    /// the node is addressed in the same domain, e.g. node "HV1" of "hvc.corp.local" becomes
    /// "HV1.corp.local"; otherwise by its short name.
    /// </summary>
    internal static MonitoringTarget ToNodeTarget(MonitoringTarget cluster, string nodeName, string? state)
    {
        var domainStart = cluster.HostName.IndexOf('.');
        var hostName = nodeName.Contains('.') || domainStart < 0 || IPAddress.TryParse(cluster.HostName, out _)
            ? nodeName
            : nodeName + cluster.HostName[domainStart..];
        return new MonitoringTarget(nodeName, hostName, TargetKind.Host, cluster.Credential,
            operatingSystem: HostOperatingSystem.Windows, hostType: HostType.HyperVHostNode,
            credentialPolicy: CredentialPolicy.Inherit)
        {
            Status = state,
        };
    }

    /// <summary>
    /// Names the MSCluster_Node state codes; empty is Unknown, and other text (such as a Proxmox
    /// node's "online") is shown as it is.
    /// </summary>
    public static string FormatNodeState(string? state) => state switch
    {
        null or "" => "Unknown",
        "0" => "Up",
        "1" => "Down",
        "2" => "Paused",
        "3" => "Joining",
        _ => state,
    };
}
