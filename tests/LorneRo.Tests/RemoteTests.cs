using LorneRo.Models;
using LorneRo.Services;
using Renci.SshNet.Common;
using Xunit;

namespace LorneRo.Tests;

/// <summary>
/// Runs against the SSH server that .ci/run starts on 127.0.0.1 (LORNERO_TEST_SSH_HOST, _PORT,
/// _USER, _PASSWORD), whose user has the docker stand-in of stubs/docker on its PATH and may run it
/// through sudo with its password.
/// </summary>
public class RemoteTests
{
    private static string Setting(string name) =>
        Environment.GetEnvironmentVariable("LORNERO_TEST_SSH_" + name)
        ?? throw new InvalidOperationException($"LORNERO_TEST_SSH_{name} is not set: run the tests through .ci/run.");

    internal static readonly string Host = Setting("HOST"), User = Setting("USER"), Password = Setting("PASSWORD");
    internal static readonly int Port = int.Parse(Setting("PORT"));

    [Fact]
    public async Task FilesListDownloadAndUploadOverSftp()
    {
        var service = new SshRemoteFileService();
        var local = Path.Combine(Path.GetTempPath(), "lornero-sftp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(local);
        var localFile = Path.Combine(local, "notes.txt");
        var remoteFile = "/tmp/" + Path.GetFileName(local) + ".txt";
        await File.WriteAllTextAsync(localFile, "first");
        await service.UploadFileAsync(Host, Port, User, Password, localFile, remoteFile);
        // An upload overwrites, as the viewer's "Upload changes" needs.
        await File.WriteAllTextAsync(localFile, "changed");
        await service.UploadFileAsync(Host, Port, User, Password, localFile, remoteFile);
        await service.DownloadFileAsync(Host, Port, User, Password, remoteFile, Path.Combine(local, "copy.txt"));
        Assert.Equal("changed", await File.ReadAllTextAsync(Path.Combine(local, "copy.txt")));

        var root = await service.ListDirectoryAsync(Host, Port, User, Password, "/");
        Assert.DoesNotContain(root, entry => entry.Name is "." or "..");
        var tmp = Assert.Single(root, entry => entry.Name == "tmp");
        Assert.True(tmp.IsDirectory);
        Assert.Equal("/tmp", tmp.FullPath);
        var listed = Assert.Single(await service.ListDirectoryAsync(Host, Port, User, Password, "/tmp"), entry => entry.FullPath == remoteFile);
        Assert.Equal(7, listed.Size);
        Assert.False(listed.IsDirectory);

        // A missing path fails with the message that the callers show, and leaves no local file.
        var missing = await Assert.ThrowsAsync<SftpPathNotFoundException>(() =>
            service.ListDirectoryAsync(Host, Port, User, Password, remoteFile + ".d"));
        Assert.False(string.IsNullOrWhiteSpace(missing.Message));
        await Assert.ThrowsAsync<SftpPathNotFoundException>(() =>
            service.DownloadFileAsync(Host, Port, User, Password, remoteFile + ".d", Path.Combine(local, "missing.txt")));
        Assert.False(File.Exists(Path.Combine(local, "missing.txt")));
        Directory.Delete(local, recursive: true);
    }
}

/// <summary>
/// Reads the docker stand-in's state through SSH. The tests of one class never run at the same
/// time, so they don't see each other's container actions half done.
/// </summary>
public class DockerTests
{
    private static DockerHostService.Endpoint Endpoint(bool useSudo = false, bool sudoUseSavedPassword = false) =>
        new(RemoteTests.Host, RemoteTests.Port, RemoteTests.User, RemoteTests.Password, useSudo, sudoUseSavedPassword);

    [Fact]
    public async Task ContainerInventoryShowsUsageAndFollowsStopAndStart()
    {
        var service = new DockerHostService();
        var endpoint = Endpoint();
        var containers = await service.ListAsync(endpoint, DockerCategory.Containers);
        // The first connection trusts the host key and reports it for saving.
        Assert.False(string.IsNullOrEmpty(endpoint.HostKeyFingerprint));

        var app = Assert.Single(containers, row => row.Name == "web-app-1");
        Assert.StartsWith("Up", app.Status);
        Assert.Equal("nginx:1.27", app.Image);
        Assert.Equal("172.18.0.3", app.Addresses);
        Assert.Equal(3.75, app.CpuPercent);
        Assert.Equal(4.5, app.MemoryPercent);
        var backup = Assert.Single(containers, row => row.Name == "backup");
        Assert.StartsWith("Exited", backup.Status);
        Assert.Null(backup.CpuPercent);

        await service.RunContainerActionAsync(endpoint, app.Id, "stop");
        var stopped = Assert.Single(await service.ListAsync(endpoint, DockerCategory.Containers), row => row.Id == app.Id);
        Assert.StartsWith("Exited", stopped.Status);
        Assert.Null(stopped.CpuPercent);
        await service.RunContainerActionAsync(endpoint, app.Id, "start");
        Assert.StartsWith("Up", Assert.Single(await service.ListAsync(endpoint, DockerCategory.Containers), row => row.Id == app.Id).Status);

        // The daemon's refusal comes back as the error; logs include the actions' lines.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunContainerActionAsync(endpoint, backup.Id, "pause"));
        Assert.Contains("is not running", refusal.Message);
        Assert.Contains("web-app-1: start", await service.RunContainerActionAsync(endpoint, app.Id, "logs"));

        // A pinned key refuses a host that shows another one.
        var pinned = Endpoint();
        pinned.HostKeyFingerprint = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
        var mismatch = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ListAsync(pinned, DockerCategory.Containers));
        Assert.Contains("does not match the pinned key", mismatch.Message);
    }

    [Fact]
    public async Task StacksImagesVolumesAndNetworksAreListed()
    {
        var service = new DockerHostService();
        var stack = Assert.Single(await service.ListAsync(Endpoint(), DockerCategory.Stacks));
        Assert.Equal("web", stack.Name);
        Assert.Equal("web-proxy-1, web-app-1", stack.Details);
        Assert.Equal("nginx:1.27", Assert.Single(await service.ListAsync(Endpoint(), DockerCategory.Images)).Name);
        Assert.Equal("web_data", Assert.Single(await service.ListAsync(Endpoint(), DockerCategory.Volumes)).Name);
        Assert.Equal("web_default", Assert.Single(await service.ListAsync(Endpoint(), DockerCategory.Networks)).Name);
    }

    [Fact]
    public async Task SudoRunsDockerWithTheSavedPasswordOnly()
    {
        var service = new DockerHostService();
        // The test user's sudo asks for a password, so sudo without the saved one fails at once.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.ListAsync(Endpoint(useSudo: true), DockerCategory.Containers));
        Assert.Contains("password is required", refused.Message);
        Assert.Equal(3, (await service.ListAsync(Endpoint(useSudo: true, sudoUseSavedPassword: true), DockerCategory.Containers)).Count);
    }
}
