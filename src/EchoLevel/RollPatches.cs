using HarmonyLib;
using UnityEngine;
using Einherjar.Core;

namespace Einherjar.EchoLevel
{
    /// <summary>
    /// Roll scaling by equip load:
    ///   UpdateDodge → refuse or start a roll, close invincibility early
    ///   GetDodgeStaminaUse → stamina
    ///   OnDodgeMortal → invincibility duration
    ///   CharacterAnimEvent.CustomFixedUpdate → animator speed
    ///   Character.AddRootMotion → dodge distance
    /// The class comes from the live equip load at roll start.
    /// </summary>
    public static class RollPatches
    {
        /// <summary>
        /// State of the local player's single current roll. _active runs from roll start until 0.2s
        /// after m_inDodge clears.
        /// </summary>
        private static bool _active;
        private static float _start;
        private static RollFactors _roll;
        private static bool _backstep;
        private static bool _measured;

        /// <summary>The measured, speed-scaled invincibility window.</summary>
        private static float _window = 0.4f;
        /// <summary>
        /// -1 means no animator speed has been written yet, which lets the Speed postfix skip all
        /// work.
        /// </summary>
        private static float _lastSpeedWritten = -1f;
        /// <summary>
        /// Starts at -10 so the first refusal shows its message at once.
        /// </summary>
        private static float _lastWarn = -10f;

        private static bool IsLocal(Character c) =>
            c != null && ReferenceEquals(c, Player.m_localPlayer);

        /// <summary>The current roll's invincibility bound: roll start plus
        /// the measured window scaled by the load class.</summary>
        private static float InvincibleUntil =>
            _start + _window * (float)_roll.Invincible;

        /// <summary>
        /// Every patch here uses Priority.Last so it runs after other patches on the same method
        /// and sees their changes.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge))]
        private static class Dodge
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = false;
                // Acts only when a dodge is queued. A false __state tells the postfix this update
                // cannot be a roll start.
                if (!IsLocal(__instance) || __instance.m_queuedDodgeTimer <= 0) return;

                // Refuse the queued roll before it starts when the load
                // class forbids rolling.
                if (!EquipLoad.Roll(LoadTracker.CurrentClass(__instance),
                                    EinherjarConfig.Settings).CanRoll)
                {
                    // Clearing the queue timer is what stops vanilla from starting the roll.
                    __instance.m_queuedDodgeTimer = 0;
                    Hud.instance?.StaminaBarEmptyFlash();
                    // The flash fires every rejected press; the message is
                    // rate-limited.
                    if (Time.time - _lastWarn > 2f)
                    {
                        _lastWarn = Time.time;
                        MessageHud.instance?.ShowMessage(
                            MessageHud.MessageType.Center,
                            "Overloaded: too heavy to roll");
                    }
                    return;
                }

