using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorneRo.Services;

/// <summary>Result of an update check against the server's version feed.</summary>
/// <param name="Succeeded">Whether the feed could be read and parsed.</param>
/// <param name="UpdateAvailable">Whether a newer installer exists.</param>
/// <param name="Latest">The server's version, when <paramref name="Succeeded"/> is true.</param>
/// <param name="Message">A short, user-presentable description of the outcome.</param>
/// <param name="InstallerUrl">The official MSI URL, present only when an update is available.</param>
/// <param name="Sha256">The MSI's expected SHA-256 hash, when an update is available.</param>
public sealed record UpdateCheckResult(
    bool Succeeded,
    bool UpdateAvailable,
    Version? Latest,
    string Message,
    string? InstallerUrl,
    string? Sha256);

/// <summary>
/// Checks the public website's update feed for a newer VelraLin installer.
///
/// The feed lives on the website (never on a GitHub Release) so its host,
/// certificate, and version sources all remain under VelraLin's own control.
/// An update is installed only after downloading the installer and verifying
/// its SHA-256 hash against the feed (see <see cref="InstallUpdateAsync"/>).
/// </summary>
public static class UpdateChecker
{
    /// <summary>Official update feed.</summary>
    public const string FeedUrl =
        "https://updates.example/downloads/installer/latest.json";

