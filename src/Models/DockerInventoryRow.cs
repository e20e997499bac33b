/*
 * Holds one Docker container's identity, state and resource usage as display strings and
 * percentages.
 */
namespace LorneRo.Models;

public sealed class DockerInventoryRow
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Image { get; init; } = string.Empty;
    public string Created { get; init; } = string.Empty;
    public string Ports { get; init; } = string.Empty;
    public string Addresses { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the init-only identity columns above, the usage fields are settable, so a later
    /// sample can update an existing row.
    /// </summary>
    public string Cpu { get; set; } = string.Empty;
    public string Memory { get; set; } = string.Empty;
    public double? CpuPercent { get; set; }
    public double? MemoryPercent { get; set; }
    /// <summary>
    /// The histories start as empty arrays rather than null, so readers can enumerate them before
    /// any sample arrives.
    /// </summary>
    public IReadOnlyList<double> CpuHistory { get; set; } = Array.Empty<double>();
    public IReadOnlyList<double> MemoryHistory { get; set; } = Array.Empty<double>();
}
