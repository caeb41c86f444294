/*
 * PlayKit gathers the helpers the play-side tests share: the local player, settings, purse,
 * spawning, lethal and blunt hits, inventory counting and banner lookup. EconomyTests uses them to
 * check what pays Echoes: kills by creature kind and distance, great enemies, first biome
 * discovery, echo shards and the periodic income log. Expected amounts come from the Balance and
 * EchoShards formulas with the live tier, rebirths and settings, and are compared with the change
 * in the purse.
 */
using System.Linq;
using Einherjar.Core;
using Einherjar.Items;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Einherjar.Tests
{
    /// <summary>What the play-side job tests share: the live player, spawning and killing creatures.</summary>
    internal static class PlayKit
    {
        public static Player Me => Player.m_localPlayer;
        public static BalanceSettings S => EinherjarConfig.Settings;
        /// <summary>
        /// Adds the fractional remainder to the whole Echoes, so reward changes can be compared to
        /// six decimal places even when a kill pays a fraction.
        /// </summary>
        public static double Purse => Wallet.State.Echoes + Wallet.State.EchoFrac;

        public static Character Spawn(string prefab, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Character>();

        /// <summary>A blow no one survives, from the player unless it is the player who takes it;
        /// returns what it printed.</summary>
        public static string Kill(Character c) => World.Capture(() => Strike(c, 1e7f, c != Me ? Me : null));

        /// <summary>A blunt blow, from the given attacker if any.</summary>
        public static void Strike(Character c, float blunt, Character from = null)
        {
            // The HitData carries only blunt damage and a fixed forward direction, and its
            // attacker is set only when one is given.
            var hit = new HitData { m_dir = Vector3.forward };
            hit.m_damage.m_blunt = blunt;
            if (from != null) hit.SetAttacker(from);
            c.Damage(hit);
        }

        /// <summary>
        /// Sums the stack sizes of items whose drop prefab has the given name, skipping items that
        /// have no drop prefab.
        /// </summary>
        public static int Count(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static void Remove(string prefab)
        {
            // The matches are copied with ToList before removal, so the loop does not walk the
            // inventory while it changes.
            foreach (var i in Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList())
                Me.GetInventory().RemoveItem(i, i.m_stack);
        }

        /// <summary>
        /// A banner counts as shown when any Text under Jotunn's front GUI canvas matches it
        /// exactly.
        /// </summary>
        public static bool Banner(string text) =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Any(t => t.text == text);
    }

    [Collection("World")]
    public class EconomyTests
    {
        private static Player Me => PlayKit.Me;

        [Fact]
        public void KillsPayByKindWithinCoopRange()
        {
            var s = PlayKit.S;
            int tier = Wallet.Tier, reb = Wallet.State.Rebirths, shards = PlayKit.Count(EchoShard.Prefab);
            Vector3 at = Me.transform.position;

            double before = PlayKit.Purse;
            PlayKit.Kill(PlayKit.Spawn("Greydwarf", at + Vector3.forward * 3f));
            // The purse change is compared with KillReward to six decimal places.
            Assert.Equal(Balance.KillReward(1, 0, tier, reb, s, 40), PlayKit.Purse - before, 6);

            before = PlayKit.Purse;
            // A kill 20 m beyond CoopRange pays nothing.
            PlayKit.Kill(PlayKit.Spawn("Greydwarf", at + Vector3.right * (float)(s.CoopRange + 20)));
            Assert.Equal(before, PlayKit.Purse);

            before = PlayKit.Purse;
            // A Troll pays LordReward, shows the great-enemy banner and adds ShardBossCount echo
            // shards, which are removed again afterwards.
            PlayKit.Kill(PlayKit.Spawn("Troll", at + Vector3.forward * 4f));
            Assert.Equal(Balance.LordReward(1, tier, reb, s), PlayKit.Purse - before, 6);
            Assert.True(PlayKit.Banner("GREAT ENEMY FELLED"));
            Assert.Equal(shards + s.ShardBossCount, PlayKit.Count(EchoShard.Prefab));
            PlayKit.Remove(EchoShard.Prefab);
            World.Frames(1);
        }

        [Fact]
        public void ListedLordOutranksBossFlag()
        {
            // Even with m_boss set, a listed lord still pays LordReward.
            Character troll = PlayKit.Spawn("Troll", Me.transform.position + Vector3.forward * 4f);
            troll.m_boss = true;
            double before = PlayKit.Purse;
            PlayKit.Kill(troll);
            Assert.Equal(Balance.LordReward(1, Wallet.Tier, Wallet.State.Rebirths, PlayKit.S), PlayKit.Purse - before, 6);
            PlayKit.Remove(EchoShard.Prefab);
            World.Frames(1);
        }

        [Fact]
        public void NewBiomePaysOnce()
        {
            const int forest = (int)Heightmap.Biome.BlackForest;
            Vector3 home = Me.transform.position;
            // Clearing the Black Forest bit marks the biome as undiscovered. The player is then
            // moved to x = 1500, where the test expects to be in that biome.
            Wallet.State.DiscoveredBiomes &= ~forest;
            Me.transform.position = new Vector3(1500f, home.y, 0f);
            double before = PlayKit.Purse;
            // Three one-second frames let the discovery pay out; the message shows the reward
            // rounded to whole Echoes.
            string said = World.Frames(3, 1f);
            double paid = Balance.DiscoveryReward(forest, Wallet.State.Rebirths, PlayKit.S);
            Assert.Equal(paid, PlayKit.Purse - before, 6);
            Assert.Contains($"New land: +{Mathf.RoundToInt((float)paid)} Echoes", said);
            // Three more seconds in the same biome add nothing, because discovery pays only once.
            World.Frames(3, 1f);
            Assert.Equal(paid, PlayKit.Purse - before, 6);
            Me.transform.position = home;
            World.Frames(1);
        }

        [Fact]
        public void IncomeLogReportsEveryTenMinutesWhenOn()
        {
            // The log is turned on for this test only, and finally turns it off even when an
            // assert fails.
            EinherjarConfig.DebugIncomeLog.Value = true;
            try
            {
                World.Frames(1, 3f);
                double before = PlayKit.Purse;
                PlayKit.Kill(PlayKit.Spawn("Greydwarf", Me.transform.position + Vector3.forward * 3f));
                double earned = PlayKit.Purse - before;
                // One 3 s frame plus nineteen 30 s frames is 573 s, short of ten minutes, so no
                // report appears yet. One 40 s frame brings the total to 613 s, and the report
                // shows the kill's earnings rounded to whole Echoes.
                Assert.DoesNotContain("Einherjar income", World.Frames(19, 30f));
                Assert.Contains($"Einherjar income: {earned:0} Echoes in 10 min", World.Frames(1, 40f));
            }
            finally { EinherjarConfig.DebugIncomeLog.Value = false; }
        }

        [Fact]
        public void EchoShardPaysItsWorthAndSaysIt()
        {
            long worth = EchoShards.Value(Wallet.Tier, PlayKit.S);
            var inv = Me.GetInventory();
            // Two shards are added and one is used, which checks both the payout and that only one
            // shard is consumed.
            var shard = inv.AddItem(ZNetScene.instance.GetPrefab(EchoShard.Prefab), 2);
            Assert.Contains($"Worth {worth:N0} Echoes now", shard.GetTooltip());
            long before = Wallet.State.Echoes;
            Me.UseItem(inv, shard, true);
            Assert.Equal(before + worth, Wallet.State.Echoes);
            Assert.Equal(1, PlayKit.Count(EchoShard.Prefab));
            PlayKit.Remove(EchoShard.Prefab);
        }
    }
}
