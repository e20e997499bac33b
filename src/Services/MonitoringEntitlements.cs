/*
 * Maps an activation's product name to two rights and checks targets against them: remote hosts
 * need the remote right, cluster targets need the cluster right, and the local Windows machine
 * needs neither unless it is a cluster target.
 */
using System;

using LorneRo.Models;

namespace LorneRo.Services;

public readonly record struct MonitoringEntitlements(bool CanMonitorRemote, bool CanUseClusters)
{
    public static MonitoringEntitlements LocalOnly => new(false, false);

    /// <summary>
    /// Why the activation gives no rights; set only on LocalOnly results.
    /// </summary>
    public string? Error { get; init; }

    public static MonitoringEntitlements FromClaims(VelraLin.Licensing.ActivationClaims claims)
    {
        // Product is trimmed and upper-cased, so " Velralin Pro " matches; a null or unknown
        // product gives LocalOnly.
        return claims.Product?.Trim().ToUpperInvariant() switch
        {
            "FREE" or "VELRALIN FREE" => new MonitoringEntitlements(true, false),
            "PRO" or "VELRALIN PRO" or "ENTERPRISE" or "VELRALIN ENTERPRISE" => new MonitoringEntitlements(true, true),
            _ => LocalOnly
        };
    }

    public bool Allows(MonitoringTarget target, bool belongsToCluster = false)
    {
        var clusterTarget = IsClusterTarget(target) || belongsToCluster;
        // Example: a FREE activation allows a remote standalone host but refuses any cluster
        // target.
        return (CanMonitorRemote || IsLocalHost(target)) && (CanUseClusters || !clusterTarget);
    }

    /// <summary>
    /// Groups never count as local, and a trailing dot on the host name is ignored.
    /// </summary>
    public static bool IsLocalHost(MonitoringTarget target) =>
        !target.IsGroup
        && string.Equals(target.HostName.Trim().TrimEnd('.'), Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        && target.OperatingSystem == HostOperatingSystem.Windows;

    public static bool IsClusterTarget(MonitoringTarget target) =>
        target.IsCluster || target.HostType is HostType.HyperVCluster or HostType.ProxmoxVECluster;
}
