/*
 * Runs the air traffic control self-checks and defines the test doubles that other self-test parts
 * use: a cabin voice that records what it was asked to say or show, a scripted aircraft that
 * produces sim frames, and an audio output that only logs. AtcTests turns the normally unavailable
 * client on for one test instance and drives it through a fixed order: connect, tick, take relay
 * messages, dispute, switch off. Global state it touches (availability, COM2 setting, radio state)
 * is restored in finally blocks so later checks start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WelneRix.Audio;
using WelneRix.Core;
using WelneRix.Live;
using WelneRix.Sim;

namespace WelneRix.Flight;

/// <summary>
/// Self-test checks. Air traffic control: the line protocol in both directions, the off switch,
/// the second radio, the filed route and the radio frame. And the test doubles the cabin checks use.
/// </summary>
public static partial class SelfTest
{
    private static void AtcTests(Action<bool, string> Check)
    {
        // Radios that report two decimals are expected to come back as the 8.33 channel: 118.52
        // becomes "118.525". Values already at three decimals stay unchanged, and 118.5 is padded
        // to "118.500".
        Check(AtcClient.FreqText(118.52) == "118.525" && AtcClient.FreqText(132.535) == "132.535" && AtcClient.FreqText(118.5) == "118.500",
            "ATC: COM1 frequencies (two-decimal radios, 8.33 channels)");
        Check(AtcClient.Stage("TaxiIn") == "taxi_in", "ATC: flight stage names");

        var s = new FlightSession
        {
            Route = new RouteInfo { Airline = "XXX", Dep = "EGLL", Arr = "LFPG", Callsign = "SHK482" },
            Ofp = new Ofp { Origin = "EGLL", Destination = "LFPG", AircraftIcao = "A320",
                            CruiseAltFt = 35000, Sid = "CPT3G", DepRunway = "27R", Wake = "M" },
        };
        var d = new SimData { Lat = 51.47, Lon = -0.45, AltFt = 83, IndicatedAltFt = 80,
                              PressureAltFt = 300, Com1Mhz = 121.97, Squawk = 7000, OnGround = true };

        // Availability is global, so the old value is kept here and put back at the end.
        var wasOn = AtcClient.Available;
        Check(!wasOn, "ATC: switched off until a future update (nothing turns it on)");
        AtcClient.Available = true;

        // The session and sim data are read through delegates, so later edits to s and d are seen
        // by the client.
        var a = AtcClient.ForTest(() => s, () => d);
        try
        {
            // FSUIPC ships altimeters in metres on a metric-preference sim.
            var f = FsuipcConnector.AltimeterFeet(37000, 37010, out bool conv);
            // The test expects feet when the altimeter already agrees with the second reading
            // (37000 against 37010). It expects a metres conversion when the value only agrees
            // after multiplying, for example 11280 m × 3.28084 ≈ 37008 ft and 600 m ≈ 1968.5 ft.
            var m1 = !conv && f == 37000;
            var f2 = FsuipcConnector.AltimeterFeet(11280, 37005, out conv);
            var m2 = conv && Math.Abs(f2 - 37008) < 2;
            var f3 = FsuipcConnector.AltimeterFeet(600, 1900, out conv);
            var m3 = conv && Math.Abs(f3 - 1968.5) < 1;
            // A plain feet reading after a converted one must not convert again, so the choice is
            // made per call.
            var f4 = FsuipcConnector.AltimeterFeet(30000, 30020, out conv);
            var m4 = !conv && f4 == 30000;
            Check(m1 && m2 && m3 && m4, "ATC: altimeter in metres (metric sim) goes to ATC in feet, and follows a switch back");

            Check(!a.On && a.Sent.Count == 0, "ATC: off by default");
            a.SetOn(true);
            // The first message after switching on is expected to hold COM1 121.97 shown as
            // "121.975", the squawk, the pressure altitude (300) and the indicated altitude (80,
            // not AltFt 83), plus the SID from the plan.
            var first = JsonSerializer.Serialize(a.Sent.FirstOrDefault());
            Check(s.AtcOn && first.Contains("\"freq\":\"121.975\"") && first.Contains("\"sq\":\"7000\"") && first.Contains("\"palt\":300") && first.Contains("\"alt\":80") && first.Contains("CPT3G"),
                "ATC: on for the flight, sends COM1, altimeter, squawk and the plan");

            a.Tick();
            // Only the message sent on switch-on carries the "fp" plan. A later tick must not
            // carry it.
            Check(!JsonSerializer.Serialize(a.Sent[^1]).Contains("\"fp\""), "ATC: the flight plan isn't sent every second");

            // What comes in: the frequencies to tune and subtitles.
            a.Rx(@"{""t"":""atc_freqs"",""list"":[{""name"":""Heathrow Delivery"",""freq"":""121.975"",""role"":""DEL"",""real"":true,""active"":true}],""tune"":""121.975"",""tune_name"":""Heathrow Delivery""}");
            Check(a.Freqs.Count == 1 && a.TuneFreq == "121.975" && a.Freqs[0].Real, "ATC: frequencies to tune");
            a.Rx(@"{""t"":""atc_rx"",""from"":""Heathrow Delivery"",""text"":""Kocho 482, cleared to Paris"",""audio"":""""}");
            Check(a.Lines.Count == 1 && a.Lines[0].From == "Heathrow Delivery", "ATC: subtitles line");

            // The COM2 setting and radio state are global, and the inner finally restores both.
            bool wasCom2 = Settings.Current.AtcCom2;
            try
            {
                Settings.Current.AtcCom2 = true;
                SimExtras.Radio = new RadioState(121.97, 127.18, true, false, DateTime.UtcNow);
                a.Tick();
                Check(a.Com2 == "127.180" && JsonSerializer.Serialize(a.Sent[^1]).Contains("\"freq2\":\"127.180\""),
                    "ATC: listening on COM2 - sent as freq2");
                a.Rx(@"{""t"":""atc_rx"",""freq"":""127.180"",""from"":""Heathrow Information"",""text"":""This is Heathrow information Kilo"",""audio"":"""",""kind"":""atis""}");
                // A line received on the COM2 frequency gets " (COM2)" added to its sender.
                Check(a.Lines[^1].From == "Heathrow Information (COM2)", "ATC: an ATIS heard on COM2 is marked COM2");
                SimExtras.Radio = new RadioState(121.97, 121.97, true, false, DateTime.UtcNow);
                a.Tick();
                // A second radio tuned to COM1's frequency counts as no second radio, so Com2 is
                // empty.
                Check(a.Com2 == "", "ATC: COM2 on COM1's frequency isn't a second radio");
            }
            finally { Settings.Current.AtcCom2 = wasCom2; SimExtras.Radio = null; }

            a.Rx(@"{""t"":""atc_flag"",""id"":17,""text"":""Level bust""}");
            // The dispute is expected to name the last flag received (id 17), with the empty note
            // kept as "".
            a.Dispute("");
            Check(JsonSerializer.Serialize(a.Sent[^1]) == @"{""t"":""atc_dispute"",""flag"":17,""note"":""""}", "ATC: I'm doing this correctly");

            a.SetOn(false);
            Check(JsonSerializer.Serialize(a.Sent[^1]) == @"{""t"":""atc"",""on"":0}", "ATC: off tells the relay");

            s.Ofp.Fixes = new() { new() { Ident = "ZZOOO", Lat = 32.85, Lon = -116.7, SidStar = true }, new() { Ident = "MKGEE", Lat = 33.0, Lon = -116.2 } };
            s.Ofp.MagVar = 11.5;
            var fp = AtcClient.FlightPlan(s);
            var j = JsonSerializer.Serialize(fp);
            // A waypoint is sent as [ident, lat, lon, flag], with SidStar shown as 1. The magnetic
            // variation goes as "mv".
            Check(j.Contains("[\"ZZOOO\",32.85,-116.7,1]") && j.Contains("\"mv\":11.5"), "ATC: route waypoints in the plan: " + j);

            // The radio frame: 20 ms of a 500 Hz tone at 16 kHz through the packer.
            using (var audio = new AtcAudio())
            {
                // Holds 960 16-bit samples, low byte first, at 10000 peak, so the mic level check
                // has a clear signal.
                var pcm = new byte[1920];
                for (int i = 0; i < 960; i++)
                {
                    var sample = (short)(Math.Sin(i * 2 * Math.PI * 500 / 16000) * 10000);
                    pcm[i * 2] = (byte)(sample & 0xFF);
                    pcm[i * 2 + 1] = (byte)(sample >> 8);
                }
                var frame = audio.Pack(pcm, pcm.Length);
                Check(frame.Length == 1443 && frame[0] == 162 && (frame[1] << 8 | frame[2]) == 480 && audio.MicLevel > 0.25f,
                    "ATC: radio frame 8 + 16 kHz");
            }
        }
        finally
        {
            // Stopping the client and restoring availability run even when a check throws.
            a.Stop();
            AtcClient.Available = wasOn;
        }
    }

    /// <summary>The twentieth '|'-separated field of the given line of a text.</summary>
    internal static string Field19(string txt, int line) => txt.Split('\n')[line].Split('|')[19];

    /// <summary>
    /// A cabin voice for the tests: what the crew says and shows is recorded, the rest is answered with nothing.
    /// </summary>
    private static CabinAudio Crew(FakeOut o, List<string> said, List<CrewPrompt> shown,
                                    Func<bool>? busy = null) => new(o)
    {
        CrewSay = files => { said.Add(string.Join("+", files)); },
        CrewShow = p => shown.Add(p),
        CrewHide = () => { },
        CrewBusy = busy ?? (() => false),
        ManifestCall = _ => { },
    };

    /// <summary>
    /// A scripted aircraft: its state is set directly and each step records the sim frames it produces.
    /// </summary>
    private class Fake
    {
        /// <summary>
        /// Time starts at a fixed UTC instant and moves 0.25 s for every frame, paused or not.
        /// </summary>
        public DateTime T = new(2026, 10, 11, 8, 0, 0, DateTimeKind.Utc);
        public double Lat = 51.47, Lon = -0.4543, Alt = 83, Agl, Gs, Ias, Vs, Hdg = 90;
        public double Fuel = 9000, G = 1, Rate = 1;
        public bool Ground = true, Brake = true, Paused, Beacon, Door, TdRefined;
        public int Eng;
        public string Title = "Fenix A320 SelvoDor";
        public double? TdVs;

        /// <summary>Advances the aircraft in quarter-second frames, recording each one.</summary>
        public void Step(double secs)
        {
            // A partial last quarter still counts as a whole frame: Step(0.3) records two frames.
            for (double t = 0; t < secs; t += 0.25)
            {
                if (!Paused)
                {
                    // Ground speed in knots becomes nautical miles per frame, scaled by sim rate.
                    // At 240 kt and rate 1 that is 240 × 0.25 / 3600 ≈ 0.0167 nm. Dividing by 60
                    // turns it into degrees, because one nautical mile is one arcminute.
                    double nm = Gs * 0.25 / 3600 * Rate;
                    Lat += nm / 60 * Math.Cos(Hdg * Math.PI / 180);
                    // Longitude degrees shrink with latitude, so the east-west step is divided by
                    // cos(lat).
                    Lon += nm / 60 * Math.Sin(Hdg * Math.PI / 180) / Math.Cos(Lat * Math.PI / 180);
                    // Vertical speed in ft/min gives the climb per frame: 1200 fpm gives 5 ft. AGL
                    // is measured from the 83 ft start elevation and never goes below zero. On the
                    // ground altitude is held.
                    if (!Ground) { Alt += Vs / 60 * 0.25 * Rate; Agl = Math.Max(0, Alt - 83); }
                    // Fuel burns 0.1 kg/s on the ground and 0.7 kg/s in the air, times sim rate,
                    // and only with an engine running.
                    if (Eng > 0) Fuel -= (Ground ? 0.1 : 0.7) * 0.25 * Rate;
                }
                T = T.AddSeconds(0.25);
                Out.Add(new SimData { T = T, Lat = Lat, Lon = Lon, AltFt = Alt, AglFt = Agl, GsKt = Gs,
                    IasKt = Ias, VsFpm = Vs, Hdg = Hdg, OnGround = Ground, Paused = Paused,
                    ParkingBrake = Brake, EnginesRunning = Eng, FuelKg = Fuel, GForce = G, SimRate = Rate,
                    AircraftTitle = Title, TouchdownVsFpm = TdVs, TouchdownRefined = TdRefined, Beacon = Beacon, DoorOpen = Door });
                // Touchdown values are one-shot, so only the first frame after they are set
                // carries them.
                TdVs = null;
                TdRefined = false;
            }
        }

        public readonly List<SimData> Out = [];
    }

    /// <summary>An audio output that plays nothing and logs what would have played, and when.</summary>
    private class FakeOut : IAudioOut
    {
        /// <summary>
        /// Tests set Now by hand. Every "playing" check and logged time uses it.
        /// </summary>
        public DateTime Now;
        public DateTime PaEnd = DateTime.MinValue;
        public bool Amb;

        public readonly List<string> Played = [];

        // Every file that played, and when.
        public readonly List<(string What, DateTime At)> Log = [];
        public DateTime GateEnd = DateTime.MinValue;

        public void PlayPa(string file)
        {
            Played.Add("PA " + file);
            Log.Add(("PA " + file, Now));
            // Music is taken to last 1500 s and any other announcement 20 s, so PaPlaying is true
            // until then.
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
            // Stop is logged only if ambiance was playing, so repeated stops add nothing.
            if (Amb) { Played.Add("AMB stop"); Log.Add(("AMB stop", Now)); }
            Amb = false;
        }

        public bool AmbiancePlaying => Amb;

        public void PlayGate(IReadOnlyList<string> files)
        {
            var w = "GATE " + string.Join("+", files);
            Played.Add(w);
            Log.Add((w, Now));
            // A single file starting with "gen" is taken to last 60 s. Anything else lasts 15 s.
            GateEnd = Now.AddSeconds(files.Count == 1 && files[0].StartsWith("gen") ? 60 : 15);
        }

        public bool GatePlaying => Now < GateEnd;

        public void StopGate()
        {
            if (GatePlaying) { Played.Add("GATE stop"); Log.Add(("GATE stop", Now)); }
            GateEnd = DateTime.MinValue;
        }

        public void StopAll()
        {
            // Clears all three channels without logging a stop, unlike StopAmbiance and StopGate.
            PaEnd = DateTime.MinValue;
            Amb = false;
            GateEnd = DateTime.MinValue;
        }

        /// <summary>
        /// Pausing has no effect here.
        /// </summary>
        public void SetPaused(bool paused) { }
    }
}
