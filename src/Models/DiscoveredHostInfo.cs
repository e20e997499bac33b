/*
 * Record of one host found on the network, with optional name, MAC and VLAN.
 */
namespace LorneRo.Models;

public sealed record DiscoveredHostInfo(
    string Address,
    string? ResolvedHostName,
    string? MacAddress,
    int? VlanId,
    DateTimeOffset LastSeen);
