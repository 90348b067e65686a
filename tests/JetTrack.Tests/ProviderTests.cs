/*
 * Both tests write a feed file with SimFeed, which points SIMCONNECT_FEED at it, before creating
 * the SimConnectProvider, so the provider reads that file when it connects. After ConnectAsync,
 * each RequestSnapshotAsync queues a sample, and ReceiveMessage delivers what is pending through
 * the SnapshotReceived or ConnectionLost events. Disposing the feed restores the variable and
 * deletes the file.
 */
using JetTrack.Models;
using JetTrack.Providers;
using Xunit;

namespace JetTrack.Tests;

// SIMCONNECT_FEED and the SimConnect stand-in's replay are the whole process's, and the windows
// connect to the simulator by themselves: one at a time with the window tests.
[Collection("window")]
public class ProviderTests
{
    [Fact]
    public async Task Feed_values_become_snapshots_in_the_programs_units_numbered_in_order()
    {
        // Angles are given in radians and fuel weight in pounds, so the assertions below check the
        // conversion into degrees and kilograms.
        using var feed = new SimFeed(
            "{\"t\": 0, \"TITLE\": \"Test Jet\", \"SIM ON GROUND\": 1, \"PLANE HEADING DEGREES TRUE\": -1.5707963267948966, " +
            "\"PLANE BANK DEGREES\": 0.17453292519943295, \"PLANE PITCH DEGREES\": -0.08726646259971647, \"FUEL TOTAL QUANTITY WEIGHT\": 1000, " +
            "\"GENERAL ENG FUEL VALVE:1\": 1, \"TURB ENG N1:1\": 20, \"GENERAL ENG FUEL VALVE:2\": 0, \"GENERAL ENG COMBUSTION:2\": 1}");
        using var provider = new SimConnectProvider(IntPtr.Zero);
        var snapshots = new List<SimSnapshot>();
        provider.SnapshotReceived += (_, s) => snapshots.Add(s);

        await provider.ConnectAsync(CancellationToken.None);
        await provider.RequestSnapshotAsync(CancellationToken.None);
        await provider.RequestSnapshotAsync(CancellationToken.None);
        // A single ReceiveMessage delivers both requested samples, which is why the sequence check
        // expects 1 and 2.
        provider.ReceiveMessage();

        Assert.Equal(new long[] { 1, 2 }, snapshots.Select(s => s.Sequence));
        var snap = snapshots[0];
        Assert.Equal("Test Jet", snap.AircraftTitle);
        Assert.True(snap.OnGround);
        // A heading of -π/2 rad wraps to 270°, a bank of 0.1745 rad becomes 10°, and a pitch of
        // -0.0873 rad is reported as +5°, with the sign turned around.
        Assert.Equal(270.0, snap.HeadingTrueDeg, 6);
        Assert.Equal(10.0, snap.BankDeg, 6);
        Assert.Equal(5.0, snap.PitchDeg, 6);
        Assert.Equal(1000.0, snap.FuelTotalLb, 6);
        // Pounds are multiplied by 0.45359237, so 1000 lb gives 453.59237 kg.
        Assert.Equal(453.59237, snap.FuelTotalKg, 6);
        Assert.True(snap.Engine1Running);
        Assert.False(snap.Engine2Running); // combustion without an open fuel valve
    }

    [Fact]
    public async Task A_simulator_that_quits_is_reported_once_as_a_lost_connection()
    {
        using var feed = new SimFeed("{\"t\": 0, \"quit\": true}");
        using var provider = new SimConnectProvider(IntPtr.Zero);
        var lost = new List<string>();
        provider.ConnectionLost += (_, reason) => lost.Add(reason);

        await provider.ConnectAsync(CancellationToken.None);
        Assert.True(provider.IsConnected);
        // The quit line is read only here, so the connection stays up until this call.
        provider.ReceiveMessage();

        Assert.Equal(new[] { "Simulator quit/disconnected." }, lost);
        Assert.False(provider.IsConnected);
    }
}

/// <summary>
/// A feed file of the test's own for the SimConnect stand-in, named in SIMCONNECT_FEED until
/// disposed; then SIMCONNECT_FEED is as it was (unset: no simulator).
/// </summary>
internal sealed class SimFeed : IDisposable
{
    /// <summary>
    /// This is captured at construction so that Dispose can put it back; a null value unsets the
    /// variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("SIMCONNECT_FEED");
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jt-feed-" + Guid.NewGuid().ToString("N"))).FullName;

    public SimFeed(params string[] lines)
    {
        var path = Path.Combine(_dir, "feed.jsonl");
        File.WriteAllLines(path, lines);
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SIMCONNECT_FEED", _previous);
        Directory.Delete(_dir, true);
    }
}
