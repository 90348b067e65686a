using System.Text.Json;
using System.Windows.Forms;
using JetTrack.Recording;
using Xunit;

namespace JetTrack.Tests;

[Collection("window")]
public class SimBriefTests
{
    [Fact]
    public void SimBriefDialogMatchesThePlanFlagsAMismatchAndTheSiteRegistersEach()
    {
        using var app = new App();
        SelectFirstFlight(app);
        string matched = "", mismatch = "", level = "", routeFile = "", routeAfterMismatch = "";
        JsonElement matchedAtSite = default, mismatchAtSite = default;

        InDialog("Jet Track SimBrief Settings", dlg =>
        {
            Fetch(dlg, "vtcpilot");
            matched = Status(dlg);
            level = app.Get<TextBox>("_flightLevelText").Text;
            routeFile = File.ReadAllText(Path.Combine(app.Get<JsonlRecorder>("_recorder").SessionDirectory, "simbrief_route.txt")).Trim('\uFEFF');
            matchedAtSite = PlanAtSite(app);
            Fetch(dlg, "otherpilot");
            mismatch = Status(dlg);
            routeAfterMismatch = app.Get<string>("_velratecRoute");
            mismatchAtSite = PlanAtSite(app);
        });
        app.Get<Button>("_simbriefSettingsButton").PerformClick();

        Assert.Equal("SimBrief: loaded/matched", matched);
        Assert.Equal("120", level);
        var session = app.Get<JsonlRecorder>("_recorder");
        Assert.True(File.Exists(Path.Combine(session.SessionDirectory, "simbrief_raw.json")));
        Assert.Equal("CPT DCT OCK DCT KK", routeFile);
        Assert.Equal(("true", "EGKK", true, session.SessionId), (matchedAtSite.GetProperty("available").GetString(), matchedAtSite.GetProperty("destination").GetString(), matchedAtSite.GetProperty("matched_selected_flight").GetBoolean(), matchedAtSite.GetProperty("session_id").GetString()));

        Assert.Equal("SimBrief: route not applied - booked DEP/ARR mismatch", mismatch);
        Assert.Equal("CPT DCT OCK DCT KK", routeAfterMismatch);
        Assert.Equal(("true", "LFPG", false), (mismatchAtSite.GetProperty("available").GetString(), mismatchAtSite.GetProperty("destination").GetString(), mismatchAtSite.GetProperty("matched_selected_flight").GetBoolean()));
        Assert.NotEqual(matchedAtSite.GetProperty("ofp_id").GetString(), mismatchAtSite.GetProperty("ofp_id").GetString());
    }

    [Fact]
    public void FetchAsksForALookupAndAFlightAndReportsAnUnknownUser()
    {
        using var app = new App();
        var text = app.Get<TextBox>("_simbriefText");
        text.Text = "";
        app.Call("FetchSimBriefAsync");
        Assert.Equal("SimBrief: enter username/userid", app.Get<string>("_simbriefStatus"));

        text.Text = "vtcpilot";
        app.Call("FetchSimBriefAsync");
        Assert.Equal("SimBrief: load VelraTec flight first", app.Get<string>("_simbriefStatus"));

        SelectFirstFlight(app);
        text.Text = "nobody";
        app.Call("FetchSimBriefAsync");
        Assert.StartsWith("SimBrief: error - ", app.Get<string>("_simbriefStatus"));
        Assert.False(File.Exists(Path.Combine(app.Get<JsonlRecorder>("_recorder").SessionDirectory, "simbrief_plan.json")));
    }

    [Fact]
    public void SavedLookupIsRefusedWhenBlankAndIsBackAfterARestart()
    {
        string blank = "", saved = "";
        using (var app = new App())
        {
            InDialog("Jet Track SimBrief Settings", dlg =>
            {
                Box(dlg).Text = "  ";
                Click(dlg, "Save");
                blank = Status(dlg);
                Box(dlg).Text = " 612345 ";
                Click(dlg, "Save");
                saved = Status(dlg);
            });
            app.Get<Button>("_simbriefSettingsButton").PerformClick();
        }
        Assert.Equal("SimBrief: enter username/userid before saving", blank);
        Assert.Equal("SimBrief: username/userid saved on this PC", saved);

        using var again = new App();
        Assert.Equal("612345", again.Get<TextBox>("_simbriefText").Text);
    }

