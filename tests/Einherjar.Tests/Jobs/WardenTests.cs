/*
 * Drives the Barrow Warden boss end to end in the shared booted world: console commands that spawn
 * and clear it, arena props it smashes, the soul altar's gifts and power, the reward armour set,
 * and a full two-form fight that ends in loot and unlock keys. The tests reach the game through
 * World, which steps frames and returns the captured console text, and through Barrows helpers
 * that place, enter and tear down arenas. Plug-in and player state are static and shared across
 * the "World" collection, so the tests undo what they change (inventory, guardian power, health,
 * boss keys, position) before the next one runs.
 */
using System.IO;
using System.Linq;
using Einherjar.Bosses;
using Einherjar.Bosses.Gates;
using UnityEngine;
using Xunit;

namespace Einherjar.Tests
{
    /// <summary>
    /// Joining the "World" collection gives this class the World fixture, so the plug-in boots once
    /// and these tests never run alongside other job tests.
    /// </summary>
    [Collection("World")]
    public class WardenTests
    {
        // The reward names (WardenRewards is internal to the plug-in).
        private const string Soul = "Einherjar_SoulBarrowWarden", Trophy = "Einherjar_TrophyBarrowWarden", Maul = "Einherjar_SledgeBarrow",
            Helm = "Einherjar_HelmetBarrow", Chest = "Einherjar_ArmorBarrowChest", Legs = "Einherjar_ArmorBarrowLegs",
            Power = "GP_Einherjar_BarrowWarden", SetEffect = "SetEffect_Einherjar_Barrow";

