/*
 * Integration tests of the monitoring services against live resources. They cover ICMP ping, SSH
 * performance and session collection against the server named by the LORNERO_TEST_SSH_* variables,
 * and subnet scans of loopback addresses. The SSH tests read host, user, password and port from
 * the environment on each call and fail at once when a variable is absent. The history tests give
 * each test a fresh SQLite file in a temporary folder. They check newest-first paging, the roll-up
 * of old samples into hourly and then daily aggregates, retention, and deletion per target.
 */
using System.Net;
using LorneRo.Models;
using LorneRo.Services;
using Renci.SshNet;
using Xunit;

namespace LorneRo.Tests;

public class MonitoringTests
{
    /// <summary>
    /// Throws rather than returning null, so a missing variable fails the test with a message that
    /// names it.
    /// </summary>
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"{name} is not set; run the tests through .ci/run.");

    private static int SshPort => int.Parse(Setting("LORNERO_TEST_SSH_PORT"));

    /// <summary>
    /// Builds a Linux host target with a plain-text password; the port is not part of the target
    /// and is passed to each service separately.
    /// </summary>
    private static MonitoringTarget LinuxTarget() => new("local", Setting("LORNERO_TEST_SSH_HOST"), TargetKind.Host,
        TargetCredential.FromPlainText(Setting("LORNERO_TEST_SSH_USER"), Setting("LORNERO_TEST_SSH_PASSWORD")),
        operatingSystem: HostOperatingSystem.Linux);

    [Fact]
    public async Task PingAnswersLoopbackAndGivesNullForNameThatDoesNotResolve()
    {
        var service = new PingMonitorService();
        // Loopback must answer with a round trip. A name under the reserved .invalid domain never
        // resolves, and the service reports that as null rather than throwing.
        Assert.NotNull(await service.GetRoundTripTimeAsync("127.0.0.1", 1000, 64, CancellationToken.None));
        Assert.Null(await service.GetRoundTripTimeAsync("no-such-host.invalid", 1000, 64, CancellationToken.None));
    }

    [Fact]
    public async Task LinuxSnapshotOverSshHasCpuMemoryAndDiskFigures()
    {
        // The port argument replaces the default SSH port, so the test server on its own port is
        // reached.
        var snapshot = await new PerformanceCounterService().CollectAsync(LinuxTarget(), CancellationToken.None, SshPort);

        Assert.Null(snapshot.Error);
        Assert.Equal("local", snapshot.TargetName);
        Assert.InRange(snapshot.CpuPercent!.Value, 0, 100);
        // A lower bound of 0.01 rather than 0 requires some memory to be reported in use.
        Assert.InRange(snapshot.MemoryUsedPercent!.Value, 0.01, 100);
        Assert.True(snapshot.AvailableMemoryMb > 0);
        Assert.True(snapshot.DiskLatencyMs >= 0);
        Assert.True(snapshot.DiskTotalSpaceGb > 0);
        // Free space must lie between zero and the total reported in the same snapshot.
        Assert.InRange(snapshot.DiskFreeSpaceGb!.Value, 0, snapshot.DiskTotalSpaceGb!.Value);
    }

    [Fact]
    public async Task UnreachableTargetGivesSnapshotWithError()
    {
        // Port 1 on the loopback has no listener, so the SSH connection is refused.
        var snapshot = await new PerformanceCounterService().CollectAsync(LinuxTarget(), CancellationToken.None, 1);

        // A failed connection comes back inside the snapshot with HasError set and the metrics
        // left null, not as an exception.
        Assert.True(snapshot.HasError);
        Assert.Null(snapshot.CpuPercent);
    }

    [Fact]
    public async Task SshSessionListShowsTheLoggedOnTestUser()
    {
        var target = LinuxTarget();
        // `who` lists terminal logins only, so the test keeps a shell with a terminal open while
        // the service (whose own command runs without one) queries.
        using var login = new SshClient(target.HostName, SshPort, target.Credential!.UserName, target.Credential.GetPlainText());
        login.Connect();
        using var shell = login.CreateShellStream("xterm", 80, 24, 800, 600, 1024);
        // The arithmetic keeps the text logged-42 out of the echoed command line. Expect therefore
        // matches only the shell's output, which proves the login is active before the service
        // queries.
        shell.WriteLine("echo logged-$((40+2))");
        Assert.NotNull(shell.Expect("logged-42", TimeSpan.FromSeconds(10)));

        var sessions = await new SessionInfoService().GetSessionsAsync(target,
            new ConnectionSettings { ConnectionType = ConnectionType.Ssh, SshPort = SshPort }, default);

        // Single with a predicate also fails if the user appears twice, so the one row must be the
        // shell opened above.
        var session = Assert.Single(sessions, row => row.UserName == target.Credential.UserName);
        Assert.StartsWith("pts/", session.SessionName);
        // The login came over loopback, so its source is 127.0.0.1.
        Assert.Equal("127.0.0.1", session.Source);
        Assert.Equal("Active", session.State);
        Assert.NotEmpty(session.LogonTime);
    }

    [Fact]
    public async Task SubnetScanFindsEveryLiveLoopbackAddress()
    {
        // A /29 holds eight addresses; leaving out network and broadcast gives .1 to .6, and each
        // of them answers on loopback.
        Assert.True(IpSubnet.TryParse("127.0.0.0/29", out var subnet, out _));
        var reports = new List<(int Done, int Total)>();

        // SynchronousProgress calls the delegate inline rather than posting it later as
        // Progress<T> does. Every report is therefore recorded before ScanAsync returns, and the
        // lock guards the list in case reports come from several threads.
        var hosts = await new SubnetDiscoveryService().ScanAsync(subnet!, new SynchronousProgress(report => { lock (reports) reports.Add(report); }), CancellationToken.None);

        // The expected sequence requires results in ascending address order.
        Assert.Equal(Enumerable.Range(1, 6).Select(last => $"127.0.0.{last}"), hosts.Select(host => host.Address));
        Assert.Equal("localhost", hosts[0].ResolvedHostName);
        Assert.Null(hosts[0].MacAddress);
        // The scan sends one report per probed address, six in all, and the final count (6, 6)
        // appears among them.
        Assert.Equal(6, reports.Count);
        Assert.Contains((6, 6), reports);
    }

    [Fact]
    public async Task SubnetScanStopsWhenCancelled()
    {
        // A /22 gives over a thousand addresses, so the scan is far from finished when the first
        // report cancels it.
        Assert.True(IpSubnet.TryParse("127.0.0.0/22", out var subnet, out _));
        using var cancellation = new CancellationTokenSource();
        var done = 0;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new SubnetDiscoveryService().ScanAsync(subnet!,
            new SynchronousProgress(report => { Interlocked.Increment(ref done); cancellation.Cancel(); }), cancellation.Token));

        // At least the first report arrives. The cap of 100 shows that the scan stops soon after
        // cancellation while still allowing for probes already in flight.
        Assert.InRange(done, 1, 100);
    }

    /// <summary>
    /// An IProgress that runs the delegate on the reporting thread, so no report is delayed past
    /// the end of the scan.
    /// </summary>
    private sealed class SynchronousProgress(Action<(int Done, int Total)> report) : IProgress<(int Done, int Total)>
    {
        public void Report((int Done, int Total) value) => report(value);
    }
}

