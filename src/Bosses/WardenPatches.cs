/*
 * Harmony hooks that hand parts of vanilla character handling to a WardenBrain when the object
 * carries one. Each Prefix looks for the brain first and lets the original run unchanged when
 * there is none. Returning false from a Prefix skips the vanilla method, which is how AI updates,
 * hits and deaths are taken over.
 */
using HarmonyLib;

namespace Einherjar.Bosses;

/// <summary>
/// MonsterAI.UpdateAI replaced only while this monster is driven by a WardenBrain - every other
/// monster stays vanilla.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class WardenUpdateAIPatch
{
    private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
    {
        if (!WardenBrain.Driven.Contains(__instance))
        {
            return true;
        }

        // Membership in Driven is the only switch, and a WardenBrain is expected on the same
        // object. Tick's return value replaces UpdateAI's result.
        __result = __instance.GetComponent<WardenBrain>().Tick(dt);
        return false;
    }
}

/// <summary>
/// Runs before RPC_Damage applies a hit to a Warden: while invulnerable the hit is dropped,
/// otherwise the brain sees it first.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class WardenDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        WardenBrain? brain = __instance.GetComponent<WardenBrain>();
        if (brain == null)
        {
            return true;
        }

        if (brain.Invulnerable)
        {
            return false;
        }

        // OnIncoming gets the same HitData before the original runs, and RPC_Damage then proceeds
        // as usual.
        brain.OnIncoming(hit);
        return true;
    }
}

/// <summary>
/// A player's timed block (parry): holders of the Warden's power regain stamina, and a parried
/// Warden is told by RPC.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class WardenParryPatch
{
    private static void Prefix(Humanoid __instance, out bool __state)
    {
        // Valheim's own timed-block window, checked before the block resets it.
        ItemDrop.ItemData? shield = __instance.GetCurrentBlocker();
        __state = shield != null && shield.m_shared.m_timedBlockBonus > 1f &&
                  __instance.m_blockTimer != -1f && __instance.m_blockTimer < 0.25f;
    }

    private static void Postfix(Humanoid __instance, Character? attacker, bool __result, bool __state)
    {
        if (!__result || !__state || attacker == null || __instance is not Player || !__instance.HaveStamina())
        {
            return;
        }

        // The stamina refund applies to any parried attacker; only the RPC below is reserved for
        // Wardens.
        if (WardenRewards.HasPower(__instance))
        {
            __instance.AddStamina(WardenRewards.ParryStamina);
        }

        if (attacker.GetComponent<WardenBrain>() == null)
        {
            return;
        }

        attacker.GetComponent<ZNetView>()?.InvokeRPC("WardenParried");
    }
}

/// <summary>
/// At zero health a Warden's brain decides whether the death goes ahead.
/// </summary>
[HarmonyPatch(typeof(Character), "CheckDeath")]
internal static class WardenDeathPatch
{
    private static bool Prefix(Character __instance)
    {
        if (__instance.IsDead() || __instance.GetHealth() > 0f)
        {
            return true;
        }

        WardenBrain? brain = __instance.GetComponent<WardenBrain>();
        // Returning false skips CheckDeath for this call, so the character stays alive at zero
        // health until a later check is let through.
        return brain == null || brain.OnZeroHealth();
    }
}
