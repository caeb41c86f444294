using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Einherjar.Core;

namespace Einherjar.Integration
{
    // The EpicMMOSystem bridge. One class, resolved once by reflection; nothing
    // compiles against the other mod, so building needs only Valheim's assemblies.
    // If EpicMMOSystem is absent the bridge reports itself unavailable.
    public sealed class EpicMmoBridge : IXpSystem
    {
        /// <summary>
        /// This becomes true only after every required member has resolved; until then the members
        /// return defaults.
        /// </summary>
        public bool Available { get; private set; }
        // Ascend and Respec need the reset members too; the spend only needs XP.
        public bool CanReset { get; private set; }

        public static IXpSystem Create()
        {
            // Note: EpicMMOSystem is a plugin, not a dependency of this one. The type
            // only exists once the player has it loaded, so the lookup must happen at
            // run time and degrade to "off", never fail to load.
            var bridge = new EpicMmoBridge();
            bridge.Resolve();
            return bridge;
        }

        private object _ls;
        private System.Reflection.MethodInfo _getLevel, _getCurrentExp, _getNeedExp, _addTotalExp, _addLevel,
            _setCurrentExp, _setTotalExp, _resetAllParameter, _resetTotalPoints, _terminalSetLevel;
        // EpicMMOSystem's own XP bar refresh.
        private System.Reflection.MethodInfo _updateExpBar;
        // EpicMMOSystem's own XP-loss factors.
        private ConfigEntry<float> _minLoss, _maxLoss;
        // CaptainSkillTree, resolved if present.
        private object _cstManager;
        private System.Reflection.MethodInfo _cstExceptProd, _cstJobs, _cstProd;

        private void Resolve()
        {
            // One missing member disables the bridge rather than half-working it.
            var ls = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
            if (ls == null) { Off("EpicMMOSystem.LevelSystem not found"); return; }
            // The instance is read once, here; a null value turns the bridge off.
            _ls = AccessTools.Property(ls, "Instance")?.GetValue(null);
            _getLevel = AccessTools.Method(ls, "getLevel");
            _getCurrentExp = AccessTools.Method(ls, "getCurrentExp");
            _getNeedExp = AccessTools.Method(ls, "getNeedExp", new Type[] { typeof(int) });
            _addTotalExp = AccessTools.Method(ls, "addTotalExp", new Type[] { typeof(long) });
            _addLevel = AccessTools.Method(ls, "AddLevel", new Type[] { typeof(int) });
            _setCurrentExp = AccessTools.Method(ls, "setCurrentExp", new Type[] { typeof(long) });
            _setTotalExp = AccessTools.Method(ls, "setTotalExp", new Type[] { typeof(long) });
            _resetAllParameter = AccessTools.Method(ls, "ResetAllParameter");
            _resetTotalPoints = AccessTools.Method(ls, "ResetTotalPoints");
            _terminalSetLevel = AccessTools.Method(ls, "terminalSetLevel", new Type[] { typeof(int) });
            // Not part of the required list; RefreshBar skips the call when this is null.
            _updateExpBar = AccessTools.Method(AccessTools.TypeByName("EpicMMOSystem.MyUI"), "updateExpBar");
            var main = AccessTools.TypeByName("EpicMMOSystem.EpicMMOSystem");
            // A field that is missing, or of another type, gives null and turns the bridge off.
            _minLoss = AccessTools.Field(main, "minLossExp")?.GetValue(null) as ConfigEntry<float>;
            _maxLoss = AccessTools.Field(main, "maxLossExp")?.GetValue(null) as ConfigEntry<float>;

            string missing = FirstNull(
                ("LevelSystem.Instance", _ls), ("getLevel", _getLevel), ("getCurrentExp", _getCurrentExp),
                ("getNeedExp", _getNeedExp), ("addTotalExp", _addTotalExp), ("AddLevel", _addLevel),
                ("setCurrentExp", _setCurrentExp), ("setTotalExp", _setTotalExp),
                ("minLossExp", _minLoss), ("maxLossExp", _maxLoss));
            // Off only logs, so Available stays false and the XP members fall back to 1 or 0.
            if (missing != null) { Off("EpicMMO member missing: " + missing); return; }
            Available = true;
            // EpicMMO's own death loss is stopped only when the bridge is available.
            StopEpicDeathLoss(ls, main);

            // Rebirth and respec need all three reset members.
            missing = FirstNull(("ResetAllParameter", _resetAllParameter),
                ("ResetTotalPoints", _resetTotalPoints), ("terminalSetLevel", _terminalSetLevel));
            var cstType = AccessTools.TypeByName("CaptainSkillTree.SkillTree.SkillTreeManager");
            // The Skill Tree reset members are checked only when EpicMMO's reset members exist.
            if (missing == null && cstType != null)
            {
                // Captain's Skill Tree keeps its ranks apart from EpicMMO. If it is loaded,
                // its reset members are required as well, so both are always reset together.
                _cstManager = AccessTools.Property(cstType, "Instance")?.GetValue(null);
                _cstExceptProd = AccessTools.Method(cstType, "ResetAllSkillLevelsExceptProduction", new Type[] { typeof(Player) });
                _cstJobs = AccessTools.Method(cstType, "ResetJobSkillLevels", new Type[] { typeof(Player) });
                // Type.EmptyTypes selects the parameterless overload.
                _cstProd = AccessTools.Method(cstType, "ResetProductionSkillLevels", Type.EmptyTypes);
                missing = FirstNull(("SkillTreeManager.Instance", _cstManager),
                    ("ResetAllSkillLevelsExceptProduction", _cstExceptProd), ("ResetJobSkillLevels", _cstJobs),
                    ("ResetProductionSkillLevels", _cstProd));
            }
            // CanReset is false if any EpicMMO reset member is missing, or any Skill Tree member
            // when that mod is loaded.
            CanReset = missing == null;
            if (!CanReset) Plugin.Log.LogInfo("Rebirth/respec reset disabled, member missing: " + missing);
        }

