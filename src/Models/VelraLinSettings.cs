/*
 * Holds user-level application settings with defaults for pinging, history retention, backups,
 * update checks, folder and favorite state, external terminals, an editor and AI provider options.
 * It also holds a small type for saved terminal grids. NormalizeAiSettings must be called
 * explicitly to repair blank or unrecognized AI values; nothing else here runs it.
 */
namespace LorneRo.Models;

public sealed class VelraLinSettings
{
    public bool UseVmConnectForHyperVConsole { get; set; }

    public bool BackupOnExit { get; set; }

    public const string DefaultGeminiModel = "gemini-3.7-flash-lite";

    public void NormalizeAiSettings()
    {
        // Any provider string other than the one matched here, ignoring case, is reset to the
        // local default; a matched value keeps its original casing.
        if (!string.Equals(AiProvider, "Gemini", StringComparison.OrdinalIgnoreCase))
        {
            AiProvider = "Ollama";
        }

        // Blank endpoint and model values fall back to their defaults, and anything else is
        // trimmed.
        OllamaEndpoint = string.IsNullOrWhiteSpace(OllamaEndpoint) ? "http://localhost:11434" : OllamaEndpoint.Trim();
        OllamaModel = string.IsNullOrWhiteSpace(OllamaModel) ? "qwen2.5-coder:7b" : OllamaModel.Trim();
        // A blank model, or one equal to any of the three listed names ignoring case and
        // surrounding spaces, is replaced with DefaultGeminiModel; any other name is kept,
        // trimmed.
        CloudAiModel = string.IsNullOrWhiteSpace(CloudAiModel) || CloudAiModel.Trim().Equals("gemini-2.5-flash-lite", StringComparison.OrdinalIgnoreCase) || CloudAiModel.Trim().Equals("Gemini 2.5 Flash-Lite", StringComparison.OrdinalIgnoreCase) || CloudAiModel.Trim().Equals("gemini-2.0-flash-lite", StringComparison.OrdinalIgnoreCase) ? DefaultGeminiModel : CloudAiModel.Trim();
    }

    public bool PingMonitorEnabled { get; set; } = true;

    public int PingIntervalSeconds { get; set; } = 5;

    public int PingTimeoutMilliseconds { get; set; } = 1000;

    public int PingTtl { get; set; } = 128;

    public int HistoryRetentionDays { get; set; } = 3650;

    public int HistoryRawRetentionDays { get; set; } = 7;

    public int HistoryHourlyRetentionDays { get; set; } = 30;
    public string BackupDirectory { get; set; } = 
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelraLin", "Backups");
	public int UpdateCheckIntervalWeeks { get; set; } = 1;
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    /// <summary>
    /// The default dictionary compares keys ignoring case, so two paths differing only in letter
    /// case share one entry.
    /// </summary>
    public Dictionary<string, bool> FolderExpansionStates { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> FavoriteHostPaths { get; set; } = [];

    public List<FavoriteTerminalGrid> FavoriteTerminalGrids { get; set; } = [];
    public ExternalTerminalSettings Ssh { get; set; } = new();
    public ExternalTerminalSettings Telnet { get; set; } = new();
    public ExternalTerminalSettings Vnc { get; set; } = new();
    public string DefaultEditorPath { get; set; } = "notepad.exe";
    public string AiProvider { get; set; } = "Ollama";
    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string OllamaModel { get; set; } = "qwen2.5-coder:7b";
    public string CloudAiModel { get; set; } = DefaultGeminiModel;
}

public sealed class FavoriteTerminalGrid
{
    /// <summary>
    /// Each new grid gets a fresh GUID in "N" format, which is 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public List<string> HostPaths { get; set; } = [];
    /// <summary>
    /// Defaults to automatic layout with a 1 by 1 row and column count.
    /// </summary>
    public bool AutomaticLayout { get; set; } = true;
    public int LayoutRows { get; set; } = 1;
    public int LayoutColumns { get; set; } = 1;
}