                __state = true;
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, bool __state)
            {
                if (!IsLocal(__instance)) return;

                // A roll started this update shows as the queue timer consumed to 0 with
                // invincibility on.
                if (__state && __instance.m_queuedDodgeTimer == 0
                    && __instance.m_dodgeInvincible)
                {
                    _active = true;
                    // A roll counts as a backstep only if its queued direction is within 1° of the
                    // recorded one, so rolls from other sources don't inherit the backstep.
                    _backstep = SoulsRoll.BackstepPending
                                && Vector3.Angle(__instance.m_queuedDodgeDir,
                                                 SoulsRoll.BackstepDir) < 1f;
                    SoulsRoll.BackstepPending = false;
                    _start = Time.time;
                    // The class is sampled once at roll start, so load changes mid-roll do not
                    // alter distance, speed or invincibility.
                    _roll = EquipLoad.Roll(LoadTracker.CurrentClass(__instance),
                                           EinherjarConfig.Settings);
                    if (_backstep) _roll.Speed *= EinherjarConfig.BackstepSpeed.Value;
                    return;
                }

                // No roll started this update: drop a stale backstep marker.
                if (__instance.m_queuedDodgeTimer <= 0) SoulsRoll.BackstepPending = false;
                if (!_active) return;

                // This only ever clears invincibility early and never extends it. Example: start
                // 5.0, window 0.4, Invincible 0.5 gives an end at 5.2.
                if (__instance.m_dodgeInvincible && Time.time >= InvincibleUntil)
                    __instance.m_dodgeInvincible = false;

                // 0.2s grace before the roll counts as over.
                if (!__instance.m_inDodge && Time.time - _start > 0.2f)
                {
                    _active = false;
                    if (_backstep)
                    {
                        _backstep = false;
                        // A backstep keeps the facing the player had before it.
                        __instance.transform.rotation = SoulsRoll.BackstepFacing;
                        // The rotation is set on both the transform and the body so that neither
                        // keeps the roll's facing.
                        __instance.m_body.rotation = SoulsRoll.BackstepFacing;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDodgeMortal))]
        private static class Mortal
        {
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Player __instance)
            {
                // Rolls this class did not start are left entirely to vanilla.
                if (!IsLocal(__instance) || !_active) return true; // run vanilla
                if (!_measured)
                {
                    // Measure the vanilla window once, normalised to speed 1.
                    var window = (Time.time - _start) * (float)_roll.Speed;
                    // Out-of-range readings are discarded and the 0.4 default stays. Once a
                    // reading is taken, it is kept for the whole session.
                    if (window > 0.05f && window < 2f)
                    {
                        _window = window;
                        _measured = true;
                    }
                }
                // Returning false skips vanilla's end of invincibility until the scaled bound has
                // passed.
                return Time.time >= InvincibleUntil;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
        private static class Stamina
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!IsLocal(__instance)) return;
                // Scaled by the class at query time, not by the class sampled at roll start.
                __result *= (float)EquipLoad.Roll(
                    LoadTracker.CurrentClass(__instance),
                    EinherjarConfig.Settings).Stamina;
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class Speed
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CharacterAnimEvent __instance)
            {
                // Nothing written and no roll: leave the animator alone.
                if (_lastSpeedWritten < 0f && !_active) return;
                if (!IsLocal(__instance.m_character) || __instance.m_animator == null) return;

                // _lastSpeedWritten goes by ref so RollSpeed.Apply can update what it last wrote.
                var inRoll = _active && ((Player)__instance.m_character).m_inDodge;
                __instance.m_animator.speed = RollSpeed.Apply(
                    __instance.m_animator.speed, ref _lastSpeedWritten, _roll.Speed, inRoll);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
        private static class Distance
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, ref Vector3 vel)
            {
                // Backstep distance multiplies on top of the load-class distance.
                if (_active && IsLocal(__instance) && __instance.InDodge())
                    vel = vel * ((float)_roll.Distance
                          * (_backstep ? EinherjarConfig.BackstepDistance.Value : 1f));
            }
        }
    }

    /// <summary>Souls-style roll: tap to roll, hold to sprint.</summary>
    public static class SoulsRoll
    {
        // ---- backstep -------------------------------------------------------
        // A tap without a movement direction rolls backwards (a backstep) and
        // restores the previous facing when it ends.

        internal static bool BackstepPending;
        internal static Quaternion BackstepFacing;   // facing at backstep start
        internal static Vector3 BackstepDir;         // away from the facing

        /// <summary>
        /// Off while a gamepad is active; vanilla controls apply then.
        /// </summary>
        private static bool Enabled =>
            EinherjarConfig.SoulsRoll.Value
            && !ZInput.IsGamepadActive();

        private static bool Blocked(Player p) =>
            p.IsDead() || p.IsTeleporting() || p.IsAttachedToShip()
            || p.IsAttached() || p.InPlaceMode() || p.IsRiding()
            || p.IsSwimming() || p.InCutscene()
            || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible() || InventoryGui.IsVisible()
            || Einherjar.UI.EchoShop.IsOpen || (Chat.instance != null && Chat.instance.HasFocus());

        private static void Debug(Player p, Vector3 movedir, bool run)
        {
            // Edge-detect the roll window (+1s after, throttled to 10Hz).
            // Reads only; logs nothing while idle.
            bool inDodge = p.InDodge();
            string evt = null;
            if (inDodge && !_wasInDodge) evt = "roll start";
            else if (!inDodge && _wasInDodge) { evt = "roll end"; _endedAt = _lastSample = Time.time; }
            else if (!inDodge && Time.time - _endedAt < 1f && Time.time - _lastSample >= 0.1f)
            { evt = "after"; _lastSample = Time.time; }
            _wasInDodge = inDodge;
            if (evt == null) return;
            Plugin.Log.LogInfo($"[RollDebug] {evt} t={Time.time:F2} input={movedir} runIn={run} runKey={ZInput.GetButton("Run")} fwdKey={ZInput.GetButton("Forward")} "
                + $"moveDir={p.m_moveDir} vel={p.GetVelocity().magnitude:F2} stamina={p.GetStamina():F0} inAttack={p.InAttack()} queued={p.m_queuedDodgeTimer:F2} autoRun={p.m_autoRun}");
        }

        // ---- tap classification ---------------------------------------------
        // Run held through the tap window → sprint until release. A release
        // inside the window is a tap and rolls. The state machine is
        // Einherjar.Core.RollTap; this class is the thin Unity adapter.
        private static readonly RollTap _tap = new RollTap();
        // Player.Dodge(Vector3), bound once.
        private static readonly System.Action<Player, Vector3> _dodge =
            AccessTools.MethodDelegate<System.Action<Player, Vector3>>(
                AccessTools.Method(typeof(Player), nameof(Player.Dodge)));
        private static RollTapResult _tapResult;
        private static bool _wasInDodge;
        private static float _lastSample;
        private static float _endedAt = -10f;   // >1s so no throttle suppression at start

        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Controls
        {
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Player __instance, Vector3 movedir, ref bool run)
            {
                // Cleared on every call so the postfix never acts on a stale result or one from
                // another player.
                _tapResult = default;
                if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;

                // Diagnostics first: the blocked/!Enabled paths return early and
                // must not make the debug logs go dark exactly when needed.
                if (EinherjarConfig.RollDebug.Value) Debug(__instance, movedir, run);
                if (!Enabled) return;

                if (Blocked(__instance))
                {
                    // Resetting here stops a hold that began before a menu or other block from
                    // firing a tap afterwards.
                    _tap.Reset();
                    return;
                }

                _tapResult = _tap.Step(ZInput.GetButton("Run"), Time.fixedDeltaTime,
                               EinherjarConfig.RollTapSeconds.Value);
                // Sprint needs stamina and either movement input (length above 0.05) or auto-run.
                run = _tapResult.Sprint && __instance.GetStamina() > 0f
                      && (movedir.sqrMagnitude > 0.0025f || __instance.m_autoRun);
            }

            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance)
            {
                if (!_tapResult.Tap || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
                // Consumed here so one tap gives exactly one dodge.
                _tapResult = default;

                // Roll along the movement direction; without one, backstep.
                Vector3 along = __instance.m_moveDir;
                along.y = 0;
                // A move length under 0.1 counts as no direction.
                if (along.sqrMagnitude < 0.01f)
                {
                    BackstepPending = true;
                    BackstepFacing = __instance.transform.rotation;
                    along = -__instance.transform.forward;
                    along.y = 0;
                    // Stored normalised so the Dodge postfix can compare it with m_queuedDodgeDir
                    // by angle.
                    BackstepDir = along.normalized;
                }
                else BackstepPending = false;

                // This only queues the dodge. The UpdateDodge patch then decides whether it
                // starts.
                _dodge.Invoke(__instance, along.normalized);
            }
        }
    }
}
