/*
 * Builds the Stats tab: Echo Level, maximum health, stamina and eitr with the level's bonuses,
 * armor and carry weight, the current equipment load and the roll it gives, and the attribute
 * requirement of each held weapon. A running y cursor places every line, advanced by Step after
 * each label and by 12 after each rule. Without a local player or a ready wallet it shows only a
 * notice.
 */
using System.Collections.Generic;
using Einherjar.Core;
using UnityEngine;

namespace Einherjar.UI.Tabs
{
    // Your Echo Level and what every point buys you.
    public static class StatsTab
    {
        private const float Step = 30f;
        private const float Top = 54f;

        public static void Register() => EchoShop.AddTab("Stats", Build);

        private static void Label(RectTransform content, string text, float y, int size = 16)
        {
            Theme.Label(content, text, 20f, y, 660f, Step, size, Theme.Text);
        }

        private static void Rule(RectTransform content, ref float y)
        {
            // Draws the divider 4 px below the cursor and moves the cursor 12 px, less than a full
            // Step.
            Theme.Hairline(content, 16f, y + 4f, 668f, Theme.LineSoft);
            y += 12f;
        }

        private static string Gold(string s) => Theme.Gilded(s);

        // The bonus shown beside a stat, when it comes to at least one point.
        private static string Plus(double v) => v >= 0.5 ? " <color=" + Theme.UpHex + ">(+" + v.ToString("0") + ")</color>" : "";

        public static string Describe(RollFactors r)
        {
            // A character that cannot roll gets only this warning, whatever the other factors are.
            if (!r.CanRoll) return "<color=#ff6060>cannot roll</color>";
            List<string> parts = new List<string>();
            // A factor of exactly 1 means unchanged and is left out; if all are 1 the result is
            // "normal roll".
            if (r.Speed != 1d) parts.Add(r.Speed > 1d ? "faster" : "slower");
            if (r.Distance != 1d) parts.Add(r.Distance > 1d ? "longer" : "shorter");
            if (r.Invincible != 1d) parts.Add(r.Invincible > 1d ? "longer invincibility" : "shorter invincibility");
            // The stamina factor becomes a signed percent: 1.25 gives "+25% stamina", 0.8 gives
            // "-20% stamina".
            if (r.Stamina != 1d) parts.Add(((r.Stamina - 1d) * 100d).ToString("+0;-0") + "% stamina");
            return parts.Count == 0 ? "normal roll" : string.Join(", ", parts);
        }

        // One line per hand: the weapon's attribute requirement and its factors.
        private static string Weapon(string hand, ItemDrop.ItemData item)
        {
            if (item == null) return Gold(hand) + "  -";
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Items that EchoLevel.WeaponRules cannot evaluate are listed with no requirement.
            if (!EchoLevel.WeaponRules.TryEvaluate(item, out EchoLevel.Evaluation e))
                return Gold(hand) + "  " + name + "  <size=14>no requirement</size>";
            int has = Wallet.State.Attrs[(int)e.Attribute];
            string met = e.Met
                ? "<color=" + Theme.UpHex + ">needs " + e.Requirement + "</color>"
                : "<color=#ff6060>needs " + e.Requirement + "</color>";
            // When the evaluation reports the requirement met though the attribute alone falls
            // short, the line adds "(two-handed)".
            if (e.Met && has < e.Requirement) met += " (two-handed)";
            // Shields show their block factor; other weapons show damage and stamina factors.
            string factors = e.IsShield ? "Block x" + e.Block.ToString("0.00")
                : "Damage x" + e.Damage.ToString("0.00") + "  Stamina x" + e.Stamina.ToString("0.00");
            return Gold(hand) + "  " + name + "  <size=14>" + e.Attribute
                + (e.Letter == "-" ? "" : " " + e.Letter) + "  " + met + "  " + factors + "</size>";
        }

        private static void Build(RectTransform content)
        {
            Player player = Player.m_localPlayer;
            Theme.Heading(content, "Character", 10f, EchoShop.ContentWidth);
            if (player == null || !Wallet.Ready)
            {
                Label(content, "No character loaded.", Top);
                return;
            }
            BalanceSettings s = EinherjarConfig.Settings;
            EinherjarState st = Wallet.State;
            float y = Top;
            Label(content, Gold("Echo Level " + Leveling.EchoLevel(st, s)), y, 19);
            y += Step;
            Rule(content, ref y);
            Label(content,
                Gold("Health") + " " + player.GetMaxHealth().ToString("0") + Plus(Leveling.BonusHp(st, s)) + "      "
                + Gold("Stamina") + " " + player.GetMaxStamina().ToString("0") + Plus(Leveling.BonusStamina(st, s)) + "      "
                + Gold("Eitr") + " " + player.GetMaxEitr().ToString("0"), y);
            y += Step;
            Label(content,
                Gold("Armor") + " " + player.GetBodyArmor().ToString("0") + "      "
                + Gold("Carry") + " " + player.GetMaxCarryWeight().ToString("0") + Plus(Leveling.BonusCarry(st, s)), y);
            y += Step;
            Rule(content, ref y);
            // The load is read once and reused for the load line and the roll class, so both
            // describe the same figure.
            double current = EchoLevel.LoadTracker.Current(player);
            double max = EchoLevel.LoadTracker.Max();
            Label(content, EchoLevel.LoadTracker.Line(current, max), y);
            y += Step;
            Label(content, Gold("Roll") + "  " + Describe(EquipLoad.Roll(
                EquipLoad.Classify(current, max, s), s)), y, 15);
            y += Step;
            Rule(content, ref y);
            // Falls back to the hidden right-hand item so a sheathed weapon is still listed.
            Label(content, Weapon("Right hand", player.GetRightItem() ?? player.m_hiddenRightItem), y, 15);
            y += Step;
            Label(content, Weapon("Left hand", player.GetLeftItem() ?? player.m_hiddenLeftItem), y, 15);
        }
    }
}
