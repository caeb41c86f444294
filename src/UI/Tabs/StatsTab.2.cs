using System.Collections.Generic;
using Einherjar.Core;
using Einherjar.EchoLevel;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.UI.Tabs
{
    /// <summary>
    /// Builds the "Stats" tab. Rows run top to bottom from Top, each advancing y by Step.
    /// </summary>
    public static class StatsTab
    {
        private const float Step = 30f;
        private const float Top = 54f;

        public static void Register()
        {
            EchoShop.AddTab("Stats", Build);
        }

        private static void Label(RectTransform content, string text, float y, int size = 16)
        {
            Theme.Label(content, text, 20f, y, 660f, Step, size, Theme.Text);
        }

        /// <summary>
        /// Draws the line just below y and then moves y down 12, so the next label starts under the
        /// line.
        /// </summary>
        private static void Rule(RectTransform content, ref float y)
        {
            Theme.Hairline(content, 16f, y + 4f, 668f, Theme.LineSoft);
            y += 12f;
        }

        private static string Gold(string s) { return "<color=#ffd173>" + s + "</color>"; }

        /// <summary>
        /// Bonuses under 0.5 would round to "+0", so they are left out: 0.4 shows nothing and 2.6
        /// shows "(+3)". NaN also fails the test and shows nothing.
        /// </summary>
        private static string Plus(double v)
        {
            return !(v >= 0.5) ? "" : string.Format(" <color=#9fdcff>(+{0:0})</color>", v);
        }

        /// <summary>
        /// Each factor is a multiplier where 1 means unchanged, and only factors that differ from 1
        /// are listed. Stamina is shown as a percent, so 1.25 gives "+25% stamina".
        /// </summary>
        public static string Describe(RollFactors r)
        {
            if (!r.CanRoll) return "<color=#ff6060>cannot roll</color>";
            var bits = new List<string>();
            if (r.Speed != 1) bits.Add(r.Speed > 1 ? "faster" : "slower");
            if (r.Distance != 1) bits.Add(r.Distance > 1 ? "longer" : "shorter");
            if (r.Invincible != 1) bits.Add(r.Invincible > 1 ? "longer invincibility" : "shorter invincibility");
            if (r.Stamina != 1) bits.Add(string.Format("{0:+0;-0}% stamina", (r.Stamina - 1) * 100));
            return bits.Count == 0 ? "normal roll" : string.Join(", ", bits);
        }

        private static string Weapon(string hand, ItemDrop.ItemData item)
        {
            if (item == null) return Gold(hand) + "  -";
            string name = Localization.instance.Localize(item.m_shared.m_name);
            Evaluation e;
            if (!WeaponRules.TryEvaluate(item, out e))
                return Gold(hand) + "  " + name + "  <size=14>no requirement</size>";
            // The player's own value of the weapon's attribute. Met can be true while this value
            // is below the requirement, and that case is labelled two-handed.
            int offHand = Wallet.State.Attrs[(int)e.Attribute];
            string met = !e.Met
                ? string.Format("<color=#ff6060>needs {0}</color>", e.Requirement)
                : string.Format("<color=#9fdcff>needs {0}</color>", e.Requirement) + (offHand < e.Requirement ? " (two-handed)" : "");
            string line = e.IsShield
                ? string.Format("Block x{0:0.00}", e.Block)
                : string.Format("Damage x{0:0.00}  Stamina x{1:0.00}", e.Damage, e.Stamina);
            return string.Format("{0}  {1}  <size=14>{2}{3}  {4}  {5}</size>",
                Gold(hand), name, e.Attribute, e.Letter == "-" ? "" : " " + e.Letter, met, line);
        }

        private static void Build(RectTransform content)
        {
            Player p = Player.m_localPlayer;
            Theme.Heading(content, "Character", 10f, 700f);

            // Every row below reads both the player and the wallet, so neither may be missing.
            if (p == null || !Wallet.Ready)
            {
                Label(content, "No character loaded.", Top);
                return;
            }

            BalanceSettings s = EinherjarConfig.Settings;
            var st = Wallet.State;
            float y = Top;

            Label(content, Gold(string.Format("Echo Level {0}", Leveling.EchoLevel(st, s))), y, 19);
            y += Step;

            Rule(content, ref y);
            Label(content,
                Gold("Health") + string.Format(" {0:0}{1}      ", p.GetMaxHealth(), Plus(Leveling.BonusHp(st, s))) +
                Gold("Stamina") + string.Format(" {0:0}{1}      ", p.GetMaxStamina(), Plus(Leveling.BonusStamina(st, s))) +
                Gold("Eitr") + string.Format(" {0:0}", p.GetMaxEitr()), y, 16);
            y += Step;
            Label(content,
                Gold("Armor") + string.Format(" {0:0}      ", p.GetBodyArmor()) +
                Gold("Carry") + string.Format(" {0:0}{1}", p.GetMaxCarryWeight(), Plus(Leveling.BonusCarry(st, s))), y, 16);
            y += Step;

            Rule(content, ref y);
            double load = LoadTracker.Current(p);
            double capacity = LoadTracker.Max();
            Label(content, LoadTracker.Line(load, capacity), y, 16);
            y += Step;
            Label(content, Gold("Roll") + "  " + Describe(EquipLoad.Roll(EquipLoad.Classify(load, capacity, s), s)), y, 15);
            y += Step;

            Rule(content, ref y);
            // Falls back to the hidden item so a sheathed weapon is still described.
            Label(content, Weapon("Right hand", p.GetRightItem() ?? p.m_hiddenRightItem), y, 15);
            y += Step;
            Label(content, Weapon("Left hand", p.GetLeftItem() ?? p.m_hiddenLeftItem), y, 15);
        }
    }
}
