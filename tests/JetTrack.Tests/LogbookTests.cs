using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

namespace JetTrack.Tests;

[Collection("window")]
public class LogbookTests
{
    // VTC1002 has no bids, so no other test files PIREPs in its name; flight numbers keep each
    // test's rows apart in the shared local logbook.
    private static App Pilot2() => new("VTC1002", "hangar42");

    /// <summary>A flight saved on this PC: its session folder holds the payload the site takes.</summary>
    private static LocalLogbookRecord LocalFlight(App app, string flightNum, DateTime endedUtc, string payloadFile = "pirep_submit_payload.json")
    {
        // A fresh GUID per call gives each flight its own session id and folder, so repeated runs
        // never collide in the shared store.
        var sessionId = "t9-" + Guid.NewGuid().ToString("N");
        var dir = Path.Combine(TestSite.DataFolder, "logbook-tests", sessionId);
        Directory.CreateDirectory(dir);
        var payload = new
        {
            pilot_id = app.Get<int>("_velratecPilotId"),
            session_key = app.Get<string>("_velratecSessionKey"),
            session_id = sessionId,
            flight = new { flight_code = "VTC", flight_num = flightNum, dep_icao = "EGLL", arr_icao = "EGKK", flight_time = "00:07:00", landing_rate_fpm = -150, log = "Landed EGKK" }
        };
        File.WriteAllText(Path.Combine(dir, payloadFile), JsonSerializer.Serialize(payload));
        return new LocalLogbookRecord
        {
            SessionId = sessionId, FlightNumber = "VTC" + flightNum, Departure = "EGLL", Arrival = "EGKK",
            StartedUtc = endedUtc.AddMinutes(-8), EndedUtc = endedUtc, FlightTime = "00:07:00", LandingRateFpm = -150,
            ReviewStatus = "Local only - local preview only", SessionDirectory = dir, LogText = "[10:00z] Landed EGKK " + flightNum
        };
    }

    private static int FileOnSite(App app, string flightNum) => TestSite.Post("/index.php/JetTrack/pirep_submit", new
    {
        pilot_id = app.Get<int>("_velratecPilotId"),
        session_key = app.Get<string>("_velratecSessionKey"),
        session_id = "t9-site-" + flightNum,
        flight = new { flight_code = "VTC", flight_num = flightNum, dep_icao = "EGLL", arr_icao = "EGKK", flight_time = "00:07:00", landing_rate_fpm = -150, log = "Landed EGKK" }
    }).GetProperty("pirepID").GetInt32();

    /// <summary>Clicks Logbook and waits for the window to show its rows.</summary>
    private static (Form form, DataGridView grid, List<LocalLogbookRecord> rows) OpenLogbook(App app)
    {
        app.Get<JetButton>("_logbookButton").PerformClick();
        Form? form = null;
        // Only a non-modal form with this title counts.
        App.WaitUntil(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Jet Track Logbook" && !f.Modal)) is not null);
        var grid = All(form!).OfType<DataGridView>().Single();
        // The rows load after the window appears. Both waits must pass before the DataSource cast
        // and Select can see the test's rows.
        App.WaitUntil(() => grid.Rows.Count > 0 && grid.CurrentRow is not null);
        return (form!, grid, (List<LocalLogbookRecord>)grid.DataSource);
    }

    /// <summary>
    /// Walks depth-first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Single throws when the flight number shows zero or several times, so every Select also
    /// checks that the merge kept one row.
    /// </summary>
    private static void Select(DataGridView grid, string flightNumber)
        => grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => ((LocalLogbookRecord)r.DataBoundItem).FlightNumber == flightNumber).Cells[0];

    /// <summary>
    /// MergeLogbookRecords is a private static method on ProbeForm, so it is reached by reflection;
    /// the arguments go in as server rows first, then local rows.
    /// </summary>
    private static List<LocalLogbookRecord> Merge(List<LocalLogbookRecord> server, List<LocalLogbookRecord> local)
        => (List<LocalLogbookRecord>)typeof(ProbeForm).GetMethod("MergeLogbookRecords", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [server, local]);

