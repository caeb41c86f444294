/*
 * Builds the soul altar by cloning the floor brazier, swapping its look for the bundle's mesh, and
 * adding a box collider whose SoulAltarUse component sends hover and use back to the static
 * SoulAltar methods. Register fills the reward list before Create logs its size. Hover and Use
 * read that list through one static index, s_pick, which every altar instance shares. Use checks
 * the soul, then grants the item or sets the guardian power, and records a power's unlock in the
 * player's custom data so later offers skip the soul.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Bosses;

/// Offer a fallen boss's soul at a brazier-like altar and take one of its
/// gifts: an item, or a power. The altar lists every registered reward and
/// two keys work it: Use offers the soul shown, Alt+Use flips through the
/// list. A power costs its soul once and is free afterwards.
internal static class SoulAltar
{
    public const string PieceName = "Einherjar_SoulAltar";
    /// <summary>
    /// Joined to a power name by Key; a key of that form in Player.m_customData marks the power as
    /// paid for.
    /// </summary>
    const string UnlockKey = "einherjar_power_";
    /// <summary>
    /// Index of the shown reward, advanced by Alt+Use and always read modulo Rewards.Count so it
    /// stays inside the list.
    /// </summary>
    static int s_pick;
    /// <summary>
    /// Local height the fire objects are set to, which also sets the level that lights are lifted
    /// above, so the flame sits in the altar mesh's bowl.
    /// </summary>
    public const float FireHeight = 1.14f;

    /// <summary>
    /// One entry in the altar's list: a non-null Item makes it an item reward, otherwise Power
    /// names the guardian power that Use sets.
    /// </summary>
    internal sealed class Reward
    {
        public string Soul; // the ItemDrop you offer
        public string Label; // shown in the hover and in messages
        public string Item; // granted item; else the power unlocks
        public string Power;
    }

    /// <summary>
    /// Read by index in Hover and Use; entries are only ever added, and duplicates stay as separate
    /// choices.
    /// </summary>
    internal static readonly List<Reward> Rewards = new List<Reward>();

    /// Adds a reward to the altar's list.
    public static void Register(string soul, string label, string item = null, string power = null)
    {
        Rewards.Add(new Reward { Soul = soul, Label = label, Item = item, Power = power });
    }

    /// <summary>
    /// The piece is a clone of the brazier prefab, so that prefab must be loadable. A null model
    /// keeps the brazier's mesh but still gets the blue tint and the use box.
    /// </summary>
    public static void Create(GameObject model)
    {
        GameObject brazier = PrefabManager.Instance.GetPrefab("piece_brazierfloor01");
        if (brazier == null)
        {
            Plugin.Log.LogInfo("Soul altar skipped: no brazier to clone.");
            return;
        }
        var cfg = new PieceConfig
        {
            Name = "Soul altar",
            Description = "A brazier of barrow soul-fire. Offer a boss's soul here and take one of its gifts.",
            PieceTable = "Hammer",
            Category = "Misc",
            CraftingStation = "piece_workbench",
        };
        cfg.AddRequirement(new RequirementConfig("Stone", 20));
        cfg.AddRequirement(new RequirementConfig("Coal", 5));
        cfg.AddRequirement(new RequirementConfig("Einherjar_EchoShard", 3));
        var piece = new CustomPiece(PieceName, "piece_brazierfloor01", cfg);
        GameObject prefab = piece.PiecePrefab;
        var fp = prefab.GetComponent<Fireplace>();
        if (fp != null)
        {
            // Infinite fuel with no fuel item keeps the fire lit without anyone feeding it.
            fp.m_infiniteFuel = true;
            fp.m_fuelItem = null; // no coal cost either
        }
        // The bundle's altar mesh replaces the brazier's look and solid
        // collider; the fire moves up into its bowl.
        MeshFilter mine = model != null ? model.GetComponentInChildren<MeshFilter>(true) : null;
        if (mine != null)
        {
            // Hide every renderer but the fire's, keeping the first hidden
            // material for the new mesh.
            UnityEngine.Material brazierMat = null;
            // These are the fire's enabled objects at each quality level, and renderers under them
            // stay visible. Without a Fireplace this is empty and every renderer is hidden.
            var spares = fp == null ? new Transform[0] : new[] { fp.m_enabledObject, fp.m_enabledObjectHigh, fp.m_enabledObjectLow }
                .Where(f => f != null).Select(f => f.transform).ToArray();
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!spares.Any(k => r.transform.IsChildOf(k)))
                {
                    // ??= keeps only the first hidden renderer's material, which is passed on with
                    // the model's own material.
                    brazierMat ??= r.sharedMaterial;
                    r.enabled = false;
                }
            }
            // Solid colliders go; triggers stay.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (!c.isTrigger) c.enabled = false;
            }
            var bowl = new GameObject("altar_model");
            bowl.transform.SetParent(prefab.transform, false);
            bowl.layer = prefab.layer;
            bowl.AddComponent<MeshFilter>().sharedMesh = mine.sharedMesh;
            bowl.AddComponent<MeshRenderer>().sharedMaterial = WardenRewards.Material(brazierMat,
                mine.GetComponent<MeshRenderer>().sharedMaterial);
            // The mesh collider takes the place of the disabled solid colliders and matches the
            // visible shape.
            bowl.AddComponent<MeshCollider>().sharedMesh = mine.sharedMesh;
            // Raise the fire objects to the bowl's height.
            if (fp != null)
                foreach (GameObject go in new[] { fp.m_enabledObject, fp.m_enabledObjectHigh, fp.m_enabledObjectLow })
                    if (go != null)
                    {
                        Vector3 lp = go.transform.localPosition;
                        lp.y = FireHeight;
                        go.transform.localPosition = lp;
                    }
            // Lights below the fire move up above it.
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
                if (l.transform.localPosition.y < FireHeight)
                    l.transform.localPosition += Vector3.up * (FireHeight - l.transform.localPosition.y + 0.3f);
        }
        else Plugin.Log.LogWarning("Soul altar: no altar model in the bundle, the brazier's look stays.");
        // Tint the fire's particles and lights blue.
        foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            // MainModule writes through to its particle system, so setting the copy still changes
            // the start color.
            ParticleSystem.MainModule main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.35f, 0.75f, 1f), new Color(0.6f, 0.95f, 1f));
        }
        // This runs after the lift, so moved and unmoved lights get the same color.
        foreach (Light l in prefab.GetComponentsInChildren<Light>(true))
            l.color = new Color(0.45f, 0.8f, 1f);
        GameObject useBox = new GameObject("SoulOffer");
        useBox.transform.SetParent(prefab.transform, false);
        useBox.layer = prefab.layer;
        // Centred 0.62 up with height 1.24, the box spans from the base to 1.24, covering the
        // altar so hover and use reach SoulAltarUse.
        useBox.transform.localPosition = new Vector3(0, 0.62f, 0);
        // Box for hover and use.
        useBox.AddComponent<BoxCollider>().size = new Vector3(1.4f, 1.24f, 1.4f);
        useBox.AddComponent<SoulAltarUse>();
        // The components are added before AddPiece so the registered prefab carries them.
        PieceManager.Instance.AddPiece(piece);
        var pc = prefab.GetComponent<Piece>();
        // The icon renders later; the callback assigns it only when a sprite came back and the
        // Piece exists.
        RenderManager.Instance.EnqueueRender(
            new RenderManager.RenderRequest(prefab) { Rotation = RenderManager.IsometricRotation, Width = 128, Height = 128 },
            s => { if (s != null && pc != null) pc.m_icon = s; });
        Plugin.Log.LogInfo($"Soul altar ready ({Rewards.Count} rewards).");
    }

    static string Key(string power) => UnlockKey + power;

    /// <summary>
    /// True once any value is stored under the key; Use writes "1".
    /// </summary>
    internal static bool Unlocked(Player p, string power) => p.m_customData.ContainsKey(Key(power));

    /// <summary>
    /// Sums stacks across all slots whose drop prefab has the soul's name, e.g. stacks of 1 and 2
    /// give 3.
    /// </summary>
    static int Count(Player p, string soul) => p.GetInventory().GetAllItems()
        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == soul).Sum(i => i.m_stack);

    static void Take(Player p, string soul)
    {
        ItemDrop.ItemData it = p.GetInventory().GetAllItems()
            .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == soul);
        // Removes one from the first matching stack only, and nothing if none matches.
        if (it != null) p.GetInventory().RemoveItem(it, 1);
    }

    static string SoulTitle(string soul)
    {
        var d = PrefabManager.Instance.GetPrefab(soul)?.GetComponent<ItemDrop>();
        // Falls back to the raw prefab name when the prefab or its ItemDrop is not found.
        return d != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : soul;
    }

    internal static string Hover(Player p)
    {
        string name = Localization.instance.Localize("<color=orange>Soul altar</color>");
        if (Rewards.Count == 0) return name;
        // This is the same reward Use acts on; a power already paid for shows as free instead of a
        // soul count.
        Reward r = Rewards[s_pick % Rewards.Count];
        bool free = r.Power != null && Unlocked(p, r.Power);
        string status = free ? "unlocked: free"
            : $"1 {SoulTitle(r.Soul)} (you have {Count(p, r.Soul)})";
        return Localization.instance.Localize(name + "\n" + r.Label
            + "  <color=#9fd8ff>[" + status + "]</color>"
            + "\n[<color=yellow><b>$KEY_Use</b></color>] offer   [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] next gift");
    }

    internal static bool Use(Player p, bool alt)
    {
        // With no rewards, using the altar does nothing and returns false.
        if (Rewards.Count == 0) return false;
        // Alt only moves to the next choice and never takes a soul: with 3 rewards, index 2 wraps
        // to 0.
        if (alt) { s_pick = (s_pick + 1) % Rewards.Count; return true; }
        Reward r = Rewards[s_pick % Rewards.Count];
        bool free = r.Power != null && Unlocked(p, r.Power);
        // Checked before the soul count, so picking the active power again neither costs a soul
        // nor changes anything.
        if (r.Power != null && p.GetGuardianPowerName() == r.Power)
        {
            p.Message(MessageHud.MessageType.Center, "That power is already yours.");
            return false;
        }
        if (!free && Count(p, r.Soul) < 1)
        {
            p.Message(MessageHud.MessageType.Center, "You need the " + SoulTitle(r.Soul) + ".");
            return false;
        }
        // The item is granted BEFORE the soul goes: a full inventory must not
        // eat the soul.
        if (r.Item != null)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(r.Item);
            // An unknown item name fails without a message, and the soul is kept.
            if (prefab == null) return false;
            if (!p.GetInventory().CanAddItem(prefab, 1))
            {
                p.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }
            Take(p, r.Soul);
            p.GetInventory().AddItem(prefab, 1);
            p.Message(MessageHud.MessageType.Center, "The soul becomes " + r.Label + ".");
        }
        else
        {
            // Only the first offer of a power takes a soul and stores the unlock; later offers
            // just select it again.
            if (!free) { Take(p, r.Soul); p.m_customData[Key(r.Power)] = "1"; }
            p.SetGuardianPower(r.Power);
            p.Message(MessageHud.MessageType.Center, Localization.instance.Localize(r.Label
                + " is your power now. Use it with [<color=yellow><b>$KEY_GP</b></color>]."));
        }
        GameObject burst = PrefabManager.Instance.GetPrefab("vfx_ghost_spawn");
        // The effect is optional: a missing prefab just skips it.
        if (burst != null) UnityEngine.Object.Instantiate(burst, p.transform.position + Vector3.up, Quaternion.identity);
        return true;
    }
}

/// <summary>
/// Sits on the altar's box collider so the player's hover and interact reach the static altar
/// logic.
/// </summary>
internal sealed class SoulAltarUse : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Returns empty text when there is no local player.
    /// </summary>
    public string GetHoverText()
        => Player.m_localPlayer != null ? SoulAltar.Hover(Player.m_localPlayer) : "";
    public string GetHoverName() => "Soul altar";
    public float GetHoverOffset() => 0f;
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Fires on the press, not while held, and only for the local player.
        if (!hold && user is Player p && p == Player.m_localPlayer)
            return SoulAltar.Use(p, alt);
        return false;
    }
    /// <summary>
    /// Using a held item on the altar is refused; souls are taken only through Interact.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
