/*
 * Counts visual effects around the local player for the einherjar_fx census command. Distance is
 * the straight 3D distance from the player's position. Every Smoke component is counted against
 * the radius. Playing particle systems near the player are then grouped by object name, and their
 * live particles are summed. The command prints the totals and the fifteen heaviest groups.
 */
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Einherjar.Commands;

/// <summary>
/// einherjar_fx census [radius]
/// Counts every live smoke puff and particle system near you, grouped by prefab.
/// </summary>
public class FxCommand : ConsoleCommand
{
    public override string Name => "einherjar_fx";
    public override string Help =>
        "Einherjar: einherjar_fx census [radius] - count live smoke puffs and particle systems near you (default 40 m)";

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { Console.instance.Print("Join a world first."); return; }
        if (args.Length < 1 || args[0] != "census") { Console.instance.Print(Help); return; }

        // A second argument sets the radius. When it is missing or cannot be parsed, the radius
        // stays 40 m, so "census 25" uses 25 and "census x" uses 40.
        float r = args.Length > 1 && float.TryParse(args[1], out float arg) ? arg : 40f;
        Vector3 at = player.transform.position;

        Smoke[] smokes = Object.FindObjectsOfType<Smoke>();
        int nearSmoke = smokes.Count(s => Vector3.Distance(s.transform.position, at) <= r);
        Console.instance.Print($"Smoke puffs: {nearSmoke} within {r:0} m, {smokes.Length} in the world");

        var systems = Object.FindObjectsOfType<ParticleSystem>()
            .Where(ps => ps.isPlaying && Vector3.Distance(ps.transform.position, at) <= r)
            .GroupBy(ps => ps.name)
            .Select(g => new { Name = g.Key, Systems = g.Count(), Particles = g.Sum(ps => ps.particleCount) })
            .OrderByDescending(g => g.Particles)
            .ToList();

        Console.instance.Print(
            $"Particle systems playing within {r:0} m: {systems.Sum(g => g.Systems)}, particles: {systems.Sum(g => g.Particles)}");
        // The totals line covers every group, but only the first fifteen are listed, highest
        // particle sum first.
        foreach (var g in systems.Take(15))
        {
            Console.instance.Print($"  {g.Particles,6}  x{g.Systems,-3} {g.Name}");
        }
    }
}
