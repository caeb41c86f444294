/*
 * Builds the "Reforge" tab, with one row for each of up to seven equipped items that
 * ReforgeItems.CanReforge accepts. Each row shows the item's level, its stat bonus and, unless
 * capped, the next level's bonus. A negative NextCost marks an item at its cap. A click runs Buy,
 * which checks again that the item is still carried and not capped. Buy then charges through
 * Shop.Charge, raises the level by one, refills durability and saves.
 */
namespace Einherjar.UI.Tabs;

using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;
using Einherjar.Reforging;

/// <summary>
/// Reforge the equipment you actually wear, in place, for Echoes.
/// </summary>
public static class ReforgeTab
{
    public static void Register()
    {
        EchoShop.AddTab("Reforge", content =>
        {
            Player? p = Player.m_localPlayer;
            BalanceSettings balance = EinherjarConfig.Settings;
            // With no local player the list is empty, so the page shows the hint label. Take(7)
            // limits the page to seven rows; with Top 56 and Step 44, the last row sits at y =
            // 320.
            List<ItemDrop.ItemData> worn = p == null
                ? new List<ItemDrop.ItemData>()
                : p.GetInventory().GetEquippedItems()
                    .Where(ReforgeItems.CanReforge)
                    .Take(7)
                    .ToList();

            Theme.Heading(content, "Reforge equipped gear", 10, EchoShop.ContentWidth);
            if (worn.Count == 0)
            {
                Theme.Label(content, "Equip a weapon, shield or armor to Reforge it.",
                    16, 64, 668, 40, 17, Theme.Dim);
                return;
            }
            for (int slot = 0; slot < worn.Count; slot++)
            {
                ItemDrop.ItemData item = worn[slot];
                int level = ReforgeItems.LevelOf(item);
                long next = ReforgeItems.NextCost(item);
                string name = Localization.instance.Localize(item.m_shared.m_name);
                // Longer names become their first 21 characters plus an ellipsis, which is 22
                // characters in total.
                if (name.Length > 22)
                {
                    name = name.Substring(0, 21) + "…";
                }

                // A multiplier of 1.15 shows as "+15%".
                string percent = $"+{(Reforge.StatMultiplier(level, balance) - 1) * 100:0}%";
                string titleText = next < 0
                    ? $"{Theme.Gilded("+" + level)}  {name}   <size=14>{percent}</size>"
                    : $"{Theme.Gilded("+" + level)}  {name}   <size=14>{percent}" +
                      $" → <color={Theme.UpHex}>" +
                      $"+{(Reforge.StatMultiplier(level + 1, balance) - 1) * 100:0}%</color></size>";
                bool atCap = next < 0;
                // The price shows red only when the item is below the cap and unaffordable. A
                // capped row is disabled without red.
                bool afford = !atCap && Wallet.State.Echoes >= next;
                ShopRows.RawRow(content, ShopRows.RowY(slot), titleText,
                    atCap ? "Max" : $"{next:N0}", !atCap && !afford,
                    atCap ? "Max" : "Reforge", afford,
                    () => Buy(item));
            }
        });
    }

    private static void Buy(ItemDrop.ItemData item)
    {
        Player? p = Player.m_localPlayer;
        // The item may have left the inventory since the page was drawn, so the page is redrawn
        // instead of charging.
        if (p == null || !p.GetInventory().ContainsItem(item))
        {
            EchoShop.Refresh();
            return;
        }
        // The price is read again at click time, so the shown figure is not trusted.
        long price = ReforgeItems.NextCost(item);
        if (price < 0)
        {
            EchoShop.Refresh();
            return;
        }
        if (!Einherjar.Core.Shop.Charge(Wallet.State, price))
        {
            p.Message(MessageHud.MessageType.Center, "Not enough Echoes");
            return;
        }

        int next = ReforgeItems.LevelOf(item) + 1;
        ReforgeItems.SetLevel(item, next);
        item.m_durability = item.GetMaxDurability();
        // Saving after both the charge and the level change keeps the wallet and the item
        // consistent on disk.
        Wallet.Save();
        p.Message(MessageHud.MessageType.Center,
            $"{Localization.instance.Localize(item.m_shared.m_name)} +{next}");
        EchoShop.Refresh();
    }
}