    [Fact]
    public void LogbookListsTheFiledAndTheLocalFlightWithTheirDetails()
    {
        using var app = Pilot2();
        var pirepId = FileOnSite(app, "9001");
        // The filed flight's own local copy must not show a second time.
        LocalLogbookStore.Upsert(new LocalLogbookRecord { SessionId = "t9-filed-9001", PirepId = pirepId, FlightNumber = "VTC9001", Departure = "EGLL", Arrival = "EGKK", SubmittedUtc = DateTime.UtcNow, Submitted = true });
        LocalLogbookStore.Upsert(LocalFlight(app, "9002", DateTime.UtcNow.AddHours(-1)));

        var (form, grid, rows) = OpenLogbook(app);
        using (form)
        {
            var mine = rows.Where(r => r.FlightNumber is "VTC9001" or "VTC9002").ToList();
            Assert.Equal(["VTC9001", "VTC9002"], mine.Select(r => r.FlightNumber));
            // VTC9001 sorts first because it was filed just now and VTC9002 ended an hour ago. The
            // filed row takes the site's "server:" id, not the local session id.
            Assert.Equal("server:" + pirepId, mine[0].SessionId);

            var pages = All(form).OfType<TabControl>().Single().TabPages;
            // Each tab's first control is its text box.
            TextBox Tab(string title) => (TextBox)pages.Cast<TabPage>().Single(p => p.Text == title).Controls[0];
            Select(grid, "VTC9001");
            Assert.Contains("PIREP ID: " + pirepId, Tab("Summary").Text);
            Assert.Contains("Landed EGKK", Tab("PIREP Log").Text);
            Assert.Contains(All(form).OfType<JetButton>(), b => b.Text == "Already Filed on Server");

            Select(grid, "VTC9002");
            Assert.Contains("PIREP ID: n/a", Tab("Summary").Text);
            Assert.Contains("Landed EGKK 9002", Tab("PIREP Log").Text);
            Assert.Contains(All(form).OfType<JetButton>(), b => b.Text == "Send Selected to VelraTec" && b.Enabled);
        }
    }

    [Fact]
    public void SendSelectedFilesTheLocalFlightAndShowsItFiled()
    {
        using var app = Pilot2();
        var local = LocalFlight(app, "9011", DateTime.UtcNow.AddMinutes(-30));
        LocalLogbookStore.Upsert(local);

        var (form, grid, _) = OpenLogbook(app);
        using (form)
        {
            Select(grid, "VTC9011");
            // Answers are queued before the click because the Yes/No confirmation and the OK
            // outcome are modal and block until answered.
            App.Answer("Yes");
            var answered = App.Answer("OK");
            All(form).OfType<JetButton>().Single(b => b.Text == "Send Selected to VelraTec").PerformClick();
            // The "sent" message is answered last, after the store and the window were updated.
            App.WaitUntil(() => answered.Count > 0);

            var stored = LocalLogbookStore.Load().Single(r => r.SessionId == local.SessionId);
            Assert.True(stored.PirepId > 0 && stored.Submitted);
            // This lock file in the session folder is what marks the flight as sent; the refusal
            // test shows that such a file blocks a second send.
            Assert.True(File.Exists(Path.Combine(local.SessionDirectory, "pirep_resend_submitted.lock")));
            // pilot_id 1002 is the VTC1002 pilot used throughout this class.
            var site = TestSite.Post("/index.php/JetTrack/logbook", new { pilot_id = 1002, sesskey = app.Get<string>("_velratecSessionKey") });
            Assert.Contains(site.GetProperty("pireps").EnumerateArray(), p => p.GetProperty("pirep_id").GetInt32() == stored.PirepId);

            // The window reloaded: the flight shows once, as the site's filed PIREP.
            var row = Assert.Single((List<LocalLogbookRecord>)grid.DataSource, r => r.FlightNumber == "VTC9011");
            Assert.Equal(stored.PirepId, row.PirepId);
            Select(grid, "VTC9011");
            Assert.Contains(All(form).OfType<JetButton>(), b => b.Text == "Already Filed on Server" && !b.Enabled);
        }
    }

