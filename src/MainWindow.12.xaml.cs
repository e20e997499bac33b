using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorneRo.Models;
using LorneRo.Services;
using WpfClipboard = System.Windows.Clipboard;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the host and cluster commands. Only hosts are prompted for a gateway. A cancelled
    /// dialog returns with nothing changed.
    /// </summary>
    private async Task AddChildTargetAsync(TargetKind kind)
    {
        MonitoringTarget? parent = SelectedTarget;
        TargetInput? input = PromptTarget(kind == TargetKind.Host ? "Add Hyper-V host" : "Add failover cluster",
            kind == TargetKind.Host ? "Computer name:" : "Cluster name:", inheritsGateway: kind == TargetKind.Host);
        if (input is null)
        {
            return;
        }
        if (IsReservedGroupName(input.Name))
        {
            StatusText.Text = "The host names 'Credentials' and 'RDS Gateways' are reserved.";
            return;
        }
        // The ancestor names plus the parent's own name, or empty at the top level. For example,
        // parent "Web" with ParentPath ["Site A"] gives ["Site A", "Web"].
        string[] parentPath = parent is null ? Array.Empty<string>() : [.. parent.ParentPath, parent.Name];
        // Checked before any write, so a name clash leaves both the database and the tree
        // untouched.
        if (IsNameTaken(parent?.Children ?? _targets, input.Name))
        {
            StatusText.Text = $"An item named '{input.Name}' already exists at this level.";
            return;
        }
        try
        {
            // With no credential named, the entry inherits from its ancestors. Naming one makes it
            // a shared credential.
            CredentialPolicy policy = input.CredentialName is null
                ? CredentialPolicy.Inherit : CredentialPolicy.SharedCredential;
            // With the database closed, the item is added to the tree in memory only.
            if (_keepass.IsOpen)
            {
                _keepass.UpsertTarget(parentPath, input.Name, kind, input.CredentialName, input.GatewayName,
                    input.OperatingSystem, kind == TargetKind.Cluster ? HostType.Cluster : HostType.Generic,
                    null, null, input.Name, policy);
            }
            // The credential is resolved once here: looked up by name when shared, otherwise taken
            // from the ancestors along parentPath.
            MonitoringTarget child = new(input.Name, input.Name, kind,
                credential: policy == CredentialPolicy.SharedCredential
                    ? _keepass.FindCredential(input.CredentialName) : ResolveInheritedCredential(parentPath),
                parentPath: parentPath, lastChanged: null, lastUpdated: null, operatingSystem: input.OperatingSystem,
                hostType: HostType.Generic,
                credentialPolicy: policy)
            {
                GatewayName = input.GatewayName, CredentialName = input.CredentialName
            };
            (parent?.Children ?? _targets).Add(child);
            // Discovery runs after the cluster is in the tree.
            if (child.IsCluster) { await DiscoverClusterChildrenAsync(child); }
            // If the upsert throws, nothing reaches the tree and the error is shown in the status
            // bar.
            await RefreshAsync();
        }
        catch (Exception ex) { StatusText.Text = $"Could not add target: {ex.Message}"; }
    }

    private async Task AddChildApplicationAsync()
    {
        MonitoringTarget? parent = SelectedTarget;
        string[]? parentPath = parent is null ? Array.Empty<string>() : [.. parent.ParentPath, parent.Name];
        parentPath ??= Array.Empty<string>();
        ObservableCollection<MonitoringTarget> siblings = parent?.Children ?? _targets;
        string newName = GetNewTargetName(siblings, "New application");
        // The address starts empty because the user picks the executable afterwards.
        MonitoringTarget child = new(newName, string.Empty, TargetKind.Host, credential: null,
            parentPath: parentPath, lastChanged: null, lastUpdated: null, operatingSystem: HostOperatingSystem.Other,
            hostType: HostType.Application, credentialPolicy: CredentialPolicy.Inherit) { CredentialPolicy = CredentialPolicy.Inherit };
        try
        {
            // The database write comes before the tree add, so a failed write leaves the tree
            // unchanged.
            if (_keepass.IsOpen)
            {
                _keepass.UpsertTarget(parentPath, newName, TargetKind.Host, null, null, HostOperatingSystem.Other,
                    HostType.Application, null, null, string.Empty, CredentialPolicy.Inherit,
                    null, null, null, null, null, null, false, false, null, false, string.Empty, string.Empty);
            }
            siblings.Add(child);
            // Selecting the new entry opens its properties so the user can finish filling them in.
            SelectTargetAndShowProperties(child);
            await RefreshAsync();
            StatusText.Text = $"Added application '{newName}'. Select its executable and save.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not add application: {ex.Message}";
        }
    }

    private async Task AddChildWebsiteAsync()
    {
        MonitoringTarget? parent = SelectedTarget;
        string[]? parentPath = parent is null ? Array.Empty<string>() : [.. parent.ParentPath, parent.Name];
        parentPath ??= Array.Empty<string>();
        ObservableCollection<MonitoringTarget> siblings = parent?.Children ?? _targets;
        string newName = GetNewTargetName(siblings, "New website");
        MonitoringTarget child = new(newName, string.Empty, TargetKind.Host, credential: null,
            parentPath: parentPath, lastChanged: null, lastUpdated: null, operatingSystem: HostOperatingSystem.Windows,
            hostType: HostType.Website, credentialPolicy: CredentialPolicy.Inherit) { CredentialPolicy = CredentialPolicy.Inherit };
        try
        {
            if (_keepass.IsOpen)
            {
                _keepass.UpsertTarget(parentPath, newName, TargetKind.Host, null, null, HostOperatingSystem.Other,
                    HostType.Website, null, null, string.Empty, CredentialPolicy.Inherit,
                    null, null, null, null, null, null, false, false, null, false);
            }
            siblings.Add(child);
            SelectTargetAndShowProperties(child);
            await RefreshAsync();
            StatusText.Text = $"Added website '{newName}'. Enter its URL and save.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not add website: {ex.Message}";
        }
    }

    private async Task AddChildHostAsync()
    {
        MonitoringTarget? parent = SelectedTarget;
        string[]? parentPath = parent is null ? Array.Empty<string>() : [.. parent.ParentPath, parent.Name];
        parentPath ??= Array.Empty<string>();
        ObservableCollection<MonitoringTarget> siblings = parent?.Children ?? _targets;
        string newHostName = GetNewHostName(siblings);
        // The generated host name also serves as the address until the user edits it.
        MonitoringTarget child = new(newHostName, newHostName, TargetKind.Host, credential: null,
            parentPath: parentPath, lastChanged: null, lastUpdated: null, operatingSystem: HostOperatingSystem.Windows,
            hostType: HostType.Generic, credentialPolicy: CredentialPolicy.Inherit) { CredentialPolicy = CredentialPolicy.Inherit };
        try
        {
            if (_keepass.IsOpen)
            {
                _keepass.UpsertTarget(parentPath, newHostName, TargetKind.Host, null, null, HostOperatingSystem.Windows,
                    HostType.Generic, null, null, newHostName, CredentialPolicy.Inherit);
            }
            siblings.Add(child);
            SelectTargetAndShowProperties(child);
            await RefreshAsync();
            StatusText.Text = $"Added '{newHostName}'. Enter the host properties and save.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not add host: {ex.Message}";
        }
    }
}
