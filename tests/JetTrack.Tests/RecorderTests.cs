using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JetTrack.Detection;
using JetTrack.Models;
using JetTrack.Recording;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace JetTrack.Tests;

public class RecorderTests
{
    [Fact]
    public void Flight_is_recorded_summarised_and_its_protected_chain_reads_back()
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

        // The protected copy of samples.jsonl: unwrap the session key, decrypt every record and follow the chain.
        var protectedDir = Path.Combine(sessionDir, "protected");
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(protectedDir, "session_manifest.json")));
        var wrapped = Convert.FromBase64String(manifest.RootElement.GetProperty("ProtectedSessionKey").GetString()!);
        var key = ProtectedData.Unprotect(wrapped, null, DataProtectionScope.CurrentUser);
        var records = File.ReadAllLines(Path.Combine(protectedDir, "samples.jtl"));
        Assert.Equal(sampleLines.Length, records.Length);
        var previous = "";
        for (var i = 0; i < records.Length; i++)
        {
            using var doc = JsonDocument.Parse(records[i]);
            var r = doc.RootElement;
            var plain = Decrypt(key, r);
            Assert.Equal(sampleLines[i], plain);
            var plainSha = Sha256Hex(plain);
            Assert.Equal(plainSha, r.GetProperty("PlainSha256").GetString());
            Assert.Equal(previous, r.GetProperty("PreviousHash").GetString());
            Assert.Equal(Sha256Hex($"samples|{i + 1}|{previous}|{plainSha}"), r.GetProperty("RecordHash").GetString());
            previous = r.GetProperty("RecordHash").GetString()!;
        }
        Directory.Delete(baseDir, true);
    }

    private static string Decrypt(byte[] key, JsonElement record)
    {
        byte[] Field(string name) => Convert.FromBase64String(record.GetProperty(name).GetString()!);
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(false, new AeadParameters(new KeyParameter(key), 128, Field("Nonce"), Field("Aad")));
        var input = Field("Data").Concat(Field("Tag")).ToArray();
        var output = new byte[gcm.GetOutputSize(input.Length)];
        var length = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        length += gcm.DoFinal(output, length);
        return Encoding.UTF8.GetString(output, 0, length);
    }

    private static string Sha256Hex(string text)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
    }
}
