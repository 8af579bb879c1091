/*
 * Drives CabinAudio through scripted flights and checks what it plays and when. Each block builds
 * a FakeOut recorder and a CabinAudio on top of it, then feeds samples from a Fake sim or from the
 * recorded flight through a FlightTracker. Before each Tick it moves o.Now to the sample's time,
 * because the checks compare FakeOut Log times with sample times. Check records each result with a
 * message, and sb collects a readable timeline. Further blocks cover the jetway filter, gate clip
 * deletion, CIFP approach parsing, GsxState sync, the passenger manifest and the boarding and
 * deboarding time formulas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Sim;
using WelneRix.Ui;

namespace WelneRix.Flight
{
    public static partial class SelfTest
    {
        /// <summary>
        /// flown has already run a whole flight, and its Out samples are shared by several blocks.
        /// Every block that changes a sample clones it first, so the blocks stay independent of
        /// each other.
        /// </summary>
        private static void CabinAudioTests(Fake flown, Action<bool, string> Check, StringBuilder sb)
        {
            // The 0.01 tolerance is for the boarding-time formulas at the end, whose expected
            // results are whole seconds such as 720.
            bool Near(double a, double b) => Math.Abs(a - b) < 0.01;

            // Makes one second of sine at 48 kHz with a peak of 0.3. Unfiltered, that is an RMS of
            // 0.3/√2 ≈ 0.212, or about −13.5 dB by Db.
            float[] Tone(double hz) =>
                Enumerable.Range(0, 48000).Select(i => (float)(0.3 * Math.Sin(2 * Math.PI * hz * i / 48000d))).ToArray();

            // Takes the RMS over the second half only, skipping the first 24000 samples so any
            // start-up transient of the filter is left out. The 1e-12 keeps Log10 finite on pure
            // silence, which then reads about −240 dB.
            double Db(float[] samples) =>
                20d * Math.Log10(Math.Sqrt(samples.Skip(24000).Average(v => (double)v * v)) + 1e-12);

            // A whole flight, with the beacon going off at the gate and the sim left running.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var tr = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.01, flown.Out.Last().Lon, "EGKK", 51.15, -0.18);
                var first = flown.Out[0];
                o.Now = first.T;
                // Sets up 180 passengers with realistic boarding, not resumed. The two 83s match
                // the AltFt − 83 used below for height above the airport. Begin alone must leave
                // the 15-minute pre-boarding countdown running with nothing played.
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, first, first.T, 83, 83, null, false, null);
                Check(cab.PreBoarding && cab.Status == "Boarding starts in 15 min" && o.Played.Count == 0, "countdown to boarding first (" + cab.Status + ")");
                // BoardNow ends the countdown at once, which is why PA s1 and AMB b are the first
                // two sounds played.
                cab.BoardNow();

                // After the last flown sample, 800 more follow at 0.25 s spacing (200 s) with the
                // beacon off, then 2160 more (540 s) cloned from the last of those. That is 740 s
                // in all, enough for At gate after a few seconds, 30 s to deboarding and 432 s of
                // deboarding.
                var samples = flown.Out.ToList();
                var parked = samples.Last();
                for (int i = 1; i <= 800; i++)
                {
                    // Cloning keeps the recorded flight untouched while T and Beacon are changed
                    // on the copy.
                    var next = parked.Clone();
                    next.T = parked.T.AddSeconds(i * 0.25);
                    next.Beacon = false;
                    samples.Add(next);
                }
                var quiet = samples.Last();
                for (int i = 1; i <= 2160; i++)
                {
                    var next = quiet.Clone();
                    next.T = quiet.T.AddSeconds(i * 0.25);
                    samples.Add(next);
                }

                // Once the tracker reports AutoFileReady, the flight is filed exactly once. From
                // then on Tick gets a null tracker state, and the audio must still carry on
                // through deboarding without it.
                bool filed = false;
                foreach (var sample in samples)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    if (!filed && tr.AutoFileReady)
                    {
                        filed = true;
                        cab.Filed();
                    }
                    cab.Tick(sample, filed ? null : tr.S);
                }

                var pas = o.Played.Where(x => x.StartsWith("PA ")).Select(x => x.Substring(3)).ToList();
                // The timeline line lists every logged sound with its minutes since the first
                // sample, for reading when a check fails.
                sb.AppendLine("Cabin audio: " + string.Join(", ", o.Log.Select(x => $"{x.Item1}@{(x.Item2 - first.T).TotalMinutes:0.0}m")));
                // s2, boarding complete, is expected to be absent. The beacon comes on about 60 s
                // in, long before the 720 s that 180 passengers need to board.
                Check(pas.SequenceEqual(new[] { "s1", "s3", "s4", "s5", "s6", "s7", "s8" }), "cabin PAs in order, boarding-complete skipped (" + string.Join(",", pas) + ")");
                Check(o.Played.Take(2).SequenceEqual(new[] { "PA s1", "AMB b" }), "boarding PA and ambiance at Start flight");

                // The first AMB stop is the boarding ambience ending when the beacon comes on,
                // about 60 s after the start. It must fall on the same tick as the safety PA s3;
                // the 2 s tolerance allows for sample spacing.
                var ambStop = o.Log.First(x => x.Item1 == "AMB stop").Item2;
                var safety = o.Log.First(x => x.Item1 == "PA s3").Item2;
                Check(Math.Abs((ambStop - first.T).TotalSeconds - 60d) < 2d && ambStop == safety, "beacon on: boarding sounds stop, safety plays");
                Check(o.Log.Any(x => x.Item1 == "AMB d"), "deboarding ambiance starts (no door data: 30 s after At gate)");

                // parked is the last flown sample, and the first appended sample at parked.T +
                // 0.25 s already has the beacon off. The check wants At gate 3 to 5 s after
                // parked.T, not at the moment the flight stopped.
                var atGate = o.Log.First(x => x.Item1 == "PA s8").Item2;
                double sinceBeaconOff = (atGate - parked.T).TotalSeconds;
                Check(sinceBeaconOff >= 3d && sinceBeaconOff < 5d, $"At gate only once the beacon is off, engines off alone isn't enough ({sinceBeaconOff:0.0} s after beacon off)");

                var deboard = o.Log.First(x => x.Item1 == "AMB d").Item2;
                // With no door data in these samples, deboarding ambience starts 30 s after the At
                // gate PA, within 1.5 s.
                Check(Math.Abs((deboard - atGate).TotalSeconds - 30d) < 1.5, $"deboarding 30 s after At gate ({(deboard - atGate).TotalSeconds:0} s)");

                // The last AMB stop ends deboarding. At 25 passengers a minute, 180 / 25 = 7.2
                // min, or 432 s, which matches DeboardingSeconds(180, "realistic") at the end.
                var lastStop = o.Log.Last(x => x.Item1 == "AMB stop").Item2;
                Check(Math.Abs((lastStop - deboard).TotalMinutes - 7.2) < 0.1, $"deboarding lasts 180 pax / 25 a minute ({(lastStop - deboard).TotalMinutes:0.0} min)");

                // Each altitude check takes the first sample at or after the PA's time. The sample
                // spacing therefore sets how far past the threshold it may be, here under 100 ft
                // above 3,000 ft.
                var takeoffAt = o.Log.First(x => x.Item1 == "PA s4").Item2;
                var atTakeoffPa = samples.First(x => x.T >= takeoffAt);
                Check(atTakeoffPa.AltFt - 83d >= 3000d && atTakeoffPa.AltFt - 83d < 3100d, $"takeoff PA at 3,000 ft above the airport ({atTakeoffPa.AltFt - 83d:0} ft)");

                var descentAt = o.Log.First(x => x.Item1 == "PA s5").Item2;
                var atDescentPa = samples.First(x => x.T >= descentAt);
                // The descent PA must come within the 1,000 ft just below FL180.
                Check(atDescentPa.AltFt < 18000d && atDescentPa.AltFt > 17000d, "descent PA through FL180");

                var approachAt = o.Log.First(x => x.Item1 == "PA s6").Item2;
                var atApproachPa = samples.First(x => x.T >= approachAt);
                // The approach PA is measured against the same airport elevation of 83 ft and must
                // fall within 200 ft below 5,000 ft.
                Check(atApproachPa.AltFt - 83d < 5000d && atApproachPa.AltFt - 83d > 4800d, "approach PA at 5,000 ft");
                // By the end of the 740 s tail, deboarding is over and Active must be false.
                Check(!cab.Active, "audio goes quiet after deboarding");
            }

            // 60 passengers boarded on the timer, beacon on later.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // The Fake runs 480 s with the beacon off, then 30 s with it on. Boarding 60
                // passengers on the realistic setting takes 240 s, so it completes at 4 min, long
                // before the beacon.
                sim.Step(480d);
                sim.Beacon = true;
                sim.Step(30d);
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                o.Now = sim.Out[0].T;
                // The null elevations leave the altitude-based PAs without a reference, but this
                // block only looks at boarding.
                cab.Begin(FakePack(), 60, "realistic", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, null, false, null);
                cab.BoardNow();
                string statusAt90 = null;
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                    // The status is read at the first sample past 90 s. About 150 s of the 240 s
                    // are left at that point, and the status must read 3 min.
                    if (statusAt90 == null && (sample.T - sim.Out[0].T).TotalSeconds > 90d)
                        statusAt90 = cab.Status;
                }
                var start = sim.Out[0].T;
                // FirstOrDefault on a list of tuples returns a default tuple with a null Item1
                // when nothing matched, and the Item1 != null tests below rely on that.
                var complete = o.Log.FirstOrDefault(x => x.Item1 == "PA s2");
                var safety = o.Log.FirstOrDefault(x => x.Item1 == "PA s3");
                Check(complete.Item1 != null && Math.Abs((complete.Item2 - start).TotalMinutes - 4d) < 0.05, $"boarding complete after 4 min for 60 pax ({(complete.Item2 - start).TotalMinutes:0.00})");
                // The 50 s is measured from the start of PA s2 to the start of PA s3.
                Check(safety.Item1 != null && Math.Abs((safety.Item2 - complete.Item2).TotalSeconds - 50d) < 1d, $"safety 30 s after boarding complete finished ({(safety.Item2 - complete.Item2).TotalSeconds:0} s)");
                Check(statusAt90 == "Boarding: 3 min left", "boarding countdown (" + statusAt90 + ")");
                // The beacon at 480 s arrives after the safety PA has already played, and must not
                // start it again.
                Check(o.Log.Count(x => x.Item1 == "PA s3") == 1, "beacon after the safety demo doesn't replay it");
            }

            // Instant boarding, then pushback.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // After 120 s parked, the brakes are released and Gs is set to 4 for 20 s. This is
                // the pushback that must bring the safety PA.
                sim.Step(120d);
                sim.Brake = false;
                sim.Gs = 4d;
                sim.Step(20d);
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                o.Now = sim.Out[0].T;
                // There is no BoardNow call, because instant boarding plays PA s1 in Begin with no
                // countdown.
                cab.Begin(FakePack(), 180, "instant", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, null, false, null);
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                // With instant boarding there is no boarding ambience and no s2, so exactly two
                // PAs are heard.
                Check(o.Played.SequenceEqual(new[] { "PA s1", "PA s3" }), "instant: no boarding sounds or boarding complete; safety at pushback (" + string.Join(",", o.Played) + ")");
            }

            // Resumed in the cruise from a saved tracker state.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var before = new FlightTracker(null, "EGLL", null, null, null, null, null);
                // The tracker is fed up to the first sample above 34000 ft, then restored from
                // StateJson through JSON as on a restart. The new tracker therefore starts in the
                // cruise.
                int cruise = flown.Out.FindIndex(x => x.AltFt > 34000d);
                foreach (var sample in flown.Out.Take(cruise))
                    before.Feed(sample);
                var tr = new FlightTracker(JsonSerializer.Deserialize<TrackerState>(before.StateJson()), "EGLL", null, null, null, null, null);
                o.Now = flown.Out[cruise].T;
                // resumed is true and the start time is the flight's first sample. The block
                // checks that the first PA heard is the descent one, with no takeoff PA and no
                // boarding ambience.
                cab.Begin(FakePack(), 180, "realistic", true, tr.S, flown.Out[cruise], flown.Out[0].T, 83, 83, null, false, null);
                foreach (var sample in flown.Out.Skip(cruise))
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                var pas = o.Played.Where(x => x.StartsWith("PA ")).Select(x => x.Substring(3)).ToList();
                Check(pas.FirstOrDefault() == "s5" && !pas.Contains("s4") && !o.Played.Contains("AMB b"), "resumed mid-flight: carries on from descent (" + string.Join(",", pas) + ")");
            }

            // Paused sim during boarding.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // The Fake runs 60 s, is paused for 600 s, then runs 150 s more. Only 210 unpaused
                // seconds pass against the 240 s boarding for 60 passengers, so s2 plays only if
                // paused time is counted.
                sim.Step(60d);
                sim.Paused = true;
                sim.Step(600d);
                sim.Paused = false;
                sim.Step(150d);
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                o.Now = sim.Out[0].T;
                cab.Begin(FakePack(), 60, "realistic", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, null, false, null);
                cab.BoardNow();
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                Check(!o.Played.Contains("PA s2"), "paused sim: boarding timer waits");
            }

            // Door data reported by the sim.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                // Each flown sample is cloned with the door open for the first 50 s of the flight
                // only.
                var samples = flown.Out.Select(x =>
                {
                    var copy = x.Clone();
                    copy.DoorOpen = (x.T - flown.Out[0].T).TotalSeconds < 50d;
                    return copy;
                }).ToList();
                // After parking, the door opens from the 361st appended sample, which is 90 s in.
                // Deboarding is then expected 10 s later, at 100 s after parked.T, instead of the
                // 30 s after At gate used when no door data arrives.
                var parked = samples.Last();
                for (int i = 1; i <= 1200; i++)
                {
                    var next = parked.Clone();
                    next.T = parked.T.AddSeconds(i * 0.25);
                    next.Beacon = false;
                    next.DoorOpen = i > 360;
                    samples.Add(next);
                }
                o.Now = samples[0].T;
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, samples[0], samples[0].T, 83, 83, null, false, null);
                foreach (var sample in samples)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                var atGate = o.Log.FirstOrDefault(x => x.Item1 == "PA s8");
                var deboard = o.Log.FirstOrDefault(x => x.Item1 == "AMB d");
                Check(atGate.Item1 != null && deboard.Item1 != null && Math.Abs((deboard.Item2 - parked.T).TotalSeconds - 100d) < 1.5,
                    $"doors reported: deboarding 10 s after the door opens ({(deboard.Item2 - parked.T).TotalSeconds:0} s after parking)");
            }

            // Countdown paused by the user, then Finish boarding now.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // 1800 s of parked samples with realistic boarding, so the countdown runs its full
                // 15 minutes before boarding starts.
                sim.Step(1800d);
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                var start = sim.Out[0].T;
                o.Now = start;
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, sim.Out[0], start, null, null, null, false, null);
                string pausedStatus = null;
                bool finished = false;
                foreach (var sample in sim.Out)
                {
                    double minutes = (sample.T - start).TotalMinutes;
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                    // Each 0.01-minute window catches about one sample. The PreBoardingPaused test
                    // keeps a second sample in the same window from toggling the pause again.
                    if (minutes >= 2d && minutes < 2.01 && !cab.PreBoardingPaused)
                        cab.SetBoardingTimerPaused(true);
                    // At 3 min, 2 unpaused minutes have passed, so 15 − 2 = 13 min remain with the
                    // timer paused.
                    if (minutes >= 3d && minutes < 3.01)
                        pausedStatus = cab.Status;
                    if (minutes >= 7d && minutes < 7.01 && cab.PreBoardingPaused)
                        cab.SetBoardingTimerPaused(false);
                    // Finish boarding now is pressed at 22 min. Boarding started at 20 min after
                    // the 5 paused minutes, so s2 must play at once and the safety demo once after
                    // it.
                    if (!finished && cab.BoardingInProgress && (sample.T - start).TotalMinutes >= 22d)
                    {
                        cab.FinishBoardingNow();
                        finished = true;
                    }
                }
                var boarding = o.Log.FirstOrDefault(x => x.Item1 == "PA s1");
                var complete = o.Log.FirstOrDefault(x => x.Item1 == "PA s2");
                Check(pausedStatus == "Boarding starts in 13 min (timer paused)", "countdown pauses (" + pausedStatus + ")");
                // Pausing from 2 min to 7 min shifts the 15-minute countdown to end at 20 min.
                Check(boarding.Item1 != null && Math.Abs((boarding.Item2 - start).TotalMinutes - 20d) < 0.05, $"boarding starts after 15 min + 5 min paused ({(boarding.Item2 - start).TotalMinutes:0.00})");
                Check(o.Log.Any(x => x.Item1 == "AMB b" && x.Item2 == boarding.Item2), "boarding sounds start with it");
                Check(complete.Item1 != null && Math.Abs((complete.Item2 - start).TotalMinutes - 22d) < 0.05, $"finish boarding now: boarding complete straight away ({(complete.Item2 - start).TotalMinutes:0.00})");
                Check(o.Log.Count(x => x.Item1 == "PA s3") == 1, "safety follows boarding complete");
            }

            // Beacon on while the countdown is still running.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // The beacon comes on at 120 s, while the 15-minute countdown still has most of
                // its time left.
                sim.Step(120d);
                sim.Beacon = true;
                sim.Step(30d);
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                o.Now = sim.Out[0].T;
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, null, false, null);
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                // The only sound must be the safety PA, and the countdown state must be left
                // behind.
                Check(o.Played.SequenceEqual(new[] { "PA s3" }) && !cab.PreBoarding, "beacon during countdown: safety only (" + string.Join(",", o.Played) + ")");
            }

            // End flight pressed at the gate before the beacon goes off.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                // No destination arguments are passed here, and the 480 appended samples (120 s)
                // never turn the beacon off. At gate can therefore come only from AtGateNow.
                var tr = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.01, flown.Out.Last().Lon, null, null, null);
                var samples = flown.Out.ToList();
                var parked = samples.Last();
                for (int i = 1; i <= 480; i++)
                {
                    var next = parked.Clone();
                    next.T = parked.T.AddSeconds(i * 0.25);
                    samples.Add(next);
                }
                o.Now = samples[0].T;
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, samples[0], samples[0].T, 83, 83, null, false, null);
                // parked.T + 20 s lands exactly on the 80th appended sample because they are 0.25
                // s apart, so the == test below fires once.
                var endAt = parked.T.AddSeconds(20d);
                bool early = false;
                foreach (var sample in samples)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    if (sample.T == endAt)
                        cab.AtGateNow();
                    cab.Tick(sample, tr.S);
                    // early records any At gate PA heard before End flight was pressed.
                    if (sample.T < endAt && o.Played.Contains("PA s8"))
                        early = true;
                }
                var atGate = o.Log.FirstOrDefault(x => x.Item1 == "PA s8");
                var deboard = o.Log.FirstOrDefault(x => x.Item1 == "AMB d");
                Check(!early && atGate.Item1 != null && atGate.Item2 == endAt, "End flight: At gate plays then, not before");
                // Deboarding follows End flight by the same 30 s as it follows an At gate without
                // door data.
                Check(deboard.Item1 != null && Math.Abs((deboard.Item2 - endAt).TotalSeconds - 30d) < 1d, "deboarding 30 s after End flight");
            }

            // Gate announcements for a normal passenger flight.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // The beacon is off for 1680 s, then on for 180 s. With 180 passengers, boarding
                // runs from 15 to 27 min and the beacon comes at 28 min, after boarding.
                sim.Step(1680d);
                sim.Beacon = true;
                sim.Step(180d);
                var tr = new FlightTracker(null, "ZSSS", null, null, null, null, null);
                var t0 = sim.Out[0].T;
                o.Now = t0;
                // Judging by the later blocks that use FakeGate(true, true) and FakeGate(false,
                // false), the first flag selects the NOVA-style calls and the second gives a
                // destination clip.
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, sim.Out[0], t0, null, null, FakeGate(false, true), false, null);
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                var gate = o.Log.Where(x => x.Item1.StartsWith("GATE ")).ToList();
                // For the timeline, each gate entry shows its second '+'-separated part, or the
                // whole key after "GATE " when it has no '+'.
                sb.AppendLine("Gate audio: " + string.Join(", ", gate.Select(x =>
                    $"{x.Item1.Split('+', StringSplitOptions.None).ElementAtOrDefault(1) ?? x.Item1.Substring(5)}@{(x.Item2 - t0).TotalMinutes:0.0}m")));
                // Only flight calls are kept: general announcements and stop entries are dropped,
                // along with the "GATE " prefix.
                var calls = gate
                    .Where(x => x.Item1.StartsWith("GATE ") && !x.Item1.StartsWith("GATE gen") && x.Item1 != "GATE stop")
                    .Select(x => x.Item1.Substring(5))
                    .ToList();
                // A call is a '+'-joined list of clip keys played in order, and is checked here as
                // one exact string.
                Check(calls.FirstOrDefault() == "welcome+AZD+flight+1+1+0+4+to+ZGHA+remainseated", "gate intro stitched (" + calls.FirstOrDefault() + ")");

                var intro = gate.First(x => x.Item1.Contains("welcome"));
                // The intro comes 25 s after Start flight, within 1 s.
                Check(Math.Abs((intro.Item2 - t0).TotalSeconds - 25d) < 1d, $"intro 25 s after Start flight ({(intro.Item2 - t0).TotalSeconds:0} s)");

                var group1 = gate.FirstOrDefault(x => x.Item1.Contains("invitegroup+1+"));
                var boardingPa = o.Log.First(x => x.Item1 == "PA s1");
                Check(group1.Item1 != null && group1.Item1.EndsWith("group1priority+passandpassport") && group1.Item1.Contains("+for+AZD+flight+"), "group 1 call with priority line (" + group1.Item1 + ")");
                // Boarding starts when the 15-minute countdown ends, and group 1 is called at that
                // moment. The cabin PA s1 must then come 15 to 16 s behind it.
                Check(group1.Item1 != null && Math.Abs((group1.Item2 - t0).TotalMinutes - 15d) < 0.01, $"group 1 the moment boarding starts ({(group1.Item2 - t0).TotalMinutes:0.00} min)");
                double paAfterGroup1 = (boardingPa.Item2 - group1.Item2).TotalSeconds;
                Check(group1.Item1 != null && paAfterGroup1 >= 15d && paAfterGroup1 < 16d, "the cabin boarding PA follows the group 1 call");

                var group2 = gate.FirstOrDefault(x => x.Item1.Contains("invitegroup+2+"));
                var group3 = gate.FirstOrDefault(x => x.Item1.Contains("invitegroup+3+"));
                // 180 passengers give groups 1 to 3 and no group 4.
                Check(group2.Item1 != null && group3.Item1 != null && !gate.Any(x => x.Item1.Contains("invitegroup+4+")), "180 pax: three groups");
                // Later calls are placed by fraction of the 720 s boarding, counted from group 1.
                // At 15 %, group 2 comes after 108 s = 1.8 min; at 75 %, the final call comes
                // after 540 s = 9 min. Both allow 0.3 min either way.
                Check(group2.Item1 != null && Math.Abs((group2.Item2 - group1.Item2).TotalMinutes - 1.8) < 0.3, $"group 2 at 15 % of boarding ({(group2.Item2 - group1.Item2).TotalMinutes:0.0} min)");

                var finalCall = gate.FirstOrDefault(x => x.Item1.Contains("finalcallattention"));
                Check(finalCall.Item1 == "GATE finalcallattention+AZD+flight+1+1+0+4+to+ZGHA+finalcallboarding", "final call stitched (" + finalCall.Item1 + ")");
                Check(finalCall.Item1 != null && Math.Abs((finalCall.Item2 - group1.Item2).TotalMinutes - 9d) < 0.3, $"final call at 75 % of boarding ({(finalCall.Item2 - group1.Item2).TotalMinutes:0.0} min)");
                Check(!gate.Any(x => x.Item1.StartsWith("GATE gen") || x.Item1 == "GATE stop"), "only flight calls, no general announcements");

                var safety = o.Log.First(x => x.Item1 == "PA s3").Item2;
                // The safety PA marks the doors closing. No gate entry may be logged after it,
                // even though the samples run on after the beacon.
                Check(!gate.Any(x => x.Item2 > safety), "nothing from the gate once the doors close");

                // The calls are reduced to one letter each, so the whole order is checked as
                // "I123F".
                var order = calls.Select(x =>
                    x.Contains("welcome") ? "I" :
                    x.Contains("invitegroup+1+") ? "1" :
                    x.Contains("invitegroup+2+") ? "2" :
                    x.Contains("invitegroup+3+") ? "3" :
                    x.Contains("finalcall") ? "F" : "?");
                Check(string.Concat(order) == "I123F", "gate calls in order (" + string.Concat(order) + ")");
                // Five calls in total means none of them repeats.
                Check(gate.Count(x => x.Item1.StartsWith("GATE ") && !x.Item1.StartsWith("GATE gen") && x.Item1 != "GATE stop") == 5, "each flight call plays once");
            }

            // Boarding music in the pack, and Board now pressed early.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // 360 s of samples for 137 passengers. Slot 1 of the pack gets the boarding music
                // clip music1.
                sim.Step(360d);
                var tr = new FlightTracker(null, "EFJY", null, null, null, null, null);
                var t0 = sim.Out[0].T;
                o.Now = t0;
                var pack = FakePack();
                pack.Slots[1] = new List<string> { "music1" };
                cab.Begin(pack, 137, "realistic", false, tr.S, sim.Out[0], t0, null, null, FakeGate(false, true), false, null);
                bool boarded = false;
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    // Board now at 60 s must call group 1 at once and start the music 15 to 16 s
                    // later.
                    if (!boarded && (sample.T - t0).TotalSeconds >= 60d)
                    {
                        cab.BoardNow();
                        boarded = true;
                    }
                    cab.Tick(sample, tr.S);
                }
                var music = o.Log.First(x => x.Item1 == "PA music1").Item2;
                var group1 = o.Log.FirstOrDefault(x => x.Item1.Contains("invitegroup+1+"));
                var group2 = o.Log.FirstOrDefault(x => x.Item1.Contains("invitegroup+2+"));
                Check(group1.Item1 != null && Math.Abs((group1.Item2 - t0).TotalSeconds - 60d) < 0.6,
                    "Board now: group 1 straight away (" + (group1.Item1 != null ? $"{(group1.Item2 - t0).TotalSeconds:0} s" : "never") + ")");
                double musicAfterGroup1 = (music - group1.Item2).TotalSeconds;
                Check(group1.Item1 != null && musicAfterGroup1 >= 15d && musicAfterGroup1 < 16d, "boarding music starts after the group 1 call");
                // Group 2 must still be called while the music plays, rather than waiting until
                // the music ends.
                Check(group2.Item1 != null, "boarding music: later groups play over it (no waiting behind 25 min of music)");

                // A second CabinAudio gets tr.S in Begin but a null state on every Tick. Board now
                // at 10 s comes before the intro's 25 s mark, so the intro, which ends in
                // remainseated, must never play.
                var earlyOut = new FakeOut();
                var early = new CabinAudio(earlyOut);
                earlyOut.Now = t0;
                early.Begin(FakePack(), 137, "realistic", false, tr.S, sim.Out[0], t0, null, null, FakeGate(false, true), false, null);
                bool boardedEarly = false;
                foreach (var sample in sim.Out.Where(x => (x.T - t0).TotalSeconds <= 120d))
                {
                    earlyOut.Now = sample.T;
                    if (!boardedEarly && (sample.T - t0).TotalSeconds >= 10d)
                    {
                        early.BoardNow();
                        boardedEarly = true;
                    }
                    early.Tick(sample, null);
                }
                // The ?? "" turns "no gate call at all" into an empty string, which then fails the
                // Contains check.
                string firstCall = earlyOut.Log.FirstOrDefault(x => x.Item1.StartsWith("GATE ")).Item1 ?? "";
                Check(firstCall.Contains("invitegroup+1+") && !earlyOut.Log.Any(x => x.Item1.Contains("remainseated")), "early Board now: intro skipped, group 1 first (" + firstCall + ")");
            }

            // NOVA-style gate announcements.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // The beacon is off for 1680 s, then on for 60 s. Boarding starts at 15 min, as in
                // the numbered-group block.
                sim.Step(1680d);
                sim.Beacon = true;
                sim.Step(60d);
                var tr = new FlightTracker(null, "EGKK", null, null, null, null, null);
                var start = sim.Out[0].T;
                o.Now = start;
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, sim.Out[0], start, null, null, FakeGate(true, true), false, null);
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                var calls = o.Log.Where(x => x.Item1.StartsWith("GATE ") && !x.Item1.StartsWith("GATE gen") && x.Item1 != "GATE stop").ToList();
                // Each NOVA-style call is reduced to a short kind name, so the order of all five
                // can be checked as one string.
                string kinds = string.Join(",", calls.Select(x =>
                    x.Item1.Contains("novagateassigned") ? "gate" :
                    x.Item1.Contains("novaboardingexplainer") ? "expl" :
                    x.Item1.Contains("novareadyforboarding") ? "prio" :
                    x.Item1.Contains("novainviteothers") ? "others" :
                    x.Item1.Contains("finalcall") ? "final" : "?"));
                Check(kinds == "gate,expl,prio,others,final", "NOVA gate calls (" + kinds + ")");
                Check(calls.Count > 0 && calls[0].Item1 == "GATE NVO+flight+1+1+0+4+to+ZGHA+novagateassigned", "NOVA gate assigned stitched (" + calls.FirstOrDefault().Item1 + ")");
                var explainer = calls.FirstOrDefault(x => x.Item1.Contains("explainer"));
                // The explainer comes 2 min before boarding starts, at 13 min, within 0.1 min.
                Check(explainer.Item1 != null && Math.Abs((explainer.Item2 - start).TotalMinutes - 13d) < 0.1, $"explainer 2 min before boarding ({(explainer.Item2 - start).TotalMinutes:0.0} min)");
                Check(calls.Any(x => x.Item1 == "GATE novainviteothers+NVO+flight+1+1+0+4+to+ZGHA+novageneralpassport"), "NOVA others stitched");
                // NOVA-style boarding uses priority and others calls in place of numbered groups.
                Check(!calls.Any(x => x.Item1.Contains("invitegroup")), "NOVA: no numbered groups");
            }

            // No destination clip, and gate calls on cargo and instant boarding.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var sim = new Fake();
                // 1020 s with the beacon off and no destination clip. Every flight call must then
                // be the single fallbackerror key, and at least two must play.
                sim.Step(1020d);
                var tr = new FlightTracker(null, "ZSSS", null, null, null, null, null);
                o.Now = sim.Out[0].T;
                cab.Begin(FakePack(), 180, "realistic", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, FakeGate(false, false), false, null);
                foreach (var sample in sim.Out)
                {
                    tr.Feed(sample);
                    o.Now = sample.T;
                    cab.Tick(sample, tr.S);
                }
                var calls = o.Log
                    .Where(x => x.Item1.StartsWith("GATE ") && !x.Item1.StartsWith("GATE gen") && x.Item1 != "GATE stop")
                    .Select(x => x.Item1)
                    .ToList();
                Check(calls.Count >= 2 && calls.All(x => x == "GATE fallbackerror"), "missing destination: fallbackerror (" + string.Join(" | ", calls) + ")");

                // The cargo pack and the instant-boarding CabinAudio are ticked side by side with
                // a null tracker state for the first 1200 samples. Neither may play a gate call at
                // any point.
                var cargoOut = new FakeOut();
                var cargo = new CabinAudio(cargoOut);
                var cargoPack = FakePack();
                cargoPack.Cargo = true;
                cargo.Begin(cargoPack, 180, "realistic", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, FakeGate(false, true), false, null);
                var instantOut = new FakeOut();
                var instant = new CabinAudio(instantOut);
                instant.Begin(FakePack(), 180, "instant", false, tr.S, sim.Out[0], sim.Out[0].T, null, null, FakeGate(false, true), false, null);
                foreach (var sample in sim.Out.Take(1200))
                {
                    instantOut.Now = sample.T;
                    cargoOut.Now = sample.T;
                    cargo.Tick(sample, null);
                    instant.Tick(sample, null);
                }
                Check(!cargoOut.Played.Any(x => x.StartsWith("GATE")) && !instantOut.Played.Any(x => x.StartsWith("GATE")), "cargo and instant boarding: no gate calls");
            }

            // Jetway effect.
            {
                // Render takes samples, a sample rate and a distance setting (0, 50 and 100 here).
                // A 500 Hz tone against a 3 kHz tone at 50 shows the low-pass effect. The 3 kHz
                // tone at 0, 50 and 100 must lose at least 6 dB at each step further out.
                double low = Db(JetwayFx.Render(Tone(500d), 48000, 50));
                double high = Db(JetwayFx.Render(Tone(3000d), 48000, 50));
                double near = Db(JetwayFx.Render(Tone(3000d), 48000, 0));
                double far = Db(JetwayFx.Render(Tone(3000d), 48000, 100));
                sb.AppendLine($"Jetway effect: 500 Hz {low:0.0} dB, 3 kHz {high:0.0} dB (near {near:0.0}, far {far:0.0})");
                // Against the tone's unfiltered −13.5 dB, low > −30 allows at most about 16.5 dB
                // of loss in the speech band. The 3 kHz tone must sit more than 18 dB below the
                // 500 Hz one.
                Check(low > -30d && low - high > 18d, "jetway: speech band kept, highs muffled");
                Check(near > high + 6d && high > far + 6d, "jetway distance: near is brighter, far is more muffled");
                // At the default setting of 50, CutoffFor gives 1350 Hz, within 0.5.
                Check(Math.Abs(JetwayFx.CutoffFor(50) - 1350f) < 0.5, "jetway default = sample B (1350 Hz)");
                // A full-scale 400 Hz sine at the nearest setting: every output sample must be a
                // number with a magnitude of at most 0.96.
                float[] loud = JetwayFx.Render(Enumerable.Range(0, 48000).Select(i => (float)Math.Sin(2 * Math.PI * 400 * i / 48000d)).ToArray(), 48000, 0);
                Check(loud.All(v => !float.IsNaN(v) && Math.Abs(v) <= 0.96f), "jetway limiter holds");
            }

            // Gate clips are deleted at pushback, and nothing else is.
            {
                // A scratch folder under GatePack.GateDir. Mk writes a one-character file there
                // and returns its path, so each clip path points to a real file.
                string dir = Path.Combine(GatePack.GateDir, "selftest");
                string Mk(string name)
                {
                    string path = Path.Combine(dir, name);
                    File.WriteAllText(path, "x");
                    return path;
                }
                Directory.CreateDirectory(dir);
                var gate = new GatePack();
                gate.Airline = "AZD";
                gate.FlightDigits = "1";
                gate.Cargo = false;
                gate.AirlineClip = Mk("airline.mp3");
                gate.DestClip = Mk("dest.mp3");
                gate.Phrases["welcome"] = Mk("welcome.mp3");
                gate.Digits['1'] = Mk("1.mp3");
                string outside = Path.Combine(Path.GetTempPath(), "selvodor_gate_selftest.mp3");
                File.WriteAllText(outside, "x");
                // AllFiles must yield exactly the four clips set here: airline, destination, one
                // phrase and one digit. The temp-folder file is passed to DeleteLater as well, and
                // must survive because it lies outside GateDir.
                var files = gate.AllFiles.ToList();
                GatePack.DeleteLater(files.Append(outside));
                // DeleteLater may finish after it returns, so the test polls up to 30 × 100 ms = 3
                // s for the files to disappear.
                for (int tries = 0; tries < 30 && files.Any(File.Exists); tries++)
                    Thread.Sleep(100);
                Check(files.Count == 4 && !files.Any(File.Exists), "pushback: the flight's gate clips are deleted");
                Check(File.Exists(outside), "files outside the gate clip folder are never deleted");
                // Cleanup failures are ignored so they cannot fail the self-test.
                try
                {
                    File.Delete(outside);
                    Directory.Delete(dir, true);
                }
                catch
                {
                }
            }

            // Cargo loading and the loadmaster call.
            {
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                int calls = 0;
                DateTime callAt = default;
                // LoadmasterCall counts its calls and notes o.Now at each one, for the timing
                // check.
                cab.LoadmasterCall = () =>
                {
                    calls++;
                    callAt = o.Now;
                };
                var tr = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.01, flown.Out.Last().Lon, "EGKK", 51.15, -0.18);
                var parked = flown.Out[0].Clone();
                parked.Beacon = false;
                o.Now = parked.T;
                // 0 passengers, with the true flag after GatePack.Empty turning on cargo loading.
                // Loading starts in Begin, with 25 min on the realistic setting.
                cab.Begin(FakePack(), 0, "realistic", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, true, null);
                Check(cab.CargoLoading && cab.BoardingInProgress && !cab.PreBoarding && cab.Status == "Loading cargo: 25 min left", "cargo loading starts at Start flight (" + cab.Status + ")");
                // 27 min of parked samples 0.5 s apart with the beacon off throughout, so only the
                // 25-minute timer can end loading.
                for (DateTime now = parked.T, end = parked.T.AddMinutes(27d); now <= end; now = now.AddSeconds(0.5))
                {
                    var sample = parked.Clone();
                    sample.T = now;
                    o.Now = now;
                    cab.Tick(sample, tr.S);
                }
                Check(calls == 1 && Math.Abs((callAt - parked.T).TotalMinutes - 25d) < 0.05, $"loadmaster call once, after 25 min ({calls}x at {(callAt - parked.T).TotalMinutes:0.0} min)");
                Check(!o.Played.Any(x => x.StartsWith("AMB") || x == "PA s1" || x == "PA s2"), "no boarding PA or passenger sounds on a freighter (" + string.Join(",", o.Played) + ")");
                // The doors-closed PA s3 follows the end of loading, as on a passenger flight.
                Check(o.Played.Contains("PA s3"), "doors-closed PA 30 s after the cargo's loaded");

                var beaconOut = new FakeOut();
                var beaconCab = new CabinAudio(beaconOut);
                int calls2 = 0;
                beaconCab.LoadmasterCall = () => calls2++;
                beaconOut.Now = parked.T;
                beaconCab.Begin(FakePack(), 0, "realistic", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, true, null);
                // One plain tick at 1 s, then the beacon at 2 s. Loading must end there without
                // the loadmaster call.
                var oneSecond = parked.Clone();
                oneSecond.T = parked.T.AddSeconds(1d);
                beaconOut.Now = oneSecond.T;
                beaconCab.Tick(oneSecond, tr.S);
                var beaconOn = parked.Clone();
                beaconOn.T = parked.T.AddSeconds(2d);
                beaconOn.Beacon = true;
                beaconOut.Now = beaconOn.T;
                beaconCab.Tick(beaconOn, tr.S);
                Check(calls2 == 0 && !beaconCab.BoardingInProgress, "beacon on before the cargo's loaded: loading ends, no loadmaster call");

                var fastOut = new FakeOut();
                var fast = new CabinAudio(fastOut);
                int calls3 = 0;
                fast.LoadmasterCall = () => calls3++;
                fastOut.Now = parked.T;
                fast.Begin(FakePack(), 0, "fast", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, true, null);
                // The fast setting shortens cargo loading to 9 minutes.
                Check(fast.Status == "Loading cargo: 9 min left", "fast cargo loading (" + fast.Status + ")");
                fast.FinishBoardingNow();
                Check(calls3 == 1 && !fast.BoardingInProgress, "Finish loading now: loadmaster call straight away");
                // The lowercase code passes, so membership ignores case.
                Check(CabinAudio.CargoLoadAirlines.Contains("EFC") && CabinAudio.CargoLoadAirlines.Contains("shc") && !CabinAudio.CargoLoadAirlines.Contains("EFY"), "cargo loading only for EFC and SHC");
            }

            // Approach types and altitudes from CIFP data.
            {
                // Only APPCH rows count. Runway 27 has I27, L27 and R27, and the ILS wins over
                // both the LOC and the RNAV. A letter after the runway is dropped, so L18RZ gives
                // 18R, and D13R counts as VOR. VDM-A names no runway and adds nothing, leaving
                // four runways.
                var approaches = SimApproaches.ParseCifp(new[]
                {
                    "SID:010,5,DEPRT,RW27,...",
                    "APPCH:010,A,I27,CREDY,K2,P,C,E  A,,,IF,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,;",
                    "APPCH:020,I,I27,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,;",
                    "APPCH:010,R,L27,,,,,,;",
                    "APPCH:010,R,R27,,,,,,;",
                    "APPCH:010,R,R09,,,,,,;",
                    "APPCH:010,R,L18RZ,,,,,,;",
                    "APPCH:010,R,VDM-A,,,,,,;",
                    "APPCH:010,R,D13R,,,,,,;",
                });
                Check(approaches.TryGetValue("27", out var runway27) && runway27 == "ILS", "approaches: runway 27 has an ILS (beats its LOC and RNAV)");
                Check(approaches.TryGetValue("09", out var runway09) && runway09 == "RNAV", "approaches: runway 09 RNAV only");
                Check(approaches.TryGetValue("18R", out var runway18R) && runway18R == "LOC", "approaches: 'L18RZ' is a localiser to 18R");
                Check(approaches.TryGetValue("13R", out var runway13R) && runway13R == "VOR", "approaches: 'D13R' is a VOR/DME approach to 13R");
                Check(approaches.Count == 4, $"approaches: circling-only and SIDs left out ({approaches.Count} runways)");

                // When a runway has an ILS, altitudes come from its rows, so R27's FL030 is
                // ignored for 27. faf comes from the FAF27 row (02500) and if from the CI27 row
                // (03000). nm is the runway row's distance field read in tenths: 0074 → 7.4 and
                // 0051 → 5.1. R09 has no intermediate fix row, so it gets no if key.
                var alts = SimApproaches.ParseCifpAlts(new[]
                {
                    "APPCH:010,A,I27,,CREDY,,,,E  A,,,TF,,,,,,,,,,,,05000,,,,,,,,,,,,,,;",
                    "APPCH:020,I,I27,,CI27,,,,E  I,,,TF,,,,,,,,,,,,03000,,,,,,,,,,,,,,;",
                    "APPCH:030,I,I27,,FAF27,,,,E  F,,,TF,,,,,,,,,,0060,,02500,,,,,,,,,,,,,,;",
                    "APPCH:040,I,I27,,RW27,,,,GY M,,,TF,,,,,,,,,,0074,,,,,,,,,,,,,,,,;",
                    "APPCH:050,I,I27,,,,,,,,,TF,,,,,,,,,,0100,,04000,,,,,,,,,,,,,,;",
                    "APPCH:010,R,R27,,FF27,,,,E  F,,,TF,,,,,,,,,,0040,,FL030,,,,,,,,,,,,,,;",
                    "APPCH:010,R,R09,,FF09,,,,E  F,,,TF,,,,,,,,,,0040,,01800,,,,,,,,,,,,,,;",
                    "APPCH:020,R,R09,,RW09,,,,GY M,,,TF,,,,,,,,,,0051,,,,,,,,,,,,,,,,;",
                });
                Check(alts.TryGetValue("27", out var alt27) && (int)alt27["faf"] == 2500 && (int)alt27["if"] == 3000 && (double)alt27["nm"] == 7.4,
                    "approach altitudes: ILS 27 final approach fix 2,500 ft, 7.4 nm out, intermediate fix 3,000 ft (not the RNAV's)");
                Check(alts.TryGetValue("09", out var alt09) && (int)alt09["faf"] == 1800 && (double)alt09["nm"] == 5.1 && !alt09.ContainsKey("if"),
                    "approach altitudes: RNAV 09 final approach fix 1,800 ft, 5.1 nm out");
                // The many 27 and 09 rows must still give one entry per runway.
                Check(alts.Count == 2, $"approach altitudes: one entry per runway ({alts.Count})");
            }

            // Boarding synced to GSX.
            {
                var tr = new FlightTracker(null, "EGLL", null, null, null, null, null);
                var sim = new Fake();
                sim.Step(1d);
                var first = sim.Out[0].Clone();
                first.Beacon = false;
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                int manifests = 0;
                // ManifestCall only counts here, for the final check.
                cab.ManifestCall = _ => manifests++;
                var gsx = new GsxState(true, 1, 1, 150, 0, 0, 0d, 0d, 1, DateTime.UtcNow);
                // GsxForTest makes CabinAudio read the local gsx. Each stage swaps gsx for a
                // changed copy made with `with`. The finally clears the hook so no later block
                // sees this fake state.
                CabinAudio.GsxForTest = () => gsx;
                try
                {
                    o.Now = first.T;
                    cab.Begin(FakePack(), 150, "realistic", false, tr.S, first, first.T, 83, 83, GatePack.Empty, false, null);
                    DateTime now = first.T;
                    // Run advances the shared now in 0.5 s ticks, picking up where the previous
                    // call stopped.
                    void Run(double seconds)
                    {
                        var end = now.AddSeconds(seconds);
                        for (; now < end; now = now.AddSeconds(0.5))
                        {
                            var sample = first.Clone();
                            sample.T = now;
                            o.Now = now;
                            cab.Tick(sample, tr.S);
                        }
                    }

                    // 20 min is past the 15-minute countdown, yet while the GsxState is not
                    // boarding the countdown must keep waiting.
                    Run(1200d);
                    Check(cab.PreBoarding && cab.Status == "Boarding: waiting for GSX" && !o.Played.Contains("PA s1"), "GSX: the countdown waits for GSX (" + cab.Status + ")");
                    // As the checks read it, Boarding 4 is requested but not yet started, 5 starts
                    // boarding and 6 finishes it. Boarded is the count shown in the status.
                    gsx = gsx with { Boarding = 4 };
                    Run(60d);
                    Check(cab.PreBoarding, "GSX: boarding requested (stairs/jetway still coming) isn't boarding yet");
                    gsx = gsx with { Boarding = 5, Boarded = 0 };
                    Run(2d);
                    Check(cab.BoardingInProgress && o.Played.Contains("PA s1"), "GSX: boarding starts when GSX starts boarding");
                    gsx = gsx with { Boarded = 60 };
                    Run(2d);
                    Check(cab.Status == "Boarding with GSX: 60 of 150 on board", "GSX: status follows GSX's count (" + cab.Status + ")");
                    gsx = gsx with { Boarded = 150 };
                    // 30 min with all 150 on board is far longer than the 600 s that the own timer
                    // would give 150 passengers, and boarding must still not complete before state
                    // 6.
                    Run(1800d);
                    Check(cab.BoardingInProgress && !o.Played.Contains("PA s2"), "GSX: boarding isn't complete until GSX says so (not on our timer)");
                    gsx = gsx with { Boarding = 6 };
                    Run(2d);
                    Check(!cab.BoardingInProgress && o.Played.Contains("PA s2") && manifests == 1, "GSX: boarding complete (and the manifest) when GSX finishes");
                }
                finally
                {
                    CabinAudio.GsxForTest = null;
                }

                var syncOffOut = new FakeOut();
                var syncOff = new CabinAudio(syncOffOut);
                // With GsxSync off, the same non-boarding GsxState must be ignored, and 16 min
                // passes the 15-minute countdown. The setting is global, so its old value is saved
                // and restored in finally.
                CabinAudio.GsxForTest = () => new GsxState(true, 1, 1, 150, 0, 0, 0d, 0d, 1, DateTime.UtcNow);
                bool wasSync = Settings.Current.GsxSync;
                Settings.Current.GsxSync = false;
                try
                {
                    syncOffOut.Now = first.T;
                    syncOff.Begin(FakePack(), 150, "realistic", false, tr.S, first, first.T, 83, 83, GatePack.Empty, false, null);
                    for (DateTime now = first.T; now <= first.T.AddMinutes(16d); now = now.AddSeconds(0.5))
                    {
                        var sample = first.Clone();
                        sample.T = now;
                        syncOffOut.Now = now;
                        syncOff.Tick(sample, tr.S);
                    }
                    Check(syncOff.BoardingInProgress, "GSX sync off: boarding starts on the countdown as before");
                }
                finally
                {
                    CabinAudio.GsxForTest = null;
                    Settings.Current.GsxSync = wasSync;
                }
            }

            // Passenger manifest call.
            {
                var tr = new FlightTracker(null, "EGLL", flown.Out.Last().Lat + 0.01, flown.Out.Last().Lon, "EGKK", 51.15, -0.18);
                var parked = flown.Out[0].Clone();
                parked.Beacon = false;
                var o = new FakeOut();
                var cab = new CabinAudio(o);
                var calls = new List<(int, DateTime)>();
                // ManifestCall records the passenger count and the time of each call.
                cab.ManifestCall = pax => calls.Add((pax, o.Now));
                o.Now = parked.T;
                cab.Begin(FakePack(), 150, "realistic", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, false, null);
                cab.BoardNow();
                DateTime completeAt = default;
                // Boarding 150 passengers takes 600 s, so completion falls inside the 12-minute
                // run. The call must land within one 0.5 s tick of PA s2 being seen.
                for (DateTime now = parked.T; now <= parked.T.AddMinutes(12d); now = now.AddSeconds(0.5))
                {
                    var sample = parked.Clone();
                    sample.T = now;
                    o.Now = now;
                    cab.Tick(sample, tr.S);
                    if (completeAt == default && o.Played.Contains("PA s2"))
                        completeAt = now;
                }
                Check(calls.Count == 1 && calls[0].Item1 == 150, $"manifest call once with the passenger count ({calls.Count}x)");
                Check(completeAt != default && calls.Count == 1 && Math.Abs((calls[0].Item2 - completeAt).TotalSeconds) < 0.6,
                    $"manifest call as soon as boarding completes, over the boarding-complete PA ({(calls.Count != 1 ? -1d : (calls[0].Item2 - completeAt).TotalSeconds):0.0} s after it)");

                var instantOut = new FakeOut();
                var instant = new CabinAudio(instantOut);
                int n2 = 0;
                instant.ManifestCall = _ => n2++;
                instantOut.Now = parked.T;
                // Instant boarding completes inside Begin, so the manifest call has to fire there,
                // with no Tick at all.
                instant.Begin(FakePack(), 150, "instant", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, false, null);
                Check(n2 == 1, "instant boarding: manifest call straight away");

                var cargoOut = new FakeOut();
                var cargo = new CabinAudio(cargoOut);
                int n3 = 0;
                cargo.ManifestCall = _ => n3++;
                cargo.LoadmasterCall = () => { };
                cargoOut.Now = parked.T;
                // Cargo flag on with 0 passengers: finishing loading must not produce a passenger
                // manifest.
                cargo.Begin(FakePack(), 0, "realistic", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, true, null);
                cargo.FinishBoardingNow();
                Check(n3 == 0, "no passenger manifest on a cargo flight");

                var resumedOut = new FakeOut();
                var resumed = new CabinAudio(resumedOut);
                int n4 = 0;
                resumed.ManifestCall = _ => n4++;
                resumedOut.Now = parked.T;
                // Resumed with a start 40 min before now, boarding counts as already done, so two
                // minutes of ticks must bring no manifest call.
                resumed.Begin(FakePack(), 150, "realistic", true, tr.S, parked, parked.T.AddMinutes(-40d), 83, 83, GatePack.Empty, false, null);
                for (DateTime now = parked.T; now <= parked.T.AddMinutes(2d); now = now.AddSeconds(0.5))
                {
                    var sample = parked.Clone();
                    sample.T = now;
                    resumedOut.Now = now;
                    resumed.Tick(sample, tr.S);
                }
                Check(n4 == 0, "resumed after boarding: no manifest call again");

                var o5 = new FakeOut();
                var beaconCab = new CabinAudio(o5);
                var calls5 = new List<DateTime>();
                beaconCab.ManifestCall = _ => calls5.Add(o5.Now);
                o5.Now = parked.T;
                beaconCab.Begin(FakePack(), 150, "realistic", false, tr.S, parked, parked.T, 83, 83, GatePack.Empty, false, null);
                beaconCab.BoardNow();
                DateTime completeAt5 = default;
                DateTime safetyAt = default;
                for (DateTime now = parked.T; now <= parked.T.AddMinutes(13d); now = now.AddSeconds(0.5))
                {
                    var sample = parked.Clone();
                    sample.T = now;
                    o5.Now = now;
                    // The beacon comes on 5 s after PA s2 is first seen. The manifest must still
                    // fire once, on the completion tick, and the safety demo must follow within 10
                    // s.
                    sample.Beacon = completeAt5 != default && now >= completeAt5.AddSeconds(5d);
                    beaconCab.Tick(sample, tr.S);
                    if (completeAt5 == default && o5.Played.Contains("PA s2"))
                        completeAt5 = now;
                    if (safetyAt == default && o5.Played.Contains("PA s3"))
                        safetyAt = now;
                }
                Check(calls5.Count == 1 && completeAt5 != default && safetyAt != default && calls5[0] == completeAt5 && safetyAt > completeAt5 && (safetyAt - completeAt5).TotalSeconds < 10d,
                    $"beacon during 'Boarding complete': manifest once at boarding complete, before the safety demo ({calls5.Count}x)");
            }

            // Infants on the manifest.
            {
                int withInfants = 0, fewest = 9, most = -1;
                // Infants depends on the seed alone. Over seeds 1 to 4000, between 2650 and 2950
                // flights (66 % to 74 %) must have infants, from 1 to 5 of them.
                for (int seed = 1; seed <= 4000; seed++)
                {
                    int infants = ManifestPopup.Infants(seed);
                    if (infants > 0)
                    {
                        withInfants++;
                        fewest = Math.Min(fewest, infants);
                        most = Math.Max(most, infants);
                    }
                }
                // Dividing by 40 turns the count out of 4000 into a percentage for the message.
                Check(withInfants > 2650 && withInfants < 2950 && fewest == 1 && most == 5 && ManifestPopup.Infants(123) == ManifestPopup.Infants(123),
                    $"infants: about 7 flights in 10, 1 to 5, the same every time ({withInfants / 40d:0.0}%, {fewest}-{most})");
            }

            Check(ManifestPopup.Text(150, 4) == "On this flight: 150 + 4 PAX", "manifest text");

            // With WetLease set, the intro opens with the airline clip in place of welcome and
            // still ends with remainseated. Group 1 drops the priority line but keeps
            // passandpassport.
            var wetLease = FakeGate(false, true);
            wetLease.WetLease = true;
            wetLease.AirlineClip = "AFR";
            wetLease.FlightDigits = "1234";
            var wetIntro = wetLease.Intro();
            Check(wetIntro.Count > 0 && wetIntro[0] == "AFR" && !wetIntro.Contains("welcome") && wetIntro.Last() == "remainseated", "wet lease intro: AFR flight 1234 to ... remain seated (" + string.Join(" ", wetIntro) + ")");
            var wetGroup1 = wetLease.Group(1);
            Check(!wetGroup1.Contains("group1priority") && wetGroup1.Contains("passandpassport"), "wet lease group 1: no priority line, passports yes (" + string.Join(" ", wetGroup1) + ")");
            var normal = FakeGate(false, true);
            Check(normal.Intro()[0] == "welcome" && normal.Group(1).Contains("group1priority"), "normal flights keep the welcome and priority line");
            // Realistic boarding is 4 s per passenger (180 → 720 s, 500 → 2000 s), with a floor of
            // 180 s, since 10 passengers would otherwise give 40 s. Fast gives 240 s for 180
            // passengers, and instant gives zero.
            Check(Near(CabinAudio.BoardingSeconds(180, "realistic"), 720d)
                && Near(CabinAudio.BoardingSeconds(500, "realistic"), 2000d)
                && Near(CabinAudio.BoardingSeconds(180, "fast"), 240d)
                && Near(CabinAudio.BoardingSeconds(10, "realistic"), 180d)
                && CabinAudio.BoardingSeconds(180, "instant") == 0d, "boarding times");
            // Deboarding is 2.4 s per passenger (180 / 25 a minute = 432 s), with a floor of 120
            // s, since 20 passengers would otherwise give 48 s.
            Check(Near(CabinAudio.DeboardingSeconds(180, "realistic"), 432d) && Near(CabinAudio.DeboardingSeconds(20, "realistic"), 120d), "deboarding times");
        }
    }
}
