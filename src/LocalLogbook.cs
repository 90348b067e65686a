namespace JetTrack;

/// <summary>
/// One flight in the logbook window: a session saved on this machine, or a PIREP read from the
/// site. Public properties, because the logbook grid binds to them.
/// </summary>
public sealed class LocalLogbookRecord
{
    public string SessionId { get; set; } = "";
    public int PirepId { get; set; }
    public int PilotId { get; set; }
    public string PilotCode { get; set; } = "";
    public string FlightNumber { get; set; } = "";
    public string Departure { get; set; } = "";
    public string Arrival { get; set; } = "";
    public string ScheduledArrival { get; set; } = "";
    public string ActualArrival { get; set; } = "";
    public string Route { get; set; } = "";
    public string SimAircraft { get; set; } = "";
    public string AircraftProfile { get; set; } = "";
    public DateTime? StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public DateTime? SubmittedUtc { get; set; }
    public string FlightTime { get; set; } = "";
    public double? LandingRateFpm { get; set; }
    public double? FuelUsedKg { get; set; }
    public int? ServerScore { get; set; }
    public string ServerScoringText { get; set; } = "";
    public bool Submitted { get; set; }
    public bool RequiresReview { get; set; }
    public string ReviewStatus { get; set; } = "";
    public string ReviewReasons { get; set; } = "";
    public double MaxIasKt { get; set; }
    public double MaxGsKt { get; set; }
    public double MaxAltitudeFt { get; set; }
    public double MaxVsClimbFpm { get; set; }
    public double MaxVsDescentFpm { get; set; }
    public double MaxBankDeg { get; set; }
    public int RoutePointCount { get; set; }
    public List<LocalLogbookPathPoint> PathPoints { get; set; } = [];
    public string SessionDirectory { get; set; } = "";
    public string LogText { get; set; } = "";
}

/// <summary>
/// One position of a flight's path, as the site's logbook and the route replay use it.
/// </summary>
public sealed class LocalLogbookPathPoint
{
    public double Lat { get; set; }
    public double Lng { get; set; }
    public double Alt { get; set; }
    public double Gs { get; set; }
    public double Heading { get; set; }
    public string Phase { get; set; } = "";
    public string Time { get; set; } = "";
}
