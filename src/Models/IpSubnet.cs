/*
 * Parses user-entered IPv4 or IPv6 CIDR text into a normalized network and prefix, then answers
 * membership tests and lists probe addresses. TryParse is the only way to build an instance: it
 * zeroes the host bits, keeps any IPv6 scope id and rejects multicast ranges. It also rejects IPv4
 * ranges over MaximumProbeAddresses and link-local IPv6 ranges that lack a scope. Contains and
 * EnumerateAddresses both rely on Network already being masked. Only ranges whose AddressCount
 * fits under the limit can be enumerated; wider IPv6 prefixes parse but throw on enumeration.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace LorneRo.Models;

/// <summary>Immutable, validating IPv4/IPv6 CIDR value.</summary>
public sealed class IpSubnet
{
    /// <summary>
    /// This limit both caps accepted IPv4 prefixes and decides whether any range can be enumerated.
    /// </summary>
    public const int MaximumProbeAddresses = 4096;

    public IPAddress Network { get; }
    public int PrefixLength { get; }
    public bool IsIPv6 => Network.AddressFamily == AddressFamily.InterNetworkV6;
    /// <summary>
    /// A /24 IPv4 gives 1 &lt;&lt; 8 = 256 and an IPv6 /116 gives 4096, while an IPv6 /64 gives
    /// 2^64, so BigInteger avoids overflow.
    /// </summary>
    public BigInteger AddressCount => BigInteger.One << ((IsIPv6 ? 128 : 32) - PrefixLength);
    public bool CanEnumerate => AddressCount <= MaximumProbeAddresses;

    private IpSubnet(IPAddress network, int prefixLength)
    {
        Network = network;
        PrefixLength = prefixLength;
    }

    public static bool TryParse(string? text, out IpSubnet? subnet, out string error)
    {
        subnet = null;
        error = "Enter an IPv4 or IPv6 CIDR, for example 192.168.1.0/24 or 2001:db8::/64.";

        var pieces = text?.Trim().Split('/') ?? Array.Empty<string>();
        // IPv4-mapped IPv6 text is refused, and the prefix is checked against 32 or 128 depending
        // on which family parsed.
        if (pieces.Length != 2 || !IPAddress.TryParse(pieces[0], out var network) ||
            network.IsIPv4MappedToIPv6 || !int.TryParse(pieces[1], out var prefix) ||
            prefix is < 0 || prefix > (network.AddressFamily == AddressFamily.InterNetwork ? 32 : 128))
        {
            return false;
        }

        var bytes = network.GetAddressBytes();
        // An IPv4 first octet of 224 or more covers the multicast range and everything above it,
        // including the all-ones broadcast address.
        if (bytes.Length == 4 && bytes[0] >= 224 || network.IsIPv6Multicast)
        {
            error = "Use a unicast subnet, not a multicast or broadcast address.";
            return false;
        }

        for (var index = 0; index < bytes.Length; index++)
        {
            var bits = Math.Clamp(prefix - index * 8, 0, 8);
            bytes[index] &= (byte)(0xFF << (8 - bits));
        }

        var normalizedNetwork = bytes.Length == 16
            ? new IPAddress(bytes, network.ScopeId)
            : new IPAddress(bytes);
        subnet = new IpSubnet(normalizedNetwork, prefix);

        // An IPv4 /20 holds exactly 4096 addresses and passes, while a /19 holds 8192 and is
        // refused. IPv6 ranges may stay non-enumerable.
        if (!subnet.IsIPv6 && !subnet.CanEnumerate)
        {
            subnet = null;
            error = $"Use an IPv4 prefix /20 or narrower (at most {MaximumProbeAddresses} addresses per scan).";
            return false;
        }

        // A link-local address is interface-local. Preserve an explicit scope
        // (for example fe80::%12/120) rather than guessing the intended NIC.
        if (subnet.IsIPv6 && subnet.CanEnumerate && network.IsIPv6LinkLocal && network.ScopeId == 0)
        {
            subnet = null;
            error = "Include the interface scope for a link-local range, for example fe80::%12/120.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    public bool Contains(IPAddress address)
    {
        // When the subnet carries a scope id, a candidate must share it; an unscoped subnet
        // accepts any scope.
        if (address.AddressFamily != Network.AddressFamily ||
            (IsIPv6 && Network.ScopeId != 0 && address.ScopeId != Network.ScopeId))
        {
            return false;
        }

        var networkBytes = Network.GetAddressBytes();
        var candidateBytes = address.GetAddressBytes();
        // The candidate is compared against the already-masked network bytes, using the same
        // per-byte mask as TryParse.
        for (var index = 0; index < networkBytes.Length; index++)
        {
            var mask = (byte)(0xFF << (8 - Math.Clamp(PrefixLength - index * 8, 0, 8)));
            if ((candidateBytes[index] & mask) != networkBytes[index]) return false;
        }
        return true;
    }

    public IEnumerable<IPAddress> EnumerateAddresses()
    {
        if (!CanEnumerate)
        {
            throw new InvalidOperationException(
                "This subnet requires neighbor discovery rather than exhaustive probing.");
        }

        var networkBytes = Network.GetAddressBytes();
        var start = new BigInteger(networkBytes, isUnsigned: true, isBigEndian: true);
        var count = (int)AddressCount;
        // Do not probe an IPv4 network/broadcast address. /31 and /32 IPv4 and
        // /127 and /128 IPv6 prefixes preserve their complete address set.
        var skipEndpoints = !IsIPv6 && PrefixLength <= 30;
        // For a /30, count is 4 and offsets run from 1 to 2, so two host addresses are yielded; a
        // /24 yields offsets 1 to 254.
        for (var offset = skipEndpoints ? 1 : 0; offset < count - (skipEndpoints ? 1 : 0); offset++)
        {
            // The unsigned big-endian array drops leading zero bytes, so it is right-aligned into
            // a zeroed buffer of full address length.
            var bytes = (start + offset).ToByteArray(isUnsigned: true, isBigEndian: true);
            var padded = new byte[networkBytes.Length];
            bytes.CopyTo(padded, padded.Length - bytes.Length);
            yield return IsIPv6 ? new IPAddress(padded, Network.ScopeId) : new IPAddress(padded);
        }
    }

    public override string ToString() => $"{Network}/{PrefixLength}";
}
