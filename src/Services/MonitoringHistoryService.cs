/*
 * Stores monitoring samples for each target in a SQLite file and rolls older samples into hourly
 * and daily rows in an Aggregates table. Each public call is wrapped by ExecuteAsync into a Work
 * item on a bounded channel. One background loop, started by the constructor, owns the single
 * connection, creates the schema and runs the items one at a time in arrival order, so SQL
 * commands never overlap. Cleanup runs at start, on every retention change, and before the first
 * item that arrives an hour or more after the last cleanup. ReadAsync merges raw or bucketed
 * samples with stored aggregates into one newest-first page.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using System.Threading;
using System.Threading.Channels;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>Durable per-target monitoring history stored in SQLite.</summary>
public sealed class MonitoringHistoryService : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on rows per page. ReadAsync clamps any requested limit into 1..MaximumPageSize.
    /// </summary>
    public const int MaximumPageSize = 5000;
    /// <summary>
    /// Milliseconds in one hour. It is the bucket width for hourly rollups, because timestamps are
    /// stored as Unix milliseconds.
    /// </summary>
    private const long HourMilliseconds = 3_600_000;
    /// <summary>
    /// Milliseconds in one UTC day. It is used both as the daily bucket width and to floor the
    /// daily cutoff to midnight.
    /// </summary>
    private const long DayMilliseconds = 86_400_000;
    /// <summary>
    /// The queue-processing loop. DisposeAsync awaits it after closing the channel, so disposal
    /// waits for queued work to drain.
    /// </summary>
    private readonly Task _worker;
    /// <summary>
    /// Overall age limit in days for both tables, kept within 1..3650. It is read by Cleanup on the
    /// worker thread.
    /// </summary>
    private int _retentionDays;
    /// <summary>
    /// Age in days after which raw samples are folded into hourly aggregates. ReadAsync also uses
    /// it to decide whether a query reaches into rolled-up history.
    /// </summary>
    private int _rawRetentionDays;
    /// <summary>
    /// Age in days after which hourly data becomes daily data. It is clamped so it is never below
    /// the raw retention.
    /// </summary>
    private int _hourlyRetentionDays;
    /// <summary>
    /// Time at which the loop runs Cleanup again. Cleanup sets it one hour ahead after each
    /// successful commit.
    /// </summary>
    private DateTimeOffset _nextCleanup;
    /// <summary>
    /// Column list shared by both aggregate INSERT statements. Its order must match the SELECT
    /// lists that feed it.
    /// </summary>
    private const string AggregateColumns = """
TargetId,TargetName,HostName,BucketStartUtc,BucketSeconds,MonitorType,SampleCount,SuccessCount,FailureCount,LatencyAverageMs,LatencyMinimumMs,LatencyMaximumMs,MetricsSampleCount,CpuAveragePercent,CpuMinimumPercent,CpuMaximumPercent,MemoryAveragePercent,MemoryMinimumPercent,MemoryMaximumPercent,PollIntervalSeconds
""";
    /// <summary>
    /// Upsert tail for aggregate inserts, so a bucket that already exists is merged instead of
    /// rejected. Counts add up. Minimums and maximums take the non-null extreme. Averages are
    /// re-weighted by their counts: a stored 10 ms over 2 successes merged with 20 ms over 1
    /// success gives (20+20)/3 ≈ 13.33 ms. The average becomes NULL when both sides are NULL or the
    /// combined count is zero.
    /// </summary>
    private const string AggregateUpsert = """
ON CONFLICT(TargetId,MonitorType,BucketSeconds,BucketStartUtc) DO UPDATE SET
    TargetName=excluded.TargetName,HostName=excluded.HostName,
    SampleCount=Aggregates.SampleCount+excluded.SampleCount,
    SuccessCount=Aggregates.SuccessCount+excluded.SuccessCount,
    FailureCount=Aggregates.FailureCount+excluded.FailureCount,
    LatencyAverageMs=CASE WHEN Aggregates.LatencyAverageMs IS NULL AND excluded.LatencyAverageMs IS NULL THEN NULL WHEN Aggregates.SuccessCount+excluded.SuccessCount=0 THEN NULL ELSE
        (COALESCE(Aggregates.LatencyAverageMs*Aggregates.SuccessCount,0)+COALESCE(excluded.LatencyAverageMs*excluded.SuccessCount,0)) /
        (Aggregates.SuccessCount+excluded.SuccessCount) END,
    LatencyMinimumMs=CASE WHEN Aggregates.LatencyMinimumMs IS NULL THEN excluded.LatencyMinimumMs WHEN excluded.LatencyMinimumMs IS NULL THEN Aggregates.LatencyMinimumMs ELSE MIN(Aggregates.LatencyMinimumMs,excluded.LatencyMinimumMs) END,
    LatencyMaximumMs=CASE WHEN Aggregates.LatencyMaximumMs IS NULL THEN excluded.LatencyMaximumMs WHEN excluded.LatencyMaximumMs IS NULL THEN Aggregates.LatencyMaximumMs ELSE MAX(Aggregates.LatencyMaximumMs,excluded.LatencyMaximumMs) END,
    MetricsSampleCount=Aggregates.MetricsSampleCount+excluded.MetricsSampleCount,
    CpuAveragePercent=CASE WHEN Aggregates.CpuAveragePercent IS NULL AND excluded.CpuAveragePercent IS NULL THEN NULL WHEN Aggregates.MetricsSampleCount+excluded.MetricsSampleCount=0 THEN NULL ELSE
        (COALESCE(Aggregates.CpuAveragePercent*Aggregates.MetricsSampleCount,0)+COALESCE(excluded.CpuAveragePercent*excluded.MetricsSampleCount,0)) /
        (Aggregates.MetricsSampleCount+excluded.MetricsSampleCount) END,
    CpuMinimumPercent=CASE WHEN Aggregates.CpuMinimumPercent IS NULL THEN excluded.CpuMinimumPercent WHEN excluded.CpuMinimumPercent IS NULL THEN Aggregates.CpuMinimumPercent ELSE MIN(Aggregates.CpuMinimumPercent,excluded.CpuMinimumPercent) END,
    CpuMaximumPercent=CASE WHEN Aggregates.CpuMaximumPercent IS NULL THEN excluded.CpuMaximumPercent WHEN excluded.CpuMaximumPercent IS NULL THEN Aggregates.CpuMaximumPercent ELSE MAX(Aggregates.CpuMaximumPercent,excluded.CpuMaximumPercent) END,
    MemoryAveragePercent=CASE WHEN Aggregates.MemoryAveragePercent IS NULL AND excluded.MemoryAveragePercent IS NULL THEN NULL WHEN Aggregates.MetricsSampleCount+excluded.MetricsSampleCount=0 THEN NULL ELSE
        (COALESCE(Aggregates.MemoryAveragePercent*Aggregates.MetricsSampleCount,0)+COALESCE(excluded.MemoryAveragePercent*excluded.MetricsSampleCount,0)) /
        (Aggregates.MetricsSampleCount+excluded.MetricsSampleCount) END,
    MemoryMinimumPercent=CASE WHEN Aggregates.MemoryMinimumPercent IS NULL THEN excluded.MemoryMinimumPercent WHEN excluded.MemoryMinimumPercent IS NULL THEN Aggregates.MemoryMinimumPercent ELSE MIN(Aggregates.MemoryMinimumPercent,excluded.MemoryMinimumPercent) END,
    MemoryMaximumPercent=CASE WHEN Aggregates.MemoryMaximumPercent IS NULL THEN excluded.MemoryMaximumPercent WHEN excluded.MemoryMaximumPercent IS NULL THEN Aggregates.MemoryMaximumPercent ELSE MAX(Aggregates.MemoryMaximumPercent,excluded.MemoryMaximumPercent) END,
    PollIntervalSeconds=MAX(Aggregates.PollIntervalSeconds,excluded.PollIntervalSeconds);
""";
    /// <summary>
    /// Builds the service and starts the worker right away. Field initializers, including the
    /// channel declared further down, run before this body, so the queue exists when the loop
    /// starts. Database errors do not surface here; they surface through the first queued call.
    /// </summary>
    public MonitoringHistoryService(string? databasePath = null, int retentionDays = 30, int rawRetentionDays = 7, int hourlyRetentionDays = 30)
    {
        // With no path given, the file lives in a folder under the user's application-data
        // directory.
        DatabasePath = databasePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraLin", "Monitoring", "history.sqlite");
        _retentionDays = Math.Clamp(retentionDays, 1, 3650);
        _rawRetentionDays = Math.Clamp(rawRetentionDays, 1, 3650);
        // The lower bound is the raw retention, so the hourly tier can never end before the raw
        // tier does.
        _hourlyRetentionDays = Math.Clamp(hourlyRetentionDays, _rawRetentionDays, 3650);
        // Task.Run keeps the loop's synchronous SQLite calls off the caller's thread.
        _worker = Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// Path of the database file. The worker creates its folder if it is missing.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Queues one insert into Samples. The returned task completes after the row is written or the
    /// write fails.
    /// </summary>
    public Task AppendAsync(MonitoringSample sample)
        => ExecuteAsync<object?>(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO Samples(TargetId,TargetName,HostName,TimestampUtc,MonitorType,Success,LatencyMs,MetricsJson,Error,PollIntervalSeconds)
VALUES($id,$name,$host,$time,$type,$success,$latency,$metrics,$error,$interval);
""";
            command.Parameters.AddWithValue("$id", sample.TargetId);
            command.Parameters.AddWithValue("$name", sample.TargetName);
            command.Parameters.AddWithValue("$host", sample.HostName);
            command.Parameters.AddWithValue("$time", sample.Timestamp.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$type", sample.MonitorType);
            command.Parameters.AddWithValue("$success", sample.Success ? 1 : 0);
            // Latency is stored only for successful samples with a finite, non-negative value.
            // Everything else is written as NULL, so aggregate AVG, MIN and MAX skip it.
            command.Parameters.AddWithValue("$latency", sample.Success && sample.RoundTripMilliseconds is { } latency && double.IsFinite(latency) && latency >= 0 ? (object)latency : DBNull.Value);
            // Metrics are stored as JSON. Cleanup and ReadAsync read CpuPercent and
            // MemoryUsedPercent back out of it with json_extract.
            command.Parameters.AddWithValue("$metrics", sample.Performance is null ? (object)DBNull.Value : JsonSerializer.Serialize(sample.Performance, JsonOptions));
            // A null error string must be passed as DBNull, because the provider rejects a plain
            // null parameter value.
            command.Parameters.AddWithValue("$error", (object?)sample.Error ?? DBNull.Value);
            command.Parameters.AddWithValue("$interval", sample.PollIntervalSeconds);
            command.ExecuteNonQuery();
            return null;
        });


    /// <summary>
    /// Returns at most limit rows, newest first, for one target, optionally filtered by monitor
    /// type. Bucketed rows carry their counts, extremes and bucket width, while raw rows report an
    /// interval of 0.
    /// </summary>
    public Task<MonitoringHistoryPage> ReadAsync(string targetId, DateTimeOffset from, DateTimeOffset to, string? monitorType = null, int limit = MaximumPageSize, CancellationToken cancellationToken = default)
        => ExecuteAsync(connection =>
        {
            using var command = connection.CreateCommand();
            // A limit of 0 or below becomes 1, and anything over the maximum is capped.
            int clamped = Math.Clamp(limit, 1, MaximumPageSize);
            // When the window starts before the raw retention point, part of it may already be
            // rolled up. The remaining raw samples are then bucketed too, so every row in the page
            // has similar granularity.
            bool historical = from < DateTimeOffset.UtcNow.AddDays(-_rawRetentionDays);
            // Windows longer than 365 days use 30-minute buckets. Shorter ones use 5-minute
            // buckets.
            int aggregateSeconds = (to - from).TotalDays > 365 ? 1800 : 300;
            // Raw branch. It pads the aggregate-only columns with NULL and an interval of 0, so
            // its shape matches the other branches for UNION ALL.
            string samples = "SELECT TargetId,TargetName,HostName,TimestampUtc,MonitorType,Success,LatencyMs,MetricsJson,Error,PollIntervalSeconds,\r\n"
                + "       NULL AS AggregateSampleCount,NULL AS AggregateSuccessCount,NULL AS AggregateFailureCount,\r\n"
                + "       NULL AS MinimumLatency,NULL AS MaximumLatency,NULL AS MinimumCpu,NULL AS MaximumCpu,\r\n"
                + "       NULL AS MinimumMemory,NULL AS MaximumMemory,0 AS AggregationInterval,Id AS Sequence\r\n"
                + "FROM Samples WHERE TargetId=$id AND TimestampUtc >= $from AND TimestampUtc <= $to" + (monitorType is null ? string.Empty : " AND MonitorType=$type ");
            // Bucketed branch over raw samples. Each row's timestamp is the bucket midpoint: with
            // 300 s buckets, 1_000_123 ms becomes 900_000 + 150_000 = 1_050_000. A row counts as
            // successful if any sample in the bucket succeeded. Error becomes text such as "2 of 5
            // samples failed".
            string syntheticSamples = $"""
SELECT TargetId,MAX(TargetName) AS TargetName,MAX(HostName) AS HostName,
       (TimestampUtc / {aggregateSeconds * 1000L}) * {aggregateSeconds * 1000L} + {aggregateSeconds * 500L} AS TimestampUtc,
       MonitorType,SUM(Success)>0 AS Success,AVG(LatencyMs) AS LatencyMs,
       CASE WHEN COUNT(MetricsJson)>0 THEN json_object('TargetName',MAX(TargetName),
           'CpuPercent',AVG(CAST(json_extract(MetricsJson,'$.CpuPercent') AS REAL)),
           'MemoryUsedPercent',AVG(CAST(json_extract(MetricsJson,'$.MemoryUsedPercent') AS REAL))) END AS MetricsJson,
       CASE WHEN COUNT(*)-SUM(Success)>0 THEN (COUNT(*)-SUM(Success)) || ' of ' || COUNT(*) || ' samples failed' END AS Error,
       MAX(PollIntervalSeconds) AS PollIntervalSeconds,COUNT(*) AS AggregateSampleCount,
       SUM(Success) AS AggregateSuccessCount,COUNT(*)-SUM(Success) AS AggregateFailureCount,
       MIN(LatencyMs) AS MinimumLatency,MAX(LatencyMs) AS MaximumLatency,
       MIN(CAST(json_extract(MetricsJson,'$.CpuPercent') AS REAL)) AS MinimumCpu,
       MAX(CAST(json_extract(MetricsJson,'$.CpuPercent') AS REAL)) AS MaximumCpu,
       MIN(CAST(json_extract(MetricsJson,'$.MemoryUsedPercent') AS REAL)) AS MinimumMemory,
       MAX(CAST(json_extract(MetricsJson,'$.MemoryUsedPercent') AS REAL)) AS MaximumMemory,
       {aggregateSeconds} AS AggregationInterval,0 AS Sequence
FROM Samples WHERE TargetId=$id AND TimestampUtc >= $from AND TimestampUtc <= $to
"""
                + (monitorType is null ? string.Empty : " AND MonitorType=$type ")
                + $" GROUP BY TargetId,MonitorType,(TimestampUtc / {aggregateSeconds * 1000L}) * {aggregateSeconds * 1000L}";
            // Stored aggregate rows, also stamped at their bucket midpoint. A bucket is included
            // if any part of it overlaps the window, so a bucket that starts before from can still
            // appear.
            string aggregates = "SELECT TargetId,TargetName,HostName,BucketStartUtc + BucketSeconds * 500,MonitorType,SuccessCount > 0,\r\n"
                + "       LatencyAverageMs,\r\n"
                + "       CASE WHEN MetricsSampleCount > 0 THEN json_object('TargetName',TargetName,'CpuPercent',CpuAveragePercent,'MemoryUsedPercent',MemoryAveragePercent) END,\r\n"
                + "       CASE WHEN FailureCount > 0 THEN FailureCount || ' of ' || SampleCount || ' samples failed' END,\r\n"
                + "       PollIntervalSeconds,SampleCount,SuccessCount,FailureCount,LatencyMinimumMs,LatencyMaximumMs,\r\n"
                + "       CpuMinimumPercent,CpuMaximumPercent,MemoryMinimumPercent,MemoryMaximumPercent,BucketSeconds,0\r\n"
                + "FROM Aggregates WHERE TargetId=$id AND BucketStartUtc <= $to AND BucketStartUtc + BucketSeconds * 1000 >= $from"
                + (monitorType is null ? string.Empty : " AND MonitorType=$type ");
            // Only one of the two sample branches runs. The stored aggregates are always added.
            string source = historical ? syntheticSamples : samples;
            // The outer SELECT lists exactly twenty columns in the order the reader maps them
            // below.
            command.CommandText = $"""
                SELECT TargetId,TargetName,HostName,TimestampUtc,MonitorType,Success,LatencyMs,MetricsJson,Error,PollIntervalSeconds,
                       AggregateSampleCount,AggregateSuccessCount,AggregateFailureCount,MinimumLatency,MaximumLatency,
                       MinimumCpu,MaximumCpu,MinimumMemory,MaximumMemory,AggregationInterval
                FROM ({source}
UNION ALL
{aggregates}) ORDER BY TimestampUtc DESC LIMIT $limit;
""";
            command.Parameters.AddWithValue("$id", targetId);
            command.Parameters.AddWithValue("$from", from.ToUnixTimeMilliseconds());
            command.Parameters.AddWithValue("$to", to.ToUnixTimeMilliseconds());
            if (monitorType is not null) command.Parameters.AddWithValue("$type", monitorType);
            // Fetching one row more than the page size shows whether more rows exist, without a
            // separate COUNT query.
            command.Parameters.AddWithValue("$limit", clamped + 1);
            using var reader = command.ExecuteReader();
            var results = new List<MonitoringSample>();
            while (reader.Read())
            {
                // Cancellation is checked between rows, so a large read stops partway and the task
                // faults as cancelled.
                cancellationToken.ThrowIfCancellationRequested();
                // Columns 10 through 18 are NULL for raw rows and filled for bucketed ones. Column
                // 19 is the bucket width in seconds, or 0 for raw rows.
                results.Add(new MonitoringSample(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)), reader.GetString(4), reader.GetBoolean(5),
                    reader.IsDBNull(6) ? null : reader.GetDouble(6),
                    reader.IsDBNull(7) ? null : JsonSerializer.Deserialize<MetricSnapshot>(reader.GetString(7), JsonOptions),
                    reader.IsDBNull(8) ? null : reader.GetString(8), reader.GetInt32(9),
                    reader.IsDBNull(10) ? null : reader.GetInt32(10), reader.IsDBNull(11) ? null : reader.GetInt32(11),
                    reader.IsDBNull(12) ? null : reader.GetInt32(12), reader.IsDBNull(13) ? null : reader.GetDouble(13),
                    reader.IsDBNull(14) ? null : reader.GetDouble(14), reader.IsDBNull(15) ? null : reader.GetDouble(15),
                    reader.IsDBNull(16) ? null : reader.GetDouble(16), reader.IsDBNull(17) ? null : reader.GetDouble(17),
                    reader.IsDBNull(18) ? null : reader.GetDouble(18), reader.GetInt32(19)));
            }
            // The extra row only signals that more rows exist. It is dropped so the page never
            // exceeds the clamped size.
            bool hasMore = results.Count > clamped;
            if (hasMore) results.RemoveAt(results.Count - 1);
            return new MonitoringHistoryPage(results, hasMore);
        }, cancellationToken);

    /// <summary>
    /// Changes only the overall retention and cleans up at once on the worker. The raw and hourly
    /// limits stay as they were.
    /// </summary>
    public Task SetRetentionAsync(int days) => ExecuteAsync<object?>(connection =>
    {
        _retentionDays = Math.Clamp(days, 1, 3650);
        Cleanup(connection);
        return null;
    });

    /// <summary>
    /// Replaces all three limits with the same clamping the constructor uses, then runs Cleanup
    /// immediately. Folding and deletion take effect before the returned task completes.
    /// </summary>
    public Task SetRetentionPolicyAsync(int retentionDays, int rawRetentionDays, int hourlyRetentionDays) => ExecuteAsync<object?>(connection =>
    {
        _retentionDays = Math.Clamp(retentionDays, 1, 3650);
        _rawRetentionDays = Math.Clamp(rawRetentionDays, 1, 3650);
        _hourlyRetentionDays = Math.Clamp(hourlyRetentionDays, _rawRetentionDays, 3650);
        Cleanup(connection);
        return null;
    });

    /// <summary>
    /// Removes every raw and aggregate row for the target in one transaction and returns the total
    /// row count from both tables. If either delete fails, the transaction is disposed uncommitted
    /// and nothing is removed.
    /// </summary>
    public Task<int> DeleteTargetHistoryAsync(string targetId) => ExecuteAsync(connection =>
    {
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Samples WHERE TargetId=$id;";
        command.Parameters.AddWithValue("$id", targetId);
        int deleted = command.ExecuteNonQuery();
        using var aggregateCommand = connection.CreateCommand();
        aggregateCommand.Transaction = transaction;
        aggregateCommand.CommandText = "DELETE FROM Aggregates WHERE TargetId=$id;";
        aggregateCommand.Parameters.AddWithValue("$id", targetId);
        deleted += aggregateCommand.ExecuteNonQuery();
        transaction.Commit();
        return deleted;
    });

    /// <summary>
    /// Queues an action for the worker and awaits its boxed result, casting it back to T.
    /// WriteAsync waits while 1024 items are pending. Cancelling the token ends the wait, but an
    /// action the worker has already started still runs to completion.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(Func<SqliteConnection, T> action, CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation off the worker thread, so
        // the queue is not blocked by caller code.
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _queue.Writer.WriteAsync(new Work(c => action(c)!, completion, cancellationToken), cancellationToken).ConfigureAwait(false);
        return (T)await completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the connection, creates the schema, runs a first cleanup, then handles items one at a
    /// time until the channel is completed. Each item's exception goes only to that item's task.
    /// </summary>
    private async Task ProcessQueueAsync()
    {
        try
        {
            // SQLite does not create missing folders, so the full directory path is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!);
            // Pooling is off, so disposing this one long-lived connection really closes the file.
            // DefaultTimeout waits up to 10 seconds on a locked database.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = DatabasePath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false,
                DefaultTimeout = 10
            }.ToString());
            connection.Open();
            Initialize(connection);
            Cleanup(connection);
            await foreach (var work in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Items cancelled while they were still queued are skipped and marked cancelled
                // without touching the database.
                if (work.Cancellation.IsCancellationRequested) { work.Completion.TrySetCanceled(work.Cancellation); continue; }
                try
                {
                    // A cleanup failure here faults the current item. Because _nextCleanup is then
                    // not advanced, cleanup is tried again before the next item.
                    if (DateTimeOffset.UtcNow >= _nextCleanup) Cleanup(connection);
                    work.Completion.TrySetResult(work.Action(connection));
                }
                catch (Exception exception) { work.Completion.TrySetException(exception); }
            }
        }
        catch (Exception exception)
        {
            // If opening, schema creation or the first cleanup fails, the channel is closed with
            // that exception. Later writes then fail, and every item already queued receives the
            // same error.
            _queue.Writer.TryComplete(exception);
            while (_queue.Reader.TryRead(out Work? work)) work.Completion.TrySetException(exception);
        }
    }

    /// <summary>
    /// Checks the schema version stamp and refuses to open a file whose version is above 2. It then
    /// switches to WAL journaling, creates both tables and their indexes if they are missing, and
    /// stamps version 2. Every statement is idempotent, so it runs safely on each start.
    /// </summary>
    private static void Initialize(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        int schemaVersion = Convert.ToInt32(command.ExecuteScalar());
        if (schemaVersion > 2) throw new InvalidDataException("Monitoring history was created by a newer VelraLin version.");
        command.CommandText = """
PRAGMA journal_mode=WAL;
CREATE TABLE IF NOT EXISTS Samples(
    Id INTEGER PRIMARY KEY, TargetId TEXT NOT NULL, TargetName TEXT NOT NULL, HostName TEXT NOT NULL,
    TimestampUtc INTEGER NOT NULL, MonitorType TEXT NOT NULL, Success INTEGER NOT NULL,
    LatencyMs REAL NULL, MetricsJson TEXT NULL, Error TEXT NULL, PollIntervalSeconds INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS IX_Samples_TargetTime ON Samples(TargetId,TimestampUtc DESC);
CREATE INDEX IF NOT EXISTS IX_Samples_TargetTypeTime ON Samples(TargetId,MonitorType,TimestampUtc DESC);
CREATE INDEX IF NOT EXISTS IX_Samples_Time ON Samples(TimestampUtc);
CREATE TABLE IF NOT EXISTS Aggregates(
    TargetId TEXT NOT NULL, TargetName TEXT NOT NULL, HostName TEXT NOT NULL,
    BucketStartUtc INTEGER NOT NULL, BucketSeconds INTEGER NOT NULL, MonitorType TEXT NOT NULL,
    SampleCount INTEGER NOT NULL, SuccessCount INTEGER NOT NULL, FailureCount INTEGER NOT NULL,
    LatencyAverageMs REAL NULL, LatencyMinimumMs REAL NULL, LatencyMaximumMs REAL NULL,
    MetricsSampleCount INTEGER NOT NULL DEFAULT 0,
    CpuAveragePercent REAL NULL, CpuMinimumPercent REAL NULL, CpuMaximumPercent REAL NULL,
    MemoryAveragePercent REAL NULL, MemoryMinimumPercent REAL NULL, MemoryMaximumPercent REAL NULL,
    PollIntervalSeconds INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(TargetId,MonitorType,BucketSeconds,BucketStartUtc));
CREATE INDEX IF NOT EXISTS IX_Aggregates_TargetTime ON Aggregates(TargetId,BucketStartUtc DESC);
CREATE INDEX IF NOT EXISTS IX_Aggregates_TargetTypeTime ON Aggregates(TargetId,MonitorType,BucketStartUtc DESC);
PRAGMA user_version=2;
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Groups Samples rows that match condition into buckets of bucketSeconds and upserts them into
    /// Aggregates. Repeated runs merge into existing buckets instead of duplicating them. Condition
    /// is spliced into the SQL text; its values come in through parameters, and it may use
    /// $bucketMilliseconds, which this method always binds.
    /// </summary>
    private static void InsertRawAggregates(SqliteConnection connection, SqliteTransaction transaction, int bucketSeconds, string condition, params (string Name, object Value)[] parameters)
    {
        long bucketMilliseconds = bucketSeconds * 1000L;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
INSERT INTO Aggregates({AggregateColumns})
SELECT TargetId,MAX(TargetName),MAX(HostName),(TimestampUtc / $bucketMilliseconds) * $bucketMilliseconds,
       $bucketSeconds,MonitorType,COUNT(*),SUM(Success),COUNT(*)-SUM(Success),AVG(LatencyMs),MIN(LatencyMs),MAX(LatencyMs),
       COUNT(MetricsJson),AVG(CAST(json_extract(MetricsJson,'$.CpuPercent') AS REAL)),
       MIN(CAST(json_extract(MetricsJson,'$.CpuPercent') AS REAL)),MAX(CAST(json_extract(MetricsJson,'$.CpuPercent') AS REAL)),
       AVG(CAST(json_extract(MetricsJson,'$.MemoryUsedPercent') AS REAL)),
       MIN(CAST(json_extract(MetricsJson,'$.MemoryUsedPercent') AS REAL)),MAX(CAST(json_extract(MetricsJson,'$.MemoryUsedPercent') AS REAL)),
       MAX(PollIntervalSeconds)
FROM Samples WHERE {condition}
GROUP BY TargetId,MonitorType,(TimestampUtc / $bucketMilliseconds) * $bucketMilliseconds
{AggregateUpsert}
""";
        command.Parameters.AddWithValue("$bucketMilliseconds", bucketMilliseconds);
        command.Parameters.AddWithValue("$bucketSeconds", bucketSeconds);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rolls hourly aggregate rows whose hour ends by dailyCutoff into one row per UTC day.
    /// Averages are re-weighted as the sum of average times count, divided by the count. NULLIF
    /// turns a zero count into a NULL average instead of a division error. The upsert merges these
    /// rows into any daily row already written earlier in the same cleanup.
    /// </summary>
    private static void InsertHourlyAggregatesAsDaily(SqliteConnection connection, SqliteTransaction transaction, long dailyCutoff)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
INSERT INTO Aggregates(TargetId,TargetName,HostName,BucketStartUtc,BucketSeconds,MonitorType,SampleCount,SuccessCount,FailureCount,LatencyAverageMs,LatencyMinimumMs,LatencyMaximumMs,MetricsSampleCount,CpuAveragePercent,CpuMinimumPercent,CpuMaximumPercent,MemoryAveragePercent,MemoryMinimumPercent,MemoryMaximumPercent,PollIntervalSeconds)
SELECT TargetId,MAX(TargetName),MAX(HostName),(BucketStartUtc / $dayMilliseconds) * $dayMilliseconds,
       86400,MonitorType,SUM(SampleCount),SUM(SuccessCount),SUM(FailureCount),
       SUM(LatencyAverageMs*SuccessCount)/NULLIF(SUM(SuccessCount),0),MIN(LatencyMinimumMs),MAX(LatencyMaximumMs),
       SUM(MetricsSampleCount),SUM(CpuAveragePercent*MetricsSampleCount)/NULLIF(SUM(MetricsSampleCount),0),
       MIN(CpuMinimumPercent),MAX(CpuMaximumPercent),
       SUM(MemoryAveragePercent*MetricsSampleCount)/NULLIF(SUM(MetricsSampleCount),0),
       MIN(MemoryMinimumPercent),MAX(MemoryMaximumPercent),MAX(PollIntervalSeconds)
FROM Aggregates WHERE BucketSeconds=3600 AND BucketStartUtc + BucketSeconds * 1000 <= $dailyCutoff
GROUP BY TargetId,MonitorType,(BucketStartUtc / $dayMilliseconds) * $dayMilliseconds
{AggregateUpsert}
""";
        command.Parameters.AddWithValue("$dayMilliseconds", DayMilliseconds);
        command.Parameters.AddWithValue("$dailyCutoff", dailyCutoff);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes the rows that match condition. Table and condition are spliced into the SQL text, so
    /// only fixed strings from this class belong there. All values go through parameters.
    /// </summary>
    private static void DeleteWhere(SqliteConnection connection, SqliteTransaction transaction, string table, string condition, params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"DELETE FROM {table} WHERE {condition};";
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Moves data down the tiers inside one transaction. Raw samples older than the hourly tier go
    /// straight into daily buckets, and hourly rows past the cutoff become daily rows. Raw hours
    /// that have fully passed the raw cutoff become hourly rows. Finally, anything older than
    /// overall retention is deleted. A failure anywhere rolls back the whole pass.
    /// </summary>
    private void Cleanup(SqliteConnection connection)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        long rawCutoff = now.AddDays(-_rawRetentionDays).ToUnixTimeMilliseconds();
        // Daily rollup only runs when overall retention outlasts the hourly tier. With 90-day
        // retention and a 30-day hourly tier, the cutoff is 30 days ago floored to UTC midnight. A
        // cutoff of 0 means no daily rollup.
        long dailyCutoff = _retentionDays <= _hourlyRetentionDays ? 0
            : now.AddDays(-_hourlyRetentionDays).ToUnixTimeMilliseconds() / DayMilliseconds * DayMilliseconds;
        using var transaction = connection.BeginTransaction();
        if (dailyCutoff > 0)
        {
            // Because dailyCutoff falls on a midnight, every sample before it lies in a day bucket
            // that ends by the cutoff. All such samples therefore go into daily rows.
            InsertRawAggregates(connection, transaction, (int)(DayMilliseconds / 1000),
                "((TimestampUtc / $bucketMilliseconds) * $bucketMilliseconds + $bucketMilliseconds) <= $dailyCutoff",
                ("$dailyCutoff", dailyCutoff));
            InsertHourlyAggregatesAsDaily(connection, transaction, dailyCutoff);
            // The hourly rows just merged into daily ones are removed so they are not counted
            // twice.
            DeleteWhere(connection, transaction, "Aggregates",
                "BucketSeconds=3600 AND BucketStartUtc + BucketSeconds * 1000 <= $dailyCutoff", ("$dailyCutoff", dailyCutoff));
            // The same bucket-end test as the daily insert, so exactly the samples that were
            // aggregated are deleted.
            DeleteWhere(connection, transaction, "Samples",
                "((TimestampUtc / $bucketMilliseconds) * $bucketMilliseconds + $bucketMilliseconds) <= $dailyCutoff",
                ("$bucketMilliseconds", DayMilliseconds), ("$dailyCutoff", dailyCutoff));
        }
        // Samples from dailyCutoff onward are grouped by hour, but only for hours that have fully
        // ended by rawCutoff. With a 7-day raw tier, a sample at 10:15 waits until 11:00 is at
        // least 7 days old.
        InsertRawAggregates(connection, transaction, 3600,
            "TimestampUtc >= $dailyCutoff AND ((TimestampUtc / $bucketMilliseconds) * $bucketMilliseconds + $bucketMilliseconds) <= $rawCutoff",
            ("$dailyCutoff", dailyCutoff), ("$rawCutoff", rawCutoff));
        // Deletes exactly the samples that were just aggregated. The raw-sample delete must come
        // after the insert, or the data would be lost before it is summarized.
        DeleteWhere(connection, transaction, "Samples",
            "TimestampUtc >= $dailyCutoff AND ((TimestampUtc / $bucketMilliseconds) * $bucketMilliseconds + $bucketMilliseconds) <= $rawCutoff",
            ("$dailyCutoff", dailyCutoff), ("$bucketMilliseconds", HourMilliseconds), ("$rawCutoff", rawCutoff));
        // Retention deletes come last, after rollup, so data that is old enough to drop is
        // discarded rather than aggregated again.
        DeleteWhere(connection, transaction, "Samples", "TimestampUtc < $retentionCutoff",
            ("$retentionCutoff", now.AddDays(-_retentionDays).ToUnixTimeMilliseconds()));
        // An aggregate row is kept while any part of its bucket is still within retention.
        DeleteWhere(connection, transaction, "Aggregates", "BucketStartUtc + BucketSeconds * 1000 < $retentionCutoff",
            ("$retentionCutoff", now.AddDays(-_retentionDays).ToUnixTimeMilliseconds()));
        transaction.Commit();
        // This runs only after a successful commit, so a failed pass is retried before the next
        // queued item.
        _nextCleanup = now.AddHours(1);
    }

    /// <summary>
    /// Completes the channel so the loop finishes the remaining items and exits, then waits for it.
    /// Calls made after this fail when they try to enqueue.
    /// </summary>
    public async ValueTask DisposeAsync() { _queue.Writer.TryComplete(); await _worker.ConfigureAwait(false); }
    /// <summary>
    /// Allows NaN and Infinity in metric snapshots to be written and read as JSON string literals.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>
    /// Bounded to 1024 pending items, so producers wait when the queue is full. SingleReader
    /// matches the single worker loop.
    /// </summary>
    private readonly Channel<Work> _queue = Channel.CreateBounded<Work>(new BoundedChannelOptions(1024)
    { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    /// <summary>
    /// One queued call: the action to run on the connection, the source that completes the caller's
    /// task, and the caller's token, which is checked before the action starts.
    /// </summary>
    private sealed record Work(Func<SqliteConnection, object?> Action, TaskCompletionSource<object?> Completion, CancellationToken Cancellation);
}
