// Stand-in for the Microsoft.Web.WebView2.Core types of the WebView2 browser control, used because
// the real control needs a browser runtime these machines cannot run (it crashes under Mono).
// No page is loaded and no script runs; see the WebView2 control for what it shows instead.

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    // No browser process is started, so the folders and options are not used.
    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null,
        string? userDataFolder = null,
        CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2EnvironmentOptions
{
}

public sealed class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }

    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs() { }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;

    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

    public string TryGetWebMessageAsString() => _message;
}

public sealed class CoreWebView2
{
    private readonly WinForms.WebView2 _owner;

    internal CoreWebView2(WinForms.WebView2 owner) => _owner = owner;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void Navigate(string uri) => _owner.StartNavigation(uri);

    public void Reload() => _owner.StartNavigation(null);

    internal void RaiseNavigationCompleted() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());

    internal void RaiseWebMessage(string message) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
}
