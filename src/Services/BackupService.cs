using System.IO;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// MissingFiles names, relative to the data folder, the files that were not there to back up.
/// </summary>
public sealed record BackupResult(string ArchivePath, IReadOnlyList<string> MissingFiles);

/// <summary>
/// Writes one zip of the vault, the settings file and the monitoring history database found in the
/// data folder (null means %AppData%\VelraLin).
/// </summary>
public sealed class BackupService(string? dataDirectory)
{
    private const string HistoryDatabase = "Monitoring/history.sqlite";
    private readonly string _dataDirectory = dataDirectory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraLin");

    /// <summary>
    /// The settings' own default, so the two never differ.
    /// </summary>
    public static string DefaultBackupDirectory => new VelraLinSettings().BackupDirectory;

    /// <summary>
    /// Returns the folder's full path. A blank or relative path throws ArgumentException, and a path
    /// naming a file throws IOException.
    /// </summary>
    public static string ValidateDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new ArgumentException("Enter the full path of the backup folder.", nameof(path));
        }
        var fullPath = Path.GetFullPath(path);
        if (File.Exists(fullPath))
        {
            throw new IOException($"{fullPath} is a file, not a folder.");
        }
        return fullPath;
    }

    /// <summary>
    /// Missing files are listed in the result rather than failing the backup. A failed backup
    /// leaves no archive behind.
    /// </summary>
    public Task<BackupResult> CreateAsync(string directory) => Task.Run(() =>
    {
        var folder = ValidateDirectory(directory);
        Directory.CreateDirectory(folder);
        var archivePath = Path.Combine(folder, $"VelraLin-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        var missing = new List<string>();
        var stream = new FileStream(archivePath, FileMode.CreateNew);
        try
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
            foreach (var name in new[] { "VelraLin.kdbx", VelraLinSettingsService.FileName, HistoryDatabase })
            {
                var path = Path.Combine(_dataDirectory, name);
                if (!File.Exists(path))
                {
                    missing.Add(name);
                }
                else if (name == HistoryDatabase)
                {
                    AddDatabaseCopy(archive, path, name);
                }
                else
                {
                    archive.CreateEntryFromFile(path, name);
                }
            }
        }
        catch
        {
            stream.Dispose();
            File.Delete(archivePath);
            throw;
        }
        return new BackupResult(archivePath, missing);
    });

    /// <summary>
    /// The history database is open while the program runs, so SQLite's backup API takes a
    /// consistent copy rather than the file's bytes mid-write.
    /// </summary>
    private static void AddDatabaseCopy(ZipArchive archive, string databasePath, string entryName)
    {
        var copyPath = Path.Combine(Path.GetTempPath(), $"VelraLin-history-{Guid.NewGuid():N}.sqlite");
        try
        {
            // Without pooling, closing the connections releases the files at once.
            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copyPath, Pooling = false }.ToString()))
            {
                source.Open();
                copy.Open();
                source.BackupDatabase(copy);
            }
            archive.CreateEntryFromFile(copyPath, entryName);
        }
        finally
        {
            File.Delete(copyPath);
        }
    }
}
