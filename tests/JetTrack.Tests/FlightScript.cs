using System.Reflection;
using JetTrack.Detection;
using JetTrack.Models;

namespace JetTrack.Tests;

/// <summary>
/// Builds a flight's snapshots at 1 Hz with a synthetic clock. Each segment ends at the state its
/// change sets: numbers move there linearly from the previous state, while flags, whole numbers
/// and text take the new value from the segment's first second.
/// </summary>
internal sealed class FlightScript
{
    public const double FieldElevationFt = 100;
    public const double DepartureFuelKg = 6000;
    private static readonly DateTime T0 = new(2025, 6, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly PropertyInfo[] Writable = typeof(SimSnapshot).GetProperties().Where(p => p.CanWrite).ToArray();
    private SimSnapshot _state;

    public List<SimSnapshot> Snapshots { get; } = [];

    public FlightScript(Action<SimSnapshot> initial)
    {
        _state = new SimSnapshot { ProviderName = "script", AircraftTitle = "Test Jet", SimRate = 1, NavLight = true };
        initial(_state);
        Emit(Copy(_state));
    }

    public FlightScript Then(int seconds, Action<SimSnapshot>? change = null)
    {
        var from = _state;
        var to = Copy(from);
        change?.Invoke(to);
        for (var i = 1; i <= seconds; i++)
        {
            var s = Copy(to);
            foreach (var p in Writable.Where(p => p.PropertyType == typeof(double)))
            {
                double a = (double)p.GetValue(from), b = (double)p.GetValue(to);
                p.SetValue(s, a + (b - a) * i / seconds);
            }
            Emit(s);
        }
        _state = to;
        return this;
    }

    /// <summary>
    /// Runs the snapshots through the detector (tracking started by hand on the first one) and
    /// returns its events; optionally collects the phase after each snapshot and hands each
    /// snapshot and then its events on.
    /// </summary>
    public List<FlightEvent> Detect(StateChangeDetector detector, List<string>? phases = null, Action<SimSnapshot>? onSnapshot = null, Action<FlightEvent>? onEvent = null)
    {
        var events = new List<FlightEvent>();
        foreach (var s in Snapshots)
        {
            onSnapshot?.Invoke(s);
            var found = new List<FlightEvent>();
            if (s == Snapshots[0]) found.AddRange(detector.StartTrackingManual(s));
            found.AddRange(detector.Process(s));
            if (onEvent is not null) found.ForEach(onEvent);
            events.AddRange(found);
            if (phases is not null && (phases.Count == 0 || phases[^1] != detector.CurrentPhase)) phases.Add(detector.CurrentPhase);
        }
        return events;
    }

    // Flight profiles: parked cold at a field 100 ft high, then the segments named in each.

    /// <summary>Parked cold, engines started, taxi out, takeoff roll to rollKt.</summary>
    public static FlightScript Departure(double rollKt = 150) => new FlightScript(s =>
        {
            s.OnGround = true;
            s.ParkingBrakeSet = true;
            Height(s, 0);
            s.HeadingTrueDeg = s.HeadingMagDeg = s.TrackTrueDeg = 90;
            s.FuelTotalKg = DepartureFuelKg;
        })
        .Then(10)
        .Then(1, s => { Engines(s, true, 22); s.BeaconLight = true; })
        .Then(29, s => s.FuelTotalKg = 5995)
        .Then(60, s => { s.ParkingBrakeSet = false; Speed(s, 15); s.FuelTotalKg = 5970; })
        .Then(30, s => { N1(s, 90); Speed(s, rollKt); s.StrobeLight = true; s.FuelTotalKg = 5900; });

    /// <summary>Lifts off into a 2000 fpm climb at 160 kt.</summary>
    public FlightScript Liftoff() => Then(5, s => { s.OnGround = false; Height(s, 100); s.VerticalSpeedFpm = 2000; Speed(s, 160); });

    /// <summary>Flare to 200 fpm down, touchdown, rollout, taxi in, stop and shut down.</summary>
    public FlightScript Land() => this
        .Then(5, s => { Height(s, 10); s.VerticalSpeedFpm = -200; Speed(s, 135); })
        .Then(2, s => Height(s, 3))
        .Then(1, s => { s.OnGround = true; Height(s, 0); Speed(s, 130); })
        .Then(30, s => { Speed(s, 20); N1(s, 22); s.VerticalSpeedFpm = 0; })
        .Then(60, s => { Speed(s, 15); s.FuelTotalKg -= 20; })
        .Then(10, s => { Speed(s, 0); s.ParkingBrakeSet = true; })
        .Then(1, s => { Engines(s, false, 0); s.BeaconLight = s.StrobeLight = false; })
        .Then(9);

    /// <summary>Departure, climb to 6100 ft, cruise, descent, approach with gear and flaps 3, landing.</summary>
    public static FlightScript NormalFlight() => Departure()
        .Liftoff()
        .Then(180, s => { Height(s, 6000); Speed(s, 250); s.FuelTotalKg = 5600; })
        .Then(5, s => { Height(s, 6100); s.VerticalSpeedFpm = 0; })
        .Then(60, s => s.FuelTotalKg = 5450)
        .Then(5, s => { Height(s, 6000); s.VerticalSpeedFpm = -1500; })
        .Then(100, s => { Height(s, 3500); Speed(s, 200); s.FuelTotalKg = 5300; })
        .Then(5, s => { s.GearHandleDown = true; s.FlapsHandleIndex = 3; s.VerticalSpeedFpm = -700; Speed(s, 140); Height(s, 3440); })
        .Then(290, s => { Height(s, 120); s.FuelTotalKg = 5150; })
        .Land();

    public static void Height(SimSnapshot s, double radioFt)
    {
        s.RadioAltitudeFt = radioFt;
        s.AltitudeAmslFt = s.IndicatedAltitudeFt = FieldElevationFt + radioFt;
    }

    public static void Speed(SimSnapshot s, double kt) => s.IndicatedAirspeedKt = s.TrueAirspeedKt = s.GroundSpeedKt = kt;

    public static void N1(SimSnapshot s, double percent) => s.Engine1N1Percent = s.Engine2N1Percent = percent;

    public static void Engines(SimSnapshot s, bool running, double n1)
    {
        s.Engine1Running = s.Engine2Running = running;
        s.Engine1FuelValveRaw = s.Engine2FuelValveRaw = running ? 1 : 0;
        s.Engine1FuelFlowPph = s.Engine2FuelFlowPph = running ? 600 : 0;
        N1(s, n1);
    }

    private void Emit(SimSnapshot s)
    {
        s.Sequence = Snapshots.Count + 1;
        s.Utc = T0.AddSeconds(Snapshots.Count);
        Snapshots.Add(s);
    }

    private static SimSnapshot Copy(SimSnapshot source)
    {
        var copy = new SimSnapshot();
        foreach (var p in Writable) p.SetValue(copy, p.GetValue(source));
        return copy;
    }
}
