using System.Management;
using LorneRo.Models;

namespace LorneRo.Services;

/// <summary>
/// The WMI plumbing the Hyper-V, cluster and guest services share: a connection to a namespace on
/// a host, a query, and a blocking operation run on a worker thread under the target credential
/// with a time limit.
/// </summary>
internal static class WmiQuery
{
    public static ManagementScope Connect(string hostName, string wmiNamespace)
    {
        // MSCluster refuses connections below packet privacy; the other namespaces accept it.
        var scope = new ManagementScope($@"\\{hostName}\{wmiNamespace}", new ConnectionOptions
        {
            Impersonation = ImpersonationLevel.Impersonate,
            Authentication = AuthenticationLevel.PacketPrivacy,
        });
        scope.Connect();
        return scope;
    }

    public static List<ManagementBaseObject> Select(ManagementScope scope, string query)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
        return searcher.Get().Cast<ManagementBaseObject>().ToList();
    }

    /// <summary>
    /// Throws OperationCanceledException when the time limit or the token ends the wait first; a
    /// WMI call cannot be aborted, so it finishes on its worker thread and its result is dropped.
    /// </summary>
    public static async Task<T> RunAsync<T>(
        TargetCredential? credential,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Func<T> operation)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        return await Task.Run(() => WindowsCredentialScope.Run(credential, operation), limit.Token)
            .WaitAsync(limit.Token);
    }
}
