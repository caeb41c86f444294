namespace Einherjar.UI.Tabs;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Einherjar.Core;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The list layout the page wants: every row is the same height, the
/// name sits on the left, and price and button line up in columns.
/// </summary>
public static class ShopRows
{
    public const float Top = 56f;
    public const float Step = 44f;
    public const float Height = 40f;
    public const float TextX = 12f;
    public const float TextW = 410f;
    public const float PriceX = 430f;
    public const float PriceW = 120f;
    public const float ButtonX = 566f;
    public const float ButtonW = 106f;

    /// <summary>
    /// Row 0 sits at 56 and each further row 44 lower, e.g. RowY(2) = 144. Step is 4 more than
    /// Height, which leaves a gap between rows.
    /// </summary>
    public static float RowY(int index) => Top + index * Step;

    public static string Title(string title, string detail) =>
        string.IsNullOrEmpty(detail)
            ? Theme.Gilded(title)
            : $"{Theme.Gilded(title)}   <size=14>{detail}</size>";

    /// <summary>A simple one-off purchase row: price, result, button.</summary>
    public static void Row(RectTransform content, int index, string title, string detail,
        Purchase p, Func<bool>? apply = null, string notEligible = "-")
    {
        BalanceSettings balance = EinherjarConfig.Settings;
        EinherjarState state = Wallet.State;
        int tier = Wallet.Tier;
        // Level 0 is used when no XP system is present.
        BuyResult result = Einherjar.Core.Shop.Can(p, state, tier, balance, Plugin.Xp?.Level ?? 0);

        // A price still shows when the player is not eligible or is short of Echoes. Only the cap
        // replaces it.
        string price = result == BuyResult.AtCap
            ? "Max"
            : $"{Einherjar.Core.Shop.Cost(p, state, tier, balance):N0}";

        string label = result switch
        {
            BuyResult.NotEligible => notEligible,
            BuyResult.AtCap => "Max",
            _ => "Buy"
        };
        RawRow(content, RowY(index), Title(title, detail), price,
            result == BuyResult.NotEnoughEchoes, label, result == BuyResult.Ok,
            () => Buy(p, apply));
    }

    public static void RawRow(RectTransform content, float y, string text, string price,
        bool priceRed, string label, bool enabled, Action onClick)
    {
        if (!enabled)
        {
            // Coloured markup would override the dimmed text colour.
            text = Regex.Replace(text, "</?color[^>]*>", "");
        }
        // This inverts RowY with rounding, so a y of RowY(3) gives slot 3 and an off-grid y gives
        // the nearest slot.
        int slot = Mathf.RoundToInt((y - Top) / Step);
        RectTransform row = Theme.Row(content, slot, 8, y, 684, Height);

        Theme.Label(row, text, TextX, 0, TextW, Height, 17,
            enabled ? Theme.Text : Theme.Dim, TextAnchor.MiddleLeft);
        Theme.Label(row, price, PriceX, 0, PriceW, Height, 17,
            priceRed ? Theme.Red : (enabled ? Theme.Gold : Theme.Dim),
            TextAnchor.MiddleRight);
        Theme.Btn(row, label, ButtonX, 5, ButtonW, 30, enabled, onClick);
    }

    /// <summary>
    /// Buy a one-off service. The price is taken out before the effect is
    /// applied, and an effect that fails or throws puts the wallet back as
    /// it was: paying for something the game then refuses is the worst
    /// thing a shop can do.
    /// </summary>
    private static void Buy(Purchase p, Func<bool>? apply)
    {
        Player? player = Player.m_localPlayer;

        // Taken before TryBuy charges, so restoring it undoes the charge along with anything else
        // TryBuy changed.
        Dictionary<string, string> snapshot = Wallet.State.ToDictionary();
        BuyResult result = Einherjar.Core.Shop.TryBuy(
            p, Wallet.State, Wallet.Tier, EinherjarConfig.Settings, Plugin.Xp?.Level ?? 0);

        // The effect runs only after a successful charge. With no effect, the charge is the whole
        // purchase.
        if (result == BuyResult.Ok && apply != null && !SafeApply(apply))
        {
            Wallet.Restore(snapshot);
            player?.Message(MessageHud.MessageType.Center, "Unavailable right now");
            EchoShop.Refresh();
            return;
        }

        if (result == BuyResult.Ok)
        {
            // Saved only on success. The restore path above returns without saving here.
            Wallet.Save();
            // What was just bought should show at once rather than on the
            // next tick.
            player?.UpdateFood(0f, true);
        }
        else if (player != null)
        {
            player.Message(MessageHud.MessageType.Center,
                result == BuyResult.NotEnoughEchoes
                    ? "Not enough Echoes"
                    : "Not available");
        }
        EchoShop.Refresh();
    }

    /// <summary>
    /// Runs an effect and reports whether it applied. Every exception type
    /// is taken: a purchase that half-applies is the thing this exists to
    /// prevent, and nothing thrown out of here may reach the caller.
    /// </summary>
    private static bool SafeApply(Func<bool> apply)
    {
        try
        {
            return apply();
        }
        catch (Exception ex)
        {
            // Logged at info level. The player sees only the centre message.
            Plugin.Log.LogInfo($"Echo Shop purchase undone: {ex.Message}");
            return false;
        }
    }
}
