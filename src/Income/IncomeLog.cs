/*
 * Sums every payout reported through Add and, while the debug setting is on and a local player
 * exists, logs the total and hourly rate every ten minutes before starting a new window.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Einherjar.Income
{
    // The payout rate over a ten-minute window, logged while the debug setting is on.
    public class IncomeLog : MonoBehaviour
    {
        private const float Window = 600f;
        private float _start = -1f;
        private static double _earned;

        public static void Add(double amount) { _earned += amount; }

        private void Update()
        {
            if (!EinherjarConfig.DebugIncomeLog.Value || Player.m_localPlayer == null)
            {
                // Turning the setting off or losing the player discards the open window.
                _start = -1f; _earned = 0; return;
            }
            if (_start < 0f) { _start = Time.time; _earned = 0; return; }
            float minutes = (Time.time - _start) / 60f;
            if (Time.time - _start < Window) return;
            // For example, 1200 Echoes over 10 minutes logs 1200 / 10 * 60 = 7200 per hour.
            Plugin.Log.LogInfo($"Einherjar income: {_earned:0} Echoes in {minutes:0} min " +
                $"({_earned / minutes * 60f:0} per hour, tier {Wallet.Tier})");
            _start = Time.time;
            _earned = 0;
        }
    }
}
