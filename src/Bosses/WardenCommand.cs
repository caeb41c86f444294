/*
 * Console command for admins that either spawns one Warden near the local player or destroys every
 * loaded Warden. Arguments are case-insensitive, and clear is checked first. Any other argument
 * beginning with r picks the risen prefab, so risen, r or rise all work. With no argument the
 * normal form spawns.
 */
using Jotunn.Entities;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// einherjar_warden [risen|clear] (admins): the Barrow Warden (or its risen form) spawns 15 m in
/// front of you, facing you; clear removes every loaded Warden.
/// </summary>
public class WardenCommand : ConsoleCommand
{
    public override string Name => "einherjar_warden";
    public override string Help => "Einherjar (admin): einherjar_warden [risen|clear] - spawn the Barrow Warden in front of you, or remove every Warden";

    public override void Run(string[] args)
    {
        if (!Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin)
        {
            Console.instance.Print("Admins only.");
            return;
        }

        Player? me = Player.m_localPlayer;
        if (me == null)
        {
            return;
        }

        if (args.Length > 0 && args[0].ToLowerInvariant() == "clear")
        {
            int n = 0;
            foreach (WardenBrain w in Object.FindObjectsByType<WardenBrain>(FindObjectsSortMode.None))
            {
                ZNetView nv = w.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }

                // Ownership is claimed first so this peer is the one removing the networked
                // object. Objects with invalid views are skipped and are not counted.
                nv.ClaimOwnership();
                nv.Destroy();
                n++;
            }
            Console.instance.Print(string.Format("Removed {0} Barrow Warden(s).", n));
            return;
        }

        bool risen = args.Length > 0 && args[0].ToLowerInvariant().StartsWith("r");
        GameObject? prefab = ZNetScene.instance.GetPrefab(risen ? "Einherjar_BarrowWarden_Risen" : "Einherjar_BarrowWarden");
        if (prefab == null)
        {
            Console.instance.Print("Barrow Warden is not loaded (see the BepInEx log).");
            return;
        }

        Vector3 at = me.transform.position + me.transform.forward * 15f;
        // The spot is snapped to solid ground height. If that fails, it keeps the player's height
        // plus 15 times the forward vector's vertical part.
        if (ZoneSystem.instance.GetSolidHeight(at, out float h, 1000))
        {
            at.y = h;
        }
        // Faces opposite the player's forward, so the Warden looks back toward them.
        Quaternion aim = Quaternion.LookRotation(-me.transform.forward);
        Object.Instantiate(prefab, at, aim);
        Console.instance.Print("Spawned " + (risen ? "Haugbui, the Soul-Burst" : "Haugbui, the Barrow Warden") + ".");
    }
}
