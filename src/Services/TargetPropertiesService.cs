using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Reads a Windows guest's OS caption, memory and logical processors through CIM
/// (Win32_OperatingSystem and Win32_ComputerSystem in root\cimv2), under the target's credential.
/// </summary>
public sealed class TargetPropertiesService
{
    /// <summary>
    /// Throws OperationCanceledException when the guest has not answered within 20 seconds.
    /// </summary>
    public Task<TargetProperties> GetAsync(MonitoringTarget target, CancellationToken cancellationToken) =>
        WmiQuery.RunAsync(target.Credential, TimeSpan.FromSeconds(20), cancellationToken, () =>
        {
            var scope = WmiQuery.Connect(target.HostName, @"root\cimv2");
            var system = WmiQuery.Select(scope,
                "SELECT Caption, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem").First();
            var computer = WmiQuery.Select(scope,
                "SELECT NumberOfLogicalProcessors FROM Win32_ComputerSystem").First();
            return FromCim(system["Caption"] as string, system["TotalVisibleMemorySize"],
                system["FreePhysicalMemory"], computer["NumberOfLogicalProcessors"]);
        });

    /// <summary>
    /// Win32_OperatingSystem gives memory in kilobytes; the properties hold gigabytes.
    /// </summary>
    internal static TargetProperties FromCim(
        string? caption,
        object? totalKilobytes,
        object? freeKilobytes,
        object? logicalProcessors) => new()
    {
        OperatingSystem = caption?.Trim() ?? string.Empty,
        TotalMemoryGb = Convert.ToDouble(totalKilobytes) / 1024 / 1024,
        AvailableMemoryGb = Convert.ToDouble(freeKilobytes) / 1024 / 1024,
        LogicalProcessorCount = Convert.ToInt32(logicalProcessors),
    };
}
