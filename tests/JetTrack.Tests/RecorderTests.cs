using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Recording;
using Xunit;

namespace JetTrack.Tests;

public class RecorderTests
{
    [Fact]
    public void Flight_is_recorded_summarised_and_its_protected_chains_match_the_logs_and_the_seal()
    {
        var baseDir = Path.Combine(Path.GetTempPath(), "jt-rec-" + Guid.NewGuid().ToString("N"));
        var flight = FlightScript.NormalFlight();
        string sessionDir;
        List<FlightEvent> events;
        using (var recorder = new JsonlRecorder(baseDir, "session-1"))
        {
            events = flight.Detect(new StateChangeDetector(), onSnapshot: recorder.WriteSnapshot, onEvent: recorder.WriteEvent);
            recorder.StopRecordingAndSeal();
            sessionDir = recorder.SessionDirectory;
        }

        var sampleLines = File.ReadAllLines(Path.Combine(sessionDir, "samples.jsonl"));
        Assert.Equal(flight.Snapshots.Count, sampleLines.Length);
        Assert.Equal(events.Count, File.ReadAllLines(Path.Combine(sessionDir, "events.jsonl")).Length);

        var summary = JsonSerializer.Deserialize<SessionSummary>(File.ReadAllText(Path.Combine(sessionDir, "summary.json")))!;
        DateTime At(string type) => events.First(e => e.EventType == type).Utc;
        Assert.Equal(At("taxi_started"), summary.TaxiStartedUtc);
        Assert.Equal(At("liftoff"), summary.TakeoffUtc);
        Assert.Equal(At("cruise_inferred"), summary.CruiseStartedUtc);
        Assert.Equal(At("approach_started"), summary.ApproachStartedUtc);
        Assert.Equal(At("touchdown"), summary.TouchdownUtc);
        Assert.Equal(At("parked"), summary.ParkedUtc);
        Assert.Equal(-200.0, summary.TouchdownVsFpm!.Value, 6);
        Assert.Equal(FlightScript.DepartureFuelKg, summary.DepartureFuelAnchorKg!.Value, 6);
        Assert.Equal("pre_engine_total_fuel", summary.DepartureFuelAnchorSource);
        var parkedFuel = flight.Snapshots.Single(s => s.Utc == At("parked")).FuelTotalKg;
        Assert.Equal(parkedFuel, summary.FinalFuelAnchorKg!.Value, 6);
        Assert.Equal("parked", summary.FinalFuelAnchorSource);
        Assert.Equal(FlightScript.DepartureFuelKg - parkedFuel, summary.BlockFuelUsedKg!.Value, 6);
        Assert.True(summary.SessionValidForPirep);
        Assert.False(summary.RequiresReview);
        Assert.Empty(summary.ReviewReasons);

        // The protected copies of both logs: each record has the SHA-256 of its line and links to
        // the record before; the seal names each chain's length and last hash.
        var protectedDir = Path.Combine(sessionDir, "protected");
        var streams = JsonNode.Parse(File.ReadAllText(Path.Combine(protectedDir, "session_seal.json")))!["Streams"]!;
        foreach (var stream in new[] { "samples", "events" })
        {
            var lines = File.ReadAllLines(Path.Combine(sessionDir, stream + ".jsonl"));
            var records = File.ReadAllLines(Path.Combine(protectedDir, stream + ".jtl")).Select(l => JsonNode.Parse(l)!).ToList();
            Assert.Equal(lines.Length, records.Count);
            var previous = "";
            for (var i = 0; i < records.Count; i++)
            {
                var plainSha = Sha256Hex(lines[i]);
                Assert.Equal((plainSha, previous), ((string)records[i]["PlainSha256"]!, (string)records[i]["PreviousHash"]!));
                previous = Sha256Hex($"{stream}|{i + 1}|{previous}|{plainSha}");
                Assert.Equal(previous, (string)records[i]["RecordHash"]!);
            }
            Assert.Equal((lines.Length, previous), ((int)streams[stream]!["Count"]!, (string)streams[stream]!["FinalHashHex"]!));
        }
        Directory.Delete(baseDir, true);
    }

    private static string Sha256Hex(string text)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
