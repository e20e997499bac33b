/*
 * Dialog that edits a copy of a web login profile while a live preview page reflects it, and can
 * ask an AI model for CSS selectors. Each profile change is pushed to the preview. The analyze
 * handler captures form metadata from the preview and sends it to either a loopback Ollama server
 * or Gemini, depending on settings. It then parses the model's JSON text and overwrites the
 * selector fields. Save stamps the schema version and sets DialogResult; closing detaches and
 * disposes the preview.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorneRo.Controls;
using LorneRo.Models;

namespace LorneRo;

public partial class WebLoginProfileWindow : Window
{
    private readonly WebConsoleControl _preview;
    private readonly VelraLinSettings _settings;
    private readonly string _geminiApiKey;
    /// <summary>
    /// One static client serves both providers. Its 90-second timeout is longer than the 75-second
    /// token used per analysis, so the token normally ends a slow call first.
    /// </summary>
    private static readonly HttpClient AiClient = new() { Timeout = TimeSpan.FromSeconds(90) };
    private const string SelectorSystemPrompt = "Suggest CSS selectors for a web login form using only the provided metadata. Return JSON with usernameSelector, passwordSelector, realmSelector, realmValue, submitSelector, successSelector, and rationale. Selectors must be concise CSS selectors. Never invent a password, username, or form field values. Do not suggest auto-submit. If uncertain, return empty selectors.";

    public WebLoginProfileWindow(string host, Uri uri, WebLoginProfile? profile, TargetCredential? credential, VelraLinSettings settings)
    {
        _settings = settings;
        _geminiApiKey = new LorneRo.Services.AiApiKeyStore().Load();
        // The JSON round trip gives the dialog its own copy, so edits never touch the object the
        // caller passed in.
        Profile = profile is null ? new WebLoginProfile() : System.Text.Json.JsonSerializer.Deserialize<WebLoginProfile>(System.Text.Json.JsonSerializer.Serialize(profile)) ?? new WebLoginProfile();
        InitializeComponent();
        DataContext = Profile;
        // The provider match is case-insensitive, and any value other than "Gemini" means Ollama.
        // The analysis handler uses the same test.
        bool cloud = string.Equals(settings.AiProvider, "Gemini", StringComparison.OrdinalIgnoreCase);
        AiModelText.Text = cloud ? "Cloud model (Google Gemini)" : "Local Ollama model";
        AiModelBox.Text = cloud ? settings.CloudAiModel : settings.OllamaModel;
        AiProviderSummaryText.Text = cloud
            ? "Google Gemini cloud mode is selected. Free-tier quotas and model availability can change."
            : $"Local Ollama at {settings.OllamaEndpoint}. No login data is sent to a cloud AI provider.";
        _preview = new WebConsoleControl(host, uri.Port, uri.Scheme == Uri.UriSchemeHttps, Profile, credential);
        _preview.StatusChanged += (_, message) => StatusText.Text = message;
        PreviewBrowserHost.Content = _preview;
        // Each change event re-sends the whole profile to the preview.
        Profile.PropertyChanged += (_, _) => _preview.SetProfile(Profile);
        // Navigation failures are shown as status text instead of escaping the async lambda.
        Loaded += async (_, _) =>
        {
            try { await _preview.NavigateAsync(uri); }
            catch (Exception ex) { StatusText.Text = ex.GetBaseException().Message; }
        };
    }

    public WebLoginProfile Profile { get; }

    /// <summary>
    /// Every field defaults to empty, so a field the model leaves out stays empty.
    /// </summary>
    private sealed class ProfileSuggestion
    {
        public string UsernameSelector { get; set; } = string.Empty;
        public string PasswordSelector { get; set; } = string.Empty;
        public string RealmSelector { get; set; } = string.Empty;
        public string RealmValue { get; set; } = string.Empty;
        public string SubmitSelector { get; set; } = string.Empty;
        public string SuccessSelector { get; set; } = string.Empty;
        public string Rationale { get; set; } = string.Empty;
    }


    private void CertificatePolicyChanged(object sender, RoutedEventArgs e) { }
    /// <summary>
    /// The first try covers metadata capture and the request, where a timeout gets its own message;
    /// the second covers reading the reply. The handler only fills in fields and does not close the
    /// dialog; the user still reviews the result and presses Save.
    /// </summary>
    private async void AnalyzePageClick(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Asking the selected AI provider to analyze sanitized page structure…";
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(75)); HttpResponseMessage response;
        try
        {
            var metadata = await _preview.CaptureLoginFormMetadataAsync();
            response = string.Equals(_settings.AiProvider, "Gemini", StringComparison.OrdinalIgnoreCase)
                ? await CallGeminiAsync(metadata, timeout.Token)
                : await CallOllamaAsync(metadata, timeout.Token);
        }
        catch (OperationCanceledException) { StatusText.Text = "AI analysis timed out."; return; }
        catch (Exception ex) { StatusText.Text = ex.GetBaseException().Message; return; }
        // A reply that isn't the JSON shape asked for is reported, not thrown out of the handler.
        try
        {
            using (response)
            {
                if (!response.IsSuccessStatusCode) { StatusText.Text = "AI analysis failed. Review the selected model, account/quota, and endpoint."; return; }
                await using var stream = await response.Content.ReadAsStreamAsync();
                using var document = await JsonDocument.ParseAsync(stream);
                // A top-level error object is reported with its message when one is present.
                if (document.RootElement.TryGetProperty("error", out var error))
                {
                    StatusText.Text = error.TryGetProperty("message", out var message) ? "AI analysis failed: " + message.GetString() : "AI analysis failed.";
                    return;
                }
                // Gemini's text comes from the first part of the first candidate, and Ollama's
                // from message.content. A missing property throws KeyNotFoundException, and an
                // empty array throws IndexOutOfRangeException; both are caught below.
                string? text = string.Equals(_settings.AiProvider, "Gemini", StringComparison.OrdinalIgnoreCase)
                    ? document.RootElement.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString()
                    : document.RootElement.TryGetProperty("message", out var msg) ? msg.GetProperty("content").GetString() : null;
                if (string.IsNullOrWhiteSpace(text)) { StatusText.Text = "The AI response did not contain selector suggestions."; return; }
                // Web defaults make property names case-insensitive, so usernameSelector maps to
                // UsernameSelector.
                var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.AllowReadingFromString };
                var suggestion = System.Text.Json.JsonSerializer.Deserialize<ProfileSuggestion>(text, options);
                if (suggestion is null) { StatusText.Text = "No valid selector suggestions were returned."; return; }
                // A JSON null replaces the empty initializer with null, hence the ?? fallback.
                // Trim strips padding from the model's output.
                Profile.UsernameSelector = suggestion.UsernameSelector?.Trim() ?? string.Empty;
                Profile.PasswordSelector = suggestion.PasswordSelector?.Trim() ?? string.Empty;
                Profile.RealmSelector = suggestion.RealmSelector?.Trim() ?? string.Empty;
                Profile.RealmValue = suggestion.RealmValue?.Trim() ?? string.Empty;
                Profile.SubmitSelector = suggestion.SubmitSelector?.Trim() ?? string.Empty;
                Profile.SuccessSelector = suggestion.SuccessSelector?.Trim() ?? string.Empty;
                StatusText.Text = $"{_settings.AiProvider} AI suggestion loaded — review it before saving. {suggestion.Rationale}";
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException or IOException or HttpRequestException)
        {
            StatusText.Text = "The AI response could not be read: " + ex.Message;
        }
    }

    private Task<HttpResponseMessage> CallOllamaAsync(string metadata, CancellationToken cancellationToken)
    {
        var endpoint = new Uri(_settings.OllamaEndpoint.Trim());
        if (endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback || !string.IsNullOrEmpty(endpoint.UserInfo)) throw new InvalidOperationException("Ollama endpoint must be local HTTP, such as http://localhost:11434.");
        return AiClient.PostAsJsonAsync(new Uri(endpoint, "/api/chat"), new { model = _settings.OllamaModel, stream = false, format = "json", messages = new[] { new { role = "system", content = SelectorSystemPrompt }, new { role = "user", content = metadata } } }, cancellationToken);
    }

    /// <summary>
    /// The model name is escaped as a single path segment. The API key travels in the
    /// x-goog-api-key header, not the query string. responseMimeType asks for JSON text, which the
    /// handler then deserializes.
    /// </summary>
    private Task<HttpResponseMessage> CallGeminiAsync(string metadata, CancellationToken cancellationToken)
    {
        string model = Uri.EscapeDataString(_settings.CloudAiModel);
        var uri = new Uri($"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent");
        var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.Add("x-goog-api-key", _geminiApiKey);
        request.Content = JsonContent.Create(new { systemInstruction = new { parts = new[] { new { text = SelectorSystemPrompt } } }, contents = new[] { new { parts = new[] { new { text = metadata } } } }, generationConfig = new { responseMimeType = "application/json" } });
        return AiClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// SchemaVersion is set to 1 on every save, whatever the loaded profile held.
    /// </summary>
    private void SaveClick(object sender, RoutedEventArgs e) { Profile.SchemaVersion = 1; DialogResult = true; }
    /// <summary>
    /// The preview belongs to this dialog, so it is removed from its host and disposed when the
    /// window closes.
    /// </summary>
    protected override void OnClosed(EventArgs e) { PreviewBrowserHost.Content = null; _preview.Dispose(); base.OnClosed(e); }
}
