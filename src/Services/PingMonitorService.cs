using System.Net.NetworkInformation;

namespace LorneRo.Services;

/// <summary>
/// One ICMP echo per call. Each call uses its own Ping, so the monitor can run several at once.
/// </summary>
public sealed class PingMonitorService
{
    private static readonly byte[] Payload = new byte[32];

    /// <summary>
    /// The round trip in milliseconds, or null when no reply came, the name did not resolve or the
    /// ping itself failed.
    /// </summary>
    public async Task<long?> GetRoundTripTimeAsync(string host, int timeoutMilliseconds, int ttl, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMilliseconds), Payload,
                new PingOptions(ttl, true), cancellationToken).ConfigureAwait(false);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch (PingException)
        {
            return null;
        }
    }
}
