using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Mark
{
    /// Server-side handling of Echo marks. Clients ask the server to destroy a mark or, as admins,
    /// to clear marks by name. The server checks who asks and destroys the ZDOs itself.
    public static class MarkServer
    {
        const string DestroyRpc   = "Einherjar_DestroyMark";
        const string ClearRpc     = "Einherjar_ClearMarks";
        const string ClearResultRpc = "Einherjar_ClearMarksResult";

        /// <summary>
        /// Sends nothing when the id does not parse to a ZDO id.
        /// </summary>
        public static void RequestDestroy(string markId)
        {
            ZDOID id = MarkIds.Parse(markId);
            if (!id.IsNone())
                ZRoutedRpc.instance.InvokeRoutedRPC(DestroyRpc, id);
        }

        public static void RequestClear(string name)
        {
            // A null name becomes "", which the server treats as "clear every mark".
            ZRoutedRpc.instance.InvokeRoutedRPC(ClearRpc, name ?? "");
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class Register
        {
            static void Postfix()
            {
                // Every peer registers these, so the handlers check IsServer themselves.
                ZRoutedRpc.instance.Register<ZDOID>(DestroyRpc, OnDestroy);
                ZRoutedRpc.instance.Register<string>(ClearRpc, OnClear);
                // Reply to the admin with the count of removed marks.
                ZRoutedRpc.instance.Register<int>(ClearResultRpc, delegate(long _, int n) {
                    Console.instance?.Print(string.Format("Einherjar: removed {0} Echo mark(s).", n)); });
            }
        }

        static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// Hand ownership to the server (we may not own it) and destroy it.
        static void Destroy(ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// The player id of the sender. 0 means we can't say, and nobody may then act.
        internal static long PlayerIdOf(long sender)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null)
            {
                // No peer: only the local player of the server itself qualifies.
                return sender == ZDOMan.GetSessionID()
                    ? (Player.m_localPlayer?.GetPlayerID() ?? 0L) : 0L;
            }
            ZDO c = ZDOMan.instance.GetZDO(peer.m_characterID);
            return c == null ? 0L : c.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// Marks and messages may only be destroyed by their owner. Any other object owned by
        /// the sender that carries Echo data is handed back to the server with that data reset.
        static void OnDestroy(long sender, ZDOID id)
        {
            if (!IsServer) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            long player = PlayerIdOf(sender);
            if (player == 0) return;                                 // don't know who asks: deny
            if (zdo.GetPrefab() == "Einherjar_EchoMark".GetStableHashCode()
             || zdo.GetPrefab() == "Einherjar_Message".GetStableHashCode())
            {
                if (zdo.GetLong("einherjar_owner") == player) Destroy(zdo);   // your own only
                return;
            }
            if (zdo.GetLong(ZDOVars.s_owner) != player) return;     // someone else's: deny
            // The -1 default tells objects without Echo data apart from ones holding zero; only
            // objects that carry the key are reset and handed to the server.
            if (zdo.GetLong("einherjar_echoes", -1L) >= 0)
            { zdo.SetOwner(ZDOMan.GetSessionID()); zdo.Set("einherjar_echoes", 0L); zdo.Set("einherjar_xp", 0L); }
        }

        static void OnClear(long sender, string name)
        {
            if (!IsServer) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Admins by host name. The server's own local player has no peer.
            if (!(peer == null ? sender == ZDOMan.GetSessionID() : ZNet.instance.IsAdmin(peer.m_socket.GetHostName())))
                return;
            var found = new List<ZDO>();
            int area = 0;
            // The iterative scan returns false until every area is done, so this loop finishes the
            // whole scan at once and collects every mark in found.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Einherjar_EchoMark", found, ref area)) { }
            int removed = 0;
            // An empty name matches every mark. Otherwise the name must match, ignoring case.
            foreach (ZDO m in found)
                if (name == "" || string.Equals(m.GetString("einherjar_name", ""), name, StringComparison.OrdinalIgnoreCase))
                    { Destroy(m); removed++; }
            // Only the asking admin gets the count.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ClearResultRpc, removed);
        }
    }
}
