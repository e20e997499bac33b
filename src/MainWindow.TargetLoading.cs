/*
 * Builds the window's tree of monitoring targets from the vault and runs the ping monitor over it.
 * LoadTargetsAsync clears the tree and rebuilds it through CreateTargetTreeAsync, which walks
 * vault nodes recursively and resolves each host's credential from its ancestors. It then restores
 * folder expansion, starts background cluster and guest discovery, and restarts pinging.
 * RestartPingMonitoring and StartPingPoll share _pingCancellation and _pingPollTask: a restart
 * cancels the running round and links a new token to _pollingCancellation, and each round pings
 * hosts in parallel, applies results on the dispatcher and queues history samples. The settings
 * dialog edits a copy that replaces _settings only when it is accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo
{
    public partial class MainWindow : Window
    {
        private void SettingsClick(object sender, RoutedEventArgs e)
        {
            // Edits go to this copy so that cancelling the dialog leaves the live settings
            // untouched. The terminal settings are new objects, so editing them in the dialog
            // cannot reach the live ones. The dialog saves the copy whole, so it also carries the
            // values that the dialog doesn't show.
            var draft = new VelraLinSettings
            {
                UseVmConnectForHyperVConsole = _settings.UseVmConnectForHyperVConsole,
                UpdateCheckIntervalWeeks = _settings.UpdateCheckIntervalWeeks,
                LastUpdateCheckUtc = _settings.LastUpdateCheckUtc,
                PingMonitorEnabled = _settings.PingMonitorEnabled,
                PingIntervalSeconds = _settings.PingIntervalSeconds,
                PingTimeoutMilliseconds = _settings.PingTimeoutMilliseconds,
                PingTtl = _settings.PingTtl,
                HistoryRetentionDays = _settings.HistoryRetentionDays,
                HistoryRawRetentionDays = _settings.HistoryRawRetentionDays,
                HistoryHourlyRetentionDays = _settings.HistoryHourlyRetentionDays,
                BackupOnExit = _settings.BackupOnExit,
                BackupDirectory = _settings.BackupDirectory,
                AiProvider = _settings.AiProvider,
                OllamaEndpoint = _settings.OllamaEndpoint,
                OllamaModel = _settings.OllamaModel,
                CloudAiModel = _settings.CloudAiModel,
                DefaultEditorPath = _settings.DefaultEditorPath,
                FolderExpansionStates = _settings.FolderExpansionStates,
                FavoriteHostPaths = _settings.FavoriteHostPaths,
                FavoriteTerminalGrids = _settings.FavoriteTerminalGrids,
                Ssh = new ExternalTerminalSettings
                {
                    ExecutablePath = _settings.Ssh.ExecutablePath,
                    ArgumentsTemplate = _settings.Ssh.ArgumentsTemplate
                },
                Telnet = new ExternalTerminalSettings
                {
                    ExecutablePath = _settings.Telnet.ExecutablePath,
                    ArgumentsTemplate = _settings.Telnet.ArgumentsTemplate
                },
                Vnc = new ExternalTerminalSettings
                {
                    ExecutablePath = _settings.Vnc.ExecutablePath,
                    ArgumentsTemplate = _settings.Vnc.ArgumentsTemplate
                }
            };
            var settingsWindow = new SettingsWindow(_settingsService, draft)
            {
                Owner = this
            };
            // ShowDialog returns a nullable bool, and only an explicit true counts as accepted. A
            // false or null result, such as from cancelling or closing the window, discards the
            // draft.
            if (settingsWindow.ShowDialog() == true)
            {
                // Swapping the reference makes the draft live. The calls that follow read the new
                // intervals and retention values from _settings, so they must come after this
                // assignment.
                _settings = draft;
                ScheduleNextUpdateCheck();
                RestartPingMonitoring();
                // Its task is not awaited, so the handler returns before retention has been
                // applied.
                ApplyHistoryRetentionAsync();
            }
        }

        private void RestartPingMonitoring()
        {
            // The timer is stopped and the current round is cancelled first, so no round started
            // under the old settings can write results after this point.
            RefreshMonitoringTargets();
            _pingTimer.Stop();
            _pingCancellation?.Cancel();
            _pingCancellation?.Dispose();
            _pingCancellation = null;
            foreach (var target in FlattenTargets())
            {
                // Clearing PingResponding to null removes stale up or down states, even when
                // monitoring stays off afterwards.
                target.PingResponding = null;
            }
            // The method returns with the timer stopped and _pingCancellation null when pinging is
            // disabled or the window's polling is cancelled. A later StartPingPoll then does
            // nothing, because its pattern check fails on null.
            if (!_settings.PingMonitorEnabled || _pollingCancellation.IsCancellationRequested)
            {
                return;
            }
            // Linking to _pollingCancellation means that cancelling the window-wide source also
            // stops pinging. This source can still be cancelled on its own at the next restart.
            _pingCancellation = CancellationTokenSource.CreateLinkedTokenSource(_pollingCancellation.Token);
            _pingTimer.Interval = TimeSpan.FromSeconds(_settings.PingIntervalSeconds);
            _pingTimer.Start();
            // The first round runs at once instead of waiting one interval for the timer.
            _pingPollTask = PollPingsAsync(_pingCancellation.Token);
        }

        private void StartPingPoll()
        {
            // A new round starts only after the previous one has completed, so rounds never
            // overlap. A call made while a round is still running is dropped.
            if (_pingPollTask.IsCompleted && _pingCancellation is { IsCancellationRequested: false })
            {
                _pingPollTask = PollPingsAsync(_pingCancellation.Token);
            }
        }

        private async Task PollPingsAsync(CancellationToken cancellationToken)
        {
            // The host list is taken once per round, so targets added or changed later are picked
            // up only by the next round. Groups, targets with ping turned off and targets that may
            // not be monitored are left out.
            var hosts = FlattenTargets()
                .Where(target => !target.IsGroup && target.PingMonitorEnabled && CanMonitorTarget(target))
                .Select(target => (Target: target, Host: target.HostName, HistoryTargetId: GetHistoryTargetId(target)))
                .ToArray();
            // Settings are copied into locals so that every host in one round uses the same
            // values, even if _settings is replaced during the round.
            var timeout = _settings.PingTimeoutMilliseconds;
            var ttl = _settings.PingTtl;
            var pollIntervalSeconds = _settings.PingIntervalSeconds;
            try
            {
                // At most eight pings run at once. Cancelling the token stops further hosts from
                // being started and ends in an OperationCanceledException, which is caught below.
                await Parallel.ForEachAsync(hosts, new ParallelOptions
                {
                    MaxDegreeOfParallelism = 8,
                    CancellationToken = cancellationToken
                }, async (host, token) =>
                {
                    // A null result means no successful reply, as the sample text below records.
                    var roundTripMilliseconds = await _pingMonitorService.GetRoundTripTimeAsync(host.Host, timeout, ttl, token);
                    // Results are applied on the window's dispatcher at Background priority, so
                    // these updates yield to input and rendering.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The target is checked again after the await. A result is dropped if the
                        // round was cancelled, ping was turned off, the host name changed, or the
                        // target is no longer in the tree, for example after LoadTargetsAsync
                        // rebuilt it with new objects.
                        if (token.IsCancellationRequested || !host.Target.PingMonitorEnabled
                            || !CanMonitorTarget(host.Target) || host.Target.HostName != host.Host
                            || !FlattenTargets().Contains(host.Target))
                        {
                            return;
                        }
                        // A failed ping stores a null round-trip time and false for responding.
                        // Only a reply marks the target as seen.
                        host.Target.PingRoundTripMilliseconds = roundTripMilliseconds;
                        host.Target.PingResponding = roundTripMilliseconds is not null;
                        if (roundTripMilliseconds is not null)
                        {
                            MarkTargetSeen(host.Target);
                        }
                        // Every accepted result, success or failure, is queued as a Ping sample
                        // with the round's interval, so failures also appear in history with their
                        // reason text.
                        QueueHistorySample(new MonitoringSample(host.HistoryTargetId, host.Target.Name,
                            host.Host, DateTimeOffset.UtcNow, "Ping", roundTripMilliseconds is not null,
                            roundTripMilliseconds,
                            null, roundTripMilliseconds is null ? "No successful ICMP reply" : null, pollIntervalSeconds));
                    }, DispatcherPriority.Background, token);
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception unexpected)
            {
                // Any other exception ends the whole round and is only traced. Because it is
                // caught, the task completes normally and StartPingPoll can start a fresh round.
                Trace.WriteLine($"Ping monitor: {unexpected.Message}");
            }
        }

        /// <summary>
        /// The vault entry's id keeps a target's history through renames and moves; a target with
        /// no entry uses its path.
        /// </summary>
        private string GetHistoryTargetId(MonitoringTarget target) =>
            (_keepass.IsOpen ? _keepass.GetTargetHistoryId(target.ParentPath, target.Name) : null) ?? GetTerminalSessionKey(target);

        /// <summary>
        /// Not awaited by the pollers; a failed write is only traced.
        /// </summary>
        private void QueueHistorySample(MonitoringSample sample)
        {
            // _historyWrites holds each write that has not yet completed.
            var write = _history.AppendAsync(sample);
            _historyWrites.Add(write);
            // The continuation runs on the caller's synchronization context, so the removal
            // happens on that same thread. FromCurrentSynchronizationContext throws when the
            // calling thread has no context.
            write.ContinueWith(task =>
            {
                _historyWrites.Remove(task);
                // Only faults are reported. GetBaseException unwraps the AggregateException to its
                // underlying cause.
                if (task.Exception is { } failure)
                {
                    Trace.WriteLine($"History write: {failure.GetBaseException().Message}");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void IntervalChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection events that arrive before _refreshTimer exists are ignored, as are items
            // that have no Tag.
            if (_refreshTimer is null
                || IntervalComboBox.SelectedItem is not ComboBoxItem item
                || item.Tag is null)
            {
                return;
            }
            // The Tag holds the interval in seconds as an invariant-culture integer; for example,
            // a Tag of "30" sets a 30-second interval. A non-numeric Tag throws FormatException
            // here.
            _refreshTimer.Interval = TimeSpan.FromSeconds(
                int.Parse(item.Tag.ToString()!, CultureInfo.InvariantCulture));
        }

        private async Task LoadTargetsAsync()
        {
            // While this flag is set, TargetFolderExpandedChanged ignores expansion changes, so
            // flips made during the rebuild are not saved to settings.
            _isLoadingTargets = true;
            // Any running subnet scan is cancelled and its messages cleared before the tree it
            // worked on is thrown away.
            _subnetScanCancellation?.Cancel();
            _subnetScanMessages.Clear();
            try
            {
                // Expansion states are captured before the tree is cleared and reapplied after it
                // is rebuilt. Of two folders whose keys differ only by case, the first one's state
                // is kept.
                var expansionStates = FlattenTargets()
                    .DistinctBy(GetFolderExpansionKey, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(GetFolderExpansionKey, target => target.IsExpanded,
                        StringComparer.OrdinalIgnoreCase);
                // All tree state and the selection are reset. In-flight ping results for the old
                // objects then fail their FlattenTargets check and are dropped.
                _dockerFolders.Clear();
                _targets.Clear();
                _snapshots.Clear();
                _selectedTarget = null;
                _metricRows.Clear();
                // If the vault is closed or returns no nodes, the tree falls back to a single
                // entry for this machine, with a credential looked up by the machine name.
                var keepassNodes = _keepass.IsOpen ? _keepass.LoadTargetTree() : Array.Empty<KeePassNode>();
                if (keepassNodes.Count == 0)
                {
                    var localHost = new MonitoringTarget(Environment.MachineName, Environment.MachineName, TargetKind.Host,
                        _keepass.FindCredential(null, new[] { Environment.MachineName }), null, null, null,
                        HostOperatingSystem.Windows);
                    _targets.Add(localHost);
                    // If the vault is open but empty, the local entry is also written at the vault
                    // root, so the next load finds it there.
                    if (_keepass.IsOpen) _keepass.UpsertTarget([], localHost.Name, localHost.Kind, null, hostType: localHost.HostType);
                }
                else
                {
                    foreach (var node in keepassNodes)
                    {
                        // Top-level nodes are built with cluster discovery turned off; discovery
                        // is started later in the background.
                        var target = await CreateTargetTreeAsync(node, Array.Empty<string>(), false, false);
                        _targets.Add(target);
                    }
                    // Without remote monitoring, a local-host entry is appended when the loaded
                    // tree has none, so at least one target passes the local-host check.
                    if (!_monitoringEntitlements.CanMonitorRemote
                        && !FlattenTargets().Any(MonitoringEntitlements.IsLocalHost))
                    {
                        _targets.Add(new MonitoringTarget(Environment.MachineName, Environment.MachineName, TargetKind.Host));
                    }
                }
                // The captured states override the ones CreateTargetTreeAsync read from saved
                // settings, so a reload keeps the expansion that was on screen just before it.
                foreach (var target in FlattenTargets())
                {
                    if (expansionStates.TryGetValue(GetFolderExpansionKey(target), out var expanded))
                    {
                        target.IsExpanded = expanded;
                    }
                }
                LoadFavoritesFromKeePass();
                BuildFavoriteTree();
                StatusText.Text = _keepass.IsOpen
                    ? $"Loaded {_targets.Count} target(s) from the KeePass Hosts group."
                    : _keepassInitializationMessage ?? "KeePass is not open; using current Windows credentials.";

                // Awaiting an empty action at Render priority lets the dispatcher finish pending
                // rendering, so the new tree and status appear before discovery starts.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                StatusText.Text = "Loading permitted inventory in the background...";

                var discoverableClusters = FlattenTargets()
                    .Where(target => IsClusterTarget(target) && CanMonitorTarget(target))
                    .ToArray();
                // This call is not awaited; discovery continues while this method goes on and
                // reports its outcome through StatusText.
                DiscoverClustersInBackgroundAsync(discoverableClusters);
                foreach (var standaloneHost in FlattenTargets()
                    .Where(target => CanMonitorTarget(target)
                        && (IsStandaloneHyperVHost(target) || IsStandaloneProxmoxHost(target)))
                    .ToArray())
                {
                    // A host that passes both standalone checks goes to the second discovery path,
                    // because the Proxmox check decides the branch.
                    if (!IsStandaloneProxmoxHost(standaloneHost))
                    {
                        DiscoverStandaloneHyperVGuestsAsync(standaloneHost);
                    }
                    else
                    {
                        DiscoverStandaloneProxmoxGuestsAsync(standaloneHost);
                    }
                }
                // The refresh is started without being awaited.
                RefreshAsync();
            }
            catch (Exception ex)
            {
                // A failure leaves whatever part of the tree had already been built, and its
                // message replaces the status text.
                StatusText.Text = $"Configuration load failed: {ex.Message}";
            }
            finally
            {
                _isLoadingTargets = false;
            }
            // This runs after the finally block whether the load succeeded or failed, so pinging
            // always switches to the new target objects.
            RestartPingMonitoring();
        }

        private void TargetFolderExpandedChanged(object sender, RoutedEventArgs e)
        {
            // Only expansion changes on group nodes made outside a load are saved. Each change
            // writes the whole settings object at once.
            if (_isLoadingTargets
                || e.OriginalSource is not TreeViewItem { DataContext: MonitoringTarget { IsGroup: true } target })
            {
                return;
            }
            var key = GetFolderExpansionKey(target);
            // This is the same key that CreateTargetTreeAsync reads back on the next load.
            _settings.FolderExpansionStates[key] = target.IsExpanded;
            _settingsService.Save(_settings);
        }

        private async Task DiscoverClustersInBackgroundAsync(IReadOnlyList<MonitoringTarget> clusters)
        {
            var discoveredCount = 0;
            var failedCount = 0;
            var skippedCount = 0;
            foreach (var cluster in clusters)
            {
                // A cluster that fails the check here counts as skipped, which drives the licence
                // message below.
                if (!CanMonitorTarget(cluster))
                {
                    skippedCount++;
                    continue;
                }
                try
                {
                    await DiscoverClusterChildrenAsync(cluster);
                    // An error recorded under the cluster's session key counts as a failure, even
                    // though no exception reached this loop.
                    if (_clusterDiscoveryErrors.ContainsKey(GetTerminalSessionKey(cluster)))
                    {
                        failedCount++;
                        continue;
                    }
                    discoveredCount++;
                }
                catch (Exception ex)
                {
                    RecordMonitoringEvent(cluster, "Cluster discovery", "Failed", ex.Message);
                    failedCount++;
                }
            }
            // The licence message appears only when every cluster was skipped. For example, 3
            // skipped, 0 discovered and 0 failed shows it, while 2 skipped and 1 discovered falls
            // through to the summary.
            if (skippedCount > 0 && discoveredCount == 0 && failedCount == 0)
            {
                StatusText.Text = _monitoringEntitlements.CanMonitorRemote
                    ? $"Cluster scanning skipped for {skippedCount} cluster(s): an activated Pro or Enterprise license is required. Check Help > About."
                    : "Cluster scanning skipped: VelraLin is not activated. Activate a Pro or Enterprise license in About.";
                return;
            }
            // No summary is written for an empty list or after the window's polling has been
            // cancelled.
            if (clusters.Count > 0 && !_pollingCancellation.IsCancellationRequested)
            {
                StatusText.Text = failedCount == 0
                    ? $"Background inventory ready; discovered {discoveredCount} cluster(s)."
                    : $"Background inventory finished: {discoveredCount} cluster(s) updated, {failedCount} failed. See Monitoring events.";
            }
        }

        private async Task<MonitoringTarget> CreateTargetTreeAsync(KeePassNode node, IReadOnlyList<string> parentPath,
            bool discoverClusters = true, bool managedFolder = false)
        {
            if (node.Kind == TargetKind.Group)
            {
                var group = new MonitoringTarget(node.Name, node.Name, TargetKind.Group,
                    _keepass.FindCredential(node.CredentialName), parentPath, node.CreatedAt, node.LastUpdatedAt,
                    HostOperatingSystem.Windows, HostType.Generic, node.CredentialPolicy)
                {
                    IsProtectedClusterFolder = managedFolder,
                    SubnetCidr = node.SubnetCidr,
                    Description = node.Description,
                    CredentialName = string.IsNullOrWhiteSpace(node.CredentialName) ? null : node.CredentialName
                };
                // Children receive the path including this group's name; a group B under [A]
                // passes [A, B].
                var childPath = parentPath.Concat(new[] { node.Name }).ToArray();
                foreach (var child in node.Children)
                {
                    // managedFolder is not passed on, so it takes its default of false for the
                    // children and only this folder is marked protected.
                    group.Children.Add(await CreateTargetTreeAsync(child, childPath, discoverClusters));
                }
                // A group with no saved state starts collapsed.
                group.IsExpanded = _settings.FolderExpansionStates.TryGetValue(
                    GetFolderExpansionKey(group), out var expanded) && expanded;
                return group;
            }

            // This runs before the target exists, so only ancestors already in _targets or found
            // in the vault can supply a credential. Top-level nodes being built now are added to
            // _targets only after their whole subtree returns.
            var inheritedCredential = ResolveInheritedCredential(parentPath);
            // HostCredentials uses the entry's own user name and password, SharedCredential looks
            // up the named credential, and any other policy inherits from the nearest qualifying
            // ancestor.
            var target = new MonitoringTarget(node.Name, node.Hostname, node.Kind,
                node.CredentialPolicy == CredentialPolicy.HostCredentials
                    ? TargetCredential.FromPlainText(node.UserName, node.Password)
                    : node.CredentialPolicy == CredentialPolicy.SharedCredential
                        ? _keepass.FindCredential(node.CredentialName)
                        : inheritedCredential,
                parentPath, node.CreatedAt, node.LastUpdatedAt,
                node.OperatingSystem, node.HostType, node.CredentialPolicy, node.NodeType,
                node.LastSeenAtUtc, node.KeePassEntryId)
            {
                Icon = node.Icon,
                ApplicationPath = node.ApplicationPath,
                ApplicationArguments = node.ApplicationArguments,
                Description = node.Description,
                GatewayName = node.GatewayName,
                OwnerNode = string.IsNullOrWhiteSpace(node.OwnerNode) ? null : node.OwnerNode,
                VirtualMachineState = string.IsNullOrWhiteSpace(node.VirtualMachineState) ? null : node.VirtualMachineState,
                AllowUntrustedCertificate = node.AllowUntrustedCertificate,
                PingMonitorEnabled = node.PingMonitorEnabled,
                LivePerformanceCountersEnabled = node.LivePerformanceCountersEnabled,
                EnableFileExplorer = node.EnableFileExplorer,
                DiscoveryInfo = node.DiscoveryInfo,
                ProxmoxVmId = string.IsNullOrWhiteSpace(node.ProxmoxVmId) ? null : node.ProxmoxVmId,
                ProxmoxVmType = string.IsNullOrWhiteSpace(node.ProxmoxVmType) ? null : node.ProxmoxVmType,
                CredentialName = string.IsNullOrWhiteSpace(node.CredentialName) ? null : node.CredentialName,
                Credential = node.CredentialPolicy == CredentialPolicy.HostCredentials
                    ? TargetCredential.FromPlainText(node.UserName, node.Password)
                    : node.CredentialPolicy == CredentialPolicy.SharedCredential
                        ? _keepass.FindCredential(node.CredentialName)
                        : inheritedCredential
            };
            RestoreApplicationIcon(target, node.ApplicationIconData);
            EnsureDockerFolders(target);
            // Hosts and clusters have their folders in a vault group of the same name, and those
            // folders become their children.
            if (IsClusterTarget(target)
                || IsStandaloneHyperVHost(target)
                || IsStandaloneProxmoxHost(target))
            {
                var clusterChildren = _keepass.LoadGroupChildren(parentPath.Append(node.Name).ToArray());
                if (clusterChildren is not null)
                {
                    var childPath = parentPath.Append(node.Name).ToArray();
                    foreach (var child in clusterChildren)
                    {
                        // Child folders named Guests or Nodes, in any letter case, are marked as
                        // protected managed folders. Discovery is off for this whole subtree.
                        target.Children.Add(await CreateTargetTreeAsync(child, childPath, false,
                            string.Equals(child.Name, "Guests", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(child.Name, "Nodes", StringComparison.OrdinalIgnoreCase)));
                    }
                }
            }
            // This is reached only when the caller asks for discovery; LoadTargetsAsync passes
            // false and discovers later.
            if (discoverClusters && IsClusterTarget(target))
            {
                await DiscoverClusterChildrenAsync(target);
            }
            return target;
        }

        private TargetCredential? ResolveInheritedCredential(IReadOnlyList<string> parentPath)
        {
            // The walk goes from the nearest ancestor outward, and the first match wins. For
            // example, for [A, B, C] it tries [A, B, C], then [A, B], then [A].
            for (var length = parentPath.Count; length > 0; length--)
            {
                var ancestorPath = parentPath.Take(length).ToArray();
                var ancestor = FindTargetByPath(ancestorPath);
                // A group counts only with a shared credential, while a host or cluster also
                // counts with its own host credentials.
                if (ancestor is not null
                    && (ancestor.CredentialPolicy == CredentialPolicy.SharedCredential
                        || !ancestor.IsGroup && ancestor.CredentialPolicy == CredentialPolicy.HostCredentials)
                    && ancestor.Credential is not null)
                {
                    // A shared credential is read afresh, so an edit made since the load applies.
                    return ancestor.CredentialPolicy == CredentialPolicy.SharedCredential
                        ? _keepass.FindCredential(ancestor.CredentialName) ?? ancestor.Credential
                        : ancestor.Credential;
                }
            }
            // When nothing matches in the loaded tree, the vault is searched the same way, but
            // only if it is open.
            if (!_keepass.IsOpen)
            {
                return null;
            }
            var keepassPath = parentPath.ToArray();
            // Each step reloads the whole vault tree through FindKeePassGroupNode. An empty path
            // matches nothing and yields null. The same rule as above applies: a host or cluster
            // entry, such as the hypervisor above a Guests folder, also counts with its own
            // credentials.
            for (var length = keepassPath.Length; length >= 0; length--)
            {
                var ancestorPath = keepassPath.Take(length).ToArray();
                var ancestorNode = FindKeePassGroupNode(ancestorPath);
                if (ancestorNode?.CredentialPolicy == CredentialPolicy.SharedCredential)
                {
                    // Whatever FindCredential returns, including null, is returned without trying
                    // further ancestors.
                    return _keepass.FindCredential(ancestorNode.CredentialName);
                }
                if (ancestorNode is { Kind: not TargetKind.Group, CredentialPolicy: CredentialPolicy.HostCredentials })
                {
                    return TargetCredential.FromPlainText(ancestorNode.UserName, ancestorNode.Password);
                }
            }
            return null;
        }

        private MonitoringTarget? FindTargetByPath(IReadOnlyList<string> path)
        {
            // An empty path names no target.
            if (path.Count == 0)
            {
                return null;
            }
            var children = _targets;
            MonitoringTarget? match = null;
            foreach (var segment in path)
            {
                // Only containers can be path segments: groups, clusters and hypervisor host
                // nodes. Names are compared ignoring case, and the first match at each level is
                // taken.
                match = children.FirstOrDefault(target =>
                    (target.IsGroup || target.IsCluster || IsClusterTarget(target)
                        || target.HostType is HostType.HyperVHostNode
                            or HostType.ProxmoxVEHostNode)
                    && string.Equals(target.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    return null;
                }
                children = match.Children;
            }
            return match;
        }

        /// <summary>
        /// A host or cluster entry masks the vault group of the same name that holds its folders,
        /// so it matches as the last segment; its node has no children to walk further.
        /// </summary>
        private KeePassNode? FindKeePassGroupNode(IReadOnlyList<string> path)
        {
            // The whole target tree is reloaded from the vault on every call.
            var candidates = _keepass.LoadTargetTree();
            KeePassNode? match = null;
            foreach (var segment in path)
            {
                // The first segment is matched against the root nodes, and each later segment
                // against the children of the previous match.
                match = (match?.Children ?? candidates).FirstOrDefault(node =>
                    string.Equals(node.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    return null;
                }
            }
            return match;
        }

        private async Task DiscoverClusterChildrenAsync(MonitoringTarget cluster)
        {
            var clusterKey = GetTerminalSessionKey(cluster);
            // _clusterDiscoveryPolls guards each cluster: Add returns false when a discovery with
            // the same key is already running, so a second call returns at once.
            if (!CanMonitorTarget(cluster) || !_clusterDiscoveryPolls.Add(clusterKey))
            {
                return;
            }
            try
            {
                await DiscoverClusterChildrenCoreAsync(cluster);
            }
            finally
            {
                // The key is removed in finally, so a discovery that throws does not block later
                // ones.
                _clusterDiscoveryPolls.Remove(clusterKey);
            }
        }
    }
}
