/*
 * Reports the state of the Echo shop catalogue: item, guessed and hidden counts, the world and
 * player shop tiers, the player's boss kills and trophies, hidden items, and materials without a
 * tier. With "dump" as the first argument, it also writes tab-separated lines starting with SHOP
 * to the BepInEx log. Those lines cover priced items, hidden items with their reason, unknown
 * materials with their item data, and the recipe text behind each guessed tier.
 */
using System.Collections.Generic;
using System.Linq;
using Einherjar.Market;
using Jotunn.Entities;

namespace Einherjar.Commands;

/// <summary>
/// einherjar_shop           - counts, your tier, what is hidden and why
/// einherjar_shop dump      - every shop price to the log, so pricing can be checked
/// </summary>
public class ShopCommand : ConsoleCommand
{
    public override string Name => "einherjar_shop";
    public override string Help => "Einherjar: Echo shop counts and items hidden for an unknown tier; 'dump' writes every price to the BepInEx log";

    public override void Run(string[] args)
    {
        var items = ShopCatalog.Items;
        Console.instance.Print($"Echo shop: {items.Count} items, {items.Count(i => i.Guessed)} with a guessed tier, "
            + $"{ShopCatalog.Hidden.Count} hidden. World tier {Wallet.Tier}, your shop tier {Wallet.ShopTier}.");

        Console.instance.Print("Your boss unlocks: kills ["
            + Wallet.State.BossKeys + "], trophies ["
            + string.Join(",", Player.m_localPlayer?.m_trophies ?? new HashSet<string>()) + "]");

        if (ShopCatalog.Hidden.Count > 0)
        {
            // Only the first 60 hidden names are printed; a trailing " ..." shows that more exist.
            Console.instance.Print("Hidden (add to shop.yaml materials or tiers): " + string.Join(", ", ShopCatalog.Hidden.Take(60))
                + (ShopCatalog.Hidden.Count > 60 ? " ..." : ""));
        }

        if (ShopCatalog.UnknownMaterials.Count > 0)
        {
            Console.instance.Print($"Unknown materials ({ShopCatalog.UnknownMaterials.Count}; give them a tier and minutes in shop.yaml): "
                + string.Join(", ", ShopCatalog.UnknownMaterials));
        }

        // The summary above always prints. The log dump needs exactly "dump", case-sensitive, as
        // the first argument.
        if (args.Length == 0 || args[0] != "dump") return;

        Plugin.Log.LogInfo("Echo shop dump: prefab, category, tier, guessed, price per item");
        // Only items with no Merchant get a price line.
        foreach (var i in items.Where(i => i.Merchant == null))
        {
            Plugin.Log.LogInfo($"SHOP\t{i.Prefab}\t{i.Category}\t{i.Tier}\t{(i.Guessed ? "guess" : "")}\t{i.UnitPrice:0}");
        }
        foreach (string prefab in ShopCatalog.Hidden)
        {
            Plugin.Log.LogInfo("SHOP\t" + prefab + "\thidden\t" + (ShopCatalog.HiddenWhy.TryGetValue(prefab, out string why) ? why : ""));
        }
        foreach (string m in ShopCatalog.UnknownMaterials)
        {
            // Each step is null-conditional, so a material missing from ObjectDB still logs its
            // name, with empty fields.
            var item = ObjectDB.instance?.GetItemPrefab(m)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            Plugin.Log.LogInfo($"SHOP\t{m}\tunknown material\t{item?.m_itemType}\t{(item != null ? Localization.instance.Localize(item.m_name) : "")}\tstack {item?.m_maxStackSize}");
        }
        foreach (var i in items.Where(i => i.Guessed))
        {
            Plugin.Log.LogInfo($"SHOP\t{i.Prefab}\tguessed\t{ShopCatalog.RecipeText(i.Prefab)}");
        }
        Console.instance.Print("Written to the BepInEx log (lines start with SHOP).");
    }
}
