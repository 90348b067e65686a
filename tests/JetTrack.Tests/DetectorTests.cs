using JetTrack.Detection;
using JetTrack.Models;
using Xunit;
using static JetTrack.Tests.FlightScript;

namespace JetTrack.Tests;

/// <summary>
/// Each test creates its own StateChangeDetector, so no detector state carries over from one test
/// to another.
/// </summary>
public class DetectorTests
{
    [Fact]
    public void Flight_gives_phase_sequence_and_its_events()
    {
        var detector = new StateChangeDetector();
        var phases = new List<string>();
        var events = NormalFlight().Detect(detector, phases);

        Assert.Equal(new[] { "preflight", "taxi_out", "takeoff_roll", "airborne", "climb", "cruise", "descent", "approach", "final_approach", "rollout", "taxi_in", "parked" }, phases);
        var milestones = new[] { "tracking_started_manual", "taxi_started", "takeoff_roll_started", "liftoff", "touchdown", "parked" };
        // Filtering to the milestones lets other events interleave, but the milestones must still
        // come out in this order.
        Assert.Equal(milestones, events.Select(e => e.EventType).Where(milestones.Contains));
        var touchdown = events.Single(e => e.EventType == "touchdown");
        // Compared to 6 decimal places, so small floating-point differences in the touchdown rate
        // still pass.
        Assert.Equal(-200.0, (double)touchdown.Data["touchdown_vs_fpm"]!, 6);
        Assert.DoesNotContain(events, e => e.Severity is "warning" or "critical");
    }

    [Fact]
    public void Rejected_takeoff_with_reverse_is_no_liftoff_and_no_reverse_misuse()
    {
        var detector = new StateChangeDetector();
        var phases = new List<string>();
        // The roll speed of 100 kt is the value expected later as max_speed_kt.
        var events = Departure(rollKt: 100)
            .Then(15, s => { N1(s, 20); Speed(s, 20); s.ReverseThrust1Engaged = s.ReverseThrust2Engaged = true; })
            .Then(12, s => { s.ReverseThrust1Engaged = s.ReverseThrust2Engaged = false; Speed(s, 10); })
            .Then(25)
            .Detect(detector, phases);

        var rto = events.Single(e => e.EventType == "rejected_takeoff_detected");
        Assert.Equal(100.0, (double)rto.Data["max_speed_kt"]!, 6);
        Assert.Equal(true, rto.Data["reverse_thrust_observed"]);
        Assert.Contains(events, e => e.EventType == "reverse_thrust_started_during_rejected_takeoff_candidate");
        Assert.DoesNotContain(events, e => e.EventType is "liftoff" or "reverse_thrust_used_before_touchdown" or "reverse_thrust_used_on_stand");
        // Skip(2) drops the two phases before the roll; after the rejected takeoff the phase goes
        // back to taxi_out.
        Assert.Equal(new[] { "takeoff_roll", "rejected_takeoff", "taxi_out" }, phases.Skip(2));
    }

    [Fact]
    public void Go_around_ends_the_approach_and_a_new_approach_lands()
    {
        var detector = new StateChangeDetector();
        var phases = new List<string>();
        var events = Departure()
            .Liftoff()
            .Then(90, s => { Height(s, 3000); Speed(s, 200); })
            .Then(5, s => s.VerticalSpeedFpm = -1000)
            .Then(30, s => Height(s, 2500))
            .Then(5, s => { s.GearHandleDown = true; s.FlapsHandleIndex = 3; s.VerticalSpeedFpm = -700; Speed(s, 140); Height(s, 2440); })
            .Then(130, s => Height(s, 500))
            .Then(5, s => { s.GearHandleDown = false; s.FlapsHandleIndex = 1; s.VerticalSpeedFpm = 1500; Speed(s, 160); Height(s, 600); })
            .Then(60, s => { Height(s, 2100); Speed(s, 180); })
            .Then(5, s => { s.GearHandleDown = true; s.FlapsHandleIndex = 3; s.VerticalSpeedFpm = -700; Speed(s, 140); Height(s, 2050); })
            .Then(165, s => Height(s, 120))
            .Land()
            .Detect(detector, phases);

        var sequence = new[] { "approach_started", "go_around_detected", "touchdown" };
        // approach_started appears twice because the second approach follows the go-around.
        Assert.Equal(new[] { "approach_started", "go_around_detected", "approach_started", "touchdown" }, events.Select(e => e.EventType).Where(sequence.Contains));
        Assert.Equal(true, events.Last(e => e.EventType == "approach_started").Data["after_go_around"]);
        // The phases are compared from the first final_approach onward, covering the go-around and
        // the second approach.
        Assert.Equal(new[] { "final_approach", "go_around", "approach", "final_approach", "rollout" }, phases.SkipWhile(p => p != "final_approach").Take(5));
    }

