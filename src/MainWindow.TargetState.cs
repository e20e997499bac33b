using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Renci.SshNet;
using LorneRo.Models;
using LorneRo.Services;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using WebViewControl = Microsoft.Web.WebView2.Wpf.WebView2;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Root nodes of the tree. They also serve as the sibling list when an add or lookup has no
    /// parent group.
    /// </summary>
    private readonly ObservableCollection<MonitoringTarget> _targets = [];
    private readonly ObservableCollection<MetricRow> _metricRows = [];
    private MonitoringTarget? _selectedTarget;
    /// <summary>
    /// IsOpen decides whether edits are also written to the database or kept only in memory.
    /// </summary>
    private readonly KeePassCredentialService _keepass = new();

}
