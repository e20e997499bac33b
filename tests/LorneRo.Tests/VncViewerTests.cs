/*
 * Checks how VncViewerService builds process start info from viewer settings and a target:
 * template expansion, rejected input, and when a saved password is passed.
 */
using LorneRo.Models;
using LorneRo.Services;
using Xunit;

namespace LorneRo.Tests;

public class VncViewerTests
{
    /// <summary>
    /// Makes an empty file with this name in a new unique temp folder, so the path exists and only
    /// the name varies.
    /// </summary>
    private static string Viewer(string fileName)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lornero-vnc-" + Guid.NewGuid().ToString("N")));
        var path = Path.Combine(folder.FullName, fileName);
        File.WriteAllText(path, string.Empty);
        return path;
    }

    [Fact]
    public void CreateStartInfoExpandsTheTemplateForTheTarget()
    {
        var viewer = new ExternalTerminalSettings { ExecutablePath = Viewer("vncviewer.exe"), ArgumentsTemplate = "-host={HOST} -port={port}" };
        // The host gets trimmed and, as IPv6, bracketed; placeholders match regardless of case.
        var start = VncViewerService.CreateStartInfo(viewer, " ::1 ", 5901);
        Assert.Equal(viewer.ExecutablePath, start.FileName);
        Assert.Equal("-host=[::1] -port=5901", start.Arguments);

        // An empty template falls back to host::port.
        viewer.ArgumentsTemplate = "";
        Assert.Equal("vnc.lan::5900", VncViewerService.CreateStartInfo(viewer, "vnc.lan", 5900).Arguments);
        viewer.ArgumentsTemplate = "{host} -password={password}";
        Assert.Throws<ArgumentException>(() => VncViewerService.CreateStartInfo(viewer, "vnc.lan", 5900));
        // A host starting with a dash, which would read as a viewer option, is refused.
        Assert.Throws<ArgumentException>(() => VncViewerService.CreateStartInfo(viewer, "-via=evil", 5900));
    }

    [Fact]
    public void SavedPasswordGoesOnlyToTightVncAsSeparateArguments()
    {
        var credential = TargetCredential.FromPlainText("", "se cret");
        var other = new ExternalTerminalSettings { ExecutablePath = Viewer("vncviewer.exe") };
        // Only the viewer file name differs from the accepted case below.
        Assert.Throws<InvalidOperationException>(() => VncViewerService.CreateStartInfo(other, "vnc.lan", 5900, true, credential));

        var tight = new ExternalTerminalSettings { ExecutablePath = Viewer("tvnviewer.exe") };
        var start = VncViewerService.CreateStartInfo(tight, "vnc.lan", 5900, true, credential);
        // The password's space stays inside one argument.
        Assert.Equal(["vnc.lan::5900", "-password=se cret"], start.ArgumentList);
    }
}
