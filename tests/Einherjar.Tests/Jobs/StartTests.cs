/*
 * Checks start-up and configuration of the plugin in the shared world: the boot log, config file,
 * Harmony patch, registered prefabs, components and console commands, and the shop's tab order.
 * Balance settings must rebuild when edited or synced and fall back to defaults on an invalid
 * list. YAML catalogs must be written from their defaults and recover from a broken file. The
 * wallet must load on spawn, migrate legacy values into Echoes and write each change to custom
 * data. Tests that change config, files or custom data restore them in finally blocks for later
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Einherjar.Core;
using Einherjar.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Einherjar.Tests
{
    [Collection("World")]
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchApplied()
        {
            Assert.Contains("Einherjar 0.7.1 loaded", World.Boot);
            // No "skipped" in the boot log means no part of start-up was skipped.
            Assert.DoesNotContain("skipped", World.Boot);
            Assert.True(File.Exists(Path.Combine(World.Root, "config", "einherjar.cfg")));
            // Patches, prefabs, items, components and all fourteen commands are in place.
            Assert.Contains(HarmonyLib.Harmony.GetPatchInfo(typeof(Player).GetMethod("OnSpawned")).Postfixes, p => p.owner == Plugin.Guid);
            Assert.NotNull(ZNetScene.instance.GetPrefab(Mark.MarkPrefab.Name));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("Einherjar_EchoShard"));
            Assert.NotNull(Plugin.Instance.GetComponent<Uses.FireRest>());
            Assert.NotNull(Plugin.Instance.GetComponent<ShopHotkey>());
            // Commands that take an argument get a dummy "x"; the check is only that each one is
            // recognised.
            foreach (string command in new[] { "xpinfo", "debug", "give x", "givexp x", "clearmarks x", "dump x", "toll", "scaling",
                         "setattr x", "equipload", "shop", "fx x", "gates x", "warden clear" })
                Assert.DoesNotContain("Unknown command", World.Run("einherjar_" + command));
            // The eight tabs, in order, as the open shop lists them.
            EchoShop.Open();
            // Tabs are read in hierarchy order under the TabList object, and that order is what
            // the assert compares.
            Transform tabs = GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>().First(t => t.name == "TabList");
            string[] titles = tabs.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text).ToArray();
            // The shop is closed before the comparison so a failure does not leave it open for
            // later tests.
            EchoShop.Close();
            Assert.Equal(new[] { "Stats", "Level Up", "Flask", "Rebirth", "Reforge", "Shop", "Grave", "Messages" }, titles);
        }

        [Fact]
        public void SettingsRebuildOnEditAndSyncAndABadListFallsBack()
        {
            // Bind returns the plugin's existing entry, so the empty default given here is not
            // applied.
            ConfigEntry<string> income = Plugin.Instance.Config.Bind("1 - Income (synced from server)", "IncomePerHour", "");
            string was = income.Value;
            try
            {
                income.Value = "10, 20, 30, 40, 50, 60, 70, 80";
                // The settings are read right after the edit with no reload call, so the edit
                // alone must rebuild them.
                Assert.Equal(10, EinherjarConfig.Settings.IncomePerHour[0]);
                string cfg = File.ReadAllText(Path.Combine(World.Root, "config", "einherjar.cfg"));
                // The edit is also saved to the cfg file, next to other sections and keys.
                Assert.Contains("IncomePerHour = 10, 20, 30", cfg);
                Assert.Contains("[2 - Balance (synced from server)]", cfg);
                Assert.Contains("AttrMax = " + EinherjarConfig.Settings.AttrMax, cfg);
                Assert.Contains("ShopKey = K", cfg);
                // The debug command prints the income for the current tier from the rebuilt
                // settings.
                Assert.Contains("incomePerHour[T]=" + EinherjarConfig.Settings.IncomePerHour[Wallet.Tier], World.Run("einherjar_debug"));

                // Two numbers break the rule of eight positive numbers and trigger the fallback.
                income.Value = "10, 20";
                BalanceSettings fallback = null;
                string log = World.Capture(() => fallback = EinherjarConfig.Settings);
                Assert.Contains("IncomePerHour needs 8 positive numbers; using defaults.", log);
                Assert.Equal(new BalanceSettings().IncomePerHour, fallback.IncomePerHour);

                // A server sync (which a local host never gets) rebuilds the settings too.
                var sync = (Delegate)typeof(SynchronizationManager).GetField("OnConfigurationSynchronized",
                    BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // Jotunn's private sync event is raised through reflection with empty arguments,
                // as a client would receive it.
                sync.DynamicInvoke(null, new Jotunn.Utils.ConfigurationSynchronizationEventArgs());
                // A different settings object shows that the sync rebuilt them instead of reusing
                // the fallback.
                Assert.NotSame(fallback, EinherjarConfig.Settings);
            }
            finally { income.Value = was; }
        }

        [Fact]
        public void CatalogsAreWrittenFromTheDefaultsAndABrokenFileFallsBack()
        {
            string dir = Path.Combine(World.Root, "config", "Einherjar");
            // Each of the six catalog files on disk must match its built-in default text exactly.
            foreach (string file in new[] { "merchant.yaml", "bosses.yaml", "items.yaml", "weapons.yaml", "weights.yaml", "shop.yaml" })
                Assert.Equal(Catalog.DefaultText(file), File.ReadAllText(Path.Combine(dir, file)));
            Assert.NotEmpty(CatalogSync.Merchant);
            Assert.Contains("Troll", CatalogSync.Bosses.Lords);
            Assert.Contains("Club", CatalogSync.Scaling.Overrides.Keys);

            string weapons = Path.Combine(dir, "weapons.yaml");
            // An unclosed list makes the weapons YAML unreadable.
            File.WriteAllText(weapons, "families: [");
            try
            {
                string log = World.Capture(CatalogSync.Init);
                Assert.Contains("Einherjar/weapons.yaml could not be read (", log);
                Assert.Contains("default weapon scaling is used", log);
                Assert.Empty(CatalogSync.Scaling.Overrides);
                // With the file unreadable, overrides are empty and the families are the built-in
                // defaults.
                Assert.Equal(WeaponScaling.DefaultFamilies.Keys, CatalogSync.Scaling.Families.Keys);
            }
            finally
            {
                // The default text is written back and reloaded, so the club override returns for
                // later tests.
                File.WriteAllText(weapons, Catalog.DefaultText("weapons.yaml"));
                World.Capture(CatalogSync.Init);
            }
            Assert.Contains("Club", CatalogSync.Scaling.Overrides.Keys);
        }

        [Fact]
        public void WalletLoadsOnSpawnMigratesOldLaddersAndSavesEachChange()
        {
            Player p = World.Player;
            var saved = new Dictionary<string, string>(p.m_customData);
            try
            {
                // Migrated set to 0 with legacy Vigor 2 and Might 1 sets up an old character
                // awaiting migration.
                p.m_customData["Einherjar.Migrated"] = "0";
                p.m_customData["Einherjar.Debt"] = "0";
                p.m_customData["Einherjar.Vigor"] = "2";
                p.m_customData["Einherjar.Might"] = "1";
                long echoes = Wallet.State.Echoes;
                // The expected refund comes from Leveling.Migrate on an equivalent state at the
                // current tier.
                long refund = Leveling.Migrate(new EinherjarState { LegacyVigor = 2, LegacyMight = 1 }, Wallet.Tier, EinherjarConfig.Settings);

                string log = World.Capture(() => p.OnSpawned(false));
                Assert.Contains("Echo Level: refunded old upgrades as " + refund.ToString("N0") + " Echoes.", log);
                Assert.True(Wallet.Ready);
                Assert.Equal(echoes + refund, Wallet.State.Echoes);
                // The new total is saved at once, as a plain decimal string.
                Assert.Equal((echoes + refund).ToString(), p.m_customData["Einherjar.Echoes"]);
                // Migration marks itself done and zeroes the legacy values, so a later spawn
                // refunds nothing again.
                Assert.Equal(("1", "0", "0"), (p.m_customData["Einherjar.Migrated"], p.m_customData["Einherjar.Vigor"], p.m_customData["Einherjar.Might"]));

                // Earning seven Echoes rewrites the saved total immediately.
                Wallet.Earn(7);
                Assert.Equal((echoes + refund + 7).ToString(), p.m_customData["Einherjar.Echoes"]);
            }
            finally { Wallet.Restore(saved); }
        }
    }
}
