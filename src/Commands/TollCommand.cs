/*
 * Shows what each carried stack is worth by the RecipeBook valuation, and the toll a grave would
 * ask for the total at the current world tier. Stacks are listed from most to least valuable. Each
 * line goes to both the console and the log.
 */
using System.Linq;
using Einherjar.Core;
using Einherjar.Tombstones;
using Jotunn.Entities;

namespace Einherjar.Commands;

/// <summary>
/// einherjar_toll            - value of every stack in your pockets and what the grave
///                              would ask.
/// </summary>
public class TollCommand : ConsoleCommand
{
    public override string Name => "einherjar_toll";
    public override string Help => "Einherjar: value of each item you carry and the toll your grave would ask";

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        // Without a local player, the command prints nothing.
        if (player == null) return;
        BalanceSettings settings = EinherjarConfig.Settings;

        ItemValuation valuation = RecipeBook.Valuation;

        // A stack with no drop prefab is shown as "?" and valued with a null name.
        var rows = player.GetInventory().GetAllItems()
            .Select(i => new
            {
                i,
                name = i.m_dropPrefab != null ? i.m_dropPrefab.name : "?",
                value = valuation.Value(i.m_dropPrefab?.name, i.m_quality, i.m_stack),
            })
            .OrderByDescending(r => r.value)
            .ToList();
        double sum = rows.Sum(r => r.value);
        // The toll is computed once from the summed value, not per stack.
        Say($"Einherjar toll check: {rows.Count} stacks, value {sum:N0}, toll {Tombstone.Toll(sum, Wallet.Tier, settings):N0} (tier {Wallet.Tier})");
        foreach (var r in rows)
        {
            // A stack is marked as material when its prefab name has a tier in
            // CatalogSync.ItemTiers.
            Say($"  {r.value,8:N0}  {r.name} x{r.i.m_stack} q{r.i.m_quality}"
                + (CatalogSync.ItemTiers.ContainsKey(r.name) ? " (material)" : ""));
        }
    }

    /// <summary>Prints a line to the console and to the log.</summary>
    private static void Say(string line)
    {
        Console.instance.Print(line);
        Plugin.Log.LogInfo(line);
    }
}
