// Small replacement of the Captain's Skill Tree mod, written for this project from Einherjar's bridge
// (src/Integration/EpicMmoBridge.cs). Its manager keeps a character's skill levels in the player's
// m_customData, as "CaptainSkillTree.<kind>.<skill>", and resets them by kind.
using System.Linq;
using BepInEx;

namespace CaptainSkillTree
{
    [BepInPlugin("CaptainSkillTree", "CaptainSkillTree", "1.0.0")]
    public class CaptainSkillTree : BaseUnityPlugin
    {
        private void Awake() => SkillTree.SkillTreeManager.Instance = new SkillTree.SkillTreeManager();
    }
}

namespace CaptainSkillTree.SkillTree
{
    // Tree skills are Combat (the tree's general branches) or Production; jobs are kept apart.
    public enum SkillKind { Combat, Production, Job }

    public class SkillTreeManager
    {
        public static SkillTreeManager Instance { get; internal set; }

        private static string Key(SkillKind kind) => "CaptainSkillTree." + kind + ".";

        public int GetSkillLevel(Player player, SkillKind kind, string skill)
            => player.m_customData.TryGetValue(Key(kind) + skill, out var s) && int.TryParse(s, out var v) ? v : 0;

        public void SetSkillLevel(Player player, SkillKind kind, string skill, int level)
            => player.m_customData[Key(kind) + skill] = level.ToString();

        public void ResetAllSkillLevelsExceptProduction(Player player) => Reset(player, SkillKind.Combat);
        public void ResetJobSkillLevels(Player player) => Reset(player, SkillKind.Job);
        public void ResetProductionSkillLevels() => Reset(Player.m_localPlayer, SkillKind.Production);

        private static void Reset(Player player, SkillKind kind)
        {
            if (player == null) return;
            foreach (var key in player.m_customData.Keys.Where(k => k.StartsWith(Key(kind))).ToList())
                player.m_customData.Remove(key);
        }
    }
}
