/*
 * Handles the target tree's context-menu commands: adding groups, hosts, websites and
 * applications, and editing, copying, renaming, deleting and rescanning targets, plus the search
 * filter. Most changes write to KeePass first when it is open and only then change the in-memory
 * MonitoringTarget tree, so a KeePass exception is reported on the status bar and leaves the tree
 * as it was. A target's place is given by its parent path of ancestor names, so renames have to
 * rewrite the paths of descendants and favourite references. Inline rename runs on a flag on the
 * target: the context command sets it, the text box's key and focus events commit or cancel, and
 * both of those clear it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo
{
    public partial class MainWindow
    {
        #region Custom groups and host creation

        /// <summary>
        /// Adds a group at the clicked level; a null parent means the top level, whose siblings are
        /// the root _targets collection. Protected cluster folders, empty names, reserved names and
        /// names already used at that level are turned away before anything is written.
        /// </summary>
        private void ContextAddGroupClick(object sender, RoutedEventArgs e)
        {
            var parent = GetContextParentGroup(sender);
            if (parent?.IsProtectedClusterFolder == true)
            {
                StatusText.Text = "Cluster folders are managed automatically.";
                return;
            }

            // Trimming before the checks makes an all-space answer count as empty and stores "Ops
            // " as "Ops".
            var groupName = PromptForText("Add group", "Group name:")?.Trim();
            if (string.IsNullOrWhiteSpace(groupName))
                return;
            if (IsReservedGroupName(groupName))
            {
                StatusText.Text = "The group names 'Credentials' and 'RDS Gateways' are reserved.";
                return;
            }

            // The new group's path is its parent's path plus the parent's name: a parent "B" whose
            // ParentPath is ["A"] gives ["A","B"]; at the top level the path is empty.
            var parentPath = parent is null
                ? []
                : parent.ParentPath.Concat(new[] { parent.Name }).ToArray();
            var siblings = parent?.Children ?? _targets;
            if (IsNameTaken(siblings, groupName, exclude: null))
            {
                StatusText.Text = $"An item named '{groupName}' already exists at this level.";
                return;
            }
            try
            {
                // The KeePass group is created before the in-memory node, so if AddGroup throws,
                // the catch reports it and the tree stays unchanged. With KeePass closed the group
                // exists only in memory.
                if (_keepass.IsOpen)
                    _keepass.AddGroup(parentPath, groupName);

                var group = new MonitoringTarget(groupName, groupName, TargetKind.Group, parentPath: parentPath);
                siblings.Add(group);
                StatusText.Text = $"Added group '{groupName}'.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not add group: {ex.Message}";
            }
        }

        /// <summary>
        /// The three add commands share the same guard against protected cluster folders, then pass
        /// the parent, null at the top level, to their matching AddBlank method.
        /// </summary>
        private async void ContextAddHostClick(object sender, RoutedEventArgs e)
        {
            var parent = GetContextParentGroup(sender);
            if (parent?.IsProtectedClusterFolder == true)
            {
                StatusText.Text = "Cluster folders are managed automatically.";
                return;
            }

            await AddBlankHostAsync(parent);
        }

        private async void ContextAddWebsiteClick(object sender, RoutedEventArgs e)
        {
            var parent = GetContextParentGroup(sender);
            if (parent?.IsProtectedClusterFolder == true)
            {
                StatusText.Text = "Cluster folders are managed automatically.";
                return;
            }

            await AddBlankWebsiteAsync(parent);
        }

        private async void ContextAddApplicationClick(object sender, RoutedEventArgs e)
        {
            var parent = GetContextParentGroup(sender);
            if (parent?.IsProtectedClusterFolder == true)
            {
                StatusText.Text = "Cluster folders are managed automatically.";
                return;
            }

            await AddBlankApplicationAsync(parent);
        }

        /// <summary>
        /// Creates a generic host named by GetNewHostName, with its host name equal to its display
        /// name. A KeePass exception returns before the node is added, so the tree does not show a
        /// host that failed to save.
        /// </summary>
        private async Task AddBlankHostAsync(MonitoringTarget? parent)
        {
            var siblings = parent?.Children ?? _targets;

            var name = GetNewHostName(siblings);
            string? nodeId = null;
            string[] parentPath = parent is null
                ? []
                : parent.ParentPath.Concat(new[] { parent.Name }).ToArray();
            try
            {
                if (_keepass.IsOpen)
                {
                    _keepass.UpsertTarget(parentPath, name, TargetKind.Host, null, hostType: HostType.Generic, hostName: name);
                    // The new entry's id is read back by its exact name. With KeePass closed, the
                    // node exists only in memory and has no entry id.
                    nodeId = _keepass.GetTargetEntryId(parentPath, name);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not add host in KeePass: {ex.Message}";
                return;
            }

            // The node takes the entry id read back above, or null when KeePass is closed, and is
            // stamped with the current local time.
            var target = new MonitoringTarget(name, name, TargetKind.Host, keepassEntryId: nodeId, parentPath: parentPath,
                nodeType: NodeType.Generic, lastUpdatedAt: DateTime.Now);
            siblings.Add(target);
            SelectTargetAndShowProperties(target);
            StatusText.Text = $"Added '{name}'. Configure it on the right side.";
        }

        private async Task AddBlankWebsiteAsync(MonitoringTarget? parent)
        {
            var siblings = parent?.Children ?? _targets;

            var name = GetNewTargetName(siblings, "New website");
            const string urlDefault = "https://";
            string? nodeId = null;
            string[] parentPath = parent is null
                ? []
                : parent.ParentPath.Concat(new[] { parent.Name }).ToArray();
            try
            {
                if (_keepass.IsOpen)
                {
                    _keepass.UpsertTarget(parentPath, name, TargetKind.Host, null, hostType: HostType.Website, hostName: urlDefault);
                    // The entry's id is read back by its exact name.
                    nodeId = _keepass.GetTargetEntryId(parentPath, name);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not add website in KeePass: {ex.Message}";
                return;
            }

            var target = new MonitoringTarget(name, urlDefault, TargetKind.Host, keepassEntryId: nodeId, parentPath: parentPath,
                nodeType: NodeType.Website, lastUpdatedAt: DateTime.Now) { Icon = TargetIconDefaults.ForNodeType(NodeType.Website) };
            siblings.Add(target);
            SelectTargetAndShowProperties(target);
            StatusText.Text = $"Added website '{name}'. Set the URL on the Properties tab.";
        }

        /// <summary>
        /// Same flow again for an application: its host name equals its display name, KeePass
        /// stores it as HostType.Application, and the node gets the application default icon.
        /// </summary>
        private async Task AddBlankApplicationAsync(MonitoringTarget? parent)
        {
            var siblings = parent?.Children ?? _targets;

            var name = GetNewTargetName(siblings, "New application");
            string? nodeId = null;
            string[] parentPath = parent is null
                ? []
                : parent.ParentPath.Concat(new[] { parent.Name }).ToArray();
            try
            {
                if (_keepass.IsOpen)
                {
                    _keepass.UpsertTarget(parentPath, name, TargetKind.Host, null, hostType: HostType.Application, hostName: name);
                    // The entry's id is read back by its exact name.
                    nodeId = _keepass.GetTargetEntryId(parentPath, name);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not add application in KeePass: {ex.Message}";
                return;
            }

            var target = new MonitoringTarget(name, name, TargetKind.Host, keepassEntryId: nodeId, parentPath: parentPath,
                nodeType: NodeType.Application, lastUpdatedAt: DateTime.Now) { Icon = TargetIconDefaults.ForNodeType(NodeType.Application) };
            siblings.Add(target);
            SelectTargetAndShowProperties(target);
            StatusText.Text = $"Added application '{name}'. Configure credentials on Properties, then run it from its tab.";
        }

        /// <summary>
        /// Returns baseName if no sibling uses it, otherwise the first free "baseName N" counting
        /// from 2, comparing without regard to case. With siblings "New website" and "new website
        /// 2" the result is "New website 3". The loop ends because the set of taken names is
        /// finite.
        /// </summary>
        private static string GetNewTargetName(IEnumerable<MonitoringTarget> siblings, string baseName)
        {
            var taken = siblings.Select(target => target.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(baseName))
                return baseName;

            var suffix = 2;
            while (true)
            {
                var candidate = $"{baseName} {suffix}";
                if (!taken.Contains(candidate))
                    return candidate;

                suffix++;
            }
        }

        /// <summary>
        /// Same search as GetNewTargetName with the base name fixed to "New host".
        /// </summary>
        private static string GetNewHostName(IEnumerable<MonitoringTarget> siblings)
        {
            var taken = siblings.Select(target => target.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var baseName = "New host";
            if (!taken.Contains(baseName))
                return baseName;

            var suffix = 2;
            while (true)
            {
                var candidate = $"{baseName} {suffix}";
                if (!taken.Contains(candidate))
                    return candidate;

                suffix++;
            }
        }

        /// <summary>
        /// Points the right pane at a freshly added target and opens the first Properties sub-tab
        /// with its settings loaded. Websites and applications hide the Monitoring events, Terminal
        /// and Sessions tabs; only applications also hide the Connection tab.
        /// </summary>
        private void SelectTargetAndShowProperties(MonitoringTarget target)
        {
            _selectedTarget = target;
            RightPaneTabControl.SelectedItem = PropertiesTabItem;
            PropertiesSubTabControl.SelectedIndex = 0;
            LoadGeneralSettingsIntoForm(target);
            SelectedTargetText.Text = target.Name;
            TerminalTargetText.Text = target.Name;
            HostOnlyPropertiesPanel.Visibility = Visibility.Visible;
            HostCredentialPropertiesPanel.Visibility = Visibility.Collapsed;
            var isApp = target.NodeType == NodeType.Application;
            var isWebsite = target.NodeType == NodeType.Website;
            MonitoringEventsTabItem.Visibility = (isApp || isWebsite) ? Visibility.Collapsed : Visibility.Visible;
            TerminalTabItem.Visibility = (isApp || isWebsite) ? Visibility.Collapsed : Visibility.Visible;
            SessionsTabItem.Visibility = (isApp || isWebsite) ? Visibility.Collapsed : Visibility.Visible;
            UpdatePerformanceTabVisibility();
            PropertiesConnectionTabItem.Visibility = isApp ? Visibility.Collapsed : Visibility.Visible;

            // Tree selection is queued at Loaded priority so it runs after pending layout work,
            // giving the tree a chance to create a container for the item just added to the
            // collection.
            Dispatcher.BeginInvoke(() => SelectTreeItem(target), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SelectTreeItem(MonitoringTarget target)
        {
            // A target inside a collapsed folder has no container yet; the expanding search opens
            // the folders on its way.
            var treeViewItem = FindTreeViewItem(TargetsTree, target) ?? FindTargetTreeViewItem(TargetsTree, target);
            // If neither search finds a container, the tree's selection is left as it was.
            if (treeViewItem is null)
                return;

            treeViewItem.IsSelected = true;
            treeViewItem.BringIntoView();
        }

        /// <summary>
        /// Depth-first search over containers that already exist; an item with no generated
        /// container, such as one inside a never-expanded folder, is skipped together with its
        /// children. Items are compared by reference.
        /// </summary>
        private static TreeViewItem? FindTreeViewItem(ItemsControl itemsControl, object dataItem)
        {
            foreach (var item in itemsControl.Items)
            {
                if (itemsControl.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem container)
                    continue;

                if (item == dataItem)
                    return container;

                var found = FindTreeViewItem(container, dataItem);
                if (found is not null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Runs discovery again for a cluster, a standalone Proxmox host or a standalone Hyper-V
        /// host. Other monitorable hosts pass the guard but start no discovery and still get the
        /// "Rescan requested" message. Groups and targets rejected by CanMonitorTarget return
        /// without marking the event handled.
        /// </summary>
        private async void RescanTargetClick(object sender, RoutedEventArgs e)
        {
            var target = GetContextTarget(sender);
            if (target is null || target.IsGroup || !CanMonitorTarget(target))
                return;

            SelectTreeItem(target);
            _selectedTarget = target;
            StatusText.Text = $"Rescanning {target.Name}...";

            try
            {
                if (IsClusterTarget(target))
                {
                    await DiscoverClusterChildrenAsync(target);
                }
                else if (IsStandaloneProxmoxHost(target))
                {
                    await DiscoverStandaloneProxmoxGuestsAsync(target);
                }
                else if (IsStandaloneHyperVHost(target))
                {
                    await DiscoverStandaloneHyperVGuestsAsync(target);
                }

                StatusText.Text = $"Rescan requested for {target.Name}. Check Monitoring events for the result.";
            }
            catch (Exception ex)
            {
                // A failure is recorded in the target's monitoring events as well as on the status
                // bar, the same place the success message points to.
                RecordMonitoringEvent(target, "Manual rescan", "Failed", ex.Message);
                StatusText.Text = $"Rescan failed for {target.Name}; see Monitoring events.";
            }

            e.Handled = true;
        }

        /// <summary>
        /// Edits the name, credential name and gateway of a host or cluster through a prompt; a
        /// null result from the prompt means cancel and changes nothing.
        /// </summary>
        private void ContextEditTargetClick(object sender, RoutedEventArgs e)
        {
            var target = GetContextTarget(sender);
            if (target == null || target.IsGroup || target.IsProtectedClusterFolder)
                return;

            var input = PromptTarget(
                $"Edit {(target.IsCluster ? "cluster" : "host")}",
                target.IsCluster ? "Cluster name:" : "Computer name:",
                target.Name, target.CredentialName, target.GatewayName,
                false);
            if (input is null)
                return;

            // If the target is not found in the tree, the duplicate check falls back to the root
            // collection.
            var siblings = FindOwningCollection(_targets, target) ?? _targets;
            // The check runs only when the name changes by more than case, so renaming "web" to
            // "Web" skips it; IsNameTaken gets no exclusion here, so an unchanged name would
            // otherwise match the target itself.
            if (!string.Equals(input.Name, target.Name, StringComparison.OrdinalIgnoreCase)
                && IsNameTaken(siblings, input.Name, exclude: null))
            {
                StatusText.Text = $"An item named '{input.Name}' already exists at this level.";
                return;
            }

            try
            {
                // Keep the target name and the default computer name in sync.
                var oldName = target.Name;
                // Example: name "srv1" with host name "SRV1" edited to "srv2" gives host name
                // "srv2"; a host name that differs from the name, such as "backup", is kept.
                var newHostName = string.Equals(target.HostName, oldName, StringComparison.OrdinalIgnoreCase)
                    ? input.Name
                    : target.HostName;
                // The rename below compares case-sensitively, unlike the duplicate check above, so
                // a case-only change still renames the KeePass entry.
                if (_keepass.IsOpen)
                {
                    // Rename the KeePass entry first so the in-place save below
                    // updates the renamed entry rather than one under the old name.
                    if (!string.Equals(input.Name, target.Name, StringComparison.Ordinal))
                        _keepass.RenameTarget(target.ParentPath, target.Name, input.Name);

                    _keepass.UpsertTarget(
                        target.ParentPath,
                        input.Name,
                        target.Kind,
                        input.CredentialName,
                        input.GatewayName,
                        target.OperatingSystem,
                        target.HostType,
                        // Only a host's own credential is stored in its entry; the other stored
                        // fields are passed as they are, since the entry is rewritten whole.
                        target.CredentialPolicy == CredentialPolicy.HostCredentials ? target.Credential?.UserName : null,
                        target.CredentialPolicy == CredentialPolicy.HostCredentials ? target.Credential?.GetPlainText() : null,
                        hostName: newHostName,
                        credentialPolicy: target.CredentialPolicy,
                        icon: target.Icon,
                        ownerNode: target.OwnerNode,
                        virtualMachineState: target.VirtualMachineState);
                }
                // The in-memory fields change only after the KeePass writes return; if those
                // throw, the catch leaves the target as it was.
                target.Name = input.Name;
                target.HostName = newHostName;
                target.CredentialName = input.CredentialName;
                target.GatewayName = input.GatewayName;
                // As with an inline rename, favourites and the paths below follow the new name.
                if (!string.Equals(oldName, input.Name, StringComparison.Ordinal))
                {
                    UpdateDescendantPaths(target, target.ParentPath.Append(input.Name).ToArray());
                    UpdateFavoriteReferencePaths(target.ParentPath.Append(oldName).ToArray(), target.ParentPath.Append(input.Name).ToArray());
                    SaveFavoriteGrids();
                    BuildFavoriteTree();
                }
                // The credential is looked up again with the new credential name and target name,
                // since either may have changed.
                target.Credential = _keepass.FindCredential(input.CredentialName, new[] { input.Name });
                StatusText.Text = $"Updated '{target.Name}'.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not update target: {ex.Message}";
            }
        }

        /// <summary>
        /// Copies a host to the same level under the first free name "Name-copy", then
        /// "Name-copy-2", "Name-copy-3" and so on, compared without case. For "web" with "web-copy"
        /// taken, the copy becomes "web-copy-2".
        /// </summary>
        private void ContextCopyHostClick(object sender, RoutedEventArgs e)
        {
            var target = GetContextTarget(sender);
            if (target is null || target.Kind != TargetKind.Host || target.IsProtectedClusterFolder)
                return;

            var siblings = FindOwningCollection(_targets, target) ?? _targets;
            var existingNames = siblings.Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var copyName = $"{target.Name}-copy";
            var suffix = 2;
            while (existingNames.Contains(copyName))
            {
                copyName = $"{target.Name}-copy-{suffix}";
                suffix++;
            }

            try
            {
                // Connection settings are read from the source entry, and only when KeePass is
                // open and the entry has them; they are written under the copy's name further
                // down.
                var connection = _keepass.IsOpen && _keepass.HasConnectionSettings(target.ParentPath, target.Name)
                    ? _keepass.LoadConnectionSettings(target.ParentPath, target.Name)
                    : null;
                var copiedCredential = target.Credential;
                var copiedTarget = new MonitoringTarget(
                    copyName,
                    target.HostName,
                    target.Kind,
                    copiedCredential,
                    target.ParentPath,
                    operatingSystem: target.OperatingSystem,
                    hostType: target.HostType,
                    credentialPolicy: target.CredentialPolicy)
                {
                    Icon = target.Icon,
                    Description = target.Description,
                    GatewayName = target.GatewayName,
                    OwnerNode = target.OwnerNode,
                    VirtualMachineState = target.VirtualMachineState,
                    AllowUntrustedCertificate = target.AllowUntrustedCertificate,
                    DiscoveryInfo = target.DiscoveryInfo,
                    PingMonitorEnabled = target.PingMonitorEnabled,
                    LivePerformanceCountersEnabled = target.LivePerformanceCountersEnabled,
                    EnableFileExplorer = target.EnableFileExplorer,
                    ApplicationPath = target.ApplicationPath,
                    ApplicationArguments = target.ApplicationArguments,
                    ExtractedApplicationIconPath = target.ExtractedApplicationIconPath,
                    ExtractedApplicationIconData = target.ExtractedApplicationIconData,
                    ProxmoxVmId = target.ProxmoxVmId,
                    ProxmoxVmType = target.ProxmoxVmType,
                    CredentialName = target.CredentialName,
                };

                if (_keepass.IsOpen)
                {
                    // The copy's entry is written with the full set of the source's fields,
                    // including the host's own user name and password only under the
                    // HostCredentials policy.
                    _keepass.UpsertTarget(
                        target.ParentPath,
                        copyName,
                        target.Kind,
                        target.CredentialName,
                        target.GatewayName,
                        target.OperatingSystem,
                        target.HostType,
                        target.CredentialPolicy == CredentialPolicy.HostCredentials ? copiedCredential?.UserName : null,
                        target.CredentialPolicy == CredentialPolicy.HostCredentials ? copiedCredential?.GetPlainText() : null,
                        target.HostName,
                        target.CredentialPolicy,
                        target.Icon,
                        target.OwnerNode,
                        target.VirtualMachineState,
                        target.AllowUntrustedCertificate,
                        target.ProxmoxVmId,
                        target.ProxmoxVmType,
                        target.PingMonitorEnabled,
                        target.LivePerformanceCountersEnabled,
                        target.Description,
                        target.EnableFileExplorer,
                        target.ApplicationPath,
                        target.ApplicationArguments,
                        target.ExtractedApplicationIconData);
                    // Discovery data and connection settings are saved by calls separate from the
                    // entry itself, so each is copied in its own call and only when present.
                    if (copiedTarget.DiscoveryInfo != null)
                        _keepass.SaveDiscoveredHosts(copiedTarget.ParentPath, [copiedTarget]);
                    if (connection != null)
                        _keepass.SaveConnectionSettings(target.ParentPath, copyName, connection);
                }

                // The copy joins the tree only after every KeePass write has returned, so a
                // failure leaves the tree without it.
                siblings.Add(copiedTarget);
                StatusText.Text = $"Copied '{target.Name}' to '{copyName}'.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not copy host: {ex.Message}";
            }
        }

        /// <summary>
        /// Starts inline rename by seeding EditName with the current name and setting IsRenaming;
        /// focusing the text box is queued at Input priority so it runs after the dispatcher has
        /// handled the flag change and the box can be found in the visual tree.
        /// </summary>
        private void ContextRenameClick(object sender, RoutedEventArgs e)
        {
            var target = GetContextTarget(sender);
            if (target is null || target.IsProtectedClusterFolder)
                return;

            target.EditName = target.Name;
            target.IsRenaming = true;
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => FocusRenameTextBox(target)));
        }

        /// <summary>
        /// Enter commits and Escape cancels, both marking the key handled; other keys pass on to
        /// the text box.
        /// </summary>
        private void RenameTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox || textBox.DataContext is not MonitoringTarget target)
                return;

            if (e.Key == Key.Enter)
            {
                CommitRename(target);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelRename(target);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Queues the same focus call when a rename box loads, covering a box that appears after
        /// the call queued by ContextRenameClick has already run.
        /// </summary>
        private void RenameTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is MonitoringTarget target)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() => FocusRenameTextBox(target)));
        }

        private void FocusRenameTextBox(MonitoringTarget target)
        {
            var textBox = FindVisualChild<TextBox>(TargetsTree, target);
            // Returns quietly if no matching box is in the visual tree or the rename has already
            // ended, so a late queued call does nothing.
            if (textBox is null || !target.IsRenaming)
                return;

            textBox.Text = target.EditName;
            textBox.Focus();
            textBox.SelectAll();
        }

        /// <summary>
        /// Depth-first walk of the visual tree that checks each child before its descendants and
        /// returns the first T whose DataContext is the target itself, compared by reference.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent, MonitoringTarget target) where T : FrameworkElement
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild && typedChild.DataContext == target)
                    return typedChild;

                var nested = FindVisualChild<T>(child, target);
                if (nested is not null)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Same walk without the DataContext test: returns the first element of type T, a child
        /// being taken before its descendants.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if ((child as T ?? FindVisualChild<T>(child)) is { } found)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Focus loss commits only while IsRenaming is set; every path through CommitRename and
        /// CancelRename clears it, so the focus loss that follows Enter does not commit a second
        /// time.
        /// </summary>
        private void RenameTextBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is MonitoringTarget target && target.IsRenaming)
                CommitRename(target);
        }

        /// <summary>
        /// Commits an inline rename of a group or host. Empty or unchanged names cancel; reserved
        /// names and names used by another sibling show a message and cancel. The unchanged test is
        /// case-sensitive, so "web" to "Web" counts as a rename.
        /// </summary>
        private void CommitRename(MonitoringTarget target)
        {
            if (target.IsProtectedClusterFolder)
            {
                target.IsRenaming = false;
                return;
            }

            var newName = target.EditName.Trim();
            if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, target.Name, StringComparison.Ordinal))
            {
                CancelRename(target);
                return;
            }

            if (IsReservedGroupName(newName))
            {
                StatusText.Text = target.IsGroup
                    ? "The group names 'Credentials' and 'RDS Gateways' are reserved."
                    : "The host names 'Credentials' and 'RDS Gateways' are reserved.";
                CancelRename(target);
                return;
            }

            // When the target is not found in the tree, no duplicate check is made.
            var siblings = FindOwningCollection(_targets, target);
            if (siblings is not null && IsNameTaken(siblings, newName, exclude: target))
            {
                StatusText.Text = $"An item named '{newName}' already exists at this level.";
                CancelRename(target);
                return;
            }

            try
            {
                var oldName = target.Name;
                // Taken before the rename, because afterwards Name no longer holds the old value
                // to compare with.
                var hostNameWasDefault = string.Equals(target.HostName, oldName, StringComparison.OrdinalIgnoreCase);
                var oldFavoriteRoots = target.ParentPath.Append(oldName).ToArray();
                // Groups and hosts are renamed through different KeePass calls; for a host whose
                // host name followed its name, the entry is then rewritten under the new name so
                // its stored host name follows too.
                if (_keepass.IsOpen)
                {
                    if (target.IsGroup)
                        _keepass.RenameGroup(target.ParentPath, target.Name, newName);
                    else
                    {
                        _keepass.RenameTarget(target.ParentPath, target.Name, newName);
                        if (hostNameWasDefault)
                            _keepass.UpsertTarget(
                                target.ParentPath,
                                newName,
                                target.Kind,
                                target.CredentialName,
                                target.GatewayName,
                                target.OperatingSystem,
                                target.HostType,
                                // Only a host's own credential is stored in its entry; the other stored
                                // fields are passed as they are, since the entry is rewritten whole.
                                target.CredentialPolicy == CredentialPolicy.HostCredentials ? target.Credential?.UserName : null,
                                target.CredentialPolicy == CredentialPolicy.HostCredentials ? target.Credential?.GetPlainText() : null,
                                hostName: newName,
                                credentialPolicy: target.CredentialPolicy,
                                icon: target.Icon,
                                ownerNode: target.OwnerNode,
                                virtualMachineState: target.VirtualMachineState);
                    }
                }

                target.Name = newName;
                if (hostNameWasDefault && !target.IsGroup)
                    target.HostName = newName;
                target.IsRenaming = false;

                // Child paths include the names of their ancestors, so renaming a group, or a
                // cluster or host with folders, has to rewrite every path below it.
                UpdateDescendantPaths(target, target.ParentPath.Concat(new[] { newName }).ToArray());
                UpdateFavoriteReferencePaths(oldFavoriteRoots, target.ParentPath.Append(newName).ToArray());
                SaveFavoriteGrids();
                BuildFavoriteTree();

                StatusText.Text = $"Renamed '{oldName}' to '{newName}'.";
            }
            catch (Exception ex)
            {
                // On failure the inline box closes with the old name still in place, since Name is
                // set only after the KeePass calls.
                target.IsRenaming = false;
                StatusText.Text = $"Could not rename item: {ex.Message}";
            }
        }

        /// <summary>
        /// Resetting EditName makes the next rename start from the current name rather than from
        /// the abandoned text.
        /// </summary>
        private static void CancelRename(MonitoringTarget target)
        {
            target.EditName = target.Name;
            target.IsRenaming = false;
        }

        /// <summary>
        /// Asks for confirmation because a target is deleted with all its children; any answer but
        /// Yes leaves everything as it was. Protected cluster folders cannot be deleted here.
        /// </summary>
        private void ContextDeleteClick(object sender, RoutedEventArgs e)
        {
            var target = GetContextTarget(sender);
            if (target is null || target.IsProtectedClusterFolder)
                return;

            var confirm = MessageBox.Show(
                this,
                $"Delete '{target.Name}' and all its children?",
                "Confirm delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;

            RemoveTarget(target);
        }

        /// <summary>
        /// Removes the target from its owning collection through TargetRemovalService, with a
        /// callback that mirrors a removed item into KeePass when it is open. If Remove returns
        /// false, the method stops before the selection, monitoring and favourites are refreshed.
        /// </summary>
        private void RemoveTarget(MonitoringTarget target)
        {
            try
            {
                if (!TargetRemovalService.Remove(FindOwningCollection(_targets, target), target, removed =>
                {
                    if (!_keepass.IsOpen)
                        return;

                    // Docker folders are not stored. A cluster's or host's own folders sit in a
                    // group of its name, so every target is removed with RemoveCluster, which
                    // takes both.
                    if (_dockerFolders.Remove(removed))
                        return;
                    if (removed.IsGroup)
                        _keepass.RemoveGroup(removed.ParentPath, removed.Name);
                    else
                        _keepass.RemoveCluster(removed.ParentPath, removed.Name);
                }))
                {
                    return;
                }

                // The selection is cleared when nothing is selected or the selected target is no
                // longer anywhere in the tree, for example when it sat inside the deleted group;
                // its metric rows are cleared with it.
                if (_selectedTarget is null || FindOwningCollection(_targets, _selectedTarget) is null)
                {
                    _selectedTarget = null;
                    SelectedTargetText.Text = "Select a target";
                    _metricRows.Clear();
                    UpdatePerformanceTabVisibility();
                }

                RefreshMonitoringTargets();
                // Favourites of removed hosts leave the tree and the tiles.
                BuildFavoriteTree();
                RefreshFavoriteGridTiles();
                StatusText.Text = $"Deleted '{target.Name}'.";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Could not delete item: {ex.Message}";
            }
        }

        /// <summary>
        /// Each child moves to the new group path, and each child with children of its own (a
        /// subgroup, or a cluster's or host's folders) recurses with its name added. For example,
        /// renaming X under ["A"] to Y gives children ["A","Y"], and the children of subgroup Z get
        /// ["A","Y","Z"].
        /// </summary>
        private static void UpdateDescendantPaths(MonitoringTarget group, IReadOnlyList<string> groupPath)
        {
            foreach (var child in group.Children)
            {
                child.MoveTo(groupPath);
                UpdateDescendantPaths(child, groupPath.Concat(new[] { child.Name }).ToArray());
            }
        }

        private void TargetSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyTargetFilter(TargetSearchTextBox.Text);
        }

        /// <summary>
        /// A null search text becomes an empty query, which makes every target visible.
        /// </summary>
        private void ApplyTargetFilter(string searchText)
        {
            var query = searchText?.Trim() ?? string.Empty;
            foreach (var target in _targets)
                ApplyTargetFilter(target, query);
        }

        /// <summary>
        /// Visits children before their parent and returns whether the target stays visible: it
        /// shows if its name contains the query, ignoring case, or if any descendant shows. The
        /// compound |= still calls the filter on every child, so each child's flag is updated even
        /// after one has matched.
        /// </summary>
        private static bool ApplyTargetFilter(MonitoringTarget target, string query)
        {
            var childMatches = false;
            foreach (var child in target.Children)
                childMatches |= ApplyTargetFilter(child, query);

            var matches = query.Length == 0
                || target.Name.Contains(query, StringComparison.OrdinalIgnoreCase);

            target.IsSearchVisible = matches || childMatches;
            // Only a non-empty query expands parents of matches, and clearing the search leaves
            // expansion as it is. Example: a query "sql" matching only a grandchild shows that
            // grandchild and shows and expands its parent and grandparent.
            if (query.Length > 0 && childMatches)
                target.IsExpanded = true;

            return target.IsSearchVisible;
        }

        #endregion
    }
}
