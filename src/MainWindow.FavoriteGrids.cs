/*
 * Builds and runs the favorite-grid pane of the main window. A tile template is generated in code
 * for FavoriteTerminalTiles. When each tile's content loads, it shows either an embedded terminal
 * moved out of its current parent or a connect button offering other enabled methods.
 * RefreshFavoriteGridTiles rebuilds _favoriteTiles from the selected grid's HostPaths plus the
 * selected favorite host, and the Loaded handlers then fill each tile. Maximize state is kept in
 * _maximizedFavoriteTileKey and is applied on toggle and again as each container loads.
 * Drag-and-drop swaps two tiles and saves the new order, and typed SSH input can be repeated to
 * the grid's other connected hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using LorneRo.Models;

namespace LorneRo;

public partial class MainWindow
{
    /// <summary>
    /// The template is a bordered DockPanel with a header docked at the top and a ContentControl
    /// filling the rest. The header's buttons are appended before the title, so the title, as the
    /// DockPanel's last child, fills the space left by the right-docked buttons. The template gives
    /// the ContentControl no content; FavoriteTileLoaded supplies it.
    /// </summary>
    private DataTemplate CreateFavoriteTileTemplate()
    {
        var template = new DataTemplate(typeof(FavoriteTerminalTile));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BorderBrushProperty, Brushes.Gray);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        border.SetValue(Border.BackgroundProperty, Brushes.Black);
        // Lets a container that is created after a maximize toggle get the current visibility as
        // well.
        border.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(FavoriteTileContainerLoaded));

        var panel = new FrameworkElementFactory(typeof(DockPanel));

        var header = new FrameworkElementFactory(typeof(DockPanel));
        header.SetValue(FrameworkElement.HeightProperty, 26.0);
        header.SetValue(FrameworkElement.TagProperty, new System.Windows.Data.Binding("."));
        header.SetValue(DockPanel.DockProperty, Dock.Top);

        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Target.Name"));
        title.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        title.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 0, 4, 0));
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetValue(DockPanel.DockProperty, Dock.Left);

        var buttons = new FrameworkElementFactory(typeof(StackPanel));
        buttons.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        buttons.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        buttons.SetValue(DockPanel.DockProperty, Dock.Right);
        buttons.AppendChild(CreateFavoriteTileButton("⚙", "Host properties", FavoriteTileSettingsClick));
        buttons.AppendChild(CreateFavoriteTileButton("□", "Maximize or restore tile", FavoriteTileMaximizeClick));
        buttons.AppendChild(CreateFavoriteTileButton("×", "Disconnect", FavoriteTileDisconnectClick));
        header.AppendChild(buttons);
        header.AppendChild(title);

        var content = new FrameworkElementFactory(typeof(ContentControl));
        // The content's Tag holds the session key, and that key is the payload a drag carries from
        // one tile to another.
        content.SetValue(UIElement.AllowDropProperty, true);
        // The Preview events are used so that the mouse press and move reach the tile before the
        // embedded controls inside it react.
        content.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(FavoriteTileMouseDown));
        content.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(FavoriteTileMouseMove));
        content.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding("SessionKey"));
        content.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(FavoriteTileLoaded));
        panel.AppendChild(header);
        panel.AppendChild(content);
        border.AppendChild(panel);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Tag is bound to the whole FavoriteTerminalTile, which is how the click handlers find their
    /// tile through GetFavoriteTileFromButton.
    /// </summary>
    private static FrameworkElementFactory CreateFavoriteTileButton(
        string content,
        string toolTip,
        RoutedEventHandler click)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, content);
        button.SetValue(FrameworkElement.ToolTipProperty, toolTip);
        button.SetValue(FrameworkElement.WidthProperty, 28.0);
        button.SetValue(FrameworkElement.HeightProperty, 24.0);
        button.SetValue(FrameworkElement.MarginProperty, new Thickness(1));
        button.SetValue(Control.PaddingProperty, new Thickness(2, 0, 2, 0));
        button.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding("."));
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }

    private void FavoriteTileDisconnectClick(object sender, RoutedEventArgs e)
    {
        // Acts only when a session is registered for the tile's key, then rebuilds the tile list.
        if (GetFavoriteTileFromButton(sender) is { } tile &&
            GetEmbeddedTerminal(tile.SessionKey) is not null)
        {
            RemoveEmbeddedTerminalSession(tile.SessionKey);
            RefreshFavoriteGridTiles();
        }

        // Marked handled whether or not a tile was found, so the click does not bubble further.
        e.Handled = true;
    }

    private void FavoriteTileMaximizeClick(object sender, RoutedEventArgs e)
    {
        if (GetFavoriteTileFromButton(sender) is { } tile)
        {
            ToggleFavoriteTileMaximize(tile);
        }

        e.Handled = true;
    }

    private void FavoriteTileSettingsClick(object sender, RoutedEventArgs e)
    {
        if (GetFavoriteTileFromButton(sender) is { } tile)
        {
            // Sessions are put back and the maximized key is cleared before the properties open.
            // Container visibility is not reset here; containers that load later are made Visible
            // by FavoriteTileContainerLoaded.
            RestoreFavoriteTileSessions();
            _maximizedFavoriteTileKey = null;
            SelectTargetAndShowProperties(tile.Target);
        }

        e.Handled = true;
    }

    private static FavoriteTerminalTile? GetFavoriteTileFromButton(object sender)
    {
        // Yields null when the sender is not a FrameworkElement or its Tag is not a tile.
        return (sender as FrameworkElement)?.Tag as FavoriteTerminalTile;
    }

    private void FavoriteTileContainerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FavoriteTerminalTile tile })
        {
            return;
        }

        // With no maximized key every tile is visible; otherwise only the tile whose key matches,
        // ignoring case. It is set on the item container, the element the toggle sets, so a
        // restore shows tiles built while another was maximized.
        var visibility = _maximizedFavoriteTileKey is null ||
            string.Equals(_maximizedFavoriteTileKey, tile.SessionKey, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // ContainerFromItem returns null if the container is not generated yet; in that case
        // nothing is set.
        if (FavoriteTerminalTiles.ItemContainerGenerator.ContainerFromItem(tile) is FrameworkElement container)
        {
            container.Visibility = visibility;
        }
    }

    private void ToggleFavoriteTileMaximize(FavoriteTerminalTile tile)
    {
        // Clicking the maximized tile again, with any casing of its key, restores all tiles;
        // clicking another tile switches to it. For example, with "a/b" maximized, "A/B" sets null
        // and "c" sets "c".
        _maximizedFavoriteTileKey = string.Equals(
            _maximizedFavoriteTileKey,
            tile.SessionKey,
            StringComparison.OrdinalIgnoreCase)
            ? null
            : tile.SessionKey;

        foreach (var item in FavoriteTerminalTiles.Items)
        {
            if (FavoriteTerminalTiles.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container &&
                item is FavoriteTerminalTile itemTile)
            {
                container.Visibility = _maximizedFavoriteTileKey is null ||
                    string.Equals(_maximizedFavoriteTileKey, itemTile.SessionKey, StringComparison.OrdinalIgnoreCase)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
            }
        }

        // Measure and layout are forced synchronously so the terminal already has its new size
        // when NotifySizeChanged runs.
        FavoriteTerminalTiles.InvalidateMeasure();
        FavoriteTerminalTiles.UpdateLayout();

        // Only an EmbeddedConsoleHost is told about the size change; other terminal kinds get no
        // call here.
        if (GetEmbeddedTerminal(tile.SessionKey) is LorneRo.Controls.EmbeddedConsoleHost terminal)
        {
            terminal.NotifySizeChanged();
        }
    }

    /// <summary>
    /// Builds the tile body. A wrapping status line is docked at the bottom and registered for
    /// UpdateFavoriteTileStatus. Above it goes the live terminal if one exists, otherwise a
    /// centered connect button for the target's default method.
    /// </summary>
    private void FavoriteTileLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ContentControl { DataContext: FavoriteTerminalTile tile } content)
        {
            return;
        }

        // The dictionaries are searched in GetEmbeddedTerminal's order; if a key were in more than
        // one, the first match wins.
        var terminal = GetEmbeddedTerminal(tile.SessionKey);

        var panel = new DockPanel();
        var status = new TextBlock
        {
            Foreground = Brushes.White,
            Margin = new Thickness(6),
            TextWrapping = TextWrapping.Wrap
        };
        // A later load for the same key replaces the stored status block, and
        // RefreshFavoriteGridTiles empties the map before tiles are rebuilt.
        _favoriteTileStatuses[tile.SessionKey] = status;
        DockPanel.SetDock(status, Dock.Bottom);
        panel.Children.Add(status);

        if (terminal is not null)
        {
            // An element can have only one parent, so the terminal is removed from its current
            // holder before it is added to this panel.
            DetachTerminalFromParent(terminal);
            panel.Children.Add(terminal);
        }
        else
        {
            var settings = GetTargetConnectionSettings(tile.Target);
            var connect = new Button
            {
                Content = "Connect (" + GetConnectionMethodName(settings.ConnectionType) + ")",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(12, 5, 12, 5)
            };
            // The returned task is discarded; ConnectFavoriteHostAsync does its work synchronously
            // and returns a completed task.
            connect.Click += (_, _) => _ = ConnectFavoriteHostAsync(tile.Target);

            var connectMenu = new ContextMenu();
            // Lists every enabled method except the default. If none is left, a disabled
            // placeholder item is shown instead.
            foreach (var method in settings.EnabledConnectionTypes.Where(type => type != settings.ConnectionType))
            {
                var item = new MenuItem { Header = GetConnectionMethodName(method) };
                item.Click += (_, _) => _ = ConnectFavoriteHostAsync(tile.Target, method);
                connectMenu.Items.Add(item);
            }

            if (connectMenu.Items.Count == 0)
            {
                connectMenu.Items.Add(new MenuItem { Header = "No alternative methods enabled", IsEnabled = false });
            }

            connect.ContextMenu = connectMenu;
            // On each open the menu is rebuilt from the current settings, replacing the one built
            // here.
            connect.ContextMenuOpening += FavoriteTileContextMenuOpening;
            panel.Children.Add(connect);
        }

        panel.Tag = tile;
        content.Content = panel;
    }

    private void UpdateFavoriteTileStatus(string sessionKey, string message)
    {
        // A key with no loaded tile is ignored silently.
        if (_favoriteTileStatuses.TryGetValue(sessionKey, out var status))
        {
            status.Text = message;
        }
    }

    private void FavoriteTileContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: FavoriteTerminalTile tile } element)
        {
            return;
        }

        var settings = GetTargetConnectionSettings(tile.Target);
        var menu = new ContextMenu();
        foreach (var method in settings.EnabledConnectionTypes.Where(type => type != settings.ConnectionType))
        {
            var item = new MenuItem { Header = GetConnectionMethodName(method) };
            item.Click += (_, _) => _ = ConnectFavoriteHostAsync(tile.Target, method);
            menu.Items.Add(item);
        }

        if (menu.Items.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "No alternative methods enabled", IsEnabled = false });
        }

        element.ContextMenu = menu;
    }

    private static void DetachTerminalFromParent(UIElement terminal)
    {
        // Handles Panel, ContentControl and Decorator parents. Any other parent type, or no
        // parent, leaves the terminal where it is.
        switch ((terminal as FrameworkElement)?.Parent)
        {
            case Panel panel:
                panel.Children.Remove(terminal);
                break;
            case ContentControl contentControl when ReferenceEquals(contentControl.Content, terminal):
                contentControl.Content = null;
                break;
            case Decorator decorator when ReferenceEquals(decorator.Child, terminal):
                decorator.Child = null;
                break;
        }
    }

    private Point GetMousePositionInWindow()
    {
        // Both the press and the move are measured in window coordinates, so their difference is
        // the distance dragged.
        return Mouse.GetPosition(this);
    }

    private void FavoriteTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press inside an embedded terminal control disables tile dragging, so selecting text or
        // clicking in a terminal never moves the tile.
        _favoriteTileDragAllowed = !IsEmbeddedTerminalSource(e.OriginalSource as DependencyObject);
        if (_favoriteTileDragAllowed)
        {
            _favoriteTileDragStart = GetMousePositionInWindow();
        }
    }

    private void FavoriteTileMouseMove(object sender, MouseEventArgs e)
    {
        if (!_favoriteTileDragAllowed || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (sender is not FrameworkElement { Tag: string sessionKey })
        {
            return;
        }

        var currentPosition = GetMousePositionInWindow();
        // The drag starts only after the pointer moves more than 8 units. For example, moving from
        // (100,100) to (105,106) is about 7.8 and is ignored, while (106,106) is about 8.5 and
        // starts the drag.
        if ((currentPosition - _favoriteTileDragStart).Length <= 8)
        {
            return;
        }

        // The flag is cleared first so that one press starts at most one drag; DoDragDrop does not
        // return until the drag ends.
        _favoriteTileDragAllowed = false;
        DragDrop.DoDragDrop((DependencyObject)sender, sessionKey, DragDropEffects.Move);
    }

    /// <summary>
    /// Walks up from the hit element using its logical parent, and uses the visual parent when
    /// there is no logical parent. A content element uses only its logical parent. Returns true at
    /// the first ancestor of one of the five terminal types.
    /// </summary>
    private static bool IsEmbeddedTerminalSource(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is LorneRo.Controls.SshTerminalControl ||
                source is LorneRo.Controls.EmbeddedConsoleHost ||
                source is LorneRo.Controls.EmbeddedRdpControl ||
                source is LorneRo.Controls.EmbeddedVncControl ||
                source is LorneRo.Controls.WebConsoleControl)
            {
                return true;
            }

            source = source switch
            {
                FrameworkElement element => element.Parent ?? VisualTreeHelper.GetParent(element),
                FrameworkContentElement contentElement => contentElement.Parent,
                _ => VisualTreeHelper.GetParent(source)
            };
        }

        return false;
    }

    private void FavoriteTileDragOver(object sender, DragEventArgs e)
    {
        // Any string payload is accepted as a move; anything else is refused.
        e.Effects = e.Data.GetDataPresent(typeof(string)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void FavoriteTileDrop(object sender, DragEventArgs e)
    {
        if (_selectedFavoriteGrid is null ||
            !e.Data.GetDataPresent(typeof(string)) ||
            e.Data.GetData(typeof(string)) is not string sourceKey ||
            e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        // Maps the element under the drop point to its tile's ContentPresenter; a drop outside any
        // tile does nothing.
        if (ItemsControl.ContainerFromElement(FavoriteTerminalTiles, source) is not ContentPresenter
            { DataContext: FavoriteTerminalTile target })
        {
            return;
        }

        // The source tile is found by session key, ignoring case, and the target tile by
        // reference. The two tiles trade places rather than shifting the others: dropping A onto C
        // in [A,B,C] gives [C,B,A].
        var oldIndex = _favoriteTiles.ToList().FindIndex(
            tile => string.Equals(tile.SessionKey, sourceKey, StringComparison.OrdinalIgnoreCase));
        var newIndex = _favoriteTiles.IndexOf(target);
        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex)
        {
            return;
        }

        (_favoriteTiles[oldIndex], _favoriteTiles[newIndex]) = (_favoriteTiles[newIndex], _favoriteTiles[oldIndex]);
        // HostPaths is replaced by the tile keys in their new order. It then holds only paths that
        // produced a tile, including an appended selected host.
        _selectedFavoriteGrid.HostPaths = _favoriteTiles.Select(tile => tile.SessionKey).ToList();
        SaveFavoriteGrids();
    }

    private async void ConnectFavoriteGridClick(object sender, RoutedEventArgs e)
    {
        // Hosts are connected one after another, skipping those that already have a session. The
        // loop runs over a copy because each connect rebuilds _favoriteTiles.
        foreach (var tile in _favoriteTiles.ToArray())
        {
            if (GetEmbeddedTerminal(tile.SessionKey) is null)
            {
                await ConnectFavoriteHostAsync(tile.Target);
            }
        }
    }

    private Task ConnectFavoriteHostAsync(MonitoringTarget target, ConnectionType? method = null)
    {
        // When no method is given and a session already exists, the existing session is simply
        // shown. An explicit method always goes through the connect path.
        if (method is null && GetEmbeddedTerminal(GetTerminalSessionKey(target)) is not null)
        {
            ShowTerminalSession(target);
            return Task.CompletedTask;
        }

        var settings = GetTargetConnectionSettings(target);
        _selectedTarget = target;
        // The flag is true only while SelectTreeItem runs, and the finally block resets it even if
        // the selection throws.
        _connectingFromFavorite = true;
        try
        {
            SelectTreeItem(target);
        }
        finally
        {
            _connectingFromFavorite = false;
        }
        TerminalTabItem.Visibility = target.NodeType == NodeType.Website
            ? Visibility.Collapsed
            : Visibility.Visible;
        SelectedTargetText.Text = target.Name;
        TerminalTargetText.Text = target.Name;
        LoadConnectionSettingsIntoForm(target, settings);
        RightPaneTabControl.SelectedItem = FavoriteGridTabItem;
        // If the target belongs to the selected grid, the grid is selected again.
        if (_selectedFavoriteGrid is not null &&
            _selectedFavoriteGrid.HostPaths.Contains(
                GetTerminalSessionKey(target),
                StringComparer.OrdinalIgnoreCase))
        {
            SelectFavoriteGrid(_selectedFavoriteGrid);
        }

        ConnectSelectedTarget(method, true, true, settings);
        // A session that its launcher registered is given its tile now.
        RefreshFavoriteGridTiles();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds the tile list. First the broadcast checkbox state is updated, then the method
    /// returns if neither a grid nor a host is selected. Non-group targets are indexed by session
    /// key, ignoring case, and TryAdd keeps the first target for a duplicated key. Grid paths with
    /// no matching host get no tile.
    /// </summary>
    private void RefreshFavoriteGridTiles()
    {
        UpdateFavoriteGridBroadcastInputAvailability();
        if (_selectedFavoriteGrid is null && _selectedFavoriteHost is null)
        {
            return;
        }

        var hostPaths = _selectedFavoriteGrid?.HostPaths.ToArray() ?? [];
        var hostsBySessionKey = new Dictionary<string, MonitoringTarget>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in FlattenTargets(_targets).Where(target => !target.IsGroup))
        {
            hostsBySessionKey.TryAdd(GetTerminalSessionKey(target), target);
        }

        _favoriteTileStatuses.Clear();
        RestoreFavoriteTileSessions();
        _favoriteTiles.Clear();
        foreach (var hostPath in hostPaths)
        {
            if (hostsBySessionKey.TryGetValue(hostPath, out var target))
            {
                _favoriteTiles.Add(new FavoriteTerminalTile(target, hostPath));
            }
        }

        // The selected favorite host is appended as an extra tile unless the grid already has it.
        if (_selectedFavoriteHost is MonitoringTarget selectedHost)
        {
            var hostPath = GetTerminalSessionKey(selectedHost);
            if (!_favoriteTiles.Any(tile => string.Equals(tile.SessionKey, hostPath, StringComparison.OrdinalIgnoreCase)))
            {
                _favoriteTiles.Add(new FavoriteTerminalTile(selectedHost, hostPath));
            }
        }

        // Sessions are shown only while the favorite-grid tab is the active tab.
        if (RightPaneTabControl.SelectedItem == FavoriteGridTabItem)
        {
            ShowFavoriteTileSessions();
        }
    }

    private void FavoriteGridBroadcastInputChanged(object sender, RoutedEventArgs e)
    {
        UpdateFavoriteGridBroadcastInputAvailability();
    }

    /// <summary>
    /// Counts the distinct grid paths that have a connected SSH session. Broadcasting needs at
    /// least two of them: with three paths and two connected the box is enabled, while with one
    /// connected it is disabled and unchecked.
    /// </summary>
    private void UpdateFavoriteGridBroadcastInputAvailability()
    {
        var connectedHostCount = _selectedFavoriteGrid?.HostPaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(sessionKey => _sshTerminalSessions.TryGetValue(sessionKey, out var terminal) &&
                                  terminal.IsConnected) ?? 0;
        FavoriteGridBroadcastInputCheckBox.IsEnabled = connectedHostCount > 1;
        if (connectedHostCount < 2)
        {
            FavoriteGridBroadcastInputCheckBox.IsChecked = false;
        }
    }

    private void BroadcastFavoriteGridInput(string sessionKey, LorneRo.Controls.SshTerminalControl source, byte[] bytes)
    {
        // Broadcast goes ahead only if the box is checked, the grid tab is active, and a grid is
        // selected. The sending control must be the very control registered for its key, and that
        // key must belong to the grid.
        if (FavoriteGridBroadcastInputCheckBox.IsChecked != true ||
            RightPaneTabControl.SelectedItem != FavoriteGridTabItem ||
            _selectedFavoriteGrid is null ||
            !_sshTerminalSessions.TryGetValue(sessionKey, out var sourceTerminal) ||
            !ReferenceEquals(sourceTerminal, source) ||
            !_selectedFavoriteGrid.HostPaths.Contains(sessionKey, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // Distinct keeps a path listed twice from receiving the same bytes twice. The source host
        // is skipped, and so is any host that is not connected.
        foreach (var targetSessionKey in _selectedFavoriteGrid.HostPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!string.Equals(targetSessionKey, sessionKey, StringComparison.OrdinalIgnoreCase) &&
                _sshTerminalSessions.TryGetValue(targetSessionKey, out var targetTerminal) &&
                targetTerminal.IsConnected)
            {
                targetTerminal.SendInput(bytes);
            }
        }
    }
}