        private static Player Me => World.Player;
        private static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name);
        /// <summary>
        /// Matches items by their drop prefab's name, returning every stack of that item in the
        /// inventory and skipping items that have no drop prefab.
        /// </summary>
        private static ItemDrop.ItemData[] Held(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToArray();

        /// <summary>Poses its bone each frame, as an animator does before LateUpdate.</summary>
        private class Pose : MonoBehaviour
        {
            /// <summary>
            /// The rotation forced onto the bone every frame; the cape check sets it to 60° about
            /// X.
            /// </summary>
            public Quaternion To;
            private void Update() => transform.localRotation = To;
        }

        private static void Drop(string prefab)
        {
            // Unequips before removing so that an equipped piece loses its effects too, which the
            // set-bonus check depends on; the whole stack is removed.
            foreach (ItemDrop.ItemData i in Held(prefab)) { Me.UnequipItem(i); Me.GetInventory().RemoveItem(i, i.m_stack); }
        }

        [Fact]
        public void WardenCommandSpawnsBothFormsInFrontAndClears()
        {
            // The expected spawn point, 15 m ahead; only x and z are compared below, so ground
            // height does not matter.
            Vector3 front = Me.transform.position + Me.transform.forward * 15f;
            Assert.Contains("Spawned Haugbui, the Barrow Warden.", World.Run("einherjar_warden"));
            Assert.Contains("Spawned Haugbui, the Soul-Burst.", World.Run("einherjar_warden risen"));
            WardenBrain[] wardens = Barrows.Wardens();
            // Sorting the flags makes spawn order irrelevant: exactly one plain form (false) and
            // one risen form (true).
            Assert.Equal(new[] { false, true }, wardens.Select(w => w.m_risen).OrderBy(r => r));
            Assert.All(wardens, w => Assert.True(Vector2.Distance(new Vector2(w.transform.position.x, w.transform.position.z), new Vector2(front.x, front.z)) < 0.5f));

            // The cape sways about the pose the animation gives it each frame, not its first pose.
            Transform cape = wardens[0].transform.Find("Visual/chest/sway.cape1");
            var pose = cape.gameObject.AddComponent<Pose>();
            pose.To = Quaternion.Euler(60f, 0f, 0f);
            // Sixty frames of 1/60 s is one simulated second, enough for the sway to settle within
            // 10° of the forced pose.
            World.Frames(60, 1f / 60f);
            Assert.True(Vector3.Angle(cape.localRotation * Vector3.up, pose.To * Vector3.up) < 10f);

            // The count of 2 shows that clear removes both forms at once.
            Assert.Contains("Removed 2 Barrow Warden(s).", World.Run("einherjar_warden clear"));
            Assert.Empty(Barrows.Wardens());
        }

        [Fact]
        public void ArenaPropsArePlacedOnceAndTheWardenSmashesThem()
        {
            Vector3 home = Me.transform.position;
            // The finally block runs even when an assertion fails, so the arena is still cleaned
            // up for later tests.
            try
            {
                Barrows.Start();
                ZDO entrance = Barrows.Place(), arena = Barrows.Arena(entrance);
                // The pair value links the arena's props to this arena; ArenaProps.Of looks them
                // up by it.
                long pair = arena.GetLong(GatePrefabs.KPair);
                Barrows.Enter(entrance);
                // Twenty frames of 0.1 s give the arena two simulated seconds to place its props;
                // exactly one pillar and one urn must exist.
                World.Frames(20, 0.1f);
                Assert.Equal(new[] { ArenaProps.Pillar, ArenaProps.Urn }, ArenaProps.Of(pair).Select(z => ZNetScene.instance.GetPrefab(z.GetPrefab()).name).OrderBy(n => n));

                // Stand 15 m from the urn facing it: the Warden rises on it and its first blow breaks it.
                ZDO urn = ArenaProps.Of(pair).Single(z => z.GetPrefab() == ArenaProps.Urn.GetStableHashCode());
                // The flattened vector from the urn toward the player spawn puts the player 15 m
                // from the urn on the spawn side, facing it, so a Warden spawned 15 m ahead lands
                // on the urn.
                Vector3 back = GatePrefabs.WorldPoint(arena, GatePrefabs.ArenaPlayerSpawn) - urn.GetPosition();
                back.y = 0f;
                Barrows.MoveTo(urn.GetPosition() + back.normalized * 15f);
                Me.transform.rotation = Quaternion.LookRotation(-back);
                World.Run("einherjar_warden");
                // 150 frames at the default 0.02 s is three seconds of fighting.
                World.Frames(150);
                Assert.False(urn.IsValid());
                // Only the pillar remains, so the blow broke the urn alone.
                Assert.Single(ArenaProps.Of(pair));

            }
            finally { Barrows.Cleanup(home); }
        }

        [Fact]
        public void SoulAltarTurnsSoulsIntoGiftsAndThePower()
        {
            GameObject altar = Object.Instantiate(ZNetScene.instance.GetPrefab("Einherjar_SoulAltar"), Me.transform.position + Me.transform.forward * 2f, Quaternion.identity);
            // Single fails if the altar has no child hover named "Soul altar" or has several.
            Interactable use = altar.GetComponentsInChildren<Hoverable>(true).Single(h => h.GetHoverName() == "Soul altar") as Interactable;
            // With no soul in the inventory the altar refuses.
            Assert.False(use.Interact(Me, false, false));
            Me.GetInventory().AddItem(Item(Soul), 1);
            Assert.True(use.Interact(Me, false, false));

            Assert.Empty(Held(Soul));
            Assert.Single(Held(Maul));
            // Clearing the maul keeps later Held counts starting from zero.
            Drop(Maul);

            // Alt+Use turns to the next gift; the last one is the guardian power.
            for (int i = 0; i < 4; i++) Assert.True(use.Interact(Me, false, true));
            // After four turns the hover text names the fifth choice.
            Assert.Contains("Unbroken Poise", ((Hoverable)use).GetHoverText());
            Me.GetInventory().AddItem(Item(Soul), 1);
            Assert.True(use.Interact(Me, false, false));
            Assert.Equal(Power, Me.GetGuardianPowerName());
            Assert.Empty(Held(Soul));

            Assert.True(use.Interact(Me, false, true));
            // Resets the power and its custom-data entry so the shared player carries neither into
            // later tests.
            Me.SetGuardianPower("");
            Me.m_customData.Remove("einherjar_power_" + Power);
            ZNetScene.instance.Destroy(altar);
        }

        [Fact]
        public void RewardsSetBonusAndGuardianPower()
        {
            // Every reward prefab must be registered in ObjectDB.
            foreach (string name in new[] { Trophy, Soul, Maul, Helm, Chest, Legs })
                Assert.NotNull(Item(name));

            // The three pieces worn together give the set bonus.
            string[] set = { Helm, Chest, Legs };
            foreach (string piece in set) Me.EquipItem(Me.GetInventory().AddItem(Item(piece), 1));
            // Status effects are looked up by the stable hash of their name.
            Assert.True(Me.GetSEMan().HaveStatusEffect(SetEffect.GetStableHashCode()));
            foreach (string piece in set) Drop(piece);
            Assert.False(Me.GetSEMan().HaveStatusEffect(SetEffect.GetStableHashCode()));

            // The guardian power starts from its key.
            Me.SetGuardianPower(Power);
            // Holding the key for exactly one frame fires the power once.
            ZInput.SetButton("GP", true);
            World.Frames(1);
            ZInput.SetButton("GP", false);
            Assert.True(Me.GetSEMan().HaveStatusEffect(Power.GetStableHashCode()));
            Me.GetSEMan().RemoveStatusEffect(Power.GetStableHashCode());
            Me.SetGuardianPower("");
            World.Frames(1);
        }

        [Fact]
        public void TheWardenFightsParriesRisesAndFallsLeavingItsTrophyAndSoul()
        {
            Vector3 home = Me.transform.position;
            // Saved here and put back in the finally block, since the player and wallet are
            // shared.
            float baseHp = Me.m_baseHP;
            string keys = Wallet.State.BossKeys;
            try
            {
                Barrows.Start();
                ZDO entrance = Barrows.Place(), arena = Barrows.Arena(entrance);
                Barrows.Enter(entrance);
                Vector3 spot = Me.transform.position;
                // A huge base HP, applied by UpdateFood and filled by SetHealth, keeps the player
                // alive, and any drop below full health marks a landed hit.
                Me.m_baseHP = 100000f;
                Me.UpdateFood(0f, true);
                Me.SetHealth(Me.GetMaxHealth());
                Barrows.Summon(arena);
                WardenBrain first = Barrows.Wardens().Single();
                Character body = first.GetComponent<Character>();
                Assert.Equal(WardenMusic.P1, body.m_bossEvent);

                // Its brain moves and strikes; its effects reach every peer (here, this one).
                string log = "";
                // Up to 40 rounds of 25 frames (20 s) until the player is hurt; MoveTo(spot) pulls
                // the player back each round, and log collects the fight's console output.
                for (int i = 0; i < 40 && Me.GetHealth() >= Me.GetMaxHealth(); i++) { log += World.Frames(25); Barrows.MoveTo(spot); }
                Assert.Contains("Barrow Warden fight: P1 ", log);
                Assert.True(Me.GetHealth() < Me.GetMaxHealth());
                Assert.Contains(Object.FindObjectsByType<WardenLightFade>(FindObjectsSortMode.None), f => f.name.StartsWith("wfx_"));

                // Three parries stagger it, and the next blow lands half again as hard.
                float hp = body.GetHealth();
                Barrows.Hit(body, 10f);
                // The damage from a plain hit, used as the baseline for the stagger bonus.
                float plain = hp - body.GetHealth();
                Me.EquipItem(Me.GetInventory().AddItem(Item("ShieldWood"), 1));
                for (int i = 0; i < 3; i++)
                {
                    Vector3 to = body.transform.position - Me.transform.position;
                    to.y = 0f;
                    Me.transform.rotation = Quaternion.LookRotation(to);
                    ZInput.SetButton("Block", true);
                    World.Frames(1);
                    // A blockable blunt blow from the Warden, aimed along the flattened line from
                    // it to the player, landing while Block is held, counts as a parry.
                    var blow = new HitData { m_point = Me.GetCenterPoint(), m_dir = -to.normalized, m_blockable = true };
                    blow.m_damage.m_blunt = 10f;
                    blow.SetAttacker(body);
                    Me.Damage(blow);
                    ZInput.SetButton("Block", false);
                    World.Frames(1);
                }
                hp = body.GetHealth();
                Barrows.Hit(body, 10f);
                // The damage must be exactly 1.5 times the baseline to three decimals, e.g. 8
                // becomes 12.
                Assert.Equal(plain * 1.5f, hp - body.GetHealth(), 3);

                // Zero health in the first form: it rises again as the second, with its pair and hitters.
                Barrows.Hit(body, 1e7f);
                // Eight rounds of 50 frames (8 s) give the first form time to die and the risen
                // form time to appear.
                for (int i = 0; i < 8; i++) { World.Frames(50); Barrows.MoveTo(spot); }
                // Unity's overloaded equality reports a destroyed component as null.
                Assert.True(first == null);
                WardenBrain risen = Barrows.Wardens().Single();
                Assert.True(risen.m_risen);
                ZDO zdo = risen.GetComponent<ZNetView>().GetZDO();
                Assert.Equal(arena.GetLong(GatePrefabs.KPair), zdo.GetLong(GatePrefabs.KPair));
                // The hitters string must carry this player's id, so the kill credits them.
                Assert.Contains(Me.GetPlayerID().ToString(), zdo.GetString("Einherjar_Hitters"));

                // Its fire loop burns on its body as long as it stands.
                for (int i = 0; i < 20 && risen.Invulnerable; i++) { World.Frames(25); Barrows.MoveTo(spot); }
                World.Frames(300);
                Assert.NotNull(risen.transform.Find("Visual/fx_fireloop"));

                // The risen form's death: the defeat key, the unlock for its hitters, the arena won, and no troll's death.
                Barrows.Hit(risen.GetComponent<Character>(), 1e7f);
                // Frames of 0.04 s, up to 60 rounds of 25 (60 s), until the arena reports Won.
                for (int i = 0; i < 60 && Barrows.State(arena) != Einherjar.Core.FightState.Won; i++) { World.Frames(25, 0.04f); Barrows.MoveTo(spot); }
                Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_barrowwarden"));
                Assert.True(Wallet.HasBoss("defeated_barrowwarden"));
                Assert.Equal(Einherjar.Core.FightState.Won, Barrows.State(arena));
                Assert.DoesNotContain(Object.FindObjectsByType<ZSFX>(FindObjectsSortMode.None), s => s.name.StartsWith("sfx_troll_death"));
                Assert.Equal("The grave is empty", Barrows.Part<GraveAltar>(arena).GetHoverText());
                string[] loot = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.name).ToArray();
                // Instantiated drops keep Unity's "(Clone)" suffix on their names.
                Assert.Contains(Trophy + "(Clone)", loot);
                Assert.Contains(Soul + "(Clone)", loot);

            }
            finally
            {
                // Destroys every plug-in item left on the ground so later tests find none.
                foreach (ItemDrop loot in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith("Einherjar_")))
                    ZNetScene.instance.Destroy(loot.gameObject);
                Drop("ShieldWood");
                // Restores the boss keys and saves them, undoing the unlock this fight granted.
                Wallet.State.BossKeys = keys;
                Wallet.Save();
                Me.m_baseHP = baseHp;
                // UpdateFood recomputes max health from the restored base before the player is
                // refilled.
                Me.UpdateFood(0f, true);
                Me.SetHealth(Me.GetMaxHealth());
                Barrows.Cleanup(home);
            }
        }

        [Fact]
        public void BossDumpIsWrittenForTheGameVersion()
        {
            // The dump is written into World.Root while the plug-in boots.
            string[] dump = File.ReadAllLines(Path.Combine(World.Root, "einherjar_bossdump.txt"));
            Assert.EndsWith(" r2", dump[0]);
            Assert.Contains("=== Troll", dump);
            // A boss missing from the game is still listed, marked "not found", rather than
            // skipped.
            Assert.Contains(dump, l => l.Contains("BossSvalt_TW") && l.Contains("not found"));
        }
    }
}
