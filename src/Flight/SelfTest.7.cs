/*
 * Runs an end-to-end self-check of the flight tracker, the cabin and gate audio, and a set of data
 * readers and link builders, then writes one PASS or FAIL line per check, plus diagnostic logs, to
 * a text file. A scripted Fake aircraft produces a list of quarter-second SimData samples through
 * its Step calls. Those samples are replayed into FlightTracker instances and, in the audio tests,
 * also into CabinAudio, which plays into FakeOut, a recorder of what would have played and when.
 * Each check compares recorded phases, flags, times or play logs against figures that follow from
 * the script. All checks share one StringBuilder and one failure counter through the local Check
 * function, which is also handed to CabinAudioTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Sim;

namespace WelneRix.Flight;

/// <summary>Replays simulated flights through the tracker and the cabin audio and writes a pass/fail report.</summary>
public static class SelfTest
{
    /// <summary>
    /// Every check appends a line to the same report. An exception anywhere in the try block stops
    /// the remaining checks, adds one FAIL line and still writes the file. The result is 0 only
    /// when no check failed and 1 otherwise, whatever the number of failures.
    /// </summary>
    public static int Run(string outFile)
    {
        var sb = new System.Text.StringBuilder();
        int fails = 0;
        // The local function captures sb and fails, so the delegate passed to CabinAudioTests
        // writes into the same report and raises the same count.
        void Check(bool ok, string what)
        {
            sb.AppendLine((ok ? "PASS " : "FAIL ") + what);
            if (!ok) fails++;
        }
        try
        {
            // The main scripted flight. Every Step call below advances the fake in quarter-second
            // samples, so flown.Out ends up holding a whole gate-to-gate recording that later
            // blocks replay into fresh trackers and cabins.
            var flown = new Fake();
            // A minute at the gate.
            flown.Step(60);
            // Beacon on, brakes off, pushed back.
            flown.Beacon = true;
            flown.Brake = false;
            // Brakes off, beacon on and 3 kt with no engines yet running: this segment is the
            // pushback that the first check expects as the first reported phase.
            flown.Gs = 3;
            flown.Hdg = 270;
            flown.Step(60);
            // Engines start only after the pushback segment, and ground speed returns to zero
            // before the taxi begins.
            flown.Eng = 2;
            flown.Gs = 0;
            flown.Step(60);
            // Taxi out.
            flown.Gs = 15;
            flown.Hdg = 90;
            flown.Step(300); // five minutes of taxi
            // Take-off roll.
            for (int i = 0; i < 40; i++) { flown.Gs += 3.75; flown.Ias = flown.Gs; flown.Step(1); }
            // Leaving the ground lets Step start integrating altitude. The 10 s plus 1020 s at
            // 2000 fpm climb about 34,330 ft, to roughly 34,420 ft, which the max altitude check
            // and the resumed-cruise test rely on.
            flown.Ground = false;
            flown.Vs = 2000;
            flown.Step(10);
            flown.Gs = 300; flown.Ias = 280;
            flown.Step(1020); // climb
            flown.Vs = 0; flown.Gs = 450; flown.Ias = 260;
            flown.Step(600); // cruise
            // While paused, Step still advances time and records samples but moves nothing and
            // burns no fuel, so 120 s of samples should count as about 120 s of pause.
            flown.Paused = true;
            flown.Step(120); // a two minute pause nobody asked for
            flown.Paused = false;
            // Rate 2 doubles the distance, altitude change and fuel burned per sample, so 90 s of
            // samples cover 180 s of flying and should raise the x2 sim-rate flag.
            flown.Rate = 2;
            flown.Step(90); // time acceleration
            flown.Rate = 1;
            flown.Step(600);
            // 2000 fpm for 840 s removes 28,000 ft and leaves about 6,400 ft. The descent PA is
            // expected while passing 18,000 ft in this segment.
            flown.Vs = -2000; flown.Gs = 380;
            flown.Step(840);  // descent
            flown.Vs = -800; flown.Gs = 160; flown.Ias = 150;
            // Seconds needed at 800 fpm to reach 133 ft, which is 50 ft above the 83 ft field.
            // From about 6,416 ft this is roughly 471 s, and the approach PA is expected between
            // 4,800 and 5,000 ft above the field on the way down. Math.Max keeps the duration from
            // going negative.
            flown.Step(Math.Max(0, (flown.Alt - 83 - 50) / 800 * 60)); // to 50 feet above the airport
            flown.Vs = -180;
            // The last 50 ft at 180 fpm take about 16.7 s. The 0.25 s floor guarantees at least
            // one sample even if altitude is already at the field.
            flown.Step(Math.Max(0.25, (flown.Alt - 83) / 180 * 60));
            // Touchdown is set by hand: altitude is snapped to the field and the sim's touchdown
            // figure is set, because Step never changes altitude while on the ground.
            flown.Alt = 83; flown.Agl = 0; flown.Ground = true;
            flown.TdVs = -176; flown.G = 1.24; flown.Vs = 0;
            // This records two samples at 1.24 G. TdVs is cleared after the first, so only one
            // sample carries the -176 fpm that the landing-rate and PIREP checks expect.
            flown.Step(0.5);
            flown.G = 1.0;
            // One bounce.
            flown.Ground = false; flown.Alt = 89; flown.Agl = 6;
            flown.Step(1.5);
            flown.Alt = 83; flown.Agl = 0; flown.Ground = true;
            flown.Step(1.0);
            // Roll-out and runway exit.
            for (int i = 0; i < 25; i++) { flown.Gs = Math.Max(15, flown.Gs - 6); flown.Ias = flown.Gs; flown.Step(1); }
            flown.Gs = 12;
            flown.Step(180);
            // Stop, taxi, park.
            flown.Gs = 0; flown.Brake = true;
            flown.Step(10);
            // The brake is set and speed is zero first, and the engines stop 10 s later. The
            // beacon is still on at the end of flown, which the filing checks below depend on.
            flown.Eng = 0;
            flown.Step(20);
            var last = flown.Out.Last();
            // The first airport's coordinates sit 0.010 degrees of latitude, about 0.6 nm, from
            // the parked position, and the checks expect it as the arrival. The second pair of
            // coordinates lies well away from the route's end.
            var t = new FlightTracker(null, "EGLL", last.Lat + 0.010, last.Lon, "EGKK", 51.1500, -0.1800);
            var phases = new List<Phase>();
            // The handler is subscribed before any sample is fed, so phases holds every transition
            // in order. If none fire, FirstOrDefault yields the enum's default value.
            t.PhaseChanged += p => phases.Add(p);
            foreach (var d in flown.Out) t.Feed(d);
            var s = t.S;
            // The phase list, event log and flags go into the report ahead of the checks, so a
            // failing run shows what the tracker actually saw.
            sb.AppendLine("Phases: " + string.Join(" > ", phases.Select(FlightTracker.PhaseName)));
            foreach (var e in s.Events) sb.AppendLine($"  {e.T:HH:mm:ss} {e.Text}");
            sb.AppendLine("Flags: " + string.Join("; ", t.FlagsSnapshot()));
            Check(phases.FirstOrDefault() == Phase.Pushback, "pushback detected first");
            Check(phases.Contains(Phase.TaxiOut) && phases.Contains(Phase.TakeoffRoll), "taxi out and take-off roll");
            Check(phases.Contains(Phase.Climb) && phases.Contains(Phase.Cruise) && phases.Contains(Phase.Descent), "climb, cruise, descent");
            Check(phases.Contains(Phase.Approach), "approach");
            Check(phases.Contains(Phase.Landed) && phases.Contains(Phase.TaxiIn) && s.Phase == Phase.OnBlock, "landed, taxi in, on block");
            Check(s.BlockOff != null && s.Takeoff != null && s.Landing != null && s.BlockOn != null, "all four times recorded");
            // The property pattern binds the nullable value and fails the check when it is null.
            // Matching -176 within 1 fpm means the sim's touchdown figure was used, not the 0 or
            // -180 fpm found in the samples' vertical speed.
            Check(s.LandingRateFpm is { } lr && Math.Abs(lr + 176) < 1, $"landing rate from sim ({s.LandingRateFpm} fpm)");
            Check(s.LandingG is { } g && Math.Abs(g - 1.24) < 0.01, $"landing G ({s.LandingG})");
            Check(s.Bounces == 1, $"one bounce counted ({s.Bounces})");
            // Allows 2 s either side of the scripted 120 s pause.
            Check(Math.Abs(s.PausedSeconds - 120) < 2, $"pause time counted ({s.PausedSeconds:0} s)");
            Check(t.FlagsSnapshot().Any(x => x.StartsWith("sim rate up to x2")), "time acceleration flagged");
            // Every sample of the main flight moves only a fraction of a mile, so any
            // position-jump flag here would be a false one. The teleport test below is the
            // contrasting case.
            Check(!t.FlagsSnapshot().Any(x => x.Contains("jump")), "no false position-jump flag");
            Check(s.ArrivalIcao == "EGLL", $"parked at destination ({s.ArrivalIcao})");
            // The climb alone covers 1020 s at 300 kt, about 85 nm, and cruise and descent add
            // well over that, so 100 nm is a loose lower bound.
            Check(s.DistanceNm > 100, $"distance flown ({s.DistanceNm:0} nm)");
            Check(s.MaxAltFt > 30000, $"max altitude ({s.MaxAltFt:0} ft)");
            // Fuel only ever falls in the script (0.1 kg/s on the ground, 0.7 kg/s airborne, times
            // the rate), so block-off fuel must exceed block-on fuel. Both values must also be
            // recorded for the check to pass.
            Check(s.FuelAtBlockOffKg is { } a && s.FuelAtBlockOnKg is { } b2 && a > b2, $"fuel used ({s.FuelAtBlockOffKg - s.FuelAtBlockOnKg:0} kg)");

            // Parked with the beacon on: ready to file, but it waits.
            Check(t.ReadyToFile, "ready to file");
            // The flight ends parked with the beacon on. It should be complete enough to file, yet
            // automatic filing waits, and the hint is expected to mention the beacon.
            Check(!t.AutoFileReady && t.AutoFileHint.Contains("beacon"), "beacon still on: waits, and says so");
            // Beacon off at the gate: the flight ends itself.
            var atGate = flown.Out.Last().Clone();
            for (int i = 1; i <= 24; i++)
            {
                var d2 = atGate.Clone(); d2.T = atGate.T.AddSeconds(i * 0.25); d2.Beacon = false;
                t.Feed(d2);
            }
            Check(t.AutoFileReady && t.S.AtGate, "beacon off at destination: the flight ends itself");

            // A flashing beacon at the gate is not taken for a beacon switched off.
            {
                // A fresh tracker, so the beacon-off samples already fed to t cannot influence it.
                var tz = new FlightTracker(null, "EGLL", last.Lat + 0.010, last.Lon, "EGKK", 51.1500, -0.1800);
                foreach (var d in flown.Out) tz.Feed(d);
                // The engines are set running again so the engines-off rule cannot end the flight,
                // leaving only the beacon's state under test.
                var parked = flown.Out.Last().Clone(); parked.EnginesRunning = 2;
                bool badPrompt = false;
                for (int i = 1; i <= 240; i++)            // a minute of flashing beacon
                {
                    var d2 = parked.Clone(); d2.T = parked.T.AddSeconds(i * 0.25);
                    // Integer division makes the beacon change once a second: i of 1 to 3 gives 0
                    // (on), 4 to 7 gives 1 (off), 8 to 11 gives 2 (on), and so on across 240
                    // samples. badPrompt remembers any sample where filing or AtGate turned on.
                    d2.Beacon = i / 4 % 2 == 0;
                    tz.Feed(d2);
                    badPrompt |= tz.AutoFileReady || tz.S.AtGate;
                }
                Check(!badPrompt, "flashing beacon at the gate: not treated as off");
                // No beacon ever reported: the flight waits for the engines to stop.
                var fk = new Fake(); fk.Brake = false;
                fk.Gs = 3; fk.Step(30);
                fk.Eng = 2; fk.Gs = 15; fk.Step(120);
                for (int i = 0; i < 40; i++) { fk.Gs += 3.75; fk.Ias = fk.Gs; fk.Step(1); }
                // 120 s at 1500 fpm climbs 3,000 ft and 110 s at -1500 fpm descends 2,750 ft, then
                // altitude is snapped to the field. This short hop only has to reach landing and
                // parking.
                fk.Ground = false; fk.Vs = 1500; fk.Step(120);
                fk.Vs = -1500; fk.Step(110);
                fk.Ground = true; fk.Alt = 83; fk.Agl = 0; fk.Vs = 0; fk.TdVs = -150;
                fk.Step(1);
                for (int i = 0; i < 25; i++) { fk.Gs = Math.Max(10, fk.Gs - 6); fk.Step(1); }
                fk.Gs = 0; fk.Brake = true; fk.Step(10);
                // The destination is placed exactly at fk's parked position, and no second airport
                // is given.
                var tk = new FlightTracker(null, "EGLL", fk.Out.Last().Lat, fk.Out.Last().Lon, null, null, null);
                foreach (var d in fk.Out) tk.Feed(d);
                // Read before the engines stop: with no beacon ever seen, parking with the engines
                // running must not yet allow automatic filing.
                bool withBeacon = tk.AutoFileReady;
                var off = fk.Out.Last().Clone();
                for (int i = 1; i <= 24; i++)
                {
                    // Six seconds of engines-off samples. The check expects BeaconSeen false, no
                    // automatic filing before them and automatic filing after them, and it shows
                    // the phase in its message.
                    var d2 = off.Clone(); d2.T = off.T.AddSeconds(i * 0.25); d2.EnginesRunning = 0;
                    tk.Feed(d2);
                }
                Check(!tk.S.BeaconSeen && !withBeacon && tk.AutoFileReady, $"no beacon reported: waits for engines off ({tk.S.Phase})");
                // The touchdown velocity reported by MSFS, refined after the first figure.
                var fb = new Fake(); fb.Brake = false; fb.Eng = 2; fb.Gs = 15; fb.Step(60);
                for (int i = 0; i < 40; i++) { fb.Gs += 3.75; fb.Ias = fb.Gs; fb.Step(1); }
                fb.Ground = false; fb.Vs = 1500; fb.Step(120);
                fb.Vs = -1500; fb.Step(110);
                fb.Ground = true; fb.Alt = 83; fb.Agl = 0; fb.Vs = 0; fb.TdVs = -420;
                fb.Step(0.25); fb.TdVs = -138; fb.TdRefined = true;
                fb.Step(0.25); fb.Step(1);
                fb.TdVs = -90; fb.TdRefined = true;
                fb.Step(0.25);
                var tb = new FlightTracker(null, "EGLL", null, null, null, null, null);
                foreach (var d in fb.Out) tb.Feed(d);
                Check(tb.S.LandingRateFpm == -138 && tb.S.Events.Any(e => e.Text == "Touchdown -138 fpm"),
                    $"MSFS touchdown velocity used ({tb.S.LandingRateFpm} fpm)");
                // Judging by the expected results, the first argument is the current touchdown
                // speed in ft/s and the second is the previous one. 2.3 ft/s becomes -138 fpm (2.3
                // × 60, negated), -3 also comes out as a descent of -180, and a repeated or zero
                // value gives null.
                Check(FsuipcConnector.TouchdownFromNormal(2.3f, 0f) == -138
                    && FsuipcConnector.TouchdownFromNormal(2.3f, 2.3f) == null
                    && FsuipcConnector.TouchdownFromNormal(0f, 1.5f) == null
                    && FsuipcConnector.TouchdownFromNormal(-3f, 0f) == -180,
                    "touchdown velocity conversion (ft/s to fpm, unchanged or empty ignored)");

                // Parked at an arbitrary spot: manual filing only.
                var tc = new FlightTracker(null, "EGLL", 10, 10, "EGKK", 11, 11);
                foreach (var d in flown.Out) tc.Feed(d);
                var elsewhere = flown.Out.Last().Clone();
                for (int i = 1; i <= 24; i++) { var d2 = elsewhere.Clone(); d2.T = elsewhere.T.AddSeconds(i * 0.25); d2.Beacon = false; tc.Feed(d2); }
                Check(tc.ReadyToFile && !tc.AutoFileReady, "parked elsewhere: manual filing only");
                // The PIREP payload carries the landing rate and the bounces.
                string json = System.Text.Json.JsonSerializer.Serialize(t.BuildPirep("msfs"), Api.Json);
                Check(json.Contains("\"landing_rate_fpm\":-176") && json.Contains("\"bounces\":1"), "PIREP JSON");
                // Position points get unique sequence numbers.
                Check(t.PendingCount > 50 && t.PendingCount < 2000, $"position points recorded ({t.PendingCount})");
                var pts = t.PendingSnapshot(5000);
                // A distinct count equal to the list count means no two points share a sequence
                // number.
                Check(pts.Select(p => p.Seq).Distinct().Count() == pts.Count, "position sequence numbers unique");

                // A teleport: coordinates jump far and the flags say so.
                var tp = new FlightTracker(null, "EGLL", null, null, null, null, null);
                var sim = new Fake { Brake = false, Eng = 2, Gs = 10 };
                sim.Step(30);
                sim.Ground = false; sim.Agl = 3000; sim.Alt = 3000; sim.Gs = 250; sim.Vs = 0;
                sim.Step(30);
                sim.Lat += 2.0; // 120 nm on the spot
                sim.Step(5);
                foreach (var d in sim.Out) tp.Feed(d);
                Check(tp.FlagsSnapshot().Any(x => x.Contains("jumped")), "teleport flagged");

                // In-flight refuel: the fuel level leaps uphill.
                var rf = new FlightTracker(null, "EGLL", null, null, null, null, null);
                var s2 = new Fake { Brake = false, Eng = 2, Gs = 20 };
                s2.Step(30);
                // Twenty seconds at 7 kt each take ground speed from 20 to 160 kt before lift-off.
                for (int i = 0; i < 20; i++) { s2.Gs += 7; s2.Ias = s2.Gs; s2.Step(1); }
                s2.Ground = false; s2.Vs = 1500; s2.Step(120);
                s2.Fuel += 2000;               // two tonnes added
                s2.Step(5);
                foreach (var d in s2.Out) rf.Feed(d);
                Check(rf.FlagsSnapshot().Any(x => x.StartsWith("fuel added")), "in-flight refuel flagged");

                // Saving and restoring a session.
                var session = new FlightSession { FlightId = 7, Route = new RouteInfo { Id = 1, Airline = "SHK", Callsign = "SHK1", Dep = "EGLL", Arr = "EGKK" }, StartedAt = DateTime.UtcNow, State = new TrackerState() };
                string blob = System.Text.Json.JsonSerializer.Serialize(session);
                var back = System.Text.Json.JsonSerializer.Deserialize<FlightSession>(blob);
                Check(!blob.Contains("Logo") && back.Route.Callsign == "SHK1" && back.FlightId == 7, "saved flight round-trips");

                // Passes the same Check delegate and builder, so the cabin checks count toward
                // fails and appear in the same report.
                CabinAudioTests(flown, Check, sb);

                // Redaction hides the PIN, the token and the SimBrief ID.
                Check(Log.Redact("{\"username\":\"x\",\"pin\":\"123456\"} Authorization: Bearer abcDEF123456789 userid=998877")
                    is var red && !red.Contains("123456") && !red.Contains("abcDEF") && !red.Contains("998877"),
                    "log redaction hides PIN, token, SimBrief ID");

                // Loads, remarks and captain reach SimBrief, and the VATSIM prefile gets the
                // airline's radio callsign.
                string simLink = SimBrief.DispatchUrl(
                    new RouteInfo { Airline = "AZD", FlightNumber = "AZD59", Callsign = "AZD59D", Dep = "RJCC", Arr = "RJOO" },
                    new AircraftInfo { TypeCode = "A388", Registration = "JA883A" },
                    "Robin K.", "Virtual airline callsign is AZURE DRAGON",
                    passengers: 482, cargoKg: 3400, weightUnit: "kg");
                Check(simLink.Contains("pax=482") && simLink.Contains("cargo=3.4")
                    && simLink.Contains("units=KGS") && simLink.Contains("manualrmk=Virtual%20airline")
                    && simLink.Contains("cpt=Robin") && simLink.Contains("deph="),
                    "SimBrief link carries passengers, cargo (in thousands), remarks and captain");
                // The expected output puts the remark, upper-cased and percent-encoded, inside the
                // existing RMK/ text just before SIMBRIEF, and leaves the callsign parameter
                // unchanged.
                string vatsim = SimBrief.WithVatsimRemark(
                    "https://my.vatsim.net/pilots/flightplan?callsign=AZD59D&rmk=PBN%2FA1B1%20RMK%2FSIMBRIEF",
                    "Virtual airline callsign is AZURE DRAGON");
                Check(vatsim.Contains("rmk=PBN%2FA1B1%20RMK%2FVIRTUAL%20AIRLINE%20CALLSIGN%20IS%20AZURE%20DRAGON%20SIMBRIEF")
                    && vatsim.Contains("callsign=AZD59D"), "VATSIM prefile gets the airline's radio callsign in RMK/");
                // For returns a theme by airline code, carrying its key, radio name and logo code.
                // Groups.Length plus one must equal ten to fill the five-by-two welcome grid named
                // in the label.
                Check(Ui.AirlineThemes.For("NTH") is var nthTheme && nthTheme.Key == "NTH"
                    && nthTheme.RadioName == "AIR NORTHERN"
                    && Ui.AirlineThemes.For("AZD").RadioName == "AZURE DRAGON"
                    && Ui.AirlineThemes.Groups.Length + 1 == 10,
                    "Northern Airways: tile, AIR NORTHERN radio callsign, 5 x 2 welcome grid");
                Check(Ui.AirlineThemes.For("IDH") is var idhTheme && idhTheme.Key == "IDH"
                    && idhTheme.RadioName == "PLACEHOLDER" && idhTheme.LogoCode == "IDH",
                    "Insert Destination Here: tile and PLACEHOLDER radio callsign");

                // A shared OFP reaches the crew.
                var ofp = new Ofp
                {
                    Origin = "EFHK", Destination = "ZSPD", Alternate = "ZSSS",
                    DestLat = 31.14, DestLon = 121.80,
                    BlockFuelKg = 61234, Pax = 250, CruiseAltFt = 35000,
                    OfpText = "AZD100 EFHK-ZSPD PLAN", GeneratedAt = new DateTime(2026, 10, 15, 8, 0, 0, DateTimeKind.Utc),
                    FetchedAt = DateTime.UtcNow, VatsimPrefileUrl = "https://my.vatsim.net/pilots/flightplan?x=1"
                };
                // An OFP is built with the fields the crew view reads, and GeneratedAt has Kind
                // Utc so it can be compared exactly after the round trip. SerializeToNode gives an
                // editable JsonObject so one property can be removed; the as-cast yields null for
                // anything but an object, hence the null-conditional call.
                var ofpNode = System.Text.Json.JsonSerializer.SerializeToNode(ofp, Api.Json) as System.Text.Json.Nodes.JsonObject;
                ofpNode?.Remove("vatsim_prefile_url");   // what the server sends to a crew member
                // Reading the node back with the same options must restore every other field and
                // leave the removed link null.
                var ofpBack = System.Text.Json.JsonSerializer.Deserialize<Ofp>(ofpNode, Api.Json);
                Check(ofpBack!.OfpText == ofp.OfpText && ofpBack.BlockFuelKg == 61234 && ofpBack.Pax == 250
                    && ofpBack.DestLat == 31.14 && ofpBack.GeneratedAt == ofp.GeneratedAt
                    && ofpBack.VatsimPrefileUrl == null, "shared OFP reaches the crew member (without the VATSIM link)");

                // A crew member's accepted invite: route, aircraft, OFP and crew list.
                string invite = """
                {"flight_id":42,"role":"PM","captain":"SMU0001","last_action_id":3,
                "route":{"id":1,"airline":"AZD","flight_number":"AZD100","callsign":"AZD100","dep":"EFHK","arr":"ZSPD",
                "distance_nm":3700,"block_minutes":560,"fleets":[{"id":1,"type_code":"A339","name":"A339"}],"dep_lat":60.3,"dep_lon":24.9},
                "aircraft":{"id":1,"registration":"B-AZD1","type_code":"A339","max_pax":287,"role":"pax"},
                "ofp":{"origin":"EFHK","destination":"ZSPD","block_fuel_kg":60000,"pax":250,"cruise_alt_ft":35000,"aircraft_icao":"A339"},
                "cargo_manifest":null,"crew":[{"username":"SMU0001","name":"Robin","role":"PF","captain":true},{"username":"SMU0002","name":"Kim","role":"PM","captain":false}]}
                """;
                // The invite text is parsed once into a node tree, and each section (route,
                // aircraft, OFP, crew) is then read from its own child node.
                var inviteNode = System.Text.Json.Nodes.JsonNode.Parse(invite)!;
                // Each section is deserialized with Api.Json, so snake-case names such as
                // flight_number and type_code map onto the same properties the API payloads use.
                var routeIn = System.Text.Json.JsonSerializer.Deserialize<RouteInfo>(inviteNode["route"], Api.Json)!;
                var acIn = System.Text.Json.JsonSerializer.Deserialize<AircraftInfo>(inviteNode["aircraft"], Api.Json)!;
                var ofpIn = System.Text.Json.JsonSerializer.Deserialize<Ofp>(inviteNode["ofp"], Api.Json)!;
                // CrewMember.List reads the crew array. The check expects the first member to be
                // captain, and the second member's Display to be the username, the name in
                // brackets, a middle dot and the role.
                var crewIn = CrewMember.List(inviteNode["crew"]);
                // last_action_id is read straight from the node with an explicit int? conversion
                // rather than through a typed model.
                Check(routeIn.Callsign == "AZD100" && routeIn.Fleets.Count == 1 && acIn.Registration == "B-AZD1"
                    && ofpIn.BlockFuelKg == 60000 && crewIn.Count == 2 && crewIn[1].Role == "PM" && crewIn[0].Captain
                    && crewIn[1].Display == "SMU0002 (Kim) · PM"
                    && (int?)inviteNode["last_action_id"] == 3, "accepted invite: route, aircraft, OFP and crew read");

                // Surviving an ACARS restart: the crew cache persists, the crew list doesn't.
                string joined = System.Text.Json.JsonSerializer.Serialize(new FlightSession
                {
                    FlightId = 42, Route = routeIn, StartedAt = DateTime.UtcNow, State = new TrackerState(),
                    IsCrew = true, Captain = "SMU0001", MyRole = "PM", CrewSince = 3, Crew = crewIn
                });
                // The session is saved with crew data set. The check needs IsCrew, Captain, MyRole
                // and CrewSince to survive, and the crew list to be missing from the saved text,
                // shown by a crew member's name not appearing in it.
                var joinedBack = System.Text.Json.JsonSerializer.Deserialize<FlightSession>(joined)!;
                Check(joinedBack.IsCrew && joinedBack.Captain == "SMU0001" && joinedBack.MyRole == "PM"
                    && joinedBack.CrewSince == 3 && !joined.Contains("Kim"),
                    "joined flight survives an ACARS restart (crew list is refreshed, not saved)");

                // The previous-flight report, read from the server's summary.
                var report = Ui.FlightReport.FromSummary(System.Text.Json.Nodes.JsonNode.Parse("""
                {"status":"ok","payout":"paid","flight":{"id":1234,"callsign":"AZD167I",
                "flight_number":"AZ8102","airline":"AZD","dep":"RKSS","dep_name":"Seoul Gimpo","arr":"RJTT","arr_name":"Tokyo Haneda",
                "registration":"HL8401","type_code":"B38M","pax":172,"cargo_kg":1250,"block_minutes":142,"flight_minutes":118,
                "landing_rate_fpm":-176,"landing_g":1.24,"bounces":1,"fuel_used_kg":5230,"planned_fuel_kg":7400,"distance_nm":702,
                "max_alt_ft":37010,"flags":["sim rate up to x2"],"block_off":"2026-10-24T06:05:00Z","takeoff":"2026-10-24T06:21:30Z",
                "landing":"2026-10-24T08:19:10Z","block_on":"2026-10-24T08:27:00Z","completed_at":"2026-10-24T08:28:40Z",
                "planned_route":"OSN Y711 KAMAD","planned_alt_ft":37000,"alternate":"RJAA","zfw_kg":61200,"sim":"MSFS",
                "aircraft_title":"PMDG 737 MAX 8 Azure Dragon","crew":[{"username":"SMU0001","name":"Robin","role":"PF"},{"username":"SMU0002","name":"Kim","role":"PM"}],
                "events":[{"t":"2026-10-24T06:05:00Z","text":"Block off"},{"t":"2026-10-24T06:21:30Z","text":"Take-off"},
                {"t":"2026-10-24T08:27:10Z","text":"Paused 4 min in total"}]},
                "econ":{"net":48211.5,"profile":"Full service",
                "revenue":[["Passengers",61200.0],["Cargo",3100.0]],
                "costs":[["Fuel",-9800.0],["Airport & handling",-4100.0],["Navigation",-2188.5]],
                "landing":["Smooth landing bonus",500.0]}}
                """)!);
                // Block time is 06:05 to 08:27, which is 142 minutes. Air time is expected as
                // 117.67 minutes, matching take-off at 06:21:30 to landing at 08:19:10 (117 min 40
                // s) rather than the summary's flight_minutes of 118. Times must also come back
                // with Kind Utc.
                Check(report.BlockOff == new DateTime(2026, 10, 24, 6, 5, 0, DateTimeKind.Utc) && report.BlockOff.Value.Kind == DateTimeKind.Utc
                    && Math.Abs(report.BlockMinutes.Value - 142) < 0.01 && Math.Abs(report.AirMinutes.Value - 117.67) < 0.02,
                    $"previous flight: UTC times, block {report.BlockMinutes:0.0} and air {report.AirMinutes:0.0} minutes");
                // The summary has no pause field, so the 240 s must come from the event text
                // reporting four paused minutes. The crew, event and flag counts match the arrays
                // given.
                Check(report.PausedSeconds == 240 && report.Crew.Count == 2 && report.Events.Count == 3
                    && report.Flags.Count == 1 && report.Pax == 172,
                    "previous flight: paused time, crew, log and flags read");
                // The HTML must show the net figure 48211.5 with a thousands separator and two
                // decimals, both block times as hours and minutes, the footer text and the landing
                // bonus label.
                string reportHtml = Ui.MainWindow.BuildReportHtml(report, "Robin (SMU0001)");
                Check(reportHtml.Contains("Not for real world aviation")
                    && reportHtml.Contains("OFF BLOCK") && reportHtml.Contains("06:05") && reportHtml.Contains("08:27")
                    && reportHtml.Contains("48,211.50") && reportHtml.Contains("Smooth landing bonus"),
                    "flight report PDF page: times, money and the footer");
                // Writes the HTML beside the report file for viewing by hand. GetDirectoryName
                // falling back to null means the current directory, and any write error is
                // swallowed so it cannot add a failure.
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(outFile)) ?? ".", "selvodor_report_test.html"), reportHtml); } catch { }

                // The aircraft picker reads per-tail defect state.
                var jso = new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
                // The due time is now plus 9.5 days, formatted with the invariant culture, so the
                // tech log line reads "9 days" on any machine. The first tail is deferred with one
                // open item and the second is grounded.
                var fleet = System.Text.Json.JsonSerializer.Deserialize<List<AircraftInfo>>(
                    "[{\"id\":1,\"registration\":\"N101EA\",\"type_code\":\"BCS3\",\"tech_state\":\"deferred\"," +
                    "\"defects\":[{\"code\":\"22-04\",\"category\":\"C\",\"title\":\"Autothrottle inoperative\",\"due_at\":\"" +
                    DateTime.UtcNow.AddDays(9.5).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + "\",\"status\":\"open\"}]}," +
                    "{\"id\":2,\"registration\":\"N102EA\",\"type_code\":\"BCS3\",\"tech_state\":\"grounded\"," +
                    "\"defects\":[{\"code\":\"AOG\",\"category\":\"AOG\",\"title\":\"Severe hard landing\"}]}]", jso)!;
                // A deferred tail with one open defect must stay selectable and end its display
                // with the count of one. A grounded tail must be unavailable and say so.
                Check(fleet.Count == 2 && fleet[0].Display.EndsWith("(MEL x1)") && !fleet[0].Unavailable
                    && fleet[1].Grounded && fleet[1].Unavailable && fleet[1].Display.EndsWith("(grounded)"),
                    "aircraft picker: defect state read and shown");
                Check(fleet[0].Defects[0].Text.StartsWith("MEL C 22-04 Autothrottle inoperative - fix within 9 days")
                    && fleet[1].Defects[0].Text.StartsWith("AOG Severe"), $"tech log line: {fleet[0].Defects[0].Text}");

                // The passenger manifest page: one parsed row.
                var pax = Ui.PaxRow.From(System.Text.Json.Nodes.JsonNode.Parse("""
                {"n":3,"name":"Maeve Doyle","seat":"21C","class_label":"Economy","tier":"silver","from":"EIDW","to":"KBOS",
                 "trip":"onward","connection":{"airline":"EGA","flight_number":"EA1600","from":"KJFK","to":"KBOS"},
                 "fare":310.50,"ff_premium":18.63,"bags":30,"seat_fee":0,"insurance":12.50,"services":["Car hire"],
                 "lounge":"included","ssr":[{"code":"VGML"}],"total":393.63}
                """)!);
                // The fare is expected as 310.50 plus the 18.63 premium, 329.13, with a currency
                // prefix. The tier is capitalised, the special service code is added to the name
                // in brackets, the lounge is folded into services and the connection is appended
                // to the trip.
                Check(pax.Tier == "Silver" && pax.Fare == "EUR 329.13" && pax.Trip.Contains("then EGA EA1600 KJFK-KBOS")
                    && pax.Name.Contains("[VGML]") && pax.Services == "Car hire, lounge included" && pax.Total == "EUR 393.63",
                    $"passenger list row: {pax.Trip} / {pax.Fare}");
            }
        }
        catch (Exception e)
        {
            // The full exception text, stack included, goes into the report, and every check after
            // the one that threw is skipped.
            sb.AppendLine("FAIL exception: " + e);
            fails++;
        }
        sb.AppendLine(fails == 0 ? "ALL PASSED" : $"{fails} FAILED");
        System.IO.File.WriteAllText(outFile, sb.ToString());
        return fails != 0 ? 1 : 0;
    }

    // ---- cabin ------------------------------------------------------------------

    /// <summary>A pack whose every clip is distinct, so the log shows what played.</summary>
    static WelneRix.Audio.GatePack FakeGate(bool nova = false, bool dest = true)
    {
        // Each clip path is its own key, so FakeOut's log shows stitched calls such as
        // welcome+AZD+flight+... directly. With dest false, DestClip is left null, which the
        // missing-destination test relies on.
        var g = new WelneRix.Audio.GatePack
        {
            Airline = nova ? "NVO" : "AZD", FlightDigits = "1104", Nova = nova, Cargo = false,
            AirlineClip = nova ? "NVO" : "AZD", DestClip = dest ? "ZGHA" : null
        };
        foreach (var c in new[] { "welcome", "flight", "to", "for", "remainseated", "invitegroup", "group1priority",
            "passandpassport", "finalcallattention", "finalcallboarding", "fallbackerror" })
            g.Phrases[c] = c;
        // Digits map '0' to '9' onto themselves, and the flight digits 1104 are stitched one clip
        // per digit.
        for (char d = '0'; d <= '9'; d++) g.Digits[d] = d.ToString();
        // The NOVA-only clips are added just for nova packs, while the numbered group phrases are
        // present either way.
        if (nova) foreach (var c in new[] { "novagateassigned", "novaboardingexplainer", "novareadyforboarding", "novainviteothers", "novageneralpassport" })
                g.NovaClips[c] = c;
        return g;
    }

    /// <summary>
    /// Slot n plays as sn, so the PA order can be read straight off the log. b and d are the
    /// boarding and deboarding ambiance clips.
    /// </summary>
    static WelneRix.Audio.AudioPack FakePack()
    {
        var p = new WelneRix.Audio.AudioPack();
        for (int i = 1; i <= 8; i++) p.Slots[i] = new List<string> { "s" + i };
        p.Boarding.Add("b");
        p.Deboarding.Add("d");
        return p;
    }

    /// <summary>
    /// Each block builds its own FakeOut, CabinAudio and usually a FlightTracker. It sets sink.Now
    /// to each sample's time before Tick, then reads timings from sink.Log, where each entry
    /// carries the time that was current when it played.
    /// </summary>
    static void CabinAudioTests(Fake flown, Action<bool, string> Check, System.Text.StringBuilder sb)
    {
        // Two values count as equal when they are within 0.01, which suits the second counts
        // compared at the end.
        bool Near(double a, double b) => Math.Abs(a - b) < 0.01;
        // One second of a sine at amplitude 0.3, sampled at 48 kHz.
        float[] Tone(double hz) => Enumerable.Range(0, 48000).Select(i => (float)(0.3 * Math.Sin(2 * Math.PI * hz * i / 48000.0))).ToArray();
        // RMS level in decibels of the second half-second of the buffer. The 1e-12 keeps Log10
        // finite when the signal is silent.
        double Db(float[] x) => 20 * Math.Log10(Math.Sqrt(x.Skip(24000).Average(v => (double)v * v)) + 1e-12);

        // The whole flight: countdown, boarding, safety, cabin PAs, at gate and deboarding.
        {
            // A full gate-to-gate run with 180 passengers. BoardNow skips the countdown, and the
            // beacon turning on 60 s in cuts boarding short, so boarding complete (s2) must never
            // play.
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            var track = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.010, flown.Out.Last().Lon, "EGKK", 51.15, -0.18);
            var first = flown.Out[0];
            sink.Now = first.T;
            // Begun at the first sample with no gate pack. Before BoardNow the cabin must be
            // counting down with nothing played yet.
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, first, first.T, 83, 83, null);
            Check(cabin.PreBoarding && cabin.Status == "Boarding starts in 15 min" && sink.Played.Count == 0,
                "countdown to boarding first (" + cabin.Status + ")");
            cabin.BoardNow();
            var rec = flown.Out.ToList();
            var parked = rec.Last();
            // The flight ends with the beacon on. 800 samples (200 s) turn it off at the gate, and
            // 2,160 more (540 s) give deboarding time to run to its end.
            for (int i = 1; i <= 800; i++)
            {
                var d = parked.Clone(); d.T = parked.T.AddSeconds(i * 0.25);
                d.Beacon = false;
                rec.Add(d);
            }
            var atGate = rec.Last();
            for (int i = 1; i <= 2160; i++)
            {
                var d = atGate.Clone(); d.T = atGate.T.AddSeconds(i * 0.25);
                rec.Add(d);
            }
            bool filed = false;
            foreach (var d in rec)
            {
                track.Feed(d);
                sink.Now = d.T;
                // Once automatic filing becomes ready, the cabin is told the flight was filed and
                // receives null tracker state on every later tick.
                if (!filed && track.AutoFileReady) { filed = true; cabin.Filed(); }
                cabin.Tick(d, filed ? null : track.S);
            }
            // x[3..] strips the "PA " prefix, leaving the slot names.
            var plays = sink.Played.Where(x => x.StartsWith("PA ")).Select(x => x[3..]).ToList();
            sb.AppendLine("Cabin audio: " + string.Join(", ", sink.Log.Select(x => $"{x.what}@{(x.at - first.T).TotalMinutes:0.0}m")));
            Check(plays.SequenceEqual(new[] { "s1", "s3", "s4", "s5", "s6", "s7", "s8" }),
                "cabin PAs in order, boarding-complete skipped (" + string.Join(",", plays) + ")");
            Check(sink.Played.Take(2).SequenceEqual(new[] { "PA s1", "AMB b" }), "boarding PA and ambiance at Start flight");
            var boardingStopAt = sink.Log.First(x => x.what == "AMB stop").at;
            var safetyAt = sink.Log.First(x => x.what == "PA s3").at;
            // The beacon coming on at 60 s must stop the boarding ambiance and start safety on the
            // same sample.
            Check(Math.Abs((boardingStopAt - first.T).TotalSeconds - 60) < 2 && boardingStopAt == safetyAt, "beacon on: boarding sounds stop, safety plays");
            Check(sink.Log.Any(x => x.what == "AMB d"), "deboarding ambiance starts (no door data: 30 s after At gate)");
            var atGateAt = sink.Log.First(x => x.what == "PA s8").at;
            // s8 must come 3 to 5 s after the last flown sample, so a few seconds after the beacon
            // goes off, even though the engines had already been off for 20 s before that.
            Check((atGateAt - parked.T).TotalSeconds >= 3 && (atGateAt - parked.T).TotalSeconds < 5,
                $"At gate only once the beacon is off, engines off alone isn't enough ({(atGateAt - parked.T).TotalSeconds:0.0} s after beacon off)");
            var deboardAt = sink.Log.First(x => x.what == "AMB d").at;
            Check(Math.Abs((deboardAt - atGateAt).TotalSeconds - 30) < 1.5, $"deboarding 30 s after At gate ({(deboardAt - atGateAt).TotalSeconds:0} s)");
            var quietAt = sink.Log.Last(x => x.what == "AMB stop").at;
            // 180 passengers at 25 a minute is 7.2 minutes, 432 s, matching the DeboardingSeconds
            // check at the end.
            Check(Math.Abs((quietAt - deboardAt).TotalMinutes - 7.2) < 0.1, $"deboarding lasts 180 pax / 25 a minute ({(quietAt - deboardAt).TotalMinutes:0.0} min)");
            var toAt = sink.Log.First(x => x.what == "PA s4").at;
            // The first sample at or after the PA time shows the altitude that triggered it. 3,000
            // ft above the 83 ft field is passed about 90 s after lift-off in the 2000 fpm climb.
            var toSample = rec.First(x => x.T >= toAt);
            Check(toSample.AltFt - 83 >= 3000 && toSample.AltFt - 83 < 3100, $"takeoff PA at 3,000 ft above the airport ({toSample.AltFt - 83:0} ft)");
            var dsAt = sink.Log.First(x => x.what == "PA s5").at;
            Check(rec.First(x => x.T >= dsAt).AltFt < 18000 && rec.First(x => x.T >= dsAt).AltFt > 17000,
                "descent PA through FL180");
            var apAt = sink.Log.First(x => x.what == "PA s6").at;
            Check(rec.First(x => x.T >= apAt).AltFt - 83 < 5000 && rec.First(x => x.T >= apAt).AltFt - 83 > 4800,
                "approach PA at 5,000 ft");
            Check(!cabin.Active, "audio goes quiet after deboarding");
        }
        // Boarding 60 passengers, then the safety demonstration; the beacon doesn't replay it.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // 480 s parked, then 30 s with the beacon on. Sixty passengers board in 240 s, so
            // boarding completes well before the beacon comes on.
            var sim = new Fake(); sim.Step(480); sim.Beacon = true; sim.Step(30);
            var track = new FlightTracker(null, "EGLL", null, null, null, null, null);
            sink.Now = sim.Out[0].T;
            cabin.Begin(FakePack(), 60, "realistic", false, track.S, sim.Out[0], sim.Out[0].T, null, null, null);
            cabin.BoardNow();
            string countdown = null;
            foreach (var d in sim.Out)
            {
                track.Feed(d);
                sink.Now = d.T;
                cabin.Tick(d, track.S);
                // Status is captured on the first sample past 90 s. By then 150 s of the 240 s
                // remain, 2.5 minutes, which the check expects shown as 3.
                if (countdown == null && (d.T - sim.Out[0].T).TotalSeconds > 90) countdown = cabin.Status;
            }
            var t0 = sim.Out[0].T;
            var complete = sink.Log.FirstOrDefault(x => x.what == "PA s2");
            var safety = sink.Log.FirstOrDefault(x => x.what == "PA s3");
            // Complete at 4 minutes is 60 passengers at 4 s each. FakeOut counts a PA as 20 s, so
            // safety 30 s after that PA ends starts 50 s after it began.
            Check(complete.what != null && Math.Abs((complete.at - t0).TotalMinutes - 4) < 0.05,
                $"boarding complete after 4 min for 60 pax ({(complete.at - t0).TotalMinutes:0.00})");
            Check(safety.what != null && Math.Abs((safety.at - complete.at).TotalSeconds - 50) < 1,
                $"safety 30 s after boarding complete finished ({(safety.at - complete.at).TotalSeconds:0} s)");
            Check(countdown == "Boarding: 3 min left", "boarding countdown (" + countdown + ")");
            Check(sink.Log.Count(x => x.what == "PA s3") == 1, "beacon after the safety demo doesn't replay it");
        }
        // Instant boarding: the boarding PA, then safety at pushback.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // Instant boarding with 120 s parked, then brakes off at 4 kt. Only the boarding PA
            // and the safety at pushback may play, with no ambiance.
            var sim = new Fake(); sim.Step(120); sim.Brake = false; sim.Gs = 4; sim.Step(20);
            var track = new FlightTracker(null, "EGLL", null, null, null, null, null);
            sink.Now = sim.Out[0].T;
            cabin.Begin(FakePack(), 180, "instant", false, track.S, sim.Out[0], sim.Out[0].T, null, null, null);
            foreach (var d in sim.Out) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            Check(sink.Played.SequenceEqual(new[] { "PA s1", "PA s3" }),
                "instant: no boarding sounds or boarding complete; safety at pushback (" + string.Join(",", sink.Played) + ")");
        }
        // Resumed in cruise from a saved state: the programme carries on from the descent.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            var before = new FlightTracker(null, "EGLL", null, null, null, null, null);
            // The first sample above 34,000 ft falls near the top of the climb at about 34,420 ft,
            // and the tracker before it is fed everything up to that point.
            int cruise = flown.Out.FindIndex(x => x.AltFt > 34000);
            foreach (var d in flown.Out.Take(cruise)) before.Feed(d);
            // StateJson is read back into a TrackerState that seeds a new tracker. Begin is then
            // called with resumed set and the flight's original start time.
            var track = new FlightTracker(System.Text.Json.JsonSerializer.Deserialize<TrackerState>(before.StateJson()), "EGLL", null, null, null, null, null);
            sink.Now = flown.Out[cruise].T;
            cabin.Begin(FakePack(), 180, "realistic", true, track.S, flown.Out[cruise], flown.Out[0].T, 83, 83, null);
            foreach (var d in flown.Out.Skip(cruise)) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            var plays = sink.Played.Where(x => x.StartsWith("PA ")).Select(x => x[3..]).ToList();
            Check(plays.FirstOrDefault() == "s5" && !plays.Contains("s4") && !sink.Played.Contains("AMB b"),
                "resumed mid-flight: carries on from descent (" + string.Join(",", plays) + ")");
        }
        // A paused sim holds the boarding timer.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // 60 s running, 600 s paused, 150 s running: only 210 unpaused seconds, short of the
            // 240 s needed for 60 passengers, so s2 must not play. Counting paused time as well
            // would give 810 s.
            var sim = new Fake(); sim.Step(60); sim.Paused = true; sim.Step(600); sim.Paused = false; sim.Step(150);
            var track = new FlightTracker(null, "EGLL", null, null, null, null, null);
            sink.Now = sim.Out[0].T;
            cabin.Begin(FakePack(), 60, "realistic", false, track.S, sim.Out[0], sim.Out[0].T, null, null, null);
            cabin.BoardNow();
            foreach (var d in sim.Out) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            Check(!sink.Played.Contains("PA s2"), "paused sim: boarding timer waits");
        }
        // Door data: deboarding follows the door opening.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            var track = new FlightTracker(null, "EGLL", null, null, null, null, null);
            // The door is open only during the first 50 s of the recording. After parking it opens
            // from sample 361, 90 s in, and deboarding is expected 10 s after that.
            var rec = flown.Out.Select(x =>
            {
                var c = x.Clone();
                c.DoorOpen = (x.T - flown.Out[0].T).TotalSeconds < 50;
                return c;
            }).ToList();
            var parked = rec.Last();
            for (int i = 1; i <= 1200; i++)
            {
                var d = parked.Clone(); d.T = parked.T.AddSeconds(i * 0.25);
                d.Beacon = false;
                d.DoorOpen = i > 360;
                rec.Add(d);
            }
            sink.Now = rec[0].T;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, rec[0], rec[0].T, 83, 83, null);
            foreach (var d in rec) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            var atGate = sink.Log.FirstOrDefault(x => x.what == "PA s8");
            var deboard = sink.Log.FirstOrDefault(x => x.what == "AMB d");
            Check(atGate.what != null && deboard.what != null && Math.Abs((deboard.at - parked.T).TotalSeconds - 100) < 1.5,
                $"doors reported: deboarding 10 s after the door opens ({(deboard.at - parked.T).TotalSeconds:0} s after parking)");
        }
        // Pausing the countdown and finishing boarding early.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // 30 minutes parked, with the countdown paused from minute 2 to minute 7 and boarding
            // finished early at minute 22.
            var sim = new Fake(); sim.Step(1800);
            var track = new FlightTracker(null, "EGLL", null, null, null, null, null);
            var t0 = sim.Out[0].T;
            sink.Now = t0;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, sim.Out[0], t0, null, null, null);
            string pausedStatus = null;
            bool finished = false;
            foreach (var d in sim.Out)
            {
                double minutes = (d.T - t0).TotalMinutes;
                track.Feed(d);
                sink.Now = d.T;
                cabin.Tick(d, track.S);
                // 0.01 minutes is 0.6 s, two or three samples. The PreBoardingPaused tests keep
                // each toggle to a single call.
                if (minutes >= 2 && minutes < 2.01 && !cabin.PreBoardingPaused) cabin.SetBoardingTimerPaused(true);
                if (minutes >= 3 && minutes < 3.01) pausedStatus = cabin.Status;
                if (minutes >= 7 && minutes < 7.01 && cabin.PreBoardingPaused) cabin.SetBoardingTimerPaused(false);
                if (!finished && cabin.BoardingInProgress && (d.T - t0).TotalMinutes >= 22) { cabin.FinishBoardingNow(); finished = true; }
            }
            var boarding = sink.Log.FirstOrDefault(x => x.what == "PA s1");
            var complete = sink.Log.FirstOrDefault(x => x.what == "PA s2");
            // The 15-minute countdown minus 2 minutes elapsed before the pause leaves 13. Five
            // paused minutes push boarding to minute 20, and its normal 12 minutes would run past
            // the 30 minutes of data, so s2 at 22 shows the early finish.
            Check(pausedStatus == "Boarding starts in 13 min (timer paused)", "countdown pauses (" + pausedStatus + ")");
            Check(boarding.what != null && Math.Abs((boarding.at - t0).TotalMinutes - 20) < 0.05,
                $"boarding starts after 15 min + 5 min paused ({(boarding.at - t0).TotalMinutes:0.00})");
            Check(sink.Log.Any(x => x.what == "AMB b" && x.at == boarding.at), "boarding sounds start with it");
            Check(complete.what != null && Math.Abs((complete.at - t0).TotalMinutes - 22) < 0.05,
                $"finish boarding now: boarding complete straight away ({(complete.at - t0).TotalMinutes:0.00})");
            Check(sink.Log.Count(x => x.what == "PA s3") == 1, "safety follows boarding complete");
        }
        // Beacon on during the countdown: safety only.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // The beacon comes on at 120 s while the countdown is still running. Only safety may
            // play, and the countdown must end.
            var sim = new Fake(); sim.Step(120); sim.Beacon = true; sim.Step(30);
            var track = new FlightTracker(null, "EGLL", null, null, null, null, null);
            sink.Now = sim.Out[0].T;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, sim.Out[0], sim.Out[0].T, null, null, null);
            foreach (var d in sim.Out) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            Check(sink.Played.SequenceEqual(new[] { "PA s3" }) && !cabin.PreBoarding,
                "beacon during countdown: safety only (" + string.Join(",", sink.Played) + ")");
        }
        // End flight: At gate plays then, and deboarding follows.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // The flight ends with the beacon on and stays that way for 120 more seconds, so At
            // gate can only come from the AtGateNow call 20 s after parking.
            var track = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.010, flown.Out.Last().Lon, null, null, null);
            var rec = flown.Out.ToList();
            var parked = rec.Last();
            for (int i = 1; i <= 480; i++)
            {
                var d = parked.Clone(); d.T = parked.T.AddSeconds(i * 0.25);
                rec.Add(d);
            }
            sink.Now = rec[0].T;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, rec[0], rec[0].T, 83, 83, null);
            var endAt = parked.T.AddSeconds(20);
            bool early = false;
            foreach (var d in rec)
            {
                track.Feed(d);
                sink.Now = d.T;
                // Exact equality works because each sample time is parked.T plus a multiple of
                // 0.25 s, which DateTime holds exactly in ticks.
                if (d.T == endAt) cabin.AtGateNow();
                cabin.Tick(d, track.S);
                if (d.T < endAt && sink.Played.Contains("PA s8")) early = true;
            }
            var atGate = sink.Log.FirstOrDefault(x => x.what == "PA s8");
            var deboard = sink.Log.FirstOrDefault(x => x.what == "AMB d");
            Check(!early && atGate.what != null && atGate.at == endAt, "End flight: At gate plays then, not before");
            Check(deboard.what != null && Math.Abs((deboard.at - endAt).TotalSeconds - 30) < 1, "deboarding 30 s after End flight");
        }
        // Gate calls: intro, three groups, final call.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // 28 minutes parked, then 3 minutes with the beacon on. Boarding starts at minute 15,
            // and 180 passengers take 12 minutes.
            var sim = new Fake(); sim.Step(1680); sim.Beacon = true; sim.Step(180);
            var track = new FlightTracker(null, "ZSSS", null, null, null, null, null);
            var t0 = sim.Out[0].T;
            sink.Now = t0;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, sim.Out[0], t0, null, null, FakeGate());
            foreach (var d in sim.Out) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            var gate = sink.Log.Where(x => x.what.StartsWith("GATE ")).ToList();
            // For the report, each call is shown by its second stitched clip, or by its name after
            // the "GATE " prefix, together with the minute it played.
            sb.AppendLine("Gate audio: " + string.Join(", ", gate.Select(x =>
                $"{(x.what.Split('+').ElementAtOrDefault(1) ?? x.what[5..])}@{(x.at - t0).TotalMinutes:0.0}m")));
            // Drops general announcements and stop entries so only the flight-specific calls
            // remain.
            var calls = gate.Where(x => x.what.StartsWith("GATE ") && !x.what.StartsWith("GATE gen") && x.what != "GATE stop")
                .Select(x => x.what[5..]).ToList();
            Check(calls.FirstOrDefault() == "welcome+AZD+flight+1+1+0+4+to+ZGHA+remainseated", "gate intro stitched (" + calls.FirstOrDefault() + ")");
            var intro = gate.First(x => x.what.Contains("welcome"));
            // The intro has to start 25 s after Begin.
            Check(Math.Abs((intro.at - t0).TotalSeconds - 25) < 1, $"intro 25 s after Start flight ({(intro.at - t0).TotalSeconds:0} s)");
            var group1 = gate.FirstOrDefault(x => x.what.Contains("invitegroup+1+"));
            var boardingPa = sink.Log.First(x => x.what == "PA s1");
            Check(group1.what != null && group1.what.EndsWith("group1priority+passandpassport") && group1.what.Contains("+for+AZD+flight+"),
                "group 1 call with priority line (" + group1.what + ")");
            Check(group1.what != null && Math.Abs((group1.at - t0).TotalMinutes - 15) < 0.01,
                $"group 1 the moment boarding starts ({(group1.at - t0).TotalMinutes:0.00} min)");
            // FakeOut treats a gate call as lasting 15 s, so a cabin PA 15 to 16 s after group 1
            // means the PA waited for the call to finish.
            Check(group1.what != null && (boardingPa.at - group1.at).TotalSeconds is >= 15 and < 16, "the cabin boarding PA follows the group 1 call");
            var group2 = gate.FirstOrDefault(x => x.what.Contains("invitegroup+2+"));
            var group3 = gate.FirstOrDefault(x => x.what.Contains("invitegroup+3+"));
            Check(group2.what != null && group3.what != null && !gate.Any(x => x.what.Contains("invitegroup+4+")), "180 pax: three groups");
            // 15 % of the 720 s boarding is 108 s, or 1.8 minutes. The final call at 75 % is 540
            // s, or 9 minutes.
            Check(group2.what != null && Math.Abs((group2.at - group1.at).TotalMinutes - 1.8) < 0.3,
                $"group 2 at 15 % of boarding ({(group2.at - group1.at).TotalMinutes:0.0} min)");
            var finalCall = gate.FirstOrDefault(x => x.what.Contains("finalcallattention"));
            Check(finalCall.what == "GATE finalcallattention+AZD+flight+1+1+0+4+to+ZGHA+finalcallboarding", "final call stitched (" + finalCall.what + ")");
            Check(finalCall.what != null && Math.Abs((finalCall.at - group1.at).TotalMinutes - 9) < 0.3,
                $"final call at 75 % of boarding ({(finalCall.at - group1.at).TotalMinutes:0.0} min)");
            Check(!gate.Any(x => x.what.StartsWith("GATE gen") || x.what == "GATE stop"), "only flight calls, no general announcements");
            var safetyAt = sink.Log.First(x => x.what == "PA s3").at;
            // The gate must stay silent once safety has played.
            Check(!gate.Any(x => x.at > safetyAt), "nothing from the gate once the doors close");
            var order = calls.Select(x => x.Contains("welcome") ? "I" : x.Contains("invitegroup+1+") ? "1" : x.Contains("invitegroup+2+") ? "2"
                : x.Contains("invitegroup+3+") ? "3" : x.Contains("finalcall") ? "F" : "?");
            Check(string.Concat(order) == "I123F", "gate calls in order (" + string.Concat(order) + ")");
            Check(gate.Count(x => x.what.StartsWith("GATE ") && !x.what.StartsWith("GATE gen") && x.what != "GATE stop") == 5, "each flight call plays once");
        }
        // Board now: group 1 straight away, boarding music after it, later groups over the music.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // Six minutes parked, with Board now at 60 s. Slot 1 becomes music1, which FakeOut
            // plays for 1500 s, so a group 2 call can only appear if gate calls do not wait for
            // the PA to end.
            var sim = new Fake(); sim.Step(360);
            var track = new FlightTracker(null, "EFJY", null, null, null, null, null);
            var t0 = sim.Out[0].T;
            sink.Now = t0;
            var musicPack = FakePack(); musicPack.Slots[1] = new List<string> { "music1" };
            cabin.Begin(musicPack, 137, "realistic", false, track.S, sim.Out[0], t0, null, null, FakeGate());
            bool boarded = false;
            foreach (var d in sim.Out)
            {
                track.Feed(d);
                sink.Now = d.T;
                if (!boarded && (d.T - t0).TotalSeconds >= 60) { cabin.BoardNow(); boarded = true; }
                cabin.Tick(d, track.S);
            }
            var musicAt = sink.Log.First(x => x.what == "PA music1").at;
            var fc1 = sink.Log.FirstOrDefault(x => x.what.Contains("invitegroup+1+"));
            var fc2 = sink.Log.FirstOrDefault(x => x.what.Contains("invitegroup+2+"));
            Check(fc1.what != null && Math.Abs((fc1.at - t0).TotalSeconds - 60) < 0.6,
                $"Board now: group 1 straight away ({(fc1.what != null ? $"{(fc1.at - t0).TotalSeconds:0} s" : "never")})");
            Check(fc1.what != null && (musicAt - fc1.at).TotalSeconds is >= 15 and < 16, "boarding music starts after the group 1 call");
            Check(fc2.what != null, "boarding music: later groups play over it (no waiting behind 25 min of music)");
            // Early Board now: the intro is skipped; group 1 goes first.
            {
                // A separate cabin is fed only the first two minutes, with null tracker state.
                // Board now at 10 s comes before the intro due at 25 s, which must then be
                // dropped.
                var sinkB = new FakeOut();
                var cabinB = new CabinAudio(sinkB);
                sinkB.Now = t0;
                cabinB.Begin(FakePack(), 137, "realistic", false, track.S, sim.Out[0], t0, null, null, FakeGate());
                bool early = false;
                foreach (var d in sim.Out.Where(x => (x.T - t0).TotalSeconds <= 120))
                {
                    sinkB.Now = d.T;
                    if (!early && (d.T - t0).TotalSeconds >= 10) { cabinB.BoardNow(); early = true; }
                    cabinB.Tick(d, null);
                }
                var firstCall = sinkB.Log.FirstOrDefault(x => x.what.StartsWith("GATE ")).what ?? "";
                Check(firstCall.Contains("invitegroup+1+") && !sinkB.Log.Any(x => x.what.Contains("remainseated")),
                    $"early Board now: intro skipped, group 1 first ({firstCall})");
            }
        }
        // NOVA gate calls.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // NOVA pack: the expected order is gate assigned, the explainer at minute 13,
            // priority, others, then the final call, with no numbered groups.
            var sim = new Fake(); sim.Step(1680); sim.Beacon = true; sim.Step(60);
            var track = new FlightTracker(null, "EGKK", null, null, null, null, null);
            var t0 = sim.Out[0].T;
            sink.Now = t0;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, sim.Out[0], t0, null, null, FakeGate(nova: true));
            foreach (var d in sim.Out) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            var calls = sink.Log.Where(x => x.what.StartsWith("GATE ") && !x.what.StartsWith("GATE gen") && x.what != "GATE stop").ToList();
            var gateNames = string.Join(",", calls.Select(x =>
                x.what.Contains("novagateassigned") ? "gate" : x.what.Contains("novaboardingexplainer") ? "expl" :
                x.what.Contains("novareadyforboarding") ? "prio" : x.what.Contains("novainviteothers") ? "others" :
                x.what.Contains("finalcall") ? "final" : "?"));
            Check(gateNames == "gate,expl,prio,others,final", "NOVA gate calls (" + gateNames + ")");
            // NOVA calls begin with the airline clip rather than a welcome phrase, and end with
            // the NOVA clip for the call.
            Check(calls.Count > 0 && calls[0].what == "GATE NVO+flight+1+1+0+4+to+ZGHA+novagateassigned",
                "NOVA gate assigned stitched (" + calls.FirstOrDefault().what + ")");
            var explainer = calls.FirstOrDefault(x => x.what.Contains("explainer"));
            Check(explainer.what != null && Math.Abs((explainer.at - t0).TotalMinutes - 13) < 0.1,
                $"explainer 2 min before boarding ({(explainer.at - t0).TotalMinutes:0.0} min)");
            Check(calls.Any(x => x.what == "GATE novainviteothers+NVO+flight+1+1+0+4+to+ZGHA+novageneralpassport"), "NOVA others stitched");
            Check(!calls.Any(x => x.what.Contains("invitegroup")), "NOVA: no numbered groups");
        }
        // Missing destination, cargo and instant boarding.
        {
            var sink = new FakeOut();
            var cabin = new CabinAudio(sink);
            // 17 minutes parked with no destination clip. Every flight call must fall back to the
            // error clip, and at least two must play.
            var sim = new Fake(); sim.Step(1020);
            var track = new FlightTracker(null, "ZSSS", null, null, null, null, null);
            sink.Now = sim.Out[0].T;
            cabin.Begin(FakePack(), 180, "realistic", false, track.S, sim.Out[0], sim.Out[0].T, null, null, FakeGate(nova: false, dest: false));
            foreach (var d in sim.Out) { track.Feed(d); sink.Now = d.T; cabin.Tick(d, track.S); }
            var calls = sink.Log.Where(x => x.what.StartsWith("GATE ") && !x.what.StartsWith("GATE gen") && x.what != "GATE stop")
                .Select(x => x.what).ToList();
            Check(calls.Count >= 2 && calls.All(x => x == "GATE fallbackerror"), "missing destination: fallbackerror (" + string.Join(" | ", calls) + ")");

            var cargoSink = new FakeOut();
            var cargoCabin = new CabinAudio(cargoSink);
            var cargoPack = FakePack();
            cargoPack.Cargo = true;
            // The cargo flag is set on the audio pack, not on the gate pack. Both the cargo and
            // the instant cabins are fed 300 s of samples with no tracker state.
            cargoCabin.Begin(cargoPack, 180, "realistic", false, track.S, sim.Out[0], sim.Out[0].T, null, null, FakeGate());
            var instantSink = new FakeOut();
            var instantCabin = new CabinAudio(instantSink);
            instantCabin.Begin(FakePack(), 180, "instant", false, track.S, sim.Out[0], sim.Out[0].T, null, null, FakeGate());
            foreach (var d in sim.Out.Take(1200))
            {
                cargoSink.Now = instantSink.Now = d.T;
                cargoCabin.Tick(d, null);
                instantCabin.Tick(d, null);
            }
            Check(!cargoSink.Played.Any(x => x.StartsWith("GATE")) && !instantSink.Played.Any(x => x.StartsWith("GATE")),
                "cargo and instant boarding: no gate calls");
        }
        // The jetway effect.
        {
            // A 0.3 sine alone measures about -13.5 dB RMS (0.212). The third argument takes 0, 50
            // and 100 here as the near, middle and far settings.
            double mid = Db(JetwayFx.Render(Tone(500), 48000, 50));
            double high = Db(JetwayFx.Render(Tone(3000), 48000, 50));
            double near = Db(JetwayFx.Render(Tone(3000), 48000, 0));
            double far = Db(JetwayFx.Render(Tone(3000), 48000, 100));
            sb.AppendLine($"Jetway effect: 500 Hz {mid:0.0} dB, 3 kHz {high:0.0} dB (near {near:0.0}, far {far:0.0})");
            // 500 Hz must stay above -30 dB and at least 18 dB above 3 kHz, and each step in
            // distance must darken 3 kHz by more than 6 dB.
            Check(mid > -30 && mid - high > 18, "jetway: speech band kept, highs muffled");
            Check(near > high + 6 && high > far + 6, "jetway distance: near is brighter, far is more muffled");
            // The middle setting must map to a 1350 Hz cutoff, within half a hertz.
            Check(Math.Abs(JetwayFx.CutoffFor(50) - 1350f) < 0.5, "jetway default = sample B (1350 Hz)");
            // A full-scale 400 Hz sine at the nearest setting must come out free of NaN and within
            // 0.96.
            var loud = JetwayFx.Render(Enumerable.Range(0, 48000).Select(i => (float)Math.Sin(2 * Math.PI * 400 * i / 48000.0)).ToArray(), 48000, 0);
            Check(loud.All(v => !float.IsNaN(v) && Math.Abs(v) <= 0.96f), "jetway limiter holds");
        }
        // The flight's gate clips are deleted, and nothing outside their folder.
        {
            // A folder under GateDir gets four clip files, and one more file is made in the system
            // temp folder; all five are handed to DeleteLater.
            string dir = System.IO.Path.Combine(GatePack.GateDir, "selftest");
            string Mk(string name)
            {
                var path = System.IO.Path.Combine(dir, name);
                System.IO.File.WriteAllText(path, "x");
                return path;
            }
            System.IO.Directory.CreateDirectory(dir);
            var gate = new GatePack { Airline = "AZD", FlightDigits = "1", Cargo = false };
            gate.AirlineClip = Mk("airline.mp3");
            gate.DestClip = Mk("dest.mp3");
            gate.Phrases["welcome"] = Mk("welcome.mp3");
            gate.Digits['1'] = Mk("1.mp3");
            string outside = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "selvodor_gate_selftest.mp3");
            System.IO.File.WriteAllText(outside, "x");
            var files = gate.AllFiles.ToList();
            GatePack.DeleteLater(files.Append(outside));
            int waited = 0;
            // Polls up to 30 times at 100 ms, three seconds in all, because the check treats the
            // deletion as finishing after the call returns.
            while (waited < 30 && files.Any(System.IO.File.Exists))
            {
                System.Threading.Thread.Sleep(100);
                waited++;
            }
            Check(files.Count == 4 && !files.Any(System.IO.File.Exists), "pushback: the flight's gate clips are deleted");
            Check(System.IO.File.Exists(outside), "files outside the gate clip folder are never deleted");
            // Removes the outside file and the test folder, ignoring any error.
            try
            {
                System.IO.File.Delete(outside);
                System.IO.Directory.Delete(dir, true);
            }
            catch { }
        }
        // Realistic boarding takes 4 s per passenger (180 give 720, 500 give 2000), yet 10
        // passengers still take 180 s. Fast boarding gives 240 s for 180, and instant is zero. For
        // deboarding, 180 at 25 a minute is 432 s, and 20 passengers take 120 s.
        Check(Near(CabinAudio.BoardingSeconds(180, "realistic"), 720) && Near(CabinAudio.BoardingSeconds(500, "realistic"), 2000)
            && Near(CabinAudio.BoardingSeconds(180, "fast"), 240) && Near(CabinAudio.BoardingSeconds(10, "realistic"), 180)
            && CabinAudio.BoardingSeconds(180, "instant") == 0, "boarding times");
        Check(Near(CabinAudio.DeboardingSeconds(180, "realistic"), 432) && Near(CabinAudio.DeboardingSeconds(20, "realistic"), 120), "deboarding times");
    }

    /// <summary>A simulated aircraft that records a sample every quarter second.</summary>
    private class Fake
    {
        /// <summary>
        /// The start time. Every sample's T is this plus a multiple of 0.25 s.
        /// </summary>
        public DateTime T = new DateTime(2026, 10, 11, 8, 0, 0, DateTimeKind.Utc);
        public double Lat = 51.47;
        public double Lon = -0.4543;
        /// <summary>
        /// 83 ft serves throughout as the field elevation: Agl is altitude minus 83 while airborne,
        /// and every landing snaps altitude back to 83.
        /// </summary>
        public double Alt = 83;
        public double Agl;
        public double Gs;
        public double Ias;
        public double Vs;
        public double Hdg = 90;
        public double Fuel = 9000;
        public double G = 1;
        public double Rate = 1;
        public bool Ground = true;
        public bool Paused;
        public bool Brake = true;
        public bool Beacon;
        /// <summary>
        /// Copied into every sample's DoorOpen. The tests set DoorOpen on cloned samples instead.
        /// </summary>
        public bool Door;
        public bool TdRefined;
        public int Eng;
        /// <summary>
        /// The touchdown figure and its refined flag go out in the next recorded sample only and
        /// are then cleared.
        /// </summary>
        public double? TdVs;
        public string Title = "Fenix A320 SelvoDor";
        public readonly List<SimData> Out = new List<SimData>();

        /// <summary>
        /// Records ceil(secs / 0.25) samples, so Step(0) records none, Step(0.25) one and Step(1)
        /// four.
        /// </summary>
        public void Step(double secs)
        {
            for (double elapsed = 0; elapsed < secs; elapsed += 0.25)
            {
                if (!Paused)
                {
                    // Knots times hours gives nautical miles per quarter second, scaled by the sim
                    // rate. For example, 450 kt gives 0.03125 nm per sample.
                    double nm = Gs * 0.25 * Rate / 3600;
                    // One degree of latitude is 60 nm. The longitude step is divided by the cosine
                    // of the just-updated latitude because meridians converge.
                    Lat += nm / 60 * Math.Cos(Hdg * Math.PI / 180);
                    Lon += nm / 60 * Math.Sin(Hdg * Math.PI / 180) / Math.Cos(Lat * Math.PI / 180);
                    if (!Ground)
                    {
                        // Altitude changes only while airborne: fpm divided by 60 gives ft per
                        // second, times 0.25 s and the rate, so 2000 fpm is 8.33 ft per sample.
                        Alt += Vs / 60 * 0.25 * Rate;
                        Agl = Math.Max(0, Alt - 83);
                    }
                    // Fuel burn in kg per second is 0.1 on the ground and 0.7 airborne, and
                    // applies only while engines run.
                    if (Eng > 0) Fuel -= (Ground ? 0.1 : 0.7) * 0.25 * Rate;
                }
                // Time advances even while paused, so the length of a pause shows up in the sample
                // timestamps.
                T = T.AddSeconds(0.25);
                Out.Add(new SimData
                {
                    T = T, Lat = Lat, Lon = Lon, AltFt = Alt, AglFt = Agl, GsKt = Gs, IasKt = Ias, VsFpm = Vs, Hdg = Hdg,
                    OnGround = Ground, Paused = Paused, ParkingBrake = Brake, EnginesRunning = Eng, FuelKg = Fuel, GForce = G,
                    SimRate = Rate, AircraftTitle = Title, TouchdownVsFpm = TdVs, TouchdownRefined = TdRefined,
                    Beacon = Beacon, DoorOpen = Door
                });
                // Clearing here makes each touchdown figure a one-sample event.
                TdVs = null;
                TdRefined = false;
            }
        }
    }

    /// <summary>An audio output that only records what would have played, and when.</summary>
    private class FakeOut : IAudioOut
    {
        /// <summary>
        /// Set by the test before each Tick. Every play is logged at this time, and the Playing
        /// properties compare against it.
        /// </summary>
        public DateTime Now;
        public bool Amb;
        public DateTime PaEnd = DateTime.MinValue;
        public DateTime GateEnd = DateTime.MinValue;
        public readonly List<string> Played = new List<string>();
        public readonly List<(string what, DateTime at)> Log = new List<(string what, DateTime at)>();

        public void PlayPa(string file)
        {
            Played.Add("PA " + file);
            Log.Add(("PA " + file, Now));
            // A PA counts as 20 s long and a music clip as 1500 s, which the music test relies on.
            PaEnd = Now.AddSeconds(file.StartsWith("music") ? 1500 : 20);
        }

        public bool PaPlaying => Now < PaEnd;

        public void StartAmbiance(string file)
        {
            Played.Add("AMB " + file);
            Log.Add(("AMB " + file, Now));
            Amb = true;
        }

        public void StopAmbiance()
        {
            // Only a stop that ends running ambiance is logged, so each "AMB stop" entry marks a
            // real transition.
            if (Amb)
            {
                Played.Add("AMB stop");
                Log.Add(("AMB stop", Now));
            }
            Amb = false;
        }

        public bool AmbiancePlaying => Amb;

        public void PlayGate(IReadOnlyList<string> files)
        {
            string entry = "GATE " + string.Join("+", files);
            Played.Add(entry);
            Log.Add((entry, Now));
            // A gate call counts as 15 s long, and a lone general clip as 60 s.
            GateEnd = Now.AddSeconds(files.Count == 1 && files[0].StartsWith("gen") ? 60 : 15);
        }

        public bool GatePlaying => Now < GateEnd;

        public void StopGate()
        {
            // Logged only if a call was still sounding.
            if (GatePlaying)
            {
                Played.Add("GATE stop");
                Log.Add(("GATE stop", Now));
            }
            GateEnd = DateTime.MinValue;
        }

        /// <summary>
        /// Resets every channel without adding any log entry.
        /// </summary>
        public void StopAll()
        {
            PaEnd = DateTime.MinValue;
            Amb = false;
            GateEnd = DateTime.MinValue;
        }

        /// <summary>
        /// Pausing has no effect on this recorder.
        /// </summary>
        public void SetPaused(bool paused) { }
    }
}
