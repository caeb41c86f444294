/*
 * Checks the plugin's links to other mods in the live world. Experience goes through
 * EpicMMOSystem's LevelSystem, skill resets through CaptainSkillTree, and reforge prices are
 * checked for EpicLoot magic items. The rebirth test drives the Rebirth tab through ShopKit:
 * rebirth, respec and buying back lost experience. It then restores the rebirth count, level,
 * experience and Echoes.
 */
using System.Linq;
using Einherjar.UI;
using Einherjar.Tests.Jobs;
using Xunit;

namespace Einherjar.Tests
{
    [Collection("World")]
    public class ModTests
    {
        private static EpicMMOSystem.LevelSystem Mmo => EpicMMOSystem.LevelSystem.Instance;

        [Fact]
        public void XpInfoShowsEpicMmoAndGiveXpRaisesIt()
        {
            // The xpinfo text reports the mod's level and in-level experience together with the
            // 0.05–0.25 loss range.
            Assert.Contains($"available=True canReset=True level={Mmo.getLevel()} expInLevel={Mmo.getCurrentExp()} loss=0.05-0.25",
                World.Run("einherjar_xpinfo"));
            int level = Mmo.getLevel();
            // need is what is left of the current level, so giving exactly that reaches the next
            // level with nothing carried over.
            long total = Mmo.getTotalExp(), need = Mmo.getNeedExp(0) - Mmo.getCurrentExp();
            string said = World.Run("einherjar_givexp " + need);
            Assert.Equal(level + 1, Mmo.getLevel());
            Assert.Contains("Level " + (level + 1), said);
            Assert.Equal(total + need, Mmo.getTotalExp());
            Assert.Equal(0, Mmo.getCurrentExp());
        }

        [Fact]
        public void RebirthTabRebirthsRespecsAndBuysBack()
        {
            var st = Wallet.State;
            var me = PlayKit.Me;
            var tree = CaptainSkillTree.SkillTree.SkillTreeManager.Instance;
            long start = st.Echoes, total = Mmo.getTotalExp();
            int rebirths = st.Rebirths;
            World.Run("einherjar_give 10000000");
            World.Run("einherjar_givexp 50000");
            // Skill levels and spent points are set up first, so the rebirth has something to
            // reset.
            tree.SetSkillLevel(me, CaptainSkillTree.SkillTree.SkillKind.Combat, "Blades", 3);
            tree.SetSkillLevel(me, CaptainSkillTree.SkillTree.SkillKind.Production, "Smithing", 2);
            Assert.True(Mmo.SpendPoints(10));

            ShopKit.Open("Rebirth");
            // Rebirth raises the count by one, drops the player to level 1 with no free points and
            // zeroes the skill-tree levels set above.
            Assert.Contains("Reborn", ShopKit.Click(ShopKit.Buy("Rebirth")));
            Assert.Equal(rebirths + 1, st.Rebirths);
            Assert.Equal(1, Mmo.getLevel());
            Assert.Equal(0, Mmo.getFreePoints());
            Assert.Equal(0, tree.GetSkillLevel(me, CaptainSkillTree.SkillTree.SkillKind.Combat, "Blades"));
            Assert.Equal(0, tree.GetSkillLevel(me, CaptainSkillTree.SkillTree.SkillKind.Production, "Smithing"));

            // The 300 xp given after rebirth yields some points. Spending all of them and buying
            // Respec returns the same number.
            World.Run("einherjar_givexp 300");
            int points = Mmo.getFreePoints();
            Assert.True(Mmo.SpendPoints(points));
            Assert.Contains("Points refunded", ShopKit.Click(ShopKit.Buy("Respec")));
            Assert.Equal(points, Mmo.getFreePoints());

            // LostXp and LostXpBuyable are set directly rather than through a death. Buying back
            // adds 120 to total experience and clears both.
            st.LostXp = 120;
            st.LostXpBuyable = true;
            ShopKit.Open("Rebirth");
            long exp = Mmo.getTotalExp();
            ShopKit.Click(ShopKit.Buy("Buy back"));
            Assert.Equal(exp + 120, Mmo.getTotalExp());
            Assert.False(st.LostXpBuyable);
            Assert.Equal(0, st.LostXp);
            EchoShop.Close();

            // The rebirth count is restored, the level is set to 1 and the original total
            // experience is given again, followed by the starting Echoes.
            st.Rebirths = rebirths;
            Mmo.terminalSetLevel(1);
            World.Run("einherjar_givexp " + total);
            DeathTests.SetEchoes(start);
        }

        [Fact]
        public void MagicItemReforgeCostsItsRarityFactorMore()
        {
            // Binds the synced balance entry by section and key to reach the rarity factors; its
            // previous value is put back at the end.
            var factors = Plugin.Instance.Config.Bind("2 - Balance (synced from server)", "ReforgeRarityFactor", "");
            string was = factors.Value;
            // With these factors an Epic item is expected to cost 2.5 times the plain price,
            // within 1 either way; for example, a plain price of 400 allows 999 to 1001.
            factors.Value = "1.5, 2, 2.5, 3, 4";
            var sword = PlayKit.Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1);
            PlayKit.Me.EquipItem(sword);
            ShopKit.Open("Reforge");
            long plain = ShopKit.Price(ShopKit.Row("Sword Iron"));
            // The sword is priced while plain, then made Epic, and the tab is reopened so the same
            // row is priced again.
            EpicLoot.MagicItems.MakeMagic(sword, EpicLoot.ItemRarity.Epic);
            ShopKit.Open("Reforge");
            long magic = ShopKit.Price(ShopKit.Row("Sword Iron"));
            EchoShop.Close();
            Assert.InRange(magic, plain * 2.5 - 1, plain * 2.5 + 1);
            factors.Value = was;
            PlayKit.Me.UnequipItem(sword);
            PlayKit.Me.GetInventory().RemoveItem(sword, 1);
        }
    }
}
