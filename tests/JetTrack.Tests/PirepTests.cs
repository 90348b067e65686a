using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Providers;
using JetTrack.Recording;
using Xunit;

namespace JetTrack.Tests;

/// <summary>
/// The PIREP job: a flight recorded through the window (booked flight 0, EGLL-EGKK), the preview,
/// the debrief and the filing against the replacement site.
/// </summary>
[Collection("window")]
public class PirepTests
{
    private const double EgllLat = 51.4700, EgllLon = -0.4543, EgkkLat = 51.1537, EgkkLon = -0.1821, EgssLat = 51.8850, EgssLon = 0.2350;

    [Fact]
    public void PreviewOfARecordedFlightHasItsPayloadLogAndLogbookEntry()
    {
        using var app = new App();
        var flight = FlightScript.NormalFlight();
        Place(flight, EgllLat, EgllLon, EgkkLat, EgkkLon);
        RecordAndPreview(app, flight);

        var f = Preview(app).GetProperty("flight");
        Assert.Equal("EGLL", f.GetProperty("dep_icao").GetString());
        Assert.Equal("EGKK", f.GetProperty("arr_icao").GetString());
        Assert.Equal(-200, f.GetProperty("landing_rate_fpm").GetDouble());
        var fuelUsed = FlightScript.DepartureFuelKg - flight.Snapshots[^1].FuelTotalKg;
        // Fuel used is the departure fuel minus the last sample's fuel, compared to 3 decimals.
        Assert.Equal(fuelUsed, f.GetProperty("fuel_used_lb").GetDouble(), 3);
        Assert.True(f.GetProperty("valid_for_pirep").GetBoolean());
        Assert.False(f.GetProperty("requires_review").GetBoolean());
        Assert.Equal(0, f.GetProperty("review_reasons").GetArrayLength());

        // The log: opening lines, the phases in order, the landing rate and fuel, closing lines.
        var log = f.GetProperty("log").GetString()!;
        // Log lines are separated by '*'; empty pieces are dropped.
        var lines = log.Split('*').Where(l => l.Trim().Length > 0).ToList();
        Assert.EndsWith("----- Flight Opened -----", lines[0]);
        Assert.EndsWith("----- Flight Closed -----", lines[^1]);
        string[] order = ["Departure: EGLL", "Arrival: EGKK", "NOTE: Taxi started", "----- TAKE OFF -----", "Cruise started", "Descent started", "----- LANDED -----",
            "Landing Rate: -200 fpm", "NOTE: Arrived", $"Fuel Used: {fuelUsed:0} kgs"];
        var at = order.Select(o => lines.FindIndex(l => l.Contains(o))).ToList();
        Assert.True(at.All(i => i >= 0), string.Join(" | ", order.Where((_, i) => at[i] < 0)) + " missing from:\n" + string.Join("\n", lines));
        // Each label must be present, and the first line of each must come in the listed order.
        Assert.Equal(at.OrderBy(i => i), at);
        // The saved file may start with a byte-order mark, so it is trimmed before comparing.
        Assert.Equal(log, File.ReadAllText(SessionFile(app, "pirep_log_bluesky_style.txt")).TrimStart('\uFEFF'));

        // Saved to the local logbook, not filed; the preview's debrief unlocked filing.
        var record = LocalLogbookStore.Load().Single(r => r.SessionId == Preview(app).GetProperty("session_id").GetString());
        Assert.False(record.Submitted);
        Assert.Equal(-200, record.LandingRateFpm);
        Assert.Equal(fuelUsed, record.FuelUsedKg!.Value, 3);
        Assert.Equal("Local only - local preview only", record.ReviewStatus);
        Assert.Equal(log, record.LogText.TrimStart('\uFEFF'));
        Assert.True(app.Get<bool>("_pirepSubmitEnabled"));
    }

