/*
 * Captures one timestamped sample of performance counters for a named target. Each metric is
 * nullable, so a counter that was not collected stays null instead of reading as zero. TargetName
 * is required, so an object initializer must set it.
 */
namespace LorneRo.Models;

public sealed class MetricSnapshot
{
    public required string TargetName { get; init; }

    public DateTime Timestamp { get; init; }

    /// <summary>
    /// Units are carried in each property name (percent, MB, ms, Mbps, GB); no conversion happens
    /// here.
    /// </summary>
    public double? CpuPercent { get; init; }

    public int? CpuCount { get; init; }

    public double? MemoryUsedPercent { get; init; }

    public double? AvailableMemoryMb { get; init; }

    public double? TotalMemoryMb { get; init; }

    public double? DiskReadLatencyMs { get; init; }

    public double? DiskWriteLatencyMs { get; init; }

    public double? DiskQueueLength { get; init; }

    public double? DiskTransfersPerSecond { get; init; }

    public double? DiskReadMbps { get; init; }

    public double? DiskWriteMbps { get; init; }

    public double? NetworkMbps { get; init; }

    public double? NetworkOutputQueue { get; init; }

    public double? CsvReadLatencyMs { get; init; }

    public double? CsvWriteLatencyMs { get; init; }

    public double? CsvDirectIoReadQueueLength { get; init; }

    public double? CsvDirectIoWriteQueueLength { get; init; }

    public double? DiskTotalSpaceGb { get; init; }

    public double? DiskFreeSpaceGb { get; init; }

    // Point-in-time disk latency in ms, distinct from the separate read/write
    // latencies DiskReadLatencyMs / DiskWriteLatencyMs.
    public double? DiskLatencyMs { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Whitespace-only Error text counts as no error, so HasError is false for null, empty or blank
    /// strings.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
}