        // EpicMMOSystem's alive key, read from that mod rather than kept as a literal.
        private static string _aliveKey;

        // Stops EpicMMOSystem's own death XP loss by skipping its DeathPlayer.
        private static void StopEpicDeathLoss(Type lsType, Type mainType)
        {
            var deathPlayer = AccessTools.Method(lsType, "DeathPlayer");
            _aliveKey = AccessTools.Field(mainType, "PlayerAliveString")?.GetValue(null) as string;
            if (deathPlayer == null || _aliveKey == null)
            {
                Plugin.Log.LogInfo("EpicMMO death XP loss left on (member missing); deaths cost XP twice.");
                return;
            }
            // The prefix runs before EpicMMOSystem's DeathPlayer.
            new Harmony("einherjar").Patch(deathPlayer,
                new HarmonyMethod(typeof(EpicMmoBridge), nameof(SkipEpicDeathLoss)));
        }

        // Writes the alive key as 0 to both holders and skips the original.
        private static bool SkipEpicDeathLoss()
        {
            var player = Player.m_localPlayer;
            // Returning true runs EpicMMOSystem's own death loss when there is no local player,
            // the wallet is not ready, or the network view is invalid.
            if (player == null || !Wallet.Ready || player.m_nview == null || !player.m_nview.IsValid()) return true;
            // The key is written to both custom data and the ZDO, with the ZDO key prefixed by
            // "EpicMMOSystem".
            player.m_customData[_aliveKey] = "0";
            player.m_nview.GetZDO().Set("EpicMMOSystem" + _aliveKey, 0);
            // Returning false skips EpicMMOSystem's DeathPlayer.
            return false;
        }

        private void Off(string why)
        {
            Plugin.Log.LogInfo("EpicMMO link disabled (XP drop, Rebirth, respec, buy-back off): " + why);
        }