    // Plain HttpClient (no additional-root certificate bundle) so the website's
    // own certificate must chain to a publicly trusted CA.
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = true
    })
    {
        // The ten-minute timeout covers the whole installer download. The 256 KiB cap limits only
        // buffered bodies, so both requests stream with ResponseHeadersRead instead.
        Timeout = TimeSpan.FromMinutes(10),
        MaxResponseContentBufferSize = 256 * 1024
    };

    /// <summary>Largest service-update MSI accepted by the client.</summary>
    private const long MaximumInstallerSize = 1024 * 1024 * 1024;

    /// <summary>This build's version, per the assembly metadata.</summary>
    public static Version CurrentVersion() =>
        typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>Fetches the feed and compares it to the installed version.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
            // No-cache and no-store ask intermediaries to return the current feed rather than a
            // stored copy.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            using var response = await Client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when "version" is absent, and GetString
            // throws InvalidOperationException for a non-string value. The catch below turns both
            // into a failed result.
            var versionValue = root.GetProperty("version");

            // The installer fields must be valid even when no update is offered, so a malformed
            // feed is always reported as a failure.
            if (!Version.TryParse(versionValue.GetString(), out var latest)
                || !TryGetInstaller(root, out var installerUrl, out var sha256))
            {
                return new UpdateCheckResult(false, false, null,
                    "The update information could not be read.", null, null);
            }

            var current = CurrentVersion();
            // Missing parts count as 0, so a feed's "1.2.3" equals the assembly's "1.2.3.0".
            static Version Full(Version version) =>
                new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

            // A declining reported version means a stale release feed, never
            // grounds to report this build as such or to "update" onto it.
            if (Full(latest) < Full(current))
            {
                return new UpdateCheckResult(false, false, latest,
                    $"The update server reports version {latest}, which is older than the " +
                    $"installed version {current}. The release feed may be stale.",
                    null, null);
            }

            // Equal versions return no URL or hash, so InstallUpdateAsync rejects that result.
            return Full(latest) > Full(current)
                ? new UpdateCheckResult(true, true, latest,
                    $"Version {latest} is available (installed {current}).",
                    installerUrl,
                    sha256)
                : new UpdateCheckResult(true, false, latest,
                    $"VelraLin is up to date (version {current}).",
                    null,
                    null);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
            or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            // Only the listed exception types become a failed result. A timeout arrives here as an
            // OperationCanceledException, and any other exception propagates to the caller.
            return new UpdateCheckResult(false, false, null,
                "Cannot reach or read the update server. Check your internet connection.", null, null);
        }
    }

    /// <summary>
    /// Downloads the feed's update MSI, verifies its SHA-256 hash and starts the
    /// update coordinator script with this process's id.
    /// </summary>
    public static async Task InstallUpdateAsync(
        UpdateCheckResult update,
        CancellationToken cancellationToken = default)
    {
        // Only a result that CheckAsync built for a newer version carries all four values.
        if (!update.UpdateAvailable || update.Latest is null ||
            update.InstallerUrl is null || update.Sha256 is null)
        {
            throw new InvalidOperationException("The update information is incomplete.");
        }

        var updateDirectory = Path.Combine(Path.GetTempPath(), "VelraLinUpdates");
        Directory.CreateDirectory(updateDirectory);
        // The file name depends only on the version, so FileMode.Create overwrites an earlier
        // download of the same release.
        var installerPath = Path.Combine(
            updateDirectory,
            $"VelraLin-{update.Latest}-win-x64.msi");

        try
        {
            using var response = await Client.GetAsync(
                update.InstallerUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            response.EnsureSuccessStatusCode();

            // An oversized declared length is rejected before any bytes are written. When the
            // header is absent, the loop below enforces the same limit.
            if (response.Content.Headers.ContentLength is > MaximumInstallerSize)
            {
                throw new InvalidDataException("The update package exceeds the allowed size.");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(
                installerPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true))
            {
                var buffer = new byte[81920];
                long totalBytes = 0;
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // The running total is counted from the actual bytes, since the declared
                    // length may be missing or differ from them.
                    totalBytes += bytesRead;
                    if (totalBytes > MaximumInstallerSize)
                    {
                        throw new InvalidDataException("The update package exceeds the allowed size.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                }
            }

            // The hash is computed from the file on disk, so the verified bytes are the ones whose
            // path is passed to the script.
            await using var installer = File.OpenRead(installerPath);
            // The feed hash may be upper or lower case; FromHexString accepts both.
            // TryGetInstaller guarantees 32 bytes on each side.
            var hashMatches = CryptographicOperations.FixedTimeEquals(
                await SHA256.HashDataAsync(installer, cancellationToken),
                Convert.FromHexString(update.Sha256));

            if (!hashMatches)
            {
                throw new CryptographicException("The downloaded update failed its SHA-256 verification.");
            }

            // A fresh GUID gives each run its own script path, so File.Copy (which does not
            // overwrite) never collides with an earlier copy.
            var coordinatorPath = Path.Combine(
                Path.GetTempPath(),
                $"VelraLin-InstallUpdate-{Guid.NewGuid():N}.ps1");
            var bundledCoordinator = Path.Combine(AppContext.BaseDirectory, "InstallUpdate.ps1");
            if (!File.Exists(bundledCoordinator))
            {
                throw new FileNotFoundException("The update coordinator script is missing.", bundledCoordinator);
            }
            File.Copy(bundledCoordinator, coordinatorPath);

            // The process handle is disposed as soon as the script starts. This method does not
            // wait for the script.
            using var process = Process.Start(new ProcessStartInfo("powershell.exe")
            {
                ArgumentList =
                {
                    "-NoProfile",
                    "-ExecutionPolicy", "Bypass",
                    "-WindowStyle", "Hidden",
                    "-File", coordinatorPath,
                    "-InstallerPath", installerPath,
                    "-ApplicationPath", Environment.ProcessPath
                        ?? Path.Combine(AppContext.BaseDirectory, "VelraLin.exe"),
                    "-ParentProcessId", Environment.ProcessId.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                },
                UseShellExecute = false,
                CreateNoWindow = true
            }) ?? throw new InvalidOperationException("Windows Installer could not be started.");
        }
        catch
        {
            // Remove the downloaded installer when the update could not be started.
            if (File.Exists(installerPath)) File.Delete(installerPath);
            // Any failure, including a hash mismatch, the size limit or cancellation, deletes the
            // download and then rethrows the original exception.
            throw;
        }
    }

    /// <summary>
    /// This accepts only an absolute https URL with no user-info part, plus a 64-character hex
    /// string (the 32 bytes of a SHA-256 digest).
    /// </summary>
    private static bool TryGetInstaller(
        JsonElement root,
        out string installerUrl,
        out string sha256)
    {
        installerUrl = string.Empty;
        sha256 = string.Empty;

        if (!root.TryGetProperty("msiUrl", out var urlValue) ||
            !Uri.TryCreate(urlValue.GetString(), UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(url.UserInfo))
        {
            return false;
        }

        if (!root.TryGetProperty("sha256", out var hashValue))
        {
            return false;
        }

        var candidateHash = hashValue.GetString();
        if (candidateHash is null || candidateHash.Length != 64)
        {
            return false;
        }
        // Beyond the length check, this confirms that every character is a hex digit.
        try { Convert.FromHexString(candidateHash); }
        catch (FormatException) { return false; }

        installerUrl = url.AbsoluteUri;
        sha256 = candidateHash;
        return true;
    }
}
