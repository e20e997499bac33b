/*
 * Checks that the vault keeps targets, groups, credentials, gateways, favorites and discovery
 * results, and that renames, moves and deletes carry subtrees with them. Each test writes with an
 * instance from CreateVault, disposes it, and reads back through a fresh instance from Reopen, so
 * the assertions see what reached the file. The AppData collection keeps these tests from running
 * alongside others that share the folder.
 */
using LorneRo.Models;
using LorneRo.Services;
using Xunit;

namespace LorneRo.Tests;

[Collection("AppData")]
public class KeePassCredentialServiceTests
{
    private const string MasterPassword = "correct horse";

    /// <summary>
    /// Starts every test from a new vault in the test run's ApplicationData folder.
    /// </summary>
    private static KeePassCredentialService CreateVault()
    {
        KeePassCredentialService service = new();
        // The path must lie under the test folder before the delete below may touch it, and
        // removing the old file makes OpenOrCreate create a new vault.
        Assert.StartsWith(TestEnvironment.AppData, service.DatabasePath);
        if (File.Exists(service.DatabasePath)) File.Delete(service.DatabasePath);
        service.OpenOrCreate(MasterPassword);
        return service;
    }

    private static KeePassCredentialService Reopen()
    {
        KeePassCredentialService service = new();
        service.OpenOrCreate(MasterPassword);
        return service;
    }

