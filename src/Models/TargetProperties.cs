namespace LorneRo.Models;

/// <summary>
/// Details read from a Windows guest: the OS caption, its memory in GB and its logical processors.
/// </summary>
public sealed class TargetProperties
{
    public string OperatingSystem { get; set; } = string.Empty;

    public double TotalMemoryGb { get; set; }

    public double AvailableMemoryGb { get; set; }

    public int LogicalProcessorCount { get; set; }
}
