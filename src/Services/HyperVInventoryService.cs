using System.Management;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Lists the virtual machines of one Hyper-V host through WMI root\virtualization\v2, under the
/// management credential when one is given. Holds no state, so calls may run side by side.
/// </summary>
public sealed class HyperVInventoryService
{
    /// <summary>
    /// One VM, named as Get-VM names it. MemoryAssigned is in bytes and is 0 while the VM is off.
    /// </summary>
    public sealed record VirtualMachineInventory(
        Guid Id,
        string Name,
        string State,
        int ProcessorCount,
        long MemoryAssigned);

    // Msvm_SummaryInformation fields: Name (the VM id), ElementName, NumberOfProcessors,
    // EnabledState and MemoryUsage.
    private static readonly uint[] SummaryFields = [0, 1, 4, 100, 103];

    /// <summary>
    /// Throws OperationCanceledException when the host has not answered within 30 seconds.
    /// </summary>
    public Task<IReadOnlyList<VirtualMachineInventory>> GetAsync(
        string hostName,
        TargetCredential? credential,
        CancellationToken cancellationToken) =>
        WmiQuery.RunAsync<IReadOnlyList<VirtualMachineInventory>>(
            credential, TimeSpan.FromSeconds(30), cancellationToken, () =>
            {
                var scope = WmiQuery.Connect(hostName, @"root\virtualization\v2");
                using var service = (ManagementObject)WmiQuery.Select(scope,
                    "SELECT * FROM Msvm_VirtualSystemManagementService").First();
                using var input = service.GetMethodParameters("GetSummaryInformation");
                // No SettingData asks for every VM on the host.
                input["RequestedInformation"] = SummaryFields;
                using var output = service.InvokeMethod("GetSummaryInformation", input, null);
                var result = Convert.ToUInt32(output["ReturnValue"]);
                if (result != 0)
                    throw new InvalidOperationException(
                        $"Hyper-V on {hostName} returned {result} for GetSummaryInformation.");
                return ((ManagementBaseObject[]?)output["SummaryInformation"] ?? [])
                    .Select(summary => FromSummary(
                        (string)summary["Name"],
                        summary["ElementName"] as string,
                        summary["EnabledState"],
                        summary["NumberOfProcessors"],
                        summary["MemoryUsage"]))
                    .ToList();
            });

    /// <summary>
    /// Maps one Msvm_SummaryInformation row: the VM id from Name, the Get-VM state name from
    /// EnabledState, and MemoryUsage from megabytes to bytes (WMI leaves it empty for a VM that is
    /// off).
    /// </summary>
    internal static VirtualMachineInventory FromSummary(
        string name,
        string? elementName,
        object? enabledState,
        object? processorCount,
        object? memoryUsageMegabytes) =>
        new(Guid.Parse(name),
            elementName ?? string.Empty,
            Convert.ToInt32(enabledState) switch
            {
                2 => "Running",
                3 => "Off",
                4 => "Stopping",
                6 => "Saved",
                9 => "Paused",
                10 => "Starting",
                11 => "Reset",
                32773 => "Saving",
                32776 => "Pausing",
                32777 => "Resuming",
                _ => "Other",
            },
            Convert.ToInt32(processorCount),
            Convert.ToInt64(memoryUsageMegabytes) * 1024 * 1024);
}