        private static string FirstNull(params (string name, object obj)[] items)
        {
            // This returns the first missing name in argument order, or null when all are present.
            foreach (var (name, obj) in items) if (obj == null) return name;
            return null;
        }

        // ---- IXpSystem ----

        public int Level { get { return Available ? (int)_getLevel.Invoke(_ls, null) : 1; } }
        public long ExpInLevel { get { return Available ? (long)_getCurrentExp.Invoke(_ls, null) : 0L; } }
        public long NeedExp { get { return Available ? Need(0) : 0L; } }

        public float MinLossExp { get { return _minLoss?.Value ?? 0f; } }
        public float MaxLossExp { get { return _maxLoss?.Value ?? 0f; } }

        /// <summary>
        /// The argument is how many levels above the current one to ask for.
        /// </summary>
        private long Need(int add) { return (long)_getNeedExp.Invoke(_ls, new object[] { add }); }

        // EpicMMOSystem shows the bar in its own UI, so every write refreshes it as well.
        private long TotalExp()
        {
            // This is looked up on every call rather than cached.
            return (long)AccessTools.Method(_ls.GetType(), "getTotalExp").Invoke(_ls, null);
        }

        private void RefreshBar()
        {
            _updateExpBar?.Invoke(null, null);
        }

        /// <summary>
        /// Example: with 80 XP in the level, +150, Need(0)=100 and Need(1)=200, exp becomes 230,
        /// then 130 after one level-up. The result is AddLevel(1), total +150, and current 130.
        /// </summary>
        public void AddExp(long amount)
        {
            if (!Available || amount <= 0) return;
            long exp = ExpInLevel + amount;
            int levels = 0;
            long need = Need(0);
            // The need > 0 guard stops an endless loop when the needed XP is zero or negative.
            while (exp >= need && need > 0) { exp -= need; levels++; need = Need(levels); }
            if (levels > 0) _addLevel.Invoke(_ls, new object[] { levels });
            // The total always grows by the full amount, whatever the level-ups.
            _addTotalExp.Invoke(_ls, new object[] { amount });
            _setCurrentExp.Invoke(_ls, new object[] { exp });
            RefreshBar();
        }

        // Spends only from the current level's XP; the total falls by the same amount,
        // never below 1.
        public void RemoveExp(long amount)
        {
            // Example: with 40 XP in the level and a request of 100, only 40 is spent. Current
            // becomes 0, the total drops by 40, and the level never goes down.
            if (!Available || amount <= 0) return;
            long cur = ExpInLevel;
            long spend = Math.Min(amount, cur);
            _setCurrentExp.Invoke(_ls, new object[] { cur - spend });
            // Math.Max keeps the total at 1 or more.
            _setTotalExp.Invoke(_ls, new object[] { Math.Max(1L, TotalExp() - spend) });
            RefreshBar();
        }

        public void ResetToLevelOne()
        {
            // Callers must check CanReset first.
            if (!CanReset) throw new InvalidOperationException("reset unavailable");
            // The level is set to 1 before the points are reset.
            _terminalSetLevel.Invoke(_ls, new object[] { 1 });
            _resetTotalPoints.Invoke(_ls, null);
            // Captain's Skill Tree ranks are reset too when it is present.
            if (_cstManager != null)
            {
                // The two player-specific resets run first, then the production reset.
                _cstExceptProd.Invoke(_cstManager, new object[] { Player.m_localPlayer });
                _cstJobs.Invoke(_cstManager, new object[] { Player.m_localPlayer });
                _cstProd.Invoke(_cstManager, null);
            }
        }

        public void ResetPoints()
        {
            if (!CanReset) throw new InvalidOperationException("reset unavailable");
            // Only points are reset here; level and XP are left unchanged.
            _resetAllParameter.Invoke(_ls, null);
        }
    }
}
