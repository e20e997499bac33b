/*
 * Assembles the rows of the cluster inventory grid and keeps the guest machines of Hyper-V and
 * Proxmox hosts and clusters up to date. CreateClusterInventoryRow reads shared dictionaries that
 * the polls fill, and prefers Proxmox data, then Hyper-V data, then scanned properties, then
 * metric snapshots. RefreshClusterInventoryDetailsAsync sends a selected target down one of three
 * routes: standalone-host discovery, Proxmox or Hyper-V guest polling over a cluster's Nodes
 * folder, or per-child refreshes. Guest maps are keyed by GetTerminalSessionKey, while snapshots,
 * scanned properties and inventory status maps are keyed by target name, so both keys must stay
 * stable for a row to find its data.
 */
using System.Diagnostics;
using System.Windows;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo;

public partial class MainWindow
{
    /// <summary>
    /// Builds one grid row for a target. Only the exact kind "VM guest" marks a guest and "Node"
    /// changes the status text, so any other kind gets host-style memory and status columns.
    /// </summary>
    private ClusterInventoryRow CreateClusterInventoryRow(MonitoringTarget target, string kind)
    {
        // VmUid is refreshed first because the row reads target.VmUid below.
        UpdateVmUid(target);
        // The session key indexes the Hyper-V, Proxmox and guest-error maps; the snapshot, scanner
        // and inventory-status lookups below use target.Name instead.
        string sessionKey = GetTerminalSessionKey(target);
        bool isGuest = kind == "VM guest";
        // Hyper-V and Proxmox data count only for guests, so a host whose key happens to sit in
        // those maps still shows its scanned values.
        bool hasHyperVData = isGuest && _virtualMachines.ContainsKey(sessionKey);
        ProxmoxApiService.ProxmoxGuestInfo? proxmoxData = null;
        bool hasProxmoxData = isGuest && _proxmoxVirtualMachines.TryGetValue(sessionKey, out proxmoxData);
        // Read whether or not the key exists; it is only used where hasHyperVData is true.
        var hyperVData = _virtualMachines.GetValueOrDefault(sessionKey);
        _snapshots.TryGetValue(target.Name, out var snapshot);
        _targetProperties.TryGetValue(target.Name, out TargetProperties? scannerProperties);
        // Configured memory in MB comes from the Proxmox maximum when it is positive, else from
        // the scanner's total in GB times 1024, else from the snapshot. For example,
        // MaxMemoryBytes 4294967296 gives 4294967296 / 1024 / 1024 = 4096 MB, and a scanner total
        // of 8 GB gives 8192 MB.
        double? configuredMemoryMb = hasProxmoxData && proxmoxData?.MaxMemoryBytes is > 0
            ? proxmoxData.MaxMemoryBytes.Value / 1024d / 1024
            : scannerProperties is { TotalMemoryGb: > 0 }
                ? scannerProperties.TotalMemoryGb * 1024
                : snapshot?.TotalMemoryMb;
        // Free memory comes from Proxmox only when the used byte count is positive and not above
        // the maximum, so a zero or larger reading falls through. A 4096 MB maximum with 1024 MB
        // in use gives 3072 MB free. Scanner properties win over the snapshot whenever they exist,
        // even with a zero value.
        double? availableMemoryMb = hasProxmoxData && proxmoxData?.MaxMemoryBytes is { } proxmoxMax &&
                                   proxmoxData.MemoryBytes is > 0 && proxmoxData.MemoryBytes.Value <= proxmoxMax
            ? Math.Max(0, proxmoxMax - proxmoxData.MemoryBytes.Value) / 1024d / 1024
            : scannerProperties != null
                ? scannerProperties.AvailableMemoryGb * 1024
                : snapshot?.AvailableMemoryMb;
        // Used memory is configured minus free, clamped at zero, and stays null when either side
        // is unknown; with the numbers above, 4096 − 3072 = 1024 MB.
        double? usedMemoryMb = configuredMemoryMb is double configuredMb && availableMemoryMb is double availableMb
            ? Math.Max(0, configuredMb - availableMb)
            : null;
        // The percentage is taken of configured memory, so 1024 of 4096 MB shows 25%. It is 0 when
        // the configured size is not positive, and the cell shows a dash when usage is unknown.
        string usedMemory = usedMemoryMb is double usageMb
            ? $"{FormatMemory(usageMb)} ({(configuredMemoryMb is > 0 ? usageMb / configuredMemoryMb.Value * 100 : 0):0.#}%)"
            : "—";

        // Guest rows show assigned memory from Proxmox or Hyper-V rather than the scanner's total,
        // and they hide usage for a machine that Hyper-V reports as Off or Proxmox as stopped.
        // Status uses Proxmox first, then the Hyper-V state, then the cluster-group code. A host's
        // InventoryStatus checks, in order, for a running poll, a recorded failure, a last update
        // time, and otherwise waiting. For a Hyper-V guest, InventoryError joins the guest's own
        // error with the state of the guest OS and memory poll.
        return new ClusterInventoryRow
        {
            Name = target.Name,
            VmUid = isGuest ? target.VmUid ?? "—" : "—",
            GuestTooltip = isGuest ? target.GuestTooltip : null,
            Kind = kind,
            HostOrIpAddress = target.HostName,
            OperatingSystem = string.IsNullOrWhiteSpace(scannerProperties?.OperatingSystem)
                ? (isGuest ? $"{target.OperatingSystem} (configured)" : target.OperatingSystem.ToString())
                : scannerProperties.OperatingSystem,
            CpuCount = hasProxmoxData
                ? proxmoxData?.CpuCount?.ToString() ?? "—"
                : hasHyperVData
                    ? hyperVData.Inventory.ProcessorCount.ToString()
                    : scannerProperties?.LogicalProcessorCount > 0
                        ? scannerProperties.LogicalProcessorCount.ToString()
                        : snapshot?.CpuCount?.ToString() ?? "—",
            TotalMemory = isGuest
                ? hasProxmoxData && configuredMemoryMb is double guestTotalMb
                    ? FormatMemory(guestTotalMb)
                : hasHyperVData
                    ? FormatMemory(hyperVData.Inventory.MemoryAssigned / 1024d / 1024d)
                    : "—"
                : configuredMemoryMb is double totalMb ? FormatMemory(totalMb) : "—",
            UsedMemory = hasHyperVData && string.Equals(hyperVData.Inventory.State, "Off", StringComparison.OrdinalIgnoreCase) ||
                (hasProxmoxData && string.Equals(proxmoxData?.Status, "stopped", StringComparison.OrdinalIgnoreCase))
                ? "—" : usedMemory,
            Status = kind == "Node"
                ? ClusterDiscoveryService.FormatNodeState(target.Status)
                : hasProxmoxData
                ? proxmoxData?.Status ?? target.VirtualMachineState ?? "—"
                : hasHyperVData
                    ? hyperVData.Inventory.State
                    : FormatGuestDiscoveryState(target.VirtualMachineState),
            OwnerNode = kind == "VM guest" ? target.OwnerNode ?? "—" : "—",
            InventoryStatus = isGuest
                ? GetGuestInventoryStatus(target)
                : _inventoryPolls.Contains(sessionKey)
                    ? "Polling..."
                    : _inventoryErrors.ContainsKey(target.Name)
                        ? "Failed (hover for details)"
                        : _inventoryUpdated.TryGetValue(target.Name, out DateTime updated) ? $"Updated {updated:T}" : "Waiting...",
            InventoryError = isGuest && target.HostType == HostType.ProxmoxVEGuest
                ? _guestInventoryErrors.GetValueOrDefault(sessionKey)
                : isGuest
                    ? _guestInventoryErrors.GetValueOrDefault(sessionKey) + "\nGuest OS/memory: " +
                    (_inventoryErrors.GetValueOrDefault(target.Name) ?? (_inventoryUpdated.TryGetValue(target.Name, out DateTime updatedAt) ? $"updated {updatedAt:T}" : "not yet available")) +
                    ". Assigned RAM comes from Hyper-V, not guest memory usage."
                    : _inventoryErrors.GetValueOrDefault(target.Name)
        };
    }

