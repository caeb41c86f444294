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
        public static Player Me => Player.m_localPlayer;
        public static Transform Window => GUIManager.CustomGUIFront.transform.Find("EinherjarEchoShop");
        public static string Texts(Transform under = null) =>
            string.Join("\n", (under ?? Window).GetComponentsInChildren<Text>().Select(t => t.text));

        /// <summary>The row of the shown tab holding a label that contains the text.</summary>
        public static Transform Row(string text) =>
            Window.Find("ContentBox/Content").GetComponentsInChildren<Text>().First(t => t.text.Contains(text)).transform.parent;

        public static Button Button(string label, Transform under = null) =>
            (under ?? Window).GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>(true)?.text == label);

        /// <summary>Clicks a shown, enabled button by its label.</summary>
        public static void Click(string label, Transform under = null)
        {
            Button b = Button(label, under);
            Assert.True(b != null && b.interactable, "no enabled button '" + label + "' in:\n" + Texts(under));
            b.onClick.Invoke();
        }

        /// <summary>Opens the shop with its key and shows a tab.</summary>
        public static void Open(string tab)
        {
            if (!EchoShop.IsOpen) World.Frames(1, 0.02f, KeyCode.K);
            Click(tab);
        }

        public static int Count(string prefab) =>
            Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static void Remove(string prefab)
        {
            foreach (var i in Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToList())
                Me.GetInventory().RemoveItem(i, i.m_stack);
        }

        /// <summary>Runs the body, then closes the shop and puts the character's saved data (wallet,
        /// EpicMMO) back as it was, loading the wallet again as a spawn does.</summary>
        public static void Keep(Action body)
        {
            var saved = new Dictionary<string, string>(Me.m_customData);
            try { body(); }
            finally
            {
                EchoShop.Close();
                Me.m_customData.Clear();
                foreach (var kv in saved) Me.m_customData[kv.Key] = kv.Value;
                Wallet.Load(Me);
                World.Frames(1);
            }
        }
    }

    [Collection("World")]
    public class ShopTests
    {
        private static Player Me => ShopKit.Me;

        [Fact]
        public void ShopKeyAndInventoryButtonOpenItAndEscapeKOrCloseShutIt()
        {
            World.Frames(1, 0.02f, KeyCode.K);
            Assert.True(EchoShop.IsOpen);
            World.Frames(1, 0.02f, KeyCode.Escape);
            Assert.False(EchoShop.IsOpen);
            Assert.False(Menu.IsVisible());

            World.Frames(1, 0.02f, KeyCode.K);
            Assert.True(EchoShop.IsOpen);
            World.Frames(1, 0.02f, KeyCode.K);
            Assert.False(EchoShop.IsOpen);

            InventoryGui.instance.Show(null);
            InventoryGui.instance.GetComponentsInChildren<Button>().Single(b => b.name == "EinherjarEchoShopButton").onClick.Invoke();
            Assert.True(EchoShop.IsOpen);
            Assert.False(InventoryGui.IsVisible());
            ShopKit.Click("Close");
            Assert.False(EchoShop.IsOpen);
        }

        [Fact]
        public void StatsTabShowsTheCharacter()
        {
            var club = Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            Me.EquipItem(club);
            try
            {
                ShopKit.Open("Stats");
                string shown = ShopKit.Texts();
                Assert.Contains("Echo Level " + Leveling.EchoLevel(Wallet.State, EinherjarConfig.Settings), shown);
                Assert.Contains("Health</color> " + Me.GetMaxHealth().ToString("0"), shown);
                Assert.Contains("Right hand</color>  Club", shown);
            }
            finally
            {
                EchoShop.Close();
                ShopKit.Remove("Club");
            }
        }

        [Fact]
        public void LevelUpStagesConfirmsAndRedistributes() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 100000");
            var st = Wallet.State;
            int vitality = st.Attrs[(int)Attr.Vitality];
            long price = Leveling.StagedPrice(st, 1, Wallet.Tier, EinherjarConfig.Settings);
            ShopKit.Open("Level Up");
            ShopKit.Click("+", ShopKit.Row("Vitality"));
            ShopKit.Click("Confirm");
            Assert.Equal(vitality + 1, Wallet.State.Attrs[(int)Attr.Vitality]);
            Assert.Equal(100000 - price, Wallet.State.Echoes);

            // Redistribute returns the placed point to the free pool.
            ShopKit.Click("Buy", ShopKit.Row("Redistribute"));
            Assert.Equal(vitality, Wallet.State.Attrs[(int)Attr.Vitality]);
            Assert.Equal(1, Wallet.State.FreePoints);

            // With LevelUpAtFire on, staged points wait for a fire.
            var gate = Plugin.Instance.Config.Bind("2 - Balance (synced from server)", "LevelUpAtFire", 0);
            gate.Value = 1;
            try
            {
                ShopKit.Click("+", ShopKit.Row("Vitality"));
                Assert.Contains("Rest at a fire to confirm", ShopKit.Texts());
                Assert.False(ShopKit.Button("Confirm").interactable);
            }
            finally { gate.Value = 0; }
        });

        [Fact]
        public void FlaskTabBuysChargeAndPotency() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 100000");
            var s = EinherjarConfig.Settings;
            int charges = Wallet.State.MaxCharges(s);
            double potency = Wallet.State.Potency(s);
            ShopKit.Open("Flask");
            ShopKit.Click("Buy", ShopKit.Row("Charge"));
            ShopKit.Click("Buy", ShopKit.Row("Potency"));
            Assert.Equal(charges + 1, Wallet.State.MaxCharges(s));
            Assert.Equal(potency + s.PotencyStep, Wallet.State.Potency(s), 6);
            Assert.Equal(100000 - 3300 - 5000, Wallet.State.Echoes);
        });

        [Fact]
        public void RebirthTabRebirthsRespecsAndBuysBack() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 1000000");
            World.Run("einherjar_givexp 100000");
            Assert.True(Plugin.Xp.Level >= EinherjarConfig.Settings.RebirthMinLevel);
            ShopKit.Open("Rebirth");
            ShopKit.Click("Buy", ShopKit.Row("Respec"));
            Assert.Equal(1, Wallet.State.Respecs);
            ShopKit.Click("Buy", ShopKit.Row("Rebirth"));
            Assert.Equal(1, Wallet.State.Rebirths);
            Assert.Equal(1, Plugin.Xp.Level);

            // The XP a lost grave held, as a death leaves it, comes back for Echoes.
            Wallet.State.LostXp = 60;
            Wallet.State.LostXpBuyable = true;
            EchoShop.Refresh();
            ShopKit.Click("Buy", ShopKit.Row("Buy back"));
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
                long cost = ReforgeItems.NextCost(club);
                ShopKit.Open("Reforge");
                ShopKit.Click("Reforge", ShopKit.Row("Club"));
                Assert.Equal(1, ReforgeItems.LevelOf(club));
                Assert.Equal(100000 - cost, Wallet.State.Echoes);
                Assert.Contains("+1", ShopKit.Texts());
            }
            finally { ShopKit.Remove("Club"); }
        });

        [Fact]
        public void ShopTabBuysByCategoryAmountAndSearch() => ShopKit.Keep(() =>
        {
            World.Run("einherjar_give 100000");
            ShopKit.Open("Shop");
            ShopKit.Click("Materials");
            ShopKit.Click("x1");
            Assert.NotNull(ShopKit.Button("x5"));
            var wood = Market.ShopCatalog.Find("Wood");
            ShopKit.Click("Buy", ShopKit.Row("5x</color> Wood"));
            Assert.Equal(5, ShopKit.Count("Wood"));
            Assert.Equal(100000 - EchoMarket.Total(wood.UnitPrice, 5), Wallet.State.Echoes);

            // A search covers every category; an item of a later tier stays hidden.
            ShopKit.Window.GetComponentInChildren<InputField>().text = "club";
            ShopKit.Click("Buy", ShopKit.Row("Club"));
            Assert.Equal(1, ShopKit.Count("Club"));
            ShopKit.Window.GetComponentInChildren<InputField>().text = "iron";
            Assert.Contains("No unlocked item matches.", ShopKit.Texts());
            ShopKit.Window.GetComponentInChildren<InputField>().text = "";
            ShopKit.Remove("Wood");
            ShopKit.Remove("Club");
        });

        [Fact]
        public void SellingAWholeStackAsksSureFirst() => ShopKit.Keep(() =>
        {
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            ShopKit.Open("Shop");
            ShopKit.Click("Weapons");
            ShopKit.Click("Buying");
            Transform row = ShopKit.Row("Club");
            long pays = long.Parse(row.GetComponentsInChildren<Text>().First(t => t.alignment == TextAnchor.MiddleRight).text.Replace(",", ""));
            Assert.True(pays > 0);
            long before = Wallet.State.Echoes;

            ShopKit.Click("Sell", row);
            ShopKit.Click("Sure?", ShopKit.Row("Club"));
            Assert.Equal(1, ShopKit.Count("Club"));          // a double-click sells nothing
            World.Frames(20, 0.02f);
            ShopKit.Click("Sure?", ShopKit.Row("Club"));
            Assert.Equal(0, ShopKit.Count("Club"));
            Assert.Equal(before + pays, Wallet.State.Echoes);
            ShopKit.Click("Selling");
        });
    }
}