    [Fact]
    public void VaultKeepsTargetsCredentialsGatewaysAndFavoritesAcrossReopen()
    {
        string[] site = ["Site A"];
        MonitoringTarget web = new("web1", "web1.lan", TargetKind.Host, parentPath: site);
        MonitoringTarget database = new("db1", "db1.lan", TargetKind.Host, parentPath: site);
        RdsGateway gateway = new("gw", "gw.lan", 8443, "edge", "ops", true);
        string webId, databaseId;
        using (KeePassCredentialService vault = CreateVault())
        {
            vault.AddGroup([], "Site A");
            vault.UpsertGroup([], "Site A", CredentialPolicy.SharedCredential, "ops", description: "first site");
            // The spaces and line break in this password must come back unchanged after reopening.
            vault.UpsertCredential("ops", "admin", " pa ss\nword ");
            vault.UpsertTarget(site, "web1", TargetKind.Host, "ops", "gw", HostOperatingSystem.Linux, HostType.LinuxServer,
                hostName: "web1.lan", pingMonitorEnabled: true);
            vault.UpsertTarget(site, "db1", TargetKind.Host, null, userName: "sa", password: "pw",
                credentialPolicy: CredentialPolicy.HostCredentials);
            // All three flags are set on a guest host type, yet the reopened node must show them
            // off.
            vault.UpsertTarget(site, "vm1", TargetKind.Host, null, hostType: HostType.ProxmoxVEGuest,
                pingMonitorEnabled: true, livePerformanceCountersEnabled: true, enableFileExplorer: true);
            vault.SaveConnectionSettings(site, "web1", new ConnectionSettings { ConnectionType = ConnectionType.Vnc });
            vault.SaveTargetProperties(site, "web1", new TargetProperties { OperatingSystem = "Debian" });
            // The second save replaces its own section and keeps the properties section.
            vault.SaveConnectionSettings(site, "web1", new ConnectionSettings { ConnectionType = ConnectionType.Ssh, SshPort = 2222 });
            vault.UpsertGateway(gateway);
            webId = vault.GetTargetEntryId(site, "web1")!;
            // Looking up DB1 finds db1, so target names match without regard to case.
            databaseId = vault.GetTargetEntryId(site, "DB1")!;
            // HostPaths are lower-case and LayoutRows is 9. The reopened grid must list the
            // database host before the web host, as here, and report 6 rows.
            FavoriteTerminalGrid grid = new() { Name = "Ops", HostPaths = ["site a/db1", "site a/web1"], LayoutRows = 9 };
            vault.SaveFavorites([grid], [database], [web, database]);
        }

        // A second instance given the wrong password must fail to open the saved vault.
        Assert.ThrowsAny<Exception>(() => new KeePassCredentialService().OpenOrCreate("wrong"));
        using KeePassCredentialService reopened = Reopen();
        // A wrong password on an open vault leaves the vault in use.
        Assert.ThrowsAny<Exception>(() => reopened.OpenOrCreate("wrong"));
        Assert.True(reopened.IsOpen);

        KeePassNode group = Assert.Single(reopened.LoadTargetTree());
        Assert.Equal(("Site A", TargetKind.Group, CredentialPolicy.SharedCredential, "ops", "first site"),
            (group.Name, group.Kind, group.CredentialPolicy, group.CredentialName, group.Description));
        KeePassNode webNode = group.Children.Single(node => node.Name == "web1");
        // The entry id taken before reopening must match, with the gateway name and ping flag
        // kept.
        Assert.Equal((webId, "web1.lan", HostType.LinuxServer, HostOperatingSystem.Linux, "gw", true),
            (webNode.KeePassEntryId, webNode.Hostname, webNode.HostType, webNode.OperatingSystem, webNode.GatewayName, webNode.PingMonitorEnabled));
        KeePassNode databaseNode = group.Children.Single(node => node.Name == "db1");
        Assert.Equal((databaseId, "sa", "pw", CredentialPolicy.HostCredentials),
            (databaseNode.KeePassEntryId, databaseNode.UserName, databaseNode.Password, databaseNode.CredentialPolicy));
        // A guest VM comes back with ping, live counters and the file explorer off.
        KeePassNode guestNode = group.Children.Single(node => node.Name == "vm1");
        Assert.Equal((false, false, false),
            (guestNode.PingMonitorEnabled, guestNode.LivePerformanceCountersEnabled, guestNode.EnableFileExplorer));

        // The later save, SSH on port 2222, replaced the earlier VNC settings.
        ConnectionSettings settings = reopened.LoadConnectionSettings(site, "web1");
        Assert.Equal((ConnectionType.Ssh, 2222), (settings.ConnectionType, settings.SshPort));
        Assert.False(reopened.HasConnectionSettings(site, "db1"));
        // The first name finds nothing, and the second matches ops despite its spaces and upper
        // case.
        TargetCredential credential = reopened.FindCredential("missing", " OPS ")!;
        Assert.Equal(("admin", " pa ss\nword "), (credential.UserName, credential.GetPlainText()));
        Assert.Equal(gateway, Assert.Single(reopened.GetGateways()));

        Assert.False(reopened.ShouldImportLegacyFavorites);
        IReadOnlyList<StoredFavoriteGrid> favorites = reopened.LoadFavorites();
        // The first stored favorite holds only the database host's entry id.
        Assert.Equal(databaseId, Assert.Single(favorites[0].TargetEntryIds));
        // A grid keeps its hosts in its own order, not the tree's.
        Assert.Equal(("Ops", 6), (favorites[1].Grid!.Name, favorites[1].Grid!.LayoutRows));
        Assert.Equal([databaseId, webId], favorites[1].TargetEntryIds);
    }

    [Fact]
    public void RenamingMovingAndDeletingAGroupCarriesItsSubtree()
    {
        string hostId;
        using (KeePassCredentialService vault = CreateVault())
        {
            // B is added under A, which does not exist yet. The later rename of A at the root
            // shows that A was created along with B.
            vault.AddGroup(["A"], "B");
            vault.UpsertTarget(["A", "B"], "h1", TargetKind.Host, null);
            hostId = vault.GetTargetEntryId(["A", "B"], "h1")!;
            vault.AddGroup([], "C");

            // Renaming A to c clashes with the existing C, so group names collide without regard
            // to case.
            Assert.Throws<InvalidOperationException>(() => vault.RenameGroup([], "A", "c"));
            vault.RenameGroup([], "A", "A2");
            // The old path gives null for a missing group, while an existing empty group gives an
            // empty list, as checked below.
            Assert.Null(vault.LoadGroupChildren(["A"]));
            Assert.Equal(hostId, Assert.Single(vault.LoadGroupChildren(["A2", "B"])!).KeePassEntryId);

            // B moves out of A2 into C, taking h1 with it, and A2 stays behind empty.
            vault.MoveGroup(["A2"], ["C"], "B");
            Assert.Empty(vault.LoadGroupChildren(["A2"])!);
        }

        using (KeePassCredentialService vault = Reopen())
        {
            // The history id is "entry:" followed by the entry id. After the move and a reopen, it
            // still names h1's original entry.
            Assert.Equal(hostId, vault.GetTargetHistoryId(["C", "B"], "h1")?["entry:".Length..]);
            // Removing C must delete B and h1 beneath it.
            vault.RemoveGroup([], "C");
        }

        using KeePassCredentialService reopened = Reopen();
        Assert.Equal("A2", Assert.Single(reopened.LoadTargetTree()).Name);
        Assert.Null(reopened.GetTargetHistoryId(["C", "B"], "h1"));
    }

