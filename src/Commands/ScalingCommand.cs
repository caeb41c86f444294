/*
 * Prints the local player's Echo Level and attributes without changing anything. For the
 * right-hand and left-hand items it then shows the weapon rule evaluation: attribute, letter,
 * tier, requirement, effective value, and the damage, stamina and block multipliers. Finally, for
 * each of three getters, it lists the Harmony postfixes with their owner and priority, so
 * competing patches can be seen.
 */
using System.Linq;
using Einherjar.Core;
using Einherjar.EchoLevel;
using HarmonyLib;
using Jotunn.Entities;

namespace Einherjar.Commands;

/// <summary>
/// Read-only probe of the weapon scaling. einherjar_scaling prints what each equipped
/// item needs, what your Echo Level makes of it and the multipliers that follow,
/// plus every postfix on the three patched getters, ordered by priority.
/// </summary>
public class ScalingCommand : ConsoleCommand
{
    public override string Name => "einherjar_scaling";
    public override string Help => "Einherjar: show requirement and scaling of your equipped weapon and shield";

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        // Wallet.State is read below, so the command stops unless Wallet reports Ready.
        if (player == null || !Wallet.Ready) { Console.instance.Print("No local player."); return; }

        var st = Wallet.State;
        // Each Attr value indexes Attrs by its integer, so the array must hold an entry for every
        // enum member.
        Console.instance.Print("Echo Level " + Leveling.EchoLevel(st, EinherjarConfig.Settings) + ": "
            + string.Join(", ", System.Enum.GetValues(typeof(Attr)).Cast<Attr>().Select(a => a + " " + st.Attrs[(int)a])));

        foreach (var item in new[] { player.GetRightItem(), player.GetLeftItem() })
        {
            if (item == null) continue;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            // A false result means the item has no requirement, and the Evaluation is not used.
            if (!WeaponRules.TryEvaluate(item, out Evaluation e))
            {
                Console.instance.Print("  " + prefab + ": no requirement (exempt)");
            }
            else
            {
                Console.instance.Print($"  {prefab}: {e.Attribute} {e.Letter}, tier {e.Tier}"
                    + (e.TierGuessed ? " (guessed)" : "") + $", needs {e.Requirement}, "
                    + $"effective {e.Effective:0.#}{(e.Gripped ? " (two-handed)" : "")} -> "
                    + $"damage x{e.Damage:0.###}, stamina x{e.Stamina:0.###}, block x{e.Block:0.###}");
            }
        }

        // Parameter types pick the overload. A getter that cannot be found or has no patches
        // produces no line.
        Owners("GetDamage", AccessTools.Method(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) }));
        Owners("GetAttackStamina", AccessTools.Method(typeof(Attack), "GetAttackStamina"));
        Owners("GetBaseBlockPower", AccessTools.Method(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new[] { typeof(int) }));
    }

    private static void Owners(string label, System.Reflection.MethodBase m)
    {
        var info = m == null ? null : HarmonyLib.Harmony.GetPatchInfo(m);
        if (info == null) { return; }
        // Harmony runs postfixes with higher priority first, so sorting in descending order shows
        // the order they actually run in.
        Console.instance.Print("  " + label + " postfixes (in order): "
            + string.Join(", ", info.Postfixes.OrderByDescending(x => x.priority).Select(x => $"{x.owner}({x.priority})")));
    }
}
