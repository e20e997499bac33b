/*
 * Models one node of a monitoring tree as a bindable object. Constructor parameters seed the
 * backing fields. Most settable properties skip unchanged values, then raise PropertyChanged for
 * themselves and for computed display properties that read them, such as tooltips, icon markup and
 * timestamp text. Those computed strings are rebuilt on every get, so these notifications are what
 * keep a bound view current. Some members are plain auto-properties or coerce their input and
 * raise nothing. HostType is a view over NodeType matched by enum member name, and ParentPath is
 * replaced only by copying through SetParentPath or MoveTo.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LorneRo.Models;

/// <summary>
/// Optional constructor arguments fall back inside the initializers: a missing createdAt becomes
/// the current local time, a missing lastUpdatedAt copies createdAt, and the operating system, host
/// type and credential policy take their listed defaults.
/// </summary>
public sealed class MonitoringTarget(
    string name,
    string computerName,
    TargetKind kind,
    TargetCredential? credential = null,
    IReadOnlyList<string>? parentPath = null,
    DateTime? createdAt = null,
    DateTime? lastUpdatedAt = null,
    HostOperatingSystem operatingSystem = HostOperatingSystem.Windows,
    HostType hostType = HostType.Generic,
    CredentialPolicy credentialPolicy = CredentialPolicy.Inherit,
    // When supplied (e.g. loaded from the database), this drives the rendering
    // decision directly and ignores hostType. Pass null to fall back to
    // deriving a value from hostType.
    NodeType? nodeType = null,
    // Preserve the last recorded contact time when rehydrating an existing target.
    // Null means the target has never been seen alive and displays "Never".
    DateTimeOffset? lastSeenAtUtc = null,
    // KeePass entry UUID; null for targets without a kdbx entry.
    string? keepassEntryId = null) : INotifyPropertyChanged
{
    /// <summary>
    /// A plain auto-property: changing it raises no PropertyChanged, so bound views won't refresh
    /// from it.
    /// </summary>
    public string? KeePassEntryId { get; set; } = keepassEntryId;
    private bool _isFavorite;
    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            // Returning early on an unchanged value stops a two-way binding from raising a
            // notification for a write that changes nothing; the other guarded setters follow the
            // same pattern.
            if (_isFavorite == value)
                return;
            _isFavorite = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Stored without notification and not read by UseExtractedApplicationIcon, which checks
    /// ExtractedApplicationIconPath instead.
    /// </summary>
    public string? ExtractedApplicationIconData { get; set; }
    private bool _isSearchVisible = true;
    public bool IsSearchVisible
    {
        get => _isSearchVisible;
        set
        {
            if (_isSearchVisible == value)
            {
                return;
            }

            _isSearchVisible = value;
            OnPropertyChanged();
        }
    }

    private string _description = string.Empty;
    /// <summary>
    /// An explicit nodeType wins; otherwise hostType is matched to a NodeType member by name, and a
    /// name with no NodeType counterpart falls back to Generic.
    /// </summary>
    private NodeType _nodeType = nodeType ?? (Enum.TryParse<NodeType>(hostType.ToString(), out var parsedNodeType) ? parsedNodeType : NodeType.Generic);

    /// <summary>
    /// Nothing in this class adds to or reads Children, and it is not kept in step with ParentPath.
    /// </summary>
    public ObservableCollection<MonitoringTarget> Children { get; } = [];

    private string _name = name;
    private TargetIcon _icon;
    public TargetIcon Icon
    {
        get => _icon;
        set
        {
            // Besides Icon itself, the icon markup, the color and both icon-choice flags depend on
            // this value, so each is announced after the field changes.
            if (_icon == value)
            {
                return;
            }
            _icon = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IconGeometry));
            OnPropertyChanged(nameof(IconColor));
            OnPropertyChanged(nameof(UseExtractedApplicationIcon));
            OnPropertyChanged(nameof(UseVectorIconFallback));
            OnPropertyChanged(nameof(UseExtractedApplicationIcon));
            OnPropertyChanged(nameof(UseVectorIconFallback));
        }
    }

    /// <summary>
    /// Maps each icon to a fixed vector path-markup string. Application and ApplicationExecutable
    /// share one path, and any icon not listed, including the enum default, gets the fallback arm.
    /// </summary>
    public string IconGeometry => Icon switch
    {
        TargetIcon.Cluster => "M1,2 L5,2 L7,4 L9,2 L13,2 L13,12 L1,12 Z",
        TargetIcon.Firewall => "M7,1 L12,3 L11,8 C10,10 8,12 7,13 C6,12 4,10 3,8 L2,3 Z",
        TargetIcon.NetworkSwitch => "M1,3 L6,3 L6,1 L9,4 L6,7 L6,5 L1,5 Z M13,9 L8,9 L8,11 L5,8 L8,5 L8,7 L13,7 Z",
        TargetIcon.Storage => "M2,2 L12,2 L12,4 L2,4 Z M2,6 L12,6 L12,8 L2,8 Z M2,10 L12,10 L12,12 L2,12 Z",
        TargetIcon.Voip => "M3,2 C1,3 1,6 3,8 L6,11 C8,13 11,12 12,10 L10,8 L8,10 L5,7 L7,5 Z",
        TargetIcon.Website => "M7,1 A6,6 0 1 0 7,13 A6,6 0 1 0 7,1 M1.2,7 L12.8,7 M7,1 C4,4 4,10 7,13 M7,1 C10,4 10,10 7,13",
        TargetIcon.Application or TargetIcon.ApplicationExecutable => "M3,1 L9,1 L13,5 L13,13 L3,13 Z M9,1 L9,5 L13,5 M5,8 L11,8 M5,10 L11,10",
        _ => "M1,3 L4,3 L5,1 L11,1 L13,3 L13,12 L1,12 Z",
    };

    /// <summary>
    /// Hex color strings grouped the same way as IconGeometry, with one default for unlisted icons.
    /// </summary>
    public string IconColor => Icon switch
    {
        TargetIcon.Cluster => "#7030A0",
        TargetIcon.Firewall => "#C00000",
        TargetIcon.NetworkSwitch => "#008C95",
        TargetIcon.Storage => "#8064A2",
        TargetIcon.Voip => "#548235",
        TargetIcon.Website => "#1687C9",
        TargetIcon.Application or TargetIcon.ApplicationExecutable => "#536D9B",
        _ => "#4472C4",
    };
    /// <summary>
    /// Windows is not listed, so it and any unknown operating system value take the default arm.
    /// </summary>
    public string OperatingSystemGeometry => OperatingSystem switch
    {
        HostOperatingSystem.Linux => "M2,9 C1,6 3,3 5,4 L6,2 L8,4 C11,3 13,6 12,9 L10,8 L9,11 L4,11 L3,8 Z",
        HostOperatingSystem.Mac => "M7,2 C9,2 10,1 10,1 C10,3 9,4 7,4 C6,4 5,3 5,2 C6,2 6,2 7,2 Z M3,6 C3,3 6,3 7,5 C9,3 12,4 11,7 L10,10 C9,12 8,12 7,11 C6,10 5,10 4,11 C2,12 1,8 3,6 Z",
        HostOperatingSystem.FreeBSD => "M2,2 C5,1 9,1 12,3 C10,4 10,6 8,7 C7,9 5,10 3,8 C2,6 1,4 2,2 Z",
        HostOperatingSystem.Other => "M7,1 L8,5 L12,5 L9,7 L10,11 L7,9 L4,11 L5,7 L2,5 L6,5 Z",
        _ => "M1,1 L13,1 L13,12 L1,12 Z M3,3 L11,3 L11,5 L3,5 Z M3,7 L11,7 L11,9 L3,9 Z",
    };
    /// <summary>
    /// Same grouping as OperatingSystemGeometry; both are re-announced when OperatingSystem
    /// changes.
    /// </summary>
    public string OperatingSystemColor => OperatingSystem switch
    {
        HostOperatingSystem.Linux => "#333333",
        HostOperatingSystem.Mac => "#555555",
        HostOperatingSystem.FreeBSD => "#B00000",
        HostOperatingSystem.Other => "#777777",
        _ => "#0078D4",
    };

    /// <summary>
    /// Uses the local clock, not UTC, when no creation time is supplied. It has no setter, so it
    /// never changes after construction.
    /// </summary>
    public DateTime? CreatedAt { get; } = createdAt ?? DateTime.Now;
    /// <summary>
    /// Falls back to createdAt and then to now, so a target built with only createdAt starts with
    /// LastUpdatedAt equal to it. Only MarkUpdated can change it afterwards.
    /// </summary>
    public DateTime? LastUpdatedAt { get; private set; } = lastUpdatedAt ?? createdAt ?? DateTime.Now;

    /// <summary>
    /// The "g" format gives the current culture's short date plus short time.
    /// </summary>
    public string CreatedAtDisplay => CreatedAt?.ToString("g") ?? "—";
    public string LastUpdatedAtDisplay => LastUpdatedAt?.ToString("g") ?? "—";

    // Stored UTC; displayed in local time.
    public string LastSeenAtDisplay =>
        LastSeenAtUtc?.ToLocalTime().ToString("g") ?? "Never";

    /// <summary>
    /// ToUniversalTime keeps the same instant and sets the offset to zero, so 10:00 at +02:00 is
    /// stored as 08:00 at +00:00.
    /// </summary>
    private DateTimeOffset? _lastSeenAtUtc = lastSeenAtUtc?.ToUniversalTime();
    public DateTimeOffset? LastSeenAtUtc
    {
        get => _lastSeenAtUtc;
        set
        {
            DateTimeOffset? normalized = value?.ToUniversalTime();
            // DateTimeOffset equality compares instants, so assigning the same moment in another
            // offset is treated as unchanged and raises nothing.
            if (_lastSeenAtUtc == normalized)
            {
                return;
            }

            _lastSeenAtUtc = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(LastSeenAtDisplay));
            OnPropertyChanged(nameof(TimestampTooltip));
        }
    }

    public string TimestampTooltip =>
        $"Created: {CreatedAt?.ToString("g") ?? "unknown"}\n" +
        $"Last updated: {LastUpdatedAt?.ToString("g") ?? "unknown"}\n" +
        $"Last seen: {(LastSeenAtUtc.HasValue ? LastSeenAtUtc.Value.ToLocalTime().ToString("g") : "never")}";

    /// <summary>
    /// Has no equality guard, so every call raises the three notifications even if the time is the
    /// same.
    /// </summary>
    public void MarkUpdated(DateTime updatedAt)
    {
        LastUpdatedAt = updatedAt;
        OnPropertyChanged(nameof(LastUpdatedAt));
        OnPropertyChanged(nameof(LastUpdatedAtDisplay));
        OnPropertyChanged(nameof(TimestampTooltip));
    }
    private string? _vmUid;
    /// <summary>
    /// Only GuestTooltip reads this, and only when the target is neither a subnet nor carrying
    /// discovery data.
    /// </summary>
    public string? VmUid
    {
        get => _vmUid;
        set
        {
            if (_vmUid == value)
            {
                return;
            }
            _vmUid = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GuestTooltip));
        }
    }

    public string GuestTooltip
    {
        get
        {
            // Picks one detail block in priority order: subnet CIDR, then discovery details, then
            // VM UID, then timestamps alone. For example, a group with a CIDR shows the subnet
            // line even if DiscoveryInfo is set. Every branch ends with TimestampTooltip.
            string tooltip = IsSubnet
                ? $"IP subnet: {SubnetCidr}\n{TimestampTooltip}"
                : DiscoveryInfo is not null
                    ? $"{DiscoveryDetails}\n{TimestampTooltip}"
                    : string.IsNullOrWhiteSpace(VmUid)
                        ? TimestampTooltip
                        : $"VM UID: {VmUid}\n{TimestampTooltip}";
            // A non-blank description goes first, separated from the rest by an empty line.
            if (!string.IsNullOrWhiteSpace(Description))
            {
                return $"{Description}\n\n{tooltip}";
            }

            return tooltip;
        }
    }
    private string? _subnetCidr;

    public string? SubnetCidr
    {
        get => _subnetCidr;
        set
        {
            if (_subnetCidr == value)
            {
                return;
            }

            _subnetCidr = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSubnet));
            OnPropertyChanged(nameof(GuestTooltip));
        }
    }

    /// <summary>
    /// Needs both a Group kind and a non-blank CIDR, so a CIDR set on a non-group target is stored
    /// but never treated as a subnet.
    /// </summary>
    public bool IsSubnet => IsGroup && !string.IsNullOrWhiteSpace(SubnetCidr);

    private DiscoveredHostInfo? _discoveryInfo;
    public DiscoveredHostInfo? DiscoveryInfo
    {
        get => _discoveryInfo;
        set
        {
            if (_discoveryInfo == value) return;
            _discoveryInfo = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DiscoveryDetails));
            OnPropertyChanged(nameof(GuestTooltip));
        }
    }

    /// <summary>
    /// Missing values get readable placeholders instead of blanks, and the last-seen time is
    /// converted to local time before "g" formatting.
    /// </summary>
    public string DiscoveryDetails => DiscoveryInfo is null ? string.Empty :
        $"IP: {DiscoveryInfo.Address}\nHostname: {DiscoveryInfo.ResolvedHostName ?? "Not resolved"}\nMAC: {DiscoveryInfo.MacAddress ?? "Unavailable (local segment only)"}\nVLAN: {DiscoveryInfo.VlanId?.ToString() ?? "Unknown (requires switch data)"}\nLast seen: {DiscoveryInfo.LastSeen.ToLocalTime():g}";

    public string Name
    {
        get => _name;
        set
        {
            // Ordinal comparison makes a change of letter case alone count as a rename and raise a
            // notification.
            if (string.Equals(_name, value, StringComparison.Ordinal))
            {
                return;
            }

            _name = value;
            OnPropertyChanged();
        }
    }

    private bool _isTerminalConnected;

    public bool IsTerminalConnected
    {
        get => _isTerminalConnected;
        set
        {
            if (_isTerminalConnected != value)
            {
                _isTerminalConnected = value;
                OnPropertyChanged(nameof(IsTerminalConnected));
            }
        }
    }

    /// <summary>
    /// An alias of HostName. Its initial value is the computerName argument, and HostName's setter
    /// re-announces it.
    /// </summary>
    public string ComputerName => HostName;

    private string _hostName = computerName;

    public string HostName
    {
        get => _hostName;
        set
        {
            if (string.Equals(_hostName, value, StringComparison.Ordinal))
            {
                return;
            }

            _hostName = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ComputerName));
        }
    }

    /// <summary>
    /// Writes go through Name, whose notification carries the name "Name", so listeners bound to
    /// DisplayName receive no event of their own.
    /// </summary>
    public string DisplayName
    {
        get => Name;
        set => Name = value;
    }

    public string Description
    {
        get => _description;
        set
        {
            // Null is stored as an empty string, so the getter never returns null and clearing to
            // null or to empty gives the same value.
            string normalized = value ?? string.Empty;
            if (string.Equals(_description, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _description = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GuestTooltip));
        }
    }

    /// <summary>
    /// Fixed at construction, so IsCluster, IsGroup and the group half of IsSubnet never change for
    /// an instance.
    /// </summary>
    public TargetKind Kind { get; } = kind;

    private HostOperatingSystem _operatingSystem = operatingSystem;

    public HostOperatingSystem OperatingSystem
    {
        get => _operatingSystem;
        set
        {
            if (_operatingSystem == value)
            {
                return;
            }

            _operatingSystem = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(OperatingSystemGeometry));
            OnPropertyChanged(nameof(OperatingSystemColor));
        }
    }

    public NodeType NodeType
    {
        get => _nodeType;
        set
        {
            if (_nodeType == value)
            {
                return;
            }

            // HostType is derived from this field and the extracted-icon flags test it, so all
            // three are re-announced.
            _nodeType = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HostType));
            OnPropertyChanged(nameof(UseExtractedApplicationIcon));
            OnPropertyChanged(nameof(UseVectorIconFallback));
        }
    }

    // Legacy compatibility: reading derives the host kind from the current NodeType;
    // setting it maps the value back onto NodeType.
    public HostType HostType
    {
        // Both directions match enum member names. A NodeType whose name has no HostType member
        // reads as Generic, and a HostType with no NodeType member sets NodeType to Generic.
        get => Enum.TryParse<HostType>(_nodeType.ToString(), out var parsed) ? parsed : HostType.Generic;
        set => NodeType = Enum.TryParse<NodeType>(value.ToString(), out var parsed) ? parsed : NodeType.Generic;
    }

    /// <summary>
    /// CredentialPolicy, Credential and AllowUntrustedCertificate are plain auto-properties and
    /// raise no notifications.
    /// </summary>
    public CredentialPolicy CredentialPolicy { get; set; } = credentialPolicy;

    public TargetCredential? Credential { get; set; } = credential;

    public bool AllowUntrustedCertificate { get; set; }

    private bool _pingMonitorEnabled;

    public bool PingMonitorEnabled
    {
        get => _pingMonitorEnabled;
        // Coerced against NodeType at the moment of assignment: Generic and Application targets
        // always store false. A later NodeType change does not re-evaluate the stored value, and
        // this setter raises no notification.
        set => _pingMonitorEnabled = (NodeType is NodeType.Generic or NodeType.Application) ? false : value;
    }

    private bool _enableFileExplorer;
    public bool EnableFileExplorer
    {
        get => _enableFileExplorer;
        // Same coercion as PingMonitorEnabled, tested against NodeType only when the value is
        // written.
        set => _enableFileExplorer = (NodeType is NodeType.Generic or NodeType.Application) ? false : value;
    }
    private string _applicationPath = string.Empty;

    public string ApplicationPath
    {
        get => _applicationPath;
        set
        {
            // Null becomes empty before the comparison, so ApplicationPath and
            // ApplicationArguments never return null.
            string normalized = value ?? string.Empty;
            if (string.Equals(_applicationPath, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _applicationPath = normalized;
            OnPropertyChanged();
        }
    }

    private string _applicationArguments = string.Empty;

    public string ApplicationArguments
    {
        get => _applicationArguments;
        set
        {
            string normalized = value ?? string.Empty;
            if (string.Equals(_applicationArguments, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _applicationArguments = normalized;
            OnPropertyChanged();
        }
    }

    private string? _extractedApplicationIconPath;

    public string? ExtractedApplicationIconPath
    {
        get => _extractedApplicationIconPath;
        set
        {
            if (string.Equals(_extractedApplicationIconPath, value, StringComparison.Ordinal))
                return;
            _extractedApplicationIconPath = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(UseExtractedApplicationIcon));
            OnPropertyChanged(nameof(UseVectorIconFallback));
        }
    }

    /// <summary>
    /// True only when all three hold: an Application node type, the ApplicationExecutable icon and
    /// a non-blank extracted icon path. The setters for each of those re-announce both flags.
    /// </summary>
    public bool UseExtractedApplicationIcon =>
        NodeType == NodeType.Application && Icon == TargetIcon.ApplicationExecutable &&
        !string.IsNullOrWhiteSpace(ExtractedApplicationIconPath);

    /// <summary>
    /// Always the inverse of UseExtractedApplicationIcon, so exactly one icon source is active.
    /// </summary>
    public bool UseVectorIconFallback => !UseExtractedApplicationIcon;

    private bool _livePerformanceCountersEnabled;

    public bool LivePerformanceCountersEnabled
    {
        get => _livePerformanceCountersEnabled;
        set
        {
            if (_livePerformanceCountersEnabled == value)
            {
                return;
            }

            _livePerformanceCountersEnabled = value;
            // Each real change bumps the counter, so a reader that saved the earlier number sees a
            // difference even after the flag is toggled off and back on.
            PerformanceMonitoringVersion++;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Starts at zero and is writable only inside this class.
    /// </summary>
    internal int PerformanceMonitoringVersion { get; private set; }

    private bool? _pingResponding;

    public bool? PingResponding
    {
        get => _pingResponding;
        set
        {
            // Clears the round-trip time for any non-true value before the equality check, so even
            // a repeated false or null wipes a stale measurement.
            if (value != true)
            {
                PingRoundTripMilliseconds = null;
            }

            if (Nullable.Equals(_pingResponding, value))
            {
                return;
            }

            _pingResponding = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PingTooltip));
        }
    }

    private long? _pingRoundTripMilliseconds;

    // Round-trip time of the most recent successful ping, in milliseconds.
    public long? PingRoundTripMilliseconds
    {
        get => _pingRoundTripMilliseconds;
        set
        {
            if (Nullable.Equals(_pingRoundTripMilliseconds, value))
            {
                return;
            }

            _pingRoundTripMilliseconds = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PingTooltip));
        }
    }

    /// <summary>
    /// For example, PingResponding true with 12 stored gives "Ping: responding — round-trip: 12
    /// ms"; true with no stored time drops the round-trip part.
    /// </summary>
    public string PingTooltip => PingResponding switch
    {
        true when PingRoundTripMilliseconds is { } ms => $"Ping: responding — round-trip: {ms} ms",
        true => "Ping: responding",
        false => "Ping: no successful reply",
        null => "Ping: awaiting result",
    };

    /// <summary>
    /// The list is copied with ToArray, so later changes to the caller's list don't reach this
    /// target.
    /// </summary>
    public IReadOnlyList<string> ParentPath { get; private set; } = parentPath?.ToArray() ?? [];

    /// <summary>Updates ParentPath without raising change notifications.</summary>
    public void SetParentPath(IReadOnlyList<string> parentPath) => ParentPath = parentPath.ToArray();

    public bool IsCluster => Kind == TargetKind.Cluster;

    public bool IsGroup => Kind == TargetKind.Group;

    /// <summary>
    /// Settable only in an object initializer; nothing in this class reads it.
    /// </summary>
    public bool IsProtectedClusterFolder { get; init; }

    /// <summary>
    /// OwnerNode through Status are plain auto-properties with no change notification.
    /// </summary>
    public string? OwnerNode { get; set; }

    public string? VirtualMachineState { get; set; }

    public string? ProxmoxVmId { get; set; }

    public string? ProxmoxVmType { get; set; }

    public string? Status { get; set; }

    private string? _gatewayName;
    public string? GatewayName
    {
        get => _gatewayName;
        set
        {
            if (string.Equals(_gatewayName, value, StringComparison.Ordinal))
            {
                return;
            }
            _gatewayName = value;
            OnPropertyChanged();
        }
    }

    private string? _credentialName;
    public string? CredentialName
    {
        get => _credentialName;
        set
        {
            if (string.Equals(_credentialName, value, StringComparison.Ordinal))
            {
                return;
            }
            _credentialName = value;
            OnPropertyChanged();
        }
    }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }

            _isExpanded = value;
            OnPropertyChanged();
        }
    }

    private bool _isRenaming;

    public bool IsRenaming
    {
        get => _isRenaming;
        set
        {
            if (_isRenaming == value)
            {
                return;
            }

            _isRenaming = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Separate from Name; nothing in this class copies between them, so editing this text leaves
    /// Name untouched until something assigns it.
    /// </summary>
    private string _editName = string.Empty;

    public string EditName
    {
        get => _editName;
        set
        {
            if (string.Equals(_editName, value, StringComparison.Ordinal))
            {
                return;
            }

            _editName = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Does the same as SetParentPath: it copies the list and raises no notification, so views
    /// bound to ParentPath won't refresh.
    /// </summary>
    public void MoveTo(IReadOnlyList<string> parentPath)
    {
        ParentPath = parentPath.ToArray();
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no argument is given.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns Name, so default text rendering of a target shows its name.
    /// </summary>
    public override string ToString() => Name;
}
