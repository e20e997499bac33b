/*
 * Holds typed references to the window's controls and connects their events to the window's
 * handler methods. Each field starts as null, with the null-forgiving operator only silencing
 * nullable warnings, so something must assign every field before AttachLayoutEventHandlers runs.
 * That method is the single place where subscriptions are made, and it does nothing else. The
 * handlers it names belong to the same partial class, so they can read and change these fields
 * directly.
 */
using System.Windows;
using System.Windows.Controls;
using LorneRo.Controls;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The fields are internal rather than private, so any code in the assembly can reach them.
    /// Because each is initialized with null!, the compiler will not flag a read made before
    /// assignment, and such a read throws NullReferenceException at run time instead.
    /// </summary>
    internal Button AddToolbarButton = null!;
    internal ComboBox IntervalComboBox = null!;
    internal TextBlock StatusText = null!;
    /// <summary>
    /// These five RowDefinition fields refer to grid rows, not controls, so they raise no events
    /// and are not wired in AttachLayoutEventHandlers. They are kept as fields so the partial class
    /// can reach the rows directly.
    /// </summary>
    internal RowDefinition FavoritesRow = null!;
    internal RowDefinition TargetsRow = null!;
    internal RowDefinition CredentialsRow = null!;
    internal RowDefinition GatewaysRow = null!;
    internal RowDefinition MonitoringTargetsRow = null!;
    internal Expander FavoritesExpander = null!;
    internal TreeView FavoritesTree = null!;
    internal Expander TargetsExpander = null!;
    internal Grid TargetsTreeHost = null!;
    internal TextBox TargetSearchTextBox = null!;
    internal TreeView TargetsTree = null!;
    /// <summary>
    /// DropIndicatorCanvas and DropIndicator also get no event handlers here. Any code that
    /// positions or shows them works through these references, not through subscriptions.
    /// </summary>
    internal Canvas DropIndicatorCanvas = null!;
    internal Border DropIndicator = null!;
    internal Expander CredentialsExpander = null!;
    internal ListView CredentialsListView = null!;
    internal Expander MonitoringTargetsExpander = null!;
    internal TextBox MonitoringTargetSearchBox = null!;
    internal TextBlock MonitoringTargetsCountText = null!;
    internal DataGrid MonitoringTargetsList = null!;
    internal Expander GatewaysExpander = null!;
    internal ListView GatewaysListView = null!;
    internal Grid MonitoringHistoryView = null!;
    internal TextBlock HistoryHeadingText = null!;
    internal ComboBox HistoryRangeBox = null!;
    internal Button PurgeHistoryButton = null!;
    internal TextBlock HistoryErrorText = null!;
    internal TextBlock HistorySummaryText = null!;
    internal DataGrid MonitoringHistoryGrid = null!;
    /// <summary>
    /// PingLatencyGraph is the only field whose type comes from LorneRo.Controls rather than
    /// System.Windows.Controls, which is why that namespace is imported.
    /// </summary>
    internal PingLatencyGraph HistoryPingGraph = null!;
    internal TabControl RightPaneTabControl = null!;
    internal TabItem TerminalTabItem = null!;
    internal TextBlock TerminalTargetText = null!;
    internal Button ConnectButton = null!;
    internal TextBlock TerminalStatusText = null!;
    internal Border TerminalEmbedBorder = null!;
    internal Grid TerminalEmbedContainer = null!;
    internal TabItem BrowserTabItem = null!;
    internal Grid BrowserEmbedContainer = null!;
    internal TabItem FilesTabItem = null!;
    internal Button RemoteFilesUpButton = null!;
    internal Button RemoteFilesViewButton = null!;
    internal TextBlock RemoteFilesTargetText = null!;
    internal TextBox RemoteFilesPathText = null!;
    internal TextBlock RemoteFilesStatusText = null!;
    internal DataGrid RemoteFilesList = null!;
    internal TabItem FavoriteGridTabItem = null!;
    internal TextBlock FavoriteGridTitleText = null!;
    internal CheckBox FavoriteGridBroadcastInputCheckBox = null!;
    internal StackPanel FavoriteGridLayoutControls = null!;
    internal CheckBox FavoriteGridAutomaticLayoutCheckBox = null!;
    internal ComboBox FavoriteGridRowsComboBox = null!;
    internal ComboBox FavoriteGridColumnsComboBox = null!;
    internal ItemsControl FavoriteTerminalTiles = null!;
    internal TabItem SessionsTabItem = null!;
    internal TextBlock SessionsTargetText = null!;
    internal TextBlock SessionsStatusText = null!;
    internal ListView SessionsListView = null!;
    internal TabItem SubnetHostsTabItem = null!;
    internal DataGrid SubnetHostsGrid = null!;
    internal TabItem ClusterListTabItem = null!;
    internal DataGrid ClusterInventoryGrid = null!;
    /// <summary>
    /// These two are column objects inside ClusterInventoryGrid rather than standalone controls.
    /// Holding them as fields lets code change the columns after the grid is created.
    /// </summary>
    internal DataGridTextColumn InventoryTotalMemoryColumn = null!;
    internal DataGridTextColumn InventoryUsedMemoryColumn = null!;
    internal TabItem PropertiesTabItem = null!;
    internal TabControl PropertiesSubTabControl = null!;
    internal TextBox GeneralDisplayNameBox = null!;
    internal TextBox GeneralDescriptionBox = null!;
    internal StackPanel SubnetPropertiesPanel = null!;
    internal TextBox SubnetCidrBox = null!;
    internal Button ScanSubnetButton = null!;
    internal Button CancelSubnetScanButton = null!;
    internal TextBlock SubnetScanStatusText = null!;
    internal TextBlock DiscoveryDetailsText = null!;
    internal StackPanel HostOnlyPropertiesPanel = null!;
    internal TextBlock GeneralHostnameLabel = null!;
    internal TextBox GeneralHostnameBox = null!;
    internal TextBlock GeneralCreatedAtText = null!;
    internal TextBlock GeneralLastUpdatedAtText = null!;
    internal TextBlock GeneralLastSeenAtText = null!;
    internal StackPanel ApplicationPropertiesPanel = null!;
    internal TextBox ApplicationPathBox = null!;
    internal TextBox ApplicationArgumentsBox = null!;
    internal StackPanel OwnerNodePanel = null!;
    internal TextBox GeneralOwnerNodeBox = null!;
    internal ComboBox NodeTypeComboBox = null!;
    internal ComboBox TargetIconComboBox = null!;
    internal ComboBox OperatingSystemComboBox = null!;
    internal CheckBox HostPingMonitorCheckBox = null!;
    internal CheckBox LivePerformanceCountersCheckBox = null!;
    internal CheckBox EnableFileExplorerCheckBox = null!;
    internal ComboBox CredentialPolicyComboBox = null!;
    internal StackPanel SharedCredentialPanel = null!;
    internal ComboBox CredentialNameComboBox = null!;
    internal StackPanel HostCredentialPropertiesPanel = null!;
    internal TextBlock GeneralUsernameLabel = null!;
    internal TextBox GeneralUserNameBox = null!;
    internal TextBlock GeneralPasswordLabel = null!;
    /// <summary>
    /// A PasswordBox and a plain TextBox are both held for the same password field. Each has its
    /// own change handler below, PasswordChanged on one and TextChanged on the other.
    /// </summary>
    internal PasswordBox GeneralPasswordBox = null!;
    internal TextBox GeneralPasswordVisibleBox = null!;
    internal StackPanel ProxmoxApiOptionsPanel = null!;
    internal CheckBox AllowUntrustedProxmoxCertificateCheckBox = null!;
    internal TabItem PropertiesConnectionTabItem = null!;
    internal CheckBox ConnectionTypeRdsCheckBox = null!;
    internal Button DefaultRdsButton = null!;
    internal CheckBox ConnectionTypeSshCheckBox = null!;
    internal Button DefaultSshButton = null!;
    internal CheckBox ConnectionTypeTelnetCheckBox = null!;
    internal Button DefaultTelnetButton = null!;
    internal CheckBox ConnectionTypeBrowserCheckBox = null!;
    internal Button DefaultBrowserButton = null!;
    internal CheckBox ConnectionTypeHyperVConsoleCheckBox = null!;
    internal Button DefaultHyperVConsoleButton = null!;
    internal CheckBox ConnectionTypeVncCheckBox = null!;
    internal Button DefaultVncButton = null!;
    internal CheckBox EmbedTerminalCheckBox = null!;
    internal StackPanel SshOptionsPanel = null!;
    internal TextBox SshPortBox = null!;
    internal StackPanel TelnetOptionsPanel = null!;
    internal TextBox TelnetPortBox = null!;
    internal StackPanel VncOptionsPanel = null!;
    internal TextBox VncPortBox = null!;
    internal CheckBox VncUseExternalViewerCheckBox = null!;
    internal CheckBox VncUseSavedPasswordCheckBox = null!;
    internal StackPanel BrowserOptionsPanel = null!;
    internal TextBlock BrowserWebsiteUrlText = null!;
    internal StackPanel BrowserServerOptionsPanel = null!;
    internal TextBox BrowserPortBox = null!;
    internal CheckBox BrowserUseHttpsCheckBox = null!;
    internal TextBox BrowserPathBox = null!;
    internal CheckBox BrowserUseEmbeddedCheckBox = null!;
    internal StackPanel RdsOptionsPanel = null!;
    internal TextBox RdsPortBox = null!;
    internal CheckBox ConsoleSessionCheckBox = null!;
    internal StackPanel GatewayPanel = null!;
    internal ComboBox GatewayNameComboBox = null!;
    internal ComboBox ColorDepthCombo = null!;
    internal ComboBox ScaleFactorCombo = null!;
    internal ComboBox DesktopSizeCombo = null!;
    internal StackPanel CustomSizePanel = null!;
    internal TextBox CustomWidthBox = null!;
    internal TextBox CustomHeightBox = null!;
    internal CheckBox RedirectPrintersCheckBox = null!;
    internal CheckBox RedirectSmartCardsCheckBox = null!;
    internal CheckBox RedirectDevicesCheckBox = null!;
    internal CheckBox RedirectClipboardCheckBox = null!;
    internal CheckBox RedirectPortsCheckBox = null!;
    internal CheckBox RedirectPosDevicesCheckBox = null!;
    internal CheckBox RedirectDrivesCheckBox = null!;
    internal TabItem MonitoringEventsTabItem = null!;
    internal TextBlock MonitoringEventsTargetText = null!;
    internal DataGrid MonitoringEventsGrid = null!;
    internal TabItem PerformanceTabItem = null!;
    internal TextBlock SelectedTargetText = null!;
    internal DataGrid MetricsGrid = null!;

    /// <summary>
    /// Every subscription uses +=, so calling this method a second time attaches every handler
    /// again, and each event then runs its handler twice. It must run once, after all referenced
    /// fields are non-null; an unassigned field throws NullReferenceException partway through and
    /// leaves the earlier subscriptions in place. Fields not referenced here, such as the grid rows
    /// and most text blocks, get no handlers.
    /// </summary>
    private void AttachLayoutEventHandlers()
    {
        AddToolbarButton.Click += AddToolbarButtonClick;
        IntervalComboBox.SelectionChanged += IntervalChanged;

        // The same handler is attached to the Expanded event of all five expanders: favorites,
        // targets, credentials, monitoring targets and gateways. It therefore runs for whichever
        // one opens and receives that expander as sender. Collapsed is not subscribed for any of
        // them.
        FavoritesExpander.Expanded += AccordionExpanderExpanded;
        FavoritesTree.SelectedItemChanged += FavoritesTreeSelectionChanged;
        FavoritesTree.MouseDoubleClick += FavoriteTreeDoubleClick;
        // Preview events tunnel, so these handlers run before the tree's own mouse handling. The
        // order of events during a drag is PreviewMouseLeftButtonDown, then PreviewMouseMove, then
        // DragOver and Drop on the tree that receives the drop.
        FavoritesTree.PreviewMouseLeftButtonDown += FavoriteTreeMouseDown;
        FavoritesTree.PreviewMouseMove += FavoriteTreePreviewMouseMove;
        FavoritesTree.DragOver += FavoriteTreeDragOver;
        FavoritesTree.Drop += FavoriteTreeDrop;

        TargetsExpander.Expanded += AccordionExpanderExpanded;
        TargetSearchTextBox.TextChanged += TargetSearchTextChanged;
        TargetsTree.SelectedItemChanged += TargetSelected;
        TargetsTree.MouseDoubleClick += TargetsTreeMouseDoubleClick;
        // This is the same set of events as on FavoritesTree, with separate handlers. A drag
        // started in one tree raises DragOver and Drop on whichever tree is under the pointer, so
        // each tree's drop handlers can receive data dragged from elsewhere.
        TargetsTree.PreviewMouseLeftButtonDown += TargetsTreePreviewMouseLeftButtonDown;
        TargetsTree.PreviewMouseMove += TargetsTreePreviewMouseMove;
        TargetsTree.DragOver += TargetsTreeDragOver;
        TargetsTree.Drop += TargetsTreeDrop;

        CredentialsExpander.Expanded += AccordionExpanderExpanded;
        CredentialsListView.MouseDoubleClick += CredentialsListViewMouseDoubleClick;

        MonitoringTargetsExpander.Expanded += AccordionExpanderExpanded;
        MonitoringTargetSearchBox.TextChanged += MonitoringTargetSearchChanged;
        // DataGrid.SelectionChanged is routed, so a ComboBox inside a grid cell that changes
        // selection can also bubble up to this handler.
        MonitoringTargetsList.SelectionChanged += MonitoringTargetSelected;

        GatewaysExpander.Expanded += AccordionExpanderExpanded;

        HistoryRangeBox.SelectionChanged += HistoryRangeChanged;
        PurgeHistoryButton.Click += PurgeHistoryClick;

        // TabControl.SelectionChanged is routed as well. Selection changes in any ComboBox,
        // ListView or DataGrid inside the tabs bubble up to RightPaneTabChanged, not only tab
        // switches, so the handler gets these too unless they are marked handled first.
        RightPaneTabControl.SelectionChanged += RightPaneTabChanged;
        ConnectButton.Click += ConnectClick;
        // SizeChanged fires after layout whenever the border's rendered size changes, including
        // its first layout.
        TerminalEmbedBorder.SizeChanged += TerminalEmbedBorderSizeChanged;

        RemoteFilesUpButton.Click += RemoteFilesUpClick;
        RemoteFilesViewButton.Click += RemoteFilesViewClick;
        // One handler serves both DragEnter and DragOver, so the drop feedback it produces is the
        // same on entry and while moving.
        RemoteFilesList.DragEnter += RemoteFilesDropFeedback;
        RemoteFilesList.DragOver += RemoteFilesDropFeedback;
        RemoteFilesList.Drop += RemoteFilesDrop;
        RemoteFilesList.MouseDoubleClick += RemoteFilesDoubleClick;
        RemoteFilesList.SelectionChanged += RemoteFilesSelectionChanged;
        RemoteFilesList.PreviewMouseRightButtonDown += RemoteFilesRightClick;
        // Three preview handlers cover one drag gesture on the file list: button down, then moves,
        // then button up. The button-up handler runs only if the button is released while over the
        // list and no drag operation has taken over mouse input.
        RemoteFilesList.PreviewMouseLeftButtonDown += RemoteFilesDragStart;
        RemoteFilesList.PreviewMouseMove += RemoteFilesDragMove;
        RemoteFilesList.PreviewMouseLeftButtonUp += RemoteFilesDragEnd;

        // Attaching the same handler to Checked and Unchecked makes it run on both transitions.
        // The Indeterminate event is not subscribed, so a third-state change does not reach it.
        FavoriteGridBroadcastInputCheckBox.Checked += FavoriteGridBroadcastInputChanged;
        FavoriteGridBroadcastInputCheckBox.Unchecked += FavoriteGridBroadcastInputChanged;
        FavoriteGridAutomaticLayoutCheckBox.Checked += FavoriteGridLayoutModeChanged;
        FavoriteGridAutomaticLayoutCheckBox.Unchecked += FavoriteGridLayoutModeChanged;
        // The rows and columns boxes share one handler, so a change in either box reaches the same
        // code.
        FavoriteGridRowsComboBox.SelectionChanged += FavoriteGridSizeChanged;
        FavoriteGridColumnsComboBox.SelectionChanged += FavoriteGridSizeChanged;
        FavoriteTerminalTiles.DragOver += FavoriteTileDragOver;
        FavoriteTerminalTiles.Drop += FavoriteTileDrop;

        // The same focus handler is used by three boxes: display name, hostname and application
        // path. GotKeyboardFocus fires for keyboard focus only, so a box that gets just logical
        // focus does not raise it.
        GeneralDisplayNameBox.GotKeyboardFocus += SelectAllTextOnFocus;
        ScanSubnetButton.Click += ScanSubnetClick;
        CancelSubnetScanButton.Click += CancelSubnetScanClick;
        GeneralHostnameBox.GotKeyboardFocus += SelectAllTextOnFocus;
        ApplicationPathBox.GotKeyboardFocus += SelectAllTextOnFocus;
        ApplicationPathBox.TextChanged += ApplicationPathChanged;
        NodeTypeComboBox.SelectionChanged += GeneralNodeTypeChanged;
        TargetIconComboBox.SelectionChanged += TargetIconChanged;
        OperatingSystemComboBox.SelectionChanged += GeneralOperatingSystemChanged;
        // The ping-monitor and live-counter check boxes share HostMonitoringChanged for both
        // Checked and Unchecked, so four subscriptions lead to one handler.
        HostPingMonitorCheckBox.Checked += HostMonitoringChanged;
        HostPingMonitorCheckBox.Unchecked += HostMonitoringChanged;
        LivePerformanceCountersCheckBox.Checked += HostMonitoringChanged;
        LivePerformanceCountersCheckBox.Unchecked += HostMonitoringChanged;
        CredentialPolicyComboBox.SelectionChanged += CredentialPolicyChanged;
        // PasswordChanged and TextChanged fire for programmatic changes as well as typed ones. If
        // code sets one box from the other inside these handlers, each handler can be re-entered
        // by the other.
        GeneralPasswordBox.PasswordChanged += GeneralPasswordChanged;
        GeneralPasswordVisibleBox.TextChanged += GeneralPasswordVisibleChanged;

        // Six protocol check boxes all use ConnectionTypeChanged, and six default buttons all use
        // SetDefaultConnectionClick. Each handler therefore tells the protocols apart only by the
        // sender it receives. Adding a protocol means adding its check box and button
        // subscriptions here.
        ConnectionTypeRdsCheckBox.Checked += ConnectionTypeChanged;
        ConnectionTypeRdsCheckBox.Unchecked += ConnectionTypeChanged;
        DefaultRdsButton.Click += SetDefaultConnectionClick;
        ConnectionTypeSshCheckBox.Checked += ConnectionTypeChanged;
        ConnectionTypeSshCheckBox.Unchecked += ConnectionTypeChanged;
        DefaultSshButton.Click += SetDefaultConnectionClick;
        ConnectionTypeTelnetCheckBox.Checked += ConnectionTypeChanged;
        ConnectionTypeTelnetCheckBox.Unchecked += ConnectionTypeChanged;
        DefaultTelnetButton.Click += SetDefaultConnectionClick;
        ConnectionTypeBrowserCheckBox.Checked += ConnectionTypeChanged;
        ConnectionTypeBrowserCheckBox.Unchecked += ConnectionTypeChanged;
        DefaultBrowserButton.Click += SetDefaultConnectionClick;
        ConnectionTypeHyperVConsoleCheckBox.Checked += ConnectionTypeChanged;
        ConnectionTypeHyperVConsoleCheckBox.Unchecked += ConnectionTypeChanged;
        DefaultHyperVConsoleButton.Click += SetDefaultConnectionClick;
        ConnectionTypeVncCheckBox.Checked += ConnectionTypeChanged;
        ConnectionTypeVncCheckBox.Unchecked += ConnectionTypeChanged;
        DefaultVncButton.Click += SetDefaultConnectionClick;

        // This is the only combo box in the display options with a handler. ColorDepthCombo and
        // ScaleFactorCombo get no subscriptions here, so changes to them do not run any code
        // through this method.
        DesktopSizeCombo.SelectionChanged += DesktopSizeChanged;
    }
}
