// Small replacement of the EpicMMOSystem mod, written for this project from Einherjar's bridge
// (src/Integration/EpicMmoBridge.cs). It keeps the local player's level, experience and level
// points in the character's m_customData, and on the player's death takes its own share of the
// level's experience (DeathPlayer, which another plug-in may skip with a Harmony prefix).
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace EpicMMOSystem
{
    [BepInPlugin("EpicMMOSystem", "EpicMMOSystem", "1.0.0")]
    public class EpicMMOSystem : BaseUnityPlugin
    {
        // Shares (0..1) of the level's experience lost on death.
        public static ConfigEntry<float> minLossExp, maxLossExp;
        // Custom-data key of the "alive" flag ("1" alive, "0" death already charged); the ZDO copy
        // is named "EpicMMOSystem" + this key.
        public static readonly string PlayerAliveString = "PlayerAlive";

        private void Awake()
        {
            minLossExp = Config.Bind("Death", "MinLossExp", 0.05f, "Smallest share of the level's experience lost on death.");
            maxLossExp = Config.Bind("Death", "MaxLossExp", 0.25f, "Largest share of the level's experience lost on death.");
            LevelSystem.Instance = new LevelSystem();
            new Harmony("EpicMMOSystem").PatchAll(typeof(EpicMMOSystem).Assembly);
        }
    }

    public class LevelSystem
    {
        public static LevelSystem Instance { get; internal set; }
        public const int PointsPerLevel = 5;
        private const string Key = "EpicMMOSystem_";

        // Values live in the local player's custom data; with no player they read as their defaults.
        private static long Get(string name, long fallback)
        {
            var p = Player.m_localPlayer;
            return p != null && p.m_customData.TryGetValue(Key + name, out var s)
                && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        private static void Set(string name, long value)
        {
            var p = Player.m_localPlayer;
            if (p != null) p.m_customData[Key + name] = value.ToString(CultureInfo.InvariantCulture);
        }

        public int getLevel() => (int)Get("level", 1);
        public long getCurrentExp() => Get("exp", 0);
        public long getTotalExp() => Get("totalExp", 0);
        // Experience needed to leave the level that lies addLvl levels above the current one.
        public long getNeedExp(int addLvl) => 100L * (getLevel() + addLvl);
        public int getFreePoints() => (int)Get("freePoints", 0);

        public void addTotalExp(long exp) => Set("totalExp", getTotalExp() + exp);
        public void setCurrentExp(long exp) => Set("exp", exp);
        public void setTotalExp(long exp) => Set("totalExp", exp);

        // Each level gained grants PointsPerLevel free points.
        public void AddLevel(int count)
        {
            Set("level", getLevel() + count);
            Set("freePoints", getFreePoints() + (long)count * PointsPerLevel);
        }

        // Sets the level with no experience into it; the total becomes what the levels below needed.
        public void terminalSetLevel(int level)
        {
            level = Math.Max(1, level);
            long total = 0;
            for (int l = 1; l < level; l++) total += 100L * l;
            Set("level", level);
            setCurrentExp(0);
            setTotalExp(total);
            MyUI.updateExpBar();
        }

        // Spends free points on the character's parameters; false if there are too few.
        public bool SpendPoints(int count)
        {
            if (count <= 0 || count > getFreePoints()) return false;
            Set("freePoints", getFreePoints() - count);
            Set("spentPoints", Get("spentPoints", 0) + count);
            return true;
        }

        // Refunds every point spent on parameters.
        public void ResetAllParameter()
        {
            Set("freePoints", getFreePoints() + Get("spentPoints", 0));
            Set("spentPoints", 0);
        }

        // Recounts the points from the level alone, dropping what was spent.
        public void ResetTotalPoints()
        {
            Set("freePoints", (long)(getLevel() - 1) * PointsPerLevel);
            Set("spentPoints", 0);
        }

        // The mod's own death penalty, charged once per life.
        public void DeathPlayer()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.m_customData.TryGetValue(EpicMMOSystem.PlayerAliveString, out var alive) && alive == "0") return;
            long exp = getCurrentExp();
            long loss = (long)(exp * UnityEngine.Random.Range(EpicMMOSystem.minLossExp.Value, EpicMMOSystem.maxLossExp.Value));
            setCurrentExp(exp - loss);
            setTotalExp(Math.Max(0, getTotalExp() - loss));
            MarkAlive(p, false);
            MyUI.updateExpBar();
        }

        internal static void MarkAlive(Player p, bool alive)
        {
            p.m_customData[EpicMMOSystem.PlayerAliveString] = alive ? "1" : "0";
            if (p.m_nview != null && p.m_nview.IsValid()) p.m_nview.GetZDO().Set("EpicMMOSystem" + EpicMMOSystem.PlayerAliveString, alive ? 1 : 0);
        }
    }

    public static class MyUI
    {
        // How full the experience bar is drawn, 0..1 of the level's need.
        public static float ExpBarFill { get; private set; }

        public static void updateExpBar()
        {
            var ls = LevelSystem.Instance;
            ExpBarFill = ls == null ? 0f : Math.Min(1f, (float)ls.getCurrentExp() / ls.getNeedExp(0));
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class PlayerDeathHook
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) LevelSystem.Instance?.DeathPlayer();
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PlayerSpawnHook
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            LevelSystem.MarkAlive(__instance, true);
            MyUI.updateExpBar();
        }
    }
}
