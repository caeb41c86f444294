/*
 * Admin-only console command that overwrites one attribute in the local Wallet state and saves it.
 */
using System;
using Einherjar.Core;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Einherjar.Commands;

/// <summary>
/// Admin-only tool for testing: einherjar_setattr Might 80
/// Sets an attribute, keeping it within the configured bounds.
/// </summary>
public class SetAttrCommand : ConsoleCommand
{
    public override string Name => "einherjar_setattr";
    public override string Help => "Einherjar (admin): einherjar_setattr <Vitality|Fortitude|Might|Finesse|Arcana> <value>";

    public override void Run(string[] args)
    {
        if (!SynchronizationManager.Instance.PlayerIsAdmin)
        {
            Console.instance.Print("Admins only.");
            return;
        }
        var settings = EinherjarConfig.Settings;
        // Attribute names parse case-insensitively, so "might 80" works. A missing or non-integer
        // value prints the help instead.
        if (args.Length < 2 || !Enum.TryParse(args[0], true, out Attr attr) || !int.TryParse(args[1], out int value))
        {
            Console.instance.Print(Help);
            return;
        }
        // The value is clamped to AttrStart..AttrMax. With bounds 10 and 99, an input of 150
        // becomes 99 and 3 becomes 10.
        Wallet.State.Attrs[(int)attr] = Math.Max(settings.AttrStart, Math.Min(settings.AttrMax, value));
        // The state is saved at once, so the change persists.
        Wallet.Save();
        Console.instance.Print($"{attr} = {Wallet.State.Attrs[(int)attr]}");
    }
}
