using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Recording;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace JetTrack.Tests;

[Collection("window")]
public class LiveTests
{
    [Fact]
    public void ReportsGoOutAtTrackingStartAndOnEachPhaseChangeWithTheFlightsFields()
    {
        using var app = new App();
        var flight = FlightScript.Departure().Snapshots;
        flight.ForEach(s => { s.LatitudeDeg = 51.47; s.LongitudeDeg = -0.4543; });
        Track(app, flight[0]);

        var boardStatuses = new List<string>();
        foreach (var s in flight.Skip(1))
        {
            int before = app.Get<int>("_liveOkCount");
            app.Feed(s);
            App.WaitUntil(() => !app.Get<bool>("_liveUpdateInFlight"));
            if (app.Get<int>("_liveOkCount") > before) boardStatuses.Add((string)Report(app, s)["board_status"]!);
            if (s != flight[1]) continue;

            // The first tracked sample is reported with the flight's fields.
            Assert.Single(boardStatuses);
            var first = Report(app, s);
            Assert.Equal(1001, (int)first["pilot_id"]!);
            Assert.Equal(app.Get<string>("_velratecSessionKey"), (string)first["session_key"]!);
            Assert.Equal(("VTC", "101", "EGLL", "EGKK"), ((string)first["flight_code"]!, (string)first["flight_num"]!, (string)first["dep_icao"]!, (string)first["arr_icao"]!));
            Assert.Equal((51.47, -0.4543, 100, 90, 0), ((double)first["lat"]!, (double)first["lon"]!, (int)first["altitude_ft"]!, (int)first["heading_deg"]!, (int)first["gs"]!));
            Assert.Equal(6000, (double)first["fuel_kg"]!);
            Assert.Equal("Preflight", (string)first["board_status"]!);
            Assert.False(string.IsNullOrEmpty((string)first["client_version"]!));
            foreach (var name in new[] { "ias_kt", "tas_kt", "vs_fpm", "fuel_lbs" }) Assert.NotNull(first[name]);
            // The site's answer (22 NM to EGKK, no time at zero speed) shows in the status.
            Assert.StartsWith("Live: OK", app.Get<string>("_liveStatus"));
            Assert.Equal(("22 NM", "-"), (app.Get<string>("_liveDistanceText"), app.Get<string>("_liveEtaText")));
        }

        Assert.Equal(new[] { "Preflight", "Taxi", "Takeoff" }, boardStatuses);
        Assert.Equal(0, app.Get<int>("_liveFailCount"));
        Assert.Matches(@"^\d\d:\d\d$", app.Get<string>("_liveEtaText"));
    }

    [Fact]
    public void AnAnswerTheSiteRefusesShowsAsFailed()
    {
        using var app = new App();
        Track(app, App.Parked());
        SendNow(app, App.Parked());
        Assert.Equal(1, app.Get<int>("_liveOkCount"));

        app.Set("_velratecSessionKey", "not-a-session");
        SendNow(app, App.Parked());

        Assert.Equal("Live: failed - Invalid session - login required", app.Get<string>("_liveStatus"));
        Assert.Equal((1, 1), (app.Get<int>("_liveOkCount"), app.Get<int>("_liveFailCount")));
        App.WaitUntil(() => app.Get<Label>("_liveCardValue").Text.StartsWith("Live: failed"));
    }

