using System.Windows.Forms;
using JetTrack.Models;
using JetTrack.Recording;
using Xunit;

namespace JetTrack.Tests;

[Collection("window")]
public class SimulatorTests
{
    // No sample is handed to the window here: its poll timer connects to the SimConnect stand-in,
    // asks for samples, and the stand-in's window message brings them in.
    [Fact]
    public void TheWindowConnectsToTheSimulatorByItselfAndKeepsTakingItsSamples()
    {
        using var feed = new SimFeed("{\"t\": 0, \"TITLE\": \"Feed Jet\", \"SIM ON GROUND\": 1, \"PLANE LATITUDE\": 51.47, " +
            "\"PLANE LONGITUDE\": -0.4543, \"PLANE ALTITUDE\": 83, \"BRAKE PARKING POSITION\": 1}");
        using var app = new App();

        App.WaitUntil(() => app.Get<SimSnapshot?>("_lastSnapshot")?.Sequence >= 2);
        var last = app.Get<SimSnapshot>("_lastSnapshot");
        Assert.Equal(("Feed Jet", 51.47, -0.4543, 83.0), (last.AircraftTitle, last.LatitudeDeg, last.LongitudeDeg, last.AltitudeAmslFt));
        Assert.Equal(StatusLight.LightState.Green, app.Get<StatusLight>("_simLight").State);
        Assert.Equal("Simulator: connected", app.Get<Label>("_simIndicatorLabel").Text);
        var capabilities = File.ReadAllText(Path.Combine(app.Get<JsonlRecorder>("_recorder").SessionDirectory, "capabilities.json"));
        Assert.Contains("\"ProviderName\": \"SimConnect\"", capabilities);
    }
}
