namespace LorneRo.Models;

/// <summary>
/// Per-host connection options. The property defaults are the values a new host starts with.
/// </summary>
public sealed class ConnectionSettings
{
    public bool EmbedInPane { get; set; } = true;
    public ConnectionType ConnectionType { get; set; }

    /// <summary>Allowed Ping GUI methods. Empty/absent falls back to the primary connection type.</summary>
    public List<ConnectionType>? EnabledConnectionTypes { get; set; }

    /// <summary>
    /// Afterwards the primary type is always defined, and the enabled list is non-null,
    /// duplicate-free and contains it. Example: primary 99 (undefined) and list [Vnc, 99, Vnc]
    /// become list [Vnc] and primary Vnc.
    /// </summary>
    public void NormalizeConnectionMethods()
    {
        // Undefined values can arrive as raw numbers in deserialized settings.
        if (!Enum.IsDefined(ConnectionType))
            ConnectionType = ConnectionType.Rds;

        // Distinct keeps first-occurrence order, so index 0 below is the first valid entry.
        EnabledConnectionTypes = EnabledConnectionTypes?
            .Where(type => Enum.IsDefined(type))
            .Distinct()
            .ToList();

        if (EnabledConnectionTypes is not { Count: > 0 })
            EnabledConnectionTypes = [ConnectionType];

        // Keep the row's primary action inside its declared candidate set.
        if (!EnabledConnectionTypes.Contains(ConnectionType))
            ConnectionType = EnabledConnectionTypes[0];
    }

    // RDS
    public int RdsPort { get; set; } = 3389;
    /// <summary>Connect to the target's console session.</summary>
    public bool ConnectToConsoleSession { get; set; }
    /// <summary>
    /// Bits per pixel.
    /// </summary>
    public int ColorDepth { get; set; } = 32;
    public DesktopSizeOption DesktopSize { get; set; }

    /// <summary>
    /// Optional mstsc.exe "Scale using this factor" percentage. Automatic leaves
    /// the Windows Remote Desktop setting controlling scaling.
    /// </summary>
    public string ScaleFactor { get; set; } = "Automatic";

    public int CustomWidth { get; set; } = 1024;
    public int CustomHeight { get; set; } = 768;
    public bool RedirectPrinters { get; set; }
    public bool RedirectDrives { get; set; }
    public bool RedirectSmartCards { get; set; }
    public bool RedirectPorts { get; set; }
    public bool RedirectDevices { get; set; }
    public bool RedirectPosDevices { get; set; }

    // SSH / Docker
    public int SshPort { get; set; } = 22;

    /// <summary>Run Docker subcommands through sudo. Disabled by default because
    /// Docker normally accesses its socket as an unprivileged member of the docker group.</summary>
    public bool DockerUseSudo { get; set; }

    public bool DockerSudoUseSavedPassword { get; set; }

    /// <summary>Pinned SHA-256 public-key fingerprint for Docker warm-up sessions.</summary>
    public string? DockerSshHostKeyFingerprint { get; set; }

    public bool RedirectClipboard { get; set; } = true;

    // VNC
    public int VncPort { get; set; } = 5900;
    public bool VncUseExternalViewer { get; set; }

    /// <summary>Append the target's saved VNC password to the viewer command line.</summary>
    public bool VncUseSavedPassword { get; set; }

    // Telnet
    public int TelnetPort { get; set; } = 23;

    /// <summary>Open web consoles with Edge WebView2 inside Ping GUI.</summary>
    public bool UseEmbeddedBrowser { get; set; }
    public int BrowserPort { get; set; } = 443;
    public bool BrowserUseHttps { get; set; } = true;
    public string BrowserPath { get; set; } = string.Empty;
    public WebLoginProfile? WebLoginProfile { get; set; }
}
