using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Renci.SshNet;
using LorneRo.Controls;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo;

public partial class MainWindow : Window
{
    private readonly DockerHostService _dockerService = new();
    private readonly Dictionary<MonitoringTarget, (MonitoringTarget Host, DockerCategory Category)> _dockerFolders = new();
    private readonly ObservableCollection<DockerInventoryRow> _dockerRows = [];
    private readonly Dictionary<string, (List<double> Cpu, List<double> Memory)> _dockerHistory = new();
    private readonly HashSet<string> _dockerPausedHosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<ActiveMonitorItem> _activeMonitors = [];
    private readonly DispatcherTimer _historyTimer = new() { Interval = TimeSpan.FromHours(1) };
    private readonly HashSet<System.Threading.Tasks.Task> _historyWrites = [];
    private readonly SubnetDiscoveryService _subnetDiscovery = new();
    private readonly Dictionary<MonitoringTarget, string> _subnetScanMessages = new();
    private readonly ObservableCollection<FavoriteTerminalGrid> _favoriteTerminalGrids = [];
    private readonly ObservableCollection<FavoriteTreeNode> _favoriteTreeRoots = [];
    private readonly ObservableCollection<CredentialSummary> _credentials = [];
    private readonly ObservableCollection<RdsGateway> _gateways = [];
    private readonly ObservableCollection<SessionInfo> _sessionRows = [];
    private readonly ObservableCollection<ClusterInventoryRow> _clusterInventoryRows = [];
    private readonly ObservableCollection<MonitoringEventRow> _monitoringEventRows = [];
    private readonly Dictionary<string, List<MonitoringEventRow>> _monitoringEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly PerformanceCounterService _counterService = new();
    private readonly ProxmoxApiService _proxmoxApiService = new();
    private readonly TargetPropertiesService _targetPropertiesService = new();
    private readonly HyperVInventoryService _hyperVInventoryService = new();
    /// <summary>
    /// Four slots bound how many Hyper-V inventory queries can hold a slot at once.
    /// </summary>
    private readonly SemaphoreSlim _hyperVInventorySlots = new(4);
    private readonly HashSet<string> _hyperVInventoryPolls = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _proxmoxInventoryPolls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (HyperVInventoryService.VirtualMachineInventory Inventory, string HostPath, DateTime LastSeenAtUtc)> _virtualMachines = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ProxmoxApiService.ProxmoxGuestInfo> _proxmoxVirtualMachines = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _hyperVInventoryErrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _clusterDiscoveryErrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _clusterDiscoveryPolls = new(StringComparer.OrdinalIgnoreCase);
    private readonly ClusterDiscoveryService _clusterDiscovery = new();
    private readonly RdsGatewayPersistenceService _gatewayPersistence = new();
    private readonly VelraLinSettingsService _settingsService = new();
    private readonly PingMonitorService _pingMonitorService = new();
    private Task _pingPollTask = Task.CompletedTask;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _updateCheckTimer;
    private readonly DispatcherTimer _pingTimer;
    private readonly DispatcherTimer _inventoryTimer;
    private readonly CancellationTokenSource _pollingCancellation = new();
    private readonly HashSet<string> _counterPolls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _counterAttempts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _inventoryPolls = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _inventorySlots = new(4);
    private readonly Dictionary<string, string?> _inventoryErrors = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _inventoryUpdated = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MetricSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TargetProperties> _targetProperties = new(StringComparer.OrdinalIgnoreCase);
    private readonly SessionInfoService _sessionInfoService = new();
    private readonly SshRemoteFileService _sshRemoteFileService = new();
    private readonly Dictionary<string, string> _remoteFilePaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly ActivationClient _activationClient = new();
    private MonitoringEntitlements _monitoringEntitlements = MonitoringEntitlements.LocalOnly;
    private readonly DispatcherTimer _generalPasswordHideTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private VelraLinSettings _settings = new();
    private readonly ObservableCollection<FavoriteTerminalTile> _favoriteTiles = [];
    private readonly Dictionary<string, TextBlock> _favoriteTileStatuses = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmbeddedConsoleHost> _embeddedConsoleSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SshTerminalControl> _sshTerminalSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmbeddedRdpControl> _embeddedRdpSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmbeddedVncControl> _embeddedVncSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WebConsoleControl> _webConsoleSessions = new(StringComparer.OrdinalIgnoreCase);