    [Fact]
    public void DepartureFromAnotherTableAirportIsAReviewReason()
    {
        using var app = new App();
        var flight = FlightScript.Departure().Liftoff().Land();
        // Departure and arrival are both placed at EGSS, so the takeoff roll happens at EGSS while
        // EGLL is booked.
        Place(flight, EgssLat, EgssLon, EgssLat, EgssLon);
        RecordAndPreview(app, flight);

        var f = Preview(app).GetProperty("flight");
        const string reason = "departure_airport_mismatch:booked_EGLL_actual_EGSS";
        Assert.Contains(reason, f.GetProperty("review_reasons").EnumerateArray().Select(r => r.GetString()));
        Assert.True(f.GetProperty("requires_review").GetBoolean());
        Assert.Contains("Actual Departure Airport: EGSS", f.GetProperty("log").GetString());
        var record = LocalLogbookStore.Load().Single(r => r.SessionId == Preview(app).GetProperty("session_id").GetString());
        Assert.True(record.RequiresReview);
        Assert.Contains(reason, record.ReviewReasons);

        // A roll far from every table airport names no airport, so it gives no reason.
        var roll = flight.Snapshots.First(s => s.GroundSpeedKt > 100);
        var summary = new SessionSummary { TakeoffRollStartedUtc = roll.Utc };
        // 47N 20W lies far from every table airport; a null result means no review reason.
        var atSea = App.Parked(s => { s.Utc = roll.Utc; s.GroundSpeedKt = 120; s.LatitudeDeg = 47.0; s.LongitudeDeg = -20.0; });
        Assert.Null(app.Call("BuildDepartureMismatchReviewReason", summary, new List<SimSnapshot> { atSea }));
    }

    [Fact]
    public void FilingFromTheDebriefIsStoredOnTheSiteAndClearsTheSession()
    {
        using var app = new App();
        // The debrief that shows the preview: File PIREP, confirm, acknowledge; it is closed once the reset ends.
        var sessionId = RecordShortSession(app, () =>
        {
            // Answers are queued in the order the dialogs appear. The debrief closes only once the
            // submit's UI reset completes, or after 30 s.
            App.Answer("File PIREP");
            App.Answer("Yes");
            App.Answer("OK");
            CloseDebriefWhen(() => app.Get<bool>("_pirepSubmitUiResetCompleted"));
        });

        var site = SitePirep(app, sessionId);
        var id = site.GetProperty("pirep_id").GetInt32();
        AssertFiledAndReadyForNextFlight(app, sessionId, id);
        Assert.DoesNotContain("File PIREP is available", app.Get<Label>("_loginStatusLabel").Text);
        var record = LocalLogbookStore.Load().Single(r => r.SessionId == sessionId);
        Assert.True(record.Submitted);
        Assert.Equal(id, record.PirepId);
        Assert.Equal(site.GetProperty("score_summary").GetString(), record.ServerScoringText);
    }

    [Fact]
    public void RefusedSessionKeepsTheFlightLocalAndSendAvailable()
    {
        using var app = new App();
        var sessionId = RecordShortSession(app);
        var key = app.Get<string>("_velratecSessionKey");
        // The wrong key makes the site refuse the login; the real key is restored below to check
        // the site.
        app.Set("_velratecSessionKey", "expired-key");

        App.Answer("Yes");
        app.Call("SubmitPirepAsync", true);
        Assert.Equal("PIREP submit rejected: login/session problem - saved locally", app.Get<Label>("_loginStatusLabel").Text);
        Assert.False(app.Get<bool>("_pirepSubmitted"));
        Assert.True(app.Get<bool>("_pirepSubmitEnabled"));
        var button = app.Get<JetButton>("_pirepPreviewButton");
        Assert.True(button.Enabled);
        Assert.Equal("Send PIREP", button.Text);
        var record = LocalLogbookStore.Load().Single(r => r.SessionId == sessionId);
        Assert.False(record.Submitted);
        Assert.Equal("Local only - submit rejected - login/session problem", record.ReviewStatus);
        app.Set("_velratecSessionKey", key);
        Assert.Null(SitePirepOrNull(app, sessionId));

        // Logged in again, the same flight goes.
        App.Answer("Yes");
        App.Answer("OK");
        app.Call("SubmitPirepAsync", true);
        Assert.Equal(SitePirep(app, sessionId).GetProperty("pirep_id").GetInt32(), LocalLogbookStore.Load().Single(r => r.SessionId == sessionId).PirepId);
    }

    [Fact]
    public void UncertainReplyIsResolvedFromTheSiteLogbook()
    {
        using var app = new App();
        var sessionId = RecordShortSession(app);

        // The site stores the PIREP but its reply is lost behind a gateway timeout.
        SubmitThrough(app, new GatewayTimeout(submitReachesSite: true));
        var id = SitePirep(app, sessionId).GetProperty("pirep_id").GetInt32();
        AssertFiledAndReadyForNextFlight(app, sessionId, id);
        // The 504 reply is kept in the session's response file.
        Assert.Contains("504", File.ReadAllText(Path.Combine(TestSite.DataFolder, "sessions", sessionId, "pirep_submit_server_response.json")));
        Assert.True(LocalLogbookStore.Load().Single(r => r.SessionId == sessionId).Submitted);
    }

