/*
 * Defines what the mod needs from an outside experience system: level progress, adding and
 * removing experience, resets, and loss bounds.
 */
namespace Einherjar.Integration
{
    public interface IXpSystem
    {
        bool Available { get; }

        bool CanReset { get; }

        int Level { get; }
        long ExpInLevel { get; }
        long NeedExp { get; }

        void AddExp(long amount);
        void RemoveExp(long amount);

        void ResetToLevelOne();
        void ResetPoints();

        float MinLossExp { get; }
        float MaxLossExp { get; }
    }
}
