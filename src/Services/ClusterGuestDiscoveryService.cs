using System.Net;
using System.Net.Sockets;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Lists a failover cluster's virtual-machine roles through WMI root\MSCluster, under the
/// cluster's credential, and looks each role's name up in DNS for the guest's address.
/// </summary>
public static class ClusterGuestDiscoveryService
{
    /// <summary>
    /// State is the raw cluster-group state code ("0" online to "4" pending); OwnerNode is the
    /// owning node's short name. A name DNS does not know has no resolved name and no addresses.
    /// </summary>
    public sealed record DiscoveredGuest(
        string Name,
        string? ResolvedHostName,
        IReadOnlyList<string> IpAddresses,
        string? OwnerNode,
        string? State);

    // CLUSGROUP_TYPE 111 marks a virtual-machine role.
    private const string VirtualMachineGroupsQuery =
        "SELECT Name, OwnerNode, State FROM MSCluster_ResourceGroup WHERE GroupType = 111";

    public static async Task<IReadOnlyList<DiscoveredGuest>> DiscoverAsync(
        MonitoringTarget cluster,
        CancellationToken cancellationToken)
    {
        var groups = await WmiQuery.RunAsync(
            cluster.Credential, Timeout.InfiniteTimeSpan, cancellationToken, () =>
                WmiQuery.Select(WmiQuery.Connect(cluster.HostName, @"root\MSCluster"), VirtualMachineGroupsQuery)
                    .Select(group => (
                        Name: (string)group["Name"],
                        OwnerNode: group["OwnerNode"] as string,
                        State: group["State"]?.ToString()))
                    .ToList());
        return await Task.WhenAll(groups.Select(async group =>
        {
            try
            {
                var entry = await Dns.GetHostEntryAsync(group.Name, cancellationToken);
                return new DiscoveredGuest(group.Name, entry.HostName,
                    entry.AddressList.Select(address => address.ToString()).ToArray(), group.OwnerNode, group.State);
            }
            catch (Exception exception) when (exception is SocketException or ArgumentException)
            {
                return new DiscoveredGuest(group.Name, null, [], group.OwnerNode, group.State);
            }
        }));
    }
}