    /// <summary>
    /// The returned task tracks only standalone discovery and Proxmox guest refreshes. Hyper-V
    /// polls and child refreshes are started without being awaited, so the task can complete before
    /// they finish.
    /// </summary>
    private Task RefreshClusterInventoryDetailsAsync(MonitoringTarget target)
    {
        // Groups pass this gate even when the licence doesn't cover them; a folder inside a
        // cluster is then checked against the cluster itself.
        if (!CanMonitorTarget(target) && !target.IsGroup) return Task.CompletedTask;
        if (IsClusterInventoryFolder(target))
        {
            MonitoringTarget? cluster = FindTargetByPath(target.ParentPath);
            if (cluster is not null && !CanMonitorTarget(cluster)) return Task.CompletedTask;
        }

        // A standalone host discovers its Guests folder and machines directly.
        if (IsStandaloneHyperVHost(target))
            return DiscoverStandaloneHyperVGuestsAsync(target);
        if (IsStandaloneProxmoxHost(target))
            return DiscoverStandaloneProxmoxGuestsAsync(target);

        // Past this point only cluster inventory folders are handled, and nothing starts once the
        // window is closing.
        if (!IsClusterInventoryFolder(target) || _pollingCancellation.IsCancellationRequested)
            return Task.CompletedTask;

        // A Guests folder picks its source from its parent: a Proxmox cluster, a standalone
        // Proxmox host, a standalone Hyper-V host, or a Hyper-V cluster with discovered nodes.
        if (string.Equals(target.Name, "Guests", StringComparison.OrdinalIgnoreCase))
        {
            MonitoringTarget? cluster = FindTargetByPath(target.ParentPath);
            MonitoringTarget? nodes = cluster?.Children.FirstOrDefault(child =>
                string.Equals(child.Name, "Nodes", StringComparison.OrdinalIgnoreCase));
            // The Proxmox branches return here, so the child loop at the end never runs for a
            // Proxmox Guests folder.
            if (cluster?.HostType == HostType.ProxmoxVECluster)
                return nodes?.Children is { Count: > 0 }
                    ? RefreshProxmoxGuestsAsync(target, nodes.Children.ToArray())
                    : Task.CompletedTask;
            if (cluster is not null && IsStandaloneProxmoxHost(cluster))
                return RefreshProxmoxGuestsAsync(target, new[] { cluster });
            // The standalone host is passed as both the cluster and the host to query.
            if (cluster is not null && IsStandaloneHyperVHost(cluster))
                RefreshHyperVInventoryAsync(target, cluster, cluster);
            else if (cluster is not null && nodes?.Children is { Count: > 0 })
            {
                // The cluster's credential is refreshed once, before any of the per-node polls
                // start.
                RefreshEffectiveCredential(cluster);
                foreach (MonitoringTarget host in nodes.Children.ToArray())
                    RefreshHyperVInventoryAsync(target, cluster, host);
            }
            else
            {
                // Without discovered nodes, each guest gets an error telling the user to discover
                // the nodes first, and its row is redrawn.
                foreach (MonitoringTarget child in target.Children)
                {
                    _guestInventoryErrors[GetTerminalSessionKey(child)] = "No cluster nodes are available for Hyper-V inventory. Discover the cluster nodes first.";
                    UpdateInventoryRow(child);
                }
            }
        }

        // Every child gets its own inventory refresh, such as the hosts of a Nodes folder or the
        // guests of a Hyper-V Guests folder; the array copy keeps the loop valid if a poll adds
        // children.
        foreach (MonitoringTarget child in target.Children.ToArray())
        {
            RefreshInventoryTargetAsync(child);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes sure a standalone Hyper-V host has a protected Guests group, found by name
    /// case-insensitively or created with the host's credential under the host's path, and then
    /// polls the host's machines into it.
    /// </summary>
    private Task DiscoverStandaloneHyperVGuestsAsync(MonitoringTarget host)
    {
        if (_pollingCancellation.IsCancellationRequested || !CanMonitorTarget(host) || !IsStandaloneHyperVHost(host))
            return Task.CompletedTask;
        MonitoringTarget? guestsFolder = host.Children.FirstOrDefault(child => child.IsGroup && string.Equals(child.Name, "Guests", StringComparison.OrdinalIgnoreCase));
        if (guestsFolder is null)
        {
            guestsFolder = new MonitoringTarget("Guests", host.ComputerName, TargetKind.Group, host.Credential, host.ParentPath.Append(host.Name).ToArray())
            {
                IsProtectedClusterFolder = true
            };
            host.Children.Add(guestsFolder);
        }
        return RefreshHyperVInventoryAsync(guestsFolder, host, host);
    }

    /// <summary>
    /// Finds a standalone Proxmox host's node name and guests. The first node returned becomes the
    /// host's OwnerNode only if none was set. The host is then persisted, its Guests folder is
    /// created when missing, and the host is polled as the single node.
    /// </summary>
    private async Task DiscoverStandaloneProxmoxGuestsAsync(MonitoringTarget host)
    {
        if (_pollingCancellation.IsCancellationRequested || !CanMonitorTarget(host) || !IsStandaloneProxmoxHost(host)) return;
        try
        {
            RefreshEffectiveCredential(host);
            IReadOnlyList<ProxmoxApiService.ProxmoxNodeInfo> nodes = await _proxmoxApiService.DiscoverNodesAsync(host, _pollingCancellation.Token);
            // An empty node list is turned into an exception so it reaches the monitoring events
            // like any other failure.
            if (nodes.Count == 0) throw new InvalidOperationException("The Proxmox API returned no nodes.");
            host.OwnerNode ??= nodes[0].Name;
            PersistProxmoxTarget(host);
            MonitoringTarget? guestsFolder = host.Children.FirstOrDefault(child => child.IsGroup && string.Equals(child.Name, "Guests", StringComparison.OrdinalIgnoreCase));
            if (guestsFolder is null)
            {
                guestsFolder = new MonitoringTarget("Guests", host.ComputerName, TargetKind.Group, host.Credential, host.ParentPath.Append(host.Name).ToArray()) { IsProtectedClusterFolder = true };
                host.Children.Add(guestsFolder);
            }
            await RefreshProxmoxGuestsAsync(guestsFolder, new[] { host });
        }
        catch (Exception ex)
        {
            // Errors during shutdown, cancellation included, are dropped without an event.
            if (!_pollingCancellation.IsCancellationRequested)
                RecordMonitoringEvent(host, "Guest discovery", "Failed", ex.Message);
        }
    }

    /// <summary>
    /// Polls each node's guests through the Proxmox API and merges them into guestsFolder. Failures
    /// are collected per node, so one failing node doesn't stop the others. At the end, the failure
    /// list decides between tracing the errors and warning about an empty result.
    /// </summary>
    private async Task RefreshProxmoxGuestsAsync(MonitoringTarget guestsFolder, IReadOnlyList<MonitoringTarget> nodes)
    {
        MonitoringTarget? cluster = FindTargetByPath(guestsFolder.ParentPath);
        if (cluster is not null && !CanMonitorTarget(cluster)) return;
        List<string> failures = new();
        foreach (MonitoringTarget node in nodes)
        {
            string nodeKey = GetTerminalSessionKey(node);
            // Add returns false while the same node is already being polled, so overlapping timer
            // ticks skip it; the finally block removes the key again.
            if (_pollingCancellation.IsCancellationRequested || !_proxmoxInventoryPolls.Add(nodeKey)) continue;
            bool slotAcquired = false;
            try
            {
                // Proxmox polls share the guest inventory slots with Hyper-V, so both kinds count against the
                // same concurrency limit. WaitAsync can throw on cancellation, so slotAcquired
                // decides whether the finally block releases.
                await _guestInventorySlots.WaitAsync(_pollingCancellation.Token);
                slotAcquired = true;
                // The API call goes to the target that FindProxmoxApiTarget returns when there is
                // one, and otherwise to the node itself.
                MonitoringTarget apiEndpoint = FindProxmoxApiTarget(node) ?? node;
                RefreshEffectiveCredential(apiEndpoint);
                // The node name is cached in OwnerNode; on first use, the first node the API
                // reports is taken and persisted.
                string? nodeName = node.OwnerNode;
                if (string.IsNullOrWhiteSpace(nodeName))
                {
                    nodeName = (await _proxmoxApiService.DiscoverNodesAsync(apiEndpoint, _pollingCancellation.Token)).FirstOrDefault()?.Name
                        ?? throw new InvalidOperationException("No Proxmox node name was returned by the API.");
                    node.OwnerNode = nodeName;
                    PersistProxmoxTarget(node);
                }
                ProxmoxApiService.ProxmoxGuestListResult result = await _proxmoxApiService.GetGuestsAsync(apiEndpoint, nodeName, _pollingCancellation.Token);
                // Reported errors are logged, but the guests that did come back are still merged
                // below.
                if (result.Errors.Count > 0)
                {
                    failures.Add(node.Name + ": " + string.Join("; ", result.Errors));
                    RecordMonitoringEvent(node, "Guest inventory", "Failed", string.Join("; ", result.Errors));
                }
                else
                {
                    RecordMonitoringEvent(node, "Guest inventory", "Recovered", $"Retrieved {result.Guests.Count} guest(s).");
                }
                using IDisposable? saveBatch = _keepass.IsOpen ? _keepass.BeginSaveBatch() : null;
                foreach (ProxmoxApiService.ProxmoxGuestInfo machine in result.Guests)
                {
                    // Guests are matched by VM id, so a machine renamed in Proxmox keeps its
                    // existing target instead of gaining a new one.
                    MonitoringTarget? guest = guestsFolder.Children.FirstOrDefault(candidate => candidate.ProxmoxVmId == machine.Id);
                    if (guest is null)
                    {
                        string displayName = string.IsNullOrWhiteSpace(machine.Name) ? machine.Id : machine.Name;
                        // A nameless guest is named by its id. A new guest whose name is already
                        // taken in the folder gets its id appended, so a second "web" with id 102
                        // becomes "web (102)".
                        if (guestsFolder.Children.Any(candidate => string.Equals(candidate.Name, displayName, StringComparison.OrdinalIgnoreCase))) displayName += " (" + machine.Id + ")";
                        string[] hostPath = guestsFolder.ParentPath.Append(guestsFolder.Name).ToArray();
                        // New guests take the credential inherited at the folder's path, and the
                        // node's certificate setting.
                        guest = new MonitoringTarget(displayName, displayName, TargetKind.Host, ResolveInheritedCredential(hostPath), hostPath,
                            operatingSystem: HostOperatingSystem.Other, hostType: HostType.ProxmoxVEGuest)
                        {
                            AllowUntrustedCertificate = node.AllowUntrustedCertificate
                        };
                        guestsFolder.Children.Add(guest);
                    }
                    // These fields are overwritten on every poll, so the owner node, VM type and
                    // state follow the API.
                    guest.OwnerNode = nodeName;
                    guest.ProxmoxVmId = machine.Id;
                    guest.ProxmoxVmType = machine.Type;
                    guest.VirtualMachineState = machine.Status;
                    guest.AllowUntrustedCertificate = node.AllowUntrustedCertificate;
                    // CreateClusterInventoryRow reads this stored API record for the CPU, memory
                    // and status columns.
                    _proxmoxVirtualMachines[GetTerminalSessionKey(guest)] = machine;
                    _guestInventoryErrors.Remove(GetTerminalSessionKey(guest));
                    _inventoryUpdated[guest.Name] = DateTime.Now;
                    _inventoryErrors.Remove(guest.Name);
                    PersistProxmoxTarget(guest);
                    UpdateInventoryRow(guest);
                }
            }
            catch (Exception ex)
            {
                if (!_pollingCancellation.IsCancellationRequested)
                {
                    failures.Add(node.Name + ": " + ex.Message);
                    RecordMonitoringEvent(node, "Guest inventory", "Failed", ex.Message);
                    // On failure, each guest owned by this node gets the error. Guests are matched
                    // against the node's OwnerNode, or its name when that is unset.
                    foreach (MonitoringTarget guest in guestsFolder.Children.Where(guest => HostNamesMatch(guest.OwnerNode ?? string.Empty, node.OwnerNode ?? node.Name)))
                    {
                        _guestInventoryErrors[GetTerminalSessionKey(guest)] = "Proxmox inventory: " + ex.Message;
                        UpdateInventoryRow(guest);
                    }
                }
            }
            finally
            {
                if (slotAcquired) _guestInventorySlots.Release();
                _proxmoxInventoryPolls.Remove(nodeKey);
            }
        }
        // The grid is rebuilt only when this folder is the one on screen.
        if (_selectedTarget == guestsFolder) UpdateClusterInventory(guestsFolder);
        if (failures.Count > 0)
        {
            foreach (string failure in failures) Trace.WriteLine("Proxmox guest inventory: " + failure);
        }
        else if (nodes.Count > 0 && guestsFolder.Children.Count == 0)
        {
            foreach (MonitoringTarget node in nodes)
                RecordMonitoringEvent(node, "Guest inventory", "Warning", "No QEMU VMs or LXC containers were returned. Check the API token's VM.Audit permission.");
        }
    }

    /// <summary>
    /// Writes a Proxmox target to the vault and does nothing while the vault is closed. A user name
    /// and plain-text password are passed only under the HostCredentials policy; under any other
    /// policy both are null.
    /// </summary>
    private void PersistProxmoxTarget(MonitoringTarget target)
    {
        if (!_keepass.IsOpen) return;
        TargetCredential? explicitCredential = target.CredentialPolicy == CredentialPolicy.HostCredentials ? target.Credential : null;
        _keepass.UpsertTarget(target.ParentPath, target.Name, target.Kind, target.CredentialName, target.GatewayName,
            target.OperatingSystem, target.HostType, explicitCredential?.UserName, explicitCredential?.GetPlainText(), target.HostName,
            target.CredentialPolicy, target.Icon, target.OwnerNode, target.VirtualMachineState, target.AllowUntrustedCertificate,
            target.ProxmoxVmId, target.ProxmoxVmType);
    }

    /// <summary>
    /// Adds the Hyper-V machines reported for a standalone host to folder. A machine is matched
    /// first by its Hyper-V id through _virtualMachines, then by name case-insensitively. Matched
    /// guests are left unchanged.
    /// </summary>
    private void AddStandaloneGuests(MonitoringTarget folder, MonitoringTarget host, IReadOnlyList<HyperVInventoryService.VirtualMachineInventory> machines)
    {
        string[] hostPath = folder.ParentPath.Append(folder.Name).ToArray();
        using IDisposable? saveBatch = _keepass.IsOpen ? _keepass.BeginSaveBatch() : null;
        foreach (HyperVInventoryService.VirtualMachineInventory vm in machines)
        {
            MonitoringTarget? guest = folder.Children.FirstOrDefault(candidate => _virtualMachines.TryGetValue(GetTerminalSessionKey(candidate), out var data) && data.Inventory.Id == vm.Id)
                ?? folder.Children.FirstOrDefault(candidate => string.Equals(candidate.Name, vm.Name, StringComparison.OrdinalIgnoreCase));
            if (guest is null)
            {
                // New guests are Windows Server hosts that use the host's credential and record
                // the host's computer name as owner node.
                guest = new MonitoringTarget(vm.Name, vm.Name, TargetKind.Host, host.Credential, hostPath,
                    operatingSystem: HostOperatingSystem.Windows, hostType: HostType.WindowsServer)
                    { OwnerNode = host.ComputerName, VirtualMachineState = vm.State };
                if (_keepass.IsOpen)
                {
                    _keepass.UpsertTarget(hostPath, guest.Name, guest.Kind, null, operatingSystem: HostOperatingSystem.Windows,
                        hostType: guest.HostType, hostName: guest.HostName, ownerNode: guest.OwnerNode, virtualMachineState: guest.VirtualMachineState);
                    // HyperVConsole becomes the connection type only when the guest has no saved
                    // connection settings, so a type the user chose is kept.
                    if (!_keepass.HasConnectionSettings(hostPath, guest.Name))
                    {
                        ConnectionSettings settings = _keepass.LoadConnectionSettings(hostPath, guest.Name);
                        settings.ConnectionType = ConnectionType.HyperVConsole;
                        _keepass.SaveConnectionSettings(hostPath, guest.Name, settings);
                    }
                }
                folder.Children.Add(guest);
            }
        }
        // The grid is rebuilt only when this folder is on screen.
        if (_selectedTarget == folder) UpdateClusterInventory(folder);
    }

    /// <summary>
    /// Maps the group states "0" to "4" to labels and null or empty to "Unknown"; any other text is
    /// returned unchanged.
    /// </summary>
    private static string FormatGuestDiscoveryState(string? state)
    {
        return state switch
        {
            "0" => "Cluster group: Online",
            "1" => "Cluster group: Offline",
            "2" => "Cluster group: Failed",
            "3" => "Cluster group: Partial online",
            "4" => "Cluster group: Pending",
            "" or null => "Unknown",
            _ => state
        };
    }
}
