/*
 * Declares two immutable positional records nested in MainWindow; being records, two instances
 * with equal field values compare equal.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorneRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Private, so only MainWindow code can create or read it.
    /// </summary>
    private sealed record GatewayInput(
        string Name,
        string HostName,
        int Port,
        string Description,
        string DefaultCredentialName,
        bool UseOverrideCredential);

    /// <summary>
    /// Public, so code outside the window can use it; every field is a string, so a numeric value
    /// must become text first.
    /// </summary>
    public sealed record MetricRow(string Name, string Value, string Description);

}
