/*
 * Hosts a WebView2 browser tied to one origin (scheme, host and port), with a back/forward/reload
 * bar, a read-only URL box and a status line. The constructor fixes the expected origin, and
 * NavigateAsync rejects other URLs. On first use it creates a browser profile per origin and hooks
 * the certificate and Basic-auth handlers, which act only for that origin. Each successful
 * navigation leads to TryAutoLoginAsync, which injects a script that fills credentials from the
 * login profile. Messages go through SetStatus to both the status line and StatusChanged.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LorneRo.Models;

namespace LorneRo.Controls;

public sealed class WebConsoleControl : UserControl, IDisposable
{
    private readonly WebView2 _webView = new();
    private readonly TextBox _currentUrlTextBox = new()
    {
        IsReadOnly = true,
        Margin = new Thickness(6, 3, 6, 3),
        Padding = new Thickness(4, 2, 4, 2),
        VerticalContentAlignment = VerticalAlignment.Center,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    private readonly TextBlock _statusText = new() { Margin = new Thickness(8, 3, 8, 3), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// The host, port and scheme together form the origin that IsExpectedOrigin compares against.
    /// </summary>
    private readonly string _expectedHost;
    private readonly int _expectedPort;
    private readonly string _expectedScheme;
    private WebLoginProfile? _profile;
    private readonly TargetCredential? _credential;
    private bool _initialized;
    /// <summary>
    /// Set only after the login script ran without an exception, and cleared by SetProfile.
    /// </summary>
    private bool _loginAttempted;
    private bool _disposed;
    /// <summary>
    /// Prevents a second script run when another navigation completes while one is still awaiting.
    /// </summary>
    private bool _autoLoginRunning;
    private bool _httpCredentialWarningShown;
    /// <summary>
    /// Non-null only when the host argument is a full http(s) URL, which makes NavigateAsync
    /// require that exact URL.
    /// </summary>
    private Uri? _expectedUri;
    /// <summary>
    /// Web defaults use camelCase naming, matching the property names the injected script reads.
    /// </summary>
    private static readonly JsonSerializerOptions WebJsonOptions = new(JsonSerializerDefaults.Web);

    public event EventHandler<string>? StatusChanged;

    public WebConsoleControl(string host, int port, bool useHttps, WebLoginProfile? profile, TargetCredential? credential)
    {
        if (Uri.TryCreate(host, UriKind.Absolute, out var configuredUri) &&
            (configuredUri.Scheme == Uri.UriSchemeHttp || configuredUri.Scheme == Uri.UriSchemeHttps))
        {
            _expectedUri = configuredUri;
            // IdnHost yields the ASCII (punycode) form, and trimming the trailing dot makes
            // "host." equal "host".
            _expectedHost = configuredUri.IdnHost.TrimEnd('.');
            _expectedPort = configuredUri.Port;
            _expectedScheme = configuredUri.Scheme;
        }
        else
        {
            // A bare host name is normalised through UriBuilder, and the scheme and port come from
            // the arguments. A host the builder cannot parse makes the constructor throw.
            _expectedHost = new UriBuilder(Uri.UriSchemeHttps, host).Uri.IdnHost.TrimEnd('.');
            _expectedPort = port;
            _expectedScheme = useHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        }
        _profile = profile;
        _credential = credential;

        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var back = new Button { Content = "Back", Margin = new Thickness(3), Padding = new Thickness(8, 2, 8, 2) };
        // The buttons do nothing until the browser has been initialised, because CoreWebView2 is
        // null before then.
        back.Click += (_, _) => { if (_webView.CoreWebView2?.CanGoBack == true) _webView.CoreWebView2.GoBack(); };
        var forward = new Button { Content = "Forward", Margin = new Thickness(3), Padding = new Thickness(8, 2, 8, 2) };
        forward.Click += (_, _) => { if (_webView.CoreWebView2?.CanGoForward == true) _webView.CoreWebView2.GoForward(); };
        var reload = new Button { Content = "Reload", Margin = new Thickness(3), Padding = new Thickness(8, 2, 8, 2) };
        reload.Click += (_, _) => _webView.CoreWebView2?.Reload();
        header.Children.Add(back);
        header.Children.Add(forward);
        header.Children.Add(reload);

        var topPanel = new DockPanel();
        // The status line docks bottom and the buttons dock top, and the URL box, added last,
        // fills the remaining space.
        DockPanel.SetDock(_statusText, Dock.Bottom);
        topPanel.Children.Add(_statusText);
        DockPanel.SetDock(header, Dock.Top);
        topPanel.Children.Add(header);
        topPanel.Children.Add(_currentUrlTextBox);

        var panel = new DockPanel();
        DockPanel.SetDock(topPanel, Dock.Top);
        panel.Children.Add(topPanel);
        // Added last, the browser fills everything below the top panel.
        panel.Children.Add(_webView);
        Content = panel;
        Background = Brushes.White;
        _webView.NavigationCompleted += WebViewNavigationCompleted;
    }

    public async Task NavigateAsync(Uri uri)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_expectedUri is not null)
        {
            // The comparison ignores case but covers the whole URL, so path and query must match
            // too.
            if (!string.Equals(uri.AbsoluteUri, _expectedUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The web console URL must match the full URL configured for this Website node.");
        }
        else if (!IsExpectedOrigin(uri))
        {
            throw new InvalidOperationException("The web console URL must match this host's configured scheme, host, and port.");
        }
        _currentUrlTextBox.Text = uri.AbsoluteUri;
        if (!_initialized)
        {
            SetStatus("Starting embedded browser...");
            try
            {
                // Keep browser storage separate for each configured scheme, host, and port.
                var origin = $"{_expectedScheme}://{_expectedHost}:{_expectedPort}";
                var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(origin));
                var originHash = Convert.ToHexString(hashBytes);
                var profileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "VelraLin", "WebView2", originHash);
                Directory.CreateDirectory(profileFolder);
                var env = await CoreWebView2Environment.CreateAsync(null, profileFolder);
                await _webView.EnsureCoreWebView2Async(env);
                // The control may be disposed during the awaits, in which case no handlers are
                // attached.
                if (_disposed) return;
                var core = _webView.CoreWebView2;
                core.ServerCertificateErrorDetected += ServerCertificateErrorDetected;
                core.BasicAuthenticationRequested += BasicAuthenticationRequested;
                // Keeps the URL box in step with in-page navigation and redirects.
                core.SourceChanged += (_, _) => _currentUrlTextBox.Text = core.Source ?? string.Empty;
                // Set only after the handlers are attached, so after a failure the next call
                // repeats initialisation.
                _initialized = true;
            }
            catch (Exception ex)
            {
                SetStatus("Browser initialization failed: " + ex.GetBaseException().Message);
                throw;
            }
        }
        SetStatus("Loading page...");
        // Setting Source starts the load, and WebViewNavigationCompleted continues from there.
        _webView.Source = uri;
    }

    public void SetProfile(WebLoginProfile? profile)
    {
        _profile = profile;
        // Clearing the flag lets the new profile try auto-login on the next completed navigation.
        _loginAttempted = false;
    }

    public async Task<string> CaptureLoginFormMetadataAsync()
    {
        if (!_initialized || _webView.CoreWebView2 is null)
            throw new InvalidOperationException("Open the host login page before analyzing it.");
        // Collects at most 80 form controls with each field clipped to a fixed length, and returns
        // them as a JSON string.
        const string script = """
JSON.stringify({
    title: document.title || '',
    elements: Array.from(document.querySelectorAll('input, select, button, [role="button"]')).slice(0, 80).map(element => {
        const labels = element.labels ? Array.from(element.labels).map(label => label.innerText.trim()).filter(Boolean) : [];
        const parentLabel = element.closest('label')?.innerText?.trim() || '';
        return {
            tag: element.tagName.toLowerCase(),
            type: (element.getAttribute('type') || '').slice(0, 40),
            id: (element.id || '').slice(0, 100),
            name: (element.getAttribute('name') || '').slice(0, 100),
            placeholder: (element.getAttribute('placeholder') || '').slice(0, 100),
            ariaLabel: (element.getAttribute('aria-label') || '').slice(0, 100),
            autocomplete: (element.getAttribute('autocomplete') || '').slice(0, 40),
            labels: labels.concat(parentLabel ? [parentLabel] : []).slice(0, 4),
            text: (element.tagName.toLowerCase() === 'button' || element.getAttribute('role') === 'button' ? element.innerText || '' : '').slice(0, 100)
        };
    })
})
""";
        var json = await _webView.CoreWebView2.ExecuteScriptAsync(script);
        // ExecuteScriptAsync returns the script result JSON-encoded, so one deserialisation yields
        // the inner JSON text, or "{}" for a null result.
        return JsonSerializer.Deserialize<string>(json) ?? "{}";
    }

    private void ServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // The error is allowed only when the profile opts in and the request is for the expected
        // origin. Otherwise the default action stays in place.
        if (_profile?.AcceptInvalidCertificate != true ||
            !Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var uri) ||
            !IsExpectedOrigin(uri))
            return;
        // This remains a per-control opt-in for this host's custom WebView2 session.
        e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
    }

    private void BasicAuthenticationRequested(object? sender, CoreWebView2BasicAuthenticationRequestedEventArgs e)
    {
        // Without a credential, or for another origin, the response is left untouched.
        if (_credential is null ||
            !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
            !IsExpectedOrigin(uri))
            return;
        // Over HTTP the credentials are withheld unless the profile allows it, and the warning is
        // shown once per control.
        if (uri.Scheme == Uri.UriSchemeHttp && _profile?.AllowCredentialsOverHttp != true)
        {
            if (!_httpCredentialWarningShown)
            {
                _httpCredentialWarningShown = true;
                SetStatus("HTTP Basic authentication credentials were not sent because HTTP is unencrypted. Enable HTTP credential use in this host's profile if you accept the risk.");
            }
            return;
        }
        e.Response.UserName = _credential.UserName;
        e.Response.Password = _credential.GetPlainText();
    }
    /// <summary>
    /// Runs after every navigation. Failures in TryAutoLoginAsync's script call are caught there.
    /// </summary>
    private async void WebViewNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            var failure = $"Page load failed: {e.WebErrorStatus}.";
            // The hint is added only for an invalid certificate on the expected origin while the
            // option is off.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.CertificateIsInvalid &&
                Uri.TryCreate(_webView.Source?.ToString(), UriKind.Absolute, out var uri) &&
                _profile?.AcceptInvalidCertificate != true && IsExpectedOrigin(uri))
                failure += " Enable this host's explicit invalid-certificate option only if you trust this device and network.";
            SetStatus(failure);
            return;
        }
        SetStatus("Page loaded.");
        await TryAutoLoginAsync();
    }

    private async Task TryAutoLoginAsync()
    {
        // Auto-login runs only once per profile, never concurrently, only when the profile is
        // enabled, and only on a page of the expected origin.
        if (_loginAttempted || _autoLoginRunning || _profile?.Enabled != true || _webView.CoreWebView2 is null ||
            !Uri.TryCreate(_webView.Source?.ToString(), UriKind.Absolute, out var sourceUri) ||
            !IsExpectedOrigin(sourceUri))
            return;
        // Credentials are not filled into plain-HTTP pages unless the profile allows it.
        if (sourceUri.Scheme == Uri.UriSchemeHttp && !_profile.AllowCredentialsOverHttp)
        {
            SetStatus("Auto-fill disabled over HTTP. Enable it in this host's profile if you accept the risk.");
            return;
        }
        if (_credential is null)
        {
            SetStatus("No KeePass credentials are available for this host.");
            return;
        }
        // Cleared in the finally below once the script has finished or failed.
        _autoLoginRunning = true;
        var profileJson = JsonSerializer.Serialize(new
        {
            usernameSelector = _profile.UsernameSelector,
            passwordSelector = _profile.PasswordSelector,
            submitSelector = _profile.SubmitSelector,
            realmSelector = _profile.RealmSelector,
            realmValue = _profile.RealmValue,
            autoSubmit = _profile.AutoSubmit
        }, WebJsonOptions);
        // Serialising to JSON escapes quotes and control characters before the values are embedded
        // in the script text.
        var credentialsJson = JsonSerializer.Serialize(new
        {
            userName = _credential.UserName,
            password = _credential.GetPlainText()
        }, WebJsonOptions);
        // This script embeds the selected profile and KeePass-derived credentials into the page.
        var script = $$"""
(() => {
    const profile = {{profileJson}};
    const credentials = {{credentialsJson}};
    const find = selector => {
        if (!selector) return null;
        try { return document.querySelector(selector); } catch { return null; }
    };
    const isVisible = element => !!element
        && element.getClientRects().length > 0
        && getComputedStyle(element).visibility !== 'hidden'
        && getComputedStyle(element).display !== 'none';
    const buttonText = element => (element.innerText
        || element.value
        || element.getAttribute('aria-label')
        || element.querySelector('.x-btn-inner, .x-btn-icon-el')?.textContent
        || '').replace(/\s+/g, ' ').trim();
    const resolveSubmit = selector => {
        let element = find(selector);
        if (element && !element.matches('button, input[type="submit"], input[type="button"], [role="button"], .x-btn')) {
            element = element.closest('.x-btn, button, input[type="submit"], input[type="button"], [role="button"]')
                || element.querySelector('.x-btn, button, input[type="submit"], input[type="button"], [role="button"]');
        }
        if (isVisible(element)) return element;
        return Array.from(document.querySelectorAll('button, input[type="submit"], input[type="button"], [role="button"], .x-btn, .x-btn-inner'))
            .filter(isVisible)
            .find(candidate => /^(log\s*in|sign\s*in)$/i.test(buttonText(candidate)))
            ?.closest('.x-btn, button, input[type="submit"], input[type="button"], [role="button"]')
            || Array.from(document.querySelectorAll('button, input[type="submit"], input[type="button"], [role="button"], .x-btn'))
                .filter(isVisible)
                .find(candidate => /^(log\s*in|sign\s*in)$/i.test(buttonText(candidate)));
    };
    const setValue = (element, value) => {
        element.focus();
        const valueSetter = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(element), 'value')?.set;
        if (valueSetter) valueSetter.call(element, value);
        else element.value = value;
        element.dispatchEvent(new Event('input', { bubbles: true }));
        element.dispatchEvent(new Event('change', { bubbles: true }));
    };
    const username = find(profile.usernameSelector);
    const password = find(profile.passwordSelector);
    if (!username || !password) return 'login fields not found';
    setValue(username, credentials.userName);
    setValue(password, credentials.password);
    if (profile.realmSelector && profile.realmValue) {
        const realm = find(profile.realmSelector);
        if (realm) {
            realm.value = profile.realmValue;
            realm.dispatchEvent(new Event('input', { bubbles: true }));
            realm.dispatchEvent(new Event('change', { bubbles: true }));
        }
    }
    if (profile.autoSubmit) {
        const submit = resolveSubmit(profile.submitSelector);
        if (!submit) return 'credentials filled; submit control not found';
        if (submit.disabled || submit.getAttribute('aria-disabled') === 'true'
            || submit.classList.contains('x-item-disabled'))
        {
            return 'credentials filled; submit control is disabled';
        }
        const button = submit.matches('.x-btn-inner, .x-btn-icon-el')
            ? submit.closest('.x-btn')
            : submit;
        button.focus?.();
        for (const type of ['pointerdown', 'mousedown', 'pointerup', 'mouseup']) {
            const EventType = type.startsWith('pointer') ? PointerEvent : MouseEvent;
            button.dispatchEvent(new EventType(type, { bubbles: true, cancelable: true, view: window, button: 0 }));
        }
        button.click();
        return 'submit activated: ' + buttonText(button);
    }
    return 'credentials filled; review and submit manually';
})()
""";
        // The script treats invalid selectors as missing and writes values through the prototype's
        // native setter, then raises input and change events so bound fields see them. If the
        // submit selector fails, it falls back to a visible "log in" or "sign in" button, skips
        // disabled ones, and fires pointer and mouse events before click. It returns a status
        // string.
        try
        {
            var result = await _webView.CoreWebView2!.ExecuteScriptAsync(script);
            // An exception skips this line, so the next completed navigation tries again.
            _loginAttempted = true;
            SetStatus(JsonSerializer.Deserialize<string>(result) ?? "Login profile applied.");
        }
        catch (Exception ex)
        {
            SetStatus("Could not apply login profile: " + ex.GetBaseException().Message);
        }
        finally
        {
            _autoLoginRunning = false;
        }
    }

    private bool IsExpectedOrigin(Uri uri)
    {
        return string.Equals(uri.IdnHost.TrimEnd('.'), _expectedHost, StringComparison.OrdinalIgnoreCase)
            && uri.Port == _expectedPort && uri.Scheme == _expectedScheme;
    }

    private void SetStatus(string message)
    {
        _statusText.Text = message;
        // Listeners are called synchronously after the status line updates.
        StatusChanged?.Invoke(this, message);
    }
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // After this, NavigateAsync throws ObjectDisposedException.
        _webView.Dispose();
    }
}
