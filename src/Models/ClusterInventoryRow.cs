/*
 * Holds one read-only row of preformatted text for a cluster inventory table. Every value is a
 * string set once through init, and a dash placeholder and a waiting status stand in until data is
 * filled.
 */
namespace LorneRo.Models;

public sealed class ClusterInventoryRow
{
    public string? GuestTooltip { get; init; }
    public string? InventoryError { get; init; }
    public string Name { get; init; } = string.Empty;
    public string VmUid { get; init; } = "—";
    public string Kind { get; init; } = string.Empty;
    public string HostOrIpAddress { get; init; } = string.Empty;
    public string OperatingSystem { get; init; } = string.Empty;
    public string CpuCount { get; init; } = "—";
    public string TotalMemory { get; init; } = "—";
    public string UsedMemory { get; init; } = "—";
    public string Status { get; init; } = "—";
    public string OwnerNode { get; init; } = "—";
    public string InventoryStatus { get; init; } = "Waiting...";
}
