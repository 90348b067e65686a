using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using JetTrack.Models;
using JetTrack.Providers;
using JetTrack.Stubs.Site;
using Xunit;

namespace JetTrack.Tests;

/// <summary>
/// The replacement site, started afresh (its data as the file has it) for each test, on a free
/// loopback port that the program's settings are pointed at on the first start; and a private
/// data folder for the sessions, logbook and stores.
/// </summary>
internal static class TestSite
{
    private static SiteServer? _server;

    public static SiteServer Start()
    {
        var first = _server is null;
        _server?.Stop();
        _server = new SiteServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site-data.json"), _server?.Port ?? 0);
        _server.Start();
        if (first)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "jettrack-tests-" + Guid.NewGuid().ToString("N")));
            var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "config.json");
            File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), @"http://127\.0\.0\.1:\d+", _server.BaseUrl));
        }
        return _server;
    }

    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JetTrack");

    /// <summary>Posts to the site as the program does and returns the reply.</summary>
    public static JsonElement Post(string path, object body)
    {
        using var http = new HttpClient();
        var reply = http.PostAsync(_server!.BaseUrl + path, new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json")).Result;
        return JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }
}

/// <summary>
/// Tests that drive windows share the UI thread's state (message boxes, timers): one at a time.
/// </summary>
[CollectionDefinition("window", DisableParallelization = true)]
public sealed class WindowCollection { }

/// <summary>
/// The main window as the program opens it after a real login, with helpers to pump its message
/// loop, feed it simulator samples, answer its message boxes and reach its private members.
/// </summary>
internal sealed class App : IDisposable
{
    public ProbeForm Form { get; }

    public App(string pilot = "VTC1001", string password = "letmein")
    {
        TestSite.Start();
        var (context, failure) = ((JetTrackLoginContext?, string))Run(ProbeForm.RequestLoginAsync(ProbeForm.GetVelraTecBaseUrl(), pilot, password))!;
        Assert.True(context is not null, failure);
        Form = new ProbeForm(context!);
        Form.Show();
        Watchdog.Start();
        WaitUntil(() => !Get<bool>("_flightListLoading") && Get<System.Collections.IList>("_flightOptions").Count > 0 || context!.PilotCode != "VTC1001");
    }

    public T Get<T>(string name) => (T)Member(name, out var owner)!.GetValue(owner);
    public void Set(string name, object? value) => Member(name, out var owner)!.SetValue(owner, value);

    private FieldInfo? Member(string name, out object owner)
    {
        owner = Form;
        return typeof(ProbeForm).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
    }

    public object? Call(string name, params object?[] args)
    {
        var method = typeof(ProbeForm).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        var result = method.Invoke(method.IsStatic ? null : Form, args);
        return result is Task task ? Run(task) : result;
    }

    /// <summary>Pumps the UI until the task ends (its continuations run on this thread) and returns its result.</summary>
    public static object? Run(Task task)
    {
        WaitUntil(() => task.IsCompleted, 30);
        task.GetAwaiter().GetResult();
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>Pumps the UI until the condition holds; fails after the timeout.</summary>
    public static void WaitUntil(Func<bool> condition, double seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs the action with the program's HTTP client sending through this handler.</summary>
    public static void ThroughHttp(HttpMessageHandler handler, Action action)
    {
        var http = typeof(ProbeForm).GetField("Http", BindingFlags.Static | BindingFlags.NonPublic)!;
        var original = http.GetValue(null);
        http.SetValue(null, new HttpClient(handler));
        try { action(); }
        finally { http.SetValue(null, original); }
    }

    /// <summary>A site that answers every request with HTTP 200 and this body.</summary>
    public sealed class Answering(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    /// <summary>Hands a sample to the window as the simulator provider does.</summary>
    public void Feed(SimSnapshot snapshot)
    {
        var provider = Get<SimConnectProvider>("_provider");
        var handler = (EventHandler<SimSnapshot>?)typeof(SimConnectProvider).GetField("SnapshotReceived", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(provider);
        handler!.Invoke(provider, snapshot);
        Application.DoEvents();
    }

    /// <summary>
    /// Answers the next message box (or other modal dialog) by clicking the button with this text;
    /// returns the texts the dialog showed.
    /// </summary>
    public static List<string> Answer(string button)
    {
        var seen = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog is null) return;
            var controls = All(dialog).ToList();
            seen.AddRange(controls.Select(c => c.Text).Where(t => t.Length > 0));
            var target = controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
            if (target is null) return;
            timer.Stop();
            target.PerformClick();
        };
        timer.Start();
        return seen;
    }

    /// <summary>
    /// Closes a modal dialog that nobody answers within 30 s, so a test that does not expect it
    /// fails instead of hanging the run.
    /// </summary>
    private static readonly System.Windows.Forms.Timer Watchdog = CreateWatchdog();

    private static System.Windows.Forms.Timer CreateWatchdog()
    {
        Form? seen = null;
        var since = DateTime.UtcNow;
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog != seen) (seen, since) = (dialog, DateTime.UtcNow);
            else if (dialog is not null && DateTime.UtcNow - since > TimeSpan.FromSeconds(30)) dialog.Close();
        };
        return timer;
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    public static SimSnapshot Parked(Action<SimSnapshot>? change = null)
    {
        var s = new SimSnapshot
        {
            Utc = DateTime.UtcNow, ProviderName = "SimConnect", AircraftTitle = "Test Jet", OnGround = true, ParkingBrakeSet = true,
            LatitudeDeg = 51.4700, LongitudeDeg = -0.4543, AltitudeAmslFt = 83, IndicatedAltitudeFt = 83, GearHandleDown = true,
            FuelTotalKg = 6000, FuelTotalLb = 6000 / 0.45359237, SimRate = 1, HeadingMagDeg = 270, HeadingTrueDeg = 270
        };
        change?.Invoke(s);
        return s;
    }

    public void Dispose()
    {
        Set("_trackingStoppedAndSealed", true);
        Set("_pirepSubmitEnabled", false);
        Form.Close();
        Form.Dispose();
        Application.DoEvents();
    }
}
