/*
 * Builds the "Rebirth" shop tab from ShopRows.Row rows. Each row pairs a Purchase kind with an
 * effect lambda that ShopRows runs only after the shop has charged the Echoes. Without an XP
 * system that is available and can reset, the page shows only the buy-back row and a note.
 * Otherwise it shows Rebirth at row 0, Respec at row 1 and buy-back at row 2. Rebirth also clears
 * the lost XP in Wallet.State that the buy-back row reads.
 */
namespace Einherjar.UI.Tabs;

using Einherjar.Core;
using Einherjar.Integration;
using UnityEngine;

/// <summary>Rebirth and respec, plus the buyback row.</summary>
public static class RebirthTab
{
    public static void Register()
    {
        EchoShop.AddTab("Rebirth", content =>
        {
            Theme.Heading(content, "Rebirth", 10, EchoShop.ContentWidth);
            IXpSystem? xp = Plugin.Xp;
            // In this fallback the buy-back row takes slot 0, and the note sits just below row 1
            // (RowY(1) + 8).
            if (xp == null || !xp.Available || !xp.CanReset)
            {
                BuyBackRow(content, 0);
                Theme.Label(content, "Rebirth and respec need EpicMMO.", 16, ShopRows.RowY(1) + 8, 668, 30,
                    16, Theme.Dim);
                return;
            }
            BalanceSettings balance = EinherjarConfig.Settings;
            EinherjarState state = Wallet.State;
            // Fractions show as whole percents, so a RebirthHp of 0.05 shows as "+5%".
            ShopRows.Row(content, 0, "Rebirth",
                $"{state.Rebirths}/{balance.RebirthMaxStacks}  +{balance.RebirthHp * 100:0}% HP/stam, " +
                $"+{balance.RebirthIncome * 100:0}% Echoes",
                Purchase.Rebirth,
                () =>
                {
                    xp.ResetToLevelOne();
                    // A rebirth wipes Level itself, so a pending buyback would
                    // pay itself right back.
                    Wallet.State.LostXp = 0;
                    // With the flag cleared, BuyBackRow describes the row as "no lost XP to buy
                    // back".
                    Wallet.State.LostXpBuyable = false;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Reborn");
                    // Returning true keeps the charge. Returning false or throwing makes ShopRows
                    // restore the wallet snapshot.
                    return true;
                },
                $"Lv {balance.RebirthMinLevel}");
            ShopRows.Row(content, 1, "Respec", "refund all EpicMMO points", Purchase.Respec,
                () =>
                {
                    xp.ResetPoints();
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Points refunded");
                    return true;
                });
            BuyBackRow(content, 2);
        });
    }

    /// <summary>
    /// Buys back the XP your lost Echoes held. It restores level only, not
    /// points already spent.
    /// </summary>
    private static void BuyBackRow(RectTransform content, int index)
    {
        EinherjarState state = Wallet.State;
        string detail = state.LostXpBuyable
            ? $"the {state.LostXp:N0} XP your lost Echoes held"
            : "no lost XP to buy back";
        ShopRows.Row(content, index, "Buy back", detail, Purchase.BuyBack,
            () =>
            {
                IXpSystem? xp = Plugin.Xp;
                if (xp == null || !xp.Available)
                {
                    // Returning false here makes ShopRows restore the wallet, so no Echoes are
                    // lost.
                    return false;
                }
                xp.AddExp(Wallet.State.LostXp);
                Wallet.State.LostXp = 0;
                return true;
            },
            "None");
    }
}
