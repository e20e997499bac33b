/*
 * Holds the main window's shared state, together with its startup, shutdown, update-check, history
 * view, accordion and favourite-grid logic; the cluster inventory code reads and writes the
 * dictionaries declared here. The constructor wires controls to collections and loads settings.
 * The real start happens on Loaded: the About window with its update check, then the licence
 * rights, the vault, credentials, gateways and targets, and only then the timers. Closing stops
 * the timers, cancels _pollingCancellation, disposes sessions and the vault, and may take a
 * backup. Favourite grids live both in _settings and in the bound _favoriteTerminalGrids
 * collection, so changes update both before saving and rebuilding the tree.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorneRo.Controls;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo;

public partial class MainWindow : Window
{
    private readonly DockerHostService _dockerService = new();
    /// <summary>
    /// Maps a Docker folder in the tree to its host and the category that folder lists.
    /// </summary>
    private readonly Dictionary<MonitoringTarget, (MonitoringTarget Host, DockerCategory Category)> _dockerFolders = new();
    private readonly ObservableCollection<DockerInventoryRow> _dockerRows = [];
    /// <summary>
    /// CPU and memory sample lists per key for the Docker view.
    /// </summary>
    private readonly Dictionary<string, (List<double> Cpu, List<double> Memory)> _dockerHistory = new();
    private readonly HashSet<string> _dockerPausedHosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bound list of the monitored targets shown in the history section.
    /// </summary>
    private readonly ObservableCollection<ActiveMonitorItem> _activeMonitors = [];
    private readonly DispatcherTimer _historyTimer = new() { Interval = TimeSpan.FromHours(1) };
    private readonly HashSet<Task> _historyWrites = [];
    private readonly SubnetDiscoveryService _subnetDiscovery = new();
    private readonly Dictionary<MonitoringTarget, string> _subnetScanMessages = new();
    private readonly ObservableCollection<FavoriteTerminalGrid> _favoriteTerminalGrids = [];
    private readonly ObservableCollection<FavoriteTreeNode> _favoriteTreeRoots = [];
    private readonly ObservableCollection<CredentialSummary> _credentials = [];
    private readonly ObservableCollection<RdsGateway> _gateways = [];
    private readonly ObservableCollection<SessionInfo> _sessionRows = [];
    /// <summary>
    /// Bound to ClusterInventoryGrid in the constructor; CreateClusterInventoryRow produces its
    /// items.
    /// </summary>
    private readonly ObservableCollection<ClusterInventoryRow> _clusterInventoryRows = [];
    private readonly ObservableCollection<MonitoringEventRow> _monitoringEventRows = [];
    /// <summary>
    /// Monitoring events per key, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, List<MonitoringEventRow>> _monitoringEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly PerformanceCounterService _counterService = new();
    private readonly ProxmoxApiService _proxmoxApiService = new();
    private readonly TargetPropertiesService _targetPropertiesService = new();
    private readonly HyperVInventoryService _hyperVInventoryService = new();
    /// <summary>
    /// Four slots bound how many Hyper-V and Proxmox guest inventory queries can hold a slot at once.
    /// </summary>
    private readonly SemaphoreSlim _guestInventorySlots = new(4);
    /// <summary>
    /// Keys of the Hyper-V polls in progress, compared case-insensitively like the other key sets
    /// here.
    /// </summary>
    private readonly HashSet<string> _hyperVInventoryPolls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Node keys with a Proxmox guest poll running; RefreshProxmoxGuestsAsync adds a key before
    /// polling and removes it in its finally block.
    /// </summary>
    private readonly HashSet<string> _proxmoxInventoryPolls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hyper-V machine data per guest session key, with the host it came from and when it was last
    /// seen.
    /// </summary>
    private readonly Dictionary<string, (HyperVInventoryService.VirtualMachineInventory Inventory, string HostName, DateTime LastSeenAt)> _virtualMachines = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Latest Proxmox API record per guest session key, read when inventory rows are built.
    /// </summary>
    private readonly Dictionary<string, ProxmoxApiService.ProxmoxGuestInfo> _proxmoxVirtualMachines = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Error text per guest session key, shown as the row's InventoryError.
    /// </summary>
    private readonly Dictionary<string, string> _guestInventoryErrors = new(StringComparer.OrdinalIgnoreCase);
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
    /// <summary>
    /// Cancelled only in the Closed handler and never replaced, so every poll that checks it stops
    /// for good once the window closes.
    /// </summary>
    private readonly CancellationTokenSource _pollingCancellation = new();
    private readonly HashSet<string> _counterPolls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _counterAttempts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _inventoryPolls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A four-slot limit kept apart from _guestInventorySlots.
    /// </summary>
    private readonly SemaphoreSlim _inventorySlots = new(4);
    /// <summary>
    /// Keyed by target name; a host whose name is present shows as failed in the inventory grid.
    /// </summary>
    private readonly Dictionary<string, string?> _inventoryErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last successful inventory per target name, shown as "Updated" in the grid.
    /// </summary>
    private readonly Dictionary<string, DateTime> _inventoryUpdated = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by target name, unlike the guest maps, which use the session key.
    /// </summary>
    private readonly Dictionary<string, MetricSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Scanned properties per target name; CreateClusterInventoryRow prefers them over snapshots
    /// for the OS, CPU and memory columns.
    /// </summary>
    private readonly Dictionary<string, TargetProperties> _targetProperties = new(StringComparer.OrdinalIgnoreCase);
    private readonly SessionInfoService _sessionInfoService = new();
    private readonly SshRemoteFileService _sshRemoteFileService = new();
    private readonly Dictionary<string, string> _remoteFilePaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly ActivationClient _activationClient = new();
    /// <summary>
    /// Until the first refresh, only the local host can be monitored.
    /// </summary>
    private MonitoringEntitlements _monitoringEntitlements = MonitoringEntitlements.LocalOnly;
    /// <summary>
    /// Hides a revealed password five seconds after the timer starts.
    /// </summary>
    private readonly DispatcherTimer _generalPasswordHideTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private VelraLinSettings _settings = new();
    private readonly ObservableCollection<FavoriteTerminalTile> _favoriteTiles = [];
    private readonly Dictionary<string, TextBlock> _favoriteTileStatuses = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmbeddedConsoleHost> _embeddedConsoleSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SshTerminalControl> _sshTerminalSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmbeddedRdpControl> _embeddedRdpSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EmbeddedVncControl> _embeddedVncSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WebConsoleControl> _webConsoleSessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The favourite grid on screen, or the loose favourite host shown as a single tile.
    /// </summary>
    private FavoriteTerminalGrid? _selectedFavoriteGrid;
    private MonitoringTarget? _selectedFavoriteHost;
    /// <summary>
    /// Key of the maximised favourite tile; null while every tile shows.
    /// </summary>
    private string? _maximizedFavoriteTileKey;
    private ResponsiveTerminalGridPanel? _favoriteTerminalGridPanel;
    private bool _favoriteTileDragAllowed;
    private Point _favoriteTileDragStart;
    private Point _favoriteTreeDragStart;
    private FavoriteTreeNode? _favoriteTreeDragNode;
    /// <summary>
    /// While set, TargetSelected keeps the connection form instead of reloading it.
    /// </summary>
    private bool _connectingFromFavorite;
    private bool _isLoadingTargets;
    private MonitoringTarget? _draggedTarget;
    private Point _dragStartPoint;
    private MonitoringTarget? _dropTarget;
    private DropPosition _dropPosition = DropPosition.After;
    /// <summary>
    /// Set while code fills the forms, so their change handlers ignore those changes.
    /// </summary>
    private bool _isLoadingConnectionSettings;
    private bool _isLoadingMonitoringSettings;
    private ConnectionType _defaultConnectionType;
    /// <summary>
    /// The settings of the launch in progress; ConnectSelectedTarget sets it and resets it to null.
    /// </summary>
    private ConnectionSettings? _launchConnectionSettings;
    private WebLoginProfile? _webLoginProfile;
    private string? _activeTerminalSessionKey;
    private const string NoGatewayConfigured = "(No gateway)";
    private bool _sessionsRefreshInProgress;
    private CancellationTokenSource? _pingCancellation;
    /// <summary>
    /// Assigned by InitializeMonitoringHistory, which the constructor calls.
    /// </summary>
    private MonitoringHistoryService _history = null!;
    private MonitoringTarget? _scanningSubnet;
    private CancellationTokenSource? _subnetScanCancellation;
    private string? _keepassInitializationMessage;
    private bool _isPasswordVisible;
    private bool _isUpdatingPasswordVisibility;
    /// <summary>
    /// Set in the constructor from the password box's parent grid, and null when no button is found
    /// there.
    /// </summary>
    private Button? _generalPasswordVisibilityButton;
    /// <summary>
    /// Raised by every file request and selection change, so a listing that finishes late is
    /// dropped.
    /// </summary>
    private int _remoteFilesRequestVersion;
    private RemoteFileEntry? _remoteFileDragEntry;
    private Point _remoteFileDragStartPoint;
    private bool _remoteFileDragInProgress;

    /// <summary>
    /// Order matters here. Controls exist only after InitializeComponent, and settings must load
    /// before the favourite grids and the history store read them. The Loaded and Closed handlers
    /// are attached before the timers they use are created, which works because those handlers only
    /// run after construction.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _generalPasswordHideTimer.Tick += (_, _) => HideGeneralPassword();
        // The visibility button is taken to be the first Button in the password box's parent grid.
        if (GeneralPasswordBox.Parent is Grid passwordGrid)
        {
            _generalPasswordVisibilityButton = passwordGrid.Children.OfType<Button>().FirstOrDefault();
        }
        _settings = _settingsService.Load();
        // Removing each tab and reinserting it at index 0 puts the cluster list first and the
        // properties tab second.
        RightPaneTabControl.Items.Remove(PropertiesTabItem);
        RightPaneTabControl.Items.Insert(0, PropertiesTabItem);
        RightPaneTabControl.Items.Remove(ClusterListTabItem);
        RightPaneTabControl.Items.Insert(0, ClusterListTabItem);
        TargetsTree.ItemsSource = _targets;
        FavoritesTree.ItemsSource = _favoriteTreeRoots;
        FavoriteTerminalTiles.ItemsSource = _favoriteTiles;
        FavoriteTerminalTiles.ItemTemplate = CreateFavoriteTileTemplate();
        // The grid panel only exists once the items control has built its visual tree, so it is
        // looked up on Loaded.
        FavoriteTerminalTiles.Loaded += (_, _) =>
        {
            _favoriteTerminalGridPanel = FindVisualChild<ResponsiveTerminalGridPanel>(FavoriteTerminalTiles);
            ApplyFavoriteGridLayout();
        };
        // The bound collection starts with the grids saved in the settings.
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
        // Needs _settings loaded, because the store reads its retention days from them.
        InitializeMonitoringHistory();

        // Each step awaits the one before it. The vault is therefore open before credentials,
        // gateways and targets are read, and the timers start only after the targets have loaded.
        Loaded += async (_, _) =>
        {
            var aboutWindow = new AboutWindow(checkForUpdate: true, updateCheckCompleted: checkedAtUtc =>
            {
                RecordUpdateCheckCompleted(checkedAtUtc, automatic: true);
            }, checkMayUpdateSettings: true)
            {
                Owner = this
            };
            // ShowDialog blocks here, so nothing else in this sequence starts until the About
            // window closes.
            aboutWindow.ShowDialog();
            await RefreshMonitoringEntitlementsAsync();
            await InitializeKeePassAsync();
            RefreshCredentialsList();
            LoadGateways();
            await LoadTargetsAsync();
            _refreshTimer.Start();
            _inventoryTimer.Start();
            RestartPingMonitoring();
            _historyTimer.Start();
            ScheduleNextUpdateCheck();
        };
        // The hourly timer's only job is to re-read the licence rights.
        _historyTimer.Tick += async (_, _) => await RefreshMonitoringEntitlementsAsync();

        // Every poll is cancelled before the sessions and the vault are disposed.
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
            // The history store has closed by now (InitializeMonitoringHistory), so the backup takes
            // all three files at rest.
            if (_settings.BackupOnExit)
            {
                try
                {
                    // The backup is waited for synchronously because the window is closing; a
                    // failure is only traced.
                    new BackupService(null).CreateAsync(string.IsNullOrWhiteSpace(_settings.BackupDirectory)
                        ? BackupService.DefaultBackupDirectory : _settings.BackupDirectory).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"Backup on exit failed: {ex.Message}");
                }
            }
        };

        // Metrics refresh every five seconds.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();

        InitializeDockerInventory();

        // Its interval is set by ScheduleNextUpdateCheck before each start.
        _updateCheckTimer = new DispatcherTimer();
        _updateCheckTimer.Tick += UpdateCheckTimerTick;

        // Its interval is not set here.
        _pingTimer = new DispatcherTimer();
        _pingTimer.Tick += (_, _) => StartPingPoll();

        // Every 30 seconds, permitted standalone hosts rediscover their guests and the selected
        // target's inventory is refreshed. The returned tasks are discarded without being awaited.
        _inventoryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _inventoryTimer.Tick += (_, _) =>
        {
            foreach (var target in FlattenTargets().Where(target =>
                         CanMonitorTarget(target) && (IsStandaloneHyperVHost(target) || IsStandaloneProxmoxHost(target))).ToArray())
            {
                if (IsStandaloneProxmoxHost(target))
                {
                    _ = DiscoverStandaloneProxmoxGuestsAsync(target);
                }
                else
                {
                    _ = DiscoverStandaloneHyperVGuestsAsync(target);
                }
            }

            if (_selectedTarget is not null)
            {
                _ = RefreshClusterInventoryDetailsAsync(_selectedTarget);
            }
        };

        StatusText.Text = "Loading saved targets...";
    }

    /// <summary>
    /// The list is cleared first, so a closed vault shows no credentials.
    /// </summary>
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

    /// <summary>
    /// Gateways are read from the vault after a one-time import from the older gateway file.
    /// </summary>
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

    /// <summary>
    /// Imports the legacy file only while the vault holds no gateways, so the import is skipped
    /// once any gateway exists; the file itself is left in place.
    /// </summary>
    private void MigrateLegacyGatewaysFileIfNeeded()
    {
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

    /// <summary>
    /// Opens the vault before anything reads it. A wrong password or a damaged file asks again;
    /// Skip leaves the vault closed.
    /// </summary>
    private async Task InitializeKeePassAsync()
    {
        // The prompt is told whether a database file already exists. It repeats after each failed
        // open, and the loop ends on success or when the prompt returns null.
        while (PromptMasterPassword(File.Exists(_keepass.DatabasePath)) is { } password)
        {
            try
            {
                // Opening runs off the UI thread.
                await Task.Run(() => _keepass.OpenOrCreate(password));
                _keepassInitializationMessage = null;
                return;
            }
            catch (Exception ex)
            {
                // The message is kept so it can be shown later, and it stays set if the user skips
                // after a failure.
                _keepassInitializationMessage = $"KeePass could not be opened ({ex.Message}); using current Windows credentials.";
                MessageBox.Show(this, $"Could not open the KeePass database: {ex.Message}", "KeePass", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// A double-click reuses the edit handler.
    /// </summary>
    private void CredentialsListViewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => EditCredentialClick(sender, e);

    /// <summary>
    /// Any failure leaves only the local Windows host monitorable, as without an activation.
    /// Ping monitoring is rebuilt when the rights change.
    /// </summary>
    private async Task RefreshMonitoringEntitlementsAsync()
    {
        // The previous rights are kept so a change can be detected.
        var previous = _monitoringEntitlements;
        try
        {
            _monitoringEntitlements = await _activationClient.GetMonitoringEntitlementsAsync();
        }
        catch (Exception ex)
        {
            // On failure, the error message travels with the LocalOnly rights.
            _monitoringEntitlements = MonitoringEntitlements.LocalOnly with { Error = ex.Message };
        }

        // Only a change in remote or cluster rights restarts ping monitoring and cluster
        // discovery.
        if (previous.CanMonitorRemote != _monitoringEntitlements.CanMonitorRemote || previous.CanUseClusters != _monitoringEntitlements.CanUseClusters)
        {
            RestartPingMonitoring();
            // Clusters skipped under the old rights are discovered now.
            _ = DiscoverClustersInBackgroundAsync(FlattenTargets().Where(target => IsClusterTarget(target) && CanMonitorTarget(target)).ToArray());
        }
    }

    /// <summary>
    /// The licence gate: a target inside a cluster's folders counts as a cluster target.
    /// </summary>
    private bool CanMonitorTarget(MonitoringTarget target) =>
        _monitoringEntitlements.Allows(target, FindClusterForTarget(target) is { } cluster && MonitoringEntitlements.IsClusterTarget(cluster));

    /// <summary>
    /// The next automatic check is due a full interval after the latest one. A DispatcherTimer
    /// can't wait much longer than 24 days, so a later check is looked at again after a day.
    /// </summary>
    private void ScheduleNextUpdateCheck()
    {
        _updateCheckTimer.Stop();
        // The due time is the last check plus the interval in weeks, minus now; with no recorded
        // check it counts from now. With a one-week interval and a last check three days ago, that
        // gives four days, which is capped to one day; an overdue check gives a negative value,
        // which is raised to one second.
        var due = (_settings.LastUpdateCheckUtc ?? DateTimeOffset.UtcNow).AddDays(7 * _settings.UpdateCheckIntervalWeeks) - DateTimeOffset.UtcNow;
        _updateCheckTimer.Interval = due < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : due > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : due;
        _updateCheckTimer.Start();
    }

    private async void UpdateCheckTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped so that no second tick arrives during the awaited check.
        _updateCheckTimer.Stop();
        // A tick that the one-day cap wakes early only reschedules; with no recorded check, the
        // first automatic check runs one day after start.
        if (_settings.LastUpdateCheckUtc is { } last && DateTimeOffset.UtcNow < last.AddDays(7 * _settings.UpdateCheckIntervalWeeks))
        {
            ScheduleNextUpdateCheck();
            return;
        }

        var checkedAtUtc = DateTimeOffset.UtcNow;
        UpdateCheckResult result;
        try
        {
            // A cancelled check returns without rescheduling.
            result = await UpdateChecker.CheckAsync(_pollingCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A check cut short by closing the window is not recorded.
        if (_pollingCancellation.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Recording also saves the settings and schedules the next check.
            RecordUpdateCheckCompleted(checkedAtUtc, automatic: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = $"Could not save the update check time: {ex.Message}";
        }
        // Installing restarts the program, so it is left to the About window's own prompt.
        if (result.UpdateAvailable)
        {
            // The result is only reported in the status bar.
            StatusText.Text = $"{result.Message} Open Help > About to install it.";
        }
    }

    /// <summary>
    /// The time is set in memory, then saved, and the timer is rescheduled from it.
    /// </summary>
    private void RecordUpdateCheckCompleted(DateTimeOffset checkedAtUtc, bool automatic)
    {
        _settings.LastUpdateCheckUtc = checkedAtUtc;
        _settingsService.Save(_settings);
        System.Diagnostics.Trace.WriteLine($"{(automatic ? "Automatic" : "Manual")} update check at {checkedAtUtc:u}.");
        ScheduleNextUpdateCheck();
    }

    /// <summary>
    /// Adds to the open accordion section: a grid, a credential or a gateway, and otherwise a
    /// target at the top of the tree through the tree's own menu.
    /// </summary>
    private void AddToolbarButtonClick(object sender, RoutedEventArgs e)
    {
        if (FavoritesExpander.IsExpanded)
            CreateFavoriteGridClick(sender, e);
        else if (CredentialsExpander.IsExpanded)
            AddCredentialClick(sender, e);
        else if (GatewaysExpander.IsExpanded)
            AddGatewayClick(sender, e);
        else
        {
            // With no other section open, the targets tree's context menu opens anchored at the
            // toolbar button.
            TargetsTree.ContextMenu.PlacementTarget = AddToolbarButton;
            TargetsTree.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// The store keeps the retention settings of the start; Settings applies later changes. It
    /// closes with the window after writing the samples still queued.
    /// </summary>
    private void InitializeMonitoringHistory()
    {
        // Retention days are read from the settings once, here.
        _history = new MonitoringHistoryService(null, _settings.HistoryRetentionDays, _settings.HistoryRawRetentionDays, _settings.HistoryHourlyRetentionDays);
        // This Closed handler is attached before the constructor's own, so disposal finishes
        // before the exit backup runs.
        Closed += (_, _) => _history.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private Task ApplyHistoryRetentionAsync() =>
        _history.SetRetentionPolicyAsync(_settings.HistoryRetentionDays, _settings.HistoryRawRetentionDays, _settings.HistoryHourlyRetentionDays);

    private void ShowMonitoringRegion(bool show)
    {
        // Showing the history hides the tab control, and the list of monitored targets is rebuilt
        // each time it is shown.
        MonitoringHistoryView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        RightPaneTabControl.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        if (show)
        {
            RefreshMonitoringTargets();
        }
    }

    /// <summary>
    /// Lists the permitted targets with ping or live counters on, filtered by the search box.
    /// </summary>
    private void RefreshMonitoringTargets()
    {
        // The search text is trimmed, and an empty query keeps every permitted target.
        var query = MonitoringTargetSearchBox.Text.Trim();
        _activeMonitors.Clear();
        foreach (var target in FlattenTargets().Where(target => (target.PingMonitorEnabled || target.LivePerformanceCountersEnabled) && CanMonitorTarget(target)))
        {
            // A target matches when its name or host name contains the query, ignoring case.
            if (query.Length > 0 && !target.Name.Contains(query, StringComparison.OrdinalIgnoreCase) && !target.HostName.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Lists the enabled monitors, for example "Ping, Performance", or only one of them.
            var monitors = string.Join(", ", new[] { target.PingMonitorEnabled ? "Ping" : null, target.LivePerformanceCountersEnabled ? "Performance" : null }.OfType<string>());
            _activeMonitors.Add(new ActiveMonitorItem(target, GetHistoryTargetId(target), monitors));
        }

        MonitoringTargetsCountText.Text = $"{_activeMonitors.Count} monitored target(s)";
    }

    private void MonitoringTargetSearchChanged(object sender, TextChangedEventArgs e) => RefreshMonitoringTargets();

    private async void MonitoringTargetSelected(object sender, SelectionChangedEventArgs e) => await LoadMonitoringHistoryAsync();

    private async void HistoryRangeChanged(object sender, SelectionChangedEventArgs e) => await LoadMonitoringHistoryAsync();

    /// <summary>
    /// Reads the selected target's samples over the chosen range (the combo's tags are hours).
    /// A read that finishes after the selection moved on is dropped.
    /// </summary>
    private async Task LoadMonitoringHistoryAsync()
    {
        var item = MonitoringTargetsList.SelectedItem as ActiveMonitorItem;
        PurgeHistoryButton.IsEnabled = item is not null;
        HistoryHeadingText.Text = item?.Target.Name ?? "Select a monitored target";
        HistoryErrorText.Text = string.Empty;
        var to = DateTimeOffset.UtcNow;
        // The selected item's tag counts hours, and 24 is used when there is no selection or tag;
        // a tag of "168" starts the range 168 hours before now.
        var from = to.AddHours(-int.Parse((HistoryRangeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "24", System.Globalization.CultureInfo.InvariantCulture));
        // With nothing selected, the grid, the summary and the graph are cleared.
        if (item is null)
        {
            MonitoringHistoryGrid.ItemsSource = null;
            HistorySummaryText.Text = string.Empty;
            HistoryPingGraph.SetSamples([], from, to);
            return;
        }

        try
        {
            var page = await _history.ReadAsync(item.TargetId, from, to);
            // A read that finishes after the selection changed is dropped.
            if (!ReferenceEquals(MonitoringTargetsList.SelectedItem, item))
            {
                return;
            }

            MonitoringHistoryGrid.ItemsSource = page.Samples;
            HistoryPingGraph.SetSamples(page.Samples, from, to);
            var pings = page.Samples.Where(sample => sample.MonitorType == "Ping").ToArray();
            // Sums failures and samples over the page's ping records; when HasMore is true, only
            // the newest samples were returned.
            HistorySummaryText.Text = $"{page.Samples.Count} sample(s){(page.HasMore ? ", the newest shown" : string.Empty)}; "
                + $"{pings.Sum(sample => sample.FailureCount)} of {pings.Sum(sample => sample.SampleCount)} ping(s) failed.";
        }
        catch (Exception ex)
        {
            HistoryErrorText.Text = $"Could not read the history: {ex.Message}";
        }
    }

    private async void PurgeHistoryClick(object sender, RoutedEventArgs e)
    {
        // Continues only with a selected target and a Yes answer.
        if (MonitoringTargetsList.SelectedItem is not ActiveMonitorItem item
            || MessageBox.Show(this, $"Delete all recorded history of '{item.Target.Name}'?", "Purge history", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var deleted = await _history.DeleteTargetHistoryAsync(item.TargetId);
            StatusText.Text = $"Deleted {deleted} history record(s) of '{item.Target.Name}'.";
        }
        catch (Exception ex)
        {
            HistoryErrorText.Text = $"Could not purge the history: {ex.Message}";
        }

        // The view is reloaded even when the purge failed.
        await LoadMonitoringHistoryAsync();
    }

    private void AccordionExpanderExpanded(object sender, RoutedEventArgs e)
    {
        // Returns while any expander field is still null, as when an Expanded event arrives before
        // InitializeComponent has connected every named element.
        if (sender is not Expander expander || FavoritesExpander is null || TargetsExpander is null || CredentialsExpander is null || GatewaysExpander is null || MonitoringTargetsExpander is null)
        {
            return;
        }

        // Opening one section collapses the others.
        foreach (var other in new[] { FavoritesExpander, TargetsExpander, CredentialsExpander, GatewaysExpander, MonitoringTargetsExpander })
        {
            if (!ReferenceEquals(other, expander))
            {
                other.IsExpanded = false;
            }
        }

        // The open section's row takes the remaining height, and closed sections shrink to their
        // headers.
        FavoritesRow.Height = ReferenceEquals(expander, FavoritesExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        TargetsRow.Height = ReferenceEquals(expander, TargetsExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        CredentialsRow.Height = ReferenceEquals(expander, CredentialsExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        GatewaysRow.Height = ReferenceEquals(expander, GatewaysExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        MonitoringTargetsRow.Height = ReferenceEquals(expander, MonitoringTargetsExpander) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        // The monitoring history replaces the right pane only while its own section is open.
        ShowMonitoringRegion(ReferenceEquals(expander, MonitoringTargetsExpander));
    }

    private void CreateFavoriteGridClick(object sender, RoutedEventArgs e)
    {
        var name = PromptForText("New favorite grid", "Grid name:");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // The trimmed grid goes into both the settings list and the bound collection, and is then
        // saved, added to the tree and selected.
        var grid = new FavoriteTerminalGrid { Name = name.Trim() };
        _settings.FavoriteTerminalGrids.Add(grid);
        _favoriteTerminalGrids.Add(grid);
        SaveFavoriteGrids();
        BuildFavoriteTree();
        SelectFavoriteGrid(grid);
    }

    private void FavoriteCreateGridClick(object sender, RoutedEventArgs e)
    {
        // Finds the context menu that hosts the clicked item.
        var menu = sender is MenuItem mi ? ItemsControl.ItemsControlFromItemContainer(mi) as ContextMenu : null;
        var fromFavoritesTree = menu?.PlacementTarget is TreeView;
        var nodeFromMenu = menu?.DataContext as FavoriteTreeNode;
        // A grid can be created only from the favourites tree's own menu or a root node's menu.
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

        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            // Items are matched by header text, so a header renamed in XAML would keep its current
            // visibility.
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
        if (menu?.DataContext is not FavoriteTreeNode { Grid: { } grid })
        {
            return;
        }

        // A blank name leaves the grid unchanged.
        var name = PromptForText("Rename favorite grid", "Grid name:");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        grid.Name = name.Trim();
        SaveFavoriteGrids();
        BuildFavoriteTree();
        // The title is updated only when this grid is on screen.
        if (ReferenceEquals(_selectedFavoriteGrid, grid))
        {
            FavoriteGridTitleText.Text = grid.Name;
        }
    }

    private void FavoriteRemoveHostClick(object sender, RoutedEventArgs e)
    {
        var menu = sender is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu : null;
        if (menu?.DataContext is FavoriteTreeNode { Target: { } target })
        {
            RemoveFavoriteTarget(target);
        }
    }

    private void RemoveFavoriteTarget(MonitoringTarget target)
    {
        // Favourites are stored by session key; the host is removed from its grid and from the
        // loose favourites, compared case-insensitively.
        var hostPath = GetTerminalSessionKey(target);
        FindGridForHost(target)?.HostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        _settings.FavoriteHostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
        target.IsFavorite = false;
        SaveFavoriteGrids();
        BuildFavoriteTree();
        // The tiles are rebuilt so the removed host leaves the grid on screen.
        RefreshFavoriteGridTiles();
    }

    private void FavoriteDeleteGridClick(object sender, RoutedEventArgs e)
    {
        var menu = sender is MenuItem item ? ItemsControl.ItemsControlFromItemContainer(item) as ContextMenu : null;
        if (menu?.DataContext is FavoriteTreeNode { Grid: { } grid })
        {
            DeleteFavoriteGrid(grid, removeMembersFromFavorites: true);
        }
    }

    /// <summary>
    /// Deletes a grid. With removeMembersFromFavorites its hosts stop being favourites; otherwise
    /// they move to the loose favourites, without duplicates.
    /// </summary>
    private void DeleteFavoriteGrid(FavoriteTerminalGrid grid, bool removeMembersFromFavorites)
    {
        foreach (var hostPath in grid.HostPaths.ToArray())
        {
            if (removeMembersFromFavorites)
            {
                _settings.FavoriteHostPaths.RemoveAll(path => string.Equals(path, hostPath, StringComparison.OrdinalIgnoreCase));
                // Only a non-group target with the same session key is unmarked.
                var target = FlattenTargets(_targets).FirstOrDefault(candidate => !candidate.IsGroup &&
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

        _settings.FavoriteTerminalGrids.Remove(grid);
        _favoriteTerminalGrids.Remove(grid);
        // A grid on screen is deselected and its view hidden before the settings are saved.
        if (ReferenceEquals(_selectedFavoriteGrid, grid))
        {
            _selectedFavoriteGrid = null;
            HideFavoriteGrid();
        }

        SaveFavoriteGrids();
        BuildFavoriteTree();
    }
}
