/*
 * Builds the echo mark prefab once vanilla prefabs are available. It clones the first torch in
 * Sources that exists, adds EchoMark and registers the result. CloneTorch does the cloning and
 * takes its source list and piece name as arguments, so it can be reused internally for other
 * prefabs.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Einherjar.Mark
{
    // The echo mark: a clone of the first ground torch found, always lit, never worn down and not
    // removable.
    public static class MarkPrefab
    {
        public const string Name = "Einherjar_EchoMark";

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes on the first call, so the prefab is not created again if the event
            // fires more than once.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            var go = CloneTorch(Name, Sources, "Echoes");
            if (go == null)
            {
                Plugin.Log.LogInfo("Echo mark disabled: no torch prefab to clone.");
                return;
            }

            go.AddComponent<EchoMark>();
            PrefabManager.Instance.AddPrefab(go);
        }

        internal static GameObject CloneTorch(string name, string[] sources, string pieceName)
        {
            GameObject go = null;
            // Sources are tried in order and the first one that exists wins, so the blue torch is
            // used before the green and then the plain one.
            foreach (var source in sources)
            {
                if (PrefabManager.Instance.GetPrefab(source) == null) continue;
                go = PrefabManager.Instance.CreateClonedPrefab(name, source);
                break;
            }
            if (go == null) return null;

            // Always lit: the flames are switched on and the fireplace that would burn out goes.
            var fire = go.GetComponent<Fireplace>();
            if (fire != null)
            {
                foreach (var shown in new[] { fire.m_enabledObject, fire.m_enabledObjectLow, fire.m_enabledObjectHigh })
                    if (shown != null) shown.SetActive(true);
                // DestroyImmediate is used because this is a prefab, not a live instance, so the
                // component is gone before AddPrefab registers it.
                Object.DestroyImmediate(fire);
            }

            // Never worn or broken: only the new look is shown and the wear goes.
            foreach (var wear in go.GetComponentsInChildren<WearNTear>(true))
            {
                // The checks against m_new keep a shared object from being hidden when the worn or
                // broken look is the same object as the new one.
                if (wear.m_worn != null && wear.m_worn != wear.m_new) wear.m_worn.SetActive(false);
                if (wear.m_broken != null && wear.m_broken != wear.m_new) wear.m_broken.SetActive(false);
                if (wear.m_new != null) wear.m_new.SetActive(true);
                Object.DestroyImmediate(wear);
            }

            var piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_canBeRemoved = false;
                piece.m_name = pieceName;
            }

            // Marked persistent so the mark's ZDO is kept with the world.
            go.GetComponent<ZNetView>().m_persistent = true;
            return go;
        }

        private static readonly string[] Sources =
        {
            "piece_groundtorch_blue", "piece_groundtorch_green", "piece_groundtorch",
        };
    }
}
