using LorneRo.Models;
using Renci.SshNet;

namespace LorneRo.Services;

/// <summary>
/// Runs one command on a target over SSH with the target's credential, on a connection opened for
/// that call. The host key is not checked: no fingerprint is stored for monitoring.
/// </summary>
internal static class SshCommandRunner
{
    public static async Task<string> RunAsync(MonitoringTarget target, int port, string commandText, CancellationToken cancellationToken)
    {
        var credential = target.Credential
            ?? throw new InvalidOperationException($"No credential is set for {target.HostName}.");
        using var client = new SshClient(target.HostName, port, credential.UserName, credential.GetPlainText());
        await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        using var command = client.CreateCommand(commandText);
        await command.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        if (command.ExitStatus is not 0)
        {
            throw new InvalidOperationException($"'{commandText}' failed on {target.HostName}: {command.Error.Trim()}");
        }

        return command.Result;
    }
}
