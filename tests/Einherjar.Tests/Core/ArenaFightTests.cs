/*
 * Drives one arena fight through its states with asserts only: a summon that closes the gate,
 * ticks until a wipe, a won fight that ignores later calls, and the integer save code. Each test
 * builds its own fights, so no state is shared between tests.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class ArenaFightTests
    {
        [Fact]
        public void FightRunsFromSummonToAWipeOrAWin()
        {
            var f = new ArenaFight();
            Assert.True(f.TrySummon());
            Assert.False(f.GateOpen);
            Assert.False(f.TrySummon());
            // The first three ticks report nothing and the fourth is the first to report Wiped;
            // the wipe returns the fight to Idle with EmptyFor back at zero, so a new summon is
            // allowed.
            Assert.Equal(TickResult.None, f.Tick(0, 3));
            Assert.Equal(TickResult.None, f.Tick(1, 0.1f));
            Assert.Equal(TickResult.None, f.Tick(0, 4));
            Assert.Equal(TickResult.Wiped, f.Tick(0, 1));
            Assert.Equal(FightState.Idle, f.State);
            Assert.Equal(0f, f.EmptyFor);

            Assert.True(f.TrySummon());
            // BossDied(false) keeps the fight running; only BossDied(true) wins it and opens the
            // gate.
            f.BossDied(false);
            Assert.Equal(FightState.Fighting, f.State);
            f.BossDied(true);
            Assert.Equal(FightState.Won, f.State);
            Assert.True(f.GateOpen);
            Assert.False(f.TrySummon());
            // Once won, ticks report nothing, and neither BossLost nor a restart reset moves the
            // state off Won.
            Assert.Equal(TickResult.None, f.Tick(0, 100));
            f.BossLost();
            f.ResetAfterRestart();
            Assert.Equal(FightState.Won, f.State);

            // A boss death with no fight running changes nothing.
            var idle = new ArenaFight();
            idle.BossDied(true);
            Assert.Equal(FightState.Idle, idle.State);
        }

        [Fact]
        public void OnlyTheStateSurvivesAndARunningFightResets()
        {
            Assert.Equal(FightState.Won, ArenaFight.Decode(new ArenaFight(FightState.Won).Encode()).State);
            // Codes outside the known states, here 3 and -1, decode to Idle instead of failing.
            Assert.Equal(FightState.Idle, ArenaFight.Decode(3).State);
            Assert.Equal(FightState.Idle, ArenaFight.Decode(-1).State);
            var f = ArenaFight.Decode(1);
            Assert.Equal(FightState.Fighting, f.State);
            // A Fighting state read back from a save is dropped to Idle by ResetAfterRestart, so
            // the fight can be summoned again.
            f.ResetAfterRestart();
            Assert.Equal(FightState.Idle, f.State);
            Assert.True(f.TrySummon());
            // Losing the boss during a fight also returns it to Idle.
            f.BossLost();
            Assert.Equal(FightState.Idle, f.State);
        }
    }
}
