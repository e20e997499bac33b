/*
 * Keeps the host inventory grid and an SSH file browser in step with background queries. Hyper-V
 * polling asks one node at a time for its VM list and matches each guest to it. The results go
 * into _virtualMachines and _guestInventoryErrors, which GetGuestInventoryStatus and UpdateVmUid
 * read back when a grid row is rebuilt. Windows hosts also get property queries. Both kinds of
 * poll share _pollingCancellation, a semaphore per kind and a set of in-flight keys that stops
 * duplicate polls. Browsing, uploading, downloading and viewing files store a remembered path for
 * each target, then re-list it through RefreshRemoteFilesAsync.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using LorneRo.Models;
using MessageBox = System.Windows.MessageBox;

namespace LorneRo;

public partial class MainWindow
{
    private string GetGuestInventoryStatus(MonitoringTarget target)
    {
        // Proxmox guest errors are also kept in _guestInventoryErrors. An error with a cached
        // entry reads as stale; without one it reads as failed.
        var key = GetTerminalSessionKey(target); if (target.HostType == HostType.ProxmoxVEGuest) { return _guestInventoryErrors.ContainsKey(key) ? (_proxmoxVirtualMachines.ContainsKey(key) ? "Proxmox stale (details)" : "Proxmox failed (details)") : _proxmoxVirtualMachines.TryGetValue(key, out var guest) ? "Proxmox " + guest.Status : "Waiting for Proxmox..."; }
        // A Hyper-V guest reads as stale when it has an error but a cached entry, and as failed
        // when it has an error and no entry. With no error, the "T" format shows the time of the
        // last successful match.
        return _guestInventoryErrors.ContainsKey(key)
            ? (_virtualMachines.ContainsKey(key) ? "Hyper-V stale (details)" : "Hyper-V failed (details)")
            : _virtualMachines.TryGetValue(key, out var virtualMachine)
                ? $"Hyper-V {virtualMachine.LastSeenAt:T}"
                : "Waiting for Hyper-V...";
    }

    /// <summary>
    /// Queries one node and reconciles every child of guests against the result. The same object
    /// passed as cluster and node marks a single host polled on its own.
    /// </summary>
    private async Task RefreshHyperVInventoryAsync(
        MonitoringTarget guests,
        MonitoringTarget cluster,
        MonitoringTarget node)
    {
        if (!CanMonitorTarget(cluster) || !CanMonitorTarget(node)) return;

        var nodeKey = GetTerminalSessionKey(node);
        // Add returns false while a poll for this node is still running, so overlapping timer
        // ticks skip the node. The key is removed in the outer finally.
        if (_pollingCancellation.IsCancellationRequested || !_hyperVInventoryPolls.Add(nodeKey)) return;
        try
        {
            // The semaphore caps concurrent inventory queries. The wait sits outside the inner
            // try, so a cancelled wait never releases a slot it did not take.
            await _guestInventorySlots.WaitAsync(_pollingCancellation.Token);
            try
            {
                RefreshEffectiveCredential(node);
                // A host with its own credentials uses them. Otherwise the cluster credential
                // wins, falling back to the node's.
                var credential = node.CredentialPolicy == CredentialPolicy.HostCredentials
                    ? node.Credential
                    : cluster.Credential ?? node.Credential;
                // The host name is captured once, so the lambda, the owner assignment and the
                // messages all use the same value.
                var hostName = node.ComputerName;
                var virtualMachines = await Task.Run(
                    () => _hyperVInventoryService.GetAsync(hostName, credential, _pollingCancellation.Token),
                    _pollingCancellation.Token);
                // A result that arrives after polling was cancelled is discarded without touching
                // any state.
                if (_pollingCancellation.IsCancellationRequested) return;

                if (ReferenceEquals(cluster, node) && IsStandaloneHyperVHost(node))
                {
                    // New VMs from a single host are added as guests first, so the loop below
                    // already matches them in this same pass.
                    AddStandaloneGuests(guests, node, virtualMachines);
                    if (ReferenceEquals(_selectedTarget, node) || ReferenceEquals(_selectedTarget, guests))
                    {
                        StatusText.Text = $"Retrieved {virtualMachines.Count} VM(s) from {hostName}.";
                    }
                }

                // The loop walks a copy of the children list rather than the list itself.
                foreach (var guest in guests.Children.ToArray())
                {
                    var guestKey = GetTerminalSessionKey(guest);
                    var cached = _virtualMachines.GetValueOrDefault(guestKey);
                    // The first match is by name, ignoring case. Once cached, the guest is matched
                    // by the stored Id, so a VM renamed on the host stays linked. A guest "Web01"
                    // first matches a VM named "web01", and later polls follow that VM's Id.
                    var inventory = cached.Inventory is null
                        ? virtualMachines.FirstOrDefault(item =>
                            string.Equals(item.Name, guest.Name, StringComparison.OrdinalIgnoreCase))
                        : virtualMachines.FirstOrDefault(item => item.Id == cached.Inventory.Id);
                    if (inventory is not null)
                    {
                        // Whichever node reports the VM becomes its owner, so a VM that migrated
                        // inside a cluster follows its new node.
                        _virtualMachines[guestKey] = (inventory, hostName, DateTime.Now);
                        _guestInventoryErrors.Remove(guestKey);
                        RecordMonitoringEvent(guest, "Hyper-V inventory", "Recovered",
                            $"Retrieved VM state '{inventory.State}' from {hostName}.");
                        guest.OwnerNode = hostName;
                        guest.VirtualMachineState = inventory.State;
                    }
                    else if (!string.IsNullOrWhiteSpace(guest.OwnerNode)
                        && HostNamesMatch(guest.OwnerNode, hostName))
                    {
                        // Only the guest's current owner may declare it missing; guests owned by
                        // other nodes are left for those nodes' polls. In a cluster the cached
                        // entry stays, so the status reads stale rather than failed.
                        var message = "VM was not returned by " + hostName + "; it may have moved or been removed.";
                        _guestInventoryErrors[guestKey] = message;
                        RecordMonitoringEvent(guest, "Hyper-V inventory", "Warning", message);
                        if (IsStandaloneHyperVHost(node))
                        {
                            // On a single host the entry is dropped, so GetGuestInventoryStatus
                            // reports failed and the state shows the guest as gone.
                            _virtualMachines.Remove(guestKey);
                            guest.VirtualMachineState = "Not found on host";
                        }
                    }
                    UpdateInventoryRow(guest);
                }
            }
            finally
            {
                _guestInventorySlots.Release();
            }
        }
        catch (Exception exception)
        {
            // Cancellation of polling itself is silent. A node-level event is recorded only for a
            // single host.
            if (_pollingCancellation.IsCancellationRequested) return;
            if (ReferenceEquals(cluster, node))
                RecordMonitoringEvent(node, "Hyper-V inventory", "Failed", exception.Message);
            foreach (var guest in guests.Children.Where(guest =>
                !string.IsNullOrWhiteSpace(guest.OwnerNode)
                && HostNamesMatch(guest.OwnerNode, node.ComputerName)))
            {
                // Every guest owned by the failing node gets the error. An
                // OperationCanceledException that is not the app's own cancellation is worded as a
                // timeout.
                _guestInventoryErrors[GetTerminalSessionKey(guest)] =
                    exception is OperationCanceledException
                        ? "Hyper-V inventory on " + node.ComputerName + " timed out after 30 seconds."
                        : "Hyper-V inventory on " + node.ComputerName + ": " + exception.Message;
                RecordMonitoringEvent(guest, "Hyper-V inventory", "Failed",
                    _guestInventoryErrors[GetTerminalSessionKey(guest)]);
                UpdateInventoryRow(guest);
            }
        }
        finally
        {
            _hyperVInventoryPolls.Remove(nodeKey);
        }
    }

    /// <summary>
    /// Fetches properties of one Windows host or guest and records success or failure under the
    /// target's name, while the in-flight guard uses the session key.
    /// </summary>
    private async Task RefreshInventoryTargetAsync(MonitoringTarget target)
    {
        if (!CanMonitorTarget(target)) return;
        var key = GetTerminalSessionKey(target);
        // Proxmox targets get no query here; only their row is rebuilt.
        if (target.HostType is HostType.ProxmoxVEHostNode or HostType.ProxmoxVECluster or HostType.ProxmoxVEGuest)
        {
            UpdateInventoryRow(target);
            return;
        }
        // A Hyper-V VM whose cached state is anything but "Running" (ignoring case) is skipped.
        // Targets with no Hyper-V entry are still queried.
        if (_virtualMachines.TryGetValue(key, out var vm)
            && !string.Equals(vm.Inventory.State, "Running", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (target.OperatingSystem != HostOperatingSystem.Windows)
        {
            // A non-Windows target gets an explanatory message in the error map instead of a
            // query, so its row shows why no details appear.
            _inventoryErrors[target.Name] =
                "Windows CIM guest details are not queried for this operating system. Hyper-V inventory " +
                "is independent; available guest counters are collected separately.";
            UpdateInventoryRow(target);
            return;
        }
        // A query for this key is already running; it will update the row itself.
        if (!_inventoryPolls.Add(key))
        {
            return;
        }

        UpdateInventoryRow(target);
        // The timing written to the trace includes the time spent waiting for a slot.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await _inventorySlots.WaitAsync(_pollingCancellation.Token);
            try
            {
                RefreshEffectiveCredential(target);
                var properties = await Task.Run(
                    () => _targetPropertiesService.GetAsync(target, _pollingCancellation.Token),
                    _pollingCancellation.Token);
                // The target may have stopped being monitorable during the query, in which case
                // its result is dropped.
                if (_pollingCancellation.IsCancellationRequested || !CanMonitorTarget(target))
                    return;
                MarkTargetSeen(target);
                // Properties, update time and errors are keyed by name. Clearing the error here
                // lets the row show the fresh data.
                _targetProperties[target.Name] = properties;
                _inventoryUpdated[target.Name] = DateTime.Now;
                _inventoryErrors.Remove(target.Name);
                UpdateInventoryRow(target);
            }
            finally
            {
                _inventorySlots.Release();
            }
        }
        catch (Exception exception)
        {
            if (!_pollingCancellation.IsCancellationRequested)
            {
                // An OperationCanceledException that is not polling cancellation is reported as a
                // timeout; any other failure keeps its own message.
                _inventoryErrors[target.Name] = exception is OperationCanceledException
                    ? "Inventory query timed out after 20 seconds."
                    : exception.Message;
                RecordMonitoringEvent(target, "Host inventory", "Failed", _inventoryErrors[target.Name]);
                UpdateInventoryRow(target);
                System.Diagnostics.Trace.WriteLine("Inventory " + target.Name + ": " + exception.Message);
            }
        }
        finally
        {
            _inventoryPolls.Remove(key);
            // The row is rebuilt once more after the in-flight key is gone, but not after
            // cancellation.
            if (!_pollingCancellation.IsCancellationRequested)
            {
                UpdateInventoryRow(target);
            }
            System.Diagnostics.Trace.WriteLine($"Inventory {target.Name}: {timer.Elapsed.TotalMilliseconds:0} ms");
        }
    }

    /// <summary>
    /// Refreshes VmUid, then replaces the matching grid row only while the selected node is a
    /// cluster inventory folder holding this target. The row index is the child's index, so
    /// _clusterInventoryRows must follow the order of folder.Children. The bounds check drops
    /// updates when the two are out of step.
    /// </summary>
    private void UpdateInventoryRow(MonitoringTarget target)
    {
        UpdateVmUid(target);
        var folder = _selectedTarget;
        if (folder is null || !IsClusterInventoryFolder(folder) || !folder.Children.Contains(target))
            return;
        var index = folder.Children.IndexOf(target);
        if (index < 0 || index >= _clusterInventoryRows.Count)
            return;
        _clusterInventoryRows[index] = CreateClusterInventoryRow(
            target,
            string.Equals(folder.Name, "Nodes", StringComparison.OrdinalIgnoreCase)
                ? "Node"
                : "VM guest");
    }

    /// <summary>
    /// Proxmox guests take their Proxmox VM id. Hyper-V guests take the cached inventory Id in "D"
    /// format. Without a cached entry, VmUid is left as it was.
    /// </summary>
    private void UpdateVmUid(MonitoringTarget target)
    {
        if (target.HostType == HostType.ProxmoxVEGuest) { target.VmUid = target.ProxmoxVmId; return; }
        if (_virtualMachines.TryGetValue(GetTerminalSessionKey(target), out var virtualMachine))
        {
            target.VmUid = virtualMachine.Inventory.Id.ToString("D");
        }
    }


    /// <summary>
    /// 1536 gives "1.5 GB" and 512 gives "512 MB". 1023.6 stays below the threshold yet rounds to
    /// "1024 MB".
    /// </summary>
    private static string FormatMemory(double megabytes) =>
        megabytes >= 1024
            ? $"{megabytes / 1024:0.##} GB"
            : $"{megabytes:0} MB";

    /// <summary>
    /// SelectionChanged also bubbles up from selectors inside the tabs, so each branch first checks
    /// that the tab control itself raised the event. Favorite tile sessions are restored on every
    /// switch to a tab other than the grid, not only when leaving the grid.
    /// </summary>
    private void RightPaneTabChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, RightPaneTabControl)
            && !ReferenceEquals(RightPaneTabControl.SelectedItem, FavoriteGridTabItem))
        {
            RestoreFavoriteTileSessions();
            // The sessions came back hidden, so the selected target's one is shown again.
            if (ReferenceEquals(RightPaneTabControl.SelectedItem, TerminalTabItem) && _selectedTarget is { IsGroup: false } shownTarget)
            {
                ShowTerminalSession(shownTarget);
            }
        }

        if (ReferenceEquals(e.Source, RightPaneTabControl)
            && ReferenceEquals(RightPaneTabControl.SelectedItem, FavoriteGridTabItem))
        {
            ShowFavoriteTileSessions();
        }

        if (ReferenceEquals(e.Source, RightPaneTabControl)
            && ReferenceEquals(RightPaneTabControl.SelectedItem, FilesTabItem))
        {
            // The Files tab returns here, so the sessions refresh below never runs for it.
            _ = RefreshRemoteFilesAsync();
            return;
        }

        if (!ReferenceEquals(e.Source, RightPaneTabControl)
            || !ReferenceEquals(RightPaneTabControl.SelectedItem, SessionsTabItem)
            || _selectedTarget is not { IsGroup: false } selected)
        {
            return;
        }

        _ = RefreshSessionsAsync(selected);
    }

    /// <summary>
    /// Lists the remembered path of the selected host over SSH, but only while the Files tab is
    /// selected. Each call takes a new version number, and after the await the captured values go
    /// to IsCurrentRemoteFilesRequest; results or errors are shown only when it returns true.
    /// </summary>
    private async Task RefreshRemoteFilesAsync()
    {
        var target = _selectedTarget;
        if (target is null || target.IsGroup
            || !ReferenceEquals(RightPaneTabControl.SelectedItem, FilesTabItem))
        {
            return;
        }

        var sessionKey = GetTerminalSessionKey(target);
        var path = GetRemoteFilesPath(target);
        var requestVersion = ++_remoteFilesRequestVersion;
        UpdateRemoteFilesLocation(target);
        // The list is cleared before the checks, so a failed check leaves an empty list with its
        // reason.
        RemoteFilesList.ItemsSource = null;
        RefreshEffectiveCredential(target);
        var settings = GetRemoteFilesConnectionSettings(target);
        if (!settings.EnabledConnectionTypes.Contains(ConnectionType.Ssh))
        {
            RemoteFilesStatusText.Text = "Enable SSH for this host to browse its files.";
            return;
        }

        if (target.Credential is null)
        {
            RemoteFilesStatusText.Text = "Assign an effective SSH credential to this host to browse its files.";
            return;
        }

        // Ports outside 1 to 65535 are rejected before any connection is attempted.
        if (settings.SshPort is < 1 or > 65535)
        {
            RemoteFilesStatusText.Text = "SSH port must be between 1 and 65535.";
            return;
        }

        RemoteFilesStatusText.Text = $"Connecting to {target.ComputerName} and listing {path}...";
        try
        {
            var entries = await _sshRemoteFileService.ListDirectoryAsync(
                target.ComputerName,
                settings.SshPort,
                target.Credential.UserName,
                target.Credential.GetPlainText(),
                path);
            if (!IsCurrentRemoteFilesRequest(target, sessionKey, path, requestVersion))
            {
                return;
            }

            // The target is marked seen only after a listing that is still current.
            MarkTargetSeen(target);
            RemoteFilesList.ItemsSource = entries;
            RemoteFilesStatusText.Text = $"Found {entries.Count} item(s) in {path}.";
        }
        catch (Exception exception)
        {
            if (IsCurrentRemoteFilesRequest(target, sessionKey, path, requestVersion))
            {
                RemoteFilesStatusText.Text = $"Could not list {path} on {target.ComputerName}: {exception.Message}";
            }
        }
    }

    private async void RemoteFilesRefreshClick(object sender, RoutedEventArgs e)
    {
        await RefreshRemoteFilesAsync();
    }

    /// <summary>
    /// With "/var/log/" the trailing slash is trimmed and the last slash sits at index 4, giving
    /// "/var". "/var" gives index 0, and a path with no slash gives -1; both lead to "/". Root
    /// itself returns early.
    /// </summary>
    private async void RemoteFilesUpClick(object sender, RoutedEventArgs e)
    {
        if (_selectedTarget is not { IsGroup: false } target)
        {
            return;
        }

        var currentPath = GetRemoteFilesPath(target);
        if (currentPath == "/")
        {
            return;
        }

        var trimmedPath = currentPath.TrimEnd('/');
        var separatorIndex = trimmedPath.LastIndexOf('/');
        var parentPath = separatorIndex <= 0 ? "/" : trimmedPath[..separatorIndex];
        await NavigateRemoteFilesAsync(target, parentPath);
    }

    /// <summary>
    /// Only a double-click on a directory navigates; files are opened through the view actions.
    /// </summary>
    private async void RemoteFilesDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_selectedTarget is { IsGroup: false } target
            && RemoteFilesList.SelectedItem is RemoteFileEntry { IsDirectory: true } directory)
        {
            await NavigateRemoteFilesAsync(target, directory.FullPath);
        }
    }

    private void RemoteFilesSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Viewing is enabled only for a selected file, not a directory.
        RemoteFilesViewButton.IsEnabled = RemoteFilesList.SelectedItem is RemoteFileEntry { IsDirectory: false };
    }

    private async void RemoteFilesContextViewClick(object sender, RoutedEventArgs e)
    {
        await OpenSelectedRemoteFileAsync();
    }

    private async void RemoteFilesViewClick(object sender, RoutedEventArgs e)
    {
        await OpenSelectedRemoteFileAsync();
    }

    /// <summary>
    /// The click may land on a cell's inner element, so the visual tree is walked up to its row.
    /// That row is selected before the context menu acts on it.
    /// </summary>
    private void RemoteFilesRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        if (source is DataGridRow { Item: RemoteFileEntry entry })
            RemoteFilesList.SelectedItem = entry;
    }

    /// <summary>
    /// Records a drag candidate only for a file row. The start point measures how far the pointer
    /// has moved in RemoteFilesDragMove.
    /// </summary>
    private void RemoteFilesDragStart(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _remoteFileDragEntry = null;
        var source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        if (source is not DataGridRow { Item: RemoteFileEntry { IsDirectory: false } entry })
            return;

        RemoteFilesList.SelectedItem = entry;
        _remoteFileDragEntry = entry;
        _remoteFileDragStartPoint = e.GetPosition(RemoteFilesList);
    }

    /// <summary>
    /// The drag starts only after the pointer passes the system drag distance on either axis. The
    /// in-progress flag stops the move events that keep firing during the awaited download from
    /// starting a second one. Clearing the entry means one press yields at most one download.
    /// </summary>
    private async void RemoteFilesDragMove(
        object sender,
        System.Windows.Input.MouseEventArgs e)
    {
        if (_remoteFileDragInProgress || _remoteFileDragEntry is not { } entry || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;

        var position = e.GetPosition(RemoteFilesList);
        if (Math.Abs(position.X - _remoteFileDragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _remoteFileDragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _remoteFileDragInProgress = true;
        _remoteFileDragEntry = null;
        var target = _selectedTarget;
        try
        {
            if (target is null || target.IsGroup) return;
            RefreshEffectiveCredential(target);
            var settings = GetRemoteFilesConnectionSettings(target);
            var credential = target.Credential;
            if (settings.EnabledConnectionTypes?.Contains(ConnectionType.Ssh) != true
                || settings.SshPort is < 1 or > 65535 || credential is null)
            {
                RemoteFilesStatusText.Text = "An enabled SSH connection, valid port, and effective credential are required to download files.";
                return;
            }

            // Files are staged under the temp folder; staging entries older than seven days are
            // removed on each drag.
            var downloadRoot = Path.Combine(Path.GetTempPath(), "VelraLin", "RemoteFileDrops");
            Directory.CreateDirectory(downloadRoot);
            CleanupOldRemoteFileDrops(downloadRoot);
            var fileName = MakeSafeLocalFileName(entry.Name);
            // A fresh folder per download lets two files with the same name be staged at once
            // while each keeps its own name.
            var dropDirectory = Path.Combine(downloadRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dropDirectory);
            var localPath = Path.Combine(dropDirectory, fileName);
            RemoteFilesStatusText.Text = "Downloading " + entry.Name + " for drag-and-drop...";
            await _sshRemoteFileService.DownloadFileAsync(
                target.ComputerName,
                settings.SshPort,
                credential.UserName,
                credential.GetPlainText(),
                entry.FullPath,
                localPath);

            // A button released during the download ends the drag here, rather than dropping the
            // file wherever the pointer is.
            if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                RemoteFilesStatusText.Text = "Downloaded " + entry.Name + " to " + localPath + ".";
                return;
            }

            // DoDragDrop offers only a copy of the single staged file. The file is left in place
            // afterwards, because the drop target may still read it.
            var data = new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, new[] { localPath });
            System.Windows.DragDrop.DoDragDrop(RemoteFilesList, data,
                System.Windows.DragDropEffects.Copy);
            RemoteFilesStatusText.Text = "Downloaded " + entry.Name
                + "; the staged file will be retained temporarily for the drop target.";
        }
        catch (Exception exception)
        {
            RemoteFilesStatusText.Text = "Could not download file for drag-and-drop: " + exception.Message;
        }
        finally
        {
            _remoteFileDragEntry = null;
            _remoteFileDragInProgress = false;
        }
    }

    /// <summary>
    /// Sets the copy or none cursor during DragEnter and DragOver, and marks the event handled so
    /// the list's own drag handling does not override it.
    /// </summary>
    private void RemoteFilesDropFeedback(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = CanUploadDroppedFiles(e.Data)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Every dropped path must be an existing file; a folder fails File.Exists, so folder drops are
    /// refused. The port is not checked here; RemoteFilesDrop checks it.
    /// </summary>
    private bool CanUploadDroppedFiles(System.Windows.IDataObject data)
    {
        if (!data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            || data.GetData(System.Windows.DataFormats.FileDrop) is not string[] { Length: > 0 } paths
            || paths.Any(path => !File.Exists(path)))
        {
            return false;
        }

        return _selectedTarget is { IsGroup: false } target
            && FilesTabItem.Visibility == Visibility.Visible
            && GetRemoteFilesConnectionSettings(target).EnabledConnectionTypes?.Contains(ConnectionType.Ssh) == true
            && target.Credential is not null;
    }

    private async void RemoteFilesDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (!CanUploadDroppedFiles(e.Data)
            || e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] localPaths
            || _selectedTarget is not { IsGroup: false } target)
        {
            e.Effects = System.Windows.DragDropEffects.None;
            return;
        }

        // The drop goes to the current folder by default, to the folder on a directory row, and is
        // refused on a file row.
        var targetDirectory = GetRemoteFilesPath(target);
        if (e.OriginalSource is DependencyObject source)
        {
            while (source is not null && source is not DataGridRow)
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            if (source is DataGridRow { Item: RemoteFileEntry { IsDirectory: true } directory })
            {
                targetDirectory = directory.FullPath;
            }
            else if ((source as DataGridRow)?.Item is RemoteFileEntry { IsDirectory: false })
            {
                RemoteFilesStatusText.Text = "Drop files on a folder or the empty area of the file list, not on a file.";
                e.Effects = System.Windows.DragDropEffects.None;
                return;
            }
        }

        RefreshEffectiveCredential(target);
        var settings = GetRemoteFilesConnectionSettings(target);
        var credential = target.Credential;
        // The credential is checked again after refreshing it, since CanUploadDroppedFiles looked
        // at it before the refresh.
        if (settings.SshPort is < 1 or > 65535 || credential is null)
        {
            RemoteFilesStatusText.Text = "A valid SSH port and effective credential are required to upload files.";
            e.Effects = System.Windows.DragDropEffects.None;
            return;
        }

        e.Effects = System.Windows.DragDropEffects.Copy;
        e.Handled = true;
        var uploaded = 0;
        var errors = new List<string>();
        // Files upload one after another, and a failure is recorded without stopping the rest.
        foreach (var localPath in localPaths)
        {
            // The remote name is the local file name joined to the folder: "/srv/data/" with
            // "a.txt" gives "/srv/data/a.txt", and "/" gives "/a.txt".
            var remotePath = targetDirectory == "/"
                ? "/" + Path.GetFileName(localPath)
                : targetDirectory.TrimEnd('/') + "/" + Path.GetFileName(localPath);
            try
            {
                RemoteFilesStatusText.Text = $"Uploading {Path.GetFileName(localPath)} to {targetDirectory}...";
                await _sshRemoteFileService.UploadFileAsync(
                    target.ComputerName, settings.SshPort, credential.UserName, credential.GetPlainText(), localPath, remotePath);
                uploaded++;
            }
            catch (Exception exception)
            {
                errors.Add(Path.GetFileName(localPath) + ": " + exception.Message);
            }
        }

        // The listing is reloaded only if the same folder of the same host is still shown. The
        // summary below then replaces the status the reload set.
        if (ReferenceEquals(_selectedTarget, target) && string.Equals(GetRemoteFilesPath(target), targetDirectory, StringComparison.Ordinal))
            await RefreshRemoteFilesAsync();
        RemoteFilesStatusText.Text = errors.Count == 0
            ? $"Uploaded {uploaded} file(s) to {targetDirectory}."
            : $"Uploaded {uploaded} file(s); {errors.Count} failed: {string.Join("; ", errors)}";
    }

    private void RemoteFilesDragEnd(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Releasing the button clears the candidate, so a later move cannot start a drag from an
        // old press.
        _remoteFileDragEntry = null;
    }

    /// <summary>
    /// Each character that is invalid in a local file name becomes '_'. A name that ends up empty
    /// or whitespace becomes "remote-file", so "a:b" gives "a_b" on Windows.
    /// </summary>
    internal static string MakeSafeLocalFileName(string fileName)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var safeName = new string(fileName.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(safeName) ? "remote-file" : safeName;
    }

    /// <summary>
    /// Only top-level staging entries are checked, by their own last write time. Entries that are
    /// locked or denied are skipped, so one stuck folder does not stop the rest of the cleanup.
    /// </summary>
    private static void CleanupOldRemoteFileDrops(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(entry) < DateTime.UtcNow.AddDays(-7))
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, recursive: true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Opens a non-modal viewer owned by this window for the selected file; nothing is awaited. It
    /// gets the editor path from settings and the credential in plain text.
    /// </summary>
    private async Task OpenSelectedRemoteFileAsync()
    {
        if (_selectedTarget is not { IsGroup: false } target
            || RemoteFilesList.SelectedItem is not RemoteFileEntry { IsDirectory: false } entry)
        {
            return;
        }

        RefreshEffectiveCredential(target);
        var settings = GetRemoteFilesConnectionSettings(target);
        var credential = target.Credential;
        if (settings.EnabledConnectionTypes?.Contains(ConnectionType.Ssh) != true
            || settings.SshPort is < 1 or > 65535 || credential is null)
        {
            MessageBox.Show(
                this,
                "An enabled SSH connection, valid port, and effective credential are required to view files.",
                "Cannot view file",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var viewer = new RemoteTextViewerWindow(
            _sshRemoteFileService,
            target.ComputerName,
            settings.SshPort,
            credential.UserName,
            credential.GetPlainText(),
            entry.FullPath,
            _settings.DefaultEditorPath)
        {
            Owner = this
        };
        viewer.Show();
        // Awaiting a completed task only keeps the async signature; the method returns once the
        // window is shown.
        await Task.CompletedTask;
    }

    private async Task NavigateRemoteFilesAsync(MonitoringTarget target, string path)
    {
        // Paths are remembered per session key, so each host reopens at its own folder. The
        // refresh lists it only while the Files tab is selected.
        _remoteFilePaths[GetTerminalSessionKey(target)] = path;
        UpdateRemoteFilesLocation(target);
        await RefreshRemoteFilesAsync();
    }
}
