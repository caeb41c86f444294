using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Einherjar.Core;
using HarmonyLib;

namespace Einherjar.Integration
{
    // Tells Reforge how rare a magic item is, without our assembly referencing
    // EpicLoot. EpicLoot is found at run time; if it is missing, or its public rarity
    // API changes, this returns -1 and the caller prices at a factor of 1. Resolved once.
    public static class EpicLootBridge
    {
        /// <summary>
        /// Set on the first lookup even when EpicLoot is absent, so the search never repeats.
        /// </summary>
        private static bool _looked;
        private static MethodInfo _isMagic, _getRarity;

        // The item's rarity as EpicLoot's own enum number, or -1 if the item is not
        // magic, EpicLoot is absent, or rarity could not be read.
        public static int RarityOf(ItemDrop.ItemData item)
        {
            if (item == null) return -1;
            Find();
            if (_isMagic == null || _getRarity == null) return -1;
            try
            {
                // Non-magic items return -1 before their rarity is read.
                if (!(bool)_isMagic.Invoke(null, new object[] { item })) return -1;
                // The boxed enum converts to its underlying number.
                return Convert.ToInt32(_getRarity.Invoke(null, new object[] { item }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("EpicLoot rarity unreadable; Reforge uses factor 1. " + e.Message);
                // After one failure both methods are cleared, so later calls return -1 without
                // invoking them again.
                _getRarity = null;
                _isMagic = null;
                return -1;
            }
        }

        private static void Find()
        {
            if (_looked) return;
            _looked = true;
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "EpicLoot");
            if (assembly == null) return;

            System.Type[] types;
            // If some types fail to load, the types that did load are still searched.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            // Look on the loaded assembly itself, so a compile against a different
            // assembly version cannot stop the lookup.
            foreach (var type in types)
            {
                // Only types that are both abstract and sealed, which is how C# static classes
                // appear, are searched.
                if (!type.IsAbstract || !type.IsSealed) continue;
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length != 1 || parameters[0].ParameterType != typeof(ItemDrop.ItemData)) continue;
                    // The first match wins; later methods with the same shape are ignored.
                    if (_isMagic == null && method.Name == "IsMagic" && method.ReturnType == typeof(bool))
                        _isMagic = method;
                    if (_getRarity == null && method.Name == "GetRarity" && method.ReturnType.IsEnum)
                        _getRarity = method;
                }
            }
            Plugin.Log.LogInfo(_getRarity != null
                ? "EpicLoot found: Reforge prices follow rarity."
                : "EpicLoot rarity API not found; Reforge uses factor 1.");
        }
    }
}
