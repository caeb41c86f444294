/*
 * Runs the mod's console commands as typed lines in the booted world and matches what they print
 * against live state: the wallet, the catalogs, EpicMMO levels, marks, tolls, weapon scaling,
 * equip load and effect counts. Kept puts the player's saved data back after tests that change it,
 * and Carrying adds and removes an item around tests that need one; both work through finally
 * blocks, so a failed assertion still restores things.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Einherjar.Core;
using Einherjar.Mark;
using Einherjar.Tombstones;
using EpicMMOSystem;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Einherjar.Tests
{
    /// <summary>The console commands, each run as a typed line on the booted start (admin as the local host).</summary>
    [Collection("World")]
    public class CommandTests
    {
        /// <summary>Runs the body, then puts the player's saved data (wallet and EpicMMO) back as it was. The
        /// biome here counts as found meanwhile, so no discovery pay lands in the wallet during the body.</summary>
        private static void Kept(Action run)
        {
            // The copy is taken before the body runs, because the body writes into this same
            // dictionary.
            var saved = new Dictionary<string, string>(World.Player.m_customData);
            // DiscoveredBiomes is a bit mask, so OR-ing in the current biome marks it found
            // without clearing the others.
            Wallet.State.DiscoveredBiomes |= (int)World.Player.GetCurrentBiome();
            try { run(); }
            finally
            {
                // Cleared first so keys added by the body do not survive, then the copy is written
                // back and the wallet reloaded from it.
                World.Player.m_customData.Clear();
                foreach (var kv in saved) World.Player.m_customData[kv.Key] = kv.Value;
                Wallet.Restore(saved);
            }
        }

        /// <summary>Carries (and with equip, wears) the prefab's item for the body, then takes it away.</summary>
        private static void Carrying(string prefab, int amount, bool equip, Action run)
        {
            Inventory inv = World.Player.GetInventory();
            // The returned item is kept, so that exact stack is the one unequipped and removed
            // afterwards.
            ItemDrop.ItemData item = inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);
            if (equip) World.Player.EquipItem(item);
            try { run(); }
            finally
            {
                // It is unequipped before removal, and the whole stack the body left behind is
                // removed.
                World.Player.UnequipItem(item);
                inv.RemoveItem(item, item.m_stack);
            }
        }

        [Fact]
        public void XpInfoShowsEpicMmoLevelAndLossRange() => Kept(() =>
        {
            // Level 3 with no progress into it gives a fixed line to match.
            LevelSystem.Instance.terminalSetLevel(3);
            Assert.Contains("Einherjar XP: available=True canReset=True level=3 expInLevel=0 loss=0.05-0.25",
                World.Run("einherjar_xpinfo"));
        });

        [Fact]
        public void DebugShowsCatalogCountsAndTheSavedState()
        {
            long echoes = Wallet.State.Echoes;
            string text = World.Run("einherjar_debug");
            // The expected text is built from live values, so these checks hold whatever the
            // wallet and catalogs contain.
            Assert.Contains($"Einherjar: tier={Wallet.Tier} incomePerHour[T]=", text);
            Assert.Contains($"merchant={CatalogSync.Merchant.Count} lords={CatalogSync.Bosses.Lords.Count} itemTiers={CatalogSync.ItemTiers.Count}", text);
            Assert.Contains("  Einherjar.Echoes = " + echoes, text);
            Assert.Contains("  Einherjar.Attr.Might = " + Wallet.State.Attrs[(int)Attr.Might], text);
        }

        [Fact]
        public void GiveAddsEchoesAndANegativeAmountStopsAtZero() => Kept(() =>
        {
            Wallet.State.Debt = 0;
            // Debt is zeroed so the printed line is fixed, and a huge negative gift stops the
            // purse at 0.
            Assert.Contains("Echoes: 0  Debt: 0", World.Run("einherjar_give -999999999"));
            Assert.Contains("Echoes: 500  Debt: 0", World.Run("einherjar_give 500"));
            // The new balance is written to the player's custom data as text.
            Assert.Equal("500", World.Player.m_customData["Einherjar.Echoes"]);
            // An amount that is not a number prints the usage line.
            Assert.Contains("einherjar_give <echoes>", World.Run("einherjar_give lots"));
        });

        [Fact]
        public void GiveXpLevelsUpThroughEpicMmo() => Kept(() =>
        {
            LevelSystem.Instance.terminalSetLevel(1);
            // From level 1, 250 experience reaches level 2 with 150 into it, so 100 took level 1
            // to level 2.
            Assert.Contains("Level 2", World.Run("einherjar_givexp 250"));
            Assert.Equal((2, 150L), (Plugin.Xp.Level, Plugin.Xp.ExpInLevel));
            // Zero experience prints the usage line and raises no level.
            Assert.Contains("einherjar_givexp <xp>", World.Run("einherjar_givexp 0"));
            Assert.Equal(2, Plugin.Xp.Level);
        });

        [Fact]
        public void ClearMarksRemovesTheNamedPlayersMarksThenAll()
        {
            // Spawns a mark prefab at the player and stamps the owner name on its ZDO.
            ZDO Mark(string name)
            {
                GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(MarkPrefab.Name), World.Player.transform.position, Quaternion.identity);
                ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
                zdo.Set(EchoMark.OwnerName, name);
                return zdo;
            }
            ZDO bjorn = Mark("Bjorn"), ingrid = Mark("Ingrid");
            // The lower-case name still matches Bjorn's mark and leaves Ingrid's in place.
            Assert.Contains("Einherjar: removed 1 Echo mark(s).", World.Run("einherjar_clearmarks bjorn"));
            Assert.Null(ZDOMan.instance.GetZDO(bjorn.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(ingrid.m_uid));
            // With no name given, every remaining mark is removed.
            Assert.Contains("Einherjar: removed 1 Echo mark(s).", World.Run("einherjar_clearmarks"));
            Assert.Null(ZDOMan.instance.GetZDO(ingrid.m_uid));
        }

        [Fact]
        public void DumpLogsThePrefabTree()
        {
            string text = World.Run("einherjar_dump " + MarkPrefab.Name);
            Assert.Contains("Logged tree of " + MarkPrefab.Name, text);
            // Each line gives a child's name, position, scale and components, indented two spaces
            // per depth, with + for an active child and - for an inactive one.
            Assert.Contains("Prefab tree of Einherjar_EchoMark:\n+ Einherjar_EchoMark pos=(0.00, 0.00, 0.00) scale=(1.00, 1.00, 1.00) ZNetView Piece EchoMark\n", text);
            // Children by depth, the worn look switched off, the torch's flames kept.
            Assert.Contains("\n  - worn pos=", text);
            Assert.Contains("\n    + flames pos=(0.00, 0.00, 0.00) scale=(1.00, 1.00, 1.00) ParticleSystem\n", text);
            // An unknown prefab name is reported instead of dumped.
            Assert.Contains("No prefab Nothing", World.Run("einherjar_dump Nothing"));
        }

        [Fact]
        public void TollValuesEachCarriedStackAndTheGraveToll() => Carrying("Bronze", 5, false, () => Carrying("SwordIron", 1, false, () =>
        {
            ItemValuation v = RecipeBook.Valuation;
            // The expected figures are worked out here with RecipeBook's valuation at quality 1
            // and with Tombstone.Toll at the current tier.
            double bronze = v.Value("Bronze", 1, 5), sword = v.Value("SwordIron", 1, 1);
            double toll = Tombstone.Toll(bronze + sword, Wallet.Tier, EinherjarConfig.Settings);
            string text = World.Run("einherjar_toll");
            Assert.Contains($"Einherjar toll check: 2 stacks, value {bronze + sword:N0}, toll {toll:N0} (tier {Wallet.Tier})", text);
            Assert.Contains($"  {bronze,8:N0}  Bronze x5 q1 (material)", text);
            Assert.Contains($"  {sword,8:N0}  SwordIron x1 q1\n", text);
            // Stacks are listed from most to least valuable.
            Assert.True(text.IndexOf(sword > bronze ? "SwordIron x1" : "Bronze x5") < text.IndexOf(sword > bronze ? "Bronze x5" : "SwordIron x1"));
        }));

        [Fact]
        public void ScalingShowsTheEquippedWeaponsRequirementAndThePatches() => Carrying("SwordIron", 1, true, () =>
        {
            string text = World.Run("einherjar_scaling");
            // An untouched character sits at Echo level 1 with every attribute at 5.
            Assert.Contains("Echo Level 1: Vitality 5, Fortitude 5, Might 5, Finesse 5, Arcana 5", text);
            // Under the tier-2 requirement, with the off hand free.
            Assert.Contains("  SwordIron: Finesse C, tier 2, needs 13, effective 5 (two-handed) -> damage x0.6, stamina x1.5, block x0.6", text);
            // The command also lists the GetDamage postfixes in the order they run, with this
            // mod's first.
            Assert.Contains("  GetDamage postfixes (in order): einherjar(", text);
        });

        [Fact]
        public void SetAttrSetsAndClampsAnAttribute() => Kept(() =>
        {
            // Attribute names are matched regardless of case, and the new value is saved as text.
            Assert.Contains("Might = 30", World.Run("einherjar_setattr might 30"));
            Assert.Equal("30", World.Player.m_customData["Einherjar.Attr.Might"]);
            int max = EinherjarConfig.Settings.AttrMax;
            // A value above AttrMax is clamped to it.
            Assert.Contains("Finesse = " + max, World.Run("einherjar_setattr Finesse 100000"));
            Assert.Equal(max, Wallet.State.Attrs[(int)Attr.Finesse]);
        });

        [Fact]
        public void EquipLoadShowsTheWornLoadAndDumpsTheGear() => Carrying("ArmorIronChest", 1, true, () =>
        {
            string text = World.Run("einherjar_equipload");
            // A chest piece loads by its armour (20), not its weight (15).
            Assert.Contains("Equip load 11.0 / 30.0 (37%) Medium: roll speed x1, distance x1, invincible x1, stamina x1\n  ArmorIronChest: 11.0", text);
            string dump = World.Run("einherjar_equipload dump");
            // Rows are counted by their tab-separated prefix and must match the count the command
            // announces.
            int rows = Regex.Matches(dump, "EQUIPLOAD\t").Count;
            Assert.Contains(rows + " gear items written to the BepInEx log", dump);
            // Each row gives prefab, slot and weight, and the chest weighs 15.
            Assert.Contains("EQUIPLOAD\tArmorIronChest\tChest\t15", dump);
        });

        [Fact]
        public void FxCensusCountsSmokeAndParticleSystemsInTheRadius()
        {
            Vector3 at = World.Player.transform.position;
            var made = new List<GameObject>();
            // Every object made is recorded so finally can destroy it; Destroy takes effect at the
            // end of a frame, so one frame is run before the next test.
            GameObject Make(string name, Vector3 pos, Type type)
            {
                var go = new GameObject(name, type);
                go.transform.position = pos;
                made.Add(go);
                return go;
            }
            Make("census_smoke", at, typeof(Smoke));
            Make("census_smoke", at + new Vector3(30f, 0f, 0f), typeof(Smoke));
            Make("census_fire", at + Vector3.up, typeof(ParticleSystem));
            Make("census_fire", at, typeof(ParticleSystem));
            Make("census_fire", at + new Vector3(0f, 0f, 30f), typeof(ParticleSystem));
            try
            {
                // Within 10 m are the near smoke and the two fires at the player and 1 m above;
                // the others are 30 m off.
                string text = World.Run("einherjar_fx census 10");
                Assert.Contains("Smoke puffs: 1 within 10 m, 2 in the world", text);
                Assert.Contains("Particle systems playing within 10 m: 2, particles: 0", text);
                // New particle systems hold no particles yet, and both near fires are grouped
                // under their one name.
                Assert.Contains("       0  x2   census_fire", text);
                // With no radius given the census uses 40 m, which takes in the smoke 30 m away.
                Assert.Contains("Smoke puffs: 2 within 40 m", World.Run("einherjar_fx census"));
            }
            finally { foreach (GameObject go in made) Object.Destroy(go); World.Frames(1); }
        }
    }
}
