using System.Collections.Generic;
using System.Linq;
using Einherjar.Core;

namespace Einherjar.Market
{
    public class SellOffer
    {
        public ItemDrop.ItemData Item;
        public ShopEntry Entry;
        public double Unit;
    }

    // Sell side of the shop: inventory items the Echo knows how to price. An upgraded item is also
    // paid its upgrade value; worn items are paid by their remaining durability.
    public static class SellOffers
    {
        public static List<SellOffer> FromInventory(Inventory inv, BalanceSettings s)
        {
            var offers = new List<SellOffer>();
            if (inv == null) return offers;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_equipped || item.m_dropPrefab == null) continue;
                ShopEntry entry = ShopCatalog.Find(item.m_dropPrefab.name);
                if (entry == null) continue;
                offers.Add(new SellOffer { Item = item, Entry = entry, Unit = UnitFor(item, entry, s) });
            }
            return offers.OrderBy(o => o.Entry.Tier).ThenBy(o => o.Entry.Name).ToList();
        }

        private static double UnitFor(ItemDrop.ItemData item, ShopEntry entry, BalanceSettings s)
        {
            int q = item.m_quality;
            double value = q >= 0 && q < entry.UpgradeValue.Length ? entry.UpgradeValue[q] : 0;
            double health = 1;
            if (item.m_shared.m_useDurability)
            {
                float max = item.GetMaxDurability();
                health = max > 0 ? item.m_durability / max : 1;
            }
            return EchoMarket.SellUnit(entry.SellPrice, value, health, s);
        }

        // Re-check and re-price the item instead of trusting the panel's snapshot.
        public static long Sell(Player p, SellOffer o, int amount)
        {
            if (p == null || o?.Item == null || !Wallet.Ready) return 0;
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData item = o.Item;
            if (inv == null || !inv.ContainsItem(item) || item.m_equipped) return 0;

            int n = System.Math.Min(amount, item.m_stack);
            long total = EchoMarket.SellTotal(UnitFor(item, o.Entry, EinherjarConfig.Settings), n);
            if (n <= 0 || total <= 0) return 0;
            // Remove first, then pay.
            inv.RemoveItem(item, n);
            Wallet.Earn(total);
            return total;
        }
    }
}
