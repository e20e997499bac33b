/*
 * Keeps the user's favourite hosts in two places, both lists of host session keys compared
 * case-insensitively: a list of loose favourites and a set of named terminal grids. Add, remove,
 * drag-and-drop and path-remap actions change these lists. Add, remove and move then call
 * SaveFavoriteGrids, which writes the settings file and, while the KeePass vault is open, the
 * vault. BuildFavoriteTree then rebuilds the tree from scratch. When the vault is open,
 * LoadFavoritesFromKeePass either replaces the settings favourites with the vault's or, on a first
 * legacy import, pushes the settings favourites into the vault. Selecting a tree node drives the
 * right pane: a grid shows its tiles and layout, a loose host shows a single tile, and the root
 * hides the pane.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorneRo.Models;

namespace LorneRo;

public partial class MainWindow
{
    /// <summary>
    /// Adds the host picked in the targets tree; a group target does nothing.
    /// </summary>
    private void AddFavoriteHostClick(object sender, RoutedEventArgs e)
    {
        if (_selectedTarget == null || _selectedTarget.IsGroup)
        {
            return;
        }

        // The destination grid comes from the tree selection. A selected grid node gives its own
        // grid. A selected host node gives the grid holding that host, or null when the host is
        // loose. Anything else falls back to the last selected grid, so a null result means the
        // loose list.
        var destinationGrid = FavoritesTree.SelectedItem is FavoriteTreeNode { Grid: not null } node
            ? node.Grid
            : FavoritesTree.SelectedItem is FavoriteTreeNode { Target: { } selectedHost }
                ? FindGridForHost(selectedHost)
                : _selectedFavoriteGrid;
        AddTargetToFavorites(_selectedTarget, destinationGrid);
    }

    /// <summary>
    /// A host lives in at most one place, so its key is first removed from the loose list and from
    /// every grid, and then appended to the destination. Example: a host in grid A that is added to
    /// grid B ends up only at the end of B.
    /// </summary>
    private void AddTargetToFavorites(MonitoringTarget target, FavoriteTerminalGrid? destinationGrid)
    {
        var hostPath = GetTerminalSessionKey(target);
        _settings.FavoriteHostPaths.RemoveAll(path =>
            string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));

        foreach (var terminalGrid in _settings.FavoriteTerminalGrids)
        {
            terminalGrid.HostPaths.RemoveAll(path =>
                string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        }

        if (destinationGrid == null)
        {
            _settings.FavoriteHostPaths.Add(hostPath);
        }
        else
        {
            destinationGrid.HostPaths.Add(hostPath);
        }

        // Saving comes before the rebuild because the tree is built from the lists just changed.
        // The destination grid is then selected so that its tiles show the new host.
        target.IsFavorite = true;
        SaveFavoriteGrids();
        BuildFavoriteTree();
        if (destinationGrid != null)
        {
            SelectFavoriteGrid(destinationGrid);
        }
    }

    /// <summary>
    /// Comes from the targets tree's context menu and always adds to the loose list, never to a
    /// grid.
    /// </summary>
    private void ContextAddToFavoritesClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MonitoringTarget { IsGroup: false } target })
        {
            return;
        }

        AddTargetToFavorites(target, null);
    }

    /// <summary>
    /// Only host nodes connect on double-click; grid and root nodes are ignored.
    /// </summary>
    private async void FavoriteTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FavoritesTree.SelectedItem is FavoriteTreeNode { Target: { } target })
        {
            await ConnectFavoriteHostAsync(target);
        }
    }

    /// <summary>
    /// Searches depth-first for the container of one target by reference. Each branch it passes is
    /// expanded and laid out so that its child containers exist; on a collapsed branch
    /// ContainerFromItem returns null. Items that still have no container are skipped, and the
    /// branches it searched stay expanded afterwards.
    /// </summary>
    private static TreeViewItem? FindTargetTreeViewItem(ItemsControl targetsTree, MonitoringTarget target)
    {
        foreach (var item in targetsTree.Items)
        {
            if (targetsTree.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem treeItem)
            {
                continue;
            }

            if (item == target)
            {
                return treeItem;
            }

            treeItem.IsExpanded = true;
            treeItem.UpdateLayout();
            var child = FindTargetTreeViewItem(treeItem, target);
            if (child != null)
            {
                return child;
            }
        }

        return null;
    }

    /// <summary>
    /// The tree has one root node: loose favourites in list order come first, then one node per
    /// grid in settings order, each holding its hosts in stored order. Paths that match no current
    /// host are left out of the tree but stay in settings.
    /// </summary>
    private void BuildFavoriteTree()
    {
        _favoriteTreeRoots.Clear();
        var root = new FavoriteTreeNode { Name = "Favorites", IsRoot = true };
        var allHosts = FlattenTargets(_targets).Where(target => !target.IsGroup).ToArray();
        var grids = _settings.FavoriteTerminalGrids;

        foreach (var target in allHosts)
        {
            // Recomputes IsFavorite for every host, so hosts whose paths were dropped from all
            // lists lose the flag here.
            target.IsFavorite = _settings.FavoriteHostPaths.Contains(GetTerminalSessionKey(target), StringComparer.OrdinalIgnoreCase) ||
                                grids.Any(grid => grid.HostPaths.Contains(GetTerminalSessionKey(target), StringComparer.OrdinalIgnoreCase));
        }
        foreach (var hostPath in _settings.FavoriteHostPaths)
        {
            // A loose path that also appears in any grid is skipped, so that host is shown only
            // under its grid.
            if (_settings.FavoriteTerminalGrids.Any(grid => grid.HostPaths.Contains(hostPath, StringComparer.OrdinalIgnoreCase)))
            {
                continue;
            }

            var target = allHosts.FirstOrDefault(candidate =>
                string.Equals(GetTerminalSessionKey(candidate), hostPath, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                root.Children.Add(new FavoriteTreeNode { Name = target.Name, Target = target });
            }
        }

        foreach (var grid in grids)
        {
            var node = new FavoriteTreeNode { Name = grid.Name, Grid = grid };
            foreach (var hostPath in grid.HostPaths)
            {
                var target = allHosts.FirstOrDefault(candidate =>
                    string.Equals(GetTerminalSessionKey(candidate), hostPath, StringComparison.OrdinalIgnoreCase));
                if (target != null)
                {
                    node.Children.Add(new FavoriteTreeNode { Name = target.Name, Target = target });
                }
            }

            root.Children.Add(node);
        }

        _favoriteTreeRoots.Add(root);
    }

    /// <summary>
    /// Does nothing while the vault is closed. Any exception is written to the trace, and
    /// favourites stay as the last completed step left them.
    /// </summary>
    private void LoadFavoritesFromKeePass()
    {
        if (!_keepass.IsOpen)
        {
            return;
        }

        try
        {
            // On a legacy import with no marker yet, settings are the source: they are written
            // into the vault instead of read from it.
            if (_keepass.ShouldImportLegacyFavorites && !_keepass.HasFavoritesMarker)
            {
                MigrateFavoritesToKeePass();
                return;
            }

            // From here the vault is the source and settings are replaced by its contents. The
            // vault is read before the clears, so a failed read leaves the favourites as they were.
            _keepass.EnsureFavoritesMarker();
            var storedFavorites = _keepass.LoadFavorites();
            _settings.FavoriteHostPaths.Clear();
            _settings.FavoriteTerminalGrids.Clear();
            _favoriteTerminalGrids.Clear();
            var allHosts = FlattenTargets(_targets).Where(target => !target.IsGroup).ToArray();
            foreach (var stored in storedFavorites)
            {
                // Vault favourites store entry ids, not paths. These are matched against the
                // current hosts and turned back into session keys.
                var targets = _keepass.FindTargetsByIds(stored.TargetEntryIds, allHosts);
                // A stored favourite with no grid holds the loose hosts.
                if (stored.Grid == null)
                {
                    _settings.FavoriteHostPaths.AddRange(targets.Select(GetTerminalSessionKey));
                    continue;
                }

                // The grid object from the vault is reused and its path list is rebuilt from the
                // matched hosts.
                stored.Grid.HostPaths = targets.Select(GetTerminalSessionKey).ToList();
                _settings.FavoriteTerminalGrids.Add(stored.Grid);
                _favoriteTerminalGrids.Add(stored.Grid);
            }

            // Only the settings file is written here, because the vault was just the source.
            _settingsService.Save(_settings);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Could not load KeePass favorites: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs only from LoadFavoritesFromKeePass once the vault is open. It mirrors the settings
    /// grids into the grid collection and writes them to the vault, which creates the vault's copy
    /// of the favourites.
    /// </summary>
    private void MigrateFavoritesToKeePass()
    {
        _favoriteTerminalGrids.Clear();
        foreach (var grid in _settings.FavoriteTerminalGrids)
        {
            _favoriteTerminalGrids.Add(grid);
        }

        SaveFavoriteGrids();
        BuildFavoriteTree();
    }

    /// <summary>
    /// Persists favourites after every change: the settings file always, and the vault too while it
    /// is open, since the vault is their source then.
    /// </summary>
    private void SaveFavoriteGrids()
    {
        _settingsService.Save(_settings);
        if (!_keepass.IsOpen)
        {
            return;
        }

        // This host list keeps group targets too; it is passed as-is to the vault writer.
        var allHosts = FlattenTargets(_targets).ToArray();
        // Keys that are already in a grid are collected so that a loose duplicate is written only
        // with its grid.
        var gridPaths = _settings.FavoriteTerminalGrids
            .SelectMany(grid => grid.HostPaths)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only paths that still match a current host are written to the vault, in their order.
        var ungroupedHosts = _settings.FavoriteHostPaths.Where(path => !gridPaths.Contains(path))
            .Select(path => allHosts.FirstOrDefault(target => string.Equals(GetTerminalSessionKey(target), path, StringComparison.OrdinalIgnoreCase)))
            .OfType<MonitoringTarget>()
            .ToArray();
        _keepass.SaveFavorites(_settings.FavoriteTerminalGrids, ungroupedHosts, allHosts);
    }

    /// <summary>
    /// Rewrites favourite keys after a target or its parent path changes; prefixes are joined with
    /// "/". Example: with old "Lab/Rack1" and new "Lab/Rack2", "Lab/Rack1" becomes "Lab/Rack2" and
    /// "Lab/Rack1/web" becomes "Lab/Rack2/web". "Lab/Rack10" stays, because the match needs the "/"
    /// after the prefix. It neither saves nor rebuilds the tree.
    /// </summary>
    private void UpdateFavoriteReferencePaths(
        IReadOnlyList<string> oldPrefix,
        IReadOnlyList<string> newPrefix)
    {
        var oldPath = string.Join("/", oldPrefix);
        var newPath = string.Join("/", newPrefix);

        string Remap(string path)
        {
            if (string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase))
            {
                return newPath;
            }

            return path.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase)
                ? newPath + path[oldPath.Length..]
                : path;
        }

        for (var i = 0; i < _settings.FavoriteHostPaths.Count; i++)
        {
            _settings.FavoriteHostPaths[i] = Remap(_settings.FavoriteHostPaths[i]);
        }

        // Grid paths are rewritten through the grid collection kept beside settings.
        foreach (var grid in _favoriteTerminalGrids)
        {
            for (var i = 0; i < grid.HostPaths.Count; i++)
            {
                grid.HostPaths[i] = Remap(grid.HostPaths[i]);
            }
        }
    }

    /// <summary>
    /// Single-path form: each string becomes a one-element prefix, so it joins back to itself
    /// unchanged.
    /// </summary>
    private void UpdateFavoriteReferencePaths(string oldPath, string newPath) =>
        UpdateFavoriteReferencePaths([oldPath], [newPath]);

    /// <summary>
    /// Acts only on a selected host node. The key is removed from the first grid that holds it, or
    /// from the loose list when no grid does. The tiles are refreshed so the removed host's tile
    /// goes away.
    /// </summary>
    private void RemoveFavoriteHostClick(object sender, RoutedEventArgs e)
    {
        if (FavoritesTree.SelectedItem is not FavoriteTreeNode { Target: { } target })
        {
            return;
        }

        var hostPath = GetTerminalSessionKey(target);
        var grid = FindGridForHost(target);
        if (grid != null)
        {
            grid.HostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            _settings.FavoriteHostPaths.RemoveAll(path =>
                string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        }

        target.IsFavorite = false;
        SaveFavoriteGrids();
        BuildFavoriteTree();
        RefreshFavoriteGridTiles();
    }

    /// <summary>
    /// Returns the first grid in settings order that holds the host's key, or null when the host is
    /// loose or not a favourite.
    /// </summary>
    private FavoriteTerminalGrid? FindGridForHost(MonitoringTarget target)
    {
        var hostPath = GetTerminalSessionKey(target);
        return _settings.FavoriteTerminalGrids.FirstOrDefault(grid => grid.HostPaths.Contains(hostPath, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Records where the press began and which node is under it; FavoriteTreePreviewMouseMove
    /// compares against both to decide when a drag starts.
    /// </summary>
    private void FavoriteTreeMouseDown(object sender, MouseButtonEventArgs e)
    {
        _favoriteTreeDragStart = e.GetPosition(FavoritesTree);
        var item = FindTreeViewItem(e.OriginalSource as DependencyObject);
        _favoriteTreeDragNode = item?.DataContext as FavoriteTreeNode;
    }

    /// <summary>
    /// Acts on the grid recorded by the last tree selection, and does nothing when none is
    /// recorded.
    /// </summary>
    private void DeleteFavoriteGridClick(object sender, RoutedEventArgs e)
    {
        if (_selectedFavoriteGrid is null)
        {
            return;
        }

        DeleteFavoriteGrid(_selectedFavoriteGrid, false);
    }

    /// <summary>
    /// Each new selection first clears broadcast input. The root hides the pane. A grid node
    /// selects that grid. A host inside a grid also selects the whole grid. Only a loose host gets
    /// the single-tile view.
    /// </summary>
    private void FavoritesTreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (FavoritesTree.SelectedItem is not FavoriteTreeNode node)
        {
            return;
        }

        FavoriteGridBroadcastInputCheckBox.IsChecked = false;
        if (node.IsRoot)
        {
            _selectedFavoriteGrid = null;
            _selectedFavoriteHost = null;
            HideFavoriteGrid();
            return;
        }

        if (node.Grid is { } grid)
        {
            SelectFavoriteGrid(grid);
            return;
        }

        var nodeGrid = node.Target == null ? null : FindGridForHost(node.Target);
        if (nodeGrid != null)
        {
            SelectFavoriteGrid(nodeGrid);
            RightPaneTabControl.SelectedItem = FavoriteGridTabItem;
            return;
        }

        _selectedFavoriteGrid = null;
        _selectedFavoriteHost = node.Target;
        // A tile maximized in the grid left behind would hide this host's own tile.
        _maximizedFavoriteTileKey = null;
        FavoriteGridTabItem.Visibility = _selectedFavoriteHost == null ? Visibility.Collapsed : Visibility.Visible;
        FavoriteGridTitleText.Text = _selectedFavoriteHost?.Name ?? string.Empty;
        // Sessions held by the old tiles are restored before the tile list is cleared.
        RestoreFavoriteTileSessions();
        _favoriteTiles.Clear();
        if (_selectedFavoriteHost != null)
        {
            RefreshFavoriteGridTiles();
            RightPaneTabControl.SelectedItem = FavoriteGridTabItem;
        }
    }

    /// <summary>
    /// Switches the pane to one grid: it restores the previous tiles' sessions, clears the
    /// maximized tile and broadcast input, then loads this grid's layout settings into the
    /// controls.
    /// </summary>
    private void SelectFavoriteGrid(FavoriteTerminalGrid grid)
    {
        RestoreFavoriteTileSessions();
        _maximizedFavoriteTileKey = null;
        FavoriteGridBroadcastInputCheckBox.IsChecked = false;
        _selectedFavoriteGrid = grid;
        _selectedFavoriteHost = null;
        FavoriteGridLayoutControls.Visibility = Visibility.Visible;
        FavoriteGridTabItem.Visibility = _selectedFavoriteGrid == null ? Visibility.Collapsed : Visibility.Visible;
        FavoriteGridTitleText.Text = _selectedFavoriteGrid?.Name ?? string.Empty;
        FavoriteGridAutomaticLayoutCheckBox.IsChecked = grid.AutomaticLayout;
        // Stored sizes map to combo indexes 0..5, with values outside 1..6 clamped first. Example:
        // 0 rows gives index 0 and 9 rows gives index 5. Both are read first: setting the rows
        // combo saves both combos into the grid while the columns combo still shows the last grid.
        var (rows, columns) = (grid.LayoutRows, grid.LayoutColumns);
        FavoriteGridRowsComboBox.SelectedIndex = Math.Clamp(rows, 1, 6) - 1;
        FavoriteGridColumnsComboBox.SelectedIndex = Math.Clamp(columns, 1, 6) - 1;
        // Manual size combos are enabled only when the grid uses manual layout.
        FavoriteGridRowsComboBox.IsEnabled = !grid.AutomaticLayout;
        FavoriteGridColumnsComboBox.IsEnabled = !grid.AutomaticLayout;
        // The layout is applied to the panel before its tiles are rebuilt.
        ApplyFavoriteGridLayout();
        _favoriteTiles.Clear();
        if (_selectedFavoriteGrid != null)
        {
            RefreshFavoriteGridTiles();
            RightPaneTabControl.SelectedItem = FavoriteGridTabItem;
        }
    }

    /// <summary>
    /// Restores the sessions and empties the tiles before hiding, so that no hidden tile keeps a
    /// session.
    /// </summary>
    private void HideFavoriteGrid()
    {
        RestoreFavoriteTileSessions();
        _favoriteTiles.Clear();
        FavoriteGridLayoutControls.Visibility = Visibility.Collapsed;
        FavoriteGridTabItem.Visibility = Visibility.Collapsed;
    }

    private void FavoriteGridLayoutModeChanged(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox (IsChecked null) or no selected grid changes nothing.
        if (_selectedFavoriteGrid is not { } grid ||
            FavoriteGridAutomaticLayoutCheckBox.IsChecked is not { } automaticLayout)
        {
            return;
        }

        grid.AutomaticLayout = automaticLayout;
        FavoriteGridRowsComboBox.IsEnabled = !automaticLayout;
        FavoriteGridColumnsComboBox.IsEnabled = !automaticLayout;
        SaveFavoriteGrids();
        ApplyFavoriteGridLayout();
    }

    /// <summary>
    /// Also fires when SelectFavoriteGrid sets the combo indexes. Both combos' item text must parse
    /// as integers, otherwise nothing is saved.
    /// </summary>
    private void FavoriteGridSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectedFavoriteGrid is null ||
            FavoriteGridRowsComboBox.SelectedItem is not ComboBoxItem { Content: string rowText } ||
            FavoriteGridColumnsComboBox.SelectedItem is not ComboBoxItem { Content: string columnText } ||
            !int.TryParse(rowText, out var rows) ||
            !int.TryParse(columnText, out var columns))
        {
            return;
        }

        _selectedFavoriteGrid.LayoutRows = rows;
        _selectedFavoriteGrid.LayoutColumns = columns;
        SaveFavoriteGrids();
        ApplyFavoriteGridLayout();
    }

    /// <summary>
    /// Does nothing until the grid panel exists. With no grid selected the panel uses automatic
    /// layout at 1×1. Stored sizes below 1 are raised to 1.
    /// </summary>
    private void ApplyFavoriteGridLayout()
    {
        var grid = _selectedFavoriteGrid;
        var panel = _favoriteTerminalGridPanel;
        if (panel is null)
        {
            return;
        }

        panel.AutomaticLayout = grid?.AutomaticLayout ?? true;
        panel.LayoutRows = Math.Max(1, grid?.LayoutRows ?? 1);
        panel.LayoutColumns = Math.Max(1, grid?.LayoutColumns ?? 1);
        panel.InvalidateMeasure();
    }

    /// <summary>
    /// Only host nodes can be dragged; grid and root nodes get no drop effect.
    /// </summary>
    private void FavoriteTreeDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetData(typeof(FavoriteTreeNode)) is FavoriteTreeNode { Target: not null }
            ? DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void FavoriteTreeDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(FavoriteTreeNode)) is FavoriteTreeNode { Target: { } target })
        {
            // A drop on empty tree space moves the host to the end of the loose list, through the
            // single root node.
            MoveFavoriteHost(GetTerminalSessionKey(target), _favoriteTreeRoots.FirstOrDefault());
            e.Handled = true;
        }
    }

    /// <summary>
    /// A drag starts only when the left button is held, the press began on a host node, and the
    /// pointer has moved past the system drag distance on at least one axis.
    /// </summary>
    private void FavoriteTreePreviewMouseMove(object sender, MouseEventArgs e)
    {
        var delta = e.GetPosition(FavoritesTree) - _favoriteTreeDragStart;
        if (e.LeftButton != MouseButtonState.Pressed ||
            _favoriteTreeDragNode is not { Target: not null } node ||
            (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
             Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance))
        {
            return;
        }

        // DoDragDrop blocks until the drop ends, and the stored node is cleared afterwards so that
        // a later move cannot start a second drag.
        DragDrop.DoDragDrop(FavoritesTree, new DataObject(typeof(FavoriteTreeNode), node), DragDropEffects.Move);
        _favoriteTreeDragNode = null;
    }

    private void FavoriteNodeDragOver(object sender, DragEventArgs e)
    {
        // Root, grid and host nodes accept a dragged host node.
        var canDrop = sender is TreeViewItem { DataContext: FavoriteTreeNode destination } &&
                      (destination.IsRoot || destination.IsGrid || destination.Target != null) &&
                      e.Data.GetData(typeof(FavoriteTreeNode)) is FavoriteTreeNode { Target: not null };
        e.Effects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void FavoriteNodeDrop(object sender, DragEventArgs e)
    {
        if (sender is not TreeViewItem { DataContext: FavoriteTreeNode destination } ||
            e.Data.GetData(typeof(FavoriteTreeNode)) is not FavoriteTreeNode { Target: { } target })
        {
            return;
        }

        var item = (TreeViewItem)sender;
        var position = e.GetPosition(item).Y;
        // A drop in the lower half of the destination row places the host after it, and the upper
        // half places it before. Example: with a row height of 20 and Y of 14, 14 > 10 gives 1,
        // which means after.
        MoveFavoriteHost(GetTerminalSessionKey(target), destination, position > item.ActualHeight / 2 ? 1 : 0);
        e.Handled = true;
    }

    /// <summary>
    /// Moves a host into the loose list or into a grid, next to a destination host when there is
    /// one. Example: loose [A,B,C] with A dropped on C's lower half. Removing A gives [B,C], C's
    /// index is 1, plus 1 gives 2, and the result is [B,C,A].
    /// </summary>
    private void MoveFavoriteHost(string hostPath, FavoriteTreeNode? destination, double dropPosition = 0)
    {
        var target = FlattenTargets(_targets).FirstOrDefault(candidate =>
            !candidate.IsGroup && string.Equals(GetTerminalSessionKey(candidate), hostPath, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            return;
        }

        var destinationHost = destination?.Target;
        // A grid node gives its own grid. A host node gives the grid that holds it, or null when
        // that host is loose.
        var destinationGrid = destination?.Grid ?? (destinationHost == null ? null : FindGridForHost(destinationHost));
        // Dropping a host onto itself changes nothing.
        if (destinationHost != null && string.Equals(GetTerminalSessionKey(destinationHost), hostPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The key is removed from its source before any index is found, so the index counts
        // positions without the moved host.
        var sourceGrid = FindGridForHost(target);
        sourceGrid?.HostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        _settings.FavoriteHostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));

        // The loose list is the target for the root, for no destination, or for a loose
        // destination host. A missing destination index falls back to the end, and Clamp keeps the
        // insert inside the list.
        if (destination?.IsRoot == true || destination == null || (destinationHost != null && destinationGrid == null))
        {
            var index = destinationHost == null
                ? _settings.FavoriteHostPaths.Count
                : _settings.FavoriteHostPaths.FindIndex(path => string.Equals(path, GetTerminalSessionKey(destinationHost), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                index = _settings.FavoriteHostPaths.Count;
            }
            if (destinationHost != null && dropPosition > 0)
            {
                index++;
            }
            _settings.FavoriteHostPaths.Insert(Math.Clamp(index, 0, _settings.FavoriteHostPaths.Count), hostPath);
        }
        else if (destinationGrid != null)
        {
            var index = destinationHost == null
                ? destinationGrid.HostPaths.Count
                : destinationGrid.HostPaths.FindIndex(path => string.Equals(path, GetTerminalSessionKey(destinationHost), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                index = destinationGrid.HostPaths.Count;
            }
            if (destinationHost != null && dropPosition > 0)
            {
                index++;
            }
            destinationGrid.HostPaths.Insert(Math.Clamp(index, 0, destinationGrid.HostPaths.Count), hostPath);
        }
        else
        {
            return;
        }

        // The pane then shows the destination grid, or the moved host on its own when it went to
        // the loose list.
        target.IsFavorite = true;
        SaveFavoriteGrids();
        BuildFavoriteTree();
        if (destinationGrid != null)
        {
            SelectFavoriteGrid(destinationGrid);
        }
        else
        {
            _selectedFavoriteGrid = null;
            _selectedFavoriteHost = target;
            RefreshFavoriteGridTiles();
        }
    }
}
