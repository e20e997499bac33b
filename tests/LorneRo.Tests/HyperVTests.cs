/*
 * Calls static helpers of the console launcher, cluster discovery, VM inventory and target
 * property services directly, with no host or cluster behind them. The console tests format a
 * request into one argument, parse it back, and feed the parser arguments it must refuse. The
 * other tests pass raw values into mapping helpers and check the models they return.
 */
using System.Buffers.Text;
using System.Text;
using LorneRo.Models;
using LorneRo.Services;
using Xunit;

namespace LorneRo.Tests;

public class HyperVTests
{
    private static readonly Guid VmId = Guid.Parse("6f1e2a3b-4c5d-4e6f-8a9b-0c1d2e3f4a5b");

    [Fact]
    public void ConsoleRequestWrittenByTheLauncherIsOneArgumentThatParsesBack()
    {
        // The quotes, dash and umlaut in the VM name check that text needing quoting or non-ASCII
        // encoding survives the round trip.
        var request = new HyperVConsoleProcessService.ConsoleRequest("hv01.corp.local", VmId, "Web \"01\" – Prüfung");

        var argument = HyperVConsoleProcessService.FormatRequest(request);

        // The argument may hold only Base64url characters with no padding, so it cannot split on
        // spaces or be cut short by a quote.
        Assert.Matches("^[A-Za-z0-9_-]+$", argument);
        Assert.Equal(request, HyperVConsoleProcessService.ParseRequest(argument));
    }

    /// <summary>
    /// Each case must be refused: not Base64url, a JSON array, an empty object, an empty VM id, a
    /// host with backslashes or with a space and ampersand, a blank name, or a name with a line
    /// break. FormatRequest builds the last five without throwing, so the refusal comes from
    /// parsing.
    /// </summary>
    public static TheoryData<string> RefusedRequests => new()
    {
        "not base64 at all!",
        Base64Url.EncodeToString(Encoding.UTF8.GetBytes("[1, 2]")),
        Base64Url.EncodeToString(Encoding.UTF8.GetBytes("{}")),
        HyperVConsoleProcessService.FormatRequest(new("hv01", Guid.Empty, "web01")),
        HyperVConsoleProcessService.FormatRequest(new(@"hv01\root\cimv2", VmId, "web01")),
        HyperVConsoleProcessService.FormatRequest(new("hv01 & calc", VmId, "web01")),
        HyperVConsoleProcessService.FormatRequest(new("hv01", VmId, " ")),
        HyperVConsoleProcessService.FormatRequest(new("hv01", VmId, "web01\r\nInjected")),
    };

    [Theory]
    [MemberData(nameof(RefusedRequests))]
    public void ParseRequestRefusesMalformedOrUnsafeRequests(string argument)
    {
        Assert.Throws<ArgumentException>(() => HyperVConsoleProcessService.ParseRequest(argument));
    }

    /// <summary>
    /// Codes 0 to 3 get names, null and empty text become Unknown, and any other text is returned
    /// as given.
    /// </summary>
    [Theory]
    [InlineData("0", "Up")]
    [InlineData("1", "Down")]
    [InlineData("2", "Paused")]
    [InlineData("3", "Joining")]
    [InlineData(null, "Unknown")]
    [InlineData("", "Unknown")]
    [InlineData("online", "online")]
    public void FormatNodeStateNamesClusterNodeCodes(string? state, string expected)
    {
        Assert.Equal(expected, ClusterDiscoveryService.FormatNodeState(state));
    }

    [Fact]
    public void SummaryInformationMapsToInventoryWithGetVmStatesAndBytes()
    {
        // The last argument is read as MiB: 2048 × 2^20 = 2^31 bytes, written 2L << 30. Null
        // memory gives 0, and state codes 2, 3 and 6 read as Running, Off and Saved.
        var running = HyperVInventoryService.FromSummary(VmId.ToString("D"), "web01", (ushort)2, (ushort)4, 2048UL);
        var off = HyperVInventoryService.FromSummary(VmId.ToString("D"), "db01", (ushort)3, (ushort)2, null);

        Assert.Equal(new HyperVInventoryService.VirtualMachineInventory(VmId, "web01", "Running", 4, 2L << 30), running);
        Assert.Equal("Off", off.State);
        Assert.Equal(0, off.MemoryAssigned);
        Assert.Equal("Saved", HyperVInventoryService.FromSummary(VmId.ToString(), "x", (ushort)6, null, null).State);
    }

    [Fact]
    public void OperatingSystemKilobytesMapToGigabytes()
    {
        // Sizes are in KB: 8 × 1024 × 1024 KB is 8 GB and 3 × 512 × 1024 KB is 1.5 GB. The
        // caption's trailing space is trimmed.
        var properties = TargetPropertiesService.FromCim(
            "Microsoft Windows Server 2022 Standard ", 8UL * 1024 * 1024, 3UL * 512 * 1024, 8U);

        Assert.Equal("Microsoft Windows Server 2022 Standard", properties.OperatingSystem);
        Assert.Equal(8, properties.TotalMemoryGb);
        Assert.Equal(1.5, properties.AvailableMemoryGb);
        Assert.Equal(8, properties.LogicalProcessorCount);
    }

    [Fact]
    public void ClusterNodesBecomeInheritingHyperVHostsInTheClustersDomain()
    {
        var credential = TargetCredential.FromPlainText(@"CORP\admin", "secret");
        var cluster = new MonitoringTarget("HVC", "hvc.corp.local", TargetKind.Cluster, credential);

        var node = ClusterDiscoveryService.ToNodeTarget(cluster, "HV1", "0");

        // The node's host name takes the domain after the cluster host's first label, so HV1 plus
        // corp.local gives HV1.corp.local.
        Assert.Equal(("HV1", "HV1.corp.local", HostType.HyperVHostNode), (node.Name, node.HostName, node.HostType));
        Assert.Equal((CredentialPolicy.Inherit, HostOperatingSystem.Windows, "0"),
            (node.CredentialPolicy, node.OperatingSystem, node.Status));
        Assert.Same(credential, node.Credential);
        var byAddress = new MonitoringTarget("HVC", "10.0.0.5", TargetKind.Cluster);
        // A cluster given by IP address lends no domain, so the node keeps its bare name.
        Assert.Equal("HV1", ClusterDiscoveryService.ToNodeTarget(byAddress, "HV1", "1").HostName);
    }
}
