/*
 * Rebuilds a monitored cluster's node and guest tree from a fresh discovery, and opens a Hyper-V
 * console for a selected guest. RefreshProxmoxClusterTreeAsync asks the API service for nodes and
 * rebuilds the protected Nodes and Guests groups. It writes each node to the vault in one save
 * batch, then fills the guests and records the outcome in _clusterDiscoveryErrors and the
 * monitoring events. LaunchHyperVConsoleClick resolves the guest's owner node and a credential,
 * then opens the console in one of three ways. It uses the external viewer when configured and
 * found, a separate window when a management credential applies, or the embedded control
 * otherwise. Both methods index shared per-target state by the terminal session key.
 */
using LorneRo.Controls;
using System.Net.Http;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Any failure before guest discovery reaches the outer catch and is stored as the
        /// cluster's error. A guest failure alone keeps the freshly found nodes and is stored as a
        /// partial error.
        /// </summary>
        private async Task RefreshProxmoxClusterTreeAsync(MonitoringTarget cluster)
        {
            if (!CanMonitorTarget(cluster)) return;
            var terminalSessionKey = GetTerminalSessionKey(cluster);
            // Clears the previous error first so a successful run leaves no stale entry; both
            // failure paths write it back.
            _clusterDiscoveryErrors.Remove(terminalSessionKey);
            try
            {
                RefreshEffectiveCredential(cluster);
                var nodes = await _proxmoxApiService.DiscoverNodesAsync(
                    cluster, _pollingCancellation.Token);
                // The target may have stopped being monitorable while discovery was awaited; in
                // that case the tree is left untouched.
                if (!CanMonitorTarget(cluster)) return;
                // Throwing here, before the Nodes group is cleared, keeps the existing tree when
                // the API reports no nodes.
                if (nodes.Count == 0)
                    throw new InvalidOperationException(
                        "The Proxmox API returned no cluster nodes.");
                // Vault path of the cluster; for example, parent path [Sites, East] and name C1
                // give [Sites, East, C1], with Nodes and Guests beneath it.
                var clusterPath = cluster.ParentPath.Append(cluster.Name).ToArray();
                if (_keepass.IsOpen) _keepass.EnsureClusterFolders(clusterPath);
                // Reuses an existing Nodes group, matched ignoring case, so its place in the tree
                // is kept. A new group is marked protected and takes the cluster's host name and
                // credential.
                var nodesGroup = cluster.Children.FirstOrDefault(child =>
                    child.IsGroup && string.Equals(child.Name, "Nodes",
                        StringComparison.OrdinalIgnoreCase))
                    ?? new MonitoringTarget("Nodes", cluster.ComputerName,
                        TargetKind.Group, cluster.Credential, clusterPath)
                    { IsProtectedClusterFolder = true };
                var guestsGroup = cluster.Children.FirstOrDefault(child =>
                    child.IsGroup && string.Equals(child.Name, "Guests",
                        StringComparison.OrdinalIgnoreCase))
                    ?? new MonitoringTarget("Guests", cluster.ComputerName,
                        TargetKind.Group, cluster.Credential, clusterPath)
                    { IsProtectedClusterFolder = true };
                var nodePath = clusterPath.Append("Nodes").ToArray();
                // Snapshot of the old nodes by name, taken before the clear, so user-set
                // description and monitor toggles carry over. ToDictionary throws if two children
                // differ only in case.
                var existingNodes = nodesGroup.Children.ToDictionary(node => node.Name,
                    StringComparer.OrdinalIgnoreCase);
                // Clearing and re-adding drops nodes the API no longer reports from the tree;
                // their vault entries are not removed here.
                nodesGroup.Children.Clear();
                // One batched persist for all node upserts instead of one per node.
                using (var nodeSaveBatch = _keepass.IsOpen
                    ? _keepass.BeginSaveBatch() : null)
                {
                    foreach (var node in nodes)
                    {
                        // existingNode stays null for a new node, giving an empty description and
                        // both monitors off.
                        existingNodes.TryGetValue(node.Name, out var existingNode);
                        // The address falls back to the node name when the API gives none. Each
                        // node takes the cluster's credential and certificate setting.
                        var proxmoxNode = new MonitoringTarget(node.Name,
                            node.Address ?? node.Name, TargetKind.Host, cluster.Credential,
                            nodePath, null, null, HostOperatingSystem.Other,
                            HostType.ProxmoxVEHostNode) {
                            OwnerNode = node.Name, Status = node.Status,
                            Description = existingNode?.Description ?? string.Empty,
                            PingMonitorEnabled = existingNode?.PingMonitorEnabled == true,
                            LivePerformanceCountersEnabled =
                                existingNode?.LivePerformanceCountersEnabled == true,
                            AllowUntrustedCertificate = cluster.AllowUntrustedCertificate
                        };
                        // Nodes are written to the vault only while it is open; otherwise they
                        // exist only in the tree.
                        if (_keepass.IsOpen)
                            _keepass.UpsertTarget(nodePath, proxmoxNode.Name,
                                TargetKind.Host, null, null,
                                proxmoxNode.OperatingSystem, proxmoxNode.HostType,
                                null, null,
                                proxmoxNode.ComputerName, proxmoxNode.CredentialPolicy,
                                ownerNode: proxmoxNode.OwnerNode,
                                allowUntrustedCertificate: proxmoxNode.AllowUntrustedCertificate);
                        nodesGroup.Children.Add(proxmoxNode);
                    }
                }
                // The first discovered node becomes the owner node only when none is set, so an
                // existing choice is kept.
                if (cluster.OwnerNode is null) cluster.OwnerNode = nodes[0].Name;
                PersistProxmoxTarget(cluster);
                // Groups are added only when new, so reused groups are not duplicated.
                if (!cluster.Children.Contains(nodesGroup))
                    cluster.Children.Add(nodesGroup);
                if (!cluster.Children.Contains(guestsGroup))
                    cluster.Children.Add(guestsGroup);
                // The inventory view is refreshed immediately only if Nodes is selected. The
                // detail refresh is not awaited, so its outcome does not affect this method.
                if (ReferenceEquals(_selectedTarget, nodesGroup)) UpdateClusterInventory(nodesGroup);
                _ = RefreshClusterInventoryDetailsAsync(nodesGroup);
                RefreshAsync();
                string? guestError = null;
                try
                {
                    // Guests are discovered against the rebuilt node list. Failures are caught
                    // here so the nodes found above stay in the tree.
                    await RefreshProxmoxGuestsAsync(guestsGroup,
                        nodesGroup.Children.ToArray());
                }
                catch (Exception ex)
                {
                    guestError = ex.Message;
                    RecordMonitoringEvent(cluster, "Guest discovery", "Failed", ex.Message);
                }
                // Only an inventory of this cluster that is on screen is redrawn: a selected Nodes
                // or Guests folder shows its own rows, any other target of the cluster the whole.
                if (FindClusterForTarget(_selectedTarget ?? cluster) is { } selectedCluster && ReferenceEquals(selectedCluster, cluster))
                    UpdateClusterInventory(_selectedTarget is not null && IsClusterInventoryFolder(_selectedTarget) ? _selectedTarget : cluster);
                RefreshAsync();
                StatusText.Text = guestError is null
                    ? $"Discovered {nodes.Count} Proxmox node(s) and {guestsGroup.Children.Count} guest(s) in {cluster.Name}."
                    : $"Discovered {nodes.Count} Proxmox node(s) in {cluster.Name}; guests unavailable: {guestError}";
                // For example, 3 nodes with a guest error "timeout" report "Discovered 3 Proxmox
                // node(s) in C1; guests unavailable: timeout". The stored error then carries the
                // partial-discovery prefix.
                if (guestError is not null)
                {
                    _clusterDiscoveryErrors[terminalSessionKey] =
                        "nodes discovered, but guests unavailable: " + guestError;
                    RecordMonitoringEvent(cluster, "Guest discovery", "Failed", guestError);
                }
                else
                    RecordMonitoringEvent(cluster, "Guest discovery", "Recovered",
                        $"Retrieved {guestsGroup.Children.Count} guest(s).");
                // Forces a layout pass so the tree reflects the rebuilt children straight away.
                TargetsTree.UpdateLayout();
            }
            catch (Exception ex)
            {
                // The error is always stored for the cluster, but the status bar changes only when
                // the cluster itself is selected.
                _clusterDiscoveryErrors[terminalSessionKey] =
                    ex.Message;
                RecordMonitoringEvent(cluster, "Cluster discovery", "Failed", ex.Message);
                if (ReferenceEquals(_selectedTarget, cluster))
                    StatusText.Text = $"Cluster discovery failed for {cluster.Name}; see Monitoring events.";
            }
        }

        /// <summary>
        /// An async void handler: failures after the owner node is resolved are caught below and
        /// shown in the status text.
        /// </summary>
        private async void LaunchHyperVConsoleClick(object sender, RoutedEventArgs e)
        {
            var target = _selectedTarget;
            if (target is null || target.IsGroup || IsProxmoxTarget(target))
            {
                TerminalStatusText.Text = "Select a VM guest before launching a Hyper-V console.";
                return;
            }
            var ownerNode = ResolveClusterNodeHostNameFromTarget(target);
            if (string.IsNullOrWhiteSpace(ownerNode))
            {
                TerminalStatusText.Text = $"No Hyper-V owner node is available for {target.Name}.";
                return;
            }
            // This key indexes the embedded sessions, the VM cache and the error dictionary.
            var sessionKey = GetTerminalSessionKey(target);
            EmbeddedRdpControl? console = null;
            try
            {
                // When the guest sits in a Guests folder, the monitoring group is that folder's
                // parent; for example, path [C1, Guests] looks up [C1]. Otherwise there is none.
                var monitoringGroup = target.ParentPath.Count > 0 && string.Equals(
                    target.ParentPath[^1], "Guests", StringComparison.OrdinalIgnoreCase)
                    ? FindTargetByPath(target.ParentPath.Take(target.ParentPath.Count - 1).ToArray())
                    : null;
                // The credential comes from, in order: the node under the group's Nodes folder
                // whose name matches the owner node, then the group itself, then the guest.
                var credentialSource =
                    monitoringGroup?.Children.FirstOrDefault(child => child.IsGroup &&
                        string.Equals(child.Name, "Nodes", StringComparison.OrdinalIgnoreCase))
                    ?.Children.FirstOrDefault(node =>
                        HostNamesMatch(node.Name, ownerNode) || HostNamesMatch(node.ComputerName, ownerNode))
                    ?? monitoringGroup ?? target;
                if (monitoringGroup is not null) RefreshEffectiveCredential(monitoringGroup);
                RefreshEffectiveCredential(credentialSource);
                // A bare node target that inherits its credential delegates none of its own;
                // inherit the monitoring group's credential for such targets.
                var inheritGroupCredential =
                    credentialSource.CredentialPolicy == CredentialPolicy.Inherit
                    && monitoringGroup?.Credential is not null;
                var credential = inheritGroupCredential
                    ? monitoringGroup!.Credential
                    : credentialSource.Credential;
                // Reused by the later status messages to say which identity is used.
                var authenticationDescription = credential is null
                    ? "current Windows user (no credential delegation)"
                    : "management credentials from " + (inheritGroupCredential
                        ? monitoringGroup!.Name : credentialSource.Name);
                // The external viewer is used only when the setting is on and FindVmConnect
                // returns a path; otherwise the method falls through to the embedded path.
                if (_settings.UseVmConnectForHyperVConsole &&
                    HyperVConsoleProcessService.FindVmConnect() is { } vmConnectPath)
                {
                    // Uses the cached VM's name when known, else the guest's own name.
                    var vmName = _virtualMachines.TryGetValue(sessionKey, out var cachedVm)
                        ? cachedVm.Inventory.Name : target.Name;
                    // Runs on a worker thread so the UI stays responsive while the viewer session
                    // is handled.
                    await Task.Run(() => HyperVConsoleProcessService.LaunchVmConnect(vmConnectPath,
                        HyperVConsoleProcessService.CreateHyperVSession(ownerNode, vmName, credential)));
                    // Tears down any embedded session for this guest and redraws the favourite
                    // tiles so none still shows it.
                    RemoveEmbeddedTerminalSession(sessionKey);
                    RefreshFavoriteGridTiles();
                    // After the await, panels and status change only if this guest is still
                    // selected.
                    if (ReferenceEquals(_selectedTarget, target))
                    {
                        TerminalEmbedBorder.Visibility = Visibility.Collapsed;
                        UpdateConnectButton(target);
                        TerminalStatusText.Text =
                            $"VMConnect launched for {vmName} on {ownerNode} using {(credential is null ? "the current Windows user" : "management credentials from " + (inheritGroupCredential ? monitoringGroup!.Name : credentialSource.Name))}.";
                    }
                    return;
                }
                // Drops any earlier embedded session for the key first, since the Add below throws
                // on an existing key.
                RemoveEmbeddedTerminalSession(sessionKey);
                console = new() { Visibility = Visibility.Collapsed };
                // Both handlers use Dispatcher.Invoke so the UI updates run on the window's
                // thread.
                console.StatusChanged += (_, status) =>
                    Dispatcher.Invoke(() => ShowEmbeddedSessionStatus(target, sessionKey, status));
                console.SessionClosed += (_, _) =>
                    Dispatcher.Invoke(() => CloseEmbeddedRdpSession(target, sessionKey, console));
                // The session is registered before the inventory await so the identity check after
                // it can tell whether this launch was replaced.
                _embeddedRdpSessions.Add(sessionKey, console);
                TerminalEmbedContainer.Children.Add(console);
                ShowTerminalSession(target);
                TerminalStatusText.Text = $"Preparing Hyper-V console for {target.Name} on {ownerNode}...";

                // For a missing key, GetValueOrDefault yields a default tuple whose Inventory is null,
                // which triggers a fresh inventory lookup.
                var vm = _virtualMachines.GetValueOrDefault(sessionKey).Inventory;
                if (vm is null)
                {
                    var inventory = await _hyperVInventoryService.GetAsync(
                        ownerNode, credential, _pollingCancellation.Token);
                    // If another launch or a close replaced or removed this session during the
                    // await, this launch stops quietly.
                    if (!ReferenceEquals(_embeddedRdpSessions.GetValueOrDefault(sessionKey), console)) return;
                    // Throws when no VM matches the name, ignoring case, or when more than one
                    // does; both cases land in the catch.
                    vm = inventory.SingleOrDefault(item => item.Name.Equals(target.Name,
                        StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException(
                            $"VM '{target.Name}' was not found on '{ownerNode}'. Refresh guest inventory and try again.");
                    // Caches the VM with its owner node and the time, so later launches skip the
                    // inventory call.
                    _virtualMachines[sessionKey] = (vm, ownerNode, DateTime.Now);
                }

                // With a management credential the console opens in a separate window
                // instead of the embedded control.
                if (credential is not null)
                {
                    // The hidden embedded control created above is discarded because the console
                    // opens in its own window.
                    RemoveEmbeddedTerminalSession(sessionKey);
                    if (ReferenceEquals(_selectedTarget, target))
                    {
                        TerminalEmbedBorder.Visibility = Visibility.Collapsed;
                        UpdateConnectButton(target);
                        TerminalStatusText.Text =
                            $"Opening a separate Hyper-V console window using {authenticationDescription}...";
                    }
                    await Task.Run(() => HyperVConsoleProcessService.LaunchHyperVViewer(
                        HyperVConsoleProcessService.CreateHyperVSession(
                            ownerNode, vm.Id, vm.Name, credential)));
                    // The final message appears only if the guest is still selected and no new
                    // embedded session has appeared during the launch.
                    if (ReferenceEquals(_selectedTarget, target) &&
                        !_embeddedRdpSessions.ContainsKey(sessionKey))
                        TerminalStatusText.Text =
                            $"Separate Hyper-V console window launched for {target.Name} using {authenticationDescription}; no client policy changes. Connection status and Disconnect are in that window.";
                    return;
                }

                // Without a credential, the embedded control connects as the current Windows user
                // and addresses the VM by its Id rather than its name.
                console.ConnectHyperVConsole(ownerNode, vm.Id);
                if (ReferenceEquals(_selectedTarget, target))
                    TerminalStatusText.Text =
                        $"Connecting to Hyper-V console for {target.Name} on {ownerNode}:2179 using {authenticationDescription}...";
            }
            catch (Exception ex)
            {
                // Removes the session only if it is still the one this call created, so a newer
                // launch is left intact.
                if (console is not null && _embeddedRdpSessions.GetValueOrDefault(sessionKey) == console)
                    RemoveEmbeddedTerminalSession(sessionKey);
                // The panel is reset only when the guest is still selected and no other embedded
                // session exists for it.
                if (ReferenceEquals(_selectedTarget, target) &&
                    !_embeddedRdpSessions.ContainsKey(sessionKey))
                {
                    TerminalEmbedBorder.Visibility = Visibility.Collapsed;
                    UpdateConnectButton(target);
                    TerminalStatusText.Text = $"Could not launch Hyper-V console: {ex.Message}";
                }
            }
        }
    }
}
