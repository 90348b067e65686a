using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace JetTrack.Tests;

/// <summary>
/// The booked flights on the map page: the page's messages go in through the map control's
/// WebMessageReceived as the stand-in posts them; the site's list is checked on the site itself.
/// </summary>
[Collection("window")]
public class MapTests
{
    [Fact]
    public void SelectingAFlightLoadsItsContextAndDrawsItsRoute()
    {
        using var app = OpenWithMap();
        SelectAndLoad(app, 1);

        Assert.StartsWith("Flight locked: VTC202", Status(app));
        Assert.Equal("EGKK", app.Get<string>("_velratecDepIcao"));
        Assert.Equal("EHAM", app.Get<string>("_velratecArrIcao"));
        Assert.Equal("DVR L9 KONAN UL607 REDFA", app.Get<string>("_velratecRoute"));
        Assert.Contains("setRoute(51.1537,-0.1821,52.3086,4.7639,'EGKK','EHAM')", app.Get<WebView2>("_mapWebView").Text);

        // Fly This loads the selected flight from the site again.
        app.Set("_velratecArrIcao", "");
        Post(app, "velratec-fly");
        App.WaitUntil(() => app.Get<string>("_velratecArrIcao") == "EHAM");
    }

    [Fact]
    public void ClearConfirmedRemovesTheBookingOnTheSite()
    {
        using var app = OpenWithMap();
        var key = app.Get<string>("_velratecSessionKey");
        Assert.Contains("503", SiteBids(key));
        // The index of bid 503 in the window's list, so the booking removed is the same one later
        // checked on the site.
        SelectAndLoad(app, BidIds(app).IndexOf("503"));

        App.Answer("Yes");
        Post(app, "velratec-clear");
        App.WaitUntil(() => !BidIds(app).Contains("503"));

        Assert.DoesNotContain("503", SiteBids(key));
        Assert.Equal("Booked flight removed", Status(app));
        Assert.Equal("", app.Get<string>("_velratecFlightNum"));
    }

    [Fact]
    public void ClearKeepsTheBookingWhenDeclinedOrRefusedBySite()
    {
        using var app = OpenWithMap();
        var key = app.Get<string>("_velratecSessionKey");

        SelectAndLoad(app, 1);
        App.Answer("No");
        Post(app, "velratec-clear");
        App.WaitUntil(() => Status(app) == "Flight cleared - booking kept on VelraTec");
        // -1 means no flight is selected.
        Assert.Equal(-1, app.Get<ComboBox>("_flightCombo").SelectedIndex);
        Assert.Equal("", app.Get<string>("_velratecFlightNum"));

        // The site refuses an expired session: the flight is still dropped, the booking stays.
        SelectAndLoad(app, 1);
        // The site refuses the wrong key. SiteBids still uses the real key kept above, so it sees
        // the booking that stayed.
        app.Set("_velratecSessionKey", "expired");
        App.Answer("Yes");
        Post(app, "velratec-clear");
        App.WaitUntil(() => Status(app) == "Flight cleared - booking kept on VelraTec");
        Assert.Equal("", app.Get<string>("_velratecFlightNum"));
        Assert.Contains("502", SiteBids(key));
    }

    [Fact]
    public void ManualRouteAndLevelApplyUntilTrackingStartsThenAreRefused()
    {
        using var app = OpenWithMap();
        SelectAndLoad(app, 1);

        // The double space and lower case are normalised, so the stored route is "DVR L9 KONAN".
        Post(app, "velratec-route:dvr%20%20l9%20konan");
        // Three bare digits are a flight level, below FL 100 too.
        Post(app, "velratec-fl:040");
        // "040" means FL 40, which is 40 × 100 = 4000 ft.
        App.WaitUntil(() => app.Get<int?>("_manualCruiseAltitudeFt") == 4000);
        Post(app, "velratec-fl:FL350");
        App.WaitUntil(() => app.Get<int?>("_manualCruiseAltitudeFt") == 35000);
        Assert.Equal("DVR L9 KONAN", app.Get<string>("_manualRouteOverride"));
        Assert.Equal("Manual route | FL 350 | DVR L9 KONAN", app.Get<Label>("_simbriefStatusLabel").Text);

        // An empty route gives the flight's own route back.
        Post(app, "velratec-route:");
        App.WaitUntil(() => app.Get<string>("_manualRouteOverride") == "");
        Assert.Equal("SimBrief route | FL 350 | DVR L9 KONAN UL607 REDFA", app.Get<Label>("_simbriefStatusLabel").Text);
        Post(app, "velratec-route:DVR%20L9");
        App.WaitUntil(() => app.Get<string>("_manualRouteOverride") == "DVR L9");

        app.Feed(App.Parked());
        app.Get<Button>("_startButton").PerformClick();
        App.WaitUntil(() => app.Get<bool>("_sessionRouteFlightLevelLocked"));

        Post(app, "velratec-route:DCT%20XYZ");
        Post(app, "velratec-fl:380");
        // A refused message changes nothing that can be waited on, so the UI is pumped for a fixed
        // half second and then checked.
        Pump(0.5);
        Assert.Equal("DVR L9", app.Get<string>("_manualRouteOverride"));
        Assert.Equal("DVR L9", app.Get<TextBox>("_routeOverrideText").Text);
        Assert.Equal(35000, app.Get<int?>("_manualCruiseAltitudeFt"));
        Assert.Equal("350", app.Get<TextBox>("_flightLevelText").Text);
        Assert.Equal("DVR L9", app.Get<string>("_lockedSessionRoute"));

        // A map refresh with no sample yet clears the aircraft.
        app.Call("RefreshMapAircraftAsync", (object?)null);
        Assert.False(app.Get<bool>("_mapHasValidAircraft"));
    }

    private static App OpenWithMap()
    {
        var app = new App();
        // Messages posted before the map is ready would not be handled.
        App.WaitUntil(() => app.Get<bool>("_mapReady"));
        return app;
    }

    /// <summary>Posts the text as the map page's web message, as the stand-in's box does on Enter.</summary>
    private static void Post(App app, string message)
    {
        var core = app.Get<WebView2>("_mapWebView").CoreWebView2!;
        // RaiseWebMessage is non-public and invoked through reflection; DoEvents then lets the
        // window's handlers run.
        typeof(CoreWebView2).GetMethod("RaiseWebMessage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(core, new object[] { message });
        Application.DoEvents();
    }

    private static void SelectAndLoad(App app, int index)
    {
        Post(app, "velratec-select:" + index);
        // Waits for both the status and the end of context loading, so later reads see the loaded
        // flight.
        App.WaitUntil(() => Status(app).StartsWith("Flight locked") && !app.Get<bool>("_flightContextLoading"));
    }

    private static string Status(App app) => app.Get<Label>("_loginStatusLabel").Text;

    private static List<string> BidIds(App app) =>
        app.Get<IList>("_flightOptions").Cast<object>().Select(o => (string)o.GetType().GetProperty("BidId")!.GetValue(o)).ToList();

    private static List<string> SiteBids(string key) =>
        TestSite.Post("/index.php/JetTrack/flightcontext", new { pilot_id = 1001, session_key = key, list_only = 1 })
            .GetProperty("bids").EnumerateArray().Select(b => b.GetProperty("bidid").ToString()).ToList();

    private static void Pump(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