    [Fact]
    public void Reverse_reselected_on_the_ground_after_the_landing_reverse_gives_no_more_events()
    {
        var detector = new StateChangeDetector();
        void Reverse(SimSnapshot s, bool on) => s.ReverseThrust1Engaged = s.ReverseThrust2Engaged = on;
        var events = Departure().Liftoff()
            .Then(90, s => { Height(s, 2000); Speed(s, 180); })
            .Then(5, s => s.VerticalSpeedFpm = -800)
            .Then(150, s => { Height(s, 50); Speed(s, 140); })
            .Then(5, s => { Height(s, 10); s.VerticalSpeedFpm = -200; Speed(s, 135); })
            .Then(2, s => Height(s, 3))
            .Then(1, s => { s.OnGround = true; Height(s, 0); Speed(s, 130); s.VerticalSpeedFpm = 0; })
            .Then(20, s => { Speed(s, 70); Reverse(s, true); })
            .Then(5, s => { Speed(s, 40); Reverse(s, false); })
            .Then(10, s => { Speed(s, 10); Reverse(s, true); })
            .Then(5, s => Reverse(s, false))
            .Detect(detector);

        // Reverse is engaged twice after touchdown, the second time at 10 kt, yet only one
        // start/stop pair is expected.
        Assert.Single(events, e => e.EventType == "reverse_thrust_started");
        Assert.Single(events, e => e.EventType == "reverse_thrust_stopped");
    }

    [Fact]
    public void Climb_during_descent_is_reported_once_per_climb()
    {
        var detector = new StateChangeDetector();
        var events = Departure()
            .Liftoff()
            .Then(180, s => { Height(s, 6000); Speed(s, 250); })
            .Then(5, s => { Height(s, 6100); s.VerticalSpeedFpm = 0; })
            .Then(60)
            .Then(5, s => { Height(s, 6000); s.VerticalSpeedFpm = -1500; })
            .Then(40, s => Height(s, 5000))
            .Then(5, s => { s.VerticalSpeedFpm = 1500; Height(s, 5100); })
            .Then(40, s => Height(s, 6100))
            .Then(5, s => { s.VerticalSpeedFpm = 0; Height(s, 6100); })
            .Then(30)
            .Detect(detector);

        Assert.Contains(events, e => e.EventType == "descent_started");
        // The climb from 5000 to 6100 spans several steps but must be reported once.
        Assert.Single(events, e => e.EventType == "descent_interrupted_step_climb");
    }

    [Fact]
    public void Bank_over_30_fires_once_per_episode_held_5_seconds()
    {
        var detector = new StateChangeDetector();
        var events = new FlightScript(s => { Height(s, 5000); Speed(s, 250); s.BeaconLight = true; })
            .Then(1, s => s.BankDeg = 35).Then(4)
            .Then(1, s => s.BankDeg = 0)
            .Then(1, s => s.BankDeg = -35).Then(10)
            .Detect(detector);

        // Only the first episode is expected to produce an event, even though the bank later
        // reaches -35 and stays there longer.
        var bank = Assert.Single(events, e => e.EventType.StartsWith("bank_angle_exceeded_"));
        Assert.Equal("bank_angle_exceeded_30", bank.EventType);
        // Five seconds is the 1 s step that sets 35° plus the 4 s it is held, before the bank
        // returns to 0.
        Assert.Equal(5.0, (double)bank.Data["duration_seconds"]!);
        Assert.Equal(35.0, (double)bank.Data["max_value"]!);
        Assert.Equal("caution", bank.Severity);
    }
}
