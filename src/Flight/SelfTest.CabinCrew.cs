using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Sim;

namespace WelneRix.Flight;

public static partial class SelfTest
{
    /// <summary>
    /// Replays crew scenarios against FakeOut and fake crews. Each scenario owns its lists and
    /// clock, and Check records each result under its text.
    /// </summary>
    private static void CabinCrewTests(Fake flown, Action<bool, string> Check, System.Text.StringBuilder sb)
    {
        // A cabin voice whose clips are named after their line number, so the calls can be read back from it.
        var anni = new CrewVoice("Anni", Enumerable.Range(0, 13).ToDictionary(i => i, i => $"c{i:00}"));
        // Both are settings that outlive this call (they live on the real Settings.Current).
        var sForTests = Settings.Current;
        // Both settings are global. The loop below changes CrewOn and the GSX part sets GsxSync,
        // so the finally puts back what was there before.
        bool savedCrew = sForTests.CrewOn, savedGsxSync = sForTests.GsxSync;
        sForTests.CrewOn = true;
        try
        {
            // The full flight: the question goes up when the countdown ends and is answered Yes 90 seconds later.
            var Out = new FakeOut();
            var calls = new List<string>();
            var prompts = new List<CrewPrompt>();
            var cabin = Crew(Out, calls, prompts);
            var tr = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.01, flown.Out.Last().Lon, "EGKK", 51.15, -0.18);
            var d = flown.Out[0].Clone(); d.Beacon = false;
            Out.Now = d.T;
            cabin.Begin(FakePack(), 180, "fast", false, tr.S, d, d.T, 83, 83, GatePack.Empty, false, anni);
            // Twelve minutes standing at the gate, then the flight itself, shifted to follow on.
            var running = new List<SimData>();
            // 12 × 60 × 4 = 2880 samples, 0.25 s apart, make 12 minutes parked at the gate.
            for (int i = 1; i <= 12 * 60 * 4; i++) { var c = d.Clone(); c.T = d.T.AddSeconds(i * 0.25); running.Add(c); }
            var shift = TimeSpan.FromMinutes(12);
            // The recorded flight is moved 12 minutes later so its times follow on from the
            // standing samples. Unshifted, the clock would jump backwards.
            var all = running.Concat(flown.Out.Select(x => { var y = x.Clone(); y.T = x.T + shift; return y; })).ToList();
            DateTime? asked = null, answered = null, pushed = null;
            bool savedPB = false;
            foreach (var sd in all)
            {
                tr.Feed(sd); Out.Now = sd.T; cabin.Tick(sd, tr.S);
                // The question is taken as asked on the first tick whose latest prompt offers Yes.
                if (asked == null && (prompts.LastOrDefault()?.Buttons.Contains("yes") == true)) asked = sd.T;
                // PreBoarding and the missing "PA s1" are read before CrewButton("yes"). Pressing
                // first would start boarding and hide whether it was held.
                if (asked is { } a0 && answered == null && (sd.T - a0).TotalSeconds >= 90)
                { savedPB = cabin.PreBoarding && !Out.Played.Contains("PA s1"); answered = sd.T; cabin.CrewButton("yes"); }
                if (pushed == null && cabin.BoardingInProgress) pushed = sd.T;
            }
            sb.AppendLine("Cabin crew: " + string.Join(", ", calls));
            // The first two calls are compared exactly. The third is compared with itself, so only
            // the pattern after it decides it: the question may come as either c03 or c04.
            Check(calls.Take(3).SequenceEqual(new[] { "c00+c01", "c00+c02", calls.ElementAtOrDefault(2) ?? "" })
                  && calls.ElementAtOrDefault(2) is "c00+c03" or "c00+c04",
                  "crew: security checks started, complete, then 'ready to board?' with Hi captain first (" + string.Join(" ", calls.Take(3)) + ")");
            // Allows 0.1 min (6 s) of slack around the 5 min mark. The ticks here are 0.25 s
            // apart.
            Check(asked is { } askT && Math.Abs((askT - d.T).TotalMinutes - 5) < 0.1, $"crew: asked when the 5 min countdown ends ({((asked - d.T)?.TotalMinutes):0.0} min)");
            Check(savedPB, "crew: boarding waits for the captain's answer");
            // Boarding must start within 2 s of the Yes.
            Check(calls.Contains("c05") && pushed is { } pT && answered is { } aT2 && (pT - aT2).TotalSeconds < 2,
                  "crew: Yes -> 'I'll let the gate know' (no Hi captain) and boarding starts");
            // The four remaining calls follow the Yes's call, in order.
            var after = calls.SkipWhile(x => x != "c05").Skip(1).ToList();
            Check(after.SequenceEqual(new[] { "c00+c09", "c00+c10", "c00+c11", "c00+c12" }),
                  "crew: cabin ready for departure, secure for take off, arrival, landing - once each, in order (" + string.Join(" ", after) + ")");
            // The question's box: Yes / Not yet, Anni's name, words starting with Hi captain.
            var q = prompts.First(p => p.Buttons.Contains("yes"));
            Check(q.Buttons.SequenceEqual(new[] { "yes", "notyet" }) && !q.GsxNote && q.Voice == "Anni" && q.Words.StartsWith("Hi captain"),
                  "crew: the question's box has Yes / Not yet, Anni's name, no GSX note without GSX");
            Check(cabin.Status is null || !cabin.Status.Contains("crew"), "crew: nothing waiting at the end");

            // Not yet puts boarding on hold; the crew's box then has 'Ready for boarding', and they ask
            // again five minutes later. 'Ready for boarding' boards.
            var o2 = new FakeOut();
            var calls2 = new List<string>(); var prompts2 = new List<CrewPrompt>();
            var c2 = Crew(o2, calls2, prompts2);
            var tr2 = new FlightTracker(null, "EGLL");
            var dp = flown.Out[0].Clone(); dp.Beacon = false;
            o2.Now = dp.T;
            c2.Begin(FakePack(), 150, "fast", false, tr2.S, dp, dp.T, 83, 83, GatePack.Empty, false, anni); DateTime t2 = dp.T;
            // Steps of 2 s while x < secs, so a call runs ceil(secs/2) ticks. tick2(305) is 153
            // ticks, or 306 s, just past the 5 min countdown. tick2(3) is 2 ticks, or 4 s.
            void tick2(double secs) { for (double x = 0; x < secs; x += 2) { t2 = t2.AddSeconds(2); o2.Now = t2; var s = dp.Clone(); s.T = t2; c2.Tick(s, tr2.S); } }
            tick2(305);
            Check(c2.Status == "Boarding: the cabin crew are waiting for your answer", "crew: status while they wait (" + c2.Status + ")");
            c2.CrewButton("notyet");
            Check(calls2.Last() == "c06" && prompts2.Last().Buttons.SequenceEqual(new[] { "ready" }),
                  "crew: Not yet -> 'tell them to wait', box with 'Ready for boarding'");
            // Not yet came at 306 s. After 240 s more, the clock is at 546 s, before the 5 min
            // re-ask due at 606 s.
            tick2(240);
            Check(c2.PreBoarding && c2.Status == "Boarding on hold", "crew: boarding stays on hold (" + c2.Status + ")");
            // 70 s more brings the clock to 616 s, past the 606 s re-ask.
            tick2(70);
            Check(prompts2.Last().Buttons.Contains("yes") && calls2.Count(x => x == "c00+c03" || x == "c00+c04") == 2, "crew: asked again 5 minutes later");
            c2.CrewButton("notyet");
            tick2(30);
            c2.CrewButton("ready"); tick2(3);
            Check(calls2.Last() == "c05" && c2.BoardingInProgress, "crew: 'Ready for boarding' -> 05 and boarding starts");

            // The box closed with X: asked again 2 minutes later, and 'Board now' from the captain boards
            // straight away (answered or not, it's his decision).
            var o3 = new FakeOut();
            var calls3 = new List<string>(); var prompts3 = new List<CrewPrompt>();
            var c3 = Crew(o3, calls3, prompts3);
            o3.Now = dp.T;
            c3.Begin(FakePack(), 150, "fast", false, tr2.S, dp, dp.T, 83, 83, GatePack.Empty, false, anni);
            DateTime t3 = dp.T;
            void tick3(double secs) { for (double x = 0; x < secs; x += 2) { t3 = t3.AddSeconds(2); o3.Now = t3; var s = dp.Clone(); s.T = t3; c3.Tick(s, tr2.S); } }
            // Closed at 306 s. 100 s later (406 s) is still under the 2 min re-ask at 426 s, and
            // the extra 30 s (436 s) passes it.
            tick3(305); c3.CrewButton("closed"); tick3(100);
            // reasked holds "still asked only once" at 406 s, which is before the re-ask is due.
            bool reasked = calls3.Count(x => x == "c00+c03" || x == "c00+c04") == 1; tick3(30);
            Check(reasked && calls3.Count(x => x == "c00+c03" || x == "c00+c04") == 2 && c3.PreBoarding,
                  "crew: box closed with X -> asked again 2 minutes later");
            c3.CrewButton("notyet"); c3.BoardNow();
            Check(calls3.Last() == "c05" && c3.BoardingInProgress, "crew: Board now while on hold -> 05 and boarding");
            // c2 is already boarding, so this press must add no second c05.
            c2.CrewButton("ready");
            Check(calls2.Count(x => x == "c05") == 1, "crew: a second press does nothing");
            // With GSX sync on, the question still goes up, and our boarding waits for GSX's.
            sForTests.GsxSync = true;
            var gsx = new GsxState(true, (int)GsxOp.Available, (int)GsxOp.Available, 150, 0, 0, 0, 0, 1, DateTime.UtcNow);
            // The hook is cleared in the finally, so the scenarios after this one run with no GSX.
            CabinAudio.GsxForTest = () => gsx;
            try
            {
                // Yes asks GSX for boarding; ours starts once GSX boards.
                var o5 = new FakeOut();
                var calls5 = new List<string>(); var prompts5 = new List<CrewPrompt>();
                var c5 = Crew(o5, calls5, prompts5);
                int asks = 0;                                   // how often boarding was requested from GSX
                c5.RequestGsxBoarding = () => asks++;
                var tr5 = new FlightTracker(null, "EGLL");
                var d5 = flown.Out[0].Clone(); d5.Beacon = false;
                o5.Now = d5.T;
                c5.Begin(FakePack(), 150, "fast", false, tr5.S, d5, d5.T, 83, 83, GatePack.Empty, false, anni);
                DateTime t5 = d5.T;
                void tk(double secs) { for (double x = 0; x < secs; x += 2) { t5 = t5.AddSeconds(2); o5.Now = t5; var s = d5.Clone(); s.T = t5; c5.Tick(s, tr5.S); } }
                tk(305);
                var g5 = prompts5.LastOrDefault();
                Check(g5 is not null && g5.Buttons.Contains("yes") && g5.GsxNote, "crew + GSX: still asked, with the GSX note on the box");
                c5.CrewButton("yes");
                // PreBoarding is still true after Yes, because our boarding waits for GSX.
                Check(asks == 1 && c5.PreBoarding && calls5.Last() == "c05", "crew + GSX: Yes requests boarding in GSX");
                // 20 s is 10 ticks with GSX in Requested, and boarding must not start from that
                // alone.
                gsx = gsx with { Boarding = (int)GsxOp.Requested }; tk(20);         // GSX takes the request
                gsx = gsx with { Boarding = (int)GsxOp.Performing }; tk(2);         // and starts boarding
                Check(c5.BoardingInProgress, "crew + GSX: boarding starts when GSX boards");
                // Resets the shared state, so GSX never reports boarding in the next scenario.
                gsx = gsx with { Boarding = (int)GsxOp.Available };

                // GSX doesn't pick it up within a minute (or isn't there at all): we board on our own clock.
                o5 = new FakeOut(); calls5 = new(); prompts5 = new();
                var c6 = Crew(o5, calls5, prompts5);
                // GSX is never asked, so it never moves and only the one-minute fallback can start
                // boarding.
                c6.RequestGsxBoarding = () => { };               // (no-op this time)
                o5.Now = d5.T;
                c6.Begin(FakePack(), 150, "fast", false, tr5.S, d5, d5.T, 83, 83, GatePack.Empty, false, anni);
                DateTime t6 = d5.T;
                void tk2(double secs) { for (double x = 0; x < secs; x += 2) { t6 = t6.AddSeconds(2); o5.Now = t6; var s = d5.Clone(); s.T = t6; c6.Tick(s, tr5.S); } }
                // 50 s after Yes, which is inside the one-minute wait for GSX.
                tk2(305); c6.CrewButton("yes"); tk2(50);          // under a minute
                // 15 s more makes 66 s after Yes, past the minute, so boarding must have started
                // without GSX.
                bool held2 = c6.PreBoarding; tk2(15);
                Check(held2 && c6.BoardingInProgress, "crew + GSX: GSX doesn't start boarding within a minute - we board anyway");
            }
            finally { CabinAudio.GsxForTest = null; sForTests.GsxSync = savedGsxSync; }

            // Board now before the crew have asked: boarding starts without their 05.
            var o4 = new FakeOut();
            var calls4 = new List<string>(); var prompts4 = new List<CrewPrompt>();
            var c4 = Crew(o4, calls4, prompts4);
            var tr4 = new FlightTracker(null, "EGLL");
            var d4 = flown.Out[0].Clone(); d4.Beacon = false;
            o4.Now = d4.T;
            c4.Begin(FakePack(), 150, "fast", false, tr4.S, d4, d4.T, 83, 83, GatePack.Empty, false, anni);
            c4.BoardNow();
            Check(!calls4.Contains("c05"), "crew: Board now before they've asked: no 05");
            DateTime t4 = d4.T;
            double fuel4 = d4.FuelKg;
            // Each 2 s tick adds kgPerSec × 2 to the fuel. For example, 120 s at 10 kg/s adds 1200
            // kg.
            void tick5(double secs, double kgPerSec) { for (double x = 0; x < secs; x += 2) { t4 = t4.AddSeconds(2); o4.Now = t4; fuel4 += kgPerSec * 2; var s = d4.Clone(); s.T = t4; s.FuelKg = fuel4; c4.Tick(s, tr4.S); } }

            // Refuelling while passengers board: the crew's box comes up when fuel goes in and again when it
            // stops; each is said only on the captain's tap, and once a flight.
            tick5(60, 0);
            Check(!calls4.Any(x => x.Contains("c01")), "crew: no security check calls once boarding's begun");
            tick5(120, 10);                               // fuel going in while we're boarding:
            var f7 = prompts4.LastOrDefault();
            Check(f7 is not null && f7.Line == 7 && f7.Buttons.SequenceEqual(new[] { "tell7" }) && !calls4.Contains("c07"),
                  "crew: fuel going in with passengers boarding -> the box, nothing said yet");
            c4.CrewButton("tell7");
            Check(calls4.Last() == "c07", "crew: Tell the cabin crew -> 07 (no Hi captain)");
            // Fuel held level for 50 s has to be read as refuelling stopped.
            tick5(50, 0);                                 // the fuel has stopped
            var f8 = prompts4.Last();
            Check(f8.Line == 8 && f8.Buttons.SequenceEqual(new[] { "tell8" }), "crew: refuelling stops -> 'Refuelling complete' box");
            c4.CrewButton("tell8");
            Check(calls4.Last() == "c08", "crew: Tell the cabin crew -> 'Ok, thanks'");
            // 3000 kg more goes in, but the refuelling box must not come back on this flight.
            tick5(300, 10);                               // a second refuelling: no new calls
            Check(calls4.Count(x => x == "c07") == 1 && prompts4.Count(p => p.Buttons.Contains("tell7")) == 1,
                  "crew: refuelling calls once a flight");

            // A freighter, crew calls switched off, or no voice: no crew calls, and (freighters aside)
            // boarding runs on the countdown. Instant boarding has no crew calls at all.
            foreach (var (silentOnTheGround, crewOn, voice, why) in new (bool, bool, CrewVoice?, string)[]
                { (true, true, anni, "freighter"), (false, false, anni, "setting off"), (false, true, null, "no voice") })
            {
                // Each case sets its own CrewOn. It is put back to true after the loop and
                // restored in the finally.
                sForTests.CrewOn = crewOn;
                var o6 = new FakeOut();
                var calls6 = new List<string>(); var prompts6 = new List<CrewPrompt>();
                var c6 = Crew(o6, calls6, prompts6);
                var tr6 = new FlightTracker(null, "EGLL");
                var d6 = flown.Out[0].Clone(); d6.Beacon = false;
                o6.Now = d6.T;
                c6.Begin(FakePack(), 150, "fast", false, tr6.S, d6, d6.T, 83, 83, GatePack.Empty, silentOnTheGround, voice);
                DateTime t6 = d6.T;
                while (t6 < d6.T.AddMinutes(12)) { var s = d6.Clone(); s.T = t6; o6.Now = t6; c6.Tick(s, tr6.S); t6 = t6.AddSeconds(0.5); }
                Check(calls6.Count == 0 && prompts6.Count == 0 && !c6.CrewActive,
                      "crew: none with " + why);
                // Freighters are left out of the boarding check.
                if (!silentOnTheGround)
                    Check(c6.BoardingInProgress || o6.Played.Contains("PA s2"),
                          "crew: " + why + " - boarding runs on the countdown as before");
            }
            sForTests.CrewOn = true;
            var o7 = new FakeOut();
            var calls7 = new List<string>(); var prompts7 = new List<CrewPrompt>();
            var c7 = Crew(o7, calls7, prompts7);
            var tr7 = new FlightTracker(null, "EGLL");
            var d7 = flown.Out[0].Clone(); d7.Beacon = false;
            o7.Now = d7.T;
            c7.Begin(FakePack(), 150, "instant", false, tr7.S, d7, d7.T, 83, 83, GatePack.Empty, false, anni);
            DateTime t7 = d7.T;
            while (t7 < d7.T.AddMinutes(8)) { var s = d7.Clone(); s.T = t7; o7.Now = t7; c7.Tick(s, tr7.S); t7 = t7.AddSeconds(0.5); }
            Check(!calls7.Any(x => x is "c00+c01" or "c00+c02" or "c00+c03" or "c00+c04"),
                  "crew: Instant boarding - no security or boarding calls");

            // Realistic boarding resumed part-way: the security calls aren't replayed, only the question is asked.
            var oResume = new FakeOut();
            var callsResume = new List<string>();
            var resumed = Crew(oResume, callsResume, new List<CrewPrompt>());
            var trResume = new FlightTracker(null, "EGLL");
            var dResume = flown.Out[0].Clone(); dResume.Beacon = false;
            var late = dResume.Clone(); late.T = dResume.T.AddMinutes(8);
            oResume.Now = late.T;
            // Passing true with a sample 8 min after the start time tells the crew that boarding
            // is resumed, past the point of the security calls.
            resumed.Begin(FakePack(), 150, "realistic", true, trResume.S, late, dResume.T, 83, 83, GatePack.Empty, false, anni);
            DateTime tl = late.T;
            while (tl < dResume.T.AddMinutes(15.2)) { var s = dResume.Clone(); s.T = tl; oResume.Now = tl; resumed.Tick(s, trResume.S); tl = tl.AddSeconds(0.5); }
            // Count is tested first, and && short-circuits, so an empty list is never indexed.
            Check(callsResume.Count == 1 && callsResume[0] is "c00+c03" or "c00+c04",
                  "crew: resumed - the security calls aren't replayed (" + string.Join(" ", callsResume) + ")");

            // The crew wait for a PA that's still playing before they call.
            var o8 = new FakeOut();
            var calls8r = new List<string>();
            bool talking = false;
            var alone = Crew(o8, calls8r, new List<CrewPrompt>(), () => talking);
            var tr8 = new FlightTracker(null, "EGLL");
            var d8 = flown.Out[0].Clone(); d8.Beacon = false;
            o8.Now = d8.T;
            alone.Begin(FakePack(), 150, "fast", false, tr8.S, d8, d8.T, 83, 83, GatePack.Empty, false, anni);
            // talking stays false throughout, so only this PA end, 100 s in, can hold the first
            // call back.
            o8.PaEnd = d8.T.AddSeconds(100);
            DateTime tm = d8.T; DateTime? doneAt = null;
            while (tm < d8.T.AddSeconds(130))
            { var s = d8.Clone(); s.T = tm; o8.Now = tm; alone.Tick(s, tr8.S); if (doneAt == null && calls8r.Count > 0) doneAt = tm; tm = tm.AddSeconds(0.5); }
            Check(doneAt is { } dA && (dA - d8.T).TotalSeconds >= 100, $"crew: waits for the PA to finish ({((doneAt - d8.T)?.TotalSeconds):0} s)");

            // Two pilots sharing a flight: an answer from either goes to the other's crew. Not yet from one
            // puts the other's boarding on hold as well, and 'Ready for boarding' from either boards both.
            var o9 = new FakeOut();
            var calls9 = new List<string>(); var prompts9 = new List<CrewPrompt>();
            var o10 = new FakeOut();
            var calls10 = new List<string>(); var prompts10 = new List<CrewPrompt>();
            var a9 = Crew(o9, calls9, prompts9);
            var b9 = Crew(o10, calls10, prompts10);
            var shared = new List<string>();
            // The forwarded press carries true. The check further down expects shared to hold only
            // the two presses, so a forwarded answer must not be shared back.
            a9.CrewShared = x => { shared.Add(x); b9.CrewButton(x, true); };
            b9.CrewShared = x => { shared.Add(x); a9.CrewButton(x, true); };
            var tr9 = new FlightTracker(null, "EGLL");
            var dd = flown.Out[0].Clone(); dd.Beacon = false;
            o9.Now = dd.T;
            a9.Begin(FakePack(), 150, "fast", false, tr9.S, dd, dd.T, 83, 83, GatePack.Empty, false, anni);
            DateTime t9 = dd.T;
            void tick9(double secs) { for (double x = 0; x < secs; x += 2) { t9 = t9.AddSeconds(2); o9.Now = t9; o10.Now = t9; var s = dd.Clone(); s.T = t9; a9.Tick(s, tr9.S); b9.Tick(s, tr9.S); } }
            // True if any prompt in the list offered button b.
            bool both(List<CrewPrompt> ps, string b) => ps.Any(x => x.Buttons.Contains(b));
            // 60 ticks, so pilot 2 starts 120 s in and their countdown ends at 420 s, against 300
            // s for pilot 1.
            tick9(120);                                      // pilot 2 joins two minutes on
            o10.Now = t9;
            var dd2 = dd.Clone(); dd2.T = t9;
            b9.Begin(FakePack(), 150, "fast", false, tr9.S, dd2, t9, 83, 83, GatePack.Empty, false, anni);
            // The clock reaches 310 s: pilot 1 has been asked, and pilot 2 is 190 s into their
            // countdown.
            tick9(190);                                      // pilot 1's countdown ends, pilot 2's is still running
            bool onlyFirstAsked = both(prompts9, "yes") && !both(prompts10, "yes");
            a9.CrewButton("notyet");                         // pilot 1 isn't ready: puts it on hold
            Check(onlyFirstAsked && calls9.Last() == "c06" && !calls10.Contains("c06") && shared.SequenceEqual(new[] { "notyet" }),
                  "shared flight: Not yet goes to the other pilot (their crew hadn't asked: nothing said there)");
            // The clock reaches 460 s, past pilot 2's 420 s, while their boarding is on hold.
            tick9(150);                                      // pilot 2's countdown ends in between
            Check(b9.PreBoarding && !both(prompts10, "yes") && b9.Status == "Boarding on hold",
                  "shared flight: the other pilot's boarding is on hold as well, not asked again (" + b9.Status + ")");
            b9.CrewButton("ready"); tick9(3);                // pilot 2's crew are ready
            // shared.Count == 2 means Not yet and Ready for boarding were each sent once.
            Check(a9.BoardingInProgress && b9.BoardingInProgress
                  && calls9.Count(x => x == "c05") == 1 && calls10.Count(x => x == "c05") == 1
                  && shared.Count == 2,
                  "shared flight: 'Ready for boarding' from either pilot boards both, once");

            // Loudness matching of the crew's clips: a quiet clip is lifted, a loud one brought down, the lift
            // is capped at +12 dB, the peak stays under full scale and silence is left alone.
            static double G(double? v, double p) => CrewVoices.GainFromMeasure(v, p);
            // -25.2 LUFS to the -15.2 target is +10 dB, a gain of about 3.162. The peak 0.30
            // becomes about 0.949, so no peak limit applies.
            bool gainTenDb = Math.Abs(20 * Math.Log10(G(-25.2, 0.30)) - 10.0) < 0.01;   // target -15.2 LUFS
            // -10.2 LUFS is 5 dB over the target, so the gain is about 0.562.
            bool gainMinusFive = Math.Abs(20 * Math.Log10(G(-10.2, 0.90)) + 5.0) < 0.01;
            // Reaching the target from -45 LUFS would need +29.8 dB, so the result shows the +12
            // dB cap.
            bool gainCapped = Math.Abs(20 * Math.Log10(G(-45, 0.05)) - 12.0) < 0.01;
            // +10 dB would take a 0.70 peak to about 2.21, so the gain must be held down until the
            // peak is at most 0.981.
            bool gainNoClip = G(-25.2, 0.70) * 0.70 <= 0.981;                           // a quiet one with a hot peak
            // With no measurement, the gain is exactly 1.
            bool gainSafe = G(null, 0) == 1f;
            Check(gainTenDb, "crew levels: 10 dB quiet -> +10 dB");
            Check(gainMinusFive, "crew levels: 5 dB loud -> -5 dB");
            Check(gainCapped, "crew levels: at most +12 dB");
            Check(gainNoClip, "crew levels: the peak stays under full scale");
            Check(gainSafe, "crew levels: silence left alone");
        }
        finally { sForTests.CrewOn = savedCrew; sForTests.GsxSync = savedGsxSync; }
    }
}
