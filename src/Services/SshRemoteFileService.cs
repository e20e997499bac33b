using LorneRo.Models;
using Renci.SshNet;

namespace LorneRo.Services;

/// <summary>
/// Browses, downloads and uploads a host's files over SFTP, with one connection per call. Paths
/// are POSIX paths, and "/" is the root. Failures surface as the SSH.NET exception, whose message
/// the callers show.
/// </summary>
public sealed class SshRemoteFileService
{
    /// <summary>
    /// Lists a directory without its "." and ".." entries, directories first, then by name.
    /// </summary>
    public async Task<IReadOnlyList<RemoteFileEntry>> ListDirectoryAsync(
        string host, int port, string userName, string password, string path, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAsync(host, port, userName, password, cancellationToken).ConfigureAwait(false);
        var entries = new List<RemoteFileEntry>();
        await foreach (var file in client.ListDirectoryAsync(path, cancellationToken).ConfigureAwait(false))
        {
            if (file.Name is "." or "..") continue;
            entries.Add(new RemoteFileEntry(file.Name, file.FullName, file.IsDirectory, file.Length, file.LastWriteTime));
        }

        return entries
            .OrderByDescending(entry => entry.IsDirectory)
            .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The remote file is opened before the local one is created, so a missing remote path leaves
    /// no empty local file behind.
    /// </summary>
    public async Task DownloadFileAsync(
        string host, int port, string userName, string password, string remotePath, string localPath, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAsync(host, port, userName, password, cancellationToken).ConfigureAwait(false);
        await using var remote = await client.OpenAsync(remotePath, FileMode.Open, FileAccess.Read, cancellationToken).ConfigureAwait(false);
        await using var local = File.Create(localPath);
        await remote.CopyToAsync(local, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the remote file, or overwrites it when it exists.
    /// </summary>
    public async Task UploadFileAsync(
        string host, int port, string userName, string password, string localPath, string remotePath, CancellationToken cancellationToken = default)
    {
        await using var local = File.OpenRead(localPath);
        using var client = await ConnectAsync(host, port, userName, password, cancellationToken).ConfigureAwait(false);
        await client.UploadFileAsync(local, remotePath, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<SftpClient> ConnectAsync(string host, int port, string userName, string password, CancellationToken cancellationToken)
    {
        var client = new SftpClient(host, port, userName, password);
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
