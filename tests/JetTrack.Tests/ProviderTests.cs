using System.Diagnostics;
using JetTrack.Models;
using JetTrack.Providers;
using Xunit;

namespace JetTrack.Tests;

public class ProviderTests
{
    // The SimConnect stand-in keeps its feed and clock for the whole process (time counts from the
    // first connection), so the provider is exercised by this one test only.
    [Fact]
    public async Task Feed_becomes_snapshots_until_its_quit_keyframe_loses_the_connection()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jt-feed-" + Guid.NewGuid().ToString("N"))).FullName;
        var feed = Path.Combine(dir, "feed.jsonl");
        File.WriteAllLines(feed,
        [
            "{\"t\": 0, \"TITLE\": \"Test Jet\", \"SIM ON GROUND\": 1, \"PLANE HEADING DEGREES TRUE\": -1.5707963267948966, " +
            "\"PLANE BANK DEGREES\": 0.17453292519943295, \"PLANE PITCH DEGREES\": -0.08726646259971647, \"FUEL TOTAL QUANTITY WEIGHT\": 1000, " +
            "\"GENERAL ENG FUEL VALVE:1\": 1, \"TURB ENG N1:1\": 20, \"GENERAL ENG FUEL VALVE:2\": 0, \"GENERAL ENG COMBUSTION:2\": 1}",
            "{\"t\": 1, \"quit\": true}"
        ]);
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", feed);

        using var provider = new SimConnectProvider(IntPtr.Zero);
        var snapshots = new List<SimSnapshot>();
        string? lost = null;
        provider.SnapshotReceived += (_, s) => snapshots.Add(s);
        provider.ConnectionLost += (_, reason) => lost = reason;

        await provider.ConnectAsync(CancellationToken.None);
        var sinceConnect = Stopwatch.StartNew();
        await provider.RequestSnapshotAsync(CancellationToken.None);
        await provider.RequestSnapshotAsync(CancellationToken.None);
        provider.ReceiveMessage();

        Assert.Equal(new long[] { 1, 2 }, snapshots.Select(s => s.Sequence));
        var snap = snapshots[0];
        Assert.Equal("Test Jet", snap.AircraftTitle);
        Assert.True(snap.OnGround);
        Assert.Equal(270.0, snap.HeadingTrueDeg, 6);
        Assert.Equal(10.0, snap.BankDeg, 6);
        Assert.Equal(5.0, snap.PitchDeg, 6);
        Assert.Equal(1000.0, snap.FuelTotalLb, 6);
        Assert.Equal(453.59237, snap.FuelTotalKg, 6);
        Assert.True(snap.Engine1Running);
        Assert.False(snap.Engine2Running); // combustion without an open fuel valve
        Assert.Null(lost);

        Thread.Sleep(Math.Max(0, 1100 - (int)sinceConnect.ElapsedMilliseconds));
        provider.ReceiveMessage();

        Assert.NotNull(lost);
        Assert.False(provider.IsConnected);
        Directory.Delete(dir, true);
    }
}
