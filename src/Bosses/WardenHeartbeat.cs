/*
 * Plays a heartbeat with its own rhythm. Start copies the Template's clip and 3D settings into
 * three child AudioSources. Update schedules each next beat on the DSP clock a little before it is
 * due, cycling through those voices. Health sets the gap, pitch and volume of every beat.
 * SinceBeat exposes the time since the last scheduled start so WardenGlow can pulse in step.
 * Without a Template clip the component disables itself, and the glow falls back to its flicker.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Einherjar.Bosses;

/// <summary>
/// The Warden owns its beat: the template's clip is scheduled on the DSP clock over 3 rotating
/// AudioSources, so a beat landing inside the previous tail gets its own voice. The beat quickens
/// and rises in pitch as health falls; every voice is stopped when the boss dies.
/// WardenGlow pulses the lights on the same lub-dub.
/// </summary>
public class WardenHeartbeat : MonoBehaviour
{
    private Character m_char = null!;
    private readonly AudioSource[] m_src = new AudioSource[3];
    public AudioSource Template = null!;

    // A real heartbeat is lub-dub: two beats close together, then a longer rest. The doubled pulse
    // in WardenGlow.Thump bumps at the same 60 ms / 270 ms offsets.
    public const float Lub = 0.06f;
    public const float Dub = 0.27f;
    /// <summary>
    /// Starts far in the past, so SinceBeat reads large and the glow's pulses have already decayed
    /// before the first beat.
    /// </summary>
    private double m_lastBeat = -10;
    private int m_next;
    private double m_nextBeat; // scheduled start of the next lub, dspTime

    /// <summary>Seconds since the last scheduled beat started, on the DSP clock.</summary>
    public float SinceBeat => (float)(AudioSettings.dspTime - m_lastBeat);

    private void Start()
    {
        m_char = GetComponentInParent<Character>();
        if (Template == null || Template.clip == null)
        {
            enabled = false;
            return;
        }

        for (int i = 0; i < m_src.Length; i++)
        {
            GameObject go = new GameObject("beat" + i);
            go.transform.SetParent(transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.clip = Template.clip;
            s.outputAudioMixerGroup = Template.outputAudioMixerGroup;
            s.spatialBlend = 1f;
            s.rolloffMode = Template.rolloffMode;
            s.minDistance = Template.minDistance;
            // Keeps at least 35 m of audible range even when the template's range is shorter.
            s.maxDistance = Mathf.Max(Template.maxDistance, 35f);
            if (Template.rolloffMode == AudioRolloffMode.Custom)
            {
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Template.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            s.dopplerLevel = 0f;
            s.spread = Template.spread;
            s.priority = 40;
            s.playOnAwake = false;
            s.loop = false;
            WardenSfx.Muffle(s);
            m_src[i] = s;
        }

        // The first beat is due 0.6 s after Start.
        m_nextBeat = AudioSettings.dspTime + 0.6;
    }

    private void Update()
    {
        double now = AudioSettings.dspTime;
        if (m_char != null && m_char.IsDead())
        {
            // All three voices are stopped, and the component turns itself off so no further beats
            // are queued.
            foreach (AudioSource s in m_src)
            {
                if (s)
                {
                    s.Stop();
                }
            }

            enabled = false;
            return;
        }

        // A hitch can leave nextBeat far behind: restart the rhythm instead of catching up.
        if (now > m_nextBeat + 1.0)
        {
            m_nextBeat = now + 0.05;
        }

        if (now + 0.12 < m_nextBeat) // schedule 120 ms ahead
        {
            return;
        }

        float low = m_char != null ? Mathf.Clamp01(1f - m_char.GetHealthPercentage()) : 0f;
        // At half health, low^0.85 is about 0.55, giving a gap of about 0.79 s.
        float gap = Mathf.Lerp(1.15f, 0.5f, Mathf.Pow(low, 0.85f)); // faster as health falls
        AudioSource voice = m_src[m_next];
        // A voice is reused every third beat, so at the fastest 0.5 s gap it is reused at least
        // 1.5 s later.
        m_next = (m_next + 1) % m_src.Length;
        // At zero health the pitch is 1.08 and the volume is 1.0.
        voice.pitch = 1f + 0.08f * low;
        voice.volume = 0.85f + 0.15f * low;
        voice.PlayScheduled(m_nextBeat);
        // Recorded as the scheduled start rather than the current time, so the glow lines up with
        // what is heard.
        m_lastBeat = m_nextBeat;
        m_nextBeat += gap;
    }
}