    [Fact]
    public void UncertainReplyThatCannotBeConfirmedIsKeptLocallyWithSendLocked()
    {
        using var app = new App();
        var sessionId = RecordShortSession(app);

        // Here the submit and the logbook check both time out, so filing can be neither confirmed
        // nor safely retried, and sending stays locked.
        SubmitThrough(app, new GatewayTimeout(submitReachesSite: false));
        Assert.Null(SitePirepOrNull(app, sessionId));
        Assert.Equal("PIREP not confirmed filed - saved locally for logbook resend", app.Get<Label>("_loginStatusLabel").Text);
        // Neither submitted nor enabled: sending stays locked until the site can be checked.
        Assert.False(app.Get<bool>("_pirepSubmitted") || app.Get<bool>("_pirepSubmitEnabled"));
        Assert.Equal("View PIREP", app.Get<JetButton>("_pirepPreviewButton").Text);
        var record = LocalLogbookStore.Load().Single(r => r.SessionId == sessionId);
        Assert.False(record.Submitted);
        Assert.Equal("Local only - submit failed or uncertain - refresh VelraTec before resend", record.ReviewStatus);
    }

    [Fact]
    public void ReplyThatRefusesTheReportKeepsTheFlightLocal()
    {
        using var app = new App();
        var sessionId = RecordShortSession(app);

        SubmitThrough(app, new App.Answering("{\"status\":0,\"message\":\"Flight not found\"}"));
        Assert.Equal("PIREP not confirmed filed - saved locally for logbook resend", app.Get<Label>("_loginStatusLabel").Text);
        Assert.False(app.Get<bool>("_pirepSubmitted"));
        Assert.False(LocalLogbookStore.Load().Single(r => r.SessionId == sessionId).Submitted);
    }

