/*
 * Drives the Echo Shop window through its live UI in a running world. ShopKit finds the shop root
 * under Jotunn's front GUI canvas, finds rows by a label substring and buttons by their exact
 * text, parses the right-aligned price column, and invokes button handlers directly. Each fact
 * runs in the shared World collection, so most wrap their body in ShopKit.Keep, which snapshots
 * the player's custom data and existing graves and restores them afterwards. A typical test grants
 * Echoes by console command, opens a tab, reads a price, clicks, and then compares the wallet
 * against the balance before minus that price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using Einherjar.Reforging;
using Einherjar.UI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Einherjar.Tests.Jobs
{
    /// <summary>Driving the Echo Shop window as a player would: keys, tabs and buttons by their labels.</summary>
    internal static class ShopKit
    {
        private static Player Me => PlayKit.Me;
        /// <summary>
        /// Looked up by name on every access rather than cached, so it always reflects whatever
        /// shop object currently sits under the front canvas.
        /// </summary>
        public static Transform Window => GUIManager.CustomGUIFront.transform.Find("EinherjarEchoShop");
        /// <summary>
        /// Joins the text of every active Text under the given transform, or the whole window when
        /// none is given, one per line; assertions search this, and failure messages print it.
        /// </summary>
        public static string Texts(Transform under = null) =>
            string.Join("\n", (under ?? Window).GetComponentsInChildren<Text>().Select(t => t.text));

        /// <summary>The row of the shown tab holding a label that contains the text.</summary>
        public static Transform Row(string text) =>
            Window.Find("ContentBox/Content").GetComponentsInChildren<Text>().First(t => t.text.Contains(text)).transform.parent;

        /// <summary>The price or payout a row shows in its right-aligned column.</summary>
        public static long Price(Transform row) =>
            long.Parse(row.GetComponentsInChildren<Text>().First(t => t.alignment == TextAnchor.MiddleRight).text.Replace(",", ""));

        /// <summary>
        /// Labels are matched exactly against the first Text under each active button, inactive
        /// labels included; returns null rather than throwing when nothing matches, and the first
        /// in hierarchy order wins when labels repeat.
        /// </summary>
        public static Button Button(string label, Transform under = null) =>
            (under ?? Window).GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>(true)?.text == label);

        /// <summary>Clicks a shown, enabled button by its label.</summary>
        public static string Click(Button b) => World.Capture(b.onClick.Invoke) + World.Frames(1);

        /// <summary>The main button of the row holding the text.</summary>
        public static Button Buy(string text) => Row(text).GetComponentInChildren<Button>();

        /// <summary>
        /// Unlike the overload taking a Button, this one returns no captured output and advances no
        /// frames.
        /// </summary>
        public static void Click(string label, Transform under = null)
        {
            Button b = Button(label, under);
            // A missing or disabled button fails here with the searched area's texts, instead of
            // as a null reference on the next line.
            Assert.True(b != null && b.interactable, "no enabled button '" + label + "' in:\n" + Texts(under));
            b.onClick.Invoke();
        }

        /// <summary>Opens the shop with its key and shows a tab.</summary>
        public static void Open(string tab)
        {
            // K toggles the shop, so it is pressed only while the shop is closed; pressing it on
            // an open shop would shut it, and the tab click would then fail.
            if (!EchoShop.IsOpen) World.Frames(1, 0.02f, KeyCode.K);
            Click(tab);
        }

        /// <summary>The player dies and, ten seconds on, spawns again.</summary>
        public static void Die()
        {
            PlayKit.Kill(Me);
            // Eleven frames of one second cover the ten-second respawn with a second to spare.
            World.Frames(11, 1f);
        }

        /// <summary>Runs the body, then closes the shop and puts the character's saved data (wallet,
        /// EpicMMO) back as it was, loading the wallet again as a spawn does, and takes away graves
        /// it left.</summary>
        public static void Keep(Action body)
        {
            // Copied before the body runs because spending, levelling and dying all write into the
            // player's custom data.
            var saved = new Dictionary<string, string>(Me.m_customData);
            // Graves that already exist are recorded so cleanup destroys only those the body
            // created.
            var graves = UnityEngine.Object.FindObjectsOfType<TombStone>();
            // Cleanup sits in finally, so a failed assertion still resets the shared world for the
            // next test in the collection.
            try { body(); }
            finally
            {
                EchoShop.Close();
                foreach (TombStone grave in UnityEngine.Object.FindObjectsOfType<TombStone>().Except(graves))
                    ZNetScene.instance.Destroy(grave.gameObject);
                // Clearing before copying back drops keys the body added, not just values it
                // changed.
                Me.m_customData.Clear();
                foreach (var kv in saved) Me.m_customData[kv.Key] = kv.Value;
                // The wallet holds state loaded from custom data, so restoring the dictionary
                // alone would leave Wallet.State with the body's values until it is loaded again.
                Wallet.Load(Me);
                World.Frames(1);
            }
        }
    }

    /// <summary>
    /// The World collection makes xUnit run these facts one at a time against the single game
    /// world, never in parallel with other World tests.
    /// </summary>
    [Collection("World")]
    public class ShopTests
    {
        private static Player Me => PlayKit.Me;

        [Fact]
        public void ShopKeyAndInventoryButtonOpenItAndEscapeKOrCloseShutIt()
        {
            World.Frames(1, 0.02f, KeyCode.K);
            Assert.True(EchoShop.IsOpen);
            World.Frames(1, 0.02f, KeyCode.Escape);
            Assert.False(EchoShop.IsOpen);
            // Escape that closes the shop must not also open the game's pause menu.
            Assert.False(Menu.IsVisible());

            // The hotkey may run after the shop's own Update: the press that shuts the shop does not open it again.
            UnityEngine.Object.DestroyImmediate(Plugin.Instance.GetComponent<ShopHotkey>());
            // Re-adding the hotkey changes when it updates relative to the shop, so the next two K
            // presses check that one press toggles exactly once in that order as well.
            Plugin.Instance.gameObject.AddComponent<ShopHotkey>();
            World.Frames(1, 0.02f, KeyCode.K);
            Assert.True(EchoShop.IsOpen);
            World.Frames(1, 0.02f, KeyCode.K);
            Assert.False(EchoShop.IsOpen);

            InventoryGui.instance.Show(null);
            // Single also asserts that the inventory holds exactly one button with this name.
            InventoryGui.instance.GetComponentsInChildren<Button>().Single(b => b.name == "EinherjarEchoShopButton").onClick.Invoke();
            Assert.True(EchoShop.IsOpen);
            // Opening the shop from the inventory hides the inventory.
            Assert.False(InventoryGui.IsVisible());
            ShopKit.Click("Close");
            Assert.False(EchoShop.IsOpen);

            // Bound to Escape, the key opens the shop and the next press shuts it.
            var key = EinherjarConfig.ShopKey.Value;
            // Escape also closes the shop, so this binding checks that one press opens and the
            // next closes; finally puts the configured key back for later tests.
            EinherjarConfig.ShopKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.Escape);
            try
            {
                World.Frames(1, 0.02f, KeyCode.Escape);
                Assert.True(EchoShop.IsOpen);
                World.Frames(1, 0.02f, KeyCode.Escape);
                Assert.False(EchoShop.IsOpen);
                Assert.False(Menu.IsVisible());
            }
            finally { EinherjarConfig.ShopKey.Value = key; }
        }

        [Fact]
        public void StatsTabShowsTheCharacter()
        {
            // A club is equipped so the equipment section has a right-hand entry to list.
            var club = Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            Me.EquipItem(club);
            try
            {
                ShopKit.Open("Stats");
                string shown = ShopKit.Texts();
                // The expected level comes from Leveling.EchoLevel on the live wallet and
                // settings, so the check holds whatever the balance values are.
                Assert.Contains("Echo Level " + Leveling.EchoLevel(Wallet.State, EinherjarConfig.Settings), shown);
                // "</color>" closes the label's rich-text colour tag, so the value is expected
                // right after the coloured label.
                Assert.Contains("Health</color> " + Me.GetMaxHealth().ToString("0"), shown);
                Assert.Contains("Right hand</color>  Club", shown);
            }
            finally
            {
                // This test does not use Keep, so it closes the shop and removes the club itself.
                EchoShop.Close();
                PlayKit.Remove("Club");
            }
        }

        [Fact]
        public void LevelUpStagesConfirmsAndRedistributes() => ShopKit.Keep(() =>
        {
            // The grant is far above the price of one staged point, so Confirm cannot be disabled
            // for lack of Echoes.
            World.Run("einherjar_give 100000");
            ShopKit.Open("Level Up");
            var st = Wallet.State;
            int vitality = st.Attrs[(int)Attr.Vitality];
            // The price of staging one point is taken from Leveling before clicking, so the drop
            // in Echoes can be compared with it.
            long before = st.Echoes, price = Leveling.StagedPrice(st, 1, Wallet.Tier, EinherjarConfig.Settings);
            // Each attribute row has its own "+", so the search is limited to the Vitality row.
            ShopKit.Click("+", ShopKit.Row("Vitality"));
            ShopKit.Click("Confirm");
            Assert.Equal(vitality + 1, Wallet.State.Attrs[(int)Attr.Vitality]);
            Assert.Equal(before - price, Wallet.State.Echoes);

            // Redistribute returns the placed point to the free pool.
            ShopKit.Click("Buy", ShopKit.Row("Redistribute"));
            Assert.Equal(vitality, Wallet.State.Attrs[(int)Attr.Vitality]);
            // Exactly one free point shows that Redistribute returned only the point placed above.
            Assert.Equal(1, Wallet.State.FreePoints);

            // With LevelUpAtFire on, staged points wait for a fire.
            var gate = Plugin.Instance.Config.Bind("2 - Balance (synced from server)", "LevelUpAtFire", 0);
            // Bind returns the entry the plugin already bound, so setting it changes the running
            // settings; finally sets it back to 0.
            gate.Value = 1;
            try
            {
                ShopKit.Click("+", ShopKit.Row("Vitality"));
                Assert.Contains("Rest at a fire to confirm", ShopKit.Texts());
                // The point stays staged: Confirm is still shown but not clickable.
                Assert.False(ShopKit.Button("Confirm").interactable);
            }
            finally { gate.Value = 0; }
        });

        [Fact]
        public void FlaskTabBuysChargeAndPotency() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 100000");
            var s = EinherjarConfig.Settings;
            // Baselines are read before buying, so the asserts check increments rather than
            // absolute values.
            int charges = Wallet.State.MaxCharges(s);
            double potency = Wallet.State.Potency(s);
            ShopKit.Open("Flask");
            // Each row's price is read just before its own Buy click, so the sum is exactly what
            // the two purchases cost.
            long before = Wallet.State.Echoes, price = ShopKit.Price(ShopKit.Row("Charge"));
            ShopKit.Click("Buy", ShopKit.Row("Charge"));
            price += ShopKit.Price(ShopKit.Row("Potency"));
            ShopKit.Click("Buy", ShopKit.Row("Potency"));
            Assert.Equal(charges + 1, Wallet.State.MaxCharges(s));
            // Potency is a double and is compared to six decimal places.
            Assert.Equal(potency + s.PotencyStep, Wallet.State.Potency(s), 6);
            Assert.Equal(before - price, Wallet.State.Echoes);
        });

        [Fact]
        public void RebirthTabRebirthsRespecsAndBuysBack() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 1000000");
            // The XP grant has to lift the character to RebirthMinLevel, which the next line
            // checks before anything is bought.
            World.Run("einherjar_givexp 100000");
            Assert.True(Plugin.Xp.Level >= EinherjarConfig.Settings.RebirthMinLevel);
            ShopKit.Open("Rebirth");
            ShopKit.Click("Buy", ShopKit.Row("Respec"));
            Assert.Equal(1, Wallet.State.Respecs);
            ShopKit.Click("Buy", ShopKit.Row("Rebirth"));
            Assert.Equal(1, Wallet.State.Rebirths);
            // Rebirth puts the character back to level 1.
            Assert.Equal(1, Plugin.Xp.Level);

            // The XP a lost grave held, as a death leaves it, comes back for Echoes.
            Wallet.State.LostXp = 60;
            // Both fields are set directly and the shop refreshed, so the Buy back row appears
            // without a real death.
            Wallet.State.LostXpBuyable = true;
            EchoShop.Refresh();
            ShopKit.Click("Buy", ShopKit.Row("Buy back"));
            // The 60 XP returns as progress inside level 1.
            Assert.Equal(60, Plugin.Xp.ExpInLevel);
            Assert.Equal(0, Wallet.State.LostXp);
        });

        [Fact]
        public void ReforgeTabReforgesWornGear() => ShopKit.Keep(() =>
        {
            var club = Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            Me.EquipItem(club);
            try
            {
                World.Run("einherjar_give 100000");
                ShopKit.Open("Reforge");
                // The cost is read before the click that raises the club's reforge level.
                long before = Wallet.State.Echoes, cost = ShopKit.Price(ShopKit.Row("Club"));
                ShopKit.Click("Reforge", ShopKit.Row("Club"));
                Assert.Equal(1, ReforgeItems.LevelOf(club));
                Assert.Equal(before - cost, Wallet.State.Echoes);
                // The new level shows in the tab as "+1".
                Assert.Contains("+1", ShopKit.Texts());
            }
            finally { PlayKit.Remove("Club"); }
        });

        [Fact]
        public void ShopTabBuysByCategoryAmountAndSearch() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 100000");
            ShopKit.Open("Shop");
            ShopKit.Click("Materials");
            ShopKit.Click("x1");
            long before = Wallet.State.Echoes, price = ShopKit.Price(ShopKit.Row("5x</color> Wood"));
            // The shown price must equal EchoMarket.Total for five units at the catalog unit
            // price, which ties the display to the market formula.
            Assert.Equal(EchoMarket.Total(Market.ShopCatalog.Find("Wood").UnitPrice, 5), price);
            ShopKit.Click("Buy", ShopKit.Row("5x</color> Wood"));
            Assert.Equal(5, PlayKit.Count("Wood"));
            Assert.Equal(before - price, Wallet.State.Echoes);

            // A search covers every category; an item of a later tier stays hidden.
            ShopKit.Window.GetComponentInChildren<InputField>().text = "club";
            // The field's text is set directly, with no key events, and the club is still found
            // while Materials is the selected category.
            ShopKit.Click("Buy", ShopKit.Row("Club"));
            Assert.Equal(1, PlayKit.Count("Club"));
            ShopKit.Window.GetComponentInChildren<InputField>().text = "iron";
            // Iron goods belong to a later tier, so the search shows the empty-result text.
            Assert.Contains("No unlocked item matches.", ShopKit.Texts());
            ShopKit.Window.GetComponentInChildren<InputField>().text = "";
            ShopKit.Click("x5");
            // Click asserts that both the x5 and x20 buttons exist and are enabled.
            ShopKit.Click("x20");
            PlayKit.Remove("Wood");
            PlayKit.Remove("Club");
        });

        [Fact]
        public void SellingAWholeStackAsksSureFirst() => ShopKit.Keep(() =>
        {
            // An upgraded club worn to half: paid its upgrade too, by the share of durability left.
            var club = Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            // Quality 2 gives the club the upgrade that UpgradeValue[2] prices.
            club.m_quality = 2;
            // Half of max durability is the 0.5 share passed to SellUnit below.
            club.m_durability = club.GetMaxDurability() / 2f;
            var entry = Market.ShopCatalog.Find("Club");
            // A positive upgrade value makes sure the upgrade actually adds to the payout being
            // checked.
            Assert.True(entry.UpgradeValue[2] > 0);
            // The expected payout is built from the same EchoMarket functions: SellUnit from base
            // price, upgrade value, durability share and settings, then SellTotal for one unit.
            long pays = EchoMarket.SellTotal(EchoMarket.SellUnit(entry.SellPrice, entry.UpgradeValue[2], 0.5, EinherjarConfig.Settings), 1);

            ShopKit.Open("Shop");
            ShopKit.Click("Weapons");
            // The mode button is clicked here and again at the end, so it is left as it was found.
            ShopKit.Click("Buying");
            Transform row = ShopKit.Row("Club");
            Assert.Equal(pays, ShopKit.Price(row));
            Assert.Contains("50% durability", ShopKit.Texts(row));
            long before = Wallet.State.Echoes;

            // The first Sell click only arms the row, whose button then reads "Sure?".
            ShopKit.Click("Sell", row);
            ShopKit.Click("Sure?", ShopKit.Row("Club"));
            Assert.Equal(1, PlayKit.Count("Club"));          // a double-click sells nothing
            // Twenty frames of 0.02 seconds put the next click outside the double-click guard, so
            // this one sells.
            World.Frames(20, 0.02f);
            ShopKit.Click("Sure?", ShopKit.Row("Club"));
            Assert.Equal(0, PlayKit.Count("Club"));
            // The wallet rises by exactly the payout computed above.
            Assert.Equal(before + pays, Wallet.State.Echoes);
            ShopKit.Click("Selling");
        });

        /// <summary>The player is gone when the pull's answer arrives.</summary>
        private static void Absent() => Player.m_localPlayer = null;

        [Fact]
        public void GraveTabRecoversTheNewestGraveFromAfar() => ShopKit.Keep(() =>
        {
            // The Echoes carried at death go into the grave along with the items, as the summary
            // text below checks.
            World.Run("einherjar_give 50000");
            long carried = Wallet.State.Echoes;
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
            ShopKit.Die();
            // Death moves the wood out of the inventory and into the grave.
            Assert.Equal(0, PlayKit.Count("Wood"));
            // A fresh grant after death pays the recovery cost.
            World.Run("einherjar_give 20000");

            ShopKit.Open("Grave");
            // Two frames give the tab time to get its answer, so the searching text is gone.
            World.Frames(2);
            Assert.Contains($"1 item stacks and {carried:N0} Echoes", ShopKit.Texts());
            Assert.DoesNotContain("Looking for your grave...", ShopKit.Texts());
            long left = Wallet.State.Echoes, cost = ShopKit.Price(ShopKit.Row("Newest grave"));
            // Capture collects the log output of the click and of three more frames, so the
            // message written when the pull completes is included.
            string said = World.Capture(() => ShopKit.Click("Recover")) + World.Frames(3);
            Assert.Equal(10, PlayKit.Count("Wood"));
            // Recovery returns the grave's Echoes and charges the cost the row showed.
            Assert.Equal(left + carried - cost, Wallet.State.Echoes);
            Assert.Contains("Grave recovered", said);
            Assert.True(PlayKit.Banner("ECHOES RETRIEVED"));
            Assert.Contains("You have no grave to recover.", ShopKit.Texts());
            PlayKit.Remove("Wood");

            // A pull answered while no player stands to take it is taken at the next spawn.
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 10);
            ShopKit.Die();
            World.Run("einherjar_give 20000");
            ShopKit.Open("Grave");
            Player me = Me;
            // The Harmony patch runs Absent as a prefix to GraveRemote.OnPulled, clearing the
            // local player just before the answer is handled.
            var harmony = new HarmonyLib.Harmony("einherjar.tests.absent");
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Tombstones.GraveRemote), "OnPulled"), new HarmonyLib.HarmonyMethod(typeof(ShopTests), nameof(Absent)));
            // The finally removes the patch and restores the player even if the click throws.
            try { ShopKit.Click("Recover"); }
            finally { harmony.UnpatchAll(harmony.Id); Player.m_localPlayer = me; }
            // With no player to receive it, nothing reached the inventory.
            Assert.Equal(0, PlayKit.Count("Wood"));
            // Calling OnSpawned directly replays a spawn, which hands over the waiting recovery.
            Me.OnSpawned(false);
            Assert.Equal(10, PlayKit.Count("Wood"));
            PlayKit.Remove("Wood");
        });

        [Fact]
        public void MessagesTabComposesAndPlacesAMessage() => ShopKit.Keep(() =>
        {
            ShopKit.Open("Messages");
            // Stepping the Word row changes the message away from its first wording.
            ShopKit.Click(">", ShopKit.Row("Word"));
            // The composed message is the single shown line that starts with a quote mark, and the
            // quotes are trimmed off.
            string message = ShopKit.Texts().Split('\n').Single(t => t.StartsWith("\"")).Trim('"');
            Assert.NotEqual("an enemy ahead", message);
            ShopKit.Click("Place here");
            // Placing a message closes the shop.
            Assert.False(EchoShop.IsOpen);
            // The placed object is found by the text stored in its ZDO, which must match the
            // composed message.
            var placed = UnityEngine.Object.FindObjectsOfType<Messages.GroundMessage>()
                .Single(m => m.GetComponent<ZNetView>().GetZDO().GetString(Messages.GroundMessage.TextKey, "") == message);
            Assert.Equal(1, Messages.MessagePrefab.Count);
            // The placed message is destroyed so later tests see none.
            ZNetScene.instance.Destroy(placed.gameObject);
        });

        [Fact]
        public void ShopCommandListsAndDumpsPricedItems()
        {
            Assert.Contains($"Echo shop: {Market.ShopCatalog.Items.Count} items", World.Run("einherjar_shop"));
            var wood = Market.ShopCatalog.Find("Wood");
            // The expected dump line is tab-separated: SHOP marker, name, category, tier, an empty
            // column, then the unit price without decimals.
            string line = $"SHOP\tWood\tMaterials\t{wood.Tier}\t\t{wood.UnitPrice:0}";
            string dump = World.Run("einherjar_shop dump");
            Assert.Contains(line, dump);
            Assert.Contains("Written to the BepInEx log (lines start with SHOP).", dump);
            // The same line must also reach the BepInEx log file under the world root.
            Assert.Contains(line, System.IO.File.ReadAllText(System.IO.Path.Combine(World.Root, "LogOutput.log")));
        }

        [Fact]
        public void BossKilledByThePlayerRaisesTheirShopTierAndUnlocksItsGoods() => ShopKit.Keep(() =>
        {
            ShopKit.Open("Shop");
            // Searching "belt" before the kill confirms that Belt Strength is still locked.
            ShopKit.Window.GetComponentInChildren<InputField>().text = "belt";
            Assert.Contains("No unlocked item matches.", ShopKit.Texts());
            int tier = Wallet.ShopTier;

            // Eikthyr is spawned five units ahead of the player.
            var boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), Me.transform.position + Vector3.forward * 5f, Quaternion.identity).GetComponent<Character>();
            string said = PlayKit.Kill(boss) + World.Frames(3);
            try
            {
                Assert.Contains("defeated_eikthyr", Wallet.State.BossKeys);
                // One boss kill raises the shop tier by exactly one.
                Assert.Equal(tier + 1, Wallet.ShopTier);
                Assert.Contains("Echo Shop: tier " + (tier + 1) + " unlocked", said);
                Assert.NotNull(ShopKit.Button("Buy", ShopKit.Row("Belt Strength")));
                Assert.True(PlayKit.Banner("GREAT ENEMY FELLED"));
            }
            finally
            {
                ShopKit.Window.GetComponentInChildren<InputField>().text = "";
                // The boss key is also a world global key, which Keep does not restore, so it is
                // removed here to keep later tests at the lower tier.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                // Echo Shards in the inventory are removed in cleanup.
                PlayKit.Remove(Items.EchoShard.Prefab);
            }
        });

        [Fact]
        public void BossDownWhileItsHitterIsDeadUnlocksOnRespawn() => ShopKit.Keep(() =>
        {
            int tier = Wallet.ShopTier;
            var boss = PlayKit.Spawn("Eikthyr", Me.transform.position + Vector3.forward * 5f);
            // A small hit by the player first makes them a hitter of the boss.
            PlayKit.Strike(boss, 1f, Me);
            PlayKit.Kill(Me);
            World.Frames(1);
            try
            {
                // The killing blow is struck with no attacker given, while the player who hit
                // earlier is dead.
                string said = World.Capture(() => PlayKit.Strike(boss, 1e7f));
                Assert.Contains("Boss unlock: defeated_eikthyr", said);
                // While the player is dead, the unlock is logged but not yet written into the
                // wallet.
                Assert.DoesNotContain("defeated_eikthyr", Wallet.State.BossKeys);
                // After the respawn delay, the unlock waiting for the player is applied.
                World.Frames(11, 1f);
                Assert.Contains("defeated_eikthyr", Wallet.State.BossKeys);
                Assert.Equal(tier + 1, Wallet.ShopTier);
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr"); }
        });
    }
}
