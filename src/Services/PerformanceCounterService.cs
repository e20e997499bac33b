using System.Diagnostics;
using System.Globalization;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// Collects one metrics sample for a target: remote performance counters for Windows targets, read
/// with the target's credential as the network identity, and /proc, iostat and df over SSH for
/// Linux targets. A failed collection gives a snapshot carrying
/// the error.
/// </summary>
public sealed class PerformanceCounterService
{
    /// <summary>
    /// Two /proc/stat readings about a second apart (iostat's own interval, or a sleep when iostat
    /// is missing) give the CPU use; iostat's second report covers that same second. Its line
    /// endings are LF whatever the source file's, as bash would read a CR as part of each command.
    /// </summary>
    private static readonly string LinuxScript = """
export LC_ALL=C
head -n1 /proc/stat
grep -E '^Mem(Total|Available):' /proc/meminfo
echo df $(df -Pk / | tail -n1)
iostat -dx 1 2 2>/dev/null || sleep 1
head -n1 /proc/stat
""".ReplaceLineEndings("\n");

    /// <summary>
    /// Category, counter, whether the instances are summed (else averaged), and the scale to the
    /// snapshot's unit. A category or counter that the target does not expose reads as null.
    /// </summary>
    private static readonly (string Category, string Counter, bool Sum, double Scale)[] WindowsCounters =
    [
        ("Processor", "% Processor Time", false, 1),
        ("Memory", "% Committed Bytes In Use", false, 1),
        ("Memory", "Available MBytes", false, 1),
        ("PhysicalDisk", "Avg. Disk sec/Read", false, 1000),
        ("PhysicalDisk", "Avg. Disk sec/Write", false, 1000),
        ("PhysicalDisk", "Current Disk Queue Length", true, 1),
        ("PhysicalDisk", "Disk Transfers/sec", true, 1),
        ("Network Interface", "Bytes Total/sec", true, 8 / 1_000_000.0),
        ("Network Interface", "Output Queue Length", true, 1),
        ("Cluster CSVFS", "Avg. sec/Read", false, 1000),
        ("Cluster CSVFS", "Avg. sec/Write", false, 1000),
        ("Cluster CSVFS Direct IO", "Avg. Read Queue Length", true, 1),
        ("Cluster CSVFS Direct IO", "Avg. Write Queue Length", true, 1),
    ];

