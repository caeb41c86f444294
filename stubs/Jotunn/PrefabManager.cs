// Stand-in for Jotunn's PrefabManager: makes prefabs (empty ones and real clones, kept under a
// hidden inactive object so they never wake), keeps those added to it and puts them into
// ZNetScene, finds prefabs and assets by name, and announces when the game's prefabs are ready.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Jotunn.Entities;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised each time a world's ZNetScene and ObjectDB hold the game's prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        private Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Jotunn prefabs");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }

        /// <summary>A new prefab with a mesh, renderer and box collider, plus a ZNetView when asked;
        /// every prefab here lives on this machine, so networkedClone changes nothing.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true, bool networkedClone = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>A copy of the named prefab (this manager's or the game's) as a new prefab; null if there is none.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName) => CreateClonedPrefab(name, GetPrefab(baseName));

        public GameObject CreateClonedPrefab(string name, GameObject prefabOriginal)
        {
            if (prefabOriginal == null) return null;
            GameObject clone = Object.Instantiate(prefabOriginal, Container);
            clone.name = name;
            return clone;
        }

        public bool AddPrefab(CustomPrefab customPrefab) => AddPrefab(customPrefab.Prefab);

        /// <summary>False for a missing prefab or a name already added.</summary>
        public bool AddPrefab(GameObject prefab)
        {
            if (prefab == null || _prefabs.ContainsKey(prefab.name)) return false;
            _prefabs[prefab.name] = prefab;
            Register();
            return true;
        }

        public GameObject GetPrefab(string name)
            => _prefabs.TryGetValue(name, out GameObject prefab) ? prefab : Cache.GetPrefab<GameObject>(name);

        /// <summary>Puts every added prefab into the current ZNetScene, by whether it has a ZNetView.</summary>
        internal void Register()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (GameObject prefab in _prefabs.Values)
            {
                List<GameObject> list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
                if (!list.Contains(prefab)) list.Add(prefab);
            }
        }

        /// <summary>Finds the game's prefabs and assets by name and type.</summary>
        public static class Cache
        {
            /// <summary>A prefab of that name in ZNetScene or ObjectDB, or else any object of type T
            /// and that name reachable from them: a prefab's child or component, or an asset a
            /// component refers to (a status effect, sprite, material...).</summary>
            public static T GetPrefab<T>(string name) where T : Object
            {
                ZNetScene scene = ZNetScene.instance;
                ObjectDB db = ObjectDB.instance;
                if (typeof(T) == typeof(GameObject))
                    foreach (List<GameObject> list in new[] { scene?.m_prefabs, scene?.m_nonNetViewPrefabs, db?.m_items })
                        foreach (GameObject prefab in list ?? new List<GameObject>())
                            if (prefab != null && prefab.name == name) return prefab as T;
                var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
                return Find<T>(scene, name, seen) ?? Find<T>(db, name, seen);
            }

            private static T Find<T>(object o, string name, HashSet<object> seen) where T : Object
            {
                if (o == null || o is string || o.GetType().IsPrimitive || o.GetType().IsEnum || !seen.Add(o)) return null;
                if (o is Object u)
                {
                    if (!u) return null;
                    if (u is T t && u.name == name) return t;
                    if (u is GameObject g)
                    {
                        foreach (Component c in g.GetComponentsInChildren<Component>(true))
                            if ((Find<T>(c.gameObject, name, seen) ?? Find<T>(c, name, seen)) is T found) return found;
                        return null;
                    }
                    if (o.GetType().Assembly == typeof(Object).Assembly) return null;
                }
                else if (o is IEnumerable items)
                {
                    foreach (object item in items)
                        if (Find<T>(item, name, seen) is T found) return found;
                    return null;
                }
                // The fields of the game's own types (components, status effects, item data...).
                for (Type type = o.GetType(); type != null && type.Assembly != typeof(object).Assembly
                     && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
                    foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Find<T>(f.GetValue(o), name, seen) is T found) return found;
                return null;
            }
        }
    }
}
