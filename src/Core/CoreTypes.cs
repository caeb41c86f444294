/*
 * Shared enums, a ground-probe delegate and plain data structs. FightState values decide the
 * altar's hover text and whether an offering is accepted. LoadClass names are printed as-is in the
 * equip preview tooltip.
 */
namespace Einherjar.Core
{
    public enum Attr { Vitality, Fortitude, Might, Finesse, Arcana }

    public enum FightState { Idle, Fighting, Won }

    public enum LoadClass { Light, Medium, Heavy, Overloaded }

    public enum TickResult { None, Wiped }

    /// <summary>
    /// The delegate returns whether ground was found, along with its height and a dry flag through
    /// out parameters.
    /// </summary>
    public delegate bool GroundProbe(float x, float z, out float groundY, out bool dry);

    public struct DeathDrop
    {
        public long Echoes;
        public long Xp;
        public string OldMarkIdToDestroy;
        public bool SpawnMark;
    }

    public struct RollFactors
    {
        public double Speed;
        public double Distance;
        public double Invincible;
        public double Stamina;
        public bool CanRoll;
    }

    public struct RollTapResult
    {
        public bool Sprint;
        public bool Tap;
    }
}
