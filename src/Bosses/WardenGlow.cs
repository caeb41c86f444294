/*
 * Drives every light under the boss each frame from the intensity it had at Start, so changes
 * never compound. When an enabled WardenHeartbeat is found below it, brightness follows that
 * component's SinceBeat clock through two decaying Thump pulses at its Lub and Dub offsets.
 * Otherwise a sine flicker is used, and its rate grows as health falls. A Perlin term adds jitter
 * on top in both cases.
 */
using UnityEngine;

namespace Einherjar.Bosses;

/// <summary>
/// Barrow Warden: the living armour burns. Perlin flicker over prefab-baked light intensities; a
/// sine flicker that quickens with lost health, or the heart's lub-dub while WardenHeartbeat runs.
/// </summary>
public class WardenGlow : MonoBehaviour
{
    private Light[] m_lights = System.Array.Empty<Light>();
    private float[] m_base = System.Array.Empty<float>();
    private Character m_char = null!;
    private float m_seed;
    private WardenHeartbeat m_heart = null!;

    private void Start()
    {
        m_lights = GetComponentsInChildren<Light>(true);
        m_base = new float[m_lights.Length];
        for (int i = 0; i < m_lights.Length; i++)
        {
            m_base[i] = m_lights[i].intensity;
        }

        m_char = GetComponentInParent<Character>();
        // A per-instance offset into time and into the Perlin row, so two Wardens do not flicker
        // in step.
        m_seed = UnityEngine.Random.value * 10f;
        m_heart = GetComponentInChildren<WardenHeartbeat>(true);
    }

    // Exponential decay of brightness after a beat at 'at', 0.15 s time constant.
    private static float Thump(float t, float at, float gain) =>
        t < at ? 0f : gain * Mathf.Exp(-(t - at) / 0.15f);

    private void Update()
    {
        if (m_lights == null)
        {
            return;
        }

        float low = m_char != null ? 1f - m_char.GetHealthPercentage() : 0f; // crueler as its heart fails
        float t = Time.time + m_seed;

        // While the heart runs, the light follows the sound's doubled pulse (lub-dub).
        // No heart, fall back to a flicker.
        float beat;
        if (m_heart != null && m_heart.enabled)
        {
            // SinceBeat is briefly negative while a beat is scheduled ahead, and Thump gives 0
            // before each offset. At the lub the sum is 1; at the dub it is 0.65 plus about 0.25
            // still left from the lub.
            float at = m_heart.SinceBeat;
            beat = Mathf.Min(1.2f, Thump(at, WardenHeartbeat.Lub, 1f) + Thump(at, WardenHeartbeat.Dub, 0.65f));
        }
        else
        {
            // Only the positive half of the sine counts, and the sixth power sharpens it into
            // short flashes. At full health the rate is 2.2 rad/s, about one flash every 2.9 s; at
            // zero health it is 4.2 rad/s, about every 1.5 s.
            beat = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * (2.2f + 2f * low))), 6f);
        }

        float noise = Mathf.PerlinNoise(t * 7f, m_seed) - 0.5f;

        for (int i = 0; i < m_lights.Length; i++)
        {
            if (m_lights[i] != null)
            {
                // With beat 0 and neutral noise a light sits at 0.8 of its base, and a full lub
                // lifts it to 1.35. Noise shifts either value by up to about 0.125.
                m_lights[i].intensity = m_base[i] * (0.8f + 0.55f * beat + 0.25f * noise);
            }
        }
    }
}