    [Fact]
    public void SayIntentionsDialogSavesTheKeySyncsTheFlightToTheSiteAndClearsTheKey()
    {
        using var app = new App();
        SelectFirstFlight(app);
        string savedStatus = "", keyShownAgain = "", cleared = "";
        var closedBySync = false;

        InDialog("Jet Track SayIntentions Settings", dlg =>
        {
            Box(dlg).Text = " 'si-key-1' ";
            Click(dlg, "Save");
            savedStatus = Status(dlg);
            Click(dlg, "Sync SayIntentions");
            closedBySync = Pump(() => !dlg.Visible);
        });
        app.Get<Button>("_sayIntentionsButton").PerformClick();

        Assert.Equal("SayIntentions: pilot key saved locally", savedStatus);
        Assert.True(closedBySync);
        // The site accepts the link only with its secret, a known pilot, a key and the flight.
        Assert.Equal("SayIntentions: flight context updated for VTC101", app.Get<string>("_sayIntentionsStatus"));

        InDialog("Jet Track SayIntentions Settings", dlg =>
        {
            keyShownAgain = Box(dlg).Text;
            Click(dlg, "Clear Key");
            cleared = Status(dlg);
        });
        app.Get<Button>("_sayIntentionsButton").PerformClick();
        Assert.Equal("si-key-1", keyShownAgain);
        Assert.Equal("SayIntentions: local pilot key cleared", cleared);
        Assert.Equal("", SayIntentionsCredentialStore.LoadPilotApiKey());
    }

    [Fact]
    public void SyncIsRefusedWithoutAKeyOrAFlight()
    {
        using var app = new App();
        SayIntentionsCredentialStore.Clear();
        var dialogStatus = "";
        InDialog("Jet Track SayIntentions Settings", dlg =>
        {
            Click(dlg, "Sync SayIntentions");
            dialogStatus = Status(dlg);
        });
        app.Get<Button>("_sayIntentionsButton").PerformClick();
        Assert.Equal("SayIntentions: enter a pilot API key before syncing", dialogStatus);

        Assert.False((bool)app.Call("SyncSayIntentionsVaLinkAsync", " \"\" ", false)!);
        Assert.Equal("SayIntentions: missing pilot API key", app.Get<string>("_sayIntentionsStatus"));
        Assert.False((bool)app.Call("SyncSayIntentionsVaLinkAsync", "si-key-1", false)!);
        Assert.Equal("SayIntentions: load a VelraTec booked flight first", app.Get<string>("_sayIntentionsStatus"));
    }

    private static void SelectFirstFlight(App app)
    {
        app.Get<ComboBox>("_flightCombo").SelectedIndex = 0;
        App.WaitUntil(() => !app.Get<bool>("_flightContextLoading") && app.Get<string>("_velratecRoute").Length > 0);
        Assert.Equal(("EGLL", "EGKK"), (app.Get<string>("_velratecDepIcao"), app.Get<string>("_velratecArrIcao")));
    }

    private static JsonElement PlanAtSite(App app)
        => TestSite.Post("/index.php/JetTrack/flightcontext", new { pilot_id = 1001, session_key = app.Get<string>("_velratecSessionKey"), bid_id = "501" }).GetProperty("simbrief");

    /// <summary>
    /// Runs the steps once the modal dialog with this title is open, then closes it. The steps
    /// only record what they see: the test asserts after the dialog has closed.
    /// </summary>
    private static void InDialog(string title, Action<Form> steps)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Text == title);
            if (dlg is null) return;
            timer.Stop();
            try { steps(dlg); }
            finally { if (dlg.Visible) dlg.Close(); }
        };
        timer.Start();
    }

    private static void Fetch(Form dlg, string lookup)
    {
        Box(dlg).Text = lookup;
        Click(dlg, "Fetch");
        Pump(() => Button(dlg, "Fetch").Enabled);
    }

    private static TextBox Box(Form dlg) => dlg.Controls.OfType<TextBox>().Single();
    private static string Status(Form dlg) => dlg.Controls.OfType<Label>().Last().Text;
    private static Button Button(Form dlg, string text) => dlg.Controls.OfType<Button>().Single(b => b.Text == text);
    private static void Click(Form dlg, string text) => Button(dlg, text).PerformClick();

    private static bool Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return done();
    }
}
