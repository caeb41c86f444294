/*
 * Puts a copy of the game's blue ground-torch flame on props. EchoFlame looks up the torch's
 * enabled-flame object once and clones it under a given parent. GraveFlame checks its tombstone's
 * "einherjar_echoes" value every 0.5 s. It creates a flame the first time that value is positive,
 * then turns it on or off to match. A Harmony postfix adds a GraveFlame to each TombStone as it
 * awakes.
 */
using UnityEngine;

namespace Einherjar.Visuals
{
    public static class EchoFlame
    {
        static GameObject _source;
        /// <summary>
        /// Marks that the lookup has been done, so a missing torch is logged once and never
        /// searched again.
        /// </summary>
        static bool _looked;

        static GameObject Source
        {
            get
            {
                if (_looked) return _source;
                _looked = true;
                // The game's own light: Valheim's blue torch.
                GameObject torch = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_groundtorch_blue");
                // The torch check uses Unity's object truth test, so a destroyed prefab counts as
                // missing.
                _source = torch ? torch.GetComponent<Fireplace>()?.m_enabledObject : null;
                if (_source == null)
                    Plugin.Log.LogInfo("Echo flame unavailable: blue torch not found.");
                return _source;
            }
        }

        /// A child instance parented to the prop — it follows the prop's position.
        public static GameObject Attach(Transform parent, Vector3 localPos, float scale)
        {
            if (Source == null) return null;
            GameObject f = Object.Instantiate(Source, parent, false);
            f.name = "EchoFlame";
            f.transform.localPosition = localPos;
            f.transform.localRotation = Quaternion.identity;
            f.transform.localScale = Vector3.one * scale;
            f.SetActive(true);
            return f;
        }
    }

    /// One flame per TombStone: lit while the grave's ZDO holds Echoes, read-only
    /// through the prefab's own ZNetView.
    public class GraveFlame : MonoBehaviour
    {
        ZNetView _nview;
        GameObject _flame;
        float _next;

        void Awake() => _nview = GetComponent<ZNetView>();

        void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            // Without a valid network view, the grave counts as empty, and any flame it has is
            // switched off.
            bool holdsEchoes = _nview != null && _nview.IsValid() && _nview.GetZDO().GetLong("einherjar_echoes", 0L) > 0;
            if (holdsEchoes && _flame == null)
            {
                _flame = EchoFlame.Attach(
                    transform, new Vector3(0f, 1.1f, 0f), 0.8f);
            }
            // Comparing with activeSelf first means SetActive is only called when the state
            // changes.
            if (_flame != null && _flame.activeSelf != holdsEchoes) _flame.SetActive(holdsEchoes);
        }

        [HarmonyLib.HarmonyPatch(typeof(TombStone), "Awake")]
        static class AddToGraves
        {
            static void Postfix(TombStone __instance)
            {
                __instance.gameObject.AddComponent<GraveFlame>();
            }
        }
    }
}
