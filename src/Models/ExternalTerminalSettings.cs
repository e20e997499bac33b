namespace LorneRo.Models;

/// <summary>
/// An external client program and its argument template. Blank values fall back to the built-in
/// client and its default arguments.
/// </summary>
public sealed class ExternalTerminalSettings
{
    public string ExecutablePath { get; set; } = string.Empty;

    public string ArgumentsTemplate { get; set; } = string.Empty;
}