    [Fact]
    public void SendingIsRefusedForServerRowsMissingOrLockedFoldersFiledRowsAndRowsWithoutPayload()
    {
        using var app = Pilot2();
        bool CanSend(LocalLogbookRecord r) => (bool)app.Call("CanSendLocalOnlyLogbookRecord", r)!;

        Assert.True(CanSend(LocalFlight(app, "9021", DateTime.UtcNow)));
        Assert.True(CanSend(LocalFlight(app, "9022", DateTime.UtcNow, "pirep_preview.json")));

        var server = LocalFlight(app, "9023", DateTime.UtcNow);
        // Each row below is refused for exactly one reason: a server id, a missing folder, a lock
        // file, an existing PIREP id, or no recognised payload file.
        server.SessionId = "server:77";
        var noFolder = LocalFlight(app, "9024", DateTime.UtcNow);
        noFolder.SessionDirectory = Path.Combine(noFolder.SessionDirectory, "gone");
        var locked = LocalFlight(app, "9025", DateTime.UtcNow);
        File.WriteAllText(Path.Combine(locked.SessionDirectory, "pirep_resend_submitted.lock"), "pirepid=5");
        var filed = LocalFlight(app, "9026", DateTime.UtcNow);
        filed.PirepId = 5;
        var noPayload = LocalFlight(app, "9027", DateTime.UtcNow, "other.json");
        foreach (var refused in new[] { server, noFolder, locked, filed, noPayload })
            Assert.False(CanSend(refused), refused.FlightNumber);

        // A refused row is never posted.
        Assert.Throws<InvalidOperationException>(() => app.Call("SubmitLocalLogbookRecordAsync", locked));
        var site = TestSite.Post("/index.php/JetTrack/logbook", new { pilot_id = 1002, sesskey = app.Get<string>("_velratecSessionKey") });
        Assert.DoesNotContain(site.GetProperty("pireps").EnumerateArray(), p => p.GetProperty("flight_number").GetString() == "VTC9025");

        // A reply whose status refuses the report leaves the row unsent, and sendable again.
        var refusedBySite = LocalFlight(app, "9028", DateTime.UtcNow);
        App.ThroughHttp(new App.Answering("{\"status\":0,\"message\":\"Flight not found\"}"),
            () => Assert.Throws<InvalidOperationException>(() => app.Call("SubmitLocalLogbookRecordAsync", refusedBySite)));
        // After a status 0 reply the row must not be marked submitted, so the pilot can retry it.
        Assert.False(refusedBySite.Submitted);
        Assert.True(CanSend(refusedBySite));
    }

    [Fact]
    public void MergeKeepsOneRowPerFlightNewestFirstAndASendableDraftBesideTheServersPirep()
    {
        // The fixed date keeps the same-day comparisons in the merge deterministic.
        var day = new DateTime(2025, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        LocalLogbookRecord Row(string session, int pirepId, string flight, DateTime utc, string flightTime = "00:07:00", string dir = "")
            => new() { SessionId = session, PirepId = pirepId, FlightNumber = flight, Departure = "EGLL", Arrival = "EGKK", EndedUtc = utc, SubmittedUtc = pirepId > 0 ? utc : null, FlightTime = flightTime, SessionDirectory = dir };

        var server = new List<LocalLogbookRecord> { Row("server:1", 1, "VTC1", day), Row("server:2", 2, "VTC2", day.AddHours(3)) };
        var draftDir = Path.Combine(Path.GetTempPath(), "t9-draft-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(draftDir);
        // The preview file in its folder is what makes s-draft sendable, so it is kept beside
        // server:1 while s-twin is not.
        File.WriteAllText(Path.Combine(draftDir, "pirep_preview.json"), "{}");
        var local = new List<LocalLogbookRecord>
        {
            Row("s-copy", 2, "VTC2", day.AddHours(3).AddMinutes(1)),          // the filed flight's own copy: same PIREP id
            Row("s-twin", 0, "VTC1", day.AddHours(1), "00:09:00"),           // same flight and day, nothing to send: the site's wins
            Row("s-draft", 0, "VTC1", day.AddHours(2), "00:09:00", draftDir), // same flight and day but sendable: kept
            Row("s-old", 0, "VTC3", day.AddDays(-1))
        };

        var merged = Merge(server, local);

        // Worked order: server:2 ends at 15:00, s-draft at 14:00, server:1 at 12:00 and s-old a
        // day earlier. s-copy is dropped because it shares PIREP id 2, and s-twin is dropped
        // because it has nothing to send.
        Assert.Equal(["server:2", "s-draft", "server:1", "s-old"], merged.Select(r => r.SessionId));
    }
}
