using System.Globalization;
using System.Text;
using System.Text.Json;
using LorneRo.Models;
using Renci.SshNet;

namespace LorneRo.Services;

/// <summary>
/// Reads a Docker host's inventory and runs container actions through the docker command line over
/// SSH, with one connection per call. With sudo, commands run either non-interactively
/// (passwordless sudo) or with the saved password written to sudo's standard input. The host key
/// is pinned: an endpoint without a fingerprint trusts the first key it sees and reports it in
/// <see cref="Endpoint.HostKeyFingerprint"/>, so the caller can save it; one with a fingerprint
/// refuses any other key.
/// </summary>
public sealed class DockerHostService
{
    /// <summary>The actions that run as "docker ACTION ID". Exec runs in a terminal instead.</summary>
    private static readonly string[] ContainerActions = ["logs", "inspect", "start", "stop", "pause", "unpause", "restart"];

    public sealed class Endpoint(string host, int port, string userName, string password, bool useSudo, bool sudoUseSavedPassword)
    {
        public string Host { get; } = host;
        public int Port { get; } = port;
        public string UserName { get; } = userName;
        public string Password { get; } = password;
        public bool UseSudo { get; } = useSudo;
        public bool SudoUseSavedPassword { get; } = sudoUseSavedPassword;

        /// <summary>
        /// The pinned SHA-256 fingerprint of the host key, as unpadded base64. When it is empty, a
        /// successful connection sets it to the key it trusted.
        /// </summary>
        public string? HostKeyFingerprint { get; set; }
    }

    public async Task<IReadOnlyList<DockerInventoryRow>> ListAsync(
        Endpoint endpoint, DockerCategory category, CancellationToken cancellationToken = default)
    {
        using var client = await ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        async Task<List<JsonElement>> ReadAsync(string arguments) =>
            (await RunAsync(client, endpoint, arguments + " --format '{{json .}}'", cancellationToken).ConfigureAwait(false))
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => JsonDocument.Parse(line).RootElement)
            .ToList();

        switch (category)
        {
            case DockerCategory.Images:
                return (await ReadAsync("image ls --no-trunc").ConfigureAwait(false)).Select(image => new DockerInventoryRow
                {
                    Id = Text(image, "ID"),
                    Name = Text(image, "Repository") + ":" + Text(image, "Tag"),
                    Created = Text(image, "CreatedAt"),
                    Details = Text(image, "Size")
                }).ToList();
            case DockerCategory.Volumes:
                return (await ReadAsync("volume ls").ConfigureAwait(false)).Select(volume => new DockerInventoryRow
                {
                    Id = Text(volume, "Name"),
                    Name = Text(volume, "Name"),
                    Details = Text(volume, "Driver") + ", " + Text(volume, "Mountpoint")
                }).ToList();
            case DockerCategory.Networks:
                return (await ReadAsync("network ls --no-trunc").ConfigureAwait(false)).Select(network => new DockerInventoryRow
                {
                    Id = Text(network, "ID"),
                    Name = Text(network, "Name"),
                    Created = Text(network, "CreatedAt"),
                    Details = Text(network, "Driver") + ", " + Text(network, "Scope")
                }).ToList();
        }

        var containers = await ReadAsync("ps -a --no-trunc").ConfigureAwait(false);
        if (category == DockerCategory.Stacks)
        {
            // A stack is the set of containers that carry the same compose project (or swarm stack)
            // label.
            return containers
                .Select(container => (Stack: Label(container, "com.docker.compose.project") ?? Label(container, "com.docker.stack.namespace"), Container: container))
                .Where(item => item.Stack is not null)
                .GroupBy(item => item.Stack!)
                .Select(stack => new DockerInventoryRow
                {
                    Id = stack.Key,
                    Name = stack.Key,
                    Status = $"{stack.Count(item => Text(item.Container, "State") == "running")} of {stack.Count()} running",
                    Image = string.Join(", ", stack.Select(item => Text(item.Container, "Image")).Distinct()),
                    Created = stack.Min(item => Text(item.Container, "CreatedAt")) ?? string.Empty,
                    Details = string.Join(", ", stack.Select(item => Text(item.Container, "Names")))
                }).ToList();
        }

        var stats = containers.Count == 0 ? [] : await ReadAsync("stats --no-stream --no-trunc").ConfigureAwait(false);
        var addresses = new Dictionary<string, string>();
        if (containers.Count > 0)
        {
            var inspect = await RunAsync(client, endpoint, "inspect " + string.Join(" ", containers.Select(container => Quote(Text(container, "ID")))), cancellationToken).ConfigureAwait(false);
            foreach (var item in JsonDocument.Parse(inspect).RootElement.EnumerateArray())
            {
                addresses[Text(item, "Id")] = item.TryGetProperty("NetworkSettings", out var settings) && settings.TryGetProperty("Networks", out var networks)
                    ? string.Join(", ", networks.EnumerateObject().Select(network => Text(network.Value, "IPAddress")).Where(address => address.Length > 0))
                    : string.Empty;
            }
        }

