/*
 * Builds a name-keyed library of sound and effect prefabs for the Barrow Warden and wires it onto
 * a boss clone. Init clones game sounds for each Defs entry, scales their pitch and volume, widens
 * their reach and adds the distance low-pass through Muffle. AddVfx and AddClip put further
 * prefabs into the same dictionary. List and Replace turn library names into EffectLists, and
 * Apply uses them to swap the hurt, idle, alert and footstep sounds on a clone and to attach loops
 * to the body. Init must run once game prefabs can be found, and before AddClip, which clones an
 * existing library entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// The Barrow Warden voice library: game sounds cloned under our own names,
/// re-pitched, with a longer reach and muffled with distance.
/// </summary>
public static class WardenSfx
{
    /// <summary>
    /// Shared by every method here and keyed by our name. It holds voice clones, bundled effects
    /// and added clips alike. A later write under an existing name replaces the entry, except in
    /// AddClip.
    /// </summary>
    private static readonly Dictionary<string, GameObject> s_made = new();

    /// <summary>
    /// Each entry: our name, pitch factor, volume factor, minimum max distance,
    /// and the game sounds to clone from, first found wins.
    /// </summary>
    private static readonly (string name, float pitch, float vol, float dist, string[] src)[] Defs = new[]
    {
        ("warden_idle",      0.72f, 1f, 40f, new[] { "sfx_troll_idle" }),
        ("warden_roar",      0.68f, 1f, 80f, new[] { "sfx_trollfire_roar", "sfx_troll_alerted" }),
        ("warden_hurt",      0.74f, 1f, 40f, new[] { "sfx_troll_hit" }),
        ("warden_grunt",     0.72f, 1f, 40f, new[] { "sfx_troll_attacking" }),
        ("warden_step",      0.78f, 1f, 45f, new[] { "sfx_gameltroll_footstep", "sfx_troll_footstep" }),
        ("warden_whoosh",    0.55f, 1f, 35f, new[] { "sfx_sledge_swing", "sfx_club_swing" }),
        ("warden_impact",    0.80f, 1f, 70f, new[] { "sfx_gameltroll_stomp_attack_impact", "sfx_troll_attack_hit" }),
        ("warden_collapse",  0.62f, 1f, 80f, new[] { "sfx_troll_death" }),
        ("warden_gather",    0.70f, 1f, 60f, new[] { "sfx_frozenking_spirit_summon", "sfx_ghost_alert" }),
        ("warden_whispers",  0.75f, 0.8f, 30f, new[] { "sfx_ghost_idle", "sfx_wraith_idle" }),

        ("warden2_idle",     0.85f, 1f, 40f, new[] { "sfx_trollfire_idle", "sfx_troll_idle" }),
        ("warden2_wail",     0.55f, 0.9f, 60f, new[] { "sfx_wraith_alerted", "sfx_ghost_alert" }),
        ("warden2_roar",     0.82f, 1f, 80f, new[] { "sfx_trollfire_roar", "sfx_troll_alerted" }),
        ("warden2_hurt",     0.85f, 1f, 40f, new[] { "sfx_gameltroll_hurt", "sfx_troll_hit" }),
        ("warden2_grunt",    0.85f, 1f, 40f, new[] { "sfx_trollfire_attack_slam_start", "sfx_troll_attacking" }),
        ("warden2_step",     0.85f, 1f, 45f, new[] { "sfx_trollfire_footstep", "sfx_troll_footstep" }),
        ("warden2_whoosh",   0.75f, 1f, 35f, new[] { "sfx_trollfire_attack_club_swing_down", "sfx_sledge_swing" }),
        ("warden2_impact",   0.85f, 1f, 70f, new[] { "sfx_trollfire_attack_slam_impact", "sfx_gameltroll_stomp_attack_impact" }),
        ("warden2_death",    0.70f, 1f, 90f, new[] { "sfx_trollfire_death", "sfx_troll_death" }),
        ("warden2_deathwail",0.50f, 1f, 90f, new[] { "sfx_wraith_death", "sfx_ghost_death" }),
        ("warden2_fireloop", 0.80f, 0.9f, 25f, new[] { "sfx_trollfire_fire_loop", "sfx_fire_loop" }),
        ("warden_burst",     0.80f, 1f, 90f, new[] { "sfx_fader_firewall_fireburst", "sfx_staff_elder_burst" }),
        ("warden_rise",      0.60f, 1f, 60f, new[] { "sfx_skeleton_rise" }),
    };

    public static GameObject Get(string name)
    {
        // Returns null for unknown names, and List, Replace and Apply treat that as an entry to
        // skip.
        return s_made.TryGetValue(name, out GameObject g) ? g : null;
    }

    public static void Init()
    {
        foreach ((string name, float pitch, float vol, float dist, string[] src) in Defs)
        {
            GameObject source = null;
            // Tries the candidates in order and keeps the first that exists, so warden_roar uses
            // sfx_trollfire_roar when present and falls back to sfx_troll_alerted otherwise.
            foreach (string s in src)
            {
                source = PrefabManager.Cache.GetPrefab<GameObject>(s);
                if (source != null)
                {
                    break;
                }
            }

            if (source == null)
            {
                // A missing source only skips this entry: its name stays unregistered and Get
                // returns null for it.
                Plugin.Log.LogInfo($"Barrow Warden: no source sound for {name} ({string.Join(", ", src)})");
                continue;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ZSFX zsfx = clone.GetComponent<ZSFX>();
            if (zsfx != null)
            {
                // The factors scale the source's own random range rather than replacing it, so the
                // variation is kept: a 0.9 to 1.1 pitch range with factor 0.72 becomes 0.648 to
                // 0.792.
                zsfx.m_minPitch *= pitch;
                zsfx.m_maxPitch *= pitch;
                zsfx.m_minVol *= vol;
                zsfx.m_maxVol *= vol;
                zsfx.m_closedCaptionToken = "";
            }

            foreach (AudioSource a in clone.GetComponentsInChildren<AudioSource>(true))
            {
                // Only ever raises the reach: a source already audible to 100 keeps 100, while one
                // at 30 with dist 80 becomes 80.
                a.maxDistance = Mathf.Max(a.maxDistance, dist);
                Muffle(a);
            }

            s_made[name] = clone;
        }

        // A count below the total, such as 21/23, means that many entries found none of their
        // sources.
        Plugin.Log.LogInfo($"Barrow Warden: {s_made.Count}/{Defs.Length} voice sounds ready");
    }

    /// <summary>Adds a prebuilt effect to the library.</summary>
    public static void AddVfx(string name, GameObject prefab)
    {
        if (prefab != null)
        {
            s_made[name] = prefab;
        }
    }

    /// <summary>
    /// Registers a loaded clip under <paramref name="name"/> with the given
    /// volume, distance and loop, by cloning an existing one-shot so the whole
    /// effect plumbing (and the muffling) comes along.
    /// </summary>
    public static void AddClip(string name, AudioClip clip, float vol, float dist, bool loop)
    {
        // A null clip, or a name already in the library, leaves everything unchanged, so the first
        // registration under a name wins.
        if (clip == null || s_made.ContainsKey(name))
        {
            return;
        }

        // Prefers warden_whispers as the template. Otherwise it takes whatever entry the
        // dictionary yields first, which may be a bundled effect if no voice sound was made. With
        // an empty library nothing is added.
        GameObject src = Get("warden_whispers") ?? s_made.Values.FirstOrDefault();
        if (src == null)
        {
            return;
        }

        GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, src);
        ZSFX zsfx = clone.GetComponent<ZSFX>();
        if (zsfx != null)
        {
            zsfx.m_audioClips = new[] { clip };
            // Unlike Init, these values are set outright rather than scaled: pitch is fixed at 1,
            // and volume and max distance are exactly as passed.
            zsfx.m_minPitch = zsfx.m_maxPitch = 1f;
            zsfx.m_minVol = zsfx.m_maxVol = vol;
        }

        foreach (AudioSource a in clone.GetComponentsInChildren<AudioSource>(true))
        {
            a.maxDistance = dist;
            a.loop = loop;
            a.clip = clip;
            Muffle(a);
        }

        s_made[name] = clone;
    }

    /// <summary>
    /// Distance fog: the low-pass bites progressively harder as the source
    /// moves away. Every sound passes through here, one-shot or loop.
    /// </summary>
    public static void Muffle(AudioSource a)
    {
        // Reuses a filter already on the source, so repeated calls don't stack filters.
        AudioLowPassFilter f = a.GetComponent<AudioLowPassFilter>() ?? a.gameObject.AddComponent<AudioLowPassFilter>();
        f.lowpassResonanceQ = 1f;
        // Maps cutoff against distance as a fraction of max distance: full at the source, 0.25 at
        // 40% of the way (16 m for a 40 m sound), and 0.06 at the edge.
        f.customCutoffCurve = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(0.15f, 0.8f),
            new Keyframe(0.4f, 0.25f),
            new Keyframe(0.75f, 0.09f),
            new Keyframe(1f, 0.06f));
    }

    public static EffectList List(params string[] names)
    {
        // Unknown names are dropped, so the result can be shorter than names or empty.
        return new EffectList
        {
            m_effectPrefabs = names.Select(Get).Where(g => g != null).Select(g => new EffectList.EffectData
            {
                m_prefab = g,
                m_enabled = true,
            }).ToArray()
        };
    }

    /// <summary>
    /// Swaps the original sound effects in a copied list for ours, keeping
    /// any non-sound effects untouched.
    /// </summary>
    public static EffectList Replace(EffectList list, params string[] names)
    {
        EffectList.EffectData[] keep = list?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>();
        // Drops null entries and any entry whose prefab name starts with sfx_. For example,
        // [sfx_troll_hit, vfx_blood] with warden_hurt becomes [vfx_blood, warden_hurt]. A null
        // list yields only our entries.
        IEnumerable<EffectList.EffectData> others = keep.Where(e => e.m_prefab != null && !e.m_prefab.name.StartsWith("sfx_"));
        return new EffectList
        {
            m_effectPrefabs = others.Concat(List(names).m_effectPrefabs).ToArray()
        };
    }

    /// <summary>
    /// <paramref name="vis"/> is the instance's visuals root: the attached
    /// sounds are born there, from the body, so their positional audio comes
    /// from where it is rather than from an entity-level effect list.
    /// </summary>
    public static void Apply(GameObject clone, GameObject vis, bool risen)
    {
        // The risen form takes every sound from the warden2_ set, for example warden2_hurt instead
        // of warden_hurt.
        string p = risen ? "warden2_" : "warden_";

        Character h = clone.GetComponent<Humanoid>();
        h.m_hitEffects = Replace(h.m_hitEffects, p + "hurt");

        MonsterAI ai = clone.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // Idle sounds are rebuilt from scratch rather than through Replace. The risen form
            // idles more often, every 6 seconds instead of 9, at the same 0.6 chance.
            ai.m_idleSound = risen
                ? List("warden2_idle")
                : List("warden_idle", "warden_whispers");
            ai.m_idleSoundInterval = risen ? 6f : 9f;
            ai.m_idleSoundChance = 0.6f;
            ai.m_alertedEffects = Replace(ai.m_alertedEffects, risen ? new[] { "warden2_roar", "warden2_wail" } : new[] { "warden_roar" });
        }

        foreach (FootStep fs in clone.GetComponentsInChildren<FootStep>(true))
        {
            foreach (FootStep.StepEffect e in fs.m_effects)
            {
                // Filters each step effect the same way as Replace. If the step sound is missing,
                // the original sfx_ steps are still removed and the step becomes silent.
                e.m_effectPrefabs = e.m_effectPrefabs.Where(g => g != null && !g.name.StartsWith("sfx_"))
                    .Concat(new[] { Get(p + "step") }.Where(g => g != null))
                    .ToArray();
            }
        }

        if (!risen)
        {
            // warden_gravewhispers and warden_heartbeat are not in Defs, so they exist only if
            // added through AddClip or AddVfx; otherwise the attachment is skipped.
            GameObject whispers = Get("warden_gravewhispers");
            if (whispers is not null)
            {
                // Instantiated under the visuals root so that it follows the body, placed 2.7 up
                // and 0.6 forward in that root's local space.
                GameObject w = UnityEngine.Object.Instantiate(whispers, vis.transform, false);
                w.name = "sfx_signature";
                w.transform.localPosition = new Vector3(0f, 2.7f, 0.6f);
            }
        }

        if (risen)
        {
            GameObject beat = Get("warden_heartbeat");
            if (beat is not null)
            {
                // No copy of the heartbeat prefab is instantiated here. Only its first
                // AudioSource, including inactive children, is handed to WardenHeartbeat as
                // Template.
                GameObject heart = new("sfx_heartbeat");
                heart.transform.SetParent(vis.transform, false);
                heart.transform.localPosition = new Vector3(0f, 2.7f, 0.6f);
                WardenHeartbeat heartbeat = heart.AddComponent<WardenHeartbeat>();
                heartbeat.Template = beat.GetComponentInChildren<AudioSource>(true);
            }
        }

        if (risen)
        {
            // Only the risen form carries the fire loop, placed 2.5 up inside the visuals.
            GameObject fire = Get("warden2_fireloop");
            if (fire is not null)
            {
                // Positional, on the body.
                GameObject loop = UnityEngine.Object.Instantiate(fire, vis.transform, false);
                loop.name = "fx_fireloop";
                loop.transform.localPosition = new Vector3(0f, 2.5f, 0f);
            }
        }
    }
}
