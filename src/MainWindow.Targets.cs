/*
 * Drives the targets tree in the main window: a code-built modal dialog for entering RDS gateway
 * details, drag-and-drop reordering and regrouping of targets, per-node context menu set-up, and
 * recursive lookups over the target hierarchy. A drag runs through four handlers in order. Mouse
 * down records the start point and the item under the cursor. Mouse move starts the drag once the
 * pointer passes the system drag threshold. DragOver stores the destination and drop position in
 * _dropTarget and _dropPosition and places the indicator line. Drop reads those fields back, then
 * updates `_keepass` (when open), the in-memory collections, descendant paths and favorites.
 */
using LorneRo.Models;
using WpfMessageBox = System.Windows.MessageBox;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfThickness = System.Windows.Thickness;

namespace LorneRo;

public partial class MainWindow
{

    /// <summary>
    /// Returns null when the dialog is cancelled or closed. Otherwise it returns trimmed field
    /// values. Fields start from the existing gateway, or from empty text and port 443 for a new
    /// one.
    /// </summary>
    private GatewayInput? PromptGateway(RdsGateway? existing)
    {
        var dialog = new Window
        {
            Title = existing == null ? "Add RDS gateway" : $"Edit RDS gateway - {existing.Name}",
            Width = 380,
            Height = 420,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };

        var nameBox = new TextBox { Margin = new WpfThickness(0, 6, 0, 8), Text = existing?.Name ?? string.Empty };
        var hostBox = new TextBox { Margin = new WpfThickness(0, 6, 0, 8), Text = existing?.HostName ?? string.Empty };
        var portBox = new TextBox { Margin = new WpfThickness(0, 6, 0, 10), Text = (existing?.Port ?? 443).ToString() };
        var descriptionBox = new TextBox
        {
            Margin = new WpfThickness(0, 6, 0, 10),
            Text = existing?.Description ?? string.Empty,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 50
        };
        var overrideBox = new CheckBox
        {
            Content = "Use override credential from this gateway",
            Margin = new WpfThickness(0, 6, 0, 8),
            IsChecked = existing?.UseOverrideCredential ?? false
        };
        var credentialCombo = new ComboBox { Margin = new WpfThickness(0, 0, 0, 10) };
        credentialCombo.Items.Add("(none)");
        // Credential names are listed only while `_keepass` is open; otherwise the combo holds
        // just the "(none)" placeholder.
        foreach (var name in _keepass.IsOpen ? _keepass.GetCredentialNames() : Array.Empty<string>())
        {
            credentialCombo.Items.Add(name);
        }

        string? existingCredential = existing?.DefaultCredentialName;
        // The stored credential is matched ignoring case. If it is not in the list, for example
        // because `_keepass` is closed, "(none)" is selected, and saving then returns no default
        // credential.
        credentialCombo.SelectedItem = string.IsNullOrEmpty(existingCredential)
            ? "(none)"
            : credentialCombo.Items.Cast<string>().FirstOrDefault(item => string.Equals(item, existingCredential, StringComparison.OrdinalIgnoreCase)) ?? "(none)";
        // The combo is enabled only while the override box is checked; the two handlers below keep
        // this in sync. Disabling it does not clear its selection.
        credentialCombo.IsEnabled = overrideBox.IsChecked == true;

        overrideBox.Checked += (_, _) => credentialCombo.IsEnabled = true;
        overrideBox.Unchecked += (_, _) => credentialCombo.IsEnabled = false;

        var okButton = new Button { Content = "Save", Width = 75, IsDefault = true, Margin = new WpfThickness(0, 0, 6, 0) };
        var cancelButton = new Button { Content = "Cancel", Width = 75, IsCancel = true };

        var panel = new StackPanel { Margin = new WpfThickness(12) };
        panel.Children.Add(new TextBlock { Text = "Gateway name:" });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = "Host name:" });
        panel.Children.Add(hostBox);
        panel.Children.Add(new TextBlock { Text = "Port:" });
        panel.Children.Add(portBox);
        panel.Children.Add(new TextBlock { Text = "Description:" });
        panel.Children.Add(descriptionBox);
        panel.Children.Add(overrideBox);
        panel.Children.Add(new TextBlock { Text = "Override credential (used instead of the node's credential when checked above):" });
        panel.Children.Add(credentialCombo);

        var buttonRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = WpfHorizontalAlignment.Right
        };
        buttonRow.Children.Add(okButton);
        buttonRow.Children.Add(cancelButton);
        panel.Children.Add(buttonRow);
        dialog.Content = panel;

        dialog.Loaded += (_, _) => nameBox.Focus();
        // Save keeps the dialog open until name and host are non-blank and the port parses to
        // 1..65535. For example, "0" or "70000" is rejected, while "3389" passes. Only a passing
        // check sets DialogResult, which closes the dialog.
        okButton.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(hostBox.Text) ||
               !int.TryParse(portBox.Text, out var checkPort) || checkPort <= 0 || checkPort > 65535)
            {
                WpfMessageBox.Show(dialog, "Enter a name, host name, and a valid port (1-65535).", "RDS gateway",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            dialog.DialogResult = true;
        };

        // ShowDialog returns true only after Save has set DialogResult. Cancel (IsCancel) or
        // closing the window yields false or null.
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        var selectedCredential = credentialCombo.SelectedItem as string;
        // The "(none)" placeholder maps to null. A real selection is returned even when the
        // override box is unchecked.
        var defaultCredential = string.IsNullOrWhiteSpace(selectedCredential) || selectedCredential == "(none)" ? null : selectedCredential;

        // int.Parse cannot fail here. The Save check already parsed the same text with
        // int.TryParse, whose default style allows the surrounding whitespace that Trim removes.
        return new GatewayInput(nameBox.Text.Trim(), hostBox.Text.Trim(), int.Parse(portBox.Text.Trim()),
            descriptionBox.Text.Trim(), defaultCredential, overrideBox.IsChecked == true);
    }
    /// <summary>
    /// Walks up the visual tree from the element that was hit to the nearest TreeViewItem. It
    /// returns null when there is none, such as for empty space below the last node.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(DependencyObject? source)
    {
        while (source != null && source is not TreeViewItem)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);

        return source as TreeViewItem;
    }

    private void TargetsTreePreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Preview events run before the TreeViewItem handles the press, so the start point and
        // dragged target are recorded even when selection changes.
        _dragStartPoint = e.GetPosition(TargetsTree);
        _draggedTarget = FindTreeViewItem(e.OriginalSource as DependencyObject)?.DataContext as MonitoringTarget;
    }

    private void TargetsTreePreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // No drag begins unless the left button is still held and the press landed on a target.
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || _draggedTarget == null)
            return;

        var position = e.GetPosition(TargetsTree);
        // Small jitters are ignored until the pointer passes the system minimum drag distance on
        // either axis. With a threshold of 4, a move of 3 by 2 returns, while 5 by 0 starts the
        // drag.
        if (Math.Abs(position.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        // DoDragDrop blocks until the drop completes or is cancelled. Clearing _draggedTarget
        // afterwards stops further moves from starting a second drag before the next press.
        System.Windows.DragDrop.DoDragDrop(TargetsTree, new System.Windows.DataObject(typeof(MonitoringTarget), _draggedTarget), System.Windows.DragDropEffects.Move);
        _draggedTarget = null;
        ClearDropIndicator();
    }

    private void TargetsTreeDragOver(object sender, System.Windows.DragEventArgs e)
    {
        var dragged = e.Data.GetData(typeof(MonitoringTarget)) as MonitoringTarget;
        var item = FindTreeViewItem(e.OriginalSource as DependencyObject);
        // Hovering over empty space refuses the drop and forgets any earlier destination, so a
        // later Drop there finds nothing to move.
        if (item == null)
        {
            _dropTarget = null;
            _dropPosition = DropPosition.After;
            e.Effects = System.Windows.DragDropEffects.None;
            ClearDropIndicator();
            e.Handled = true;
            return;
        }

        var destination = item.DataContext as MonitoringTarget;
        _dropTarget = destination;
        // The destination and position are stored for TargetsTreeDrop, which reads them instead of
        // recomputing from its own event position.
        _dropPosition = GetDropPosition(item, e.GetPosition(item));
        var allowed = CanMoveTarget(dragged, destination, _dropPosition);
        e.Effects = allowed ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
        if (allowed && item != null)
            ShowDropIndicator(item, _dropPosition);
        else
            ClearDropIndicator();
        e.Handled = true;
    }

    private void TargetsTreeDrop(object sender, System.Windows.DragEventArgs e)
    {
        var dragged = e.Data.GetData(typeof(MonitoringTarget)) as MonitoringTarget;
        // _dropTarget normally comes from the last DragOver. If ClearDropIndicator has reset it,
        // the item under the drop point is used instead, while _dropPosition keeps its last value.
        var destination = _dropTarget ?? (FindTreeViewItem(e.OriginalSource as DependencyObject)?.DataContext as MonitoringTarget);
        if (!CanMoveTarget(dragged, destination, _dropPosition) || destination == null)
        {
            e.Handled = true;
            return;
        }
        // A dragged item not found anywhere under _targets is ignored.
        var sourceCollection = FindOwningCollection(_targets, dragged!);
        if (sourceCollection == null)
        {
            e.Handled = true;
            return;
        }
        // An Inside drop targets the group's own Children. Before and After target the list
        // holding the destination, falling back to the root list.
        var destinationCollection = _dropPosition == DropPosition.Inside
            ? destination.Children
            : FindOwningCollection(_targets, destination) ?? _targets;
        // Names must be unique among siblings ignoring case. On a clash only the status text
        // changes and nothing moves.
        if (IsNameTaken(destinationCollection, dragged!.Name, dragged))
        {
            StatusText.Text = $"An item named '{dragged.Name}' already exists in group '{destination.Name}'.";
            return;
        }

        try
        {
            // A drop within the same list is a pure reorder. The item is removed first, so the
            // IndexOf that follows already reflects the shift. For example, dragging A After C in
            // [A,B,C,D] removes A to give [B,C,D]; C is at 1, After adds 1, and the result is
            // [B,C,A,D].
            if (ReferenceEquals(sourceCollection, destinationCollection))
            {
                sourceCollection.Remove(dragged!);
                int insertIndex = destinationCollection.IndexOf(destination) + (_dropPosition == DropPosition.After ? 1 : 0);
                destinationCollection.Insert(Math.Clamp(insertIndex, 0, destinationCollection.Count), dragged!);
                if (_keepass.IsOpen)
                    _keepass.SaveTargetOrder(dragged!.ParentPath, sourceCollection);
            }
            else
            {
                // A destination "Web" with parent path ["Lab"] gives ["Lab","Web"] for Inside and
                // ["Lab"] for Before or After.
                var newParentPath = _dropPosition == DropPosition.Inside
                    ? destination.ParentPath.Concat([destination.Name]).ToArray()
                    : destination.ParentPath;
                var oldParentPath = dragged!.ParentPath;
                // `_keepass` is updated before the in-memory tree. If MoveGroup or MoveTarget
                // throws, the catch reports it while the collections are still untouched.
                if (_keepass.IsOpen)
                {
                    if (dragged.IsGroup)
                        _keepass.MoveGroup(oldParentPath, newParentPath, dragged.Name);
                    else
                        _keepass.MoveTarget(oldParentPath, newParentPath, dragged.Name);
                }

                // The old full path is captured before MoveTo changes ParentPath, because favorite
                // references are rewritten from it.
                string[] oldPathPrefix = oldParentPath.Concat([dragged.Name]).ToArray();
                sourceCollection.Remove(dragged!);
                dragged.MoveTo(newParentPath);
                // Inside appends to the group; Before and After place it beside the destination,
                // as a reorder does.
                int insertIndex = _dropPosition == DropPosition.Inside
                    ? destinationCollection.Count
                    : destinationCollection.IndexOf(destination) + (_dropPosition == DropPosition.After ? 1 : 0);
                // IndexOf yields -1 when the destination is not in the fallback root list. Clamp
                // then turns a Before index of -1 into 0, and keeps any index within 0..Count.
                destinationCollection.Insert(Math.Clamp(insertIndex, 0, destinationCollection.Count), dragged);
                // The moved node's children still carry the old prefix until UpdateDescendantPaths
                // rewrites them under the new full path.
                UpdateDescendantPaths(dragged, newParentPath.Concat([dragged.Name]).ToArray());
                UpdateFavoriteReferencePaths(oldPathPrefix, newParentPath.Concat([dragged.Name]).ToArray());

                if (_keepass.IsOpen)
                {
                    _keepass.SaveTargetOrder(oldParentPath, sourceCollection);
                    _keepass.SaveTargetOrder(newParentPath, destinationCollection);
                }

                // Favorites hold path references, so the favorites tree is rebuilt and the grids
                // saved after the paths change.
                BuildFavoriteTree();
                SaveFavoriteGrids();
            }

            StatusText.Text = $"Moved '{dragged.Name}'.";
        }
        catch (Exception ex)
        {
            // When the dragged and destination items share a name, the failure is reported as a
            // name clash instead of the raw exception text.
            StatusText.Text = destination != null && string.Equals(dragged.Name, destination.Name, StringComparison.OrdinalIgnoreCase) && !ReferenceEquals(dragged, destination)
                ? $"Could not move target: The name '{dragged.Name}' is already in use in the destination group."
                : $"Could not move target: {ex.Message}";
        }

        e.Handled = true;
        ClearDropIndicator();
    }

    /// <summary>
    /// A move is refused onto the item itself or onto any of its descendants, since either would
    /// detach the subtree from the tree.
    /// </summary>
    private static bool CanMoveTarget(MonitoringTarget? dragged, MonitoringTarget? destination, DropPosition position)
    {
        // Nodes, Guests and Docker folders are built by discovery, so they neither move nor take
        // items dropped into them.
        return dragged != null &&
               destination != null &&
               !ReferenceEquals(dragged, destination) &&
               !IsDescendant(destination, dragged) &&
               !dragged.IsProtectedClusterFolder &&
               !(position == DropPosition.Inside && destination.IsProtectedClusterFolder);
    }

    /// <summary>
    /// For groups, the middle half of the row means Inside, the top quarter Before, and the bottom
    /// quarter After. With a height of 20, y=3 gives Before, y=10 gives Inside and y=17 gives
    /// After. Other rows split at the middle, so y=9 gives Before and y=11 gives After.
    /// </summary>
    private static DropPosition GetDropPosition(TreeViewItem item, System.Windows.Point position)
    {
        var target = item.DataContext as MonitoringTarget;
        if (target is { IsGroup: true } &&
            position.Y > item.ActualHeight * 0.25 &&
            position.Y < item.ActualHeight * 0.75)
        {
            return DropPosition.Inside;
        }

        return position.Y < item.ActualHeight / 2 ? DropPosition.Before : DropPosition.After;
    }

    private void ShowDropIndicator(TreeViewItem item, DropPosition position)
    {
        // The line sits on the row's top edge for Before and its bottom edge for After, converted
        // into TargetsTreeHost coordinates for the canvas.
        var point = item.TranslatePoint(new System.Windows.Point(0, position == DropPosition.After ? item.ActualHeight : 0), TargetsTreeHost);
        System.Windows.Controls.Canvas.SetLeft(DropIndicator, 0);
        System.Windows.Controls.Canvas.SetTop(DropIndicator, point.Y);
        // The width is kept 4 units short of the host and never goes negative. The line is hidden
        // for Inside drops.
        DropIndicator.Width = Math.Max(0, TargetsTreeHost.ActualWidth - 4);
        DropIndicator.Visibility = position == DropPosition.Inside
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private void ClearDropIndicator()
    {
        // Resetting _dropTarget here means a Drop that arrives without a fresh DragOver falls back
        // to hit-testing.
        _dropTarget = null;
        DropIndicator.Visibility = System.Windows.Visibility.Collapsed;
    }


    /// <summary>
    /// Searches the ancestor's children at every depth by reference. It returns false when the
    /// candidate is the ancestor itself.
    /// </summary>
    private static bool IsDescendant(MonitoringTarget candidate, MonitoringTarget ancestor)
    {
        foreach (var child in ancestor.Children)
        {
            if (ReferenceEquals(child, candidate) || IsDescendant(candidate, child))
                return true;
        }

        return false;
    }
    private MonitoringTarget? GetContextTarget(object sender)
    {
        // Menu items inherit the DataContext of the node whose context menu opened, so this yields
        // that node.
        return (sender as FrameworkElement)?.DataContext as MonitoringTarget;
    }

    private static string GetConnectionMethodName(ConnectionType type)
    {
        // Any connection type without a label here falls back to its enum name.
        return type switch
        {
            ConnectionType.Rds => "RDS (Remote Desktop)",
            ConnectionType.Ssh => "SSH",
            ConnectionType.Telnet => "Telnet",
            ConnectionType.Browser => "Browser",
            ConnectionType.HyperVConsole => "Hyper-V Console",
            ConnectionType.Vnc => "VNC",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Runs on every opening, so menu state always reflects the current target and open sessions.
    /// Menu items are found by their Tag strings.
    /// </summary>
    private void NodeContextMenuOpened(object sender, RoutedEventArgs e)
    {
        var menu = sender as ContextMenu;
        var connectItem = menu?.Items.OfType<MenuItem>().FirstOrDefault(item => string.Equals(item.Tag as string, "TerminalConnection", StringComparison.Ordinal));
        if (connectItem == null)
            return;

        var target = menu!.DataContext as MonitoringTarget;
        bool isProtectedClusterFolder = target?.IsProtectedClusterFolder == true;

        // A session counts as open when the target's key is in any of the five session
        // dictionaries. Groups never count as having one.
        bool sessionOpen = target != null && !target.IsGroup && (_sshTerminalSessions.ContainsKey(GetTerminalSessionKey(target)) || _embeddedConsoleSessions.ContainsKey(GetTerminalSessionKey(target)) || _embeddedRdpSessions.ContainsKey(GetTerminalSessionKey(target)) || _embeddedVncSessions.ContainsKey(GetTerminalSessionKey(target)) || _webConsoleSessions.ContainsKey(GetTerminalSessionKey(target)));
        connectItem.IsEnabled = target != null && !target.IsGroup;
        connectItem.Header = sessionOpen ? "Disconnect" : "Connect";

        var connectionTypeItem = menu.Items.OfType<MenuItem>().FirstOrDefault(item => item.Tag as string == "ConnectionMethods");
        if (connectionTypeItem != null)
        {
            // The submenu is cleared first so repeated openings do not pile up duplicate method
            // items.
            connectionTypeItem.Items.Clear();
            connectionTypeItem.IsEnabled = target != null && !target.IsGroup;
            if (target != null && !target.IsGroup)
            {
                var settings = GetTargetConnectionSettings(target);
                if (!sessionOpen)
                {
                    connectItem.Header = $"Connect ({GetConnectionMethodName(settings.ConnectionType)})";
                }
                // One item is added per enabled connection type, and the target's default method
                // is marked.
                foreach (var method in settings.EnabledConnectionTypes)
                {
                    var methodItem = new MenuItem { Header = GetConnectionMethodName(method) + (method == settings.ConnectionType ? " (default)" : string.Empty) };
                    // Each handler captures its own method and target. It selects the target,
                    // shows the terminal tab and connects with that method instead of the default.
                    methodItem.Click += (_, args) =>
                    {
                        SelectTreeItem(target);
                        _selectedTarget = target;
                        TerminalTabItem.Visibility = System.Windows.Visibility.Visible;
                        SelectedTargetText.Text = target.Name;
                        TerminalTargetText.Text = target.Name;
                        LoadConnectionSettingsIntoForm(target, null);
                        ShowTerminalSession(target);
                        RightPaneTabControl.SelectedItem = TerminalTabItem;
                        ConnectSelectedTarget(method, true);
                        args.Handled = true;
                    };
                    connectionTypeItem.Items.Add(methodItem);
                }
            }
        }

        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            if (item.Tag as string == "RescanTarget")
            {
                item.Visibility = target != null && !target.IsGroup && (IsClusterTarget(target) || IsStandaloneHyperVHost(target) || IsStandaloneProxmoxHost(target))
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                // Rescan stays visible for cluster and standalone host targets, but is disabled
                // while a discovery or inventory poll for the same key is running.
                item.IsEnabled = target != null && !target.IsGroup && !_clusterDiscoveryPolls.Contains(GetTerminalSessionKey(target)) && !_hyperVInventoryPolls.Contains(GetTerminalSessionKey(target));
            }
            if (item.Tag as string == "ScanSubnet")
            {
                item.Visibility = target?.IsSubnet == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                // Only one subnet scan runs at a time. Cancel is enabled only on the subnet
                // currently being scanned.
                item.IsEnabled = _scanningSubnet == null;
            }
            if (item.Tag as string == "CancelSubnetScan")
            {
                item.Visibility = target?.IsSubnet == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                item.IsEnabled = target != null && ReferenceEquals(target, _scanningSubnet);
            }
            if (item.Tag as string is "EditTarget" or "Properties" or "Rename" or "Delete")
            {
                // Protected cluster folders cannot be edited, renamed, deleted or opened for
                // properties.
                item.IsEnabled = !isProtectedClusterFolder;
            }
            if (item.Tag as string == "CopyHost")
            {
                // Copy host appears only for host-kind targets outside protected folders.
                item.Visibility = target != null && target.Kind == TargetKind.Host && !target.IsProtectedClusterFolder ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                item.IsEnabled = true;
            }
        }
    }

    private void ContextConnectClick(object sender, RoutedEventArgs e)
    {
        var target = GetContextTarget(sender);
        if (target == null || target.IsGroup)
            return;

        SelectTreeItem(target);
        _selectedTarget = target;
        TerminalTabItem.Visibility = System.Windows.Visibility.Visible;
        SelectedTargetText.Text = target.IsCluster ? $"{target.Name} (cluster summary)" : target.Name;
        TerminalTargetText.Text = target.Name;
        ShowSnapshot(target);
        LoadConnectionSettingsIntoForm(target, null);
        ShowTerminalSession(target);
        RightPaneTabControl.SelectedItem = TerminalTabItem;

        // With a session already open, the click goes to ConnectClick, matching the Disconnect
        // label set when the menu opened. Otherwise it connects with saved settings.
        if (_sshTerminalSessions.ContainsKey(GetTerminalSessionKey(target)) || _embeddedConsoleSessions.ContainsKey(GetTerminalSessionKey(target)) || _embeddedRdpSessions.ContainsKey(GetTerminalSessionKey(target)) || _embeddedVncSessions.ContainsKey(GetTerminalSessionKey(target)) || _webConsoleSessions.ContainsKey(GetTerminalSessionKey(target)))
        {
            ConnectClick(this, new RoutedEventArgs());
            return;
        }

        ConnectSelectedTarget(useSavedSettings: true);
    }

    private void ContextPropertiesClick(object sender, RoutedEventArgs e)
    {
        var target = GetContextTarget(sender);
        if (target == null)
            return;

        // Groups go through the normal selection handler, passing the previous selection as the
        // old value, and then switch to the properties tab.
        if (target.IsGroup)
        {
            TargetSelected(this, new RoutedPropertyChangedEventArgs<object>(_selectedTarget, target));
            SelectTreeItem(target);
            RightPaneTabControl.SelectedItem = PropertiesTabItem;
            return;
        }

        _selectedTarget = target;
        SelectedTargetText.Text = target.IsCluster ? $"{target.Name} (cluster summary)" : target.Name;
        TerminalTargetText.Text = target.Name;
        ShowSnapshot(target);
        LoadConnectionSettingsIntoForm(target, null);
        ShowTerminalSession(target);
        RightPaneTabControl.SelectedItem = PropertiesTabItem;
        LoadGeneralSettingsIntoForm(target);
    }

    /// <summary>
    /// Returns the node itself when it is a group, otherwise its parent group. Root-level items
    /// yield null.
    /// </summary>
    private MonitoringTarget? GetContextParentGroup(object sender)
    {
        var target = GetContextTarget(sender);
        if (target?.IsGroup == true)
            return target;
        if (target == null)
            return null;
        return FindParentGroup(_targets, target);
    }

    /// <summary>
    /// Depth-first: the list (the roots or a node's Children) that directly holds the target, or
    /// null when none does.
    /// </summary>
    private static System.Collections.ObjectModel.ObservableCollection<MonitoringTarget>? FindOwningCollection(System.Collections.ObjectModel.ObservableCollection<MonitoringTarget> items, MonitoringTarget target)
    {
        if (items.Contains(target))
            return items;
        foreach (var item in items)
        {
            if (FindOwningCollection(item.Children, target) is { } owner)
                return owner;
        }

        return null;
    }

    /// <summary>
    /// Names compare ignoring case and node kind; exclude is the item being renamed or moved.
    /// </summary>
    private static bool IsNameTaken(IEnumerable<MonitoringTarget> siblings, string name, MonitoringTarget? exclude = null) =>
        siblings.Any(sibling => !ReferenceEquals(sibling, exclude) && string.Equals(sibling.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The vault keeps credentials and gateways in groups of these names.
    /// </summary>
    private static bool IsReservedGroupName(string name) =>
        name.Trim().Equals("Credentials", StringComparison.OrdinalIgnoreCase) || name.Trim().Equals("RDS Gateways", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The search stops at the first item whose Children hold the target. It returns null there if
    /// that item is not a group, and root-level targets are never matched.
    /// </summary>
    private static MonitoringTarget? FindParentGroup(IEnumerable<MonitoringTarget> items, MonitoringTarget target)
    {
        foreach (var item in items)
        {
            if (item.Children.Contains(target))
                return item.IsGroup ? item : null;

            var found = FindParentGroup(item.Children, target);
            if (found is not null)
                return found;
        }

        return null;
    }
}
