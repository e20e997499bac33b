/*
 * Tests of local persistence: settings and legacy gateway files under the shared test AppData
 * folder, the backup archive of a data folder, backup directory checks, and removal of a target
 * tree. The AppData collection keeps these tests from running in parallel with other tests in that
 * collection, which touch the same files.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using LorneRo.Models;
using LorneRo.Services;
using Xunit;

namespace LorneRo.Tests;

[Collection("AppData")]
public class SettingsAndBackupTests
{
    [Fact]
    public void SettingsRoundTripKeepFavouritesGridsAndFolderStatesAndADamagedFileGivesDefaults()
    {
        var service = new VelraLinSettingsService();
        // A blank model name is replaced by the default on load, as the check below shows.
        var settings = new VelraLinSettings { OllamaModel = " ", PingIntervalSeconds = 30 };
        settings.Ssh.ExecutablePath = @"C:\Tools\plink.exe";
        settings.FolderExpansionStates["Hosts/Lab"] = true;
        settings.FavoriteHostPaths.Add("Hosts/Lab/web01");
        settings.FavoriteTerminalGrids.Add(new FavoriteTerminalGrid { Name = "Lab", HostPaths = ["Hosts/Lab/db01"], AutomaticLayout = false, LayoutRows = 2, LayoutColumns = 3 });
        service.Save(settings);

        var loaded = service.Load();
        // After loading, folder keys are found regardless of letter case.
        Assert.True(loaded.FolderExpansionStates["HOSTS/lab"]);
        Assert.Equal(["Hosts/Lab/web01"], loaded.FavoriteHostPaths);
        var grid = Assert.Single(loaded.FavoriteTerminalGrids);
        // The grid keeps its Id across the save, along with its manual 2 by 3 layout.
        Assert.Equal((settings.FavoriteTerminalGrids[0].Id, "Lab", false, 2, 3), (grid.Id, grid.Name, grid.AutomaticLayout, grid.LayoutRows, grid.LayoutColumns));
        Assert.Equal(["Hosts/Lab/db01"], grid.HostPaths);
        Assert.Equal((30, @"C:\Tools\plink.exe"), (loaded.PingIntervalSeconds, loaded.Ssh.ExecutablePath));
        Assert.Equal("qwen2.5-coder:7b", loaded.OllamaModel);
        // Saving leaves only settings.json, with no temporary or backup copy beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(VelraLinSettingsService.SettingsPath)!, "settings.json*"));

        // For truncated JSON, Load falls back to all defaults, so PingIntervalSeconds is 5 and not
        // the 30 in the damaged text.
        File.WriteAllText(VelraLinSettingsService.SettingsPath, "{\"PingIntervalSeconds\": 30, \"FavoriteHostPaths\": [");
        var damaged = service.Load();
        Assert.Equal(5, damaged.PingIntervalSeconds);
        Assert.Empty(damaged.FavoriteHostPaths);
        // Removed so that later tests in the collection start without a settings file.
        File.Delete(VelraLinSettingsService.SettingsPath);
    }

    [Fact]
    public void LegacyGatewaysLoadAndAnUnreadableFileGivesNone()
    {
        var path = Path.Combine(TestEnvironment.AppData, "VelraLin", "gateways.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var gateway = new RdsGateway("Main", "rdg.lab.local", 443, "Front door", "rdg-admin", true);
        // The file holds a plain JSON array of gateways, and the loaded record compares equal to
        // the saved one.
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new[] { gateway }));
        Assert.Equal([gateway], new RdsGatewayPersistenceService().Load());

        File.WriteAllText(path, "[{\"Name\":");
        // A truncated file gives an empty list rather than an exception.
        Assert.Empty(new RdsGatewayPersistenceService().Load());
        File.Delete(path);
    }

    [Fact]
    public async Task BackupZipsVaultSettingsAndOpenHistoryAndListsMissingFiles()
    {
        var data = Directory.CreateTempSubdirectory("lornero-data-").FullName;
        File.WriteAllText(Path.Combine(data, "VelraLin.kdbx"), "vault");
        File.WriteAllText(Path.Combine(data, "settings.json"), "{}");
        Directory.CreateDirectory(Path.Combine(data, "Monitoring"));
        // The history stays open in WAL mode with its row not yet checkpointed, as while the program runs.
        using var history = new SqliteConnection($"Data Source={Path.Combine(data, "Monitoring", "history.sqlite")};Pooling=False");
        history.Open();
        using (var command = history.CreateCommand())
        {
            // wal_autocheckpoint=0 stops SQLite from moving the row into the main file by itself.
            command.CommandText = "PRAGMA journal_mode=WAL; PRAGMA wal_autocheckpoint=0; CREATE TABLE Samples(Value TEXT); INSERT INTO Samples VALUES('kept');";
            command.ExecuteNonQuery();
        }

        // The backups folder sits inside the data folder being archived.
        var result = await new BackupService(data).CreateAsync(Path.Combine(data, "backups"));
        Assert.Empty(result.MissingFiles);
        using (var archive = ZipFile.OpenRead(result.ArchivePath))
        {
            // Exactly three entries: no WAL or shm files, and nothing from the backups folder.
            Assert.Equal(["Monitoring/history.sqlite", "VelraLin.kdbx", "settings.json"], archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal));
            var copy = Path.Combine(data, "restored.sqlite");
            archive.GetEntry("Monitoring/history.sqlite")!.ExtractToFile(copy);
            using var restored = new SqliteConnection($"Data Source={copy};Pooling=False");
            restored.Open();
            using var query = restored.CreateCommand();
            query.CommandText = "SELECT Value FROM Samples";
            // The row read back from the extracted copy shows that the archived database includes
            // the uncheckpointed data.
            Assert.Equal("kept", query.ExecuteScalar());
        }

        File.Delete(Path.Combine(data, "VelraLin.kdbx"));
        var partial = await new BackupService(data).CreateAsync(Path.Combine(data, "second"));
        // A missing file is listed by its relative name, and the archive is still written without
        // it.
        Assert.Equal(["VelraLin.kdbx"], partial.MissingFiles);
        using (var archive = ZipFile.OpenRead(partial.ArchivePath))
        {
            Assert.Null(archive.GetEntry("VelraLin.kdbx"));
        }
    }

    [Fact]
    public void ValidateDirectoryRefusesBlankRelativeAndFilePaths()
    {
        var file = Path.GetTempFileName();
        Assert.Throws<ArgumentException>(() => BackupService.ValidateDirectory(" "));
        Assert.Throws<ArgumentException>(() => BackupService.ValidateDirectory("backups"));
        Assert.Throws<IOException>(() => BackupService.ValidateDirectory(file));
        // x/.. resolves to the temp folder itself, and a trailing '/' is trimmed from both sides
        // before comparing.
        Assert.Equal(Path.GetTempPath().TrimEnd('/'), BackupService.ValidateDirectory(Path.Combine(Path.GetTempPath(), "x", "..")).TrimEnd('/'));
        File.Delete(file);
    }

    [Fact]
    public void RemovalCallsBackForEveryNodeChildrenFirst()
    {
        // Builds a group node with the given children.
        MonitoringTarget Node(string name, params MonitoringTarget[] children)
        {
            var node = new MonitoringTarget(name, name, TargetKind.Group);
            foreach (var child in children)
            {
                node.Children.Add(child);
            }
            return node;
        }
        var branch = Node("branch", Node("rack", Node("web01")), Node("db01"));
        var kept = Node("kept");
        var siblings = new System.Collections.ObjectModel.ObservableCollection<MonitoringTarget> { branch, kept };
        var removed = new List<string>();

        // A null collection, or a node that is not in the collection, gives false and triggers no
        // callbacks.
        Assert.False(TargetRemovalService.Remove(null, branch, node => removed.Add(node.Name)));
        Assert.False(TargetRemovalService.Remove(siblings, Node("elsewhere"), node => removed.Add(node.Name)));
        Assert.Empty(removed);

        Assert.True(TargetRemovalService.Remove(siblings, branch, node => removed.Add(node.Name)));
        // Callbacks run depth-first, with each node's children before the node, in child order.
        // Only the branch leaves the collection.
        Assert.Equal(["web01", "rack", "db01", "branch"], removed);
        Assert.Equal([kept], siblings);
    }
}
