/*
 * Builds the main window's controls in code, stores them in the named fields and ends by wiring
 * their events through AttachLayoutEventHandlers. The handlers below add, edit and delete
 * credentials and RDS gateways in the KeePass vault, show the General password for a limited time,
 * and open the About dialog. Each vault edit follows the same order: VaultIsOpen gates it, a
 * prompt or confirmation gathers the input, and ChangeVault runs the write and reports the outcome
 * in the status bar.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LorneRo.Controls;
using LorneRo.Models;
using LorneRo.Services;
using Shapes = System.Windows.Shapes;

// The main window's layout, built in code: every control that MainWindow.NamedControls.cs declares, plus
// the unnamed buttons and menus that start the parts no named control reaches.

namespace LorneRo;

public partial class MainWindow
{
    /// <summary>
    /// Creates and arranges every control that MainWindow.NamedControls.cs declares, then wires them once
    /// through AttachLayoutEventHandlers.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "VelraLin";
        Width = 1280;
        Height = 800;

        var helpMenu = new MenuItem { Header = "_Help" };
        helpMenu.Items.Add(Item("_About", AboutClick));
        var toolbar = Row(
            AddToolbarButton = Clickable("Add", null),
            Caption("Refresh every:"),
            // The tags are seconds; "5" is selected to match the refresh timer's first interval.
            IntervalComboBox = Choices(0, ("5 s", "5"), ("10 s", "10"), ("30 s", "30"), ("60 s", "60")),
            Clickable("Settings", SettingsClick));
        toolbar.Margin = new Thickness(4);

        // Favourites: the buttons act on the tree selection, the menus on the node clicked.
        var favoritesMenu = new ContextMenu();
        favoritesMenu.Opened += FavoriteNodeContextMenuOpened;
        favoritesMenu.Items.Add(Item("New group/grid", FavoriteCreateGridClick));
        favoritesMenu.Items.Add(Item("Rename group/grid", FavoriteRenameGridClick));
        favoritesMenu.Items.Add(Item("Remove host from Favorites", FavoriteRemoveHostClick));
        favoritesMenu.Items.Add(Item("Delete group and its favorites", FavoriteDeleteGridClick));
        var favoriteItemStyle = new Style(typeof(TreeViewItem));
        favoriteItemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(FavoriteTreeNode.IsExpanded)) { Mode = BindingMode.OneWay }));
        favoriteItemStyle.Setters.Add(new Setter(AllowDropProperty, true));
        favoriteItemStyle.Setters.Add(new EventSetter(DragOverEvent, new DragEventHandler(FavoriteNodeDragOver)));
        favoriteItemStyle.Setters.Add(new EventSetter(DropEvent, new DragEventHandler(FavoriteNodeDrop)));
        favoriteItemStyle.Setters.Add(new Setter(ContextMenuProperty, favoritesMenu));
        var favoriteText = new FrameworkElementFactory(typeof(TextBlock));
        favoriteText.SetBinding(TextBlock.TextProperty, new Binding(nameof(FavoriteTreeNode.Name)));
        FavoritesTree = new TreeView
        {
            AllowDrop = true,
            ItemContainerStyle = favoriteItemStyle,
            ItemTemplate = new HierarchicalDataTemplate(typeof(FavoriteTreeNode)) { ItemsSource = new Binding(nameof(FavoriteTreeNode.Children)), VisualTree = favoriteText },
            ContextMenu = new ContextMenu { Items = { Item("New group/grid", FavoriteCreateGridClick) } }
        };
        FavoritesExpander = Section("Favorites", Docked(
            Row(Clickable("Add host", AddFavoriteHostClick), Clickable("Remove host", RemoveFavoriteHostClick), Clickable("Delete grid", DeleteFavoriteGridClick)),
            FavoritesTree));

        // Targets: items are found by Tag in NodeContextMenuOpened; the tree's own menu has a null
        // DataContext, which adds at the root.
        var nodeMenu = new ContextMenu();
        nodeMenu.Opened += NodeContextMenuOpened;
        nodeMenu.Items.Add(Item("Connect", ContextConnectClick, "TerminalConnection"));
        nodeMenu.Items.Add(new MenuItem { Header = "Connect with", Tag = "ConnectionMethods" });
        nodeMenu.Items.Add(Item("Rescan", RescanTargetClick, "RescanTarget"));
        nodeMenu.Items.Add(Item("Scan subnet", ScanSubnetClick, "ScanSubnet"));
        nodeMenu.Items.Add(Item("Cancel subnet scan", CancelSubnetScanClick, "CancelSubnetScan"));
        nodeMenu.Items.Add(new Separator());
        AddTargetCreationItems(nodeMenu);
        nodeMenu.Items.Add(Item("Add to Favorites", ContextAddToFavoritesClick));
        nodeMenu.Items.Add(new Separator());
        nodeMenu.Items.Add(Item("Edit...", ContextEditTargetClick, "EditTarget"));
        nodeMenu.Items.Add(Item("Properties", ContextPropertiesClick, "Properties"));
        nodeMenu.Items.Add(Item("Rename", ContextRenameClick, "Rename"));
        nodeMenu.Items.Add(Item("Copy host", ContextCopyHostClick, "CopyHost"));
        nodeMenu.Items.Add(Item("Delete", ContextDeleteClick, "Delete"));
        var rootMenu = new ContextMenu();
        AddTargetCreationItems(rootMenu);

        var targetItemStyle = new Style(typeof(TreeViewItem));
        // TwoWay, because the expand handler reads the folder's IsExpanded after a click.
        targetItemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(MonitoringTarget.IsExpanded)) { Mode = BindingMode.TwoWay }));
        targetItemStyle.Setters.Add(new Setter(VisibilityProperty, new Binding(nameof(MonitoringTarget.IsSearchVisible)) { Converter = new BooleanToVisibilityConverter() }));
        targetItemStyle.Setters.Add(new Setter(ContextMenuProperty, nodeMenu));
        var targetRow = IconAndText(nameof(MonitoringTarget.IconGeometry), nameof(MonitoringTarget.IconColor), nameof(MonitoringTarget.Name));
        // The rename box is the template's only TextBox, so FocusRenameTextBox finds it by its
        // DataContext, the target.
        var renameBox = new FrameworkElementFactory(typeof(TextBox), "RenameBox");
        renameBox.SetBinding(TextBox.TextProperty, new Binding(nameof(MonitoringTarget.EditName)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        renameBox.SetValue(VisibilityProperty, Visibility.Collapsed);
        renameBox.SetValue(MinWidthProperty, 120.0);
        renameBox.AddHandler(KeyDownEvent, new KeyEventHandler(RenameTextBoxKeyDown));
        renameBox.AddHandler(LoadedEvent, new RoutedEventHandler(RenameTextBoxLoaded));
        renameBox.AddHandler(LostFocusEvent, new RoutedEventHandler(RenameTextBoxLostFocus));
        targetRow.AppendChild(renameBox);
        // The ping dot: green while the host answers, red when it doesn't, empty when not pinged.
        var pingDot = new FrameworkElementFactory(typeof(Shapes.Ellipse), "PingDot");
        pingDot.SetValue(WidthProperty, 8.0);
        pingDot.SetValue(HeightProperty, 8.0);
        pingDot.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
        pingDot.SetBinding(ToolTipProperty, new Binding(nameof(MonitoringTarget.PingTooltip)));
        targetRow.AppendChild(pingDot);
        var targetTemplate = new HierarchicalDataTemplate(typeof(MonitoringTarget)) { ItemsSource = new Binding(nameof(MonitoringTarget.Children)), VisualTree = targetRow };
        var renaming = new DataTrigger { Binding = new Binding(nameof(MonitoringTarget.IsRenaming)), Value = true };
        renaming.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "Text"));
        renaming.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible, "RenameBox"));
        targetTemplate.Triggers.Add(renaming);
        foreach (var (responding, brush) in new[] { (true, Brushes.LimeGreen), (false, Brushes.Firebrick) })
        {
            var ping = new DataTrigger { Binding = new Binding(nameof(MonitoringTarget.PingResponding)), Value = responding };
            ping.Setters.Add(new Setter(Shapes.Shape.FillProperty, brush, "PingDot"));
            targetTemplate.Triggers.Add(ping);
        }
        TargetsTree = new TreeView { AllowDrop = true, ItemContainerStyle = targetItemStyle, ItemTemplate = targetTemplate, ContextMenu = rootMenu };
        TargetsTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TargetFolderExpandedChanged));
        TargetsTree.AddHandler(TreeViewItem.CollapsedEvent, new RoutedEventHandler(TargetFolderExpandedChanged));
        TargetsTreeHost = new Grid();
        TargetsTreeHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TargetsTreeHost.RowDefinitions.Add(new RowDefinition());
        // The canvas spans the whole host, so its origin is the host's: the drop line is placed
        // with coordinates translated into TargetsTreeHost.
        DropIndicatorCanvas = new Canvas { IsHitTestVisible = false };
        Grid.SetRowSpan(DropIndicatorCanvas, 2);
        DropIndicatorCanvas.Children.Add(DropIndicator = new Border { Height = 2, Background = Brushes.DodgerBlue, Visibility = Visibility.Collapsed });
        Fill(TargetsTreeHost, TargetSearchTextBox = new TextBox { Margin = new Thickness(0, 0, 0, 4), ToolTip = "Search targets" }, At(TargetsTree, 1), DropIndicatorCanvas);
        TargetsExpander = Section("Targets", TargetsTreeHost);
        TargetsExpander.IsExpanded = true;

        CredentialsExpander = Section("Credentials", Docked(
            Row(Clickable("Add", AddCredentialClick), Clickable("Edit", EditCredentialClick), Clickable("Delete", DeleteCredentialClick)),
            CredentialsListView = Listing(("Name", nameof(CredentialSummary.Name)), ("Username", nameof(CredentialSummary.UserName)), ("Updated", nameof(CredentialSummary.LastUpdatedAt)))));
        GatewaysExpander = Section("RDS Gateways", Docked(
            Row(Clickable("Add", AddGatewayClick), Clickable("Edit", EditGatewayClick), Clickable("Delete", DeleteGatewayClick)),
            GatewaysListView = Listing(("Name", nameof(RdsGateway.Name)), ("Host", nameof(RdsGateway.HostName)), ("Port", nameof(RdsGateway.Port)))));
        MonitoringTargetsExpander = Section("Monitoring targets", Docked(
            Stack(MonitoringTargetSearchBox = new TextBox { ToolTip = "Search monitored targets" }, MonitoringTargetsCountText = new TextBlock()),
            MonitoringTargetsList = Table(Col("Target", "Target.Name"), Col("Monitors", nameof(ActiveMonitorItem.Monitors)))));
        MonitoringTargetsList.ItemsSource = _activeMonitors;

        // Only the open expander's row takes the height; AccordionExpanderExpanded keeps it so.
        var left = new Grid();
        foreach (var row in new[]
                 {
                     FavoritesRow = new RowDefinition { Height = GridLength.Auto },
                     TargetsRow = new RowDefinition(),
                     CredentialsRow = new RowDefinition { Height = GridLength.Auto },
                     GatewaysRow = new RowDefinition { Height = GridLength.Auto },
                     MonitoringTargetsRow = new RowDefinition { Height = GridLength.Auto }
                 })
            left.RowDefinitions.Add(row);
        Fill(left, At(FavoritesExpander, 0), At(TargetsExpander, 1), At(CredentialsExpander, 2), At(GatewaysExpander, 3), At(MonitoringTargetsExpander, 4));

        MonitoringHistoryView = Fill(new Grid { Visibility = Visibility.Collapsed, Margin = new Thickness(4) }, Docked(
            Stack(
                Row(HistoryHeadingText = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 8, 0) },
                    // The tags are hours.
                    HistoryRangeBox = Choices(1, ("Last hour", "1"), ("Last 24 hours", "24"), ("Last 7 days", "168"), ("Last 30 days", "720")),
                    PurgeHistoryButton = Clickable("Purge history", null)),
                HistoryErrorText = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap },
                HistorySummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap },
                HistoryPingGraph = new PingLatencyGraph { Height = 160, Margin = new Thickness(0, 4, 0, 4) }),
            MonitoringHistoryGrid = Table(Col("Time", nameof(MonitoringSample.LocalTime)), Col("Monitor", nameof(MonitoringSample.MonitorType)), Col("Status", nameof(MonitoringSample.Status)),
                Col("Ping (ms)", nameof(MonitoringSample.RoundTripMilliseconds)), Col("CPU %", nameof(MonitoringSample.CpuPercent)), Col("Memory %", nameof(MonitoringSample.MemoryUsedPercent)), Col("Details", nameof(MonitoringSample.Details)))));

        // Terminal, browser and files.
        TerminalTabItem = Tab("Terminal", Docked(
            Stack(Row(TerminalTargetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, ConnectButton = Clickable("Connect", null)),
                TerminalStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) }),
            TerminalEmbedBorder = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed, Child = TerminalEmbedContainer = new Grid() }));
        // Selected from the start: the constructor moves the properties and inventory tabs, and
        // moving a tab drops its selection.
        TerminalTabItem.IsSelected = true;
        ConnectButton.IsEnabled = false;
        BrowserTabItem = Tab("Browser", BrowserEmbedContainer = new Grid(), visible: false);
        var remoteFilesMenu = new ContextMenu { Items = { Item("View", RemoteFilesContextViewClick), Item("Refresh", RemoteFilesRefreshClick) } };
        FilesTabItem = Tab("Files", Docked(
            Stack(Row(RemoteFilesUpButton = Clickable("Up", null), RemoteFilesViewButton = Clickable("View", null), RemoteFilesTargetText = new TextBlock { VerticalAlignment = VerticalAlignment.Center }),
                RemoteFilesPathText = new TextBox { IsReadOnly = true },
                RemoteFilesStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap }),
            RemoteFilesList = Table()), visible: false);
        RemoteFilesViewButton.IsEnabled = false;
        RemoteFilesList.AllowDrop = true;
        RemoteFilesList.ContextMenu = remoteFilesMenu;

        // The tiles' containers must stay ContentPresenters, so this is a plain ItemsControl.
        FavoriteTerminalTiles = new ItemsControl
        {
            AllowDrop = true,
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(ResponsiveTerminalGridPanel)))
        };
        FavoriteGridTabItem = Tab("Favorite grid", Docked(
            Stack(
                Row(FavoriteGridTitleText = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                    Clickable("Connect all", ConnectFavoriteGridClick),
                    FavoriteGridBroadcastInputCheckBox = Check("Broadcast input")),
                FavoriteGridLayoutControls = Row(
                    FavoriteGridAutomaticLayoutCheckBox = Check("Automatic layout"),
                    Caption(" Rows:"), FavoriteGridRowsComboBox = Choices(0, ("1", null), ("2", null), ("3", null), ("4", null), ("5", null), ("6", null)),
                    Caption(" Columns:"), FavoriteGridColumnsComboBox = Choices(0, ("1", null), ("2", null), ("3", null), ("4", null), ("5", null), ("6", null)))),
            FavoriteTerminalTiles), visible: false);
        FavoriteGridLayoutControls.Visibility = Visibility.Collapsed;

        SessionsTabItem = Tab("Sessions", Docked(
            Stack(SessionsTargetText = new TextBlock { FontWeight = FontWeights.Bold }, SessionsStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap }),
            SessionsListView = Listing(("User", nameof(SessionInfo.UserName)), ("Session", nameof(SessionInfo.SessionName)), ("State", nameof(SessionInfo.State)),
                ("Source", nameof(SessionInfo.Source)), ("Logon time", nameof(SessionInfo.LogonTime)))));
        SubnetHostsTabItem = Tab("Subnet hosts", SubnetHostsGrid = Table(Col("Name", nameof(MonitoringTarget.Name)), Col("Host", nameof(MonitoringTarget.HostName)),
            Col("Operating system", nameof(MonitoringTarget.OperatingSystem)), Col("Discovery", nameof(MonitoringTarget.DiscoveryDetails))), visible: false);
        // UpdateClusterInventory finds the owner column by its exact header "Owner node". A row's
        // tooltip holds the inventory error that its status points to.
        ClusterListTabItem = Tab("Inventory", ClusterInventoryGrid = Table(
            Col("Name", nameof(ClusterInventoryRow.Name)), Col("Kind", nameof(ClusterInventoryRow.Kind)), Col("VM UID", nameof(ClusterInventoryRow.VmUid)),
            Col("Host / IP", nameof(ClusterInventoryRow.HostOrIpAddress)), Col("OS", nameof(ClusterInventoryRow.OperatingSystem)), Col("CPUs", nameof(ClusterInventoryRow.CpuCount)),
            InventoryTotalMemoryColumn = Col("Total RAM", nameof(ClusterInventoryRow.TotalMemory)), InventoryUsedMemoryColumn = Col("Used RAM", nameof(ClusterInventoryRow.UsedMemory)),
            Col("Status", nameof(ClusterInventoryRow.Status)), Col("Owner node", nameof(ClusterInventoryRow.OwnerNode)), Col("Inventory", nameof(ClusterInventoryRow.InventoryStatus))), visible: false);
        ClusterInventoryGrid.RowStyle = new Style(typeof(DataGridRow)) { Setters = { new Setter(ToolTipProperty, new Binding(nameof(ClusterInventoryRow.InventoryError))) } };

        // Properties > General. The password box's parent grid holds the show/hide button as its
        // first Button; the constructor looks it up there.
        var showPasswordButton = new Button { Content = "\uE890", FontFamily = new FontFamily("Segoe MDL2 Assets"), Width = 28, Margin = new Thickness(4, 0, 0, 0), ToolTip = "Show password" };
        showPasswordButton.Click += GeneralPasswordVisibilityClick;
        var passwordGrid = new Grid();
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition());
        passwordGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Fill(passwordGrid, GeneralPasswordBox = new PasswordBox(), GeneralPasswordVisibleBox = new TextBox { Visibility = Visibility.Collapsed }, At(showPasswordButton, 0, 1));
        var targetIconText = IconAndText(nameof(TargetIconOption.Geometry), nameof(TargetIconOption.Color), nameof(TargetIconOption.DisplayName));
        var general = Stack(
            Caption("Display name:"), GeneralDisplayNameBox = new TextBox(),
            Caption("Description:"), GeneralDescriptionBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 40 },
            SubnetPropertiesPanel = Stack(
                Caption("Subnet (CIDR):"), SubnetCidrBox = new TextBox(),
                Row(ScanSubnetButton = Clickable("Scan subnet", null), CancelSubnetScanButton = Clickable("Cancel scan", null)),
                SubnetScanStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap }),
            DiscoveryDetailsText = new TextBlock { TextWrapping = TextWrapping.Wrap },
            HostOnlyPropertiesPanel = Stack(
                GeneralHostnameLabel = Caption("Hostname:"), GeneralHostnameBox = new TextBox(),
                ApplicationPropertiesPanel = Stack(
                    Caption("Application:"), Docked(Clickable("Browse...", BrowseApplicationClick), ApplicationPathBox = new TextBox(), Dock.Right),
                    Caption("Arguments:"), ApplicationArgumentsBox = new TextBox()),
                Row(Caption("Created: "), GeneralCreatedAtText = Caption(string.Empty)),
                Row(Caption("Last updated: "), GeneralLastUpdatedAtText = Caption(string.Empty)),
                Row(Caption("Last seen: "), GeneralLastSeenAtText = Caption(string.Empty)),
                OwnerNodePanel = Stack(Caption("Owner node:"), GeneralOwnerNodeBox = new TextBox { IsReadOnly = true }),
                Caption("Node type:"), NodeTypeComboBox = new ComboBox(),
                Caption("Icon:"), TargetIconComboBox = new ComboBox { SelectedValuePath = nameof(TargetIconOption.Icon), ItemTemplate = new DataTemplate { VisualTree = targetIconText } },
                // The label and the combo share one panel, which is hidden for applications.
                Stack(Caption("Operating system:"), OperatingSystemComboBox = new ComboBox()),
                HostPingMonitorCheckBox = Check("Ping monitoring"),
                LivePerformanceCountersCheckBox = Check("Live performance counters"),
                EnableFileExplorerCheckBox = Check("File explorer (SSH)")),
            Caption("Credentials:"), CredentialPolicyComboBox = new ComboBox { DisplayMemberPath = nameof(CredentialPolicyOption.DisplayName) },
            SharedCredentialPanel = Stack(Caption("Shared credential:"), CredentialNameComboBox = new ComboBox()),
            HostCredentialPropertiesPanel = Stack(
                GeneralUsernameLabel = Caption("Username:"), GeneralUserNameBox = new TextBox(),
                GeneralPasswordLabel = Caption("Password:"), passwordGrid),
            // The General Save stores the gateway, so its choice sits on this tab.
            GatewayPanel = Stack(Caption("RDS gateway:"), GatewayNameComboBox = new ComboBox()),
            ProxmoxApiOptionsPanel = Stack(AllowUntrustedProxmoxCertificateCheckBox = Check("Allow an untrusted API certificate")),
            Row(Clickable("Save", SaveGeneralSettingsClick)));
        foreach (var hidden in new UIElement[] { SubnetPropertiesPanel, ApplicationPropertiesPanel, OwnerNodePanel, SharedCredentialPanel, HostCredentialPropertiesPanel, ProxmoxApiOptionsPanel })
            hidden.Visibility = Visibility.Collapsed;

        // Properties > Connection. Each Default button's Tag is its ConnectionType name.
        var connection = Stack(
            Method("RDS", ConnectionType.Rds, out ConnectionTypeRdsCheckBox, out DefaultRdsButton),
            Method("SSH", ConnectionType.Ssh, out ConnectionTypeSshCheckBox, out DefaultSshButton),
            Method("Telnet", ConnectionType.Telnet, out ConnectionTypeTelnetCheckBox, out DefaultTelnetButton),
            Method("Browser", ConnectionType.Browser, out ConnectionTypeBrowserCheckBox, out DefaultBrowserButton),
            Method("Hyper-V console", ConnectionType.HyperVConsole, out ConnectionTypeHyperVConsoleCheckBox, out DefaultHyperVConsoleButton),
            Method("VNC", ConnectionType.Vnc, out ConnectionTypeVncCheckBox, out DefaultVncButton),
            EmbedTerminalCheckBox = Check("Embed in the pane"),
            SshOptionsPanel = Stack(Caption("SSH port:"), SshPortBox = new TextBox()),
            TelnetOptionsPanel = Stack(Caption("Telnet port:"), TelnetPortBox = new TextBox()),
            VncOptionsPanel = Stack(Caption("VNC port:"), VncPortBox = new TextBox(),
                VncUseExternalViewerCheckBox = Check("Use the external viewer"), VncUseSavedPasswordCheckBox = Check("Use the saved password")),
            BrowserOptionsPanel = Stack(
                BrowserWebsiteUrlText = Caption("The website's URL from General is opened."),
                BrowserServerOptionsPanel = Stack(Caption("Browser port:"), BrowserPortBox = new TextBox(), BrowserUseHttpsCheckBox = Check("Use HTTPS"),
                    Caption("Path:"), BrowserPathBox = new TextBox()),
                BrowserUseEmbeddedCheckBox = Check("Open in the embedded browser"),
                Row(Clickable("Web login profile...", EditWebLoginProfileClick))),
            RdsOptionsPanel = Stack(
                Caption("RDP port:"), RdsPortBox = new TextBox(),
                ConsoleSessionCheckBox = Check("Connect to the console session"),
                Caption("Colour depth:"), ColorDepthCombo = Choices(3, ("15 bit", "15"), ("16 bit", "16"), ("24 bit", "24"), ("32 bit", "32")),
                // Matched by Content; "Automatic" comes first because it is the fallback.
                Caption("Scale factor:"), ScaleFactorCombo = Choices(0, ("Automatic", null), ("100%", null), ("125%", null), ("150%", null), ("175%", null), ("200%", null)),
                // The tags are DesktopSizeOption names.
                Caption("Desktop size:"), DesktopSizeCombo = Choices(0, ("Full screen", nameof(DesktopSizeOption.AutoExpandFullScreen)), ("Custom", nameof(DesktopSizeOption.Custom)),
                    ("640 x 480", nameof(DesktopSizeOption.Size640x480)), ("800 x 600", nameof(DesktopSizeOption.Size800x600)), ("1024 x 768", nameof(DesktopSizeOption.Size1024x768)),
                    ("1152 x 864", nameof(DesktopSizeOption.Size1152x864)), ("1280 x 720", nameof(DesktopSizeOption.Size1280x720))),
                CustomSizePanel = Row(Caption("Width: "), CustomWidthBox = new TextBox { Width = 60 }, Caption(" Height: "), CustomHeightBox = new TextBox { Width = 60 }),
                RedirectPrintersCheckBox = Check("Redirect printers"),
                RedirectSmartCardsCheckBox = Check("Redirect smart cards"),
                RedirectDevicesCheckBox = Check("Redirect devices"),
                RedirectClipboardCheckBox = Check("Redirect the clipboard"),
                RedirectPortsCheckBox = Check("Redirect ports"),
                RedirectPosDevicesCheckBox = Check("Redirect POS devices"),
                RedirectDrivesCheckBox = Check("Redirect drives")),
            Row(Clickable("Save", SaveConnectionSettingsClick)));
        CustomSizePanel.Visibility = Visibility.Collapsed;
        PropertiesSubTabControl = new TabControl();
        PropertiesSubTabControl.Items.Add(Tab("General", new ScrollViewer { Content = general }));
        PropertiesSubTabControl.Items.Add(PropertiesConnectionTabItem = Tab("Connection", new ScrollViewer { Content = connection }));
        PropertiesTabItem = Tab("Properties", PropertiesSubTabControl);

        MonitoringEventsTabItem = Tab("Monitoring events", Docked(MonitoringEventsTargetText = new TextBlock { FontWeight = FontWeights.Bold }, MonitoringEventsGrid = Table()), visible: false);
        PerformanceTabItem = Tab("Performance", Docked(SelectedTargetText = new TextBlock { Text = "Select a target", FontWeight = FontWeights.Bold }, MetricsGrid = Table()), visible: false);

        // Direct Items: the constructor reorders them and InitializeDockerInventory appends one.
        RightPaneTabControl = new TabControl();
        foreach (var tab in new[] { TerminalTabItem, BrowserTabItem, FilesTabItem, FavoriteGridTabItem, SessionsTabItem, SubnetHostsTabItem, ClusterListTabItem, PropertiesTabItem, MonitoringEventsTabItem, PerformanceTabItem })
            RightPaneTabControl.Items.Add(tab);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        Fill(body, left, At(new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch }, 0, 1),
            At(Fill(new Grid(), MonitoringHistoryView, RightPaneTabControl), 0, 2));
        var root = new DockPanel();
        var menuBar = new Menu { Items = { helpMenu } };
        var statusBar = new StatusBar { Items = { (StatusText = new TextBlock()) } };
        DockPanel.SetDock(menuBar, Dock.Top);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        Content = Fill(root, menuBar, toolbar, statusBar, body);

        AttachLayoutEventHandlers();

        void AddTargetCreationItems(ContextMenu menu)
        {
            menu.Items.Add(Item("Add group", ContextAddGroupClick));
            menu.Items.Add(Item("Add host", ContextAddHostClick));
            menu.Items.Add(Item("Add website", ContextAddWebsiteClick));
            menu.Items.Add(Item("Add application", ContextAddApplicationClick));
            menu.Items.Add(Item("Add Docker host", ContextAddDockerHostClick));
        }

        static StackPanel Method(string text, ConnectionType type, out CheckBox check, out Button defaultButton) =>
            Row(check = Check(text), defaultButton = new Button { Tag = type.ToString(), Content = "Set default", Margin = new Thickness(8, 2, 0, 0), Padding = new Thickness(6, 0, 6, 0) });

        static FrameworkElementFactory IconAndText(string geometry, string color, string text)
        {
            var icon = new FrameworkElementFactory(typeof(Shapes.Path));
            icon.SetBinding(Shapes.Path.DataProperty, new Binding(geometry));
            icon.SetBinding(Shapes.Shape.StrokeProperty, new Binding(color));
            icon.SetValue(WidthProperty, 14.0);
            icon.SetValue(HeightProperty, 14.0);
            icon.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            var label = new FrameworkElementFactory(typeof(TextBlock), "Text");
            label.SetBinding(TextBlock.TextProperty, new Binding(text));
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.AppendChild(icon);
            row.AppendChild(label);
            return row;
        }

        static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel { Margin = new Thickness(4) }, children);

        static StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);

        static T At<T>(T element, int row, int column = 0) where T : UIElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }

        static DockPanel Docked(UIElement edge, UIElement fill, Dock dock = Dock.Top)
        {
            DockPanel.SetDock(edge, dock);
            return Fill(new DockPanel(), edge, fill);
        }

        static Expander Section(string header, UIElement content) => new()
        {
            Header = header,
            Content = content,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };

        static TabItem Tab(string header, UIElement content, bool visible = true) => new()
        {
            Header = header,
            Content = content,
            Visibility = visible ? Visibility.Visible : Visibility.Collapsed
        };

        static TextBlock Caption(string text) => new() { Text = text, Margin = new Thickness(0, 4, 0, 2), VerticalAlignment = VerticalAlignment.Center };

        static CheckBox Check(string text) => new() { Content = text, Margin = new Thickness(0, 4, 0, 0), VerticalAlignment = VerticalAlignment.Center };

        static Button Clickable(string text, RoutedEventHandler? click)
        {
            var button = new Button { Content = text, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4) };
            if (click is not null)
                button.Click += click;
            return button;
        }

        static MenuItem Item(string header, RoutedEventHandler click, string? tag = null)
        {
            var item = new MenuItem { Header = header, Tag = tag };
            item.Click += click;
            return item;
        }

        static ComboBox Choices(int selectedIndex, params (string Content, string? Tag)[] items)
        {
            var combo = new ComboBox { MinWidth = 70 };
            foreach (var (content, tag) in items)
                combo.Items.Add(new ComboBoxItem { Content = content, Tag = tag });
            combo.SelectedIndex = selectedIndex;
            return combo;
        }

        static DataGridTextColumn Col(string header, string path) => new() { Header = header, Binding = new Binding(path) };

        // Without columns the grid generates one per property of its rows.
        static DataGrid Table(params DataGridColumn[] columns)
        {
            var grid = new DataGrid { AutoGenerateColumns = columns.Length == 0, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single };
            foreach (var column in columns)
                grid.Columns.Add(column);
            return grid;
        }

        static ListView Listing(params (string Header, string Path)[] columns)
        {
            var view = new GridView();
            foreach (var (header, path) in columns)
                view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path) });
            return new ListView { View = view, SelectionMode = SelectionMode.Single };
        }
    }

    /// <summary>
    /// Toggles between the masked box and a plain text copy; a second click while the password is
    /// shown hides it at once.
    /// </summary>
    private void GeneralPasswordVisibilityClick(object sender, RoutedEventArgs e)
    {
        if (_isPasswordVisible)
        {
            HideGeneralPassword();
            return;
        }

        // The flag is raised only while the password is copied, so that copy is marked as
        // programmatic.
        _isUpdatingPasswordVisibility = true;
        GeneralPasswordVisibleBox.Text = GeneralPasswordBox.Password;
        _isUpdatingPasswordVisibility = false;
        _isPasswordVisible = true;
        GeneralPasswordBox.Visibility = Visibility.Collapsed;
        GeneralPasswordVisibleBox.Visibility = Visibility.Visible;
        ((Button)sender).Content = "\uE8F4";
        // The password hides itself again after the timer's five seconds.
        _generalPasswordHideTimer.Stop();
        // Stopping before starting restarts the countdown, so every reveal gets the full interval.
        _generalPasswordHideTimer.Start();
    }

    /// <summary>
    /// An activation or deactivation made in the dialog applies as soon as it closes.
    /// </summary>
    private async void AboutClick(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks, so entitlements are refreshed only after the dialog closes; update
        // checks run from it are recorded as manual ones.
        new AboutWindow(updateCheckCompleted: checkedAtUtc => RecordUpdateCheckCompleted(checkedAtUtc, automatic: false), checkMayUpdateSettings: true) { Owner = this }.ShowDialog();
        await RefreshMonitoringEntitlementsAsync();
    }

    private void AddCredentialClick(object sender, RoutedEventArgs e) => SaveCredential(null);

    private void EditCredentialClick(object sender, RoutedEventArgs e)
    {
        if (CredentialsListView.SelectedItem is CredentialSummary credential)
            SaveCredential(credential);
    }

    private void SaveCredential(CredentialSummary? existing)
    {
        // A locked vault stops here before any dialog opens, and a cancelled prompt, which gives
        // null, writes nothing.
        if (VaultIsOpen() && PromptCredential(existing) is { } input)
            ChangeVault($"Saved credential '{input.Name}'.", () =>
            {
                _keepass.UpsertCredential(input.Name, input.UserName, input.Password);
                // The list is refreshed inside the change, so it refreshes only after a successful
                // write.
                RefreshCredentialsList();
            });
    }

    private void DeleteCredentialClick(object sender, RoutedEventArgs e)
    {
        // ConfirmDelete checks the vault first, so a locked vault never shows the question.
        if (CredentialsListView.SelectedItem is CredentialSummary credential && ConfirmDelete($"credential '{credential.Name}'"))
            ChangeVault($"Deleted credential '{credential.Name}'.", () =>
            {
                _keepass.DeleteCredential(credential.Name);
                RefreshCredentialsList();
            });
    }

    private void AddGatewayClick(object sender, RoutedEventArgs e) => SaveGateway(null);

    private void EditGatewayClick(object sender, RoutedEventArgs e)
    {
        if (GatewaysListView.SelectedItem is RdsGateway gateway)
            SaveGateway(gateway);
    }

    private void SaveGateway(RdsGateway? existing)
    {
        // The shape of this check matches SaveCredential: a locked vault or a cancelled prompt
        // makes no change.
        if (VaultIsOpen() && PromptGateway(existing) is { } input)
            ChangeVault($"Saved RDS gateway '{input.Name}'.", () =>
            {
                // The new entry is written before the old one is removed, so an upsert that throws
                // leaves the old gateway in place.
                _keepass.UpsertGateway(new RdsGateway(input.Name, input.HostName, input.Port, input.Description, input.DefaultCredentialName, input.UseOverrideCredential));
                // The vault finds gateways by name, so a renamed one would leave its old entry.
                if (existing is not null && !string.Equals(existing.Name, input.Name, StringComparison.OrdinalIgnoreCase))
                    _keepass.DeleteGateway(existing.Name);
                // LoadGateways runs last, after any rename cleanup.
                LoadGateways();
            });
    }

    private void DeleteGatewayClick(object sender, RoutedEventArgs e)
    {
        if (GatewaysListView.SelectedItem is RdsGateway gateway && ConfirmDelete($"RDS gateway '{gateway.Name}'"))
            ChangeVault($"Deleted RDS gateway '{gateway.Name}'.", () =>
            {
                _keepass.DeleteGateway(gateway.Name);
                // Not LoadGateways: with the vault empty of gateways it would import the legacy file again.
                _gateways.Remove(gateway);
            });
    }

    /// <summary>
    /// Credentials and gateways live only in the vault, so editing them needs it open.
    /// </summary>
    private bool VaultIsOpen()
    {
        // Reports the reason in the status bar and returns the same IsOpen value, so callers need
        // no message of their own.
        if (!_keepass.IsOpen)
            StatusText.Text = "Unlock KeePass before editing credentials or RDS gateways.";
        return _keepass.IsOpen;
    }

    /// <summary>
    /// Short-circuits, so the message box appears only when the vault is open.
    /// </summary>
    private bool ConfirmDelete(string what) =>
        VaultIsOpen() && MessageBox.Show(this, $"Delete {what}?", "Confirm delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// A failed vault write is reported in the status bar instead of escaping the click handler.
    /// </summary>
    private void ChangeVault(string done, Action change)
    {
        try
        {
            // The done message replaces the status text only if the change returns without
            // throwing.
            change();
            StatusText.Text = done;
        }
        catch (Exception ex)
        {
            // Any exception from the write or the refresh is caught here, and the status bar shows
            // its message.
            StatusText.Text = $"Could not change KeePass: {ex.Message}";
        }
    }
}