    [Fact]
    public void AClustersFoldersFollowItsRenameMoveAndDelete()
    {
        using KeePassCredentialService vault = CreateVault();
        // The cluster host sits at the root, and vm1 goes into a folder path that begins with the
        // cluster's name.
        vault.UpsertTarget([], "hv", TargetKind.Host, null, hostType: HostType.HyperVCluster);
        vault.UpsertTarget(["hv", "Guests"], "vm1", TargetKind.Host, null);
        vault.AddGroup([], "Site");

        // Renaming the cluster must rename its folder too, so vm1 is found under hv2.
        vault.RenameTarget([], "hv", "hv2");
        Assert.Equal("vm1", Assert.Single(vault.LoadGroupChildren(["hv2", "Guests"])!).Name);
        // Moving the cluster into Site moves its folder there, leaving no hv2 at the root.
        vault.MoveTarget([], ["Site"], "hv2");
        Assert.Equal("vm1", Assert.Single(vault.LoadGroupChildren(["Site", "hv2", "Guests"])!).Name);
        Assert.Null(vault.LoadGroupChildren(["hv2"]));

        // Removing the cluster takes its folder and vm1 with it, leaving Site empty.
        vault.RemoveCluster(["Site"], "hv2");
        Assert.Empty(vault.LoadGroupChildren(["Site"])!);
    }

    [Fact]
    public void DiscoveredHostsAreStoredUnderTheirSubnet()
    {
        DateTimeOffset seen = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
        MonitoringTarget host = new("10.0.0.5", "host5.lan", TargetKind.Host, parentPath: ["LAN"], hostType: HostType.LinuxServer)
        {
            DiscoveryInfo = new DiscoveredHostInfo("10.0.0.5", "host5.lan", "00:11:22:33:44:55", null, seen)
        };
        using (KeePassCredentialService vault = CreateVault())
        {
            vault.AddGroup([], "LAN");
            // LAN gets a subnet in CIDR form, which the reopened group node must report.
            vault.UpsertGroup([], "LAN", CredentialPolicy.Inherit, null, subnetCidr: "10.0.0.0/24");
            vault.SaveDiscoveredHosts(["LAN"], [host]);
            // A later, older result keeps the stored type and does not rewind last-seen.
            host.HostType = HostType.WindowsServer;
            // The second result is an hour older than the first and reports a different host type.
            host.DiscoveryInfo = host.DiscoveryInfo! with { LastSeen = seen.AddHours(-1) };
            vault.SaveDiscoveredHosts(["LAN"], [host]);
        }

        using KeePassCredentialService reopened = Reopen();
        KeePassNode subnet = Assert.Single(reopened.LoadTargetTree());
        Assert.Equal("10.0.0.0/24", subnet.SubnetCidr);
        KeePassNode stored = Assert.Single(subnet.Children);
        Assert.Equal(("10.0.0.5", "host5.lan", HostType.LinuxServer, seen),
            (stored.Name, stored.Hostname, stored.HostType, stored.LastSeenAtUtc));
        // Type and LastSeenAtUtc keep the first result's values, yet the stored discovery record
        // equals the second one with its older LastSeen, so the two times can differ.
        Assert.Equal(host.DiscoveryInfo, stored.DiscoveryInfo);
    }
}