    [Fact]
    public void FlightLogKeepsOverspeedCorrectionChangesOnSkippedSamplesTheParkingStartAndNoArrivalPlaceholder()
    {
        using var app = new App();
        var t0 = new DateTime(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        SimSnapshot At(int second, Action<SimSnapshot>? change = null) => App.Parked(s => { s.Utc = t0.AddSeconds(second); s.Sequence = second + 1; change?.Invoke(s); });
        void Cruise(SimSnapshot s, double ias) { s.OnGround = s.ParkingBrakeSet = false; s.RadioAltitudeFt = 20000; s.IndicatedAirspeedKt = ias; }

        // The brake release first shows on a ground-load sample, which the log skips; the speed
        // drops from an overspeed through 345-350 kt to below 345.
        var samples = new List<SimSnapshot>
        {
            At(0), At(1, s => { s.ParkingBrakeSet = false; s.VerticalSpeedFpm = 300; }), At(2, s => s.ParkingBrakeSet = false),
            At(3, s => Cruise(s, 355)), At(4, s => Cruise(s, 347)), At(5, s => Cruise(s, 340))
        };
        var lines = ((System.Collections.IEnumerable)app.Call("BuildBlueSkyDetailedStateLogLines", samples, new SessionSummary { TrackingStartedUtc = t0 }, t0)!)
            .Cast<object>().Select(i => (string)i.GetType().GetProperty("Line")!.GetValue(i)).ToList();
        Assert.Contains(lines, l => l.EndsWith("] Parking Brake: Released"));
        // 355 kt raises the overspeed, 347 kt sits in the 345–350 band and changes nothing, and
        // 340 kt corrects it. Each line is read after its "] " time stamp.
        Assert.Equal(["Overspeed: Encountered", "Overspeed: Corrected"], lines.Where(l => l.Contains("Overspeed")).Select(l => l.Substring(l.IndexOf("] ") + 2)));

        // Without a parked time in the summary, the log's parked time is when parking began.
        var parkedFrom = Enumerable.Range(0, 10).Select(i => At(660 + i * 30)).ToList();
        Assert.Equal(t0.AddSeconds(660), (DateTime?)app.Call("EffectivePostLandingParkedUtcForLog", new SessionSummary { TouchdownUtc = t0.AddMinutes(10) }, parkedFrom, null));

        // No arrival code: the landing airport is named, with no planned arrival and no diversion.
        app.Set("_velratecArrIcao", "");
        app.Set("_velratecScheduledArrIcao", "");
        var block = new System.Text.StringBuilder();
        app.Call("AppendBlueSkyWeatherBlock", block, t0, App.Parked(s => { s.LatitudeDeg = EgkkLat; s.LongitudeDeg = EgkkLon; }), null);
        Assert.Contains("Nearest Airport: EGKK", block.ToString());
        Assert.DoesNotContain("Planned Arrival", block.ToString());
        Assert.DoesNotContain("Diversion", block.ToString());
    }

    [Fact]
    public void PayloadEvidenceKeepsAFastTaxiAndSamplesBeforeTrackingGiveNoRawData()
    {
        using var app = new App();
        var t0 = new DateTime(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);
        // 60 kt over the ground at 30 kt indicated (a tailwind) and taxi power, between taxi start and takeoff.
        var taxi = App.Parked(s => { s.Utc = t0.AddMinutes(2); s.ParkingBrakeSet = false; s.GroundSpeedKt = 60; s.IndicatedAirspeedKt = 30; FlightScript.Engines(s, true, 30); });
        var evidence = (ServerFlightEvidence)app.Call("BuildServerFlightEvidence", taxi, new SessionSummary { TaxiStartedUtc = t0, TakeoffUtc = t0.AddMinutes(5) })!;
        Assert.Equal(60, evidence.MaxTaxiSpeedKt);

        var beforeTracking = new List<SimSnapshot> { App.Parked(s => s.Utc = t0), App.Parked(s => s.Utc = t0.AddSeconds(1)) };
        // Every sample precedes the 5-minute tracking start, so none may be selected.
        Assert.Empty((List<SimSnapshot>)app.Call("SelectPirepRawSamples", beforeTracking, new SessionSummary { TrackingStartedUtc = t0.AddMinutes(5) })!);
    }

    /// <summary>Files (Yes, then OK on the outcome) with the program's HTTP client swapped for one through this handler.</summary>
    private static void SubmitThrough(App app, HttpMessageHandler handler) => App.ThroughHttp(handler, () =>
    {
        App.Answer("Yes");
        App.Answer("OK");
        app.Call("SubmitPirepAsync", true);
    });

    /// <summary>
    /// A gateway in front of the site that times out on the PIREP submit (after passing it on when
    /// submitReachesSite) and, when it does not pass it on, on the logbook check as well.
    /// </summary>
    private sealed class GatewayTimeout(bool submitReachesSite) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath;
            var submit = path.EndsWith("/pirep_submit");
            // The request is passed on when submits reach the site, or when the path is neither
            // submit nor logbook. Otherwise the site never sees it.
            if (submitReachesSite || !(submit || path.EndsWith("/logbook")))
            {
                var reply = await base.SendAsync(request, token).ConfigureAwait(false);
                if (!submit) return reply;
                // A submit that did reach the site is stored there, but its reply is dropped and
                // the client gets a 504 instead.
                reply.Dispose();
            }
            return new HttpResponseMessage(HttpStatusCode.GatewayTimeout) { Content = new StringContent("<html><body><h1>504 Gateway Time-out</h1></body></html>") };
        }
    }

    /// <summary>
    /// Books flight 0, starts tracking on the first sample, hands the rest to the window (painting
    /// every 50th, which keeps it quick), stops and seals, then presses the PIREP button, which
    /// builds the preview and opens the debrief (closed unless inDebrief answers it). Returns the
    /// session id.
    /// </summary>
    private static string RecordAndPreview(App app, FlightScript flight, Action? inDebrief = null)
    {
        app.Get<ComboBox>("_flightCombo").SelectedIndex = 0;
        App.WaitUntil(() => app.Get<string>("_velratecFlightNum").Length > 0 && !app.Get<bool>("_flightContextLoading"));
        var start = app.Get<JetButton>("_startButton");
        app.Feed(flight.Snapshots[0]);
        start.PerformClick();
        App.WaitUntil(() => app.Get<StateChangeDetector>("_detector").IsTrackingStarted);
        var provider = app.Get<SimConnectProvider>("_provider");
        // The provider's private SnapshotReceived delegate is called directly for most samples.
        // Only every 50th goes through Feed, which keeps the run quick.
        var received = (EventHandler<SimSnapshot>)typeof(SimConnectProvider).GetField("SnapshotReceived", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(provider)!;
        // The loop starts at 1 because sample 0 was fed before Start.
        for (var i = 1; i < flight.Snapshots.Count; i++)
        {
            if (i % 50 == 0) app.Feed(flight.Snapshots[i]);
            else received(provider, flight.Snapshots[i]);
        }
        // Flushes queued UI work before Stop, so sealing sees every sample.
        Application.DoEvents();
        start.PerformClick();
        App.WaitUntil(() => app.Get<bool>("_trackingStoppedAndSealed"));
        var session = app.Get<JsonlRecorder>("_recorder");
        (inDebrief ?? (() => App.Answer("Close")))();
        app.Get<JetButton>("_pirepPreviewButton").PerformClick();
        // The preview file shows the button built the preview.
        Assert.True(File.Exists(Path.Combine(session.SessionDirectory, "pirep_preview.json")));
        return session.SessionId;
    }

    /// <summary>A minute parked at EGKK (the booked arrival) with the engines running, recorded and previewed.</summary>
    private static string RecordShortSession(App app, Action? inDebrief = null)
    {
        // Parked with fuel at 6000; engines start at 1 s, and by 60 s fuel has dropped to 5990.
        var flight = new FlightScript(s => { s.OnGround = s.ParkingBrakeSet = true; FlightScript.Height(s, 0); s.FuelTotalKg = 6000; })
            .Then(1, s => FlightScript.Engines(s, true, 22)).Then(60, s => s.FuelTotalKg = 5990);
        Place(flight, EgkkLat, EgkkLon, EgkkLat, EgkkLon);
        return RecordAndPreview(app, flight, inDebrief);
    }

    /// <summary>Puts the flight at the departure until liftoff and moves it to the arrival by touchdown.</summary>
    private static void Place(FlightScript flight, double depLat, double depLon, double arrLat, double arrLon)
    {
        var s = flight.Snapshots;
        // up is the first airborne sample and down is the last; both are -1 if the flight never
        // leaves the ground.
        int up = s.FindIndex(x => !x.OnGround), down = s.FindLastIndex(x => !x.OnGround);
        for (var i = 0; i < s.Count; i++)
        {
            // k is the share of the airborne stretch flown: 0 up to liftoff and 1 from the last
            // airborne sample on. For example, with up = 10 and down = 110, sample 60 gives k =
            // 0.5. A flight that never leaves the ground keeps k = 0 throughout. Math.Max(1, …)
            // stops a single airborne sample from dividing by zero.
            var k = up < 0 ? 0 : Math.Min(1, Math.Max(0, (i - up) / (double)Math.Max(1, down - up)));
            s[i].LatitudeDeg = depLat + (arrLat - depLat) * k;
            s[i].LongitudeDeg = depLon + (arrLon - depLon) * k;
        }
    }

    private static void CloseDebriefWhen(Func<bool> condition)
    {
        // Polls every 50 ms. After 30 s the last modal debrief is closed anyway, so a test never
        // hangs on it.
        var until = DateTime.UtcNow.AddSeconds(30);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (!condition() && DateTime.UtcNow < until) return;
            timer.Stop();
            Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Text == "Jet Track Flight Debrief")?.Close();
        };
        timer.Start();
    }

    /// <summary>Filed under the site's id and cleared: a fresh session, nothing sealed or unlocked, the bookings reloaded.</summary>
    private static void AssertFiledAndReadyForNextFlight(App app, string sessionId, int id)
    {
        // The submitted lock in the session folder must hold the site's id.
        Assert.Contains("pirepid=" + id, File.ReadAllText(Path.Combine(TestSite.DataFolder, "sessions", sessionId, "pirep_submitted.lock")));
        Assert.NotEqual(sessionId, app.Get<JsonlRecorder>("_recorder").SessionId);
        Assert.True(app.Get<bool>("_pirepSubmitUiResetCompleted"));
        Assert.False(app.Get<bool>("_trackingStoppedAndSealed") || app.Get<bool>("_pirepSubmitted") || app.Get<bool>("_pirepSubmitEnabled"));
        Assert.Equal("", app.Get<string>("_velratecFlightNum"));
        Assert.NotEmpty(app.Get<System.Collections.IList>("_flightOptions"));
    }

    private static string SessionFile(App app, string name) => Path.Combine(app.Get<JsonlRecorder>("_recorder").SessionDirectory, name);

    /// <summary>
    /// Clone detaches the element from the parsed document.
    /// </summary>
    private static JsonElement Preview(App app) => JsonDocument.Parse(File.ReadAllText(SessionFile(app, "pirep_preview.json"))).RootElement.Clone();

    private static JsonElement? SitePirepOrNull(App app, string sessionId)
    {
        // Pilot 1001 is the pilot the window logs in as in these tests.
        var book = TestSite.Post("/index.php/JetTrack/logbook", new { pilot_id = 1001, sesskey = app.Get<string>("_velratecSessionKey") });
        foreach (var p in book.GetProperty("pireps").EnumerateArray())
            if (p.GetProperty("session_id").GetString() == sessionId) return p;
        return null;
    }

    private static JsonElement SitePirep(App app, string sessionId) => SitePirepOrNull(app, sessionId) ?? throw new Xunit.Sdk.XunitException("no PIREP on the site for " + sessionId);
}
