/*
 * Decides whether this device holds a valid activation. It reads a signed token from the roaming
 * application-data folder and checks it against a bundled RSA public key and a hash of firmware
 * and Windows identifiers. It can also confirm the token with the licensing server, at most once
 * per interval. ActivateAsync posts a license key, verifies the returned token and stores it
 * through a temporary file. DeactivateAsync reports the token to the server, writes its SHA-256 as
 * a revocation marker and deletes it. The token, revocation marker and last-check files share one
 * folder.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using Microsoft.Win32;
using VelraLin.Licensing;

namespace LorneRo.Services;

/// <summary>
/// All paths and the HTTP client are static, so every instance reads and writes the same files and
/// shares one client.
/// </summary>
public sealed class ActivationClient
{
    private const string ActivationEndpoint = "https://licensing.example/activate";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply is handled as a non-success status. Reply bodies
    /// larger than 32 KiB fail while being buffered.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(30),
        MaxResponseContentBufferSize = 32 * 1024
    };
    private static readonly string TokenPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "VelraLin", "activation.json");
    private static readonly string PublicKeyPath = Path.Combine(AppContext.BaseDirectory, "Assets", "activation-public.pem");
    private static readonly string RevokedTokenPath = Path.Combine(Path.GetDirectoryName(TokenPath)!, "activation-revoked.sha256");
    private static readonly string LastCheckPath = Path.Combine(Path.GetDirectoryName(TokenPath)!, "activation-lastcheck.txt");
    /// <summary>
    /// This is the minimum gap between recorded online checks for one token. A check recorded 29
    /// days ago is not yet due, and one recorded 30 days ago is.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(30);
    /// <summary>
    /// Returns entitlements, or an object with only Error set. The order is file size, hardware ID,
    /// revocation marker, signature, expiry, then the optional server probe. A failure to load the
    /// public key is not caught here and reaches the caller. Passing false skips the server and
    /// relies only on the local verdict.
    /// </summary>
    public async Task<MonitoringEntitlements> GetMonitoringEntitlementsAsync(bool checkOnline = true)
    {
        string publicKey = await ActivationPublicKey.LoadAsync(PublicKeyPath);
        // Missing, empty or over-16 KiB token files are rejected before any read, which bounds how
        // much text is loaded.
        if (!File.Exists(TokenPath) || new FileInfo(TokenPath).Length is <= 0 or > 16_384)
        {
            return new MonitoringEntitlements { Error = "Activation invalid; activate again." };
        }
        string hardwareId;
        try
        {
            // The WMI and registry reads run on the thread pool. Only the listed exception types
            // become an error result; any other exception propagates.
            hardwareId = await Task.Run(GetHardwareId);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ManagementException or SecurityException or COMException)
        {
            return new MonitoringEntitlements { Error = "Trusted device is invalid; activate again." };
        }
        string token = await File.ReadAllTextAsync(TokenPath);
        // The marker holds the hex SHA-256 of a deactivated token, so it matches only that exact
        // token text. A token from a later activation hashes differently and is unaffected. A
        // marker of a different length compares as not equal.
        bool revoked = File.Exists(RevokedTokenPath) &&
                       await File.ReadAllTextAsync(RevokedTokenPath) is string marker &&
                       CryptographicOperations.FixedTimeEquals(
                           Convert.FromHexString(marker.Trim()),
                           SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        ActivationClaims claims;
        try
        {
            // Verify is given this device's hash and the current time. Every
            // CryptographicException maps to the same generic message, so the caller cannot tell
            // which check failed.
            claims = ActivationToken.Verify(token, publicKey, hardwareId, DateTime.UtcNow);
        }
        catch (CryptographicException)
        {
            return new MonitoringEntitlements { Error = "Activation invalid; activate again." };
        }
        if (revoked)
        {
            return new MonitoringEntitlements { Error = "Activation invalid; activate again." };
        }
        // This runs after signature verification, so only a token that verified gets the distinct
        // renewal message.
        if (claims.ExpiresUtc < DateTime.UtcNow)
        {
            return new MonitoringEntitlements { Error = "Activation expired; renewal required." };
        }
        // The last-check file is keyed by the token's Base64 SHA-256, so a different token text
        // makes CheckDue report a check as due.
        string lastCheckFingerprint = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
        // A server answer of false rejects the token, and true records the check time. Null covers
        // network faults, non-success status and a missing field. It keeps the token accepted but
        // leaves the check due, so the next call probes again.
        if (checkOnline && CheckDue(lastCheckFingerprint))
        {
            bool? online = await CheckOnlineAsync(token, hardwareId);
            if (online == false)
            {
                return new MonitoringEntitlements { Error = "Activation invalid; activate again." };
            }
            if (online == true)
            {
                RecordCheck(lastCheckFingerprint);
            }
        }
        // The licensed product decides what may be monitored.
        return MonitoringEntitlements.FromClaims(claims);
    }

    /// <summary>
    /// Pairs the first firmware UUID that parses and is neither all zeros nor all ones with the
    /// MachineGuid from the 64-bit registry view, then hashes the pair. The result is 64 uppercase
    /// hex characters, stable while both values stay the same. If either value is unavailable it
    /// throws InvalidOperationException. WMI or registry access can also throw ManagementException
    /// or SecurityException, which callers catch by type.
    /// </summary>
    public static string GetHardwareId()
    {
        string? firmwareId = null;
        using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
        using var devices = searcher.Get();
        foreach (ManagementObject device in devices)
        {
            using (device)
            {
                if (Guid.TryParse(device["UUID"]?.ToString(), out var parsed) &&
                    parsed != Guid.Empty &&
                    parsed != Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff"))
                {
                    // The hyphenated "D" format in uppercase keeps the string identical however
                    // WMI cased the UUID.
                    firmwareId = parsed.ToString("D").ToUpperInvariant();
                    break;
                }
            }
        }

        // Registry64 makes a 32-bit process read the same key as a 64-bit one.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuidValue = cryptography?.GetValue("MachineGuid") as string;
        if (firmwareId is null || !Guid.TryParse(machineGuidValue, out var machineGuid))
        {
            throw new InvalidOperationException("Unable to read this device's hardware identity.");
        }
        // The version prefix and the '|' separators are part of the hashed input. Changing either
        // changes every device's ID, which is the value passed to Verify.
        var material = $"VelraLin.Hardware.v1|{firmwareId}|{machineGuid:D}";

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Trims the key and rejects it if it is over 64 characters, before any I/O. The server's token
    /// must pass Verify against the local key and this device's ID before it is written. A reply
    /// that fails verification throws and leaves any existing token in place.
    /// </summary>
    public async Task<ActivationClaims> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Trim().Length > 64)
        {
            throw new InvalidOperationException("Enter a valid license key.");
        }
        string publicKey = await ActivationPublicKey.LoadAsync(PublicKeyPath, cancellationToken);
        string hardwareId = await Task.Run(GetHardwareId, cancellationToken);
        using var response = await Client.PostAsJsonAsync(ActivationEndpoint, new ActivationRequest(licenseKey.Trim(), hardwareId), cancellationToken);
        // A 409 reply's JSON error text is shown as is. A null body or null field falls back to
        // the default message.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new InvalidOperationException((await response.Content.ReadFromJsonAsync<DeactivationError>(cancellationToken))?.Error
                ?? "No device slot is available for activation.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(response.StatusCode switch
            {
                HttpStatusCode.Conflict => "The license activation limit has been reached.",
                HttpStatusCode.Forbidden => "The license or device activation is invalid, expired, revoked or transferred.",
                HttpStatusCode.TooManyRequests => "Too many activation attempts. Please try again later.",
                _ => "The activation server could not activate this license. Please try again later."
            });
        }
        // A null JSON body becomes CryptographicException, the same type Verify throws.
        var result = await response.Content.ReadFromJsonAsync<ActivationResponse>(cancellationToken)
            ?? throw new CryptographicException("Missing activation token.");
        var claims = ActivationToken.Verify(result.Token, publicKey, hardwareId, DateTime.UtcNow);
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        // The token is written to a uniquely named temporary file first. A failed or cancelled
        // write therefore never leaves a partial activation.json.
        var temporary = TokenPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, result.Token, cancellationToken);
            // This is the last cancellation point. After the move the new token is in place.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, TokenPath, overwrite: true);
            RecordCheck(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(result.Token))));
        }
        finally
        {
            // This runs on every exit. After a successful move the temporary file no longer
            // exists, so only a failed or cancelled write leaves one to delete.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
        return claims;
    }

    /// <summary>
    /// Verifies the stored token locally before any request, accepting an expired one. A tampered
    /// or other-device token is refused without contacting the server. Any non-success reply throws
    /// InvalidOperationException with a user message and leaves the files unchanged.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(TokenPath))
        {
            throw new InvalidOperationException("This device is not activated.");
        }
        if (new FileInfo(TokenPath).Length > 16_384)
        {
            throw new InvalidOperationException("Activation invalid; activate again.");
        }
        string token = await File.ReadAllTextAsync(TokenPath, cancellationToken);
        string publicKey = await ActivationPublicKey.LoadAsync(PublicKeyPath, cancellationToken);
        string hardwareId = await Task.Run(GetHardwareId, cancellationToken);
        ActivationToken.Verify(token, publicKey, hardwareId, DateTime.UtcNow, allowExpired: true);
        using var response = await Client.PostAsJsonAsync(
            "https://licensing.example/activate/deactivate",
            new ActivationStatusRequest(token, hardwareId),
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new InvalidOperationException((await response.Content.ReadFromJsonAsync<DeactivationError>(cancellationToken))?.Error
                    ?? "This device cannot be deactivated yet.");
            }
            throw new InvalidOperationException(response.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Activation invalid or expired. Activate this device again before deactivating.",
                HttpStatusCode.TooManyRequests => "Too many requests. Please try again later.",
                _ => "The activation server could not deactivate this device. Please try again later."
            });
        }
        // CancellationToken.None keeps cancellation from skipping the marker once the server has
        // accepted deactivation. The marker is written before the delete, so a failed delete still
        // leaves the token treated as revoked by GetMonitoringEntitlementsAsync.
        await File.WriteAllTextAsync(RevokedTokenPath, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))), CancellationToken.None);
        File.Delete(TokenPath);
    }

    /// <summary>
    /// Returns display text rather than throwing for token problems. An absent, empty, oversized or
    /// unverifiable token reads as "Free". The revocation marker and the server are not consulted,
    /// so the text reflects local verification only.
    /// </summary>
    public async Task<string> GetStatusAsync()
    {
        if (!File.Exists(TokenPath) || new FileInfo(TokenPath).Length is <= 0 or > 16_384)
        {
            return "Free";
        }
        string publicKey = await ActivationPublicKey.LoadAsync(PublicKeyPath);
        string hardwareId;
        try
        {
            hardwareId = await Task.Run(GetHardwareId);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ManagementException or SecurityException or COMException)
        {
            return "Free — activation exists but this device identity could not be read";
        }
        string token = await File.ReadAllTextAsync(TokenPath);
        try
        {
            var claims = ActivationToken.Verify(token, publicKey, hardwareId, DateTime.UtcNow);
            return ActivationStatusFormatter.Format(claims);
        }
        catch (CryptographicException) { return "Free"; }
    }

    /// <summary>
    /// The file holds "fingerprint|round-trip UTC time". A check is due when the file is missing or
    /// malformed, names another token, or holds a time in the future. It is also due when the
    /// recorded time is at least CheckInterval old. An IOException counts as due.
    /// </summary>
    private static bool CheckDue(string fingerprint)
    {
        try
        {
            var parts = File.Exists(LastCheckPath) ? File.ReadAllText(LastCheckPath).Split('|') : Array.Empty<string>();
            return parts.Length != 2 || parts[0] != fingerprint ||
                   !DateTime.TryParse(parts[1], null, DateTimeStyles.RoundtripKind, out var last) ||
                   last > DateTime.UtcNow || DateTime.UtcNow - last >= CheckInterval;
        }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Write failures are ignored; the only effect is that the next call probes the server again.
    /// </summary>
    private static void RecordCheck(string fingerprint)
    {
        try { File.WriteAllText(LastCheckPath, fingerprint + "|" + DateTime.UtcNow.ToString("O")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns the server's active flag. It returns null for a non-success status, a timeout, a
    /// network error, an unreadable body or an absent flag. One 5-second token covers both the send
    /// and the body read, well under the client's 30-second timeout.
    /// </summary>
    private static async Task<bool?> CheckOnlineAsync(string token, string hardwareId)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var response = await Client.PostAsJsonAsync("https://licensing.example/activate/status", new ActivationStatusRequest(token, hardwareId), timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var result = await response.Content.ReadFromJsonAsync<ActivationStatusResponse>(timeout.Token);
            return result?.Active;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // A status probe is advisory. Any DNS/TLS/server fault must not clear an
            // independently verified local token.
            return null;
        }
    }

    /// <summary>
    /// These are the wire shapes for the licensing endpoints. System.Net.Http.Json uses web
    /// defaults, so properties are written in camelCase and read case-insensitively.
    /// </summary>
    private sealed record DeactivationError(string Error);
    private sealed record ActivationRequest(string LicenseKey, string HardwareId);
    private sealed record ActivationResponse(string Token);
    private sealed record ActivationStatusRequest(string Token, string HardwareId);
    /// <summary>
    /// A reply without "active" reads as null, which keeps the local verdict.
    /// </summary>
    private sealed record ActivationStatusResponse(bool? Active);
}
