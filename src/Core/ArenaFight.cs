/*
 * Tracks the single arena fight as a small state machine of Idle, Fighting and Won, driven from
 * outside. TrySummon claims an idle arena, and Tick is then called every step with the caller's
 * count of living people inside and the elapsed seconds, adding up EmptyFor until WipeSeconds
 * sends the fight back to Idle. BossDied moves a running fight to Won only for the risen form,
 * while BossLost and ResetAfterRestart drop a running fight to Idle. Encode and Decode keep only
 * the state, so EmptyFor always starts again at zero.
 */
namespace Einherjar.Core
{
    /// <summary>
    /// One summon at a time, on every machine. Seconds, never Valheim days.
    /// A flat few seconds of empty ground wipes the fight.
    /// </summary>
    public sealed class ArenaFight
    {
        /// <summary>
        /// Only the methods below change this, and none of them ever leaves Won, so a won arena
        /// stays won.
        /// </summary>
        public FightState State { get; private set; }

        // Seconds under the wire; not written down, a restart can only make this shorter.
        public float EmptyFor { get; private set; }

        // Open while free AND after a win: only a running fight closes the gate.
        public bool GateOpen => State != FightState.Fighting;

        /// <summary>
        /// Defaults to Idle; Decode hands in an already range-checked state.
        /// </summary>
        public ArenaFight(FightState state = FightState.Idle) => State = state;

        /// <summary>
        /// A gate is relighting: claim the arena only if nothing else has it.
        /// </summary>
        public bool TrySummon()
        {
            // Both Fighting and Won refuse, so this is the only way into Fighting.
            if (State != FightState.Idle) return false;
            State = FightState.Fighting;
            // Clears leftover empty time so a new fight gets the full WipeSeconds of grace.
            EmptyFor = 0f;
            return true;
        }

        /// <summary>
        /// One step for the watcher: how many were standing in the circle, how long it is
        /// being seen. After the wipe seconds without one the fight wipes.
        /// </summary>
        public TickResult Tick(int livingInside, float dt)
        {
            // Idle and Won ignore ticks, so a late tick after a win or a wipe changes nothing.
            if (State != FightState.Fighting) return TickResult.None;
            if (livingInside > 0)
            {
                // Any occupant resets the whole count, so a wipe needs WipeSeconds of unbroken
                // emptiness: 3 s empty, one occupied tick, then 4 s empty does not wipe.
                EmptyFor = 0f;
                return TickResult.None;
            }
            EmptyFor += dt;
            // With WipeSeconds 5 and dt 0.5, the tenth empty tick brings EmptyFor to 5.0, which is
            // not below 5, so that tick wipes.
            if (EmptyFor < BossGates.WipeSeconds) return TickResult.None;
            // Back to Idle, so TrySummon can claim the arena again.
            State = FightState.Idle;
            EmptyFor = 0f;
            return TickResult.Wiped;
        }

        /// <summary>
        /// The boss died during the fight; only the risen form counts as a win.
        /// </summary>
        public void BossDied(bool risenForm)
        {
            // A death outside a fight, or one that is not the risen form, leaves the state as it
            // is.
            if (State == FightState.Fighting && risenForm) State = FightState.Won;
        }

        /// <summary>
        /// The fight was lost: the arena goes back to idle.
        /// </summary>
        public void BossLost() => ResetAfterRestart();

        /// <summary>
        /// A 'Fighting' saved across a relaunch would lock the lever out for good, so a
        /// running fight goes back to idle. Call it once the fight it describes has died
        /// with the process.
        /// </summary>
        public void ResetAfterRestart()
        {
            // Idle and Won are left alone, so a win survives the reset.
            if (State == FightState.Fighting) { State = FightState.Idle; EmptyFor = 0f; }
        }

        /// <summary>
        /// EmptyFor is not stored, so only the state survives a round trip.
        /// </summary>
        public int Encode() => (int)State;
        /// <summary>
        /// Anything outside 0..2 becomes Idle. Decode does not clear Fighting itself; the caller
        /// runs ResetAfterRestart for that.
        /// </summary>
        public static ArenaFight Decode(int v) => new ArenaFight(v >= 0 && v <= 2 ? (FightState)v : FightState.Idle);
    }
}
