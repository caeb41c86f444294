/*
 * Picks the next curated boss from the world's global keys and finds places for boss gates.
 * CurrentBoss walks Bosses in fight order and returns the first one whose DefeatKey is absent.
 * Placement is split between the two sides: the game supplies a sampler and an acceptance test,
 * which SpotOk can serve as. PickSpots then draws from a seeded Random until it has enough spots
 * or the budget runs out. The constants also set the fight circle and the wipe delay that
 * ArenaFight reads.
 */
using System.Linq;

namespace Einherjar.Core
{
    // An XZ position as a struct: the placer does its search in this own shape.
    public struct XZ
    {
        public float X, Z;
        public XZ(float x, float z) { X = x; Z = z; }
        /// <summary>
        /// Flat distance that ignores height: (0,0) to (3,4) is 5.
        /// </summary>
        public float DistanceTo(XZ o) { var dx = X - o.X; var dz = Z - o.Z; return (float)System.Math.Sqrt(dx * dx + dz * dz); }
    }

    /// <summary>
    /// One curated boss: its prefab name, its world, and the global key set on death.
    /// </summary>
    public sealed class GateBoss
    {
        public string Id, Biome, DefeatKey;
        public int Entrances = 3;
    }

    /// <summary>
    /// Boss gates: ONE fight per boss, placed once per world on open ground.
    /// </summary>
    public static class BossGates
    {
        /// <summary>The curated bosses, in the order they are fought.</summary>
        public static System.Collections.Generic.IReadOnlyList<GateBoss> Bosses { get; } = new[]
        {
            new GateBoss { Id = "BarrowWarden", Biome = "Meadows", DefeatKey = "defeated_barrowwarden" },
        };

        /// <summary>The next boss in line: the first one nobody has put down yet;
        /// null once they are all dead.</summary>
        public static GateBoss CurrentBoss(System.Collections.Generic.ICollection<string> globalKeys)
        {
            // Both sides are lowercased so the match ignores case; a null list counts as empty.
            var keys = new System.Collections.Generic.HashSet<string>(
                (globalKeys ?? System.Array.Empty<string>()).Select(k => k.ToLowerInvariant()));
            // With the single entry here, this returns the BarrowWarden until
            // defeated_barrowwarden is present, then null.
            return Bosses.FirstOrDefault(b => !keys.Contains(b.DefeatKey.ToLowerInvariant()));
        }

        // --- Generation: pure. The game side supplies the scan and the encoding. ---

        /// <summary>Nearest settlement, metres.</summary>
        public const float MinFromBase = 300f;

        /// <summary>Spot to spot, metres.</summary>
        public const float MinBetween = 500f;

        /// <summary>
        /// MaxSlope is in degrees, and MinAboveWater is the required height above the water level.
        /// </summary>
        public const float MaxSlope = 15f, MinAboveWater = 1f;

        /// <summary>How far above the ground the arena is lifted.</summary>
        public const float ArenaLift = 5000f;

        /// <summary>The wire, measured from the SPAWN point, not the moving boss.</summary>
        public const float FightRadius = 30f;

        /// <summary>Seconds of an empty circle before the fight wipes.</summary>
        public const float WipeSeconds = 5f;

        /// <summary>A spot is OPEN GROUND: shallow, above the water, away from everything
        /// already chosen.</summary>
        public static bool SpotOk(XZ p, float slopeDeg, float height, float waterLevel,
                                  System.Collections.Generic.IEnumerable<XZ> keepAway,
                                  System.Collections.Generic.IEnumerable<XZ> otherGates)
        {
            // A slope of exactly 15 still passes.
            if (slopeDeg > MaxSlope) return false;
            // Water at 30 rejects height 30.5 and accepts 31.
            if (height < waterLevel + MinAboveWater) return false;
            // A null list skips its check. Only distances strictly below the limit reject, so
            // exactly 300 m passes.
            if (keepAway != null && keepAway.Any(k => p.DistanceTo(k) < MinFromBase)) return false;
            // The same applies to other gates, with a limit of 500 m.
            if (otherGates != null && otherGates.Any(g => p.DistanceTo(g) < MinBetween)) return false;
            return true;
        }

        /// <summary>Up to <paramref name="count"/> accepted spots out of at most
        /// <paramref name="budget"/> draws. Deterministic in the seed; the game side
        /// supplies the sampling and the acceptance test.</summary>
        public static System.Collections.Generic.List<XZ> PickSpots(
            int count, System.Func<System.Random, XZ?> sample, System.Func<XZ, bool> ok, int seed, int budget = 4000)
        {
            // The same seed and the same sampler give the same sequence of draws.
            var rng = new System.Random(seed);
            var spots = new System.Collections.Generic.List<XZ>();
            // Stops at `count` accepted spots or at `budget` draws, whichever comes first, so
            // fewer spots, or none, can come back.
            for (var i = 0; i < budget && spots.Count < count; i++)
            {
                var p = sample(rng);
                // A null sample still uses up a draw. `ok` sees only the candidate, not the spots
                // accepted so far.
                if (p != null && ok(p.Value)) spots.Add(p.Value);
            }
            return spots;
        }
    }
}