    public MainWindow()
    {
        InitializeComponent();
        _generalPasswordHideTimer.Tick += (_, _) => HideGeneralPassword();
        if (GeneralPasswordBox.Parent is Grid passwordGrid)
        {
            // The visibility button is the first Button in the password box's parent grid. It
            // stays null if that parent is not a Grid.
            _generalPasswordVisibilityButton = passwordGrid.Children.OfType<Button>().FirstOrDefault();
        }
        _settings = _settingsService.Load();
        // Each remove-and-insert moves a tab to the front, so the cluster list ends up first and
        // the properties tab second.
        RightPaneTabControl.Items.Remove(PropertiesTabItem);
        RightPaneTabControl.Items.Insert(0, PropertiesTabItem);
        RightPaneTabControl.Items.Remove(ClusterListTabItem);
        RightPaneTabControl.Items.Insert(0, ClusterListTabItem);
        TargetsTree.ItemsSource = _targets;
        FavoritesTree.ItemsSource = _favoriteTreeRoots;
        FavoriteTerminalTiles.ItemsSource = _favoriteTiles;
        FavoriteTerminalTiles.ItemTemplate = CreateFavoriteTileTemplate();
        FavoriteTerminalTiles.Loaded += (_, _) =>
        {
            // The items panel only exists once the control is loaded, so the grid panel is looked
            // up here rather than in the constructor.
            _favoriteTerminalGridPanel = FindVisualChild<ResponsiveTerminalGridPanel>(FavoriteTerminalTiles);
            ApplyFavoriteGridLayout();
        };
        // The bound collection holds the same grid instances as the settings, so a rename made
        // through either one shows in both.
        foreach (var grid in _settings.FavoriteTerminalGrids)
        {
            _favoriteTerminalGrids.Add(grid);
        }
        MetricsGrid.ItemsSource = _metricRows;
        CredentialsListView.ItemsSource = _credentials;
        GatewaysListView.ItemsSource = _gateways;
        SessionsListView.ItemsSource = _sessionRows;
        ClusterInventoryGrid.ItemsSource = _clusterInventoryRows;
        MonitoringEventsGrid.ItemsSource = _monitoringEventRows;
        InitializeMonitoringHistory();

        // Loaded runs only after the constructor returns, so the timers assigned further down are
        // already set when this handler starts them.
        Loaded += async (_, _) =>
        {
            var aboutWindow = new AboutWindow(checkForUpdate: true, updateCheckCompleted: checkedAtUtc =>
            {
                RecordUpdateCheckCompleted(checkedAtUtc, automatic: true);
            }, checkMayUpdateSettings: true)
            {
                Owner = this
            };
            // ShowDialog blocks until the About window closes, so nothing below runs while the
            // update check dialog is open.
            aboutWindow.ShowDialog();
            await RefreshMonitoringEntitlementsAsync();
            // The vault must be open before the next two calls, because both leave their lists
            // empty when it is not.
            await InitializeKeePassAsync();
            RefreshCredentialsList();
            LoadGateways();
            // Targets are loaded before any timer starts, so the first polling ticks already have
            // targets to work on.
            await LoadTargetsAsync();
            _refreshTimer.Start();
            _inventoryTimer.Start();
            RestartPingMonitoring();
            _historyTimer.Start();
            ScheduleNextUpdateCheck();
        };
        // The hourly history timer only refreshes monitoring entitlements here.
        _historyTimer.Tick += async (_, _) => await RefreshMonitoringEntitlementsAsync();

        // The timers are stopped before the cancellation sources are cancelled so that no tick
        // starts new work. The vault is disposed last, after the embedded sessions.
        Closed += (_, _) =>
        {
            _updateCheckTimer.Stop();
            _refreshTimer.Stop();
            _inventoryTimer.Stop();
            _pingTimer.Stop();
            _pingCancellation?.Cancel();
            _pingCancellation?.Dispose();
            _pollingCancellation.Cancel();
            DisposeEmbeddedTerminalSessions();
            _keepass.Dispose();
        };

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();

        InitializeDockerInventory();

        _updateCheckTimer = new DispatcherTimer();
        _updateCheckTimer.Tick += UpdateCheckTimerTick;

        _pingTimer = new DispatcherTimer();
        _pingTimer.Tick += (_, _) => StartPingPoll();

        _inventoryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _inventoryTimer.Tick += (_, _) =>
        {
            // ToArray takes a snapshot of the matching targets before the discovery calls start.
            // The discovery tasks are discarded, so their exceptions are not observed here.
            foreach (var target in FlattenTargets().Where(target =>
                         CanMonitorTarget(target) && (IsStandaloneHyperVHost(target) || IsStandaloneProxmoxHost(target))).ToArray())
            {
                // A target that counts as both kinds takes the Proxmox path.
                if (IsStandaloneProxmoxHost(target))
                {
                    _ = DiscoverStandaloneProxmoxGuestsAsync(target);
                }
                else
                {
                    _ = DiscoverStandaloneGuestsAsync(target);
                }
            }

            // Only the currently selected target gets its cluster details refreshed on each
            // 30-second tick.
            if (_selectedTarget is not null)
            {
                _ = RefreshClusterInventoryDetailsAsync(_selectedTarget);
            }
        };

        StatusText.Text = "Loading saved targets...";
    }

