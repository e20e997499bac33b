/*
 * Reads node lists, guest lists and live CPU, memory, disk and network figures from the Proxmox VE
 * REST API and converts them into the app's MetricSnapshot and record types. Every public call
 * builds a relative path and passes it to GetDataAsync. GetDataAsync signs the request through
 * CreateRequest, sends it on a cached HttpClient from GetClient, and returns a cloned copy of the
 * response's "data" member. The Read helpers then pull values out of that element, and they treat
 * missing or mistyped properties as empty or null rather than throwing. The only shared state is
 * the static client cache, which all instances and callers reuse.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using LorneRo.Models;

namespace LorneRo.Services
{
    public sealed class ProxmoxApiService
    {
        /// <summary>
        /// Holds one client per base URI plus certificate setting, shared across all instances and
        /// never pruned, so sockets are reused rather than opened per call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HttpClient> Clients =
            new(StringComparer.OrdinalIgnoreCase);

        public async Task<IReadOnlyList<ProxmoxNodeInfo>> DiscoverNodesAsync(
            MonitoringTarget cluster,
            CancellationToken cancellationToken = default)
        {
            // A failing /cluster/status call is not fatal here: any InvalidOperationException
            // (HTTP error, missing "data", or a credential check in CreateRequest) switches to
            // /nodes, carrying this message along so both failures can be reported together.
            JsonElement statusData;
            try
            {
                statusData = await GetDataAsync(cluster, "cluster/status", cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException exception)
            {
                return await DiscoverNodesFromNodesEndpointAsync(
                    cluster,
                    exception.Message,
                    cancellationToken).ConfigureAwait(false);
            }

            // Only entries whose type is "node" are kept. An "online" value of 1, "1" or true all
            // read as "1" through ReadString, so each maps to "Online"; anything else, including a
            // missing flag, gives "Offline".
            var nodes = ReadArray(statusData)
                .Where(item => string.Equals(
                    ReadString(item, "type"),
                    "node",
                    StringComparison.OrdinalIgnoreCase))
                .Select(item => new ProxmoxNodeInfo(
                    ReadString(item, "name"),
                    NullIfEmpty(ReadString(item, "ip")),
                    (ReadString(item, "online") == "1" ||
                     ReadBoolean(item, "online"))
                        ? "Online"
                        : "Offline"))
                .Where(node => !string.IsNullOrWhiteSpace(node.Name))
                .ToArray();

            // An empty list falls through to /nodes with a null error, so any /nodes failure then
            // propagates with its own unwrapped message.
            return nodes.Length > 0
                ? nodes
                : await DiscoverNodesFromNodesEndpointAsync(
                    cluster,
                    statusEndpointError: null,
                    cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Secondary discovery path; Status here is the raw status text from /nodes, not the
        /// Online/Offline mapping used for cluster/status.
        /// </summary>
        private static async Task<IReadOnlyList<ProxmoxNodeInfo>>
            DiscoverNodesFromNodesEndpointAsync(
                MonitoringTarget cluster,
                string? statusEndpointError,
                CancellationToken cancellationToken)
        {
            try
            {
                var nodeData = await GetDataAsync(cluster, "nodes", cancellationToken)
                    .ConfigureAwait(false);
                var nodes = ReadArray(nodeData)
                    .Select(item => new ProxmoxNodeInfo(
                        ReadString(item, "node"),
                        NullIfEmpty(ReadString(item, "ip")),
                        ReadString(item, "status")))
                    .Where(node => !string.IsNullOrWhiteSpace(node.Name))
                    .ToArray();

                // Throwing inside the try means an empty /nodes result is also merged with the
                // earlier status error by the catch filter below when one exists.
                return nodes.Length == 0
                    ? throw new InvalidOperationException(
                        "The Proxmox /nodes endpoint returned no nodes.")
                    : nodes;
            }
            catch (InvalidOperationException exception) when
                (!string.IsNullOrWhiteSpace(statusEndpointError))
            {
                // The filter only matches when a status error was passed, so the combined message
                // names both endpoints and keeps the /nodes exception as the inner exception.
                throw new InvalidOperationException(
                    "Proxmox node discovery failed. /cluster/status: " +
                    statusEndpointError + " /nodes: " + exception.Message,
                    exception);
            }
        }

        /// <summary>
        /// Gathers partial results: VMs and containers are fetched separately, and a failure in one
        /// type is recorded in Errors while guests of the other type are still returned.
        /// </summary>
        public async Task<ProxmoxGuestListResult> GetGuestsAsync(
            MonitoringTarget apiTarget,
            string nodeName,
            CancellationToken cancellationToken = default)
        {
            var guests = new List<ProxmoxGuestInfo>();
            var errors = new List<string>();

            foreach (var type in new[] { "qemu", "lxc" })
            {
                try
                {
                    var data = await GetDataAsync(
                        apiTarget,
                        "nodes/" + Escape(nodeName) + "/" + type,
                        cancellationToken).ConfigureAwait(false);
                    // "cpus" is preferred over "maxcpu". A numeric vmid such as 100 becomes "100"
                    // through ReadString, and entries with no vmid are dropped.
                    guests.AddRange(ReadArray(data).Select(item => new ProxmoxGuestInfo(
                        ReadString(item, "vmid"),
                        ReadString(item, "name"),
                        type,
                        ReadString(item, "status"),
                        ReadInt32(item, "cpus") ?? ReadInt32(item, "maxcpu"),
                        ReadInt64(item, "maxmem"),
                        ReadInt64(item, "mem"))).Where(guest => !string.IsNullOrWhiteSpace(guest.Id)));
                }
                catch (Exception exception) when (exception is InvalidOperationException or
                    HttpRequestException or JsonException)
                {
                    // Errors are prefixed by type, for example "QEMU: Proxmox API returned 403
                    // ...".
                    errors.Add(type.ToUpperInvariant() + ": " + exception.Message);
                }
            }

            return new ProxmoxGuestListResult(guests, errors);
        }

        public async Task<MetricSnapshot> GetNodeMetricsAsync(
            MonitoringTarget apiTarget,
            string nodeName,
            string targetName,
            CancellationToken cancellationToken = default)
        {
            var escapedNode = Escape(nodeName);
            // The node status call is required and any failure propagates. The RRD history is
            // optional: on failure it is an Undefined element, so every lookup on it yields null.
            var status = await GetDataAsync(
                apiTarget,
                "nodes/" + escapedNode + "/status",
                cancellationToken).ConfigureAwait(false);
            var rrd = await GetOptionalDataAsync(
                    apiTarget,
                    "nodes/" + escapedNode + "/rrddata?timeframe=hour&cf=AVERAGE",
                    cancellationToken)
                .ConfigureAwait(false);
            // Supplies fallback values and the only source of disk and network rates.
            var latest = GetLatestRow(rrd);
            var memory = GetChild(status, "memory");
            var cpuInfo = GetChild(status, "cpuinfo");
            // Live status memory figures win; the newest RRD row fills in only when status lacks
            // them.
            var memoryTotal = ReadInt64(memory, "total") ?? ReadInt64(latest, "memtotal");
            var memoryUsed = ReadInt64(memory, "used") ?? ReadInt64(latest, "memused");
            // Missing network rates default to zero, so NetworkMbps always has a value even when
            // no RRD data came back.
            var networkIn = ReadDouble(latest, "netin") ?? 0.0d;
            var networkOut = ReadDouble(latest, "netout") ?? 0.0d;

            // Byte rates are turned into megabits per second, e.g. netin 125000 B/s plus netout 0
            // gives 125000*8/1e6 = 1.0. Memory of 8589934592 bytes gives TotalMemoryMb 8192. A CPU
            // ratio of 0.25 gives 25 percent, clamped to 0–100. Percent memory is only computed
            // when total is above zero, and available memory is floored at zero.
            return new MetricSnapshot
            {
                TargetName = targetName,
                Timestamp = DateTime.Now,
                CpuPercent = ToPercent(ReadDouble(status, "cpu") ?? ReadDouble(latest, "cpu")),
                CpuCount = ReadInt32(cpuInfo, "cpus") ?? ReadInt32(status, "maxcpu"),
                MemoryUsedPercent = memoryTotal is > 0 && memoryUsed is not null
                    ? memoryUsed.Value * 100.0d / memoryTotal.Value
                    : null,
                AvailableMemoryMb = memoryTotal is not null && memoryUsed is not null
                    ? Math.Max(0L, memoryTotal.Value - memoryUsed.Value) / 1024.0d / 1024.0d
                    : null,
                TotalMemoryMb = memoryTotal is not null
                    ? memoryTotal.Value / 1024.0d / 1024.0d
                    : null,
                DiskReadMbps = ReadDouble(latest, "diskread") is { } diskRead
                    ? diskRead * 8.0d / 1000000.0d
                    : null,
                DiskWriteMbps = ReadDouble(latest, "diskwrite") is { } diskWrite
                    ? diskWrite * 8.0d / 1000000.0d
                    : null,
                NetworkMbps = (networkIn + networkOut) * 8.0d / 1000000.0d
            };
        }

        /// <summary>
        /// A single status/current call supplies everything; no RRD lookup is made, so disk rates
        /// stay null for guests.
        /// </summary>
        public async Task<MetricSnapshot> GetGuestMetricsAsync(
            MonitoringTarget apiTarget,
            string nodeName,
            string guestId,
            string guestType,
            string targetName,
            CancellationToken cancellationToken = default)
        {
            // guestType must be a type segment such as "qemu" or "lxc", matching the Type values
            // produced by GetGuestsAsync.
            var path = "nodes/" + Escape(nodeName) + "/" + Escape(guestType) + "/" +
                Escape(guestId) + "/status/current";
            var status = await GetDataAsync(apiTarget, path, cancellationToken).ConfigureAwait(false);
            var networkIn = ReadDouble(status, "netin") ?? 0.0d;
            var networkOut = ReadDouble(status, "netout") ?? 0.0d;
            var maxMemory = ReadInt64(status, "maxmem");
            var memory = ReadInt64(status, "mem");

            return new MetricSnapshot
            {
                TargetName = targetName,
                Timestamp = DateTime.Now,
                CpuPercent = ToPercent(ReadDouble(status, "cpu")),
                CpuCount = ReadInt32(status, "cpus") ?? ReadInt32(status, "maxcpu"),
                MemoryUsedPercent = maxMemory is > 0 && memory is not null
                    ? memory.Value * 100.0d / maxMemory.Value
                    : null,
                AvailableMemoryMb = maxMemory is not null && memory is not null
                    ? Math.Max(0L, maxMemory.Value - memory.Value) / 1024.0d / 1024.0d
                    : null,
                TotalMemoryMb = maxMemory is not null
                    ? maxMemory.Value / 1024.0d / 1024.0d
                    : null,
                NetworkMbps = (networkIn + networkOut) * 8.0d / 1000000.0d
            };
        }

        /// <summary>
        /// The body is read before the status check so that error messages include the server's
        /// reply. Malformed JSON throws JsonException, and a request timeout surfaces as a
        /// cancellation exception; neither is wrapped here.
        /// </summary>
        private static async Task<JsonElement> GetDataAsync(
            MonitoringTarget target,
            string path,
            CancellationToken cancellationToken)
        {
            using var request = CreateRequest(target, path);
            using var response = await GetClient(target).SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Proxmox API returned {(int)response.StatusCode} ({response.ReasonPhrase}): {body}");
            }

            // The element is cloned because the JsonDocument is disposed when the method returns,
            // which would invalidate an uncloned element.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("data", out var data)
                ? data.Clone()
                : throw new InvalidOperationException(
                    "The Proxmox API response did not contain data.");
        }

        /// <summary>
        /// Returns default(JsonElement), whose ValueKind is Undefined, for HTTP and API errors.
        /// GetChild and ReadArray treat that as empty. JsonException and cancellations still
        /// propagate.
        /// </summary>
        private static async Task<JsonElement> GetOptionalDataAsync(
            MonitoringTarget target,
            string path,
            CancellationToken cancellationToken)
        {
            try
            {
                return await GetDataAsync(target, path, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                return default;
            }
            catch (InvalidOperationException)
            {
                return default;
            }
        }

        /// <summary>
        /// Throws before any network call when the token is missing or blank. The path is relative
        /// and is resolved against the client's BaseAddress.
        /// </summary>
        private static HttpRequestMessage CreateRequest(MonitoringTarget target, string path)
        {
            var credential = target.Credential ?? throw new InvalidOperationException(
                "Configure Proxmox API token credentials in the host properties.");
            if (string.IsNullOrWhiteSpace(credential.UserName) ||
                string.IsNullOrWhiteSpace(credential.GetPlainText()))
            {
                throw new InvalidOperationException(
                    "Enter the Proxmox API token ID and secret in the host properties.");
            }

            var request = new HttpRequestMessage(HttpMethod.Get, path);
            // Uses the PVEAPIToken scheme, with UserName expected to hold the token ID and the
            // secret after the final "=". Validation is skipped so the composite value is added as
            // written.
            request.Headers.TryAddWithoutValidation(
                "Authorization",
                "PVEAPIToken=" + credential.UserName + "=" + credential.GetPlainText());
            return request;
        }

        /// <summary>
        /// The certificate flag is part of the key, so the same host with different settings gets
        /// separate clients. Under contention GetOrAdd may run the factory more than once, and only
        /// one result is stored.
        /// </summary>
        private static HttpClient GetClient(MonitoringTarget target)
        {
            var baseUri = GetApiBaseUri(target.ComputerName);
            var key = $"{baseUri.AbsoluteUri}|{target.AllowUntrustedCertificate}";
            return Clients.GetOrAdd(key, _ =>
            {
                var handler = new HttpClientHandler();
                if (target.AllowUntrustedCertificate)
                {
                    handler.ServerCertificateCustomValidationCallback =
                        static (_, _, _, _) => true;
                }

                // The 20-second timeout applies to every request made through this cached client.
                return new HttpClient(handler)
                {
                    BaseAddress = baseUri,
                    Timeout = TimeSpan.FromSeconds(20)
                };
            });
        }

        private static Uri GetApiBaseUri(string address)
        {
            if (!Uri.TryCreate(
                    address.Contains("://", StringComparison.Ordinal) ? address : "https://" + address,
                    UriKind.Absolute,
                    out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new InvalidOperationException("Enter a Proxmox hostname or HTTP(S) URL.");
            }

            var builder = new UriBuilder(uri)
            {
                Port = uri.IsDefaultPort ? 8006 : uri.Port,
                Path = "/api2/json/",
                Query = string.Empty,
                Fragment = string.Empty
            };
            return builder.Uri;
        }

        /// <summary>
        /// Picks the row with the largest "time", counting a missing time as 0. An empty or
        /// non-array input yields an Undefined element.
        /// </summary>
        private static JsonElement GetLatestRow(JsonElement rows)
        {
            return ReadArray(rows)
                .OrderBy(row => ReadDouble(row, "time") ?? 0.0d)
                .LastOrDefault();
        }

        private static JsonElement GetChild(JsonElement element, string propertyName)
        {
            // The kind check is needed because TryGetProperty throws on non-object elements such
            // as Undefined or arrays.
            return element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(propertyName, out var child)
                ? child
                : default;
        }

        private static IEnumerable<JsonElement> ReadArray(JsonElement element)
        {
            // Non-arrays, including Undefined from a failed optional call, become an empty
            // sequence so LINQ chains need no null checks.
            return element.ValueKind == JsonValueKind.Array
                ? element.EnumerateArray()
                : Array.Empty<JsonElement>();
        }

        private static string ReadString(JsonElement element, string propertyName)
        {
            var child = GetChild(element, propertyName);
            // Numbers keep their raw JSON text and booleans become "1" or "0"; anything else
            // becomes an empty string, never null.
            return child.ValueKind switch
            {
                JsonValueKind.String => child.GetString() ?? string.Empty,
                JsonValueKind.Number => child.ToString(),
                JsonValueKind.True => "1",
                JsonValueKind.False => "0",
                _ => string.Empty
            };
        }

        private static bool ReadBoolean(JsonElement element, string propertyName)
        {
            return GetChild(element, propertyName).ValueKind == JsonValueKind.True;
        }

        private static double? ReadDouble(JsonElement element, string propertyName)
        {
            var child = GetChild(element, propertyName);
            // Accepts both JSON numbers and numeric strings parsed with invariant culture, so
            // "0.5" and 0.5 both give 0.5.
            if (child.ValueKind == JsonValueKind.Number && child.TryGetDouble(out var number))
                return number;
            return child.ValueKind == JsonValueKind.String &&
                double.TryParse(child.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                    ? number
                    : null;
        }

        private static int? ReadInt32(JsonElement element, string propertyName)
        {
            // The cast truncates toward zero, e.g. 3.9 gives 3.
            return ReadDouble(element, propertyName) is { } number ? (int)number : null;
        }

        private static long? ReadInt64(JsonElement element, string propertyName)
        {
            return ReadDouble(element, propertyName) is { } number ? (long)number : null;
        }

        /// <summary>
        /// Converts a 0–1 ratio to percent and keeps null when the input is null.
        /// </summary>
        private static double? ToPercent(double? ratio)
        {
            return ratio is null ? null : Math.Clamp(ratio.Value * 100.0d, 0.0d, 100.0d);
        }

        private static string Escape(string segment)
        {
            // Reserved characters such as "/" become %2F, so a name always stays a single path
            // segment.
            return Uri.EscapeDataString(segment);
        }

        private static string? NullIfEmpty(string value)
        {
            // Whitespace-only values count as empty too, so Address is either a real value or
            // null.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Status is "Online"/"Offline" when it comes from cluster/status, but raw API text when it
        /// comes from /nodes.
        /// </summary>
        public sealed record ProxmoxNodeInfo(string Name, string? Address, string Status);

        /// <summary>
        /// Memory values are in bytes as reported by the API; Id is the vmid as text.
        /// </summary>
        public sealed record ProxmoxGuestInfo(
            string Id,
            string Name,
            string Type,
            string Status,
            int? CpuCount,
            long? MaxMemoryBytes,
            long? MemoryBytes);

        /// <summary>
        /// Errors holds one entry per guest type that failed, so a non-empty list can sit alongside
        /// a partial Guests list.
        /// </summary>
        public sealed record ProxmoxGuestListResult(
            IReadOnlyList<ProxmoxGuestInfo> Guests,
            IReadOnlyList<string> Errors);
    }
}
