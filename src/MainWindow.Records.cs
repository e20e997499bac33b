/*
 * Declares MainWindow's fixed option tables for credential policies and target icons, small
 * records for target and credential input, event rows and favorite terminal tiles, and a check on
 * whether performance monitoring is still current.
 */
using System.Windows;
using System.Windows.Controls;
using LorneRo.Models;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only while polling is not cancelled, the target is still monitorable with live counters
    /// on, its PerformanceMonitoringVersion and HostName still equal the passed values, and
    /// FlattenTargets still contains it; any change makes work begun under the old values no longer
    /// current.
    /// </summary>
    private bool IsPerformanceMonitoringCurrent(MonitoringTarget target, int monitoringVersion, string hostName) => !this._pollingCancellation.IsCancellationRequested && CanMonitorTarget(target) && target.LivePerformanceCountersEnabled && target.PerformanceMonitoringVersion == monitoringVersion && target.HostName == hostName && this.FlattenTargets().Contains(target);
    private sealed record CredentialPolicyOption(string DisplayName, CredentialPolicy Value);
    private static readonly CredentialPolicyOption[] CredentialPolicyOptions =
    [
        new("Inherit from parent", CredentialPolicy.Inherit),
        new("Shared credential", CredentialPolicy.SharedCredential),
        new("Username and password", CredentialPolicy.HostCredentials)
    ];
    private sealed record TargetIconOption(TargetIcon Icon, string DisplayName, string Geometry, string Color);
    /// <summary>
    /// Each entry pairs an icon with a display name, path geometry and hex color; Application and
    /// ApplicationExecutable share geometry and color and differ only in name.
    /// </summary>
    private static readonly TargetIconOption[] TargetIconOptions =
    [
        new(TargetIcon.Server, "Server", "M1,3 L4,3 L5,1 L11,1 L13,3 L13,12 L1,12 Z", "#4472C4"),
        new(TargetIcon.Cluster, "Cluster", "M1,2 L5,2 L7,4 L9,2 L13,2 L13,12 L1,12 Z", "#7030A0"),
        new(TargetIcon.Firewall, "Firewall", "M7,1 L12,3 L11,8 C10,10 8,12 7,13 C6,12 4,10 3,8 L2,3 Z", "#C00000"),
        new(TargetIcon.NetworkSwitch, "NetworkSwitch", "M1,3 L6,3 L6,1 L9,4 L6,7 L6,5 L1,5 Z M13,9 L8,9 L8,11 L5,8 L8,5 L8,7 L13,7 Z", "#008C95"),
        new(TargetIcon.Storage, "Storage", "M2,2 L12,2 L12,4 L2,4 Z M2,6 L12,6 L12,8 L2,8 Z M2,10 L12,10 L12,12 L2,12 Z", "#8064A2"),
        new(TargetIcon.Voip, "Voip", "M3,2 C1,3 1,6 3,8 L6,11 C8,13 11,12 12,10 L10,8 L8,10 L5,7 L7,5 Z", "#548235"),
        new(TargetIcon.Website, "Website", "M7,1 A6,6 0 1 0 7,13 A6,6 0 1 0 7,1 M1.2,7 L12.8,7 M7,1 C4,4 4,10 7,13 M7,1 C10,4 10,10 7,13", "#1687C9"),
        new(TargetIcon.Application, "Application", "M3,1 L9,1 L13,5 L13,13 L3,13 Z M9,1 L9,5 L13,5 M5,8 L11,8 M5,10 L11,10", "#536D9B"),
        new(TargetIcon.ApplicationExecutable, "Application executable icon", "M3,1 L9,1 L13,5 L13,13 L3,13 Z M9,1 L9,5 L13,5 M5,8 L11,8 M5,10 L11,10", "#536D9B")
    ];
    /// <summary>
    /// OperatingSystem is Windows when the caller omits it.
    /// </summary>
    private sealed record TargetInput(string Name, string CredentialName, string GatewayName, HostOperatingSystem OperatingSystem = HostOperatingSystem.Windows);
    private sealed record CredentialInput(string Name, string UserName, string Password);
    private sealed record MonitoringEventRow(DateTime Timestamp, string Source, string Status, string Details);
    private sealed record FavoriteTerminalTile(MonitoringTarget Target, string SessionKey);
}
