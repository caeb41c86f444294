/*
 * A Harmony prefix on Character.RPC_Damage scales each hit on a non-player, untamed character by
 * one over the configured toughness, using BossToughness for bosses.
 */
using Einherjar.Core;
using Einherjar.Integration;
using Einherjar.Mark;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Einherjar.Difficulty
{
    // Damage taken by enemies is divided by this: >1 means harder, <1 means easier.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class EnemyToughness
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
            var s = EinherjarConfig.Settings;
            double toughness = __instance.IsBoss() ? s.BossToughness : s.EnemyToughness;
            // A toughness of 2 applies 0.5. Values of 0.01 or below, and exactly 1, leave the hit
            // unchanged.
            if (toughness > 0.01 && toughness != 1.0)
                hit.ApplyModifier((float)(1.0 / toughness));
        }
    }
}
