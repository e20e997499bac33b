/*
 * Runs a WPF settings dialog: it copies a settings object into its controls, lets the user edit
 * them, and writes checked values back. The constructor fills every control from the settings
 * passed in, and fills the Gemini key from the API key store. SaveClick checks the fields one by
 * one, and the first failure shows a message box and returns. Once the checks pass, it assigns the
 * values onto that same object, saves it through the settings service and the key store, and
 * closes with DialogResult true. Two refresh paths fill the model combos from the Gemini catalog
 * and a local Ollama tags endpoint, both through one shared HttpClient. While BackupNowClick runs,
 * the _backupRunning flag blocks Save, Cancel and closing the window.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using LorneRo.Services;

namespace LorneRo;

public partial class SettingsWindow : Window
{
    private readonly VelraLinSettingsService _settingsService;
    /// <summary>
    /// SaveClick assigns validated values onto this instance and then passes it to the settings
    /// service.
    /// </summary>
    private readonly LorneRo.Models.VelraLinSettings _settings;
    /// <summary>
    /// Static, so every dialog instance shares one client. A request that exceeds the 10-second
    /// timeout surfaces as TaskCanceledException, which both refresh methods catch.
    /// </summary>
    private static readonly HttpClient AiSettingsHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private const string GeminiModelsEndpoint = "https://generativelanguage.googleapis.com/v1beta/models";
    /// <summary>
    /// Set only while BackupNowClick awaits a backup. SaveClick, CancelClick and the Closing
    /// handler each do nothing, or cancel, while it is true.
    /// </summary>
    private bool _backupRunning;
    private readonly AiApiKeyStore _aiApiKeyStore = new AiApiKeyStore();

    public SettingsWindow(VelraLinSettingsService settingsService, LorneRo.Models.VelraLinSettings settings)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _settings = settings;

        SshExecutableBox.Text = settings.Ssh.ExecutablePath;
        SshArgumentsBox.Text = settings.Ssh.ArgumentsTemplate;
        TelnetExecutableBox.Text = settings.Telnet.ExecutablePath;
        TelnetArgumentsBox.Text = settings.Telnet.ArgumentsTemplate;
        VncExecutableBox.Text = settings.Vnc.ExecutablePath;
        VncArgumentsBox.Text = settings.Vnc.ArgumentsTemplate;
        DefaultEditorBox.Text = settings.DefaultEditorPath;
        UseVmConnectCheckBox.IsChecked = settings.UseVmConnectForHyperVConsole;
        PingMonitorCheckBox.IsChecked = settings.PingMonitorEnabled;
        PingIntervalBox.Text = settings.PingIntervalSeconds.ToString();
        PingTimeoutBox.Text = settings.PingTimeoutMilliseconds.ToString();
        PingTtlBox.Text = settings.PingTtl.ToString();
        HistoryRetentionBox.Text = settings.HistoryRetentionDays.ToString();
        HistoryRawRetentionBox.Text = settings.HistoryRawRetentionDays.ToString();
        HistoryHourlyRetentionBox.Text = settings.HistoryHourlyRetentionDays.ToString();
        UpdateCheckIntervalWeeksBox.Text = settings.UpdateCheckIntervalWeeks.ToString();
        BackupOnExitCheckBox.IsChecked = settings.BackupOnExit;
        // A blank saved directory shows the BackupService default, so saving afterwards stores
        // that default path explicitly.
        BackupDirectoryBox.Text = string.IsNullOrWhiteSpace(settings.BackupDirectory)
            ? BackupService.DefaultBackupDirectory
            : settings.BackupDirectory;
        SelectComboByTag(AiProviderCombo, settings.AiProvider);
        OllamaEndpointBox.Text = settings.OllamaEndpoint;
        OllamaModelCombo.Text = settings.OllamaModel;
        // The match uses IsSameGeminiModel against each item's Tag, or its Content when there is
        // no Tag. A saved "gemini-2.5-flash" therefore selects an item shown as "Gemini 2.5
        // Flash".
        GeminiModelCombo.SelectedItem = GeminiModelCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => IsSameGeminiModel(settings.CloudAiModel, item.Tag as string ?? item.Content?.ToString()));
        // No item matched, so the raw saved id goes into the combo's text and is kept when saving
        // via GetGeminiModelId.
        if (GeminiModelCombo.SelectedItem is null)
        {
            GeminiModelCombo.Text = settings.CloudAiModel;
        }
        GeminiApiKeyBox.Password = _aiApiKeyStore.Load();
        UpdateAiProviderPanels();
        // The catalog is fetched on load only when Gemini is the selected provider and a key is
        // present. Failures end up in the status text, not as exceptions.
        Loaded += async (_, _) =>
        {
            if ((AiProviderCombo.SelectedItem as ComboBoxItem)?.Tag as string == "Gemini" &&
                !string.IsNullOrWhiteSpace(GeminiApiKeyBox.Password))
            {
                await RefreshGeminiModelsAsync();
            }
        };
        // Closing is cancelled while a backup is in progress, so the window stays open until
        // BackupNowClick's finally block clears the flag.
        Closing += (_, e) =>
        {
            if (_backupRunning)
            {
                e.Cancel = true;
            }
        };
        var vmConnectPath = HyperVConsoleProcessService.FindVmConnect();
        VmConnectStatusText.Text = vmConnectPath is null
            ? "VMConnect not found on this PC; VelraLin console will be used."
            : "Detected: " + vmConnectPath;
    }

    /// <summary>
    /// The tag match ignores case. An unknown or null tag selects the first item instead of leaving
    /// the combo empty.
    /// </summary>
    private static void SelectComboByTag(ComboBox comboBox, string tag)
    {
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(item =>
            string.Equals(item.Tag as string, tag, StringComparison.OrdinalIgnoreCase));
        if (comboBox.SelectedItem is null)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    private void AiProviderChanged(object sender, SelectionChangedEventArgs e) => UpdateAiProviderPanels();

    /// <summary>
    /// Any tag other than "Ollama" or "Gemini", including no selection, collapses both panels.
    /// </summary>
    private void UpdateAiProviderPanels()
    {
        var provider = (AiProviderCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        OllamaSettingsPanel.Visibility = provider == "Ollama" ? Visibility.Visible : Visibility.Collapsed;
        GeminiSettingsPanel.Visibility = provider == "Gemini" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void RefreshGeminiModelsClick(object sender, RoutedEventArgs e)
    {
        await RefreshGeminiModelsAsync();
    }

    private async Task RefreshGeminiModelsAsync()
    {
        // A typed key takes priority. Otherwise the stored key is used, so refreshing works even
        // when the box was left blank.
        var apiKey = string.IsNullOrWhiteSpace(GeminiApiKeyBox.Password)
            ? _aiApiKeyStore.Load()
            : GeminiApiKeyBox.Password;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            GeminiModelStatusText.Text = "Enter a Google AI Studio API key to retrieve available Gemini models.";
            return;
        }

        // The button is disabled for the whole request so clicks cannot overlap, and the finally
        // block re-enables it on every path.
        RefreshGeminiModelsButton.IsEnabled = false;
        GeminiModelStatusText.Text = "Loading Gemini models from Google...";

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, GeminiModelsEndpoint);
            // The key travels in the x-goog-api-key header, not in the query string.
            request.Headers.TryAddWithoutValidation("x-goog-api-key", apiKey);
            using var response = await AiSettingsHttpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                // 401 and 403 get a key-specific message. Other failures report the numeric
                // status, for example "HTTP 500".
                GeminiModelStatusText.Text = response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    ? "Google rejected this API key. Check the key and try again."
                    : $"Could not retrieve Gemini models (HTTP {(int)response.StatusCode}).";
                return;
            }

            var payload = await response.Content.ReadFromJsonAsync<GeminiModelsResponse>();
            // Keeps only "models/gemini-" entries that list generateContent and strips the
            // "models/" prefix. It then removes case-insensitive duplicates, sorts by parsed
            // version (newest first) and then by name. A null payload or a null Models list gives
            // an empty array.
            var models = payload?.Models?
                .Where(model => model.Name.StartsWith("models/gemini-", StringComparison.OrdinalIgnoreCase) &&
                    model.SupportedGenerationMethods?.Any(method =>
                        string.Equals(method, "generateContent", StringComparison.OrdinalIgnoreCase)) == true)
                .Select(model => model.Name["models/".Length..])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(GetGeminiModelVersion)
                .ThenBy(model => model, StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? [];

            if (models.Length == 0)
            {
                GeminiModelStatusText.Text = "Google returned no Gemini models that support content generation.";
                return;
            }

            // The current id is read before Items.Clear, because clearing drops the selection it
            // would otherwise come from.
            var currentModel = GetGeminiModelId();
            GeminiModelCombo.Items.Clear();
            foreach (var model in models)
            {
                // The label is derived and the Tag keeps the exact id. For example,
                // "gemini-2.5-flash" is shown as "Gemini 2.5 flash" with Tag "gemini-2.5-flash".
                GeminiModelCombo.Items.Add(new ComboBoxItem
                {
                    Content = "Gemini " + model["gemini-".Length..].Replace('-', ' '),
                    Tag = model
                });
            }

            GeminiModelCombo.SelectedItem = GeminiModelCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => IsSameGeminiModel(currentModel, item.Tag as string));
            // The saved model is not in the list, so index 0 is chosen, which is the highest
            // version after the sort.
            if (GeminiModelCombo.SelectedItem is null)
            {
                GeminiModelCombo.SelectedIndex = 0;
            }
            GeminiModelStatusText.Text =
                $"Loaded {models.Length} available Gemini model(s). The newest listed model is selected if your saved model is unavailable.";
        }
        catch (HttpRequestException)
        {
            GeminiModelStatusText.Text = "Cannot reach Google's Gemini model catalog. Check your internet connection.";
        }
        catch (TaskCanceledException)
        {
            // This is also the exception the shared client raises when its 10-second timeout
            // elapses.
            GeminiModelStatusText.Text = "The Gemini model catalog request timed out. Try again.";
        }
        catch (System.Text.Json.JsonException)
        {
            GeminiModelStatusText.Text = "Google returned an unreadable Gemini model list. Try again later.";
        }
        finally
        {
            RefreshGeminiModelsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the selected item's Tag, or, when nothing is selected or the item has no string Tag,
    /// the typed text trimmed.
    /// </summary>
    private string GetGeminiModelId() =>
        (GeminiModelCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? GeminiModelCombo.Text.Trim();

    /// <summary>
    /// Both ids are reduced by ModelKey before comparing, so "gemini-2.5-flash" matches the
    /// display text "Gemini 2.5 Flash" (both become "gemini25flash"). A blank value on either side
    /// never matches.
    /// </summary>
    private static bool IsSameGeminiModel(string first, string? second) =>
        !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
        string.Equals(ModelKey(first), ModelKey(second), StringComparison.Ordinal);

    /// <summary>
    /// Drops every character outside ASCII letters and digits, then lowercases. "Gemini 2.5 Flash"
    /// becomes "gemini25flash".
    /// </summary>
    internal static string ModelKey(string value) =>
        Regex.Replace(value, @"[^A-Za-z0-9]", string.Empty).ToLowerInvariant();

    /// <summary>
    /// The pattern needs at least one dotted part. "gemini-2.5-flash" parses as 2.5, but
    /// "gemini-3-pro" does not match, so the empty group fails TryParse and gives 0.0, which sorts
    /// last.
    /// </summary>
    private static Version GetGeminiModelVersion(string model)
    {
        var match = Regex.Match(model, @"^gemini-(\d+(?:\.\d+)+)", RegexOptions.IgnoreCase);
        return Version.TryParse(match.Groups[1].Value, out var version) ? version : new Version(0, 0);
    }

    /// <summary>
    /// Filled by ReadFromJsonAsync, whose web defaults match property names without regard to case,
    /// so JSON "models" binds to Models.
    /// </summary>
    private sealed class GeminiModelsResponse
    {
        public List<GeminiModelInfo>? Models { get; set; }
    }

    private sealed class GeminiModelInfo
    {
        public string Name { get; set; } = string.Empty;
        public List<string>? SupportedGenerationMethods { get; set; }
    }

    private async void RefreshOllamaModelsClick(object sender, RoutedEventArgs e)
    {
        if (!Uri.TryCreate(OllamaEndpointBox.Text.Trim(), UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme != Uri.UriSchemeHttp || !baseUri.IsLoopback || !string.IsNullOrEmpty(baseUri.UserInfo))
        {
            OllamaModelStatusText.Text = "Use a local Ollama HTTP endpoint, such as http://localhost:11434.";
            return;
        }

        try
        {
            var uri = new Uri(baseUri, "/api/tags");
            using var response = await AiSettingsHttpClient.GetAsync(uri);
            if (!response.IsSuccessStatusCode)
            {
                OllamaModelStatusText.Text = $"Could not list Ollama models (HTTP {(int)response.StatusCode}). Check that Ollama is running.";
                return;
            }
            var payload = await response.Content.ReadFromJsonAsync<OllamaTagsResponse>();
            // Blank names are dropped and duplicates that differ only in case are removed, keeping
            // the first spelling.
            var models = payload?.Models?.Select(model => model.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray() ?? [];
            if (models.Length == 0)
            {
                OllamaModelStatusText.Text = "No local models found. Pull a model with Ollama, or type its model name above.";
                return;
            }

            // The typed model is captured before clearing. It is kept, with the installed list's
            // casing, when it is installed; otherwise the first listed model takes its place.
            var selectedModel = OllamaModelCombo.Text;
            OllamaModelCombo.Items.Clear();
            foreach (var name in models)
            {
                OllamaModelCombo.Items.Add(name);
            }
            OllamaModelCombo.Text = models.FirstOrDefault(model => string.Equals(model, selectedModel, StringComparison.OrdinalIgnoreCase)) ?? models[0];
            OllamaModelStatusText.Text = $"Found {models.Length} installed model(s).";
        }
        catch (HttpRequestException)
        {
            OllamaModelStatusText.Text = "Cannot access local AI. Check if Ollama is running at the configured endpoint.";
        }
        catch (TaskCanceledException)
        {
            OllamaModelStatusText.Text = "Ollama model list request timed out. Check that Ollama is running.";
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException)
        {
            // InvalidOperationException: a content type whose character set can't be read.
            OllamaModelStatusText.Text = "The endpoint's model list could not be read. Check that it is Ollama.";
        }
    }

    private sealed class OllamaTagsResponse
    {
        public List<OllamaModelInfo>? Models { get; set; }
    }

    private sealed class OllamaModelInfo
    {
        public string Name { get; set; } = string.Empty;
    }

    private void BrowseSshClick(object sender, RoutedEventArgs e)
    {
        SshExecutableBox.Text = BrowseForExecutable(SshExecutableBox.Text);
    }

    private void BrowseTelnetClick(object sender, RoutedEventArgs e)
    {
        TelnetExecutableBox.Text = BrowseForExecutable(TelnetExecutableBox.Text);
    }

    private void BrowseVncClick(object sender, RoutedEventArgs e)
    {
        VncExecutableBox.Text = BrowseForExecutable(VncExecutableBox.Text);
    }

    private void BrowseEditorClick(object sender, RoutedEventArgs e)
    {
        DefaultEditorBox.Text = BrowseForExecutable(DefaultEditorBox.Text);
    }

    /// <summary>
    /// Starts the dialog at the current path. Cancelling returns that path unchanged, so the box is
    /// never emptied.
    /// </summary>
    private static string BrowseForExecutable(string currentPath)
    {
        var dialog = new OpenFileDialog()
        {
            Title = "Select application",
            Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
            FileName = currentPath
        };

        return dialog.ShowDialog() == true ? dialog.FileName : currentPath;
    }

    /// <summary>
    /// The checks run in a fixed order and each failure returns before anything is saved. The
    /// Ollama endpoint and Gemini model checks apply whichever provider is selected.
    /// </summary>
    private void SaveClick(object sender, RoutedEventArgs e)
    {
        if (_backupRunning)
        {
            return;
        }

        // With no provider item selected, "Ollama" is stored.
        var provider = (AiProviderCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Ollama";
        if (!Uri.TryCreate(OllamaEndpointBox.Text.Trim(), UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback || !string.IsNullOrEmpty(endpoint.UserInfo))
        {
            MessageBox.Show(this, "Ollama endpoint must be a local HTTP address, such as http://localhost:11434.",
                "Invalid AI settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (GeminiModelCombo.SelectedItem is null && string.IsNullOrWhiteSpace(GeminiModelCombo.Text))
        {
            MessageBox.Show(this, "Choose a Gemini model.",
                "Invalid AI settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A blank key box is accepted for Gemini when the key store already holds a key.
        if (provider == "Gemini" && string.IsNullOrWhiteSpace(GeminiApiKeyBox.Password) && string.IsNullOrWhiteSpace(_aiApiKeyStore.Load()))
        {
            MessageBox.Show(this, "Enter a Google AI Studio API key before selecting Gemini.",
                "Missing API key", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string backupDirectory;
        try
        {
            // The path returned here is the one stored. Only the three listed exception types
            // become a warning; any other exception propagates.
            backupDirectory = BackupService.ValidateDirectory(BackupDirectoryBox.Text.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            MessageBox.Show(this, ex.Message, "Invalid backup folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The checks short-circuit, so a bad interval stops before the timeout and TTL boxes are
        // parsed. Valid values are, for example, 5 seconds, 1000 ms and TTL 64.
        if (!int.TryParse(PingIntervalBox.Text, out var pingInterval) || pingInterval is < 1 or > 3600
            || !int.TryParse(PingTimeoutBox.Text, out var pingTimeout) || pingTimeout is < 100 or > 60000
            || !int.TryParse(PingTtlBox.Text, out var pingTtl) || pingTtl is < 1 or > 255)
        {
            MessageBox.Show(this, "Enter an interval from 1 to 3600 seconds, a reply timeout from 100 to 60000 ms, and an IP TTL from 1 to 255 hops.",
                "Invalid ping settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(HistoryRetentionBox.Text, out var historyRetention) || historyRetention is < 1 or > 3650)
        {
            MessageBox.Show(this, "Enter history retention from 1 to 3650 days.",
                "Invalid history settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The hourly threshold may not be below raw retention. Raw 7 with hourly 30 passes; raw 30
        // with hourly 7 is rejected.
        if (!int.TryParse(HistoryRawRetentionBox.Text, out var rawRetention) || rawRetention is < 1 or > 3650
            || !int.TryParse(HistoryHourlyRetentionBox.Text, out var hourlyRetention) || hourlyRetention is < 1 or > 3650
            || hourlyRetention < rawRetention)
        {
            MessageBox.Show(this, "Enter raw retention from 1 to 3650 days and an hourly-to-daily threshold from the raw retention value to 3650 days.",
                "Invalid history settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(UpdateCheckIntervalWeeksBox.Text, out var updateCheckIntervalWeeks)
            || updateCheckIntervalWeeks is < 1 or > 52)
        {
            MessageBox.Show(this, "Enter an update-check interval from 1 to 52 weeks.",
                "Invalid update settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _settings.HistoryRetentionDays = historyRetention;
        _settings.HistoryRawRetentionDays = rawRetention;
        _settings.HistoryHourlyRetentionDays = hourlyRetention;
        _settings.UpdateCheckIntervalWeeks = updateCheckIntervalWeeks;
        _settings.BackupOnExit = BackupOnExitCheckBox.IsChecked == true;
        _settings.BackupDirectory = backupDirectory;
        _settings.PingMonitorEnabled = PingMonitorCheckBox.IsChecked == true;
        _settings.PingIntervalSeconds = pingInterval;
        _settings.PingTimeoutMilliseconds = pingTimeout;
        _settings.PingTtl = pingTtl;
        _settings.Ssh.ExecutablePath = SshExecutableBox.Text.Trim();
        _settings.Ssh.ArgumentsTemplate = SshArgumentsBox.Text.Trim();
        _settings.Telnet.ExecutablePath = TelnetExecutableBox.Text.Trim();
        _settings.Telnet.ArgumentsTemplate = TelnetArgumentsBox.Text.Trim();
        _settings.Vnc.ExecutablePath = VncExecutableBox.Text.Trim();
        _settings.Vnc.ArgumentsTemplate = VncArgumentsBox.Text.Trim();
        // A blank editor path is stored as "notepad.exe".
        _settings.DefaultEditorPath = string.IsNullOrWhiteSpace(DefaultEditorBox.Text)
            ? "notepad.exe"
            : DefaultEditorBox.Text.Trim();
        _settings.UseVmConnectForHyperVConsole = UseVmConnectCheckBox.IsChecked == true;
        _settings.AiProvider = provider;
        _settings.OllamaEndpoint = OllamaEndpointBox.Text.Trim();
        _settings.OllamaModel = OllamaModelCombo.Text.Trim();
        _settings.CloudAiModel = GetGeminiModelId();
        // A blank Ollama model stops here, before the settings service and the key store are
        // written.
        if (string.IsNullOrWhiteSpace(_settings.OllamaModel))
        {
            MessageBox.Show(this, "Choose or enter an installed Ollama model.",
                "Invalid AI settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _settingsService.Save(_settings);
        // The key box content goes to the key store after the settings are saved, whichever
        // provider is selected.
        _aiApiKeyStore.Save(GeminiApiKeyBox.Password);
        // Setting DialogResult closes the modal dialog and reports true to the caller of
        // ShowDialog.
        DialogResult = true;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        // Cancel is ignored while a backup is running, matching the Closing handler.
        if (_backupRunning)
        {
            return;
        }

        DialogResult = false;
    }

    private void BrowseBackupClick(object sender, RoutedEventArgs e)
    {
        // Only fills the text box. The folder is checked and stored only when Save succeeds.
        var dialog = new OpenFolderDialog { Title = "Select VelraLin backup folder" };
        if (dialog.ShowDialog(this) == true)
        {
            BackupDirectoryBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// The backup uses the folder text exactly as typed, without the ValidateDirectory check that
    /// SaveClick applies. The flag is set before the first await so that a repeated click returns
    /// early.
    /// </summary>
    private async void BackupNowClick(object sender, RoutedEventArgs e)
    {
        if (_backupRunning)
        {
            return;
        }

        _backupRunning = true;
        BackupNowButton.IsEnabled = false;
        BackupStatusText.Text = "Creating backup... Please wait before closing Settings.";
        try
        {
            var service = new BackupService(null);
            var result = await service.CreateAsync(BackupDirectoryBox.Text.Trim());
            // Shows the archive path and appends a warning line that names any missing files.
            BackupStatusText.Text = $"Backup saved: {result.ArchivePath}" +
                (result.MissingFiles.Count == 0 ? string.Empty : "\nWarning — missing files: " + string.Join(", ", result.MissingFiles));
        }
        catch (Exception ex)
        {
            // Any exception is reported in the status text instead of propagating out of this
            // async void handler.
            BackupStatusText.Text = "Backup failed: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so that Save, Cancel and closing work again after a failure as
            // well as after success.
            _backupRunning = false;
            BackupNowButton.IsEnabled = true;
        }
    }
}