    [Fact]
    public void DivertFromLiveViewChangesTheArrivalAndForcesAReport()
    {
        using var app = new App();
        Track(app, App.Parked());
        SendNow(app, App.Parked());

        app.Get<JetButton>("_pirepPreviewButton").PerformClick();
        var viewer = app.Get<Form>("_liveViewerForm");
        Assert.True(viewer.Visible);
        Assert.Contains("Updates: 1 ok / 0 failed", Texts(viewer));
        Assert.Contains("Distance remaining: 22 NM", Texts(viewer));
        var divert = app.Get<JetButton>("_liveViewerDivertButton");

        AnswerDiversion("EG1X");
        var warning = new List<string>();
        OnDialog(f => !f.Controls.OfType<TextBox>().Any(), f => { warning.Add(f.Text); App.Answer("OK"); });
        divert.PerformClick();
        Assert.Contains("Invalid diversion ICAO", warning);
        Assert.Equal("EGKK", app.Get<string>("_velratecArrIcao"));

        AnswerDiversion("EGCC");
        divert.PerformClick();
        Assert.Equal("EGCC", app.Get<string>("_velratecArrIcao"));
        Assert.True(app.Get<bool>("_velratecDiverted"));
        Assert.Contains("VTC101 EGLL -> EGCC (diverted from EGKK)", Texts(viewer));
        var context = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Get<JsonlRecorder>("_recorder").SessionDirectory, "diversion_context.json")))!;
        Assert.Equal(("EGKK", "EGCC"), ((string)context["scheduled_arr"]!, (string)context["arr"]!));

        // Same phase, interval not elapsed: only the diversion makes this sample due; the site
        // answers with the distance to the arrival the report names, now Manchester.
        app.Feed(App.Parked());
        App.WaitUntil(() => app.Get<int>("_liveOkCount") == 2);
        Assert.Equal("131 NM", app.Get<string>("_liveDistanceText"));
    }

    [Fact]
    public void ClosingTheWindowMidFlightSendsTheFinalReport()
    {
        using var app = new App();
        Track(app, App.Parked());
        SendNow(app, App.Parked());
        // A sample at Gatwick that is not due (same phase, interval not elapsed).
        app.Feed(App.Parked(s => (s.LatitudeDeg, s.LongitudeDeg) = (51.1537, -0.1821)));

        App.Answer("Yes");
        app.Form.Close();

        // The final report was sent with that last sample: the site measured 0 NM to EGKK.
        Assert.Equal((2, "0 NM"), (app.Get<int>("_liveOkCount"), app.Get<string>("_liveDistanceText")));
    }

    // Loads the first booked flight (EGLL-EGKK) through the map overlay's messages, gives the
    // window a stable sample and presses Start Tracking.
    private static void Track(App app, SimSnapshot first)
    {
        foreach (var text in new[] { "velratec-select:0", "velratec-fly" })
        {
            var args = (CoreWebView2WebMessageReceivedEventArgs)Activator.CreateInstance(typeof(CoreWebView2WebMessageReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, [text], null);
            app.Call("WebMessageReceived", null, args);
            Application.DoEvents();
        }
        app.Feed(first);
        var start = app.Get<JetButton>("_startButton");
        App.WaitUntil(() => app.Get<string>("_velratecArrIcao") == "EGKK" && start.Enabled && start.Text.EndsWith("Start Tracking"));
        start.PerformClick();
        App.WaitUntil(() => app.Get<StateChangeDetector>("_detector").IsTrackingStarted && app.Get<JetButton>("_pirepPreviewButton").Text == "Live View");
    }

    // Makes the next sample due and waits for its answer.
    private static void SendNow(App app, SimSnapshot snapshot)
    {
        int done = app.Get<int>("_liveOkCount") + app.Get<int>("_liveFailCount");
        app.Set("_nextLiveUpdateUtc", DateTime.MinValue);
        app.Feed(snapshot);
        App.WaitUntil(() => app.Get<int>("_liveOkCount") + app.Get<int>("_liveFailCount") > done);
    }

    // Puts the code into the diversion dialog's box, then lets App.Answer press its Divert button.
    private static void AnswerDiversion(string icao) =>
        OnDialog(f => f.Controls.OfType<TextBox>().Any(), f => { f.Controls.OfType<TextBox>().First().Text = icao; App.Answer("Divert"); });

    // Hands the next modal dialog that matches to the action (the message box's text is drawn,
    // not a control, so its title is what can be read).
    private static void OnDialog(Func<Form, bool> matches, Action<Form> action)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog is null || !matches(dialog)) return;
            timer.Dispose();
            action(dialog);
        };
        timer.Start();
    }

    private static List<string> Texts(Form form) => form.Controls.Cast<Control>().Select(c => c.Text).ToList();

    // The live report the window builds from this sample as it stands (what it posts while tracking).
    private static JsonNode Report(App app, SimSnapshot s) => JsonNode.Parse(JsonSerializer.Serialize(app.Call("BuildLiveUpdatePayload", s, 1, "")))!;
}
