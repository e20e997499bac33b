namespace LorneRo.Models;

/// <summary>
/// One entry of a remote directory listing; FullPath is a POSIX path.
/// </summary>
public sealed record RemoteFileEntry(
    string Name,
    string FullPath,
    bool IsDirectory,
    long Size,
    DateTime LastModified);
