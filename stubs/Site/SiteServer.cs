// Stand-in for the virtual airline's web site (its JetTrack endpoints) and for SimBrief's
// xml.fetcher.php, used because neither real service can be reached here. It serves the requests
// the client in src/ sends, on loopback, from a small JSON data file plus what was posted since
// start; nothing is written back to the data file.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace JetTrack.Stubs.Site;

public sealed class SiteServer : IDisposable
{
    private const double EarthRadiusNm = 3440.065;
    private const double EarthRadiusMiles = 3958.8;

    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly SiteData _data;
    private readonly Dictionary<string, int> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _registeredPlans = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JsonObject> _pireps = new();
    private int _nextPirepId = 1;
    private int _nextOfpId = 1;

    public SiteServer(string dataPath, int port)
    {
        _data = JsonSerializer.Deserialize<SiteData>(File.ReadAllText(dataPath, Encoding.UTF8))
                ?? throw new InvalidDataException("Empty site data file: " + dataPath);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Prefixes.Add("http://localhost:" + port.ToString(CultureInfo.InvariantCulture) + "/");
    }

    public int Port { get; }

    /// <summary>Base address without a trailing slash, e.g. http://127.0.0.1:8787.</summary>
    public string BaseUrl => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Stop()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    public void Dispose() => Stop();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception)
            {
                if (!_listener.IsListening) return;
                continue;
            }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        int code;
        string body;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
            var method = ctx.Request.HttpMethod.ToUpperInvariant();
            if (method == "GET" && Eq(path, "/api/xml.fetcher.php"))
            {
                (code, body) = SimBriefFetch(ctx.Request.QueryString);
            }
            else if (method != "POST")
            {
                (code, body) = (404, Reply(0, "Not found").ToJsonString(Output));
            }
            else
            {
                var req = ReadBody(ctx.Request);
                JsonObject reply;
                (code, reply) = req is null ? (400, Reply(0, "Bad request: body is not JSON")) : Route(path, req);
                body = reply.ToJsonString(Output);
            }
        }
        catch (Exception ex)
        {
            code = 500;
            body = Reply(0, "Server error: " + ex.Message).ToJsonString(Output);
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
        catch (Exception) { }
    }

    private (int, JsonObject) Route(string path, JsonObject req)
    {
        lock (_lock)
        {
            if (Eq(path, "/index.php/JetTrack/login")) return Login(req);
            if (Eq(path, "/index.php/JetTrack/flightcontext")) return FlightContext(req);
            if (Eq(path, "/index.php/JetTrack/remove_bid")) return RemoveBid(req);
            if (Eq(path, "/index.php/JetTrack/register_simbrief")) return RegisterSimBrief(req);
            if (Eq(path, "/index.php/JetTrack/liveupdate")) return LiveUpdate(req);
            if (Eq(path, "/index.php/JetTrack/pirep_submit")) return PirepSubmit(req);
            if (Eq(path, "/index.php/JetTrack/logbook")) return Logbook(req);
            if (Eq(path, "/core/modules/JetTrack/api_resolveAirport.php")) return ResolveAirport(req);
            if (Eq(path, _data.SayIntentionsPath.TrimEnd('/'))) return SayIntentionsLink(req);
            return (404, Reply(0, "Not found"));
        }
    }

    // login: {username, password, client_version, ...}; username is the pilot code, e-mail or id.
    private (int, JsonObject) Login(JsonObject req)
    {
        var user = Str(req, "username").Trim();
        var password = Str(req, "password");
        var pilot = _data.Pilots.FirstOrDefault(p =>
            Eq(p.PilotCode, user) || Eq(p.Email, user) || p.PilotId.ToString(CultureInfo.InvariantCulture) == user);
        if (pilot is null || pilot.Password != password)
            return (401, Reply(0, "Invalid pilot or password"));

        var key = NewSessionKey();
        _sessions[key] = pilot.PilotId;
        var reply = Reply(1, "Login accepted");
        reply["session_key"] = key;
        reply["pilotid"] = pilot.PilotId;
        reply["pilotcode"] = pilot.PilotCode;
        reply["firstname"] = pilot.FirstName;
        reply["lastname"] = pilot.LastName;
        return (200, reply);
    }

    // flightcontext: {pilot_id, session_key, list_only} or {pilot_id, session_key, bid_id, flight_key}.
    private (int, JsonObject) FlightContext(JsonObject req)
    {
        var pilot = Authenticate(req, "pilot_id", "session_key");
        if (pilot is null) return Unauthorized();
        var bids = BidsOf(pilot);

        if (Bool(req, "list_only"))
        {
            if (bids.Count == 0) return (200, WithBids(Reply(2, "No active bids"), bids));
            return (200, WithBids(Reply(1, "Booked flights"), bids));
        }

        Bid? bid;
        var bidId = Str(req, "bid_id");
        var flightKey = Str(req, "flight_key");
        if (bidId.Length > 0 || flightKey.Length > 0)
        {
            bid = FindBid(bids, bidId, flightKey);
            if (bid is null) return (200, Reply(0, "Booked flight not found"));
        }
        else if (bids.Count == 0)
        {
            return (200, WithBids(Reply(2, "No active bids"), bids));
        }
        else if (bids.Count > 1)
        {
            return (200, WithBids(Reply(3, "Multiple bids - select a flight"), bids));
        }
        else
        {
            bid = bids[0];
        }

        var dep = FindAirport(bid.DepIcao);
        var arr = FindAirport(bid.ArrIcao);
        var flight = new JsonObject
        {
            ["bidid"] = bid.BidId.ToString(CultureInfo.InvariantCulture),
            ["flight_key"] = FlightKey(bid),
            ["code"] = bid.Code,
            ["flightnum"] = bid.FlightNum,
            ["depicao"] = bid.DepIcao,
            ["arricao"] = bid.ArrIcao,
            ["depname"] = dep?.Name ?? "",
            ["arrname"] = arr?.Name ?? "",
            ["deplat"] = N(dep?.Lat),
            ["deplng"] = N(dep?.Lon),
            ["arrlat"] = N(arr?.Lat),
            ["arrlng"] = N(arr?.Lon),
            ["aircraft"] = bid.Aircraft,
            ["aircraft_name"] = bid.AircraftName,
            ["registration"] = bid.Registration,
            ["route"] = bid.Route,
            ["distance"] = FormatDistance(bid)
        };

        JsonObject simbrief;
        if (_registeredPlans.TryGetValue(PlanKey(pilot.PilotId, bid.Code + bid.FlightNum, bid.DepIcao, bid.ArrIcao), out var plan))
        {
            simbrief = (JsonObject)plan.DeepClone();
        }
        else
        {
            simbrief = new JsonObject { ["available"] = "false", ["message"] = "No SimBrief plan registered for this flight" };
        }

        var reply = WithBids(Reply(1, "Flight context"), bids);
        reply["flight"] = flight;
        reply["simbrief"] = simbrief;
        return (200, reply);
    }

    // remove_bid: {pilotid, session, bidid, routeid, flight_key, ...}.
    private (int, JsonObject) RemoveBid(JsonObject req)
    {
        var pilot = Authenticate(req, "pilotid", "session");
        if (pilot is null) return Unauthorized();
        var bid = FindBid(BidsOf(pilot), Str(req, "bidid"), Str(req, "flight_key"));
        if (bid is null) return (200, Reply(0, "Bid not found for this pilot"));
        _data.Bids.Remove(bid);
        return (200, WithBids(Reply(1, "Bid removed"), BidsOf(pilot)));
    }

    // register_simbrief: {pilot_id, session_key, session_id, selected_flight {flight_code,
    // flight_num, dep, arr, aircraft}, extracted {origin, destination, flight_number, route, ...}}.
    private (int, JsonObject) RegisterSimBrief(JsonObject req)
    {
        var pilot = Authenticate(req, "pilot_id", "session_key");
        if (pilot is null) return Unauthorized();
        if (req["selected_flight"] is not JsonObject selected || req["extracted"] is not JsonObject extracted)
            return (400, Reply(0, "selected_flight and extracted are required"));
        var flight = Str(selected, "flight_code") + Str(selected, "flight_num");
        var dep = Str(selected, "dep");
        var arr = Str(selected, "arr");
        if (dep.Length == 0 || arr.Length == 0) return (400, Reply(0, "selected_flight needs dep and arr"));

        var plan = (JsonObject)extracted.DeepClone();
        var ofpId = "LOCAL" + (_nextOfpId++).ToString(CultureInfo.InvariantCulture);
        plan["available"] = "true";
        plan["ofp_id"] = ofpId;
        plan["session_id"] = Str(req, "session_id");
        plan["registered_utc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        _registeredPlans[PlanKey(pilot.PilotId, flight, dep, arr)] = plan;

        var reply = Reply(1, "SimBrief plan registered");
        reply["ofp_id"] = ofpId;
        return (200, reply);
    }

    // liveupdate: the program's report {pilot_id, session_key, lat, lon, gs (knots), arr_icao, ...}.
    // Reply: status 1, distRemain (whole NM to the arrival airport, a number) and timeRemain
    // ("HH:MM" at the reported ground speed; "00:00" when the ground speed is zero).
    private (int, JsonObject) LiveUpdate(JsonObject req)
    {
        var pilot = Authenticate(req, "pilot_id", "session_key");
        if (pilot is null) return Unauthorized();

        var lat = Dbl(req, "lat");
        var lon = Dbl(req, "lon");
        var gs = Dbl(req, "gs") ?? 0;
        var arr = FindAirport(Str(req, "arr_icao"));
        if (lat is null || lon is null || arr is null)
            return (200, Reply(1, "Position received; distance unknown (position or arrival airport missing)"));

        var distNm = GreatCircle(lat.Value, lon.Value, arr.Lat, arr.Lon, EarthRadiusNm);
        var reply = Reply(1, "Position received");
        reply["distRemain"] = (int)Math.Round(distNm);
        reply["timeRemain"] = gs > 0 ? FormatHoursMinutes(distNm / gs) : "00:00";
        return (200, reply);
    }

    // pirep_submit: the preview payload {pilot_id, session_key, session_id, flight {...},
    // simbrief {...}, summary {SessionSummary, PascalCase}, snapshot, ...}.
    private (int, JsonObject) PirepSubmit(JsonObject req)
    {
        var pilot = Authenticate(req, "pilot_id", "session_key");
        if (pilot is null) return Unauthorized();
        if (req["flight"] is not JsonObject flight) return (400, Reply(0, "Missing flight block"));

        var sessionId = Str(req, "session_id");
        var existing = sessionId.Length == 0 ? null : _pireps.FirstOrDefault(p =>
            (int?)p["pilotid"] == pilot.PilotId && Str(p, "session_id") == sessionId);
        if (existing is not null)
        {
            var dup = Reply(1, "Duplicate: PIREP already filed for this session");
            dup["duplicate"] = true;
            dup["pirepID"] = (int?)existing["pirep_id"];
            return (200, dup);
        }

        var summary = req["summary"] as JsonObject;
        var landingRate = Dbl(flight, "landing_rate_fpm");
        var requiresReview = Bool(flight, "requires_review") || (flight["valid_for_pirep"] is not null && !Bool(flight, "valid_for_pirep"));
        int? score = landingRate.HasValue ? LandingScore(landingRate.Value) : null;

        var points = new JsonArray();
        if (flight["raw_data_points"] is JsonObject raw && raw["points"] is JsonArray rawPoints)
        {
            foreach (var p in rawPoints.OfType<JsonObject>())
            {
                if (Dbl(p, "lat") is null || Dbl(p, "lng") is null) continue;
                var point = new JsonObject();
                foreach (var name in new[] { "lat", "lng", "alt", "gs", "head", "phase", "time" })
                    point[name] = p[name]?.DeepClone();
                points.Add(point);
            }
        }
        var pointList = points.OfType<JsonObject>().ToList();
        double? MaxOfPoints(string name) => pointList.Select(p => Dbl(p, name)).Max();

        var id = _nextPirepId++;
        var code = Str(flight, "flight_code");
        var num = Str(flight, "flight_num");
        var reviewReasons = flight["review_reasons"] is JsonArray rr ? string.Join("; ", rr.Select(n => n?.ToString() ?? "")) : "";
        var record = new JsonObject
        {
            ["pirep_id"] = id,
            ["pilotid"] = pilot.PilotId,
            ["session_id"] = sessionId,
            ["code"] = code,
            ["flightnum"] = num,
            ["flight_number"] = code + num,
            ["depicao"] = Str(flight, "dep_icao"),
            ["arricao"] = Str(flight, "arr_icao"),
            ["actual_landing_airport"] = Str(flight, "landing_airport_icao", "actual_arr_icao"),
            ["route"] = Str(flight, "route"),
            ["aircraft"] = Str(flight, "aircraft_id", "aircraft_type"),
            ["sim_aircraft"] = Str(flight, "aircraft_title"),
            ["aircraft_profile"] = Str(flight, "aircraft_type"),
            ["submitted_utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["flighttime"] = Str(flight, "flight_time", "flight_duration"),
            ["landing_rate"] = N(landingRate),
            ["fuel_used_kg"] = N(Dbl(summary, "BlueSkyComparableFuelUsedKg") ?? Dbl(flight, "fuel_used_lb")),
            ["score"] = score,
            ["score_summary"] = score.HasValue ? "score=" + score.Value.ToString(CultureInfo.InvariantCulture) + " | profile=landing_rate" : "",
            ["accepted"] = requiresReview ? "2" : "1",
            ["review_required"] = requiresReview ? "true" : "false",
            ["review_flags"] = reviewReasons,
            ["max_ias"] = N(Dbl(summary, "MaxIasKt")),
            ["max_gs"] = N(Dbl(summary, "MaxGsKt") ?? MaxOfPoints("gs")),
            ["max_altitude"] = N(Dbl(summary, "MaxAltitudeAmslFt") ?? MaxOfPoints("alt")),
            ["max_vs_climb"] = N(Dbl(summary, "MaxVerticalSpeedFpm")),
            ["max_vs_descent"] = N(Dbl(summary, "MinVerticalSpeedFpm")),
            ["max_bank"] = N(Dbl(summary, "MaxAbsBankDeg") ?? Dbl(flight, "max_abs_bank_deg")),
            ["route_point_count"] = points.Count,
            ["path_points"] = points,
            ["log"] = Str(flight, "log")
        };
        _pireps.Add(record);

        var reply = Reply(1, "PIREP filed");
        reply["pirepID"] = id;
        reply["accepted"] = requiresReview ? 2 : 1;
        if (score.HasValue)
        {
            reply["scoring"] = new JsonObject
            {
                ["final_score"] = score.Value,
                ["profile"] = "landing_rate",
                ["requires_review"] = requiresReview
            };
        }
        return (200, reply);
    }

    // logbook: {pilot_id, sesskey, count, start, include_analysis, include_log, ...}.
    private (int, JsonObject) Logbook(JsonObject req)
    {
        var pilot = Authenticate(req, "pilot_id", "sesskey");
        if (pilot is null) return Unauthorized();
        var all = _pireps.Where(p => (int?)p["pilotid"] == pilot.PilotId)
            .OrderByDescending(p => (int?)p["pirep_id"] ?? 0)
            .ToList();
        var start = Math.Max(0, (int)(Dbl(req, "start") ?? 0));
        var count = (int)(Dbl(req, "count") ?? 250);
        if (count <= 0) count = 250;

        var list = new JsonArray();
        foreach (var p in all.Skip(start).Take(count))
        {
            var item = (JsonObject)p.DeepClone();
            item.Remove("pilotid");
            if (!Bool(req, "include_log")) item.Remove("log");
            list.Add(item);
        }
        var reply = Reply(1, "Logbook");
        reply["total"] = all.Count;
        reply["pireps"] = list;
        return (200, reply);
    }

    // api_resolveAirport: {pilot_id, session_key, lat, lon, planned_arrival_icao, max_miles, ...}.
    private (int, JsonObject) ResolveAirport(JsonObject req)
    {
        var pilot = Authenticate(req, "pilot_id", "session_key");
        if (pilot is null) return Unauthorized();
        var lat = Dbl(req, "lat");
        var lon = Dbl(req, "lon");
        if (lat is null || lon is null) return (400, Reply(0, "lat and lon are required"));
        var maxMiles = Dbl(req, "max_miles") ?? 5.0;

        var nearest = _data.Airports
            .Select(a => (Airport: a, Miles: GreatCircle(lat.Value, lon.Value, a.Lat, a.Lon, EarthRadiusMiles)))
            .OrderBy(x => x.Miles)
            .FirstOrDefault();
        if (nearest.Airport is null) return (200, Reply(0, "No airports in site data"));

        var within = nearest.Miles <= maxMiles;
        var reply = Reply(1, within
            ? "Nearest airport " + nearest.Airport.Icao + " within limit"
            : "Nearest airport " + nearest.Airport.Icao + " is beyond " + maxMiles.ToString("0.##", CultureInfo.InvariantCulture) + " miles");
        reply["icao"] = nearest.Airport.Icao;
        reply["name"] = nearest.Airport.Name;
        reply["distance_miles"] = N(Math.Round(nearest.Miles, 2));
        reply["resolved"] = true;
        reply["within_limit"] = within;
        reply["source"] = "site_airports";
        return (200, reply);
    }

    // SayIntentions link, posted as a form: jettrack_secret, sayintentions_api_key, PilotID,
    // FlightNum, DepIcao, ArrIcao, AircraftIcao, PlannedFlightLevel, Route. The real site forwards
    // it to SayIntentions; here it is only checked.
    private (int, JsonObject) SayIntentionsLink(JsonObject req)
    {
        if (Str(req, "jettrack_secret") != _data.SayIntentionsSecret)
            return (403, Reply("error", "Shared secret rejected"));
        if (!int.TryParse(Str(req, "PilotID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pilotId)
            || _data.Pilots.All(p => p.PilotId != pilotId))
            return (404, Reply("error", "Unknown pilot"));
        if (Str(req, "sayintentions_api_key").Trim().Length == 0)
            return (400, Reply("error", "Missing SayIntentions API key"));
        var flightNum = Str(req, "FlightNum");
        if (flightNum.Length == 0 || Str(req, "DepIcao").Length == 0 || Str(req, "ArrIcao").Length == 0)
            return (400, Reply("error", "FlightNum, DepIcao and ArrIcao are required"));
        return (200, Reply("success", "SayIntentions flight context accepted for " + flightNum));
    }

    // SimBrief: GET /api/xml.fetcher.php?username=...|userid=...&json=v2
    private (int, string) SimBriefFetch(System.Collections.Specialized.NameValueCollection query)
    {
        var username = query["username"] ?? "";
        var userid = query["userid"] ?? "";
        SimBriefUser? user;
        lock (_lock)
        {
            user = _data.SimBrief.FirstOrDefault(u =>
                (username.Length > 0 && Eq(u.Username, username)) || (userid.Length > 0 && u.UserId == userid));
        }
        if (user?.Plan is null)
            return (400, new JsonObject { ["fetch"] = new JsonObject { ["status"] = "Error: Unknown UserID" } }.ToJsonString(Output));
        var plan = (JsonObject)user.Plan.DeepClone();
        plan["fetch"] = new JsonObject { ["userid"] = user.UserId, ["status"] = "Success" };
        return (200, plan.ToJsonString(Output));
    }

    private Pilot? Authenticate(JsonObject req, string pilotField, string keyField)
    {
        var key = Str(req, keyField);
        if (key.Length == 0 || !_sessions.TryGetValue(key, out var pilotId)) return null;
        var sentId = Str(req, pilotField);
        if (sentId.Length > 0 && sentId != pilotId.ToString(CultureInfo.InvariantCulture)) return null;
        return _data.Pilots.FirstOrDefault(p => p.PilotId == pilotId);
    }

    private static (int, JsonObject) Unauthorized() => (401, Reply(0, "Invalid session - login required"));

    private List<Bid> BidsOf(Pilot pilot) => _data.Bids.Where(b => b.PilotId == pilot.PilotId).ToList();

    private static Bid? FindBid(List<Bid> bids, string bidId, string flightKey)
    {
        if (bidId.Length > 0) return bids.FirstOrDefault(b => b.BidId.ToString(CultureInfo.InvariantCulture) == bidId);
        return bids.FirstOrDefault(b => FlightKey(b) == flightKey);
    }

    private static string FlightKey(Bid b) => b.Code + b.FlightNum + "-" + b.DepIcao + "-" + b.ArrIcao + "-" + b.BidId.ToString(CultureInfo.InvariantCulture);

    private static string PlanKey(int pilotId, string flight, string dep, string arr)
        => pilotId.ToString(CultureInfo.InvariantCulture) + "|" + flight.Trim().ToUpperInvariant() + "|" + dep.Trim().ToUpperInvariant() + "|" + arr.Trim().ToUpperInvariant();

    private Airport? FindAirport(string icao) => icao.Length == 0 ? null : _data.Airports.FirstOrDefault(a => Eq(a.Icao, icao));

    private string FormatDistance(Bid b)
    {
        var dep = FindAirport(b.DepIcao);
        var arr = FindAirport(b.ArrIcao);
        if (dep is null || arr is null) return "";
        return Math.Round(GreatCircle(dep.Lat, dep.Lon, arr.Lat, arr.Lon, EarthRadiusNm)).ToString(CultureInfo.InvariantCulture);
    }

    private JsonObject WithBids(JsonObject reply, List<Bid> bids)
    {
        var list = new JsonArray();
        foreach (var b in bids)
        {
            var dep = FindAirport(b.DepIcao);
            var arr = FindAirport(b.ArrIcao);
            list.Add(new JsonObject
            {
                ["bidid"] = b.BidId.ToString(CultureInfo.InvariantCulture),
                ["routeid"] = b.RouteId.ToString(CultureInfo.InvariantCulture),
                ["flight_key"] = FlightKey(b),
                ["display"] = b.Code + b.FlightNum + " " + b.DepIcao + " -> " + b.ArrIcao + " (" + b.Aircraft + ")",
                ["code"] = b.Code,
                ["flightnum"] = b.FlightNum,
                ["depicao"] = b.DepIcao,
                ["arricao"] = b.ArrIcao,
                ["depname"] = dep?.Name ?? "",
                ["arrname"] = arr?.Name ?? "",
                ["distance"] = FormatDistance(b),
                ["flighttime"] = b.FlightTime,
                ["aircraft"] = b.Aircraft,
                ["registration"] = b.Registration
            });
        }
        reply["bids"] = list;
        return reply;
    }

    /// <summary>100 up to 100 fpm at touchdown, one point less per further 5 fpm, never below 0.</summary>
    private static int LandingScore(double landingRateFpm)
        => (int)Math.Max(0, Math.Min(100, Math.Round(100 - Math.Max(0, Math.Abs(landingRateFpm) - 100) / 5)));

    private static double GreatCircle(double lat1, double lon1, double lat2, double lon2, double radius)
    {
        double Rad(double d) => d * Math.PI / 180.0;
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return radius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private static string FormatHoursMinutes(double hours)
    {
        var minutes = (int)Math.Round(hours * 60);
        return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    private static string NewSessionKey()
    {
        var bytes = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return string.Concat(bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    private static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Numbers go out as decimals so they print short ("51.47", not 17 digits on Mono).</summary>
    private static JsonNode? N(double? d)
        => d is double v && !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 1e15 ? JsonValue.Create((decimal)v) : null;

    private static JsonObject Reply(JsonNode status, string message) => new() { ["status"] = status, ["message"] = message };

    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>JSON bodies are parsed as objects; form posts become an object of strings.</summary>
    private static JsonObject? ReadBody(HttpListenerRequest request)
    {
        string text;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
        if ((request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
        {
            var form = new JsonObject();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var name = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                var value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                form[name] = value;
            }
            return form;
        }
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>First of the named fields holding a string, number or boolean, as text; "" if none.</summary>
    private static string Str(JsonObject? obj, params string[] names)
    {
        if (obj is null) return "";
        foreach (var name in names)
        {
            if (obj[name] is not JsonValue v) continue;
            string s;
            if (v.TryGetValue<JsonElement>(out var el))
            {
                s = el.ValueKind switch
                {
                    JsonValueKind.String => el.GetString() ?? "",
                    JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => el.GetRawText(),
                    _ => ""
                };
            }
            else
            {
                s = v.TryGetValue<string>(out var text) ? text : v.ToJsonString();
            }
            if (s.Length > 0) return s;
        }
        return "";
    }

    private static double? Dbl(JsonObject? obj, params string[] names)
    {
        foreach (var name in names)
        {
            if (double.TryParse(Str(obj, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        }
        return null;
    }

    private static bool Bool(JsonObject obj, string name)
    {
        var s = Str(obj, name);
        return Eq(s, "true") || s == "1";
    }

    private sealed class SiteData
    {
        [JsonPropertyName("sayintentions_path")] public string SayIntentionsPath { get; set; } = "/index.php/JetTrack/sayintentions_link";
        [JsonPropertyName("sayintentions_secret")] public string SayIntentionsSecret { get; set; } = "";
        [JsonPropertyName("pilots")] public List<Pilot> Pilots { get; set; } = new();
        [JsonPropertyName("airports")] public List<Airport> Airports { get; set; } = new();
        [JsonPropertyName("bids")] public List<Bid> Bids { get; set; } = new();
        [JsonPropertyName("simbrief")] public List<SimBriefUser> SimBrief { get; set; } = new();
    }

    private sealed class Pilot
    {
        [JsonPropertyName("pilotid")] public int PilotId { get; set; }
        [JsonPropertyName("pilotcode")] public string PilotCode { get; set; } = "";
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("password")] public string Password { get; set; } = "";
        [JsonPropertyName("firstname")] public string FirstName { get; set; } = "";
        [JsonPropertyName("lastname")] public string LastName { get; set; } = "";
    }

    private sealed class Airport
    {
        [JsonPropertyName("icao")] public string Icao { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("lat")] public double Lat { get; set; }
        [JsonPropertyName("lon")] public double Lon { get; set; }
    }

    private sealed class Bid
    {
        [JsonPropertyName("bidid")] public int BidId { get; set; }
        [JsonPropertyName("pilotid")] public int PilotId { get; set; }
        [JsonPropertyName("routeid")] public int RouteId { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("flightnum")] public string FlightNum { get; set; } = "";
        [JsonPropertyName("depicao")] public string DepIcao { get; set; } = "";
        [JsonPropertyName("arricao")] public string ArrIcao { get; set; } = "";
        [JsonPropertyName("aircraft")] public string Aircraft { get; set; } = "";
        [JsonPropertyName("aircraft_name")] public string AircraftName { get; set; } = "";
        [JsonPropertyName("registration")] public string Registration { get; set; } = "";
        [JsonPropertyName("route")] public string Route { get; set; } = "";
        [JsonPropertyName("flighttime")] public string FlightTime { get; set; } = "";
    }

    private sealed class SimBriefUser
    {
        [JsonPropertyName("username")] public string Username { get; set; } = "";
        [JsonPropertyName("userid")] public string UserId { get; set; } = "";
        [JsonPropertyName("plan")] public JsonObject? Plan { get; set; }
    }
}
