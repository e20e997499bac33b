/*
 * Holds eleven login-form options in private fields, each exposed through a property whose setter
 * goes through the shared Set helper. Set ignores a write of an equal value, so reassigning it
 * raises no event; otherwise it stores the value, then raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorneRo.Models;

/// <summary>
/// Selectors that fill and submit a web console's login form. Every setter raises PropertyChanged,
/// so the profile window's bindings and its live preview follow each change.
/// </summary>
public sealed class WebLoginProfile : INotifyPropertyChanged
{
    private int _schemaVersion;
    /// <summary>
    /// Enabled starts true. The other fields start at zero, false or an empty string, so a new
    /// profile has no selectors filled.
    /// </summary>
    private bool _enabled = true;
    private string _usernameSelector = string.Empty;
    private string _passwordSelector = string.Empty;
    private string _realmSelector = string.Empty;
    private string _realmValue = string.Empty;
    private string _submitSelector = string.Empty;
    private string _successSelector = string.Empty;
    private bool _autoSubmit;
    private bool _acceptInvalidCertificate;
    private bool _allowCredentialsOverHttp;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int SchemaVersion { get => _schemaVersion; set => Set(ref _schemaVersion, value); }
    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public string UsernameSelector { get => _usernameSelector; set => Set(ref _usernameSelector, value); }
    public string PasswordSelector { get => _passwordSelector; set => Set(ref _passwordSelector, value); }
    public string RealmSelector { get => _realmSelector; set => Set(ref _realmSelector, value); }
    public string RealmValue { get => _realmValue; set => Set(ref _realmValue, value); }
    public string SubmitSelector { get => _submitSelector; set => Set(ref _submitSelector, value); }
    public string SuccessSelector { get => _successSelector; set => Set(ref _successSelector, value); }
    public bool AutoSubmit { get => _autoSubmit; set => Set(ref _autoSubmit, value); }
    public bool AcceptInvalidCertificate { get => _acceptInvalidCertificate; set => Set(ref _acceptInvalidCertificate, value); }
    public bool AllowCredentialsOverHttp { get => _allowCredentialsOverHttp; set => Set(ref _allowCredentialsOverHttp, value); }

    /// <summary>
    /// CallerMemberName fills propertyName with the calling property's name, so setting AutoSubmit
    /// raises the event for "AutoSubmit".
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Strings compare by value here, so an equal but separate string raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        // The field is stored before the event, so handlers that read the property see the new
        // value.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
