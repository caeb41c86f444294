/*
 * Turns the bundle's wfx_ particle prefabs into registered clones whose materials render in the
 * running game, and stores them in the WardenSfx library under their asset names. Fix keeps a
 * material whose shader works or can be found again by name. Otherwise it builds a copy of a
 * vanilla additive or alpha-blended particle material carrying the bundled texture. Those vanilla
 * materials come from scanning ZNetScene prefabs, so fallbacks exist only once the scene is up.
 * WardenLightFade separately dims a spawned effect's lights as its particles run out.
 */
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// The Warden's move effects: the bundle's wfx_ prefabs, cloned with their
/// particle materials made usable and added to the effect library.
/// </summary>
public static class WardenVfx
{
    public static void Register(AssetBundle bundle)
    {
        int n = 0;
        foreach (GameObject go in bundle.LoadAllAssets<GameObject>().Where(g => g.name.StartsWith("wfx_")))
        {
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(go.name, go);
            FixParticles(clone);
            WardenSfx.AddVfx(go.name, clone);
            n++;
        }

        Plugin.Log.LogInfo($"Barrow Warden: {n} move effects ready");
    }

    private static Material s_fallbackAdd, s_fallbackAlpha;
    private static bool s_logged;

    /// <summary>
    /// Bundled materials may carry shaders the running game can't use. The
    /// shader is looked up again by name; if it still can't be used, the
    /// texture goes onto a vanilla particle material of the matching blend mode.
    /// </summary>
    public static void FixParticles(GameObject root)
    {
        foreach (ParticleSystemRenderer r in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            r.sharedMaterial = Fix(r.sharedMaterial);
            if (r.trailMaterial != null)
            {
                r.trailMaterial = Fix(r.trailMaterial);
            }
        }
    }

    private static Material Fix(Material m)
    {
        if (m == null)
        {
            return null;
        }

        // A shader counts as usable if it is supported and is not the internal error shader;
        // otherwise a shader of the same name is looked up again.
        Shader s = m.shader != null && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader"
            ? m.shader
            : Shader.Find(m.shader != null ? m.shader.name : "");
        if (s != null && s.isSupported)
        {
            if (m.shader != s)
            {
                m.shader = s;
            }

            return m;
        }

        // The blend mode is chosen from the material name: a name containing lowercase add goes
        // additive, and anything else goes alpha blended.
        bool add = m.name.Contains("add");
        Material fb = add ? FallbackAdd() : FallbackAlpha();
        // Logged once per run, for the first material that needs a fallback.
        if (!s_logged)
        {
            s_logged = true;
            Plugin.Log.LogInfo($"Barrow Warden: particle shader {(m.shader != null ? m.shader.name : "null")} missing, using {(fb != null ? fb.shader.name : "none")}");
        }

        if (fb == null)
        {
            // With no fallback found, for example before ZNetScene exists, the original material
            // is returned unchanged.
            return m;
        }

        Material n = new(fb) { name = m.name, mainTexture = m.mainTexture };
        if (n.HasProperty("_TintColor"))
        {
            n.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        }

        if (n.HasProperty("_Color"))
        {
            n.SetColor("_Color", Color.white);
        }

        return n;
    }

    private static Material FallbackAdd()
    {
        // Cached after the first success. A null result is not cached, so a later call searches
        // again.
        return s_fallbackAdd ??= FindBestMat(s => s.Contains("Additive") || s.Contains("Add"));
    }

    private static Material FallbackAlpha()
    {
        return s_fallbackAlpha ??= FindBestMat(s =>
            s.Contains("Alpha Blended") || s.Contains("Particles/Standard Unlit"));
    }

    private static Material FindBestMat(System.Func<string, bool> want)
    {
        if (ZNetScene.instance == null)
        {
            return null;
        }

        // Returns the first particle material, in scene prefab order, whose shader is supported
        // and whose shader name passes the filter.
        return ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
            .Where(g => g != null)
            .SelectMany(g => g.GetComponentsInChildren<ParticleSystemRenderer>(true))
            .Select(r => r.sharedMaterial)
            .FirstOrDefault(m => m != null && m.shader != null && m.shader.isSupported && want(m.shader.name));
    }
}

/// <summary>
/// Fades a spawned fx's lights out over the lifetime of its particles.
/// </summary>
public class WardenLightFade : MonoBehaviour
{
    private Light[] m_lights;
    private float[] m_base;
    private float m_t, m_life;

    private void Start()
    {
        m_lights = GetComponentsInChildren<Light>(true);
        m_base = m_lights.Select(l => l.intensity).ToArray();
        // Life is the longest of, for each particle system, its duration plus its largest start
        // delay plus half its largest start lifetime, clamped to 0.4 to 8 s. For example, duration
        // 1, delay 0.2 and lifetime 2 give 2.2 s. With no particle systems it is 1 s.
        m_life = Mathf.Clamp(GetComponentsInChildren<ParticleSystem>(true)
            .Select(p => p.main.duration + p.main.startDelay.constantMax + p.main.startLifetime.constantMax * 0.5f)
            .DefaultIfEmpty(1f).Max(), 0.4f, 8f);
    }

    private void Update()
    {
        m_t += Time.deltaTime;
        // The fade is quadratic: k is 0.25 at half of life and 0 at the end, where it stays.
        // Perlin flicker then scales each light by roughly 0.85 to 1, with a different pattern per
        // light index.
        float k = Mathf.Clamp01(1f - m_t / m_life);
        k *= k;
        for (int i = 0; i < m_lights.Length; i++)
        {
            if (m_lights[i] != null)
            {
                m_lights[i].intensity = m_base[i] * k * (0.85f + 0.15f * Mathf.PerlinNoise(m_t * 9f, i));
            }
        }
    }
}
