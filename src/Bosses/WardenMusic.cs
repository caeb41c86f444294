/*
 * Adds two looping boss tracks to the game's music system, plus two matching events that force
 * them, and tells callers which event name each form uses. Init must load both clips before
 * MusicMan and RandEventSystem wake, because both Postfix patches check Ready and add nothing
 * otherwise. In that case EventFor also falls back to the vanilla event names. Each patch skips
 * names already present, so a second Awake adds no duplicates.
 */
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// The Warden's own boss themes, one per form (warden_theme_p1/p2 in the asset bundle): the game's
/// forced-music path needs a RandomEvent per track and a MusicMan NamedMusic entry (string hash) to
/// play one. Without the bundle clips the patches do nothing and the vanilla boss tracks play.
/// </summary>
public static class WardenMusic
{
    public const string P1 = "einherjar_warden1";
    public const string P2 = "einherjar_warden2";
    private static AudioClip? s_p1, s_p2;

    public static bool Ready => s_p1 != null && s_p2 != null;
    /// <summary>
    /// Example: the risen form with both clips loaded gives P2; with either clip missing it gives
    /// boss_goblinking.
    /// </summary>
    public static string EventFor(bool risen) => Ready ? (risen ? P2 : P1) : (risen ? "boss_goblinking" : "boss_eikthyr");

    public static void Init(AssetBundle bundle)
    {
        s_p1 = bundle.LoadAsset<AudioClip>("warden_theme_p1");
        s_p2 = bundle.LoadAsset<AudioClip>("warden_theme_p2");
        Plugin.Log.LogInfo(Ready ? "Barrow Warden: own boss music loaded." : "Barrow Warden: no boss music in the bundle, vanilla boss tracks.");
    }

    [HarmonyPatch(typeof(MusicMan), "Awake")]
    private static class AddTracks
    {
        private static void Postfix(MusicMan __instance)
        {
            if (!Ready)
            {
                return;
            }

            foreach ((string name, AudioClip clip) in new[] { (P1, s_p1!), (P2, s_p2!) })
            {
                // MusicMan keys entries by the name's stable hash. The same hash is stored below,
                // so the event's forced-music name finds this entry.
                if (__instance.m_musicHashes.ContainsKey(name.GetStableHashCode()))
                {
                    continue;
                }

                MusicMan.NamedMusic nm = new MusicMan.NamedMusic
                {
                    m_name = name,
                    m_clips = new[] { clip },
                    m_volume = 0.75f,
                    m_fadeInTime = 2f,
                    m_loop = true,
                    m_alwaysFadeout = true
                };
                __instance.m_music.Add(nm);
                __instance.m_musicHashes[name.GetStableHashCode()] = nm;
            }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "Awake")]
    private static class AddEvents
    {
        private static void Postfix(RandEventSystem __instance)
        {
            if (!Ready)
            {
                return;
            }

            RandomEvent? template = __instance.m_events.Find(e => e.m_name == "boss_eikthyr");
            if (template == null)
            {
                Plugin.Log.LogWarning("Barrow Warden music: no boss_eikthyr event to copy");
                return;
            }

            foreach (string name in new[] { P1, P2 })
            {
                if (__instance.m_events.Exists(e => e.m_name == name))
                {
                    continue;
                }

                // Cloned from the Eikthyr event so every other setting matches it; m_forceMusic
                // uses the same string as the NamedMusic entry.
                RandomEvent re = template.Clone();
                re.m_name = name;
                re.m_forceMusic = name;
                re.m_enabled = true;
                re.m_random = false;
                __instance.m_events.Add(re);
            }
        }
    }
}
