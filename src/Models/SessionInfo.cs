namespace LorneRo.Models;

/// <summary>
/// One logged-on session as the Sessions tab shows it; every field is display text.
/// </summary>
public sealed record SessionInfo(
    string UserName,
    string SessionName,
    string State,
    string Source,
    string LogonTime);
