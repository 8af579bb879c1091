using System;
using System.Collections.Generic;
using System.Linq;
using WelneRix.Sim;

namespace WelneRix.Live
{
    // Laydown of where the live traffic stops around an airport. Pilots snap to a database stand within SnapM of
    // their reported position and keep it; AI aircraft then fill the remaining suitable stands in a deterministic
    // order, while ~25 % of the usable stands stay free so arriving planes land into empty stands. Up to MaxAi AI
    // parkers per load.
    public static class ParkedLayout
    {
        public const double SnapM = 30.0;      // 30 m
        public const int MaxAi = 40;
        public const double KeepFreeShare = 0.25;   // 25 % of the usable stands stay free

        public record PilotParked(string Reg, string Type, string Airline, double Lat, double Lon,
                                  double? Hdg, double? AltFt);
        public record AiIdle(string Reg, string Type, string Airline, bool Cargo);

        // Normalise a stand name for matching (strip spaces, uppercase).
        public static string Key(string stand) => (stand ?? "").Replace(" ", "").ToUpperInvariant();

        public static List<ParkedPlacement> Place(string airport, List<ParkingSpot> spots,
            IEnumerable<PilotParked> pilot, IEnumerable<AiIdle> ai,
            IEnumerable<string> blockedStands, double elevFt)
        {
            var placed = new List<ParkedPlacement>();
            // Blocked stands stay in this list, so they still count toward the free share and the
            // cap.
            var usable = (spots ?? new List<ParkingSpot>()).Where(s => s.HasPosition && s.Kind != "ga" && !string.IsNullOrWhiteSpace(s.Name)).ToList();
            if (usable.Count == 0) return placed;                         // a stand-less airport — nothing here spawns
            var used = new HashSet<ParkingSpot>();
            // Keys are normalised so blocked names match regardless of spacing or case.
            var blocked = new HashSet<string>((blockedStands ?? Enumerable.Empty<string>()).Select(Key));

            // 1) Pilots first — they take the nearest database stand. A plane too far from any stand, or whose
            //    nearest stand is already taken, is left out.
            foreach (var p in pilot ?? Enumerable.Empty<PilotParked>())                          // deterministic register order
            {
                var nearest = usable.Select(s => (s, m: DistM(p.Lat, p.Lon, s.Lat, s.Lon)))
                                    .OrderBy(x => x.m).FirstOrDefault();
                // A pilot whose nearest stand is already held is dropped rather than moved to the
                // next-nearest stand.
                if (nearest.s == null || nearest.m > SnapM || used.Contains(nearest.s)) continue;
                used.Add(nearest.s);
                placed.Add(new ParkedPlacement { Reg = p.Reg, Type = p.Type, Airline = p.Airline, Airport = airport,
                    Stand = nearest.s.Name, FromPilot = true,
                    Lat = nearest.s.Lat, Lon = nearest.s.Lon, Hdg = double.IsNaN(nearest.s.Hdg) ? (p.Hdg ?? 0.0) : nearest.s.Hdg, AltFt = p.AltFt ?? elevFt });
            }

            // 2) AI — pilot-owned stands are already taken, blocked stands are skipped, and ~25 % of the usable
            //    stands are held free; the cap is MaxAi.
            var keepFree = (int)Math.Ceiling(usable.Count * KeepFreeShare);
            // Pilots count against the cap, so the result can be zero or negative and then no AI
            // is placed. Example: 10 usable stands keep ceil(2.5) = 3 free, and 2 pilots leave
            // min(40, 10 - 3 - 2) = 5 AI.
            int aiCap = Math.Min(MaxAi, usable.Count - keepFree - used.Count);
            int made = 0;
            foreach (var a in ai ?? Enumerable.Empty<AiIdle>())                  // deterministic register order
            {
                if (made >= aiCap) break;
                var seed = Hash(a.Reg);
                var pick = usable.Where(s => !used.Contains(s) && !blocked.Contains(Key(s.Name)) && StandFinder.Fits(s, a.Type))
                                 .OrderBy(s => Rank(s, a.Cargo)).ThenBy(s => Mix(seed, s.Name)).FirstOrDefault();
                // An aircraft with no fitting stand is skipped without using up the cap, so a
                // later, smaller type can still fill a stand.
                if (pick == null) continue;
                used.Add(pick);
                made++;
                placed.Add(new ParkedPlacement { Reg = a.Reg, Type = a.Type, Airline = a.Airline, Airport = airport,
                    Stand = pick.Name, FromPilot = false,
                    Lat = pick.Lat, Lon = pick.Lon, Hdg = double.IsNaN(pick.Hdg) ? 0.0 : pick.Hdg, AltFt = elevFt });
            }
            return placed;
        }

        // A cargo AI prefers a named cargo ramp, then any open ramp; a pax AI prefers a gate, then a ramp; a pax AI
        // finding only a cargo ramp takes it rather than nothing. Lower = better.
        private static int Rank(ParkingSpot s, bool cargo)
        {
            if (cargo) return s.Kind == "cargo" ? 0 : s.Kind == "ramp" ? 1 : 2;
            return s.Kind == "gate" ? 0 : s.Kind == "ramp" ? 1 : 3;
        }

        // FNV-1a over a register — a deterministic scatter that doesn't depend on any RNG state.
        public static uint Hash(string s)
        {
            uint h = 2166136261;
            foreach (var ch in (s ?? "").ToUpperInvariant()) { h ^= ch; h *= 16777619; }
            return h;
        }
        private static uint Mix(uint seed, string name)
        {
            uint h = seed;
            // Name is non-blank here because the usable filter drops blank names.
            foreach (var ch in name.ToUpperInvariant()) { h ^= ch; h *= 16777619; }
            h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12;   // murmur-style finaliser
            return h;
        }

        /// <summary>
        /// 1852 m per nautical mile.
        /// </summary>
        public static double DistM(double la1, double lo1, double la2, double lo2) =>
            TrafficStore.NmBetween(la1, lo1, la2, lo2) * 1852.0;
    }
}
