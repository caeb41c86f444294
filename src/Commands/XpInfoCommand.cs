/*
 * Prints, on one console line, the XP values the Einherjar XP interface reports: availability,
 * reset permission, level, experience within the level and the loss range.
 */
using Einherjar.Integration;
using Jotunn.Entities;

namespace Einherjar.Commands;

public class XpInfoCommand : ConsoleCommand
{
    public override string Name => "einherjar_xpinfo";
    public override string Help => "Einherjar: show EpicMMO level/XP as seen by Einherjar";

    public override void Run(string[] args)
    {
        IXpSystem xp = Plugin.Xp;
        Console.instance.Print(
            $"Einherjar XP: available={xp.Available} canReset={xp.CanReset} level={xp.Level} expInLevel={xp.ExpInLevel} loss={xp.MinLossExp}-{xp.MaxLossExp}");
    }
}