public class MonitoringHistoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and database,
    /// and Dispose deletes that folder afterwards.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "lornero-history-" + Guid.NewGuid().ToString("N"));

    private string DatabasePath => Path.Combine(_folder, "history.sqlite");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// A sample counts as successful exactly when a round trip is given; a failed sample carries an
    /// error text.
    /// </summary>
    private static MonitoringSample Ping(string targetId, DateTimeOffset time, double? roundTrip)
        => new(targetId, "Target " + targetId, "host-" + targetId, time, "Ping", roundTrip is not null, roundTrip,
            null, roundTrip is null ? "No successful ICMP reply" : null, 5);

    [Fact]
    public async Task KeepsSamplesAndReadsThemNewestFirstInPages()
    {
        await using var history = new MonitoringHistoryService(DatabasePath);
        var now = DateTimeOffset.UtcNow;
        // Four pings, one to four minutes old, each with a round trip equal to its age in minutes,
        // so the result order can be read off the values.
        for (var minute = 1; minute <= 4; minute++)
        {
            await history.AppendAsync(Ping("a", now.AddMinutes(-minute), minute));
        }
        await history.AppendAsync(new MonitoringSample("a", "Target a", "host-a", now.AddMinutes(-5), "Performance", true,
            Performance: new MetricSnapshot { TargetName = "Target a", CpuPercent = 12.5 }, PollIntervalSeconds: 10));

        // Newest first with a limit of two gives the 1 ms and 2 ms samples, and HasMore says older
        // ones remain.
        var first = await history.ReadAsync("a", now.AddHours(-1), now, limit: 2);
        Assert.True(first.HasMore);
        Assert.Equal([1.0, 2.0], first.Samples.Select(sample => sample.RoundTripMilliseconds!.Value));
        Assert.All(first.Samples, sample => Assert.False(sample.IsAggregate));

        // The next page ends one millisecond before the oldest sample already read, so that sample
        // is not returned twice. What remains is the 3 ms and 4 ms pings and the Performance
        // sample.
        var rest = await history.ReadAsync("a", now.AddHours(-1), first.Samples[^1].Timestamp.AddMilliseconds(-1), limit: 5);
        Assert.False(rest.HasMore);
        Assert.Equal(3, rest.Samples.Count);
        Assert.Equal(12.5, rest.Samples[^1].CpuPercent);
        // A kind filter picks out the single Performance sample, and another target's history is
        // empty.
        Assert.Single((await history.ReadAsync("a", now.AddHours(-1), now, "Performance")).Samples);
        Assert.Empty((await history.ReadAsync("b", now.AddHours(-1), now)).Samples);
    }

    [Fact]
    public async Task RollsOldSamplesIntoHourlyThenDailyAggregates()
    {
        // Total retention is 60 days, raw samples one day and hourly buckets 30 days. Samples ten
        // days old are therefore past raw retention but within hourly retention.
        await using var history = new MonitoringHistoryService(DatabasePath, retentionDays: 60, rawRetentionDays: 1, hourlyRetentionDays: 30);
        // Midnight UTC ten days ago, so each sample falls into a known hour.
        var day = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-10), TimeSpan.Zero);
        await history.AppendAsync(Ping("a", day.AddHours(1).AddMinutes(10), 10));
        await history.AppendAsync(Ping("a", day.AddHours(1).AddMinutes(20), 20));
        await history.AppendAsync(Ping("a", day.AddHours(1).AddMinutes(30), null));
        await history.AppendAsync(Ping("a", day.AddHours(2).AddMinutes(10), 30));
        await history.AppendAsync(new MonitoringSample("a", "Target a", "host-a", day.AddHours(1), "Performance", true,
            Performance: new MetricSnapshot { TargetName = "Target a", CpuPercent = 40 }));

        // Before the roll-up, a read past raw retention groups raw samples into 5-minute buckets.
        var grouped = (await history.ReadAsync("a", day, day.AddDays(1), "Ping")).Samples;
        // The failed sample at 1:30 sits alone in its 5-minute bucket.
        Assert.Equal("1 of 1 samples failed", grouped.Single(sample => sample.FailureCount == 1).Error);

        // Raw samples older than a day become hourly buckets.
        await history.SetRetentionPolicyAsync(60, 1, 30);
        var hourly = (await history.ReadAsync("a", day, day.AddDays(1), "Ping")).Samples;
        // Hour 1 and hour 2 give two buckets, and newest-first order puts hour 1 last.
        Assert.Equal(2, hourly.Count);
        var partial = hourly[^1];
        Assert.True(partial.IsAggregate);
        Assert.Equal(3600, partial.AggregationIntervalSeconds);
        // Hour 1 held 10 ms, 20 ms and a failure: three samples and one failure, with a success
        // average of 15, a minimum of 10 and a maximum of 20.
        Assert.Equal((3, 1, "Partial"), (partial.SampleCount, partial.FailureCount, partial.Status));
        Assert.Equal((15.0, 10.0, 20.0), (partial.RoundTripMilliseconds, partial.MinimumPing, partial.MaximumPing));
        // The bucket's timestamp is the middle of its hour, 1:30.
        Assert.Equal(day.AddHours(1.5), partial.Timestamp);

        // Hourly buckets older than five days fold into one daily bucket, averages weighted by
        // their successes: (15 * 2 + 30 * 1) / 3.
        await history.SetRetentionPolicyAsync(60, 1, 5);
        // Ten days is past the five-day hourly retention, so both hourly buckets fold into one day
        // holding four samples and one failure.
        var daily = Assert.Single((await history.ReadAsync("a", day, day.AddDays(1), "Ping")).Samples);
        Assert.Equal(86400, daily.AggregationIntervalSeconds);
        Assert.Equal((4, 1, 20.0), (daily.SampleCount, daily.FailureCount, daily.RoundTripMilliseconds));
        // The Performance sample goes through the same roll-ups and keeps its CPU figure of 40.
        var cpu = Assert.Single((await history.ReadAsync("a", day, day.AddDays(1), "Performance")).Samples);
        Assert.Equal(40, cpu.CpuPercent);
    }

    [Fact]
    public async Task RetentionAndPurgeRemoveSamples()
    {
        await using var history = new MonitoringHistoryService(DatabasePath);
        var now = DateTimeOffset.UtcNow;
        await history.AppendAsync(Ping("a", now.AddDays(-40), 5));
        await history.AppendAsync(Ping("a", now.AddMinutes(-1), 6));
        await history.AppendAsync(Ping("b", now.AddMinutes(-1), 7));

        // A 30-day retention drops the 40-day-old sample and keeps the recent one.
        await history.SetRetentionAsync(30);
        var kept = Assert.Single((await history.ReadAsync("a", now.AddDays(-60), now)).Samples);
        Assert.Equal(6, kept.RoundTripMilliseconds);

        // The returned count is the number of rows removed: after retention only one remains for
        // target a, and target b is left alone.
        Assert.Equal(1, await history.DeleteTargetHistoryAsync("a"));
        Assert.Empty((await history.ReadAsync("a", now.AddDays(-60), now)).Samples);
        Assert.Single((await history.ReadAsync("b", now.AddHours(-1), now)).Samples);
    }
}
