/*
 * Reacts to a change of selection in the target tree. It shows, hides and selects right-pane tabs,
 * and loads forms for one of three cases: no selection, a group folder, or a single node. Static
 * helpers classify targets by HostType and by "Nodes" or "Guests" segments in ParentPath, and
 * those segments are also used to find the owning cluster and rebuild the inventory grid. Subnet
 * scanning runs one scan at a time, tracked through _scanningSubnet and _subnetScanCancellation,
 * and each subnet's last status message is kept so it reappears when that subnet is selected
 * again. Monitoring events are stored per terminal session key, newest first, capped at 100, and
 * repeats are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorneRo.Models;
using WpfVisibility = System.Windows.Visibility;

namespace LorneRo
{
    public partial class MainWindow : System.Windows.Window
    {
        private void TargetSelected(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            // Incremented on every selection change, before any early return, so even a null or
            // Docker inventory selection changes the counter.
            _remoteFilesRequestVersion++;
            _selectedTarget = e.NewValue as MonitoringTarget;

            // When SelectDockerInventory returns true, the rest of the handling is skipped, but
            // _selectedTarget has already been replaced.
            if (SelectDockerInventory(_selectedTarget))
            {
                return;
            }

            // Both helpers handle null and group selections themselves, so they run before the
            // branches below.
            UpdateMonitoringEventsVisibility();
            RefreshMonitoringEvents();

            // Hidden by default here; only the group branch can make it visible again.
            SubnetHostsTabItem.Visibility = WpfVisibility.Collapsed;

            // With nothing selected, every target-specific view is emptied and the Connect button
            // is disabled.
            if (_selectedTarget == null)
            {
                SubnetHostsGrid.ItemsSource = null;
                FilesTabItem.Visibility = WpfVisibility.Collapsed;
                RemoteFilesList.ItemsSource = null;
                RemoteFilesStatusText.Text = string.Empty;
                ClusterListTabItem.Visibility = WpfVisibility.Collapsed;
                _clusterInventoryRows.Clear();
                // If the tab being hidden is the active one, Properties is selected instead, so a
                // collapsed tab is never left active.
                if (RightPaneTabControl.SelectedItem == FilesTabItem || RightPaneTabControl.SelectedItem == ClusterListTabItem)
                {
                    RightPaneTabControl.SelectedItem = PropertiesTabItem;
                }
                UpdatePerformanceTabVisibility();
                TerminalTargetText.Text = string.Empty;
                TerminalStatusText.Text = string.Empty;
                ConnectButton.Content = "Connect";
                ConnectButton.IsEnabled = false;
                RdsOptionsPanel.IsEnabled = false;
                HideTerminalSessions();
                SessionsTargetText.Text = string.Empty;
                SessionsStatusText.Text = string.Empty;
                _sessionRows.Clear();
                return;
            }

            // Groups have no terminal, sessions, performance or connection settings, so those tabs
            // are collapsed and only general settings are loaded.
            if (_selectedTarget.IsGroup)
            {
                MonitoringEventsTabItem.Visibility = WpfVisibility.Collapsed;
                RightPaneTabControl.SelectedItem = PropertiesTabItem;
                FilesTabItem.Visibility = WpfVisibility.Collapsed;
                RemoteFilesList.ItemsSource = null;
                RemoteFilesStatusText.Text = string.Empty;
                TerminalTabItem.Visibility = WpfVisibility.Collapsed;
                SessionsTabItem.Visibility = WpfVisibility.Collapsed;
                PerformanceTabItem.Visibility = WpfVisibility.Collapsed;
                PropertiesConnectionTabItem.Visibility = WpfVisibility.Collapsed;
                // A subnet's host list wins over the cluster list when choosing the active tab. A
                // Nodes or Guests folder shows the cluster list, and any other group falls back to
                // Properties only if one of those two tabs was active.
                var subnetTab = _selectedTarget.IsSubnet;
                SubnetHostsTabItem.Visibility = subnetTab
                    ? WpfVisibility.Visible
                    : WpfVisibility.Collapsed;
                RefreshSubnetHosts(_selectedTarget);

                var clusterTab = IsClusterInventoryFolder(_selectedTarget);
                ClusterListTabItem.Visibility = clusterTab
                    ? WpfVisibility.Visible
                    : WpfVisibility.Collapsed;
                if (subnetTab)
                {
                    RightPaneTabControl.SelectedItem = SubnetHostsTabItem;
                }
                else if (clusterTab)
                {
                    RightPaneTabControl.SelectedItem = ClusterListTabItem;
                }
                else if (RightPaneTabControl.SelectedItem == ClusterListTabItem ||
                         RightPaneTabControl.SelectedItem == SubnetHostsTabItem)
                {
                    RightPaneTabControl.SelectedItem = PropertiesTabItem;
                }
                PropertiesSubTabControl.SelectedIndex = 0;
                LoadGeneralSettingsIntoForm(_selectedTarget);
                SelectedTargetText.Text = _selectedTarget.Name + " (group)";
                TerminalTargetText.Text = _selectedTarget.Name + " (group)";
                TerminalStatusText.Text = "Groups do not have terminal sessions.";
                ConnectButton.Content = "Connect";
                ConnectButton.IsEnabled = false;
                _metricRows.Clear();
                RdsOptionsPanel.IsEnabled = false;
                HideTerminalSessions();
                SessionsTargetText.Text = _selectedTarget.Name;
                SessionsStatusText.Text = "Groups do not have sessions.";
                _sessionRows.Clear();
                // A Nodes or Guests folder is listed from itself, showing only its own kind of
                // rows. Any other group uses its enclosing cluster, found by path, which can be
                // null and then leaves the grid empty.
                UpdateClusterInventory(IsClusterInventoryFolder(_selectedTarget)
                    ? _selectedTarget
                    : FindClusterForTarget(_selectedTarget));
                RefreshClusterInventoryDetailsAsync(_selectedTarget);
            }
            else
            {
                PropertiesSubTabControl.SelectedIndex = 0;
                // A website node loses the events, terminal and sessions tabs but keeps the
                // connection sub-tab. An application node loses all four.
                var isApplicationNode = _selectedTarget.NodeType == NodeType.Application;
                var isWebsiteNode = _selectedTarget.NodeType == NodeType.Website;
                // Application and website nodes hide events, terminal and sessions. Only
                // application nodes also hide the connection sub-tab under Properties.
                MonitoringEventsTabItem.Visibility = (isApplicationNode || isWebsiteNode)
                    ? WpfVisibility.Collapsed
                    : WpfVisibility.Visible;
                TerminalTabItem.Visibility = (isApplicationNode || isWebsiteNode)
                    ? WpfVisibility.Collapsed
                    : WpfVisibility.Visible;
                // When the file explorer is disabled and the Files tab was active, Properties is
                // selected so the hidden tab is not left showing.
                FilesTabItem.Visibility = _selectedTarget.EnableFileExplorer
                    ? WpfVisibility.Visible
                    : WpfVisibility.Collapsed;
                if (_selectedTarget.EnableFileExplorer)
                {
                    UpdateRemoteFilesLocation(_selectedTarget);
                }
                else if (RightPaneTabControl.SelectedItem == FilesTabItem)
                {
                    RightPaneTabControl.SelectedItem = PropertiesTabItem;
                }
                SessionsTabItem.Visibility = (isApplicationNode || isWebsiteNode)
                    ? WpfVisibility.Collapsed
                    : WpfVisibility.Visible;
                UpdatePerformanceTabVisibility();
                PropertiesConnectionTabItem.Visibility = isApplicationNode
                    ? WpfVisibility.Collapsed
                    : WpfVisibility.Visible;
                // For example, moving from a server on the Terminal tab to an application node
                // switches the pane to Properties, because Terminal has just been collapsed.
                if ((isApplicationNode || isWebsiteNode) &&
                    (RightPaneTabControl.SelectedItem == TerminalTabItem ||
                     RightPaneTabControl.SelectedItem == SessionsTabItem ||
                     RightPaneTabControl.SelectedItem == MonitoringEventsTabItem))
                {
                    RightPaneTabControl.SelectedItem = PropertiesTabItem;
                }
                if (isApplicationNode && PropertiesSubTabControl.SelectedItem == PropertiesConnectionTabItem)
                {
                    PropertiesSubTabControl.SelectedIndex = 0;
                }
                // Looked up before the tab changes below; it is used later to fill the inventory
                // grid for ordinary nodes.
                var cluster = FindClusterForTarget(_selectedTarget);
                // Cluster summary is shown through Inventory, so never expose the duplicate tab.
                ClusterListTabItem.Visibility = WpfVisibility.Collapsed;
                if (RightPaneTabControl.SelectedItem == ClusterListTabItem ||
                    RightPaneTabControl.SelectedItem == SubnetHostsTabItem)
                {
                    RightPaneTabControl.SelectedItem = PropertiesTabItem;
                }
                // A target that is itself a cluster is labelled as a cluster summary. The cluster
                // list tab stays hidden for any single node.
                SelectedTargetText.Text = _selectedTarget.IsCluster
                    ? _selectedTarget.Name + " (cluster summary)"
                    : _selectedTarget.Name;
                TerminalTargetText.Text = _selectedTarget.Name;
                ConnectButton.IsEnabled = true;
                RdsOptionsPanel.IsEnabled = true;
                TerminalStatusText.Text = "No active session for " + _selectedTarget.Name + ".";
                // The current snapshot is shown first; CollectAndApplySnapshotAsync is then
                // started without being awaited.
                ShowSnapshot(_selectedTarget);
                CollectAndApplySnapshotAsync(_selectedTarget);
                // While _connectingFromFavorite is set, the connection form is left as it is
                // rather than reloaded from the target.
                if (!_connectingFromFavorite)
                {
                    LoadConnectionSettingsIntoForm(_selectedTarget);
                }
                LoadGeneralSettingsIntoForm(_selectedTarget);
                ShowTerminalSession(_selectedTarget);
                SessionsTargetText.Text = _selectedTarget.Name;
                SessionsStatusText.Text = "Sessions are queried automatically when this tab is active.";
                _sessionRows.Clear();
                // A cluster target is its own cluster, because FindClusterForTarget returns it
                // unchanged.
                UpdateClusterInventory(IsClusterInventoryFolder(_selectedTarget)
                    ? _selectedTarget
                    : cluster);
                RefreshClusterInventoryDetailsAsync(_selectedTarget);
                // Only the tab that is currently active triggers a query; the others wait until
                // they are opened.
                if (RightPaneTabControl.SelectedItem == SessionsTabItem)
                {
                    RefreshSessionsAsync(_selectedTarget);
                }
                else if (RightPaneTabControl.SelectedItem == FilesTabItem)
                {
                    RefreshRemoteFilesAsync();
                }
            }
        }
        /// <summary>
        /// True for a Hyper-V host node that is neither a group nor a cluster and has no "Nodes" or
        /// "Guests" segment in its path. For example, ParentPath ["Lab"] gives true, while ["Lab",
        /// "Cluster1", "Nodes"] gives false.
        /// </summary>
        private static bool IsStandaloneHyperVHost(MonitoringTarget target)
        {
            return !target.IsGroup &&
                   !target.IsCluster &&
                   target.HostType == HostType.HyperVHostNode &&
                   !target.ParentPath.Any(segment =>
                       string.Equals(segment, "Nodes", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(segment, "Guests", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same path test as the Hyper-V version, but without the IsCluster check.
        /// </summary>
        private static bool IsStandaloneProxmoxHost(MonitoringTarget target)
        {
            return !target.IsGroup &&
                   target.HostType == HostType.ProxmoxVEHostNode &&
                   !target.ParentPath.Any(segment =>
                       string.Equals(segment, "Nodes", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(segment, "Guests", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A target counts as a cluster if it is flagged as one or its HostType is a Hyper-V or
        /// Proxmox VE cluster.
        /// </summary>
        private static bool IsClusterTarget(MonitoringTarget target)
        {
            return target.IsCluster ||
                   (target.HostType is HostType.HyperVCluster or HostType.ProxmoxVECluster);
        }

        private static bool IsProxmoxTarget(MonitoringTarget target)
        {
            return target.HostType is HostType.ProxmoxVECluster
                or HostType.ProxmoxVEHostNode
                or HostType.ProxmoxVEGuest;
        }

        /// <summary>
        /// Matches any group named "Nodes" or "Guests", ignoring case, wherever it sits in the
        /// tree.
        /// </summary>
        private static bool IsClusterInventoryFolder(MonitoringTarget target)
        {
            return target.IsGroup &&
                   (string.Equals(target.Name, "Nodes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(target.Name, "Guests", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the target itself when it is a cluster. Otherwise it takes the path up to the
        /// first "Nodes" or "Guests" segment. For example, ["DC", "ClusterA", "Guests"] looks up
        /// ["DC", "ClusterA"]. With no such segment it returns null, and the target found by path
        /// is not checked to be a cluster.
        /// </summary>
        private MonitoringTarget FindClusterForTarget(MonitoringTarget target)
        {
            if (IsClusterTarget(target))
            {
                return target;
            }

            // When nothing matches, FirstOrDefault returns a default tuple whose value is null,
            // which the check below depends on.
            var segment = target.ParentPath.Select((value, index) => (value, index))
                .FirstOrDefault(item =>
                    string.Equals(item.value, "Nodes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.value, "Guests", StringComparison.OrdinalIgnoreCase));

            return segment.value == null
                ? null
                : FindTargetByPath(target.ParentPath.Take(segment.index).ToArray());
        }

        /// <summary>
        /// Uses the same path lookup as FindClusterForTarget, but stops at a Proxmox VE cluster or
        /// a standalone Proxmox host instead of at any cluster type.
        /// </summary>
        private MonitoringTarget FindProxmoxApiTarget(MonitoringTarget target)
        {
            if (target.HostType == HostType.ProxmoxVECluster || IsStandaloneProxmoxHost(target))
            {
                return target;
            }

            var segment = target.ParentPath.Select((value, index) => (value, index))
                .FirstOrDefault(item =>
                    string.Equals(item.value, "Nodes", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.value, "Guests", StringComparison.OrdinalIgnoreCase));

            return segment.value == null
                ? null
                : FindTargetByPath(target.ParentPath.Take(segment.index).ToArray());
        }

        /// <summary>
        /// Rebuilds the inventory rows from scratch for a cluster, a Nodes or Guests folder, or
        /// null. The column layout is adjusted before the null check, so it is reset even when the
        /// grid ends up empty.
        /// </summary>
        private void UpdateClusterInventory(MonitoringTarget cluster)
        {
            _clusterInventoryRows.Clear();

            // The column is found by its exact header text; if the header is renamed, the
            // visibility step is silently skipped.
            var ownerColumn = ClusterInventoryGrid.Columns.FirstOrDefault(column =>
                string.Equals(column.Header?.ToString(), "Owner node", StringComparison.Ordinal));
            if (ownerColumn != null)
            {
                // The owner column is visible for a cluster or a Guests folder, and hidden for a
                // Nodes folder or no cluster.
                ownerColumn.Visibility = cluster != null &&
                                         (!IsClusterInventoryFolder(cluster) ||
                                          string.Equals(cluster.Name, "Guests", StringComparison.OrdinalIgnoreCase))
                    ? WpfVisibility.Visible
                    : WpfVisibility.Collapsed;
            }

            // Only a Guests folder counts as guest-only; a whole cluster keeps the host-style
            // memory headers.
            var guestOnly = cluster != null &&
                            IsClusterInventoryFolder(cluster) &&
                            string.Equals(cluster.Name, "Guests", StringComparison.OrdinalIgnoreCase);
            InventoryTotalMemoryColumn.Header = guestOnly ? "Assigned RAM" : "Total RAM";
            InventoryUsedMemoryColumn.Header = guestOnly ? "Used RAM (guest)" : "Used RAM";

            if (cluster == null)
            {
                return;
            }

            var isInventoryFolder = IsClusterInventoryFolder(cluster);
            // A cluster shows both nodes and guests; a Nodes folder shows only nodes, and a Guests
            // folder only guests.
            var showNodes = !isInventoryFolder || string.Equals(cluster.Name, "Nodes", StringComparison.OrdinalIgnoreCase);
            var showGuests = !isInventoryFolder || string.Equals(cluster.Name, "Guests", StringComparison.OrdinalIgnoreCase);
            // A folder is its own source of rows; for a cluster, the child named "Nodes" or
            // "Guests" is used if it exists.
            var nodesFolder = isInventoryFolder
                ? cluster
                : cluster.Children.FirstOrDefault(child =>
                      string.Equals(child.Name, "Nodes", StringComparison.OrdinalIgnoreCase));
            var guestsFolder = isInventoryFolder
                ? cluster
                : cluster.Children.FirstOrDefault(child =>
                      string.Equals(child.Name, "Guests", StringComparison.OrdinalIgnoreCase));

            if (showNodes)
            {
                // A missing folder gives an empty sequence, so no rows are added.
                foreach (var node in nodesFolder?.Children ?? [])
                {
                    _clusterInventoryRows.Add(CreateClusterInventoryRow(node, "Node"));
                }
            }

            if (showGuests)
            {
                foreach (var guest in guestsFolder?.Children ?? [])
                {
                    _clusterInventoryRows.Add(CreateClusterInventoryRow(guest, "VM guest"));
                }
            }
        }

        private void RefreshSubnetHosts(MonitoringTarget subnet)
        {
            // Lists only Host-kind children, sorted by name using the current culture and ignoring
            // case. The array is a snapshot, so hosts added later need another call, as
            // ScanSubnetClick makes after a scan.
            SubnetHostsGrid.ItemsSource = subnet.Children
                .Where(child => child.Kind == TargetKind.Host)
                .OrderBy(child => child.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Any group can be given a CIDR, which makes it a subnet; only a subnet can be scanned.
        /// </summary>
        private void LoadSubnetProperties(MonitoringTarget target)
        {
            // The panel appears for any group. Scan is enabled only for a subnet while no scan is
            // running anywhere, and Cancel only for the subnet currently being scanned.
            SubnetPropertiesPanel.Visibility = target.IsGroup ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            SubnetCidrBox.Text = target.SubnetCidr ?? string.Empty;
            SubnetScanStatusText.Text = _subnetScanMessages.GetValueOrDefault(target) ?? string.Empty;
            ScanSubnetButton.IsEnabled = target.IsSubnet && _scanningSubnet is null;
            CancelSubnetScanButton.IsEnabled = ReferenceEquals(_scanningSubnet, target);
            DiscoveryDetailsText.Text = target.DiscoveryDetails;
            DiscoveryDetailsText.Visibility = target.DiscoveryInfo is null ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        }

        /// <summary>
        /// Wired to the Scan button and the node menu; the menu item carries its subnet. Live
        /// addresses become hosts under the subnet, or refresh the host already there, and are
        /// stored with their discovery data.
        /// </summary>
        private async void ScanSubnetClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // A menu item's DataContext names the subnet directly; the Scan button has none and
            // falls back to the current selection.
            var subnet = (sender as System.Windows.FrameworkElement)?.DataContext as MonitoringTarget ?? _selectedTarget;
            // Only one scan can run at a time across all subnets, so a second request is ignored.
            if (subnet is not { IsSubnet: true } || _scanningSubnet is not null)
            {
                return;
            }

            if (!IpSubnet.TryParse(subnet.SubnetCidr, out var range, out var error))
            {
                ShowSubnetScanMessage(subnet, error);
                return;
            }

            // Linked to _pollingCancellation, so cancelling polling also ends the scan. The source
            // is disposed when the method returns, after the finally block has cleared the fields
            // that point to it.
            using var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(_pollingCancellation.Token);
            _scanningSubnet = subnet;
            _subnetScanCancellation = cancellation;
            ShowSubnetScanMessage(subnet, $"Scanning {range}...");
            try
            {
                // Each progress report overwrites the subnet's stored message, for example
                // "Scanning <range>: 12 of 254 address(es)...".
                var found = await _subnetDiscovery.ScanAsync(range!, new Progress<(int Done, int Total)>(progress =>
                    ShowSubnetScanMessage(subnet, $"Scanning {range}: {progress.Done} of {progress.Total} address(es)...")), cancellation.Token);
                // New hosts are placed under the subnet, whose own path is its ParentPath followed
                // by its name.
                var subnetPath = subnet.ParentPath.Append(subnet.Name).ToArray();
                var hosts = new List<MonitoringTarget>();
                foreach (var info in found)
                {
                    // An existing host matches either by its stored discovery address or by a
                    // HostName equal to the address, so a rescan does not create duplicates.
                    var host = subnet.Children.FirstOrDefault(child => !child.IsGroup &&
                        (child.DiscoveryInfo?.Address == info.Address || string.Equals(child.HostName, info.Address, StringComparison.OrdinalIgnoreCase)));
                    if (host is null)
                    {
                        // The resolved name is used unless IsNameTaken reports it among the
                        // siblings; otherwise the bare address becomes the name.
                        var name = info.ResolvedHostName is { } resolved && !IsNameTaken(subnet.Children, resolved) ? resolved : info.Address;
                        host = new MonitoringTarget(name, info.Address, TargetKind.Host, subnet.Credential, subnetPath,
                            operatingSystem: HostOperatingSystem.Other, hostType: HostType.Generic);
                        subnet.Children.Add(host);
                    }

                    // New and existing hosts alike get fresh discovery data and a last-seen time,
                    // and all of them are passed on for saving.
                    host.DiscoveryInfo = info;
                    host.LastSeenAtUtc = info.LastSeen;
                    hosts.Add(host);
                }

                // When _keepass is not open, discovered hosts exist only in memory.
                if (_keepass.IsOpen)
                {
                    _keepass.SaveDiscoveredHosts(subnetPath, hosts);
                }

                ShowSubnetScanMessage(subnet, $"Found {found.Count} live host(s) in {range} at {DateTime.Now:g}.");
            }
            catch (OperationCanceledException)
            {
                ShowSubnetScanMessage(subnet, $"Scan of {range} cancelled.");
            }
            catch (Exception ex)
            {
                ShowSubnetScanMessage(subnet, $"Scan of {range} failed: {ex.Message}");
            }
            finally
            {
                // Cleared before the UI refresh below, so LoadSubnetProperties sees no scan
                // running and enables Scan again.
                _scanningSubnet = null;
                _subnetScanCancellation = null;
            }

            if (ReferenceEquals(_selectedTarget, subnet))
            {
                RefreshSubnetHosts(subnet);
            }

            // The Scan button of whichever group is on screen is usable again.
            if (_selectedTarget is { IsGroup: true } shown)
            {
                LoadSubnetProperties(shown);
            }
        }

        /// <summary>
        /// Does nothing when no scan is running.
        /// </summary>
        private void CancelSubnetScanClick(object sender, System.Windows.RoutedEventArgs e) => _subnetScanCancellation?.Cancel();

        /// <summary>
        /// The message is always stored and shown in the status bar. The subnet panel and its
        /// buttons are updated only when that subnet is the current selection.
        /// </summary>
        private void ShowSubnetScanMessage(MonitoringTarget subnet, string message)
        {
            _subnetScanMessages[subnet] = message;
            StatusText.Text = message;
            if (ReferenceEquals(_selectedTarget, subnet))
            {
                SubnetScanStatusText.Text = message;
                ScanSubnetButton.IsEnabled = _scanningSubnet is null;
                CancelSubnetScanButton.IsEnabled = ReferenceEquals(_scanningSubnet, subnet);
            }
        }

        private void UpdateMonitoringEventsVisibility()
        {
            // Visible only for a selected node that is not an application or website, matching the
            // rule used in TargetSelected.
            MonitoringEventsTabItem.Visibility = _selectedTarget is not null &&
                                                !_selectedTarget.IsGroup &&
                                                _selectedTarget.NodeType is not (NodeType.Application or NodeType.Website)
                ? WpfVisibility.Visible
                : WpfVisibility.Collapsed;
            if (MonitoringEventsTabItem.Visibility == WpfVisibility.Collapsed &&
                RightPaneTabControl.SelectedItem == MonitoringEventsTabItem)
            {
                RightPaneTabControl.SelectedItem = PropertiesTabItem;
            }
        }

        private void RefreshMonitoringEvents()
        {
            // The rows are always emptied first, so a null or group selection leaves an empty
            // list.
            _monitoringEventRows.Clear();

            if (_selectedTarget == null || _selectedTarget.IsGroup)
            {
                MonitoringEventsTargetText.Text = string.Empty;
                return;
            }

            MonitoringEventsTargetText.Text = _selectedTarget.Name;
            // Events are keyed by GetTerminalSessionKey, so targets that share a key share one
            // list, shown newest first.
            if (_monitoringEvents.TryGetValue(GetTerminalSessionKey(_selectedTarget), out var events))
            {
                foreach (var item in events.OrderByDescending(item => item.Timestamp))
                {
                    _monitoringEventRows.Add(item);
                }
            }
        }

        private void RecordMonitoringEvent(
            MonitoringTarget target,
            string source,
            string status,
            string details)
        {
            // The list for a key is created on first use and kept in _monitoringEvents from then
            // on.
            var key = GetTerminalSessionKey(target);
            if (!_monitoringEvents.TryGetValue(key, out var events))
            {
                events = new List<MonitoringEventRow>();
                _monitoringEvents[key] = events;
            }

            // New events go in at index 0, so the first match for a source is its latest one. A
            // repeat is skipped when the status matches ignoring case and the details match
            // exactly. For example, "Up" after "up" with the same details adds nothing.
            var latest = events.FirstOrDefault(item =>
                string.Equals(item.Source, source, StringComparison.OrdinalIgnoreCase));
            if (latest != null &&
                string.Equals(latest.Status, status, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(latest.Details, details, StringComparison.Ordinal))
            {
                return;
            }

            events.Insert(0, new MonitoringEventRow(DateTime.Now, source, status, details));
            // With 101 entries, one is removed at index 100, dropping the oldest.
            if (events.Count > 100)
            {
                events.RemoveRange(100, events.Count - 100);
            }

            // The visible list is rebuilt only when the event belongs to the target on screen.
            if (ReferenceEquals(_selectedTarget, target))
            {
                RefreshMonitoringEvents();
            }
        }
    }
}
