// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms.WebView2), used because
// the real control needs a browser runtime these machines cannot run (it crashes under Mono).
// It renders no page: it shows as plain text the address it was sent to and the start of the last
// scripts it was asked to run (with the data a function is called with), and a one-line box at the
// bottom posts its text as the page's web message when Enter is pressed.

using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private const int ScriptsKept = 8;
    private const int ScriptChars = 200;

    private readonly TextBox _display;
    private readonly TextBox _messageBox;
    private readonly Queue<string> _scripts = new();
    private string _address = "";
    private int _loads;
    private bool _navigationPending;

    public WebView2()
    {
        _display = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font(FontFamily.GenericMonospace, 9f),
        };
        _messageBox = new TextBox();
        _messageBox.KeyDown += OnMessageBoxKeyDown;
        Controls.Add(_display);
        Controls.Add(_messageBox);
        DefaultBackgroundColor = Color.FromArgb(2, 6, 23);
        UpdateDisplay();
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    // Laid out by hand: under Mono a docked multi-line box keeps a one-line height until resized.
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        _messageBox.SetBounds(0, Math.Max(0, Height - _messageBox.Height), Width, _messageBox.Height);
        _display.SetBounds(0, 0, Width, Math.Max(0, Height - _messageBox.Height));
    }

    public Color DefaultBackgroundColor
    {
        get => _display.BackColor;
        set
        {
            _display.BackColor = value;
            _display.ForeColor = value.GetBrightness() > 0.5f ? Color.Black : Color.Gainsboro;
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        UpdateDisplay();
        return Task.CompletedTask;
    }

    // No script engine runs: the script is only recorded and the result is JSON null.
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        var oneLine = (javaScript ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // The start says which script it is. A function called with data, "(function(data){...})({...})",
        // also shows the data it is called with (the overlay's flight list), else the script's end.
        var call = oneLine.LastIndexOf("})(", StringComparison.Ordinal);
        var tail = call > 0 ? oneLine.Substring(call) : oneLine.Substring(Math.Max(0, oneLine.Length - ScriptChars));
        _scripts.Enqueue(oneLine.Length > ScriptChars + tail.Length ? oneLine.Substring(0, ScriptChars) + " ... " + tail : oneLine);
        while (_scripts.Count > ScriptsKept) _scripts.Dequeue();
        UpdateDisplay();
        return Task.FromResult("null");
    }

    // Called by CoreWebView2.Navigate (with the address) and Reload (with null).
    internal void StartNavigation(string? uri)
    {
        if (uri != null) _address = uri;
        _loads++;
        UpdateDisplay();
        if (IsHandleCreated) BeginInvoke(new Action(CompleteNavigation));
        else _navigationPending = true;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_navigationPending)
        {
            _navigationPending = false;
            BeginInvoke(new Action(CompleteNavigation));
        }
    }

    private void CompleteNavigation()
    {
        if (!IsDisposed) CoreWebView2?.RaiseNavigationCompleted();
    }

    private void OnMessageBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        e.SuppressKeyPress = true;
        var message = _messageBox.Text;
        _messageBox.Clear();
        CoreWebView2?.RaiseWebMessage(message);
    }

    private void UpdateDisplay()
    {
        var sb = new StringBuilder();
        sb.Append("Web page not rendered (WebView2 stand-in)").Append("\r\n");
        sb.Append("Address: ").Append(_address.Length == 0 ? "(none)" : _address).Append("\r\n");
        sb.Append("Loads: ").Append(_loads).Append(CoreWebView2 == null ? "  (not initialized)" : "").Append("\r\n");
        sb.Append("Last scripts:").Append("\r\n");
        foreach (var script in _scripts) sb.Append("- ").Append(script).Append("\r\n");
        sb.Append("Type a web message below and press Enter.");
        _display.Text = sb.ToString();
        Text = _display.Text;
    }
}
