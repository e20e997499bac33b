/*
 * Refreshes a non-Proxmox cluster's tree. It discovers the cluster's nodes and rebuilds a
 * protected "Nodes" folder, carrying over stored per-node settings. When the _keepass store is
 * open it persists each node, then discovers guests and rebuilds a protected "Guests" folder the
 * same way. Proxmox VE clusters are passed to RefreshProxmoxClusterTreeAsync instead. Shared state
 * is _clusterDiscoveryErrors, keyed by the terminal session key, plus _selectedTarget, the polling
 * cancellation token and batched store saves. On failure it records the error and, if the cluster
 * has no protected folders yet, moves its existing children under a new Nodes folder and adds an
 * empty Guests folder.
 */
using System.Buffers;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs node discovery, then guest discovery, for one cluster target. Any exception outside the
    /// inner guest try lands in the outer catch, which keeps saved children and records the error.
    /// </summary>
    private async Task DiscoverClusterChildrenCoreAsync(MonitoringTarget cluster)
    {
        // Targets that cannot be monitored are skipped without touching their tree or error state.
        if (!CanMonitorTarget(cluster))
        {
            return;
        }

        if (cluster.HostType == HostType.ProxmoxVECluster)
        {
            await RefreshProxmoxClusterTreeAsync(cluster);
            return;
        }

        // Clears any earlier error before the attempt; the catch block writes a fresh one if this
        // run fails.
        _clusterDiscoveryErrors.Remove(GetTerminalSessionKey(cluster));

        // Starts empty so that if guest discovery throws, the guest loop below runs zero times.
        IReadOnlyList<ClusterGuestDiscoveryService.DiscoveredGuest> guests =
            Array.Empty<ClusterGuestDiscoveryService.DiscoveredGuest>();
        // Stays null unless guest discovery fails; a non-null value keeps the previous Guests
        // folder contents and suppresses the "Recovered" event.
        string? guestMessage = null;

        try
        {
            RefreshEffectiveCredential(cluster);
            IReadOnlyList<MonitoringTarget> nodes = await _clusterDiscovery.DiscoverNodesAsync(cluster);

            // Checked again after the await, because the target can stop being monitorable while
            // discovery is in flight.
            if (!CanMonitorTarget(cluster))
            {
                return;
            }

            _clusterDiscoveryErrors.Remove(GetTerminalSessionKey(cluster));
            RecordMonitoringEvent(cluster, "Cluster discovery", "Recovered",
                $"Discovered {nodes.Count} node(s).");
            if (ReferenceEquals(_selectedTarget, cluster))
            {
                StatusText.Text = $"Discovered {nodes.Count} node(s) for {cluster.Name}; loading guests...";
            }

            // For example, ParentPath ["Sites","East"] and Name "C1" give ["Sites","East","C1"];
            // node and guest paths append "Nodes" or "Guests" to it.
            string[] clusterPath = cluster.ParentPath.Append(cluster.Name).ToArray();
            if (_keepass.IsOpen)
            {
                _keepass.EnsureClusterFolders(clusterPath);
            }
            // An existing folder is reused so its identity is preserved for the ReferenceEquals
            // checks against _selectedTarget further down.
            MonitoringTarget nodesFolder = cluster.Children.FirstOrDefault(child =>
                child.IsGroup && string.Equals(child.Name, "Nodes", StringComparison.OrdinalIgnoreCase))
                ?? new MonitoringTarget("Nodes", cluster.ComputerName, TargetKind.Group, cluster.Credential,
                    clusterPath, null, null)
                {
                    IsProtectedClusterFolder = true
                };
            MonitoringTarget guestFolder = cluster.Children.FirstOrDefault(child =>
                child.IsGroup && string.Equals(child.Name, "Guests", StringComparison.OrdinalIgnoreCase))
                ?? new MonitoringTarget("Guests", cluster.ComputerName, TargetKind.Group, cluster.Credential,
                    clusterPath, null, null)
                {
                    IsProtectedClusterFolder = true
                };
            // Captures the old nodes by name, case-insensitively, before the folder is cleared;
            // two stored nodes whose names differ only by case make ToDictionary throw into the
            // outer catch.
            Dictionary<string, MonitoringTarget> existingNodes =
                nodesFolder.Children.ToDictionary(node => node.Name, StringComparer.OrdinalIgnoreCase);

            nodesFolder.Children.Clear();
            // Groups every node upsert into one save batch that is disposed after the loop; when
            // the store is closed the variable is null and nothing is batched.
            using (IDisposable? saveBatch = _keepass.IsOpen ? _keepass.BeginSaveBatch() : null)
            {
                foreach (MonitoringTarget node in nodes)
                {
                    // A rediscovered node keeps the description and the ping and counter flags the
                    // user set on the stored node with the same name.
                    if (existingNodes.TryGetValue(node.Name, out MonitoringTarget? stored))
                    {
                        node.Description = stored.Description;
                        node.PingMonitorEnabled = stored.PingMonitorEnabled;
                        node.LivePerformanceCountersEnabled = stored.LivePerformanceCountersEnabled;
                    }

                    node.SetParentPath(clusterPath.Append("Nodes").ToArray());
                    if (_keepass.IsOpen)
                    {
                        string[] nodePath = clusterPath.Append("Nodes").ToArray();
                        // The user name and secret are written only for nodes whose policy is
                        // HostCredentials; every other policy stores nulls for both.
                        _keepass.UpsertTarget(
                            nodePath,
                            node.Name,
                            TargetKind.Host,
                            node.CredentialName,
                            node.GatewayName,
                            node.OperatingSystem,
                            node.HostType,
                            node.CredentialPolicy == CredentialPolicy.HostCredentials ? node.Credential?.UserName : null,
                            node.CredentialPolicy == CredentialPolicy.HostCredentials ? node.Credential?.GetPlainText() : null,
                            node.ComputerName,
                            node.CredentialPolicy,
                            node.Icon,
                            node.OwnerNode,
                            node.VirtualMachineState);
                    }
                    nodesFolder.Children.Add(node);
                }
            }

            // Folders are attached only when they were newly created above; reused folders are
            // already children.
            if (!cluster.Children.Contains(nodesFolder))
            {
                cluster.Children.Add(nodesFolder);
            }
            if (!cluster.Children.Contains(guestFolder))
            {
                cluster.Children.Add(guestFolder);
            }
            if (ReferenceEquals(_selectedTarget, nodesFolder))
            {
                UpdateClusterInventory(nodesFolder);
            }
            // Started without awaiting, so guest discovery begins while the node inventory details
            // load.
            RefreshClusterInventoryDetailsAsync(nodesFolder);
            RefreshAsync();

            try
            {
                guests = await ClusterGuestDiscoveryService.DiscoverAsync(
                        cluster, _pollingCancellation.Token);
            }
            catch (Exception guestEx)
            {
                guestMessage = guestEx.Message;
                // A cancelled poll still sets guestMessage, but it logs no failure event.
                if (!_pollingCancellation.IsCancellationRequested)
                {
                    RecordMonitoringEvent(cluster, "Guest discovery",
                        "Failed", guestEx.Message);
                }
            }

            // On cancellation or loss of monitorability the Guests folder keeps its previous
            // contents.
            if (_pollingCancellation.IsCancellationRequested || !CanMonitorTarget(cluster))
            {
                return;
            }

            List<MonitoringTarget> guestTargets = new();
            string[] guestPath = clusterPath.Append("Guests").ToArray();
            using (IDisposable? guestSaveBatch = _keepass.IsOpen ? _keepass.BeginSaveBatch() : null)
            {
                foreach (ClusterGuestDiscoveryService.DiscoveredGuest guest in guests)
                {
                    // Looks up the previous guest of the same name, case-insensitively, in the
                    // Guests folder, which still holds the old list at this point. Its policy,
                    // credential, OS, icon and flags are reused.
                    MonitoringTarget? storedGuest = cluster.Children
                        .FirstOrDefault(child => child.IsProtectedClusterFolder
                            && string.Equals(child.Name, "Guests", StringComparison.OrdinalIgnoreCase))
                        ?.Children
                        ?.FirstOrDefault(child => string.Equals(
                            child.Name, guest.Name, StringComparison.OrdinalIgnoreCase));
                    // New guests inherit. HostCredentials uses the stored guest's own credential,
                    // SharedCredential looks up the stored credential name in the store, and any
                    // other policy falls back to the cluster credential.
                    CredentialPolicy policy = storedGuest?.CredentialPolicy ?? CredentialPolicy.Inherit;
                    TargetCredential? credential = policy switch
                    {
                        CredentialPolicy.HostCredentials => storedGuest?.Credential,
                        CredentialPolicy.SharedCredential => _keepass.FindCredential(storedGuest?.CredentialName),
                        _ => cluster.Credential
                    };
                    string host = !string.IsNullOrWhiteSpace(guest.ResolvedHostName)
                        ? guest.ResolvedHostName
                        : guest.IpAddresses.FirstOrDefault() ?? guest.Name;
                    string ownerHostName = ResolveClusterNodeHostName(cluster, guest.OwnerNode);
                    // Guests seen for the first time default to Windows and WindowsServer.
                    MonitoringTarget target = new(
                        guest.Name,
                        host,
                        TargetKind.Host,
                        credential,
                        guestPath,
                        null,
                        null,
                        storedGuest?.OperatingSystem ?? HostOperatingSystem.Windows,
                        storedGuest?.HostType ?? HostType.WindowsServer)
                    {
                        OwnerNode = ownerHostName,
                        VirtualMachineState = guest.State,
                        CredentialPolicy = policy,
                        CredentialName = string.IsNullOrWhiteSpace(storedGuest?.CredentialName)
                            ? null : storedGuest.CredentialName,
                        Description = storedGuest?.Description ?? string.Empty,
                        PingMonitorEnabled = storedGuest?.PingMonitorEnabled ?? false,
                        LivePerformanceCountersEnabled = storedGuest?.LivePerformanceCountersEnabled ?? false,
                        GatewayName = storedGuest?.GatewayName
                    };
                    if (_keepass.IsOpen)
                    {
                        // Settings are loaded and their existence checked before the upsert, so
                        // the check reflects the state before this run.
                        ConnectionSettings guestConnectionSettings =
                            _keepass.LoadConnectionSettings(guestPath, guest.Name);
                        bool hasGuestConnectionSettings =
                            _keepass.HasConnectionSettings(guestPath, guest.Name);
                        _keepass.UpsertTarget(
                            guestPath,
                            guest.Name,
                            TargetKind.Host,
                            target.CredentialName,
                            target.GatewayName,
                            target.OperatingSystem,
                            target.HostType,
                            policy == CredentialPolicy.HostCredentials ? credential?.UserName : null,
                            policy == CredentialPolicy.HostCredentials ? credential?.GetPlainText() : null,
                            host,
                            policy,
                            storedGuest?.Icon,
                            ownerHostName,
                            guest.State);

                        // Only guests with no saved connection settings get HyperVConsole as their
                        // connection type; existing settings are left unchanged.
                        if (!hasGuestConnectionSettings)
                        {
                            guestConnectionSettings.ConnectionType = ConnectionType.HyperVConsole;
                            _keepass.SaveConnectionSettings(guestPath, guest.Name, guestConnectionSettings);
                        }
                    }
                    guestTargets.Add(target);
                }
            }

            // The folder is replaced only when guest discovery succeeded; on failure guestTargets
            // is empty and the old guest list stays visible.
            if (guestMessage is null)
            {
                guestFolder.Children.Clear();
                foreach (MonitoringTarget child in guestTargets)
                {
                    guestFolder.Children.Add(child);
                }
            }
            // Because && binds tighter than ||, this is true when the Nodes or Guests folder is
            // selected, or when the selection (or the cluster itself if nothing is selected)
            // belongs to this cluster.
            if (ReferenceEquals(_selectedTarget, nodesFolder)
                || ReferenceEquals(_selectedTarget, guestFolder)
                || FindClusterForTarget(_selectedTarget ?? cluster) is { } selectedCluster
                && ReferenceEquals(selectedCluster, cluster))
            {
                // An inventory folder selection is shown as itself; any other selection shows the
                // cluster-level inventory.
                MonitoringTarget inventoryTarget = _selectedTarget is not null
                    && IsClusterInventoryFolder(_selectedTarget) ? _selectedTarget : cluster;
                UpdateClusterInventory(inventoryTarget);
                if (IsClusterInventoryFolder(inventoryTarget))
                {
                    RefreshClusterInventoryDetailsAsync(inventoryTarget);
                }
            }
            // Guest inventory details are refreshed whatever is selected, like the node details
            // above.
            RefreshClusterInventoryDetailsAsync(guestFolder);
            RefreshAsync();
            if (guestMessage is null)
            {
                RecordMonitoringEvent(cluster, "Guest discovery", "Recovered",
                    $"Retrieved {guests.Count} guest(s).");
            }
            // Forces the tree to lay out now, so it reflects the rebuilt folders.
            TargetsTree.UpdateLayout();
        }
        catch (Exception ex)
        {
            // Chooses the event wording below: with no children there is nothing saved to fall
            // back on.
            bool hadSavedChildren = cluster.Children.Count > 0;
            // Skips this when protected folders already exist. Otherwise every current child, such
            // as nodes loaded from storage, is moved under a new Nodes folder so the cluster keeps
            // the same two-folder shape as a successful run.
            if (!cluster.Children.Any(child => child.IsProtectedClusterFolder))
            {
                MonitoringTarget[] savedChildren = cluster.Children.ToArray();
                string[] clusterPath = cluster.ParentPath.Append(cluster.Name).ToArray();
                MonitoringTarget savedNodesFolder =
                    new("Nodes", cluster.ComputerName, TargetKind.Group, cluster.Credential, clusterPath, null, null)
                    {
                        IsProtectedClusterFolder = true
                    };
                foreach (MonitoringTarget child in savedChildren)
                {
                    savedNodesFolder.Children.Add(child);
                }

                cluster.Children.Clear();
                cluster.Children.Add(savedNodesFolder);
                cluster.Children.Add(new MonitoringTarget("Guests", cluster.ComputerName, TargetKind.Group,
                    cluster.Credential, clusterPath, null, null)
                {
                    IsProtectedClusterFolder = true
                });
            }

            // Stored under the same key that the start of the next attempt removes.
            _clusterDiscoveryErrors[GetTerminalSessionKey(cluster)] = ex.Message;
            RecordMonitoringEvent(cluster, "Cluster discovery", "Failed",
                !hadSavedChildren
                    ? $"Cannot connect to cluster '{cluster.Name}'. {ex.Message}"
                    : $"Cannot refresh cluster '{cluster.Name}'; using saved nodes. {ex.Message}");
        }
    }
}