        return containers.Select(container =>
        {
            var id = Text(container, "ID");
            // docker stats lists only running and paused containers, by full or short ID.
            var usage = stats.FirstOrDefault(item => Text(item, "ID").Length > 0 && id.StartsWith(Text(item, "ID"), StringComparison.Ordinal));
            var hasUsage = usage.ValueKind == JsonValueKind.Object;
            return new DockerInventoryRow
            {
                Id = id,
                Name = Text(container, "Names"),
                Status = Text(container, "Status"),
                Image = Text(container, "Image"),
                Created = Text(container, "CreatedAt"),
                Ports = Text(container, "Ports"),
                Addresses = addresses.GetValueOrDefault(id, string.Empty),
                Details = Text(container, "Command"),
                Cpu = hasUsage ? Text(usage, "CPUPerc") : string.Empty,
                Memory = hasUsage ? $"{Text(usage, "MemUsage")} ({Text(usage, "MemPerc")})" : string.Empty,
                CpuPercent = hasUsage ? Percent(Text(usage, "CPUPerc")) : null,
                MemoryPercent = hasUsage ? Percent(Text(usage, "MemPerc")) : null
            };
        }).ToList();
    }

    /// <summary>
    /// Runs one of logs, inspect, start, stop, pause, unpause or restart on a container and returns
    /// its output; a log includes what the container wrote to its standard error.
    /// </summary>
    public async Task<string> RunContainerActionAsync(
        Endpoint endpoint, string containerId, string action, CancellationToken cancellationToken = default)
    {
        if (!ContainerActions.Contains(action))
            throw new ArgumentException($"Unknown Docker container action '{action}'.", nameof(action));
        using var client = await ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        var arguments = action == "logs" ? "logs --tail 500 " : action + " ";
        return await RunAsync(client, endpoint, arguments + Quote(containerId), cancellationToken, includeErrorOutput: action == "logs").ConfigureAwait(false);
    }

    /// <summary>
    /// The interactive shell command typed into a terminal on the host. Under sudo it prompts for
    /// the password there.
    /// </summary>
    public static string BuildExecCommand(string containerId, bool useSudo) =>
        (useSudo ? "sudo " : string.Empty) + "docker exec -it " + Quote(containerId) + " /bin/sh";

    private static async Task<SshClient> ConnectAsync(Endpoint endpoint, CancellationToken cancellationToken)
    {
        var client = new SshClient(endpoint.Host, endpoint.Port, endpoint.UserName, endpoint.Password);
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(20);
        string? received = null;
        client.HostKeyReceived += (_, e) =>
        {
            received = e.FingerPrintSHA256;
            e.CanTrust = string.IsNullOrEmpty(endpoint.HostKeyFingerprint) || received == endpoint.HostKeyFingerprint;
        };
        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            if (received is not null && !string.IsNullOrEmpty(endpoint.HostKeyFingerprint) && received != endpoint.HostKeyFingerprint)
                throw new InvalidOperationException(
                    $"The SSH host key of {endpoint.Host} (SHA256:{received}) does not match the pinned key SHA256:{endpoint.HostKeyFingerprint}.");
            throw;
        }

        endpoint.HostKeyFingerprint = received;
        return client;
    }

    private static async Task<string> RunAsync(
        SshClient client, Endpoint endpoint, string arguments, CancellationToken cancellationToken, bool includeErrorOutput = false)
    {
        // "sudo -n" fails at once where a password would be asked for, instead of waiting for one.
        var sudo = !endpoint.UseSudo ? string.Empty : endpoint.SudoUseSavedPassword ? "sudo -S -p '' " : "sudo -n ";
        using var command = client.CreateCommand(sudo + "docker " + arguments);
        var execution = command.ExecuteAsync(cancellationToken);
        // Closing the input tells the command that no more input follows.
        using (var input = command.CreateInputStream())
        {
            if (endpoint.UseSudo && endpoint.SudoUseSavedPassword)
                await input.WriteAsync(Encoding.UTF8.GetBytes(endpoint.Password + "\n"), cancellationToken).ConfigureAwait(false);
        }

        await execution.ConfigureAwait(false);
        if (command.ExitStatus != 0)
        {
            var error = command.Error.Trim();
            throw new InvalidOperationException(error.Length > 0
                ? error
                : $"docker {arguments.Split(' ')[0]} exited with status {command.ExitStatus}.");
        }

        return includeErrorOutput ? command.Result + command.Error : command.Result;
    }

    /// <summary>Single-quotes a word for the remote shell.</summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;

    /// <summary>Reads one label from docker's "key=value,key=value" list; null when absent.</summary>
    private static string? Label(JsonElement container, string name) =>
        Text(container, "Labels").Split(',')
            .Select(label => label.Split('=', 2))
            .FirstOrDefault(pair => pair.Length == 2 && pair[0] == name)?[1];

    /// <summary>"3.75%" gives 3.75; docker's "--" for an unknown value gives null.</summary>
    private static double? Percent(string value) =>
        double.TryParse(value.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) ? percent : null;
}
