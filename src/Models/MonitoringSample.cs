/*
 * Represents one monitoring result or a roll-up of several results for a target, with derived
 * properties for display. For a single sample, the aggregate counts are null, and the min/max
 * properties fall back to the sample's own ping, CPU and memory values. Status and Details read
 * the aggregate counts first, so a roll-up carries its totals and its average metrics in the same
 * fields a single sample uses.
 */
namespace LorneRo.Models;

public sealed record MonitoringSample(
    string TargetId,
    string TargetName,
    string HostName,
    DateTimeOffset Timestamp,
    string MonitorType,
    bool Success,
    double? RoundTripMilliseconds = null,
    MetricSnapshot? Performance = null,
    string? Error = null,
    int PollIntervalSeconds = 0,
    int? AggregateSampleCount = null,
    int? AggregateSuccessCount = null,
    int? AggregateFailureCount = null,
    double? MinimumRoundTripMilliseconds = null,
    double? MaximumRoundTripMilliseconds = null,
    double? MinimumCpuPercent = null,
    double? MaximumCpuPercent = null,
    double? MinimumMemoryUsedPercent = null,
    double? MaximumMemoryUsedPercent = null,
    int AggregationIntervalSeconds = 0)
{
    /// <summary>
    /// Named floating-point literals let NaN or Infinity metric values serialize as strings instead
    /// of making Serialize throw.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DetailOptions = new()
    {
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public DateTime LocalTime => Timestamp.LocalDateTime;

    /// <summary>
    /// A sample counts as an aggregate only when AggregateSampleCount is set; the other aggregate
    /// fields do not affect this.
    /// </summary>
    public bool IsAggregate => AggregateSampleCount.HasValue;

    public int SampleCount => AggregateSampleCount ?? 1;

    public int FailureCount => AggregateFailureCount ?? (Success ? 0 : 1);

    /// <summary>
    /// For example, an aggregate of 10 samples with 2 failures and Success true gives "Partial". A
    /// single sample can only be "OK" or "Failed".
    /// </summary>
    public string Status => IsAggregate && FailureCount > 0 && Success
        ? "Partial"
        : Success ? "OK" : "Failed";

    public double? CpuPercent => Performance?.CpuPercent;

    public double? MemoryUsedPercent => Performance?.MemoryUsedPercent;

    /// <summary>
    /// Each min/max property uses the aggregate extreme when present and otherwise the sample's own
    /// value, so a single sample's min and max are equal.
    /// </summary>
    public double? MinimumPing => MinimumRoundTripMilliseconds ?? RoundTripMilliseconds;

    public double? MaximumPing => MaximumRoundTripMilliseconds ?? RoundTripMilliseconds;

    public double? MinimumCpu => MinimumCpuPercent ?? CpuPercent;

    public double? MaximumCpu => MaximumCpuPercent ?? CpuPercent;

    public double? MinimumMemory => MinimumMemoryUsedPercent ?? MemoryUsedPercent;

    public double? MaximumMemory => MaximumMemoryUsedPercent ?? MemoryUsedPercent;

    public string Details
    {
        get
        {
            if (!IsAggregate)
            {
                return Performance is null
                    ? Error ?? string.Empty
                    : System.Text.Json.JsonSerializer.Serialize(Performance, DetailOptions);
            }

            // Null values format as empty text, so a missing metric leaves a gap between slashes.
            var metricSummary = $"Ping ms (avg/min/max): {RoundTripMilliseconds:0.##}/{MinimumRoundTripMilliseconds:0.##}/{MaximumRoundTripMilliseconds:0.##}\n"
                + $"CPU % (avg/min/max): {CpuPercent:0.##}/{MinimumCpu:0.##}/{MaximumCpu:0.##}\n"
                + $"Memory % (avg/min/max): {MemoryUsedPercent:0.##}/{MinimumMemory:0.##}/{MaximumMemory:0.##}\n";

            // The "g" format shows an interval of 300 seconds as "0:05:00".
            return $"Aggregate: {SampleCount} samples over {TimeSpan.FromSeconds(AggregationIntervalSeconds):g}; {FailureCount} failed.\n"
                + metricSummary
                + (Performance is null ? string.Empty : System.Text.Json.JsonSerializer.Serialize(Performance, DetailOptions));
        }
    }
}

public sealed record ActiveMonitorItem(MonitoringTarget Target, string TargetId, string Monitors);

public sealed record MonitoringHistoryPage(IReadOnlyList<MonitoringSample> Samples, bool HasMore);
