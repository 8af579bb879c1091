/*
 * Runs an offline battery of checks over the flight tracker and its helpers. It writes one OK or
 * FAIL line per check to a text file and returns a process-style exit code. Synthetic sim samples
 * from a Fake generator are replayed into FlightTracker instances to drive one whole flight and
 * several edge-case arrivals. Parsers, link builders, the live-traffic store, the stand picker and
 * the parked-layout placement are then called directly with hand-built JSON and objects. Every
 * result goes through one local Check closure that appends to a shared StringBuilder and counts
 * failures, and the cabin, crew, call and ATC checks receive that same closure.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelneRix.Core;
using WelneRix.Live;
using WelneRix.Sim;
using WelneRix.Ui;

namespace WelneRix.Flight;

/// <summary>
/// Offline self-test: replays synthetic flights through the tracker and checks the parsers, link builders, traffic and
/// stand helpers. Writes an OK/FAIL line per check to the given file and returns 0 when everything passed.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// outFile is also used to place the sample flight-report HTML in the same folder, so it should
    /// be a path whose directory exists.
    /// </summary>
    public static int Run(string outFile)
    {
        var sb = new StringBuilder();
        int fails = 0;
        // The closure captures sb and fails, so handing it to other methods as a delegate lets
        // their failures land in the same report and the same count.
        void Check(bool ok, string what) { sb.AppendLine((ok ? "OK   " : "FAIL ") + what); if (!ok) fails++; }

        // A single try wraps the whole main sequence. An exception stops every remaining check in
        // it and is counted as just one failure, but the theme checks further down still run.
        try
        {
            // ---------------- 1. A short flight with a pause and a sped-up clock ----------------
            var fake = new Fake();
            // Each Step adds samples to fake.Out. Nothing is fed to a tracker until the whole
            // script is built, so the properties set before a Step describe that stretch of the
            // recording.
            fake.Step(60); // parked at the gate
            // The beacon is on and the brake released while rolling slowly at 3 kt before any
            // engine runs, which the first phase check expects to read as a pushback.
            fake.Beacon = true; fake.Brake = false; fake.Gs = 3; fake.Hdg = 270; fake.Step(60);
            fake.Eng = 2; fake.Gs = 0; fake.Step(60);   // start, then sit
            // Ground speed starts here at 15 kt, so the loop below ends at 15 + 40 × 3.75 = 165
            // kt, with indicated airspeed kept equal to ground speed.
            fake.Gs = 15; fake.Hdg = 90; fake.Step(300); // pushback-ish roll
            for (int i = 0; i < 40; i++) { fake.Gs += 3.75; fake.Ias = fake.Gs; fake.Step(1); } // ~150 kt
            fake.Ground = false; fake.Vs = 2000; fake.Step(10); // gear up, climbing
            // At 2000 fpm, 1020 s adds 34,000 ft on top of the short initial climb, which is what
            // lets the later max-altitude check pass its 30,000 ft threshold.
            fake.Gs = 300; fake.Ias = 280; fake.Step(1020); // climb above 10,000
            fake.Vs = 0; fake.Gs = 450; fake.Ias = 260; fake.Step(600); // cruise
            // The 120 s spent paused is what the pause-time check expects back, within 2 s.
            fake.Paused = true; fake.Step(120); fake.Paused = false;
            // Running 90 s at rate 2 is what the tracker must report as a "sim rate up to x2"
            // flag.
            fake.Rate = 2; fake.Step(90); fake.Rate = 1; fake.Step(600); // cruise with the clock sped up
            fake.Vs = -2000; fake.Gs = 380; fake.Step(840); // pulled into the descent
            // The duration is the time at 800 fpm to reach 50 ft above the 83 ft field. For
            // example, Alt 2133 gives (2133 − 133) / 800 × 60 = 150 s. Math.Max keeps the step
            // from going negative if the descent already passed that height.
            fake.Vs = -800; fake.Gs = 160; fake.Ias = 150; fake.Step(Math.Max(0d, (fake.Alt - 83 - 50) / 800d * 60));
            // The remaining height to 83 ft is flown at 180 fpm, so about 50 ft takes roughly 16.7
            // s. The 0.25 s floor keeps at least one short step.
            fake.Vs = -180; fake.Step(Math.Max(0.25, (fake.Alt - 83) / 180d * 60));
            // TdVs and G carry the touchdown figures the sim would report. The later checks expect
            // exactly −176 fpm and 1.24 G back, not a value derived from Vs.
            fake.Alt = 83; fake.Agl = 0; fake.Ground = true; fake.TdVs = -176; fake.G = 1.24; fake.Vs = 0; fake.Step(0.5);
            // Leaving the ground for 1.5 s at 6 ft AGL and then touching down again is what the
            // single-bounce check counts.
            fake.G = 1; fake.Ground = false; fake.Alt = 89; fake.Agl = 6; fake.Step(1.5);
            fake.Alt = 83; fake.Agl = 0; fake.Ground = true; fake.Step(1);
            // Ground speed drops by 6 kt per second but is held at 15 kt, so the aircraft keeps
            // rolling into taxi-in instead of stopping.
            for (int i = 0; i < 25; i++) { fake.Gs = Math.Max(15, fake.Gs - 6); fake.Ias = fake.Gs; fake.Step(1); }
            fake.Gs = 12; fake.Step(180); fake.Gs = 0; fake.Brake = true; fake.Step(10);
            fake.Eng = 0; fake.Step(20);
            SimData parkSample = fake.Out[^1];
            // The first airport is placed 0.01° of latitude (about 0.6 nm) from where the script
            // ends. The arrival check later expects that airport, "EGLL", to be reported as the
            // arrival.
            FlightTracker tr = new(null, "EGLL", parkSample.Lat + 0.01, parkSample.Lon, "EGKK", 51.15, -0.18);
            var phases = new List<Phase>();
            // The handler is attached before any sample is fed, so every phase transition,
            // including the first, ends up in the list.
            tr.PhaseChanged += p => phases.Add(p);
            foreach (SimData s in fake.Out) tr.Feed(s);
            TrackerState g = tr.S;
            // The phase sequence, event log and flags are written into the report so a failing
            // check can be read against what the tracker actually saw.
            sb.AppendLine("Phases: " + string.Join(" > ", phases.Select(FlightTracker.PhaseName)));
            foreach (FlightEvent e in g.Events) sb.AppendLine($"  {e.T:HH:mm:ss} {e.Text}");
            sb.AppendLine("Flags: " + string.Join("; ", tr.FlagsSnapshot()));

            Check(phases.FirstOrDefault() == Phase.Pushback, "pushback detected first");
            Check(phases.Contains(Phase.TaxiOut) && phases.Contains(Phase.TakeoffRoll), "taxi out and take-off roll");
            Check(phases.Contains(Phase.Climb) && phases.Contains(Phase.Cruise) && phases.Contains(Phase.Descent), "climb, cruise, descent");
            Check(phases.Contains(Phase.Approach), "approach");
            Check(phases.Contains(Phase.Landed) && phases.Contains(Phase.TaxiIn) && g.Phase == Phase.OnBlock, "landed, taxi in, on block");
            Check(g.BlockOff != null && g.Takeoff != null && g.Landing != null && g.BlockOn != null, "all four times recorded");
            Check(g.LandingRateFpm != null && Math.Abs(g.LandingRateFpm.Value - -176) < 1, "landing rate from sim (" + g.LandingRateFpm + " fpm)");
            Check(g.LandingG != null && Math.Abs(g.LandingG.Value - 1.24) < 0.01, "landing G (" + g.LandingG + ")");
            Check(g.Bounces == 1, "one bounce counted (" + g.Bounces + ")");
            Check(Math.Abs(g.PausedSeconds - 120) < 2, "pause time counted (" + g.PausedSeconds.ToString("0") + " s)");
            Check(tr.FlagsSnapshot().Any(x => x.StartsWith("sim rate up to x2")), "time acceleration flagged");
            Check(!tr.FlagsSnapshot().Any(x => x.Contains("jump")), "no false position-jump flag");
            Check(g.ArrivalIcao == "EGLL", "parked at destination (" + g.ArrivalIcao + ")");
            Check(g.DistanceNm > 100, "distance flown (" + g.DistanceNm.ToString("0") + " nm)");
            Check(g.MaxAltFt > 30000, "max altitude (" + g.MaxAltFt.ToString("0") + " ft)");
            // The ?. keeps the message building even when either fuel figure is null. The
            // comparison itself is then false and the check fails.
            Check(g.FuelAtBlockOffKg > g.FuelAtBlockOnKg, "fuel used (" + (g.FuelAtBlockOffKg - g.FuelAtBlockOnKg)?.ToString("0") + " kg)");

            // These two values are captured before the beacon samples below are fed. Later feeding
            // changes both properties on the same tracker.
            bool beaconOffReady = tr.ReadyToFile;
            bool beaconOffAuto = tr.AutoFileReady;
            Check(beaconOffReady, "ready to file");
            Check(!beaconOffAuto && tr.AutoFileHint.Contains("beacon"), "beacon still on: waits, and says so");

            // Beacon switched off at the destination: the flight ends itself.
            var hold = fake.Out[^1].Clone();
            // Twenty-four samples 0.25 s apart give six seconds with the beacon off, continuing
            // the clock from the last recorded sample.
            for (int i = 1; i <= 24; i++)
            {
                var s = hold.Clone(); s.T = hold.T.AddSeconds(i * 0.25); s.Beacon = false;
                tr.Feed(s);
            }
            Check(tr.AutoFileReady && tr.S.AtGate, "beacon off at destination: the flight ends itself");

            // Same arrival with engines running and the beacon flashing: the flight must never end.
            var fresh = new FlightTracker(null, "EGLL", parkSample.Lat + 0.01, parkSample.Lon, "EGKK", 51.15, -0.18);
            foreach (SimData s in fake.Out) fresh.Feed(s);
            var flash = fake.Out[^1].Clone(); flash.EnginesRunning = 2;
            bool endsWhileFlashing = false;
            // There are 240 samples at 0.25 s, a minute in all. (i / 4) % 2 uses integer division,
            // so the beacon is on for i = 1–3, off for 4–7, on for 8–11, and so on. That is a
            // one-second blink.
            for (int i = 1; i <= 240; i++)
            {
                var s = flash.Clone(); s.T = flash.T.AddSeconds(i * 0.25); s.Beacon = (i / 4) % 2 == 0;
                fresh.Feed(s);
                // The |= latches: one sample at which the tracker reports auto-file readiness or
                // at-gate is enough to fail the check.
                endsWhileFlashing |= fresh.AutoFileReady || fresh.S.AtGate;
            }
            Check(!endsWhileFlashing, "flashing beacon at the gate: not treated as off");

            // No beacon ever reported: filing waits for the engines to be shut down.
            var coast = new Fake();
            coast.Brake = false; coast.Gs = 3; coast.Step(30);
            coast.Eng = 2; coast.Gs = 15; coast.Step(120);
            for (int i = 0; i < 40; i++) { coast.Gs += 3.75; coast.Ias = coast.Gs; coast.Step(1); }
            coast.Ground = false; coast.Vs = 1500; coast.Step(120);
            coast.Vs = -1500; coast.Step(110);
            coast.Ground = true; coast.Alt = 83; coast.Agl = 0; coast.Vs = 0; coast.TdVs = -150; coast.Step(1);
            for (int i = 0; i < 25; i++) { coast.Gs = Math.Max(10, coast.Gs - 6); coast.Step(1); }
            coast.Gs = 0; coast.Brake = true; coast.Step(10);
            // The destination is given exactly where this script ends, with no second airport, so
            // arrival distance cannot be what blocks auto-filing here.
            var noErThere = new FlightTracker(null, "EGLL", coast.Out[^1].Lat, coast.Out[^1].Lon, null, null, null);
            foreach (SimData s in coast.Out) noErThere.Feed(s);
            bool coastReady = noErThere.AutoFileReady;
            SimData noErTail = coast.Out[^1].Clone();
            for (int i = 1; i <= 24; i++) { var s = noErTail.Clone(); s.T = noErTail.T.AddSeconds(i * 0.25); s.EnginesRunning = 0; noErThere.Feed(s); }
            // coastReady is read before the engine-off samples and must be false. AutoFileReady
            // must only turn true after EnginesRunning drops to 0.
            Check(!noErThere.S.BeaconSeen && !coastReady && noErThere.AutoFileReady,
                "no beacon reported: waits for engines off (" + noErThere.S.Phase + ")");

            // Refined touchdown figures: the first refined value is kept, a later contact does not replace it.
            var soft = new Fake();
            soft.Brake = false; soft.Eng = 2; soft.Gs = 15; soft.Step(60);
            for (int i = 0; i < 40; i++) { soft.Gs += 3.75; soft.Ias = soft.Gs; soft.Step(1); }
            soft.Ground = false; soft.Vs = 1500; soft.Step(120);
            soft.Vs = -1500; soft.Step(110);
            soft.Ground = true; soft.Alt = 83; soft.Agl = 0; soft.Vs = 0;
            // The first contact reports −420 fpm unrefined. The next sample brings the refined
            // −138, and a later refined −90 on a fresh contact must not overwrite it, so −138 is
            // expected.
            soft.TdVs = -420; soft.Step(0.25);
            soft.TdVs = -138; soft.TdRefined = true; soft.Step(0.25);
            soft.Step(1);
            soft.TdVs = -90; soft.TdRefined = true; soft.Step(0.25);
            var timed = new FlightTracker(null, "EGLL", null, null, null, null, null);
            foreach (SimData s in soft.Out) timed.Feed(s);
            Check(timed.S.LandingRateFpm == -138 && timed.S.Events.Any(e => e.Text == "Touchdown -138 fpm"),
                "MSFS touchdown velocity used (" + timed.S.LandingRateFpm + " fpm)");

            // The conversion, and that nothing is invented:
            Check(FsuipcConnector.TouchdownFromNormal(2.3f, 0f) == -138 &&
                  FsuipcConnector.TouchdownFromNormal(2.3f, 2.3f) == null &&   // unchanged since flying: no landing yet
                  FsuipcConnector.TouchdownFromNormal(0f, 1.5f) == null &&      // dropped back to zero: not a landing
                  FsuipcConnector.TouchdownFromNormal(-3f, 0f) == -180,
                  "touchdown velocity conversion (ft/s to fpm, unchanged or empty ignored)");

            // Parked far from both airports: the flight can only be filed by hand.
            var strand = new FlightTracker(null, "EGLL", 10, 10, "EGKK", 11, 11);
            foreach (SimData s in fake.Out) strand.Feed(s);
            SimData strandEnd = fake.Out[^1].Clone();
            for (int i = 1; i <= 24; i++) { var s = strandEnd.Clone(); s.T = strandEnd.T.AddSeconds(i * 0.25); s.Beacon = false; strand.Feed(s); }
            Check(strand.ReadyToFile && !strand.AutoFileReady, "parked elsewhere: manual filing only");

            // A correct PIREP JSON:
            string json = JsonSerializer.Serialize(tr.BuildPirep("msfs"), Api.Json);
            Check(json.Contains("\"landing_rate_fpm\":-176") && json.Contains("\"bounces\":1"), "PIREP JSON");
            Check(g.ParkLat != null && Math.Abs(g.ParkLat.Value - fake.Out[^1].Lat) < 0.001 && json.Contains("\"parked\":{\"lat\""),
                "parking spot sent with the PIREP (0.1.46)");
            // The stranded flight is expected to produce a PIREP without the "parked" object,
            // unlike the one built from the flight that ended at its destination.
            string manual = JsonSerializer.Serialize(strand.BuildPirep("msfs"), Api.Json);
            Check(!manual.Contains("\"parked\":{"), "no parking spot when parked away from an airport");

            // ---------------- 2. Position batching: every point once ----------------
            Check(tr.PendingCount > 50 && tr.PendingCount < 2000, "position points recorded (" + tr.PendingCount + ")");
            var pts = tr.PendingSnapshot(5000);
            // Every point in the pending snapshot must carry a distinct Seq, so a point can never
            // be sent twice under one number.
            Check(pts.Select(p => p.Seq).Distinct().Count() == pts.Count, "position sequence numbers unique");

            // ---------------- 4. Teleport / refuel flags ----------------
            var tele = new FlightTracker(null, "EGLL", null, null, null, null, null);
            var fakeT = new Fake { Brake = false, Eng = 2, Gs = 10 };
            fakeT.Step(30); fakeT.Ground = false; fakeT.Agl = 3000; fakeT.Alt = 3000; fakeT.Gs = 250; fakeT.Vs = 0;
            fakeT.Step(30);
            // Two degrees of latitude is 120 nm in a single 5 s step. At 250 kt the aircraft could
            // cover only about 0.35 nm, so a "jumped" flag is expected.
            fakeT.Lat += 2; fakeT.Step(5); // instant position change
            foreach (SimData s in fakeT.Out) tele.Feed(s);
            Check(tele.FlagsSnapshot().Any(x => x.Contains("jumped")), "teleport flagged");

            var ff = new FlightTracker(null, "EGLL", null, null, null, null, null);
            var fakeF = new Fake();
            fakeF.Brake = false; fakeF.Eng = 2; fakeF.Gs = 20;
            fakeF.Step(30);
            for (int i = 0; i < 20; i++) { fakeF.Gs += 7; fakeF.Ias = fakeF.Gs; fakeF.Step(1); }
            fakeF.Ground = false; fakeF.Vs = 1500; fakeF.Step(120);
            // Two thousand units of fuel appear within 5 s while airborne, which must raise a flag
            // starting with "fuel added".
            fakeF.Fuel += 2000; fakeF.Step(5);
            foreach (SimData s in fakeF.Out) ff.Feed(s);
            Check(ff.FlagsSnapshot().Any(x => x.StartsWith("fuel added")), "in-flight refuel flagged");

            // ---------------- 5. Persisted session round trip ----------------
            var sess = new FlightSession { FlightId = 7, Route = new RouteInfo { Id = 1, Airline = "SHK", Callsign = "SHK1", Dep = "EGLL", Arr = "EGKK" }, StartedAt = DateTime.UtcNow, State = new TrackerState() };
            // The session is serialized with default options, not Api.Json. The check also
            // confirms that no "Logo" text ends up in the saved form.
            string js = JsonSerializer.Serialize(sess);
            var back = JsonSerializer.Deserialize<FlightSession>(js)!;
            Check(!js.Contains("Logo") && back.Route.Callsign == "SHK1" && back.FlightId == 7, "saved flight round-trips");

            // These helpers receive the recorded flight and the shared closure, so their results
            // are counted with everything above.
            CabinAudioTests(fake, Check, sb);
            CabinCrewTests(fake, Check, sb);
            CallTests(Check);
            AtcTests(Check);

            // ---------------- redaction never leaks credentials ----------------
            string red = Core.Log.Redact("{\"username\":\"x\",\"pin\":\"123456\"} Authorization: Bearer abcDEF123456789 userid=998877");
            Check(!red.Contains("123456") && !red.Contains("abcDEF") && !red.Contains("998877"), "log redaction hides PIN, token, SimBrief ID");

            // ---------------- SimBrief handoff: real passengers, cargo in 1000 kg units ----------------
            var route = new RouteInfo { Airline = "AZD", FlightNumber = "AZD59", Callsign = "AZD59D", Dep = "RJCC", Arr = "RJOO" };
            // Here 3400 kg of cargo must come out as cargo=3.4, because the link uses thousands of
            // kilograms. The "kg" unit argument becomes units=KGS.
            string url = SimBrief.DispatchUrl(route, new AircraftInfo { TypeCode = "A388", Registration = "JA883A" }, "Alex K.",
                "Virtual airline callsign is AZURE DRAGON", 482, 3400, "kg", null);
            Check(url.Contains("pax=482") && url.Contains("cargo=3.4") && url.Contains("units=KGS") &&
                  url.Contains("manualrmk=Virtual%20airline") && url.Contains("cpt=Alex") && url.Contains("deph="),
                "SimBrief link carries passengers, cargo (in thousands), remarks and captain");

            // A group flight goes on the OFP under the newly issued callsign, the flight number stays:
            string grpLink = SimBrief.DispatchUrl(route, null, null, null, null, null, "kg", "AZD60D");
            Check(grpLink.Contains("callsign=AZD60D") && !grpLink.Contains("callsign=AZD59D") && grpLink.Contains("fltnum=59") &&
                url.Contains("callsign=AZD59D"),
                "group flight: the changed callsign goes on the SimBrief OFP, the flight number stays");

            // ---------------- VATSIM prefile: radio callsign of a member airline ----------------
            string remark = SimBrief.WithVatsimRemark("https://my.vatsim.net/pilots/flightplan?callsign=AZD59D&rmk=PBN%2FA1B1%20RMK%2FSIMBRIEF",
                "Virtual airline callsign is AZURE DRAGON");
            // The remark is upper-cased, percent-encoded and inserted inside the existing RMK/
            // text ahead of SIMBRIEF, while the other query parameters are left as they were.
            Check(remark.Contains("rmk=PBN%2FA1B1%20RMK%2FVIRTUAL%20AIRLINE%20CALLSIGN%20IS%20AZURE%20DRAGON%20SIMBRIEF") &&
                  remark.Contains("callsign=AZD59D"),
                "VATSIM prefile gets the airline's radio callsign in RMK/");

            // ---------------- Airline themes ----------------
            var nth = AirlineThemes.For("NTH");
            Check(nth.Key == "NTH" && nth.RadioName == "AIR NORTHERN" && AirlineThemes.For("AZD").RadioName == "AZURE DRAGON" &&
                  AirlineThemes.Groups.Length + 1 == 11,
                "Northern Airways: tile, AIR NORTHERN radio callsign, 6 x 2 welcome grid");
            var dpf = AirlineThemes.For("DPF");
            Check(dpf.Key == "DRAGONPACIFIC" && dpf.LogoCode == "DGB" && AirlineThemes.For("DGB").Name == "Dragon Pacific",
                "Dragon Pacific: one tile for DGB and its cargo arm DPF");
            // Open makes the new theme findable through For under the given code. The lock-guarded
            // removal below takes it out of Extra again, so the test code does not linger for
            // later lookups.
            var soar = AirlineThemes.Open(AirlineThemes.Templates["SOAR"], "Soar", new[] { "ZZSOARTEST" }, "SOAR TEST");
            Check(ReferenceEquals(AirlineThemes.For("ZZSOARTEST"), soar) && soar.LogoCode == "SOAR" && soar.RadioName == "SOAR TEST" &&
                  AirlineLogos.Bytes("ZZSOARTEST") != null,
                "Soar: opens with the server's codes, its own colours, logo and callsign");
            lock (AirlineThemes.Extra) { AirlineThemes.Extra.Remove(soar); }
            var idh = AirlineThemes.For("IDH");
            Check(idh.Key == "IDH" && idh.RadioName == "PLACEHOLDER" && idh.LogoCode == "IDH",
                "Insert Destination Here: tile and PLACEHOLDER radio callsign");

            // ---------------- A crew member sees what the captain filed: route, aircraft and the OFP text ----------------
            var ofp = new Ofp
            {
                Origin = "EFHK", Destination = "ZSPD", Alternate = "ZSSS",
                DestLat = 31.14, DestLon = 121.80,
                BlockFuelKg = 61234, Pax = 250, CruiseAltFt = 35000,
                OfpText = "AZD100 EFHK-ZSPD PLAN", GeneratedAt = new DateTime(2026, 10, 15, 8, 0, 0, DateTimeKind.Utc),
                FetchedAt = DateTime.UtcNow, VatsimPrefileUrl = "https://my.vatsim.net/pilots/flightplan?x=1"
            };
            var wire = JsonSerializer.SerializeToNode(ofp, Api.Json) as JsonObject;
            // Dropping vatsim_prefile_url from the node before reading it back reproduces what a
            // crew member receives, so the link must come back null.
            wire?.Remove("vatsim_prefile_url");
            var via = JsonSerializer.Deserialize<Ofp>(wire, Api.Json)!;
            Check(via.OfpText == ofp.OfpText && via.BlockFuelKg == 61234 && via.Pax == 250 && via.DestLat == 31.14 &&
                  via.GeneratedAt == ofp.GeneratedAt && via.VatsimPrefileUrl == null,
                "shared OFP reaches the crew member (without the VATSIM link)");

            // The invitation to join, exactly as the server sends it:
            var joined = JsonNode.Parse("""
                {"flight_id":42,"role":"PM","captain":"BRIDERIO0001","last_action_id":3,
                 "route":{"id":1,"airline":"AZD","flight_number":"AZD100","callsign":"AZD100","dep":"EFHK","arr":"ZSPD",
                  "distance_nm":3700,"block_minutes":560,"fleets":[{"id":1,"type_code":"A339","name":"A339"}],"dep_lat":60.3,"dep_lon":24.9},
                 "aircraft":{"id":1,"registration":"B-AZD1","type_code":"A339","max_pax":287,"role":"pax"},
                 "ofp":{"origin":"EFHK","destination":"ZSPD","block_fuel_kg":60000,"pax":250,"cruise_alt_ft":35000,"aircraft_icao":"A339"},
                 "cargo_manifest":null,
                 "crew":[{"username":"BRIDERIO0001","name":"Alex","role":"PF","captain":true},
                         {"username":"BRIDERIO0002","name":"Morgan","role":"PM","captain":false}]}
                """)!;
            // Each nested object of the invitation is deserialized on its own from the parsed
            // node, the same way the server payload is split.
            var jr = JsonSerializer.Deserialize<RouteInfo>(joined["route"], Api.Json)!;
            var ja = JsonSerializer.Deserialize<AircraftInfo>(joined["aircraft"], Api.Json)!;
            var jo = JsonSerializer.Deserialize<Ofp>(joined["ofp"], Api.Json)!;
            var jc = CrewMember.List(joined["crew"])!;
            // Display is expected to combine username, name in brackets and role after a middle
            // dot. The cast reads last_action_id as a nullable int.
            Check(jr.Callsign == "AZD100" && jr.Fleets.Count == 1 && ja.Registration == "B-AZD1" &&
                  jo.BlockFuelKg == 60000 && jc.Count == 2 && jc[1].Role == "PM" && jc[0].Captain &&
                  jc[1].Display == "BRIDERIO0002 (Morgan) · PM" && (int?)joined["last_action_id"] == 3,
                "accepted invite: route, aircraft, OFP and crew read");

            // The joined session survives a restart and keeps saying which role and who commands:
            var joinedSess = new FlightSession { FlightId = 42, Route = jr, StartedAt = DateTime.UtcNow, State = new TrackerState(),
                IsCrew = true, Captain = "BRIDERIO0001", MyRole = "PM", CrewSince = 3, Crew = jc };
            string js2 = JsonSerializer.Serialize(joinedSess);
            var js2b = JsonSerializer.Deserialize<FlightSession>(js2)!;
            // The serialized session must keep role, captain and CrewSince but must not contain
            // the second crew member's name, because the crew list is not saved.
            Check(js2b.IsCrew && js2b.Captain == "BRIDERIO0001" && js2b.MyRole == "PM" && js2b.CrewSince == 3 && !js2.Contains("Morgan"),
                "joined flight survives an ACARS restart (crew list is refreshed, not saved)");

            // ---------------- Previous flight summary ----------------
            var rep = FlightReport.FromSummary(JsonNode.Parse("""
                {"status":"ok","payout":"paid","flight":{"id":1234,"callsign":"AZD167I","flight_number":"AZ8102",
                "airline":"AZD","dep":"RKSS","dep_name":"Seoul Gimpo","arr":"RJTT","arr_name":"Tokyo Haneda",
                "registration":"HL8401","type_code":"B38M","pax":172,"cargo_kg":1250,"block_minutes":142,"flight_minutes":118,
                "landing_rate_fpm":-176,"landing_g":1.24,"bounces":1,"fuel_used_kg":5230,"planned_fuel_kg":7400,"distance_nm":702,
                "max_alt_ft":37010,"flags":["sim rate up to x2"],"block_off":"2026-10-24T06:05:00Z","takeoff":"2026-10-24T06:21:30Z",
                "landing":"2026-10-24T08:19:10Z","block_on":"2026-10-24T08:27:00Z","completed_at":"2026-10-24T08:28:40Z",
                "planned_route":"OSN Y711 KAMAD","planned_alt_ft":37000,"alternate":"RJAA","zfw_kg":61200,"sim":"MSFS",
                "aircraft_title":"PMDG 737 MAX 8 Azure Dragon","crew":[{"username":"BRIDERIO0001","name":"Alex","role":"PF"},{"username":"BRIDERIO0002","name":"Morgan","role":"PM"}],
                "events":[{"t":"2026-10-24T06:05:00Z","text":"Block off"},{"t":"2026-10-24T06:21:30Z","text":"Take-off"},
                {"t":"2026-10-24T08:27:10Z","text":"Paused 4 min in total"}]},
                "econ":{"net":48211.5,"profile":"Full service","revenue":[["Passengers",61200.00],["Cargo",3100.00]],
                "costs":[["Fuel",-9800.00],["Airport & handling",-4100.00],["Navigation",-2188.50]],"landing":["Smooth landing bonus",500.00]}}
                """))!;
            // Block off 06:05 to block on 08:27 gives 142 minutes. Take-off 06:21:30 to landing
            // 08:19:10 gives 117 minutes 40 s, or 117.67.
            Check(rep.BlockOff == new DateTime(2026, 10, 24, 6, 5, 0, DateTimeKind.Utc) && rep.BlockOff.Value.Kind == DateTimeKind.Utc &&
                  Math.Abs(rep.BlockMinutes!.Value - 142) < 0.01 && Math.Abs(rep.AirMinutes!.Value - 117.67) < 0.02,
                "previous flight: UTC times, block " + rep.BlockMinutes?.ToString("0.0") + " and air " + rep.AirMinutes?.ToString("0.0") + " minutes");
            // PausedSeconds comes out as 240 from the "Paused 4 min in total" event text, since
            // the summary has no separate paused field.
            Check(rep.PausedSeconds == 240 && rep.Crew.Count == 2 && rep.Events.Count == 3 && rep.Flags.Count == 1 && rep.Pax == 172,
                "previous flight: paused time, crew, log and flags read");
            var html = MainWindow.BuildReportHtml(rep, "Alex (BRIDERIO0001)");
            // A net of 48211.5 must appear formatted with a thousands separator and two decimals,
            // as "48,211.50".
            Check(html.Contains("Not for real world aviation") && html.Contains("OFF BLOCK") && html.Contains("06:05") && html.Contains("08:27") &&
                  html.Contains("48,211.50") && html.Contains("Smooth landing bonus"), "flight report PDF page: times, money and the footer");
            // The page is also saved next to the report for inspection by eye. Any failure to
            // write it is swallowed so it cannot affect the result.
            try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outFile)) ?? ".", "selvodor_report_test.html"), html); } catch { }

            // ---------------- Aircraft availability: state and defects read and shown ----------------
            var snakeCase = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
            var job = JsonSerializer.Deserialize<List<AircraftInfo>>(
                "[{\"id\":1,\"registration\":\"N101EA\",\"type_code\":\"BCS3\",\"tech_state\":\"deferred\"," +
                "\"defects\":[{\"code\":\"22-04\",\"category\":\"C\",\"title\":\"Autothrottle inoperative\",\"due_at\":\"" +
                FlightTracker.IsoUtc(DateTime.UtcNow.AddDays(9.5)) + "\",\"status\":\"open\"}]}," +
                "{\"id\":2,\"registration\":\"N102EA\",\"type_code\":\"BCS3\",\"tech_state\":\"grounded\"," +
                "\"defects\":[{\"code\":\"AOG\",\"category\":\"AOG\",\"title\":\"Severe hard landing\"}]}]", snakeCase)!;
            // A deferred aircraft with one open defect stays selectable and shows "(MEL x1)". A
            // grounded one is unavailable and shows "(grounded)".
            Check(job.Count == 2 && job[0].Display.EndsWith("(MEL x1)") && !job[0].Unavailable &&
                  job[1].Grounded && job[1].Unavailable && job[1].Display.EndsWith("(grounded)"), "aircraft picker: defect state read and shown");
            Check(job[0].Defects[0].Text.StartsWith("MEL C 22-04 Autothrottle inoperative - fix within 9 days") &&
                  job[1].Defects[0].Text.StartsWith("AOG Severe"), "tech log line: " + job[0].Defects[0].Text);

            // The flown-with list: numbered row, name, seat, class, frequent-flyer tier, and what was paid:
            var pax = PaxRow.From(JsonNode.Parse("""
                {"n":3,"name":"Mary Quinn","seat":"21C","class_label":"Economy","tier":"silver","from":"EIDW","to":"KBOS",
                 "trip":"onward","connection":{"airline":"EGA","flight_number":"EA1600","from":"KJFK","to":"KBOS"},
                 "fare":310.50,"ff_premium":18.63,"bags":30,"seat_fee":0,"insurance":12.50,
                 "services":["Car hire"],"lounge":"included","ssr":[{"code":"VGML"}],"total":393.63}
                """))!;
            // The shown fare adds the frequent-flyer premium: 310.50 + 18.63 = 329.13. The SSR
            // code is appended to the name in brackets, and the lounge value joins the services
            // list.
            Check(pax.Tier == "Silver" && pax.Fare == "EUR 329.13" && pax.Trip.Contains("then EGA EA1600 KJFK-KBOS") &&
                  pax.Name.Contains("[VGML]") && pax.Services == "Car hire, lounge included" && pax.Total == "EUR 393.63",
                   "passenger list row: " + pax.Trip + " / " + pax.Fare);

            // ---------------- Live traffic: one relay message read into the store and then travelled along ----------------
            var t0 = new DateTime(2026, 10, 29, 12, 0, 0, DateTimeKind.Utc);
            var msg = JsonDocument.Parse("""
                {"t":"traffic","ac":[
                  {"id":7,"cs":"EFY123","ac":"A20N","al":"EFY","la":51.0,"lo":0.0,"alt":10000,"agl":9900,"h":90,"p":2,"b":0,
                   "gs":360,"vs":0,"g":0,"lt":7,"gr":0,"fl":0,"age":500},
                  {"id":-55,"cs":"NVO9","ac":"A21N","sim":"ai","ai":1,"la":51.2,"lo":0.1,"alt":2000,"h":180,"gs":180,"vs":-800,"g":0}
                ],"gone":[]}
                """).RootElement;
            var read = msg.GetProperty("ac").EnumerateArray().Select(a => LiveClient.ParseSample(a, t0)).ToList();
            // "age":500 is read as milliseconds, placing the sample at t0 − 0.5 s. The AI entry
            // has no age, so it stays at t0.
            Check(read.Count == 2 && read[0].Callsign == "EFY123" && read[0].At == t0.AddSeconds(-0.5) && !read[0].Ai &&
                  read[1].Ai && read[1].Id == -55, "live traffic: relay message read (pilot and AI flight)");

            var store = new TrafficStore();
            store.Apply(read, null, t0);
            var seen = store.Snapshot(t0.AddSeconds(1));
            var mid = seen.First(x => x.Item1.Id == 7).Item2;
            double moved = TrafficStore.NmBetween(51, 0, mid.Lat, mid.Lon);
            // At 360 kt due east for 1.5 s (0.5 s of age plus 1 s), the distance is 360 / 3600 ×
            // 1.5 = 0.15 nm, and longitude must grow.
            Check(Math.Abs(moved - 0.15) < 0.01 && mid.Lon > 0, "live traffic: moved on between updates (" + moved.ToString("0.000") + " nm)");
            var climb = seen.First(x => x.Item1.Id == -55).Item2;
            // At −800 fpm for one second, 800 / 60 ≈ 13.33 ft is lost, so 2000 becomes 1986.67 ft.
            Check(Math.Abs(climb.AltFt - 1986.6666666666667) < 1, "live traffic: descending AI flight extrapolated (" + climb.AltFt.ToString("0") + " ft)");

            // A correction does not teleport: it starts from the current pose and fades onto the new track:
            var late = JsonDocument.Parse("""{"id":7,"cs":"EFY123","ac":"A20N","la":51.0,"lo":0.0080,"alt":10000,"h":90,"gs":360,"g":0,"age":0}""").RootElement;
            var s1 = LiveClient.ParseSample(late, t0.AddSeconds(1));
            // The pose is taken before the correction is applied. Right after Apply at the same
            // instant the aircraft must still be there, and one second later it must sit on the
            // corrected track.
            var newPose = store.Snapshot(t0.AddSeconds(1)).First(x => x.Item1.Id == 7).Item2;
            store.Apply(new[] { s1 }, null, t0.AddSeconds(1));
            var blended = store.Snapshot(t0.AddSeconds(1)).First(x => x.Item1.Id == 7).Item2;
            var next = store.Snapshot(t0.AddSeconds(2)).First(x => x.Item1.Id == 7).Item2;
            var wouldJump = TrafficStore.Extrapolate(s1, t0.AddSeconds(2));
            Check(TrafficStore.NmBetween(newPose.Lat, newPose.Lon, blended.Lat, blended.Lon) < 0.001 &&
                  TrafficStore.NmBetween(next.Lat, next.Lon, wouldJump.Lat, wouldJump.Lon) < 0.002,
                "live traffic: a correction fades in instead of jumping");

            // Id −55 is listed as gone and disappears at once. Id 7 received no new sample after
            // t0 + 1 s, so by t0 + 30 s it has gone silent and is dropped as well.
            store.Apply(Array.Empty<TrafficSample>(), new[] { -55 }, t0.AddSeconds(2)); // gone
            Check(store.Snapshot(t0.AddSeconds(2)).Count == 1 && store.Snapshot(t0.AddSeconds(30)).Count == 0,
                "live traffic: gone and silent aircraft removed");

            // Model matching by ICAO type:
            Check(ModelMatch.Keywords("A20N").First() == "A320neo" &&
                  ModelMatch.TitleMatches("FSLTL A320 Neo Air France", "A320neo") &&
                  !ModelMatch.TitleMatches("Boeing 787-10 Asobo", "A320") &&
                  ModelMatch.Keywords("ZZZZ").Contains("A320"), "live traffic: model matching by type");

            // The X-Plane plugin's wire message:
            string sent = XPlaneTraffic.BuildSnapshot([(read[0], new TrafficPose { Lat = 51.5, Lon = -0.45, AltFt = 1234.5, Hdg = 270, Pitch = 2.5, Bank = -1 })], true, true);
            // The message is a "SUT1" header line followed by one pipe-separated line of 20 fields
            // per aircraft. Latitude is written with seven decimals and altitude with one.
            string[] lf = sent.Split('\n')[1].Split('|');
            Check(sent.StartsWith("SUT1\n") && lf.Length == 20 && lf[2] == "EFY123" &&
                  lf[6] == "51.5000000" && lf[8] == "1234.5" && lf[15] == "7" && lf[19] == "1",
                "live traffic: X-Plane plugin message (" + sent.Split('\n')[1] + ")");

            // Callsign labels: who gets one follows the pilots setting, parked aircraft never do, and the AI one is independent:
            var pose = new TrafficPose { Lat = 51.5, Lon = -0.45 };
            var bare = new TrafficSample { Id = -7, Callsign = "AZD101", Ai = true };
            var ghost = new TrafficSample { Id = -900001, Callsign = "B-1234", Ai = true, Parked = true };
            var all = new[] { (read[0], pose), (bare, pose), (ghost, pose) };
            // The second argument switches labels for pilot aircraft and the third for AI
            // aircraft. A parked entry reads 0 in every combination.
            string labelled = XPlaneTraffic.BuildSnapshot(all, true, true), humans = XPlaneTraffic.BuildSnapshot(all, true, false);
            string none = XPlaneTraffic.BuildSnapshot(all, false, true);
            static string Lbl(string txt, int line) => txt.Split('\n')[line].Split('|')[19];
            Check(Lbl(labelled, 1) == "1" && Lbl(labelled, 2) == "1" && Lbl(labelled, 3) == "0" &&
                  Lbl(humans, 1) == "1" && Lbl(humans, 2) == "0" && Lbl(none, 1) == "0" && Lbl(none, 2) == "1",
                "live traffic: X-Plane callsign labels follow the pilots / AI settings, never on parked aircraft");

            // ---------------- Arrival stands ----------------
            var spots = new List<ParkingSpot>
            {
                new ParkingSpot { Name = "A2", Kind = "gate", RadiusM = 10 },
                new ParkingSpot { Name = "A1", Kind = "gate", RadiusM = 20 },
                new ParkingSpot { Name = "B7", Kind = "gate", RadiusM = 24 },
                new ParkingSpot { Name = "R5", Kind = "ramp", RadiusM = 35 },
                new ParkingSpot { Name = "C1", Kind = "cargo", RadiusM = 40 },
                new ParkingSpot { Name = "G9", Kind = "ga", RadiusM = 40 },
                new ParkingSpot { Name = "H1", Kind = "gate", SizeCode = 'B' },
                new ParkingSpot { Name = "H2", Kind = "gate", SizeCode = 'C', Heavy = false }
            };
            // The fixed seed 4242 makes the shuffle among equally suitable gates repeatable. The
            // check relies on this by calling Pick a second time.
            var paxStands = StandFinder.Pick(spots, "A20N", false, 4242);
            var freightStands = StandFinder.Pick(spots, "A20N", true, 4242);
            var heavyStands = StandFinder.Pick(spots, "B77W", false, 4242);
            // For the A20N the three fitting gates come first in any order, then ramp R5 and cargo
            // C1. A2 is too small, G9 is general aviation, and H1 has size code B. The B77W fits
            // only R5 and C1.
            Check(paxStands.Count == 5 && paxStands.Take(3).All(n => n == "A1" || n == "B7" || n == "H2") &&
                  paxStands[3] == "R5" && paxStands[4] == "C1" &&
                  !paxStands.Contains("A2") && !paxStands.Contains("G9") && !paxStands.Contains("H1") &&
                  freightStands[0] == "C1" && paxStands.SequenceEqual(StandFinder.Pick(spots, "A20N", false, 4242)) &&
                  heavyStands.SequenceEqual(new[] { "R5", "C1" }),
                "arrival stands: " + string.Join(",", paxStands) + " / freighter " + string.Join(",", freightStands) + " / 777 " + string.Join(",", heavyStands));

            // ---------------- Passenger booking ----------------
            var booking = JsonSerializer.Deserialize<Booking>("{\"pax\":162,\"seats\":180,\"load\":0.9,\"label\":\"Busy\",\"reasons\":[\"Friday peak\"]}", Api.Json);
            // OfpMatches requires the OFP passenger count to equal the booking. A null count
            // fails, a null booking always passes, and a zero-seat booking accepts 0.
            Check(booking != null && booking.Pax == 162 && booking.Seats == 180 && booking.Reasons.Count == 1 &&
                  Booking.OfpMatches(162, booking) && !Booking.OfpMatches(150, booking) &&
                  !Booking.OfpMatches(null, booking) && Booking.OfpMatches(150, null) &&
                  Booking.OfpMatches(0, new Booking { Seats = 0 }) &&
                  booking.Text == "162 of 180 seats booked (90%)  ·  Busy",
                "passenger booking: OFP must match (" + booking?.Text + ")");

            // ---------------- Parked aircraft layout ----------------
            var stands = new List<ParkingSpot>();
            // The eight gates sit 0.0008° of longitude apart at 41°N, roughly 67 m, all facing
            // heading 90.
            for (int i = 1; i <= 8; i++)
                stands.Add(new ParkingSpot { Name = $"A{i}", Kind = "gate", RadiusM = 20, Lat = 41, Lon = 8 + i * 0.0008, Hdg = 90 });
            stands.Add(new ParkingSpot { Name = "C1", Kind = "cargo", RadiusM = 40, Lat = 41.001, Lon = 8, Hdg = 180 });
            stands.Add(new ParkingSpot { Name = "G1", Kind = "ga", RadiusM = 40, Lat = 41.002, Lon = 8 });
            // X1 gets no coordinates. The last check places only this stand and expects nothing
            // shown.
            stands.Add(new ParkingSpot { Name = "X1", Kind = "gate", RadiusM = 40 });
            var a3 = stands[2];
            var pilotsParked = new[]
            {
                new ParkedLayout.PilotParked("CS-PIL", "A20N", "NVO", a3.Lat + 0.00008, a3.Lon, 270, 230),
                new ParkedLayout.PilotParked("CS-FAR", "A20N", "NVO", 41.01, 8, 0, 230)
            };
            var idle = Enumerable.Range(1, 20).Select(i => new ParkedLayout.AiIdle($"CS-A{i:00}", "A20N", "NVO", false)).ToList();
            // The 777 goes first in the idle list, ahead of twenty A20Ns, so its placement on the
            // only large stand is tested before the small ones fill up.
            idle.Insert(0, new ParkedLayout.AiIdle("B-BIG1", "B77W", "AZD", false));
            var placed = ParkedLayout.Place("LPPR", stands, pilotsParked, idle, new[] { "A5" }, 228);
            var placedAgain = ParkedLayout.Place("LPPR", stands, pilotsParked, idle, new[] { "A5" }, 228);
            var fromPilots = placed.Where(x => x.FromPilot).ToList();
            var fromAi = placed.Where(x => !x.FromPilot).ToList();
            int candidates = 9;
            // The arithmetic is 9 − ceil(9 × 0.25) − 1 = 9 − 3 − 1 = 5 expected AI aircraft,
            // capped at 40.
            int expectedAi = Math.Min(40, candidates - (int)Math.Ceiling(candidates * 0.25) - 1);
            Check(fromPilots.Count == 1 && fromPilots[0].Reg == "CS-PIL" && fromPilots[0].Stand == "A3" &&
                  Math.Abs(fromPilots[0].Hdg - 90) < 0.1 && Math.Abs(fromPilots[0].Lat - a3.Lat) < 1e-9,
                "pilot-parked aircraft snaps to the scenery's stand, far one hidden");
            // AI aircraft must avoid A3, which the pilot holds, A5, which was passed in as given,
            // G1 and X1. Every placed stand must also be distinct.
            Check(fromAi.Count == expectedAi && fromAi.All(x => x.Stand != "A3" && x.Stand != "A5" && x.Stand != "G1" && x.Stand != "X1") &&
                  placed.Select(x => x.Stand).Distinct().Count() == placed.Count,
                $"AI aircraft fill free stands, a quarter stay empty, never a given or taken stand ({fromAi.Count}/{expectedAi})");
            Check(fromAi.Any(x => x.Reg == "B-BIG1" && x.Stand == "C1") && fromAi.Where(x => x.Type == "A20N").All(x => x.Stand.StartsWith("A")),
                "AI aircraft only on stands that fit them (777 on the big stand)");
            // Placing twice with identical inputs must yield the same registrations on the same
            // stands in the same order.
            Check(placed.Select(x => x.Reg + x.Stand).SequenceEqual(placedAgain.Select(x => x.Reg + x.Stand)), "parked layout the same every time");
            Check(ParkedLayout.Place("LPPR", new List<ParkingSpot> { stands[10] }, pilotsParked, idle, null, 0).Count == 0,
                "no stand positions in the scenery: nothing shown");
        }
        catch (Exception ex) { sb.AppendLine("FAIL exception: " + ex); fails++; }

        // The look: the theme must load and carry every style the UI names, and the converter must capitalise captions.
        try
        {
            // The theme is loaded through a pack URI, so this runs in its own try. A failure here
            // is reported and counted without hiding the results above.
            var rd = (System.Windows.ResourceDictionary)System.Windows.Application.LoadComponent(
                new Uri("/WelneRix;component/Ui/Theme.xaml", UriKind.Relative));
            string[] named = ["Poppins", "Body", "Bar", "RowA", "RowB", "Hover", "Line", "Edge", "Ink", "InkDim", "InkFaint",
                "Gold", "Amber", "Bad", "Good", "OnAccent", "Upper", "Ico", "Dim", "H1", "Label", "Card", "Cell", "MenuButton",
                "SubTab", "Pill", "ActionCard", "GoldButton", "Solid", "AirlineTile", "LinkButton", "BoxTemplate", "ComboToggle"];
            var lost = named.Where(k => !rd.Contains(k)).ToList();
            Check(lost.Count == 0, "Theme: flight-deck look loads with every named style and colour" + (lost.Count > 0 ? " (missing: " + string.Join(", ", lost) + ")" : ""));
            // A string caption comes back upper-cased, while an int passes through the converter
            // unchanged.
            Check(new Ui.UpperConverter().Convert("End flight", typeof(object), null, null) is "END FLIGHT" &&
                  new Ui.UpperConverter().Convert(42, typeof(object), null, null) is int,
                "Theme: button captions in capitals, anything else left alone");
        }
        catch (Exception ex) { sb.AppendLine("FAIL Theme.xaml: " + ex.Message); fails++; }

        // The summary line is written last, after both try blocks, so it reflects every failure,
        // including the exceptions counted in the catches.
        sb.AppendLine(fails == 0 ? "ALL PASSED" : fails + " FAILED");
        File.WriteAllText(outFile, sb.ToString());
        // The exit value is 0 when every check passed and 1 otherwise, no matter how many failed.
        return fails == 0 ? 0 : 1;
    }
}
