/*
 * Each test registers canned API responses, calls ProxmoxApiService with a cluster target whose
 * address is the local listener, and asserts on the parsed result. The constructor starts a
 * background loop that answers every request from the route table and records its Authorization
 * header, so tests can check what was sent. Dispose closes the listener, which ends that loop.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using LorneRo.Models;
using LorneRo.Services;
using Xunit;

namespace LorneRo.Tests;

/// <summary>
/// Runs ProxmoxApiService against a small HTTP server on 127.0.0.1 that answers the Proxmox VE
/// API paths the service reads, in the shapes of the real API.
/// </summary>
public sealed class ProxmoxApiServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by the request path after /api2/json/; Route writes entries and the serve loop reads
    /// them.
    /// </summary>
    private readonly Dictionary<string, (int Status, string Body)> _routes = new();
    /// <summary>
    /// Holds the Authorization header of each request in arrival order; it is locked because the
    /// serve loop adds to it from another thread.
    /// </summary>
    private readonly List<string?> _authorizations = [];
    private readonly MonitoringTarget _cluster;

    public ProxmoxApiServiceTests()
    {
        // The port is chosen first so that the listener prefix and the target's address agree.
        int port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // Started without being awaited; it runs until the listener is closed.
        _ = ServeAsync();
        // The host name carries scheme and port, and the credential's user name and secret
        // together make the API token.
        _cluster = new MonitoringTarget("pve", $"http://127.0.0.1:{port}", TargetKind.Cluster,
            TargetCredential.FromPlainText("monitor@pve!lorne", "secret-uuid"), hostType: HostType.ProxmoxVECluster);
    }

    [Fact]
    public async Task DiscoversNodesAndSendsTheApiToken()
    {
        Route("cluster/status", """[{"type":"cluster","name":"lab"},{"type":"node","name":"pve1","ip":"10.0.0.11","online":1},{"type":"node","name":"pve2","ip":"10.0.0.12","online":0}]""");

        var nodes = await new ProxmoxApiService().DiscoverNodesAsync(_cluster);

        // Only entries of type node become results, and online values 1 and 0 map to Online and
        // Offline.
        Assert.Equal([new("pve1", "10.0.0.11", "Online"), new("pve2", "10.0.0.12", "Offline")], nodes);
        // The token is sent in the form PVEAPIToken=user=secret, and a single request was enough.
        Assert.Equal("PVEAPIToken=monitor@pve!lorne=secret-uuid", Assert.Single(_authorizations));
    }

    [Fact]
    public async Task FallsBackToTheNodesEndpointAndReportsBothFailures()
    {
        Route("cluster/status", "{\"errors\":\"permission denied\"}", 403);
        Route("nodes", """[{"node":"solo","status":"online"}]""");
        var node = Assert.Single(await new ProxmoxApiService().DiscoverNodesAsync(_cluster));
        // After the 403 the service reads /nodes instead. A node without an ip gets null, and its
        // status is passed through as given, lower case.
        Assert.Equal(new ProxmoxApiService.ProxmoxNodeInfo("solo", null, "online"), node);

        Route("nodes", "{\"data\":null}", 500);
        // When both endpoints fail, the exception names each path with its status code.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => new ProxmoxApiService().DiscoverNodesAsync(_cluster));
        Assert.Contains("/cluster/status: Proxmox API returned 403", failure.Message);
        Assert.Contains("/nodes: Proxmox API returned 500", failure.Message);
    }

    [Fact]
    public async Task ListsQemuAndLxcGuestsAndKeepsTheErrorOfAFailedKind()
    {
        Route("nodes/pve1/qemu", """[{"vmid":101,"name":"web","status":"running","cpus":2,"maxmem":4294967296,"mem":1073741824}]""");
        Route("nodes/pve1/lxc", """[{"vmid":"200","name":"dns","status":"stopped","maxmem":536870912,"mem":0}]""");

        var result = await new ProxmoxApiService().GetGuestsAsync(_cluster, "pve1");

        Assert.Empty(result.Errors);
        // vmid arrives as a number for qemu and as a string for lxc, and both become strings; a
        // guest without cpus gets null.
        Assert.Equal(
            [new("101", "web", "qemu", "running", 2, 4294967296, 1073741824), new("200", "dns", "lxc", "stopped", null, 536870912, 0)],
            result.Guests);

        Route("nodes/pve1/lxc", "{}", 500);
        result = await new ProxmoxApiService().GetGuestsAsync(_cluster, "pve1");
        Assert.Single(result.Guests);
        // A failing kind does not drop the other: the qemu guest stays, and the LXC error is kept
        // with its label.
        Assert.StartsWith("LXC: Proxmox API returned 500", Assert.Single(result.Errors));
    }

    [Fact]
    public async Task TurnsNodeAndGuestStatusIntoSnapshots()
    {
        Route("nodes/pve1/status", """{"cpu":0.25,"cpuinfo":{"cpus":8},"memory":{"total":8589934592,"used":2147483648}}""");
        Route("nodes/pve1/rrddata", """[{"time":1,"netin":0,"netout":0},{"time":2,"netin":125000,"netout":125000,"diskread":250000,"diskwrite":500000}]""");
        Route("nodes/pve1/qemu/101/status/current", """{"cpu":0.5,"cpus":2,"maxmem":2147483648,"mem":536870912,"netin":62500,"netout":62500}""");
        var service = new ProxmoxApiService();

        var node = await service.GetNodeMetricsAsync(_cluster, "pve1", "pve1");
        // cpu 0.25 becomes 25%, and 2 GiB used of 8 GiB is 25% with 6144 MB free. Rates come from
        // the second rrddata row in megabits: 250000 bytes/s is 2 Mbps read, 500000 is 4 Mbps
        // write, and 125000 in plus 125000 out is 2 Mbps network.
        Assert.Equal((25d, 8, 25d, 6144d, 8192d, 2d, 4d, 2d),
            (node.CpuPercent, node.CpuCount, node.MemoryUsedPercent, node.AvailableMemoryMb, node.TotalMemoryMb, node.DiskReadMbps, node.DiskWriteMbps, node.NetworkMbps));

        var guest = await service.GetGuestMetricsAsync(_cluster, "pve1", "101", "qemu", "web");
        // For the guest, cpu 0.5 is 50%, and 512 MiB used of 2 GiB is 25% with 1536 MB free. 62500
        // in plus 62500 out bytes/s gives 1 Mbps.
        Assert.Equal(("web", 50d, 2, 25d, 1536d, 2048d, 1d),
            (guest.TargetName, guest.CpuPercent, guest.CpuCount, guest.MemoryUsedPercent, guest.AvailableMemoryMb, guest.TotalMemoryMb, guest.NetworkMbps));
    }

    [Fact]
    public async Task RefusesMissingTokensAndFailsOnAnUnreachableAddress()
    {
        var noToken = new MonitoringTarget("pve", _cluster.ComputerName, TargetKind.Cluster);
        // A target without a credential is refused with a message about the API token.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => new ProxmoxApiService().GetNodeMetricsAsync(noToken, "pve1", "pve1"));
        Assert.Contains("API token", missing.Message);

        // FreePort's listener is already stopped, so nothing answers at that port and the HTTP
        // error surfaces unwrapped.
        var closed = new MonitoringTarget("pve", $"http://127.0.0.1:{FreePort()}", TargetKind.Cluster, _cluster.Credential);
        await Assert.ThrowsAsync<HttpRequestException>(() => new ProxmoxApiService().GetNodeMetricsAsync(closed, "pve1", "pve1"));
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// Successful bodies get the data envelope that the real API uses, and error bodies are sent
    /// exactly as given.
    /// </summary>
    private void Route(string path, string data, int status = 200) =>
        _routes[path] = (status, status == 200 ? "{\"data\":" + data + "}" : data);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            lock (_authorizations) _authorizations.Add(context.Request.Headers["Authorization"]);
            // Strips the API prefix before the lookup; unknown paths get 404 with an empty object.
            string path = context.Request.Url!.AbsolutePath["/api2/json/".Length..];
            (int status, string body) = _routes.TryGetValue(path, out var route) ? route : (404, "{}");
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port, and the listener is stopped again on
        // return.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
