/*
 * Unit tests of the model types that need no network. They cover subnet parsing and enumeration,
 * and how a monitoring target keeps host type and node type in step and derives its flags. They
 * also cover how a history sample reports status, ping range and details for single and aggregated
 * readings.
 */
using System.Net;
using LorneRo.Models;
using Xunit;

namespace LorneRo.Tests;

public class ModelTests
{
    [Fact]
    public void IpSubnetParsesNormalizesAndLimitsEnumeration()
    {
        Assert.True(IpSubnet.TryParse(" 10.1.2.77/24 ", out var subnet, out _));
        Assert.Equal("10.1.2.0/24", subnet!.ToString());
        var addresses = subnet.EnumerateAddresses().ToList();
        // A /24 has 256 addresses; 254 starting at .1 means the network and broadcast addresses
        // are left out.
        Assert.Equal(254, addresses.Count);
        Assert.Equal(IPAddress.Parse("10.1.2.1"), addresses[0]);
        Assert.True(subnet.Contains(IPAddress.Parse("10.1.2.200")));
        Assert.False(subnet.Contains(IPAddress.Parse("10.1.3.1")));

        // A /31 yields both of its addresses; the ternary gives 0 on a failed parse, so the assert
        // fails instead of dereferencing null.
        Assert.Equal(2, IpSubnet.TryParse("10.0.0.0/31", out var pair, out _) ? pair!.EnumerateAddresses().Count() : 0);
        // A /19 is refused, and the error text mentions /20.
        Assert.False(IpSubnet.TryParse("10.0.0.0/19", out _, out var wide));
        Assert.Contains("/20", wide);
        // Multicast ranges are refused, and so is a bare address without a prefix.
        Assert.False(IpSubnet.TryParse("224.0.0.0/24", out _, out _));
        Assert.False(IpSubnet.TryParse("10.0.0.0", out _, out _));
        // IPv6 parses but can't be enumerated; the enumeration throws on first access instead of
        // yielding nothing.
        Assert.True(IpSubnet.TryParse("2001:db8::/64", out var v6, out _));
        Assert.False(v6!.CanEnumerate);
        Assert.Throws<InvalidOperationException>(() => v6.EnumerateAddresses().First());
    }

    [Fact]
    public void MonitoringTargetMapsHostTypeNodeTypeAndKind()
    {
        var target = new MonitoringTarget("pve", "pve.lan", TargetKind.Cluster, hostType: HostType.ProxmoxVECluster);
        Assert.Equal(NodeType.ProxmoxVECluster, target.NodeType);
        Assert.True(target.IsCluster);
        Assert.False(target.IsGroup);

        // Setting either HostType or NodeType updates the other, as the next two asserts show.
        target.HostType = HostType.LinuxServer;
        Assert.Equal(NodeType.LinuxServer, target.NodeType);
        target.NodeType = NodeType.DockerHost;
        Assert.Equal(HostType.DockerHost, target.HostType);

        // Generic nodes never keep ping or file browsing switched on.
        var generic = new MonitoringTarget("x", "x", TargetKind.Host, nodeType: NodeType.Generic) { PingMonitorEnabled = true };
        Assert.False(generic.PingMonitorEnabled);
        Assert.Equal(TargetIcon.Cluster, TargetIconDefaults.ForHostType(HostType.HyperVCluster));

        // IsSubnet needs the group kind as well as a CIDR, so a host with the same CIDR is not a
        // subnet.
        var group = new MonitoringTarget("lan", "", TargetKind.Group) { SubnetCidr = "10.0.0.0/24" };
        Assert.True(group.IsSubnet);
        Assert.False(new MonitoringTarget("h", "h", TargetKind.Host) { SubnetCidr = "10.0.0.0/24" }.IsSubnet);
    }

    [Fact]
    public void HistorySampleAggregatesReportPartialAndRanges()
    {
        // Eight successes and two failures out of ten make a partial aggregate, and 300 seconds
        // shows as 0:05:00 in the details.
        var aggregate = new MonitoringSample("t", "n", "h", DateTimeOffset.UtcNow, "Ping", true, 12,
            AggregateSampleCount: 10, AggregateSuccessCount: 8, AggregateFailureCount: 2,
            MinimumRoundTripMilliseconds: 3, MaximumRoundTripMilliseconds: 40, AggregationIntervalSeconds: 300);
        Assert.True(aggregate.IsAggregate);
        Assert.Equal("Partial", aggregate.Status);
        Assert.Equal(3, aggregate.MinimumPing);
        Assert.StartsWith("Aggregate: 10 samples over 0:05:00; 2 failed.", aggregate.Details);

        // A single failed sample counts as one failure, uses its own round trip as the maximum
        // ping, and shows its error as the details.
        var single = new MonitoringSample("t", "n", "h", DateTimeOffset.UtcNow, "Ping", false, 7, Error: "timeout");
        Assert.Equal("Failed", single.Status);
        Assert.Equal(1, single.FailureCount);
        Assert.Equal(7, single.MaximumPing);
        Assert.Equal("timeout", single.Details);
    }
}
