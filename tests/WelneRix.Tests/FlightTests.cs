using System.Text.Json;
using WelneRix.Core;
using WelneRix.Flight;
using WelneRix.Sim;
using Xunit;

namespace WelneRix.Tests;

/// <summary>The tracker's rules, fed with SimData the way SimManager feeds it.</summary>
public class FlightTrackerTests
{
    /// <summary>A scripted aircraft: each Step adds one sample a second, moving it along its heading.</summary>
    class Ac
    {
        public SimData D = new() { T = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc), Lat = 51.47, Lon = -0.45, AltFt = 83,
            OnGround = true, ParkingBrake = true, FuelKg = 9000, AircraftTitle = "Test A320" };
        public readonly List<SimData> Out = [];
        public Ac Step(int secs)
        {
            for (int i = 0; i < secs; i++)
            {
                D.T = D.T.AddSeconds(1);
                D.Lat += D.GsKt / 3600 / 60 * D.SimRate;
                if (!D.OnGround) { D.AltFt += D.VsFpm / 60 * D.SimRate; D.AglFt = D.AltFt - 83; }
                if (D.EnginesRunning > 0) D.FuelKg -= D.OnGround ? 0.2 : 1;
                Out.Add(D.Clone());
                D.TouchdownVsFpm = null;
            }
            return this;
        }
        public Ac Set(Action<SimData> a) { a(D); return this; }
        /// <summary>Pushed back, taxied, took off and climbed to about 20000 ft.</summary>
        public Ac Airborne() => Set(d => { d.ParkingBrake = false; d.Beacon = true; d.EnginesRunning = 2; d.GsKt = 12; }).Step(60)
            .Set(d => { d.GsKt = d.IasKt = 150; }).Step(20)
            .Set(d => { d.OnGround = false; d.VsFpm = 2000; d.GsKt = 280; }).Step(600);
    }

    static FlightTracker Feed(Ac a, double? destLat = null)
    {
        var tr = new FlightTracker(null, "EGLL", destLat, -0.45);
        foreach (var d in a.Out) tr.Feed(d);
        return tr;
    }

    [Fact]
    public void PhasesLandingAndPirep()
    {
        var a = new Ac().Step(10).Airborne()
            .Set(d => d.VsFpm = 0).Step(120)
            .Set(d => { d.VsFpm = -1500; d.GsKt = 250; }).Step(700)
            .Set(d => { d.VsFpm = -700; d.GsKt = 140; });
        // Down to the runway, touchdown at -150 fpm and 1.3 G, one short bounce, taxi in, park and shut down.
        while (a.D.AltFt > 90) a.Step(1);
        a.Set(d => { d.OnGround = true; d.AltFt = 83; d.AglFt = 0; d.VsFpm = 0; d.TouchdownVsFpm = -150; d.GForce = 1.3; }).Step(1)
            .Set(d => { d.GForce = 1; d.OnGround = false; d.AltFt = 88; }).Step(1).Set(d => { d.OnGround = true; d.AltFt = 83; d.AglFt = 0; }).Step(2)
            .Set(d => d.GsKt = d.IasKt = 20).Step(60).Set(d => { d.GsKt = 0; d.ParkingBrake = true; }).Step(10)
            .Set(d => { d.EnginesRunning = 0; d.Beacon = false; }).Step(10);
        var phases = new List<Phase>();
        var tr = new FlightTracker(null, "EGLL", a.D.Lat + 0.01, -0.45);
        tr.PhaseChanged += phases.Add;
        foreach (var d in a.Out) tr.Feed(d);

        Assert.Equal([Phase.TaxiOut, Phase.TakeoffRoll, Phase.Climb, Phase.Cruise, Phase.Descent, Phase.Approach,
            Phase.Landed, Phase.TaxiIn, Phase.OnBlock], phases);
        Assert.Equal(-150, tr.S.LandingRateFpm);
        Assert.Equal(1.3, tr.S.LandingG!.Value, 2);
        Assert.Equal(1, tr.S.Bounces);
        Assert.True(tr.AutoFileReady);
        Assert.Equal(a.D.Lat, tr.S.ParkLat!.Value, 6);
        var pirep = JsonSerializer.Serialize(tr.BuildPirep("xplane"), Api.Json);
        Assert.Contains("\"parked\":{\"lat\":", pirep);
        Assert.Contains("\"arrival_icao\":\"EGLL\"", pirep);
        var seqs = tr.PendingSnapshot(5000).Select(p => p.Seq).ToList();
        Assert.Equal(seqs.Count, seqs.Distinct().Count());

        // Parked far from the destination: no auto-file and no parked spot.
        var away = Feed(a, 10);
        Assert.True(away.ReadyToFile && !away.AutoFileReady);
        Assert.DoesNotContain("\"parked\":{", JsonSerializer.Serialize(away.BuildPirep("xplane"), Api.Json));
    }

    [Fact]
    public void Flags()
    {
        // Thirty seconds level at about 20000 ft, then a minute with the cheat on.
        static List<string> Fly(Action<SimData>? cheat)
        {
            var a = new Ac().Airborne().Set(d => d.VsFpm = 0).Step(30);
            if (cheat != null) a.Set(cheat);
            return Feed(a.Step(60)).FlagsSnapshot();
        }
        Assert.Empty(Fly(null));
        Assert.Contains("slew mode used", Fly(d => d.Slew = true));
        Assert.Contains(Fly(d => d.Lat += 2), f => f.StartsWith("position jumped"));
        Assert.Contains(Fly(d => d.FuelKg += 2000), f => f.StartsWith("fuel added in flight"));
        Assert.Contains(Fly(d => d.SimRate = 4), f => f.StartsWith("sim rate up to x4"));
    }
}
