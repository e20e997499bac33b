using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Sweeps a subnet with ICMP echoes and describes every address that answers: its reverse-DNS name
/// and, on the local segment, the MAC address from the neighbour table. VLANs are not known here.
/// </summary>
public sealed class SubnetDiscoveryService
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Probes every address of a subnet that can be enumerated, 32 at a time, reporting progress
    /// after each one. Cancelling stops the sweep with an OperationCanceledException. Results are
    /// in address order.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredHostInfo>> ScanAsync(IpSubnet subnet, IProgress<(int Done, int Total)>? progress, CancellationToken cancellationToken)
    {
        var addresses = subnet.EnumerateAddresses().ToArray();
        var found = new ConcurrentBag<(IPAddress Address, DiscoveredHostInfo Host)>();
        var done = 0;
        await Parallel.ForEachAsync(addresses, new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = cancellationToken },
            async (address, token) =>
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(address, ProbeTimeout, null, null, token).ConfigureAwait(false);
                if (reply.Status == IPStatus.Success)
                {
                    string? name = null;
                    try
                    {
                        name = (await Dns.GetHostEntryAsync(address).WaitAsync(token).ConfigureAwait(false)).HostName;
                    }
                    catch (SocketException)
                    {
                    }

                    found.Add((address, new DiscoveredHostInfo(address.ToString(), name, GetMacAddress(address), null, DateTimeOffset.UtcNow)));
                }

                progress?.Report((Interlocked.Increment(ref done), addresses.Length));
            }).ConfigureAwait(false);
        return found.OrderBy(host => new BigInteger(host.Address.GetAddressBytes(), isUnsigned: true, isBigEndian: true))
            .Select(host => host.Host).ToArray();
    }

    /// <summary>
    /// Linux: a complete entry (flags 0x2) of /proc/net/arp. Windows: an ARP request (IPv4 only).
    /// Null elsewhere, off the local segment, and for IPv6.
    /// </summary>
    private static string? GetMacAddress(IPAddress address)
    {
        if (OperatingSystem.IsLinux())
        {
            // IP address, HW type, Flags, HW address, Mask, Device.
            return File.ReadLines("/proc/net/arp").Skip(1)
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(fields => fields.Length >= 4 && fields[0] == address.ToString() && fields[2] == "0x2")?[3];
        }

        if (!OperatingSystem.IsWindows() || address.AddressFamily != AddressFamily.InterNetwork) return null;
        var mac = new byte[6];
        var length = mac.Length;
        return SendARP(BitConverter.ToUInt32(address.GetAddressBytes()), 0, mac, ref length) == 0 && length > 0
            ? string.Join(':', mac.Take(length).Select(part => part.ToString("x2")))
            : null;
    }

    [DllImport("iphlpapi.dll")]
    private static extern int SendARP(uint destination, uint source, byte[] macAddress, ref int length);
}
