// Stand-in for Unity's built-in components: renderers, colliders, physics queries (casts hit
// nothing, overlaps find colliders by their object's position: no physics world is simulated), Rigidbody, lights, particles, animation and audio (which
// plays nowhere). Each holds the values set on it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        [System.NonSerialized] private bool m_instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>Nothing is culled: an enabled renderer on an active object counts as seen.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>As in Unity, the first read makes this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (!m_instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); m_instanced = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; m_instanced = true; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class ParticleSystemRenderer : Renderer { public Material trailMaterial { get; set; } }

    public class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
    }

    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public class Joint : Component { }

    /// <summary>Holds its values; position and rotation are its object's.</summary>
    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        /// <summary>
        /// The velocity is only stored: nothing moves the object by it, unlike Unity, where the
        /// physics simulation applies it on every fixed step.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    /// <summary>No physics world: casts hit nothing; an overlap finds the colliders whose object's
    /// position lies within it (colliders have no shape here).</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask) => false;

        /// <summary>
        /// Trigger colliders are included unless Ignore is passed. The QueryTriggerInteraction enum
        /// here has no Collide value, and UseGlobal reads no global setting, whereas Unity's
        /// UseGlobal follows Physics.queriesHitTriggers.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                && Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>Simulates no particles: it plays while its object is active, with none alive.</summary>
    public class ParticleSystem : Component
    {
        private float m_duration = 5f;
        private MinMaxCurve m_startDelay, m_startLifetime = new MinMaxCurve { constantMax = 5f };
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white, Color.white);

        public bool isPlaying => gameObject.activeInHierarchy;
        public int particleCount => 0;
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public MinMaxCurve startDelay { get => m_ps.m_startDelay; set => m_ps.m_startDelay = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
        }

        public struct MinMaxCurve { public float constantMax { get; set; } }

        public struct MinMaxGradient
        {
            /// <summary>
            /// The two colours are stored but can't be read back, unlike Unity's MinMaxGradient,
            /// which exposes them as colorMin and colorMax.
            /// </summary>
            private Color m_min, m_max;
            public MinMaxGradient(Color min, Color max) { m_min = min; m_max = max; }
        }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public class AudioClip : Object { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    /// <summary>The audio clock; no audio device, so it runs with the frame clock.</summary>
    public static class AudioSettings
    {
        public static double dspTime => Time.s_time;
    }

    /// <summary>Holds its settings; plays nowhere.</summary>
    public class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[type] = curve;
        public void PlayScheduled(double time) { }
        public void Stop() { }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float lowpassResonanceQ { get; set; } = 1f;
        public AnimationCurve customCutoffCurve { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
