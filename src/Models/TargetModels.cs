/*
 * Defines the enumerations that classify targets, hosts, icons, credentials, Docker categories,
 * connection kinds and desktop sizes. They contain no logic.
 */
namespace LorneRo.Models;

/// <summary>
/// Lists the same members in the same order as HostType, so each name has the same numeric value in
/// both.
/// </summary>
public enum NodeType
{
    HyperVCluster,
    HyperVHostNode,
    WindowsServer,
    LinuxServer,
    Firewall,
    NetworkSwitch,
    San,
    VoipServer,
    ProxmoxVECluster,
    ProxmoxVEHostNode,
    ProxmoxVEGuest,
    Generic,
    Website,
    Application,
    DockerHost
}

public enum HostType
{
    HyperVCluster,
    HyperVHostNode,
    WindowsServer,
    LinuxServer,
    Firewall,
    NetworkSwitch,
    San,
    VoipServer,
    ProxmoxVECluster,
    ProxmoxVEHostNode,
    ProxmoxVEGuest,
    Generic,
    Website,
    Application,
    DockerHost
}

public enum TargetKind
{
    Host,
    Cluster,
    Group
}

public enum TargetIcon
{
    Server,
    Cluster,
    Firewall,
    NetworkSwitch,
    Storage,
    Voip,
    Website,
    Application,
    ApplicationExecutable
}

public enum HostOperatingSystem
{
    Windows,
    Linux,
    Mac,
    FreeBSD,
    Other
}

public enum DockerCategory
{
    Containers,
    Stacks,
    Images,
    Volumes,
    Networks
}

/// <summary>
/// Inherit is the first member, so it is the default value of an uninitialised field.
/// </summary>
public enum CredentialPolicy
{
    Inherit,
    SharedCredential,
    HostCredentials
}

public enum ConnectionType
{
    Rds,
    Ssh,
    Telnet,
    Browser,
    HyperVConsole,
    Vnc
}

/// <summary>
/// AutoExpandFullScreen is the default value, and the SizeWxH members name fixed pixel sizes.
/// </summary>
public enum DesktopSizeOption
{
    AutoExpandFullScreen,
    Custom,
    Size640x480,
    Size800x600,
    Size1024x768,
    Size1152x864,
    Size1280x720
}
