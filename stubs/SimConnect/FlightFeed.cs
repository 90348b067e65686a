// Part of the stand-in for the simulator SDK (Microsoft.FlightSimulator.SimConnect), used because
// the simulator cannot run on these machines: the recorded flight it replays. One JSON object a
// line: "t" (seconds since the first connection), optional "quit": true, and SimVar values keyed
// by the names the client registers, in the units it registers them with.
using System.Text.Json;

namespace Microsoft.FlightSimulator.SimConnect;

internal sealed class FlightFeed
{
    internal sealed class Keyframe
    {
        public double T;
        public bool Quit;
        // Every value known at this keyframe: the ones on its line plus those carried forward.
        public Dictionary<string, double> Numbers = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Strings = new(StringComparer.OrdinalIgnoreCase);
    }

    public List<Keyframe> Keyframes { get; } = new();
    public string FileName { get; }

    private FlightFeed(string path) => FileName = Path.GetFileName(path);

    public static FlightFeed Load(string path)
    {
        var feed = new FlightFeed(path);
        Keyframe? last = null;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var doc = JsonDocument.Parse(line);
            var kf = new Keyframe();
            if (last is not null)
            {
                kf.Numbers = new(last.Numbers, StringComparer.OrdinalIgnoreCase);
                kf.Strings = new(last.Strings, StringComparer.OrdinalIgnoreCase);
            }
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.NameEquals("t")) kf.T = p.Value.GetDouble();
                else if (p.NameEquals("quit")) kf.Quit = p.Value.ValueKind == JsonValueKind.True;
                else if (p.Value.ValueKind == JsonValueKind.String) kf.Strings[p.Name] = p.Value.GetString()!;
                else if (p.Value.ValueKind == JsonValueKind.True) kf.Numbers[p.Name] = 1;
                else if (p.Value.ValueKind == JsonValueKind.False) kf.Numbers[p.Name] = 0;
                else kf.Numbers[p.Name] = p.Value.GetDouble();
            }
            feed.Keyframes.Add(kf);
            last = kf;
        }
        return feed;
    }

    /// <summary>Index of the last keyframe at or before t (the first one before it starts).</summary>
    private int IndexAt(double t)
    {
        int i = 0;
        while (i + 1 < Keyframes.Count && Keyframes[i + 1].T <= t) i++;
        return i;
    }

    /// <summary>Linear between the two keyframes around t, or the earlier one's value when step is set.</summary>
    public double NumberAt(string name, double t, bool step)
    {
        if (Keyframes.Count == 0) return 0;
        int i = IndexAt(t);
        var a = Keyframes[i];
        double va = a.Numbers.TryGetValue(name, out var x) ? x : 0;
        if (step || i + 1 >= Keyframes.Count || t <= a.T) return va;
        var b = Keyframes[i + 1];
        double vb = b.Numbers.TryGetValue(name, out var y) ? y : 0;
        return va + (vb - va) * (t - a.T) / (b.T - a.T);
    }

    public string StringAt(string name, double t)
    {
        if (Keyframes.Count == 0) return "";
        return Keyframes[IndexAt(t)].Strings.TryGetValue(name, out var s) ? s : "";
    }
}
