// Small replacement of the EpicLoot mod, written for this project from Einherjar's bridge
// (src/Integration/EpicLootBridge.cs). An item is magic when this replacement has stored a rarity
// in the item's m_customData (MakeMagic); IsMagic and GetRarity read it back.
using System;
using BepInEx;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic }

    // The plug-in itself; loading it (as BepInEx does) brings this assembly into the process.
    [BepInPlugin("EpicLoot", "EpicLoot", "1.0.0")]
    public class EpicLoot : BaseUnityPlugin { }

    public static class MagicItems
    {
        private const string Key = "EpicLoot.Rarity";

        public static void MakeMagic(this ItemDrop.ItemData item, ItemRarity rarity) => item.m_customData[Key] = rarity.ToString();

        public static bool IsMagic(this ItemDrop.ItemData item)
            => item.m_customData.TryGetValue(Key, out var s) && Enum.TryParse<ItemRarity>(s, out _);

        public static ItemRarity GetRarity(this ItemDrop.ItemData item)
            => item.m_customData.TryGetValue(Key, out var s) && Enum.TryParse<ItemRarity>(s, out var r) ? r : ItemRarity.Magic;
    }
}
