/*
 * Loads six YAML catalogs from the BepInEx config folder, parses them into the public properties
 * and raises Changed, and on a joining client swaps them for the server's copies. Init registers a
 * single RPC and then loads locally, writing default text for any missing file. RequestFromServer
 * sends an empty package to the server, whose handler replies with the raw texts it holds; the
 * client handler stores those texts and runs Apply again. The position of each name in Files is
 * the index used both by Apply and by the wire reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Einherjar.Core;
using Einherjar.EchoLevel;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Einherjar
{
    /// <summary>The item and boss catalogs (config/Einherjar/*.yaml): loaded locally, and on the client's
    /// joining a game the server's copies replace them (RPC, applied live everywhere).</summary>
    public static class CatalogSync
    {
        /// <summary>
        /// Order is a contract: Apply reads texts by fixed index and ServerReceive sends them in
        /// this order, so a new catalog must be appended here and handled at the matching index in
        /// Apply.
        /// </summary>
        private static readonly string[] Files = { "merchant.yaml", "bosses.yaml", "items.yaml", "weapons.yaml", "weights.yaml", "shop.yaml" };
        private static CustomRPC _rpc;
        /// <summary>
        /// Holds the texts last applied: the local files at start, then the server's strings on a
        /// client after ClientReceive; ServerReceive sends this array as it stands.
        /// </summary>
        private static string[] _texts = new string[Files.Length];   // raw YAML: [0] merchant, [1] bosses, [2] item tiers, [3] weapon scaling, [4] equip load, [5] shop fixes
        /// <summary>
        /// Cleared by RequestFromServer and set by ClientReceive; only IsFinal reads it.
        /// </summary>
        private static bool _received;

        public static List<MerchantItem> Merchant { get; private set; }
        public static BossList Bosses { get; private set; }
        public static Dictionary<string, int> ItemTiers { get; private set; }
        public static ScalingFile Scaling { get; private set; }
        public static EquipLoadFile EquipLoad { get; private set; }
        public static ShopFile Shop { get; private set; }
        /// <summary>
        /// Raised at the end of every Apply, both after the local load and after a server reply,
        /// once WeaponRules.Reset has run.
        /// </summary>
        public static event Action Changed;

        /// <summary>True once this session's authoritative copy is in place (server or local load on a
        /// single player); False on a freshly joined client until the server's arrives.</summary>
        public static bool IsFinal => _received || ZNet.instance == null || ZNet.instance.IsServer();

        public static void Init()
        {
            // One RPC name serves both directions: ServerReceive answers a request and
            // ClientReceive applies the reply. RequestFromServer dereferences _rpc, so Init must
            // run before a player joins.
            _rpc = NetworkManager.Instance.AddRPC("Einherjar_Catalog", ServerReceive, ClientReceive);
            LoadLocal();
        }

        private static void LoadLocal()
        {
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "Einherjar");
            Directory.CreateDirectory(dir);
            for (int i = 0; i < Files.Length; i++)
            {
                string path = Path.Combine(dir, Files[i]);
                // A missing file is created with Catalog.DefaultText, or with empty text when that
                // returns null, so the read below always finds a file and the user gets one to
                // edit.
                if (!File.Exists(path))
                    File.WriteAllText(path, Catalog.DefaultText(Files[i]) ?? "");
                _texts[i] = File.ReadAllText(path);
            }
            Apply(_texts);
        }

        private static void Apply(string[] texts)
        {
            Merchant = Catalog.ParseMerchant(texts[0], out var e1);
            Bosses = Catalog.ParseBosses(texts[1], out var e2);
            ItemTiers = Catalog.ParseItemTiers(texts[2], out var e3);
            // The first three catalogs are indexed directly and only report an error through
            // Report; the last three take null when the array is shorter, and also return warnings
            // that are logged line by line.
            Scaling = Catalog.ParseScaling(texts.Length > 3 ? texts[3] : null, out var e4, out var w4);
            foreach (string w in w4)
                Plugin.Log.LogInfo("Einherjar/" + Files[3] + ": " + w);
            Report(Files[0], e1);
            Report(Files[1], e2);
            Report(Files[2], e3);
            if (e4 != null)
                Plugin.Log.LogInfo("Einherjar/" + Files[3] + " could not be read (" + e4 + "); default weapon scaling is used.");

            EquipLoad = Catalog.ParseEquipLoad(texts.Length > 4 ? texts[4] : null, out string e5, out var w5);
            foreach (string w in w5)
                Plugin.Log.LogInfo("Einherjar/" + Files[4] + ": " + w);
            if (e5 != null)
                Plugin.Log.LogInfo("Einherjar/" + Files[4] + " could not be read (" + e5 + "); items use their own weight.");

            Shop = Catalog.ParseShop(texts.Length > 5 ? texts[5] : null, out string e6, out var w6);
            foreach (string w in w6)
                Plugin.Log.LogInfo("Einherjar/" + Files[5] + ": " + w);
            if (e6 != null)
                Plugin.Log.LogInfo("Einherjar/" + Files[5] + " could not be read (" + e6 + "); the shop uses no fixes.");
            WeaponRules.Reset();
            Changed?.Invoke();
        }

        private static void Report(string file, string error)
        {
            if (error != null)
                Plugin.Log.LogInfo("Einherjar/" + file + " could not be read (" + error + "); that list is empty until it is fixed.");
        }

        /// <summary>On the client's joining: ask the server for its catalogs.</summary>
        public static void RequestFromServer()
        {
            // Servers and sessions without ZNet keep their local load, and IsFinal already reports
            // true for them.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // Marks the catalogs as provisional until the server's reply reaches ClientReceive.
            _received = false;
            _rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), new ZPackage());
        }

        private static IEnumerator ServerReceive(long sender, ZPackage _)
        {
            var reply = new ZPackage();
            // The count goes first so the receiver reads exactly that many strings whatever its
            // own Files length; null entries are sent as empty strings.
            reply.Write(_texts.Length);
            foreach (var t in _texts)
                reply.Write(t ?? "");
            _rpc.SendPackage(sender, reply);
            yield break;
        }

        private static IEnumerator ClientReceive(long sender, ZPackage pkg)
        {
            // Every string the server sent is read, but only the first Files.Length are kept.
            // Slots the server did not send stay null: with 5 strings, texts[5] is null and Shop
            // is parsed from null.
            int count = pkg.ReadInt();
            var texts = new string[Files.Length];
            for (int i = 0; i < count; i++)
            {
                string t = pkg.ReadString();
                if (i < texts.Length) texts[i] = t;
            }
            _texts = texts;
            _received = true;
            Apply(texts);
            yield break;
        }
    }
}
