/*
 * Holds the Warden boss's fixed tuning values as public constants, so other code reads them by
 * name. Nothing in this class computes or changes any of them.
 */
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Bosses
{
    public static class WardenTuning
    {
        public const float HealthP1 = 1000f;
        public const float HealthP2 = 600f;
        public const float PlayerHealthScale = 0.4f;
        public const float PoiseP1 = 70f;
        public const float PoiseP2 = 60f;
        public const float PoiseWindow = 8f;
        public const float PoiseImmune = 12f;
        public const float RiposteBonus = 1.5f;
        public const float CoreBonus = 1.5f;
        public const float ParryPoise = 0.4f;
        public const float HitStopSpeed = 0.03f;
        public const float HitStopGround = 0.1f;
        public const float HitStopConnect = 0.07f;
        public const float AggroRange = 40f;
    }
}
