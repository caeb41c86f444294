/*
 * Forwards the einherjar_gates console command to the server as the routed RPC
 * "Einherjar_GateAdmin". Nothing is parsed or permission-checked here, so the receiving side
 * decides what the words mean and who may use them.
 */
using Jotunn.Entities;

namespace Einherjar.Commands;

/// <summary>
/// einherjar_gates                 list the boss barrows placed in this world
/// einherjar_gates here            place one 15 m in front of you
/// einherjar_gates reset           reset bosses and barrows
/// einherjar_gates tp <index>      go to barrow n from the list
/// The command is passed on to the server, which handles it.
/// </summary>
public class GatesCommand : ConsoleCommand
{
    public override string Name => "einherjar_gates";
    public override string Help =>
        "Einherjar (admin): einherjar_gates [list|here|reset|tp n] - boss barrows: list them, place one 15 m in front of you, reset bosses and barrows, or go to barrow n";

    public override void Run(string[] args)
    {
        if (ZRoutedRpc.instance == null) { Console.instance.Print("Join a world first."); return; }
        // Arguments are rejoined with single spaces into one string parameter, so "tp 3" arrives
        // as "tp 3".
        ZRoutedRpc.instance.InvokeRoutedRPC("Einherjar_GateAdmin", string.Join(" ", args));
    }
}
