/*
 * Adds a "Level Up" tab to the Echo Shop. On it the player stages attribute points, previews what
 * they would do, and then confirms or cancels them; the tab also offers a paid redistribution of
 * points already placed. Build reads Wallet.State, the settings and the shared Staged array each
 * time the shop redraws, and rebuilds every row from them. Each button runs its action and then
 * EchoShop.Refresh, so the tab is redrawn from the new staged counts. Staged counts stay in this
 * class until Confirm hands a copy to Leveling.TryLevelUp. They are cleared after a successful
 * purchase, on Cancel, after a respec and whenever the shop closes.
 */
using System;
using Einherjar.Core;
using Einherjar.EchoLevel;
using Einherjar.Uses;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.UI.Tabs
{
    /// <summary>
    /// Echo Level: stage point allocations and either confirm (gated by a Fire
    /// Rest when LevelUpAtFire is set) or cancel them; placed points can be
    /// redistributed for Echoes.
    /// </summary>
    public static class LevelUpTab
    {
        /// <summary>
        /// Points staged but not yet bought, one slot per attribute indexed by (int)Attr. It is
        /// sized by Leveling.Count so it lines up with state.Attrs in Build.
        /// </summary>
        private static readonly int[] Staged = new int[Leveling.Count];

        public static void Register()
        {
            // Clearing on close means staged points never carry over into the next opening of the
            // shop.
            EchoShop.Closed += () => Array.Clear(Staged, 0, Staged.Length);
            EchoShop.AddTab("Level Up", Build);
        }

        /// <summary>
        /// Total of all staged points. Build compares it with state.FreePoints to split free points
        /// from paid levels.
        /// </summary>
        private static int StagedTotal()
        {
            int sum = 0;
            foreach (int i in Staged) sum += i;
            return sum;
        }

        /// <summary>
        /// Builds the preview text for one row, where cur is the owned value and to is owned plus
        /// staged. Vitality and Fortitude shift the live maximum by the bonus difference between
        /// two probe states. Every other attribute falls back to the held-weapon preview or the
        /// fixed Gives text.
        /// </summary>
        private static string Effect(Attr a, int cur, int to, BalanceSettings s)
        {
            EinherjarState now = Probe(a, cur), after = Probe(a, to);
            bool staged = to != cur;
            Player p = Player.m_localPlayer;
            // Rebirth multiplier for the HP delta. For example, RebirthHp 0.1 with 3 rebirths
            // gives 1.0 + 0.3 = 1.3, so a bonus difference of 20 shows as 26 more HP.
            double rebirth = 1.0 + s.RebirthHp * Wallet.State.Rebirths;
            switch (a)
            {
                case Attr.Vitality:
                    // With nothing staged, or no local player to read a live value from, the row
                    // shows the absolute bonus at this value instead of a before and after.
                    if (!staged || p == null)
                        return $"+{Leveling.BonusHp(after, s):0} HP";
                    float hp = p.GetMaxHealth();
                    // Projected total: live max health plus (bonus at the staged value minus bonus
                    // at the current value) times the rebirth factor.
                    return $"HP {hp:0} → <color={Theme.UpHex}>{hp + (Leveling.BonusHp(after, s) - Leveling.BonusHp(now, s)) * rebirth:0}</color>";
                case Attr.Fortitude:
                    if (!staged || p == null)
                        return $"+{Leveling.BonusStamina(after, s):0} stamina, +{Leveling.BonusCarry(after, s):0} carry, +{s.LoadGrowth * Leveling.Curve(to, s):0} load";
                    float st = p.GetMaxStamina();
                    // Stamina is scaled by its own RebirthStamina factor, not by RebirthHp.
                    double afterSt = st + (Leveling.BonusStamina(after, s) - Leveling.BonusStamina(now, s))
                        * (1.0 + s.RebirthStamina * Wallet.State.Rebirths);
                    // Load compares the real state with the probe state, so the arrow covers the
                    // staged Fortitude change only.
                    return $"Stamina {st:0} → <color={Theme.UpHex}>{afterSt:0}</color>, load {EquipLoad.MaxLoad(Wallet.State, s):0} → <color={Theme.UpHex}>{EquipLoad.MaxLoad(after, s):0}</color>";
                default:
                    // WeaponPreview comes first; Gives is used only when no held weapon scales
                    // with this attribute.
                    return WeaponPreview(a, to, staged) ?? Gives[(int)a];
            }
        }

        /// <summary>A copy of the current attributes with one of them set to the given value.</summary>
        private static EinherjarState Probe(Attr a, int value)
        {
            EinherjarState probe = new EinherjarState();
            // Only Attrs is copied, into a fresh array, so setting one entry below leaves
            // Wallet.State untouched. Any other fields keep the defaults of a new EinherjarState.
            Array.Copy(Wallet.State.Attrs, probe.Attrs, probe.Attrs.Length);
            probe.Attrs[(int)a] = value;
            return probe;
        }

        /// <summary>
        /// Fallback text per attribute index, read only by the default branch of Effect. The first
        /// two entries are null.
        /// </summary>
        private static readonly string[] Gives =
        {
            null, null,
            "axes, maces, sledges, atgeirs, shields",
            "swords, knives, spears, bows, crossbows",
            "staffs and magic",
        };

        /// <summary>
        /// The held weapon's echo letter and damage at this attribute value,
        /// through WeaponRules.TryEvaluate. Null when this attribute steers no
        /// held weapon, or nothing is held.
        /// </summary>
        private static string WeaponPreview(Attr a, int to, bool staged)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            // Right hand is checked first, then left. When a hand slot is empty, the matching
            // m_hidden item is used in its place.
            ItemDrop.ItemData[] held = { p.GetRightItem() ?? p.m_hiddenRightItem, p.GetLeftItem() ?? p.m_hiddenLeftItem };
            foreach (ItemDrop.ItemData w in held)
            {
                // Skips empty hands, items WeaponRules cannot evaluate, weapons scaled by another
                // attribute, and shields. The first weapon that remains wins.
                if (w == null || !WeaponRules.TryEvaluate(w, out Evaluation now) || now.Attribute != a || now.IsShield) continue;
                string name = Localization.instance.Localize(w.m_shared.m_name);
                // Names longer than 16 characters are cut to 15 characters plus an ellipsis, 16 in
                // all.
                if (name.Length > 16) name = name.Substring(0, 15) + "…";
                if (!staged) return $"{name} {now.Letter}  dmg x{now.Damage:0.00}";
                // Clone, so writing the trial value cannot change Wallet.State.Attrs.
                int[] trial = (int[])Wallet.State.Attrs.Clone();
                trial[(int)a] = to;
                // The return value is ignored, since the same weapon already evaluated
                // successfully above.
                WeaponRules.TryEvaluate(w, out Evaluation after, trial);
                return $"{name}  dmg x{now.Damage:0.00} → <color={Theme.UpHex}>x{after.Damage:0.00}</color>";
            }
            return null;
        }

        /// <summary>
        /// Row i of the attribute list starts at 52 + 40 * i and is 36 tall, leaving a 4 unit gap
        /// between rows.
        /// </summary>
        private const float RowTop = 52f, Step = 40f, RowH = 36f;

        /// <summary>
        /// Fixed 28-tall button. After its action it always redraws the shop, so Confirm and the
        /// staging lambdas need no Refresh of their own.
        /// </summary>
        private static void Btn(Transform row, string label, float x, float y, float w, bool enabled, Action onClick)
        {
            Theme.Btn(row, label, x, y, w, 28f, enabled, () => { onClick(); EchoShop.Refresh(); });
        }

        private static void Build(RectTransform content)
        {
            BalanceSettings s = EinherjarConfig.Settings;
            EinherjarState state = Wallet.State;
            int tier = Wallet.Tier;

            // The current level, read from the stored state, before anything staged is counted.
            int level = Leveling.EchoLevel(state, s);
            int staged = StagedTotal();
            long price = Leveling.StagedPrice(state, staged, tier, s);
            // Price of staging one more point, taken as the difference of two cumulative prices.
            // For example, 300 for 2 staged and 450 for 3 gives next = 150.
            long next = Leveling.StagedPrice(state, staged + 1, tier, s) - price;
            // Free points left unclaimed by the stage. Staging past FreePoints starts costing
            // Echoes.
            int freePoints = Math.Max(0, state.FreePoints - staged);

            const float W = EchoShop.ContentWidth;
            // Staged points beyond the free ones, each a paid level. With 2 free and 5 staged,
            // over is 3 and the header reads level → level+3.
            int over = Math.Max(0, staged - state.FreePoints);
            string levelText = over > 0
                ? $"{level} → <color={Theme.UpHex}>{level + over}</color>"
                : $"{level}";
            Theme.Label(content, $"Echo Level  {levelText}",
                16f, 10f, 360f, 30f, 20, Theme.Gold);
            Theme.Label(content,
                freePoints > 0
                    ? $"<color={Theme.UpHex}>{freePoints} free point{(freePoints == 1 ? "" : "s")}</color>"
                    : $"next level <color={Theme.GoldHex}>{next:N0}</color>",
                W - 316f, 10f, 300f, 30f, 16, Theme.Text, TextAnchor.MiddleRight);
            Theme.Hairline(content, 16f, 42f, W - 32f);

            // Each attribute row stages a point with +, reverses it with -, and
            // shows what another point is worth against the weapon being held.
            for (int i = 0; i < Leveling.Count; i++)
            {
                Attr a = (Attr)i;
                // Per-iteration copy, so each button lambda captures its own row index rather than
                // the final loop value.
                int idx = i;
                int cur = state.Attrs[i], goal = cur + Staged[i];

                RectTransform row = Theme.Row(content, i, 8f, RowTop + i * Step, W - 16f, RowH);
                Theme.Label(row, a.ToString(), 12f, 0, 116f, RowH, 17, Theme.Gold);
                Theme.Label(row, Effect(a, cur, goal, s), 130f, 0, 296f, RowH, 14, Theme.Text);
                string points = Staged[i] > 0
                    ? $"{cur} → <color={Theme.UpHex}>{goal}</color>"
                    : $"{cur}";
                Theme.Label(row, points, 430f, 0, 120f, RowH, 18, Theme.Text, TextAnchor.MiddleRight);

                // + is enabled only below AttrMax and while Echoes cover the whole stage plus one
                // more point. Because the price covers every row's staging, one row's stage can
                // disable + on the others.
                bool up = goal < s.AttrMax && state.Echoes >= price + next;
                Btn(row, "-", 566f, 4f, 50f, Staged[idx] > 0, () => Staged[idx]--);
                Btn(row, "+", 622f, 4f, 50f, up, () => Staged[idx]++);
            }

            // The footer sits under the last row (RowTop + 5 * Step = 252).
            float y = 258f;

            // Separator ink is LineSoft.
            Theme.Hairline(content, 16f, y, W - 32f, Theme.LineSoft);
            y += 8f;

            // True only when something is staged and its total price exceeds the wallet. This
            // disables Confirm and turns the footer price red.
            bool broke = staged > 0 && price > state.Echoes;
            // Only a LevelUpAtFire value of exactly 1 requires FireRest.AtFire; any other value
            // passes.
            bool fireOk = s.LevelUpAtFire != 1 || FireRest.AtFire;
            // The standing progress face - unless the server demands a Fire Rest
            // to spend, which is a demand and not a status.
            Theme.Label(content, staged > 0 && !fireOk
                    ? $"<color={Theme.OrangeHex}>Rest at a fire to confirm</color>"
                    : staged > 0
                        ? over == 0 ? $"{staged} free point{(staged == 1 ? "" : "s")}"
                                    : $"{over} level{(over == 1 ? "" : "s")} for <color={(broke ? Theme.RedHex : Theme.GoldHex)}>{price:N0}</color> Echoes"
                        : s.LevelUpAtFire == 1 && !fireOk
                            ? $"<color={Theme.OrangeHex}>Rest at a fire to level up</color>"
                            : LoadTracker.Line(LoadTracker.Current(Player.m_localPlayer), LoadTracker.Max()),
                20f, y, 420f, 34f, 17, Theme.Text);

            // Cancel only empties the stage, since nothing was spent while staging.
            Btn(content, "Cancel", 460f, y + 2f, 106f, staged > 0,
                () => Array.Clear(Staged, 0, Staged.Length));
            // Confirm needs a non-empty stage that the wallet can afford and, when required, a
            // Fire Rest.
            Btn(content, "Confirm", 574f, y + 2f, 106f, staged > 0 && !broke && fireOk, Confirm);

            // Respec returns all placed points.
            long respecCost = Leveling.AttrRespecCost(state, tier, s);
            // Redistribution is offered only once some points are placed. The next flag marks a
            // respec that is possible but unaffordable.
            bool canRespec = Leveling.Placed(state, s) > 0;
            bool respecNow = canRespec && state.Echoes >= respecCost;
            ShopRows.RawRow(content, y + 48f,
                ShopRows.Title("Redistribute", "re-assign all points"),
                $"{respecCost:N0}", canRespec && state.Echoes < respecCost,
                canRespec ? "Buy" : "-", respecNow, Respec);
        }

        /// <summary>
        /// Runs through Btn, which redraws the shop afterwards. On failure the stage is kept so the
        /// player can adjust it and try again.
        /// </summary>
        private static void Confirm()
        {
            // Passes a copy, so whatever Leveling does with the array cannot reach Staged.
            BuyResult r = Leveling.TryLevelUp(Wallet.State, (int[])Staged.Clone(), Wallet.Tier, EinherjarConfig.Settings);
            Player p = Player.m_localPlayer;
            if (r != BuyResult.Ok)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center,
                    r == BuyResult.NotEnoughEchoes ? "Not enough Echoes" : "Not available");
                return;
            }
            // The stage is cleared and the wallet saved only after the purchase succeeds.
            Array.Clear(Staged, 0, Staged.Length);
            Wallet.Save();
            if (p != null)
            {
                // Calls UpdateFood with zero elapsed time and the force flag set, so the player's
                // stats are refreshed right after the change.
                p.UpdateFood(0f, true);
                p.Message(MessageHud.MessageType.Center,
                    $"Echo Level {Leveling.EchoLevel(Wallet.State, EinherjarConfig.Settings)}");
            }
        }

        /// <summary>
        /// Passed to ShopRows.RawRow rather than Btn, so it calls EchoShop.Refresh itself on both
        /// the failure and the success path.
        /// </summary>
        private static void Respec()
        {
            BuyResult r = Leveling.TryRespecAttributes(Wallet.State, Wallet.Tier, EinherjarConfig.Settings);
            Player p = Player.m_localPlayer;
            if (r != BuyResult.Ok)
            {
                if (p != null) p.Message(MessageHud.MessageType.Center,
                    r == BuyResult.NotEnoughEchoes ? "Not enough Echoes" : "Not available");
                EchoShop.Refresh();
                return;
            }
            // The stage is dropped because the values it was counted against have just been reset.
            Array.Clear(Staged, 0, Staged.Length);
            Wallet.Save();
            if (p != null)
            {
                p.UpdateFood(0f, true);
                p.Message(MessageHud.MessageType.Center, "Points returned");
            }
            EchoShop.Refresh();
        }
    }
}
