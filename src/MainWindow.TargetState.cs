/*
 * Holds the state the partial window class shares: the root target collection the tree handlers
 * edit, the metric rows, the current selection and the KeePass service.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using LorneRo.Models;
using LorneRo.Services;

namespace LorneRo;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<MonitoringTarget> _targets = [];
    private readonly ObservableCollection<MetricRow> _metricRows = [];
    private MonitoringTarget? _selectedTarget;
    private readonly KeePassCredentialService _keepass = new();

}