    public async Task<MetricSnapshot> CollectAsync(MonitoringTarget target, CancellationToken cancellationToken, int sshPort = 22)
    {
        try
        {
            return target.OperatingSystem == HostOperatingSystem.Linux
                ? ParseLinux(target.Name, await SshCommandRunner.RunAsync(target, sshPort, LinuxScript, cancellationToken).ConfigureAwait(false))
                : await Task.Run(() => WindowsCredentialScope.Run(target.Credential, () => CollectWindows(target)), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            return new MetricSnapshot { TargetName = target.Name, Timestamp = DateTime.Now, Error = exception.Message };
        }
    }

    private static MetricSnapshot ParseLinux(string targetName, string output)
    {
        var lines = output.Split('\n', StringSplitOptions.TrimEntries);
        string[] Fields(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        // user nice system idle iowait irq softirq steal; guest time is already inside user.
        var cpu = lines.Where(line => line.StartsWith("cpu ")).Select(line => Fields(line).Skip(1).Take(8).Select(Number).ToArray()).ToArray();
        double Busy(double[] times) => times.Sum() - times[3] - times[4];
        double? cpuPercent = cpu.Length == 2 && cpu[1].Sum() > cpu[0].Sum()
            ? 100 * (Busy(cpu[1]) - Busy(cpu[0])) / (cpu[1].Sum() - cpu[0].Sum())
            : null;

        double? Kilobytes(string key) => lines.FirstOrDefault(line => line.StartsWith(key)) is { } line ? Number(Fields(line)[1]) : null;
        var totalKb = Kilobytes("MemTotal:");
        var availableKb = Kilobytes("MemAvailable:");

        // df -P: filesystem, 1024-blocks, used, available, capacity, mount point.
        var df = lines.FirstOrDefault(line => line.StartsWith("df "))?.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // The latency is the I/O-weighted mean of read and write await over every device in
        // iostat's last report, and 0 when the disks were idle.
        double? diskLatency = null;
        var header = Array.FindLastIndex(lines, line => line.StartsWith("Device"));
        if (header >= 0)
        {
            var columns = Fields(lines[header]);
            int reads = Array.IndexOf(columns, "r/s"), writes = Array.IndexOf(columns, "w/s");
            int readAwait = Array.IndexOf(columns, "r_await"), writeAwait = Array.IndexOf(columns, "w_await");
            var devices = lines.Skip(header + 1).TakeWhile(line => line.Length > 0)
                .Select(line => Fields(line).Skip(1).Prepend("0").Select(Number).ToArray()).ToArray();
            var operations = devices.Sum(device => device[reads] + device[writes]);
            diskLatency = operations > 0
                ? devices.Sum(device => device[reads] * device[readAwait] + device[writes] * device[writeAwait]) / operations
                : 0;
        }

        return new MetricSnapshot
        {
            TargetName = targetName,
            Timestamp = DateTime.Now,
            CpuPercent = cpuPercent,
            MemoryUsedPercent = totalKb > 0 ? 100 * (totalKb - availableKb) / totalKb : null,
            AvailableMemoryMb = availableKb / 1024,
            DiskLatencyMs = diskLatency,
            DiskTotalSpaceGb = df is { Length: >= 6 } ? Number(df[2]) / (1024 * 1024) : null,
            DiskFreeSpaceGb = df is { Length: >= 6 } ? Number(df[4]) / (1024 * 1024) : null,
        };
    }

    /// <summary>
    /// Rate and average counters need two readings, so every counter is read once, then again a
    /// second later. The caller runs it inside the target's credential scope.
    /// </summary>
    private static MetricSnapshot CollectWindows(MonitoringTarget target)
    {
        var counters = WindowsCounters.Select(spec => OpenCounters(target.HostName, spec.Category, spec.Counter)).ToArray();
        try
        {
            foreach (var counter in counters.SelectMany(instances => instances)) counter.NextValue();
            Thread.Sleep(1000);
            var values = counters.Select((instances, index) =>
            {
                var readings = instances.Select(counter => (double)counter.NextValue()).ToArray();
                var spec = WindowsCounters[index];
                return readings.Length == 0 ? (double?)null : (spec.Sum ? readings.Sum() : readings.Average()) * spec.Scale;
            }).ToArray();
            return new MetricSnapshot
            {
                TargetName = target.Name,
                Timestamp = DateTime.Now,
                CpuPercent = values[0],
                MemoryUsedPercent = values[1],
                AvailableMemoryMb = values[2],
                DiskReadLatencyMs = values[3],
                DiskWriteLatencyMs = values[4],
                DiskQueueLength = values[5],
                DiskTransfersPerSecond = values[6],
                NetworkMbps = values[7],
                NetworkOutputQueue = values[8],
                CsvReadLatencyMs = values[9],
                CsvWriteLatencyMs = values[10],
                CsvDirectIoReadQueueLength = values[11],
                CsvDirectIoWriteQueueLength = values[12],
            };
        }
        finally
        {
            foreach (var counter in counters.SelectMany(instances => instances)) counter.Dispose();
        }
    }

    /// <summary>
    /// One counter per instance, leaving out _Total so that sums do not count twice.
    /// </summary>
    private static PerformanceCounter[] OpenCounters(string machineName, string categoryName, string counterName)
    {
        if (!PerformanceCounterCategory.Exists(categoryName, machineName)) return [];
        var category = new PerformanceCounterCategory(categoryName, machineName);
        if (!category.CounterExists(counterName)) return [];
        var instances = category.CategoryType == PerformanceCounterCategoryType.SingleInstance
            ? [string.Empty]
            : category.GetInstanceNames().Where(name => name != "_Total");
        return instances.Select(instance => new PerformanceCounter(categoryName, counterName, instance, machineName)).ToArray();
    }
}
