using UnityEngine;

namespace Einherjar.Uses
{
    public class FireRest : MonoBehaviour
    {
        const float Tick = 0.25f, Linger = 30f, HuntRange = 60f;
        float _next, _warned;
        float _sitSince = -1f;
        bool _done;
        /// <summary>
        /// Static so AtFire can be read without an instance. Starting at -100 makes AtFire false at
        /// launch, since 100 s exceeds the 30 s linger.
        /// </summary>
        static float _restedAt = -100f;
        // The combat test keys off being struck: any attacker that hit the local player
        // recently counts.
        static float _lastHitAt = -100f;

        [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class HitWatch
        {
            static void Postfix(Character __instance, HitData hit)
            {
                // Only damage landing on the local player counts toward the combat test.
                if (hit == null || __instance == null || __instance != Player.m_localPlayer) return;
                Character attacker = hit.GetAttacker();
                // Hits without an attacker, or from the player itself, do not count as combat.
                if (attacker != null && attacker != __instance) _lastHitAt = Time.time;
            }
        }

        /// <summary>
        /// True while the player has rested at a fire within the linger window.
        /// </summary>
        public static bool AtFire => Time.time - _restedAt < Linger;

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Tick;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !Wallet.Ready || !Sitting(p) || !NearFire(p))
            {
                // Any failed condition resets both the timer and _done. Standing up and sitting
                // again starts a fresh rest that can refill once more.
                _sitSince = -1f; _done = false; return;
            }
            var s = EinherjarConfig.Settings;
            if (_sitSince < 0f) _sitSince = Time.time;

            // After the refill, sitting on keeps AtFire true without refilling again.
            if (_done) { _restedAt = Time.time; return; }

            string broken = Time.time - _lastHitAt < s.RestCombatSeconds
                ? "You cannot rest while in combat"
                : (EnemyNear(p, (float)s.RestEnemyRange) ? "You cannot rest with enemies nearby" : null);
            if (broken != null)
            {
                // Restarting the timer means RestSeconds must pass in one unbroken calm stretch.
                _sitSince = Time.time;   // must rest the full duration with nothing threatening
                // The warning shows at most once every 5 s while the rest stays blocked.
                if (Time.time - _warned > 5f)
                {
                    _warned = Time.time;
                    p.Message(MessageHud.MessageType.Center, broken);
                }
                return;
            }
            if (Time.time - _sitSince < s.RestSeconds) return;

            _done = true;
            _restedAt = Time.time;
            Einherjar.Flask.FlaskRefill.Refill();
            p.Message(MessageHud.MessageType.Center, s.LevelUpAtFire == 1
                ? "You rest by the fire. Echo Flask refilled; you can level up here."
                : "You rest by the fire. Echo Flask refilled.");
        }

        /// <summary>
        /// Being attached counts as sitting, as on a chair, except aboard a ship.
        /// </summary>
        static bool Sitting(Player p) =>
            p.IsSitting() || (p.IsAttached() && !p.IsAttachedToShip());

        // ANY heat EffectArea covering the player — no particular fire prefab.
        static bool NearFire(Player p) =>
            EffectArea.IsPointInsideArea(p.transform.position, EffectArea.Type.Heat, 1f) != null;

        // ANY hostile, untamed creature nearby.
        static bool EnemyNear(Player p, float range)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                // Players, the player itself and dead creatures never count as enemies.
                if (c == null || c == p || c.IsPlayer() || c.IsDead()) continue;
                if (!c.IsTamed() && BaseAI.IsEnemy(p, c))
                {
                    float d = Vector3.Distance(c.transform.position, p.transform.position);
                    if (d <= range) return true;   // truly close regardless of engagement
                    // Engagement, but ONLY at hunting range: a hostile lingering beyond 60 m
                    // is dormant, not a threat bearing on you.
                    if (d <= HuntRange && c.GetBaseAI() is MonsterAI ai && ai.m_targetCreature == p) return true;
                }
            }
            return false;
        }
    }
}
