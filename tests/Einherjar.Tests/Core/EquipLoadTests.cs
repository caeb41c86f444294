/*
 * Checks the equipment load rules: the load cap from attributes, armour weight, the load classes
 * with their roll multipliers, RollSpeed scaling an animation speed for the length of one roll,
 * and RollTap telling a short tap of the roll input from a hold.
 */
using Einherjar.Core;
using Xunit;

namespace Einherjar.Tests
{
    public class EquipLoadTests
    {
        private readonly BalanceSettings s = new BalanceSettings();

        [Fact]
        public void LoadCapArmorWeightAndClasses()
        {
            // Only Attrs index 1 moves the cap: at 5 the cap is 30 even with the other attributes
            // at 60, and at 40 it is 75.
            Assert.Equal(30, EquipLoad.MaxLoad(new EinherjarState { Attrs = new[] { 60, 5, 60, 60, 60 } }, s));
            Assert.Equal(75, EquipLoad.MaxLoad(new EinherjarState { Attrs = new[] { 5, 40, 5, 5, 5 } }, s), 9);
            // With a weight of 10, a more negative second argument adds load (0 → 2.5, -0.01 →
            // 3.5, -0.04 → 5.5); a negative weight gives 0.
            Assert.Equal(5.5, EquipLoad.ArmorLoad(10, -0.04, s), 9);
            Assert.Equal(3.5, EquipLoad.ArmorLoad(10, -0.01, s), 9);
            Assert.Equal(2.5, EquipLoad.ArmorLoad(10, 0, s), 9);
            Assert.Equal(0, EquipLoad.ArmorLoad(-5, 0, s));
            // Against a cap of 60: below 18 (30%) is Light, from 18 is Medium, 42 (70%) through
            // the cap itself is Heavy, and above it is Overloaded; a cap of 0 always means
            // Overloaded.
            Assert.Equal(LoadClass.Light, EquipLoad.Classify(17.9, 60, s));
            Assert.Equal(LoadClass.Medium, EquipLoad.Classify(18, 60, s));
            Assert.Equal(LoadClass.Heavy, EquipLoad.Classify(42, 60, s));
            Assert.Equal(LoadClass.Heavy, EquipLoad.Classify(60, 60, s));
            Assert.Equal(LoadClass.Overloaded, EquipLoad.Classify(61, 60, s));
            Assert.Equal(LoadClass.Overloaded, EquipLoad.Classify(0, 0, s));
            Assert.Equal(LoadClass.Heavy, EquipLoad.Preview(50, 20, 30, 60, s));

            // Light rolls are faster, longer and cheaper than Medium, which leaves speed at 1;
            // Heavy is the reverse; Overloaded cannot roll at all.
            var light = EquipLoad.Roll(LoadClass.Light, s);
            Assert.True(light.CanRoll);
            Assert.Equal(new[] { 1.2, 1.15, 1.2, .85 }, new[] { light.Speed, light.Distance, light.Invincible, light.Stamina });
            var heavy = EquipLoad.Roll(LoadClass.Heavy, s);
            Assert.True(heavy.CanRoll);
            Assert.Equal(new[] { .8, .8, .7, 1.3 }, new[] { heavy.Speed, heavy.Distance, heavy.Invincible, heavy.Stamina });
            var medium = EquipLoad.Roll(LoadClass.Medium, s);
            Assert.True(medium.CanRoll);
            Assert.Equal(1, medium.Speed);
            var over = EquipLoad.Roll(LoadClass.Overloaded, s);
            Assert.False(over.CanRoll);
            Assert.Equal(1, over.Stamina);
        }

        [Fact]
        public void RollSpeedScalesOnceAndDividesBackAfterTheRoll()
        {
            float last = -1;
            // Starting a roll multiplies 2 by 1.5 and remembers the 3 it set; while rolling, a
            // speed equal to that 3 is not scaled again.
            Assert.Equal(3f, RollSpeed.Apply(2, ref last, 1.5, true));
            Assert.Equal(3f, last);
            Assert.Equal(3f, RollSpeed.Apply(3, ref last, 1.5, true));
            // When the roll ends, the remembered 3 is divided back to 2 and the memory is cleared
            // to -1; without a memory, the speed is left alone.
            Assert.Equal(2f, RollSpeed.Apply(3, ref last, 1.5, false));
            Assert.Equal(-1f, last);
            Assert.Equal(3f, RollSpeed.Apply(3, ref last, 1.5, false));

            // A speed the game set during the roll is kept; the memory is still cleared.
            RollSpeed.Apply(2, ref last, 1.5, true);
            Assert.Equal(4f, RollSpeed.Apply(4, ref last, 1.5, false));
            Assert.Equal(-1f, last);
            // A factor of 1 and a very small speed such as 0.005 are both left unscaled, with
            // nothing remembered.
            Assert.Equal(2f, RollSpeed.Apply(2, ref last, 1, true));
            Assert.Equal(-1f, last);
            Assert.Equal(0.005f, RollSpeed.Apply(0.005f, ref last, 1.5, true));
            Assert.Equal(-1f, last);
        }

        [Fact]
        public void RollTapTellsTapsFromHolds()
        {
            // Three held steps total 0.15, under the 0.25 threshold, so no sprint; the release
            // reports one tap and the next release reports none.
            var t = new RollTap();
            for (int i = 0; i < 3; i++) Assert.False(t.Step(true, .05f, .25f).Sprint);
            Assert.True(t.Step(false, .05f, .25f).Tap);
            Assert.False(t.Step(false, .05f, .25f).Tap);

            // Two steps of 0.125 reach 0.25, so the second one sprints, and releasing after a
            // sprint gives no tap.
            Assert.False(t.Step(true, .125f, .25f).Sprint);
            Assert.True(t.Step(true, .125f, .25f).Sprint);
            Assert.False(t.Step(false, .05f, .25f).Tap);

            // A press with zero elapsed time gives no tap on release.
            Assert.False(t.Step(true, 0f, .25f).Sprint);
            Assert.False(t.Step(false, .05f, .25f).Tap);

            t.Step(true, .05f, .25f);
            // Reset clears the held time, so a single 1-second step sprints at once, and the
            // release after it reports neither tap nor sprint.
            t.Reset();
            Assert.True(t.Step(true, 1f, .25f).Sprint);
            var release = t.Step(false, .05f, .25f);
            Assert.False(release.Tap || release.Sprint);
            Assert.False(t.Step(true, .05f, .25f).Sprint);
            Assert.True(t.Step(false, .05f, .25f).Tap);

            // With a threshold of 0 any hold sprints, so no tap can be reported.
            Assert.True(t.Step(true, .01f, 0f).Sprint);
            Assert.False(t.Step(false, .01f, 0f).Tap);
        }
    }
}