    private void RefreshCredentialsList()
    {
        _credentials.Clear();
        if (!_keepass.IsOpen)
        {
            return;
        }

        foreach (var item in _keepass.GetCredentials())
        {
            _credentials.Add(item);
        }
    }

    private void LoadGateways()
    {
        _gateways.Clear();
        if (!_keepass.IsOpen)
        {
            return;
        }

        MigrateLegacyGatewaysFileIfNeeded();
        foreach (var gateway in _keepass.GetGateways())
        {
            _gateways.Add(gateway);
        }
    }

    private void MigrateLegacyGatewaysFileIfNeeded()
    {
        // Migration runs only while the vault holds no gateways. Once any gateway is stored, the
        // legacy file is no longer read, and it is not deleted here.
        if (_keepass.GetGateways().Count > 0)
        {
            return;
        }

        var legacyGateways = _gatewayPersistence.Load();
        if (legacyGateways.Count == 0)
        {
            return;
        }

        foreach (var gateway in legacyGateways)
        {
            _keepass.UpsertGateway(gateway);
        }
    }

    private void SaveGateways()
    {
        // Gateway configuration metadata is persisted in the encrypted KeePass database.
    }

    private void AccordionExpanderExpanded(object sender, RoutedEventArgs e)
    {
        // Expanded can fire while InitializeComponent is still assigning the named elements, so
        // any missing expander skips the whole layout update.
        if (sender is not Expander expander || FavoritesExpander is null || TargetsExpander is null || CredentialsExpander is null || GatewaysExpander is null || MonitoringTargetsExpander is null)
        {
            return;
        }

        // Only one accordion section stays open. Its row takes the remaining height and the others
        // shrink to their headers.
        foreach (var other in new[] { FavoritesExpander, TargetsExpander, CredentialsExpander, GatewaysExpander, MonitoringTargetsExpander })
        {
            if (!ReferenceEquals(other, expander))
            {
                other.IsExpanded = false;
            }
        }

        FavoritesRow.Height = ReferenceEquals(expander, FavoritesExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        TargetsRow.Height = ReferenceEquals(expander, TargetsExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        CredentialsRow.Height = ReferenceEquals(expander, CredentialsExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        GatewaysRow.Height = ReferenceEquals(expander, GatewaysExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        MonitoringTargetsRow.Height = ReferenceEquals(expander, MonitoringTargetsExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        ShowMonitoringRegion(ReferenceEquals(expander, MonitoringTargetsExpander));
    }

    private void CreateFavoriteGridClick(object sender, RoutedEventArgs e)
    {
        var name = PromptForText("New favorite grid", "Grid name:");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // A blank or cancelled name creates nothing. Names are trimmed, and no duplicate check is
        // made.
        var grid = new FavoriteTerminalGrid { Name = name.Trim() };
        // A new grid goes into both the settings list and the bound collection before saving, so
        // the rebuilt tree and the stored settings agree.
        _settings.FavoriteTerminalGrids.Add(grid);
        _favoriteTerminalGrids.Add(grid);
        SaveFavoriteGrids();
        BuildFavoriteTree();
        SelectFavoriteGrid(grid);
    }

    private void FavoriteCreateGridClick(object sender, RoutedEventArgs e)
    {
        var menu = sender is MenuItem mi ? ItemsControl.ItemsControlFromItemContainer(mi) as ContextMenu : null;
        var fromFavoritesTree = menu?.PlacementTarget is TreeView;
        var nodeFromMenu = (menu as FrameworkElement)?.DataContext as FavoriteTreeNode;
        // Creation is allowed only from the tree's own context menu or from a root node, never
        // from a grid or host node.
        if (!fromFavoritesTree && (nodeFromMenu is null || !nodeFromMenu.IsRoot))
        {
            return;
        }

        CreateFavoriteGridClick(sender, e);
    }

    private void FavoriteNodeContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || menu.PlacementTarget is not FrameworkElement element ||
            element.DataContext is not FavoriteTreeNode node)
        {
            return;
        }

        // Items are matched by their exact header text, so renaming a header in the markup leaves
        // that item's visibility unchanged. Unlisted items keep their current visibility.
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            item.Visibility = item.Header?.ToString() switch
            {
                "New group/grid" => node.IsRoot ? Visibility.Visible : Visibility.Collapsed,
                "Rename group/grid" => node.Grid is null ? Visibility.Collapsed : Visibility.Visible,
                "Remove host from Favorites" => node.Target is null ? Visibility.Collapsed : Visibility.Visible,
                "Delete group and its favorites" => node.Grid is null ? Visibility.Collapsed : Visibility.Visible,
                _ => item.Visibility
            };
        }
    }

    private void FavoriteRenameGridClick(object sender, RoutedEventArgs e)
    {
        var menu = sender is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu : null;
        if ((menu as FrameworkElement)?.DataContext is not FavoriteTreeNode { Grid: { } grid })
        {
            return;
        }

        var name = PromptForText("Rename favorite grid", "Grid name:");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        grid.Name = name.Trim();
        SaveFavoriteGrids();
        BuildFavoriteTree();
        // The title text is refreshed only when the renamed grid is the one being shown.
        if (ReferenceEquals(_selectedFavoriteGrid, grid))
        {
            FavoriteGridTitleText.Text = grid.Name;
        }
    }

    private void FavoriteRemoveHostClick(object sender, RoutedEventArgs e)
    {
        var menu = sender is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu : null;
        if ((menu as FrameworkElement)?.DataContext is FavoriteTreeNode { Target: { } target })
        {
            RemoveFavoriteTarget(target);
        }
    }

    private void RemoveFavoriteTarget(MonitoringTarget target)
    {
        // Favourites are keyed by the terminal session key, compared case-insensitively. The host
        // is removed from its grid, if any, and from the ungrouped list.
        var hostPath = GetTerminalSessionKey(target);
        FindGridForHost(target)?.HostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        _settings.FavoriteHostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        target.IsFavorite = false;
        SaveFavoriteGrids();
        BuildFavoriteTree();
        RefreshFavoriteGridTiles();
    }

    private void FavoriteDeleteGridClick(object sender, RoutedEventArgs e)
    {
        var menu = sender is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu : null;
        if ((menu as FrameworkElement)?.DataContext is FavoriteTreeNode { Grid: { } grid })
        {
            DeleteFavoriteGrid(grid, removeMembersFromFavorites: true);
        }
    }

    /// <summary>
    /// When members are kept, each host moves to the ungrouped favourites list, which is checked
    /// case-insensitively so no duplicate is added. When they are removed, the matching non-group
    /// target also loses its favourite flag.
    /// </summary>
    private void DeleteFavoriteGrid(FavoriteTerminalGrid grid, bool removeMembersFromFavorites)
    {
        foreach (var hostPath in grid.HostPaths.ToArray())
        {
            if (removeMembersFromFavorites)
            {
                _settings.FavoriteHostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
                var target = FlattenFavoriteTargets(_targets).FirstOrDefault(candidate => !candidate.IsGroup &&
                    string.Equals(GetTerminalSessionKey(candidate), hostPath, StringComparison.OrdinalIgnoreCase));
                if (target is not null)
                {
                    target.IsFavorite = false;
                }
            }
            else if (!_settings.FavoriteHostPaths.Contains(hostPath, StringComparer.OrdinalIgnoreCase))
            {
                _settings.FavoriteHostPaths.Add(hostPath);
            }
        }

        // The grid instance is shared by the settings list and the bound collection, so both must
        // drop it.
        _settings.FavoriteTerminalGrids.Remove(grid);
        _favoriteTerminalGrids.Remove(grid);
        // If the deleted grid is the one on screen, the selection is cleared and its view hidden
        // so it no longer shows a grid that is gone.
        if (ReferenceEquals(_selectedFavoriteGrid, grid))
        {
            _selectedFavoriteGrid = null;
            HideFavoriteGrid();
        }

        SaveFavoriteGrids();
        BuildFavoriteTree();
    }
}
