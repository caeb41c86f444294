using HarmonyLib;
using Einherjar.Core;
using UnityEngine;

namespace Einherjar.Tombstones
{
    /// <summary>Queries and pulls graves through the server's copy rather than a stale local one.</summary>
    public static class GraveRemote
    {
        private const string QueryRpc = "Einherjar_GraveQuery";
        private const string InfoRpc = "Einherjar_GraveInfo";
        private const string PullRpc = "Einherjar_GravePull";
        private const string PulledRpc = "Einherjar_GravePulled";
        private const string PaidKey = "einherjar_paid";
        /// <summary>
        /// The grave last asked about. Repeated Ask calls for the same id send nothing until Forget
        /// clears this.
        /// </summary>
        private static ZDOID _asked = ZDOID.None;
        /// <summary>
        /// Echoes charged for the pull in flight. They are refunded if the server reports the grave
        /// gone.
        /// </summary>
        private static long _paidForPull;
        /// <summary>
        /// A pull's answer that came while no local player stood to take the grave the server has
        /// already destroyed; it is taken when the wallet next loads.
        /// </summary>
        private static byte[] _unclaimed;

        public class GraveInfo
        {
            public ZDOID Id;
            public bool Exists;
            public bool Paid;
            public long Echoes, Xp;
            public int Life;
            public Inventory Items;
            public double Value;
        }

        public static GraveInfo Info { get; private set; }

        /// <summary>True from asking for a pull until the server answers.</summary>
        public static bool Pulling { get; private set; }

        public static void Ask(ZDOID id)
        {
            // Info is cleared so the UI waits for the server's answer instead of showing the
            // previous grave.
            if (id.IsNone() || id == _asked) return;
            _asked = id;
            Info = null;
            ZRoutedRpc.instance.InvokeRoutedRPC(QueryRpc, id, Game.instance.GetPlayerProfile().GetPlayerID());
        }

        public static void Forget()
        {
            _asked = ZDOID.None;
            Info = null;
        }

        /// <summary>
        /// A paid toll counts toward the recovery cost, floored at zero. With a full cost of 500
        /// and a toll of 200, the pull costs 300.
        /// </summary>
        public static long Cost(GraveInfo g)
        {
            var s = EinherjarConfig.Settings;
            long full = Einherjar.Core.Tombstone.ShrineRecoverCost(g.Value, Wallet.Tier, s);
            return g.Paid ? System.Math.Max(0, full - Einherjar.Core.Tombstone.Toll(g.Value, Wallet.Tier, s)) : full;
        }

        public static bool Pull(GraveInfo g)
        {
            // A second pull while one is in flight reports success without charging again.
            if (Pulling) return true;
            long cost = Cost(g);
            // Pulling is set only after the charge succeeds, so a failed charge leaves no pull
            // pending.
            if (!Einherjar.Core.Shop.Charge(Wallet.State, cost)) return false;
            _paidForPull = cost;
            Pulling = true;
            Wallet.Save();
            ZRoutedRpc.instance.InvokeRoutedRPC(PullRpc, g.Id, Game.instance.GetPlayerProfile().GetPlayerID());
            return true;
        }

        private static bool IsServer { get { return ZNet.instance != null && ZNet.instance.IsServer(); } }

        /// <summary>Only the owner may pull their own grave, so the identity is checked where the grave
        /// lives rather than trusted from the client.</summary>
        private static ZDO OwnGrave(ZDOID id, long playerId)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // Requires a nonzero player id, an existing grave owned by that id, and a non-empty
            // owner name.
            return playerId != 0 && zdo != null && zdo.GetLong(ZDOVars.s_owner, 0) == playerId
                && zdo.GetString(ZDOVars.s_ownerName, "") != "" ? zdo : null;
        }

        private static void OnQuery(long sender, ZDOID id, long playerId)
        {
            if (!IsServer) return;
            // The owner is looked up from the sender. The playerId argument is not used.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, InfoRpc, Write(id, OwnGrave(id, Mark.MarkServer.PlayerIdOf(sender))));
        }

        private static void OnPull(long sender, ZDOID id, long playerId)
        {
            if (!IsServer) return;
            ZDO zdo = OwnGrave(id, Mark.MarkServer.PlayerIdOf(sender));
            // The reply is written before the grave is destroyed, because it reads the grave's
            // stored values.
            ZPackage pkg = Write(id, zdo);
            if (zdo != null)
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, PulledRpc, pkg);
        }

        /// <summary>
        /// Layout is id, then an exists flag, then paid, echoes, xp, life and the item bytes. Read
        /// must follow the same order.
        /// </summary>
        private static ZPackage Write(ZDOID id, ZDO zdo)
        {
            var pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(zdo != null);
            if (zdo == null) return pkg;
            pkg.Write(zdo.GetBool(PaidKey, false));
            pkg.Write(zdo.GetLong("einherjar_echoes", 0));
            pkg.Write(zdo.GetLong("einherjar_xp", 0));
            pkg.Write(zdo.GetInt("einherjar_life", 0));
            byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
            if (items == null)
            {
                // A grave that never had an inventory: send an empty one rather than a null the
                // client would step into.
                var empty = new ZPackage();
                new Inventory("EinherjarGrave", null, 1, 1).Save(empty);
                items = empty.GetArray();
            }
            pkg.Write(items);
            return pkg;
        }

        private static GraveInfo Read(ZPackage pkg)
        {
            var g = new GraveInfo { Id = pkg.ReadZDOID(), Exists = pkg.ReadBool() };
            if (!g.Exists) return g;
            g.Paid = pkg.ReadBool();
            g.Echoes = pkg.ReadLong();
            g.Xp = pkg.ReadLong();
            g.Life = pkg.ReadInt();
            // Value is worked out on this side from the received items.
            g.Items = new Inventory("EinherjarGrave", null, 16, 16);
            g.Items.Load(new ZPackage(pkg.ReadByteArray()));
            g.Value = RecipeBook.ValueOf(g.Items);
            return g;
        }

        private static void OnPulled(long sender, ZPackage pkg)
        {
            GraveInfo g = Read(pkg);
            Pulling = false;
            var p = Player.m_localPlayer;
            EinherjarState s = Wallet.State;
            // With no player to take it, the grave the server destroyed waits for the next spawn.
            if (g.Exists && p == null)
            {
                _unclaimed = pkg.GetArray();
                return;
            }

            // If the grave is gone, the Echoes charged for the pull are refunded.
            if (!g.Exists)
            {
                s.Echoes += _paidForPull;
                _paidForPull = 0;
                Wallet.Save();
                if (p != null) p.Message(MessageHud.MessageType.Center, "Your grave is gone");
                Forget();
                Einherjar.UI.EchoShop.Refresh();
                return;
            }
            // Cleared before recovery, so a later missing-grave reply cannot refund this pull.
            _paidForPull = 0;

            // XP is granted only if the ledger accepts the recovery, there is XP, and the grave
            // comes from the current life.
            if (Einherjar.Core.MarkLedger.TryRecover(s, Mark.MarkIds.ToText(g.Id), g.Echoes, g.Xp)
                && g.Xp > 0 && TombstonePatches.SameLife(g.Life))
                Plugin.Xp?.AddExp(g.Xp);
            if (s.NewestTomb == Einherjar.Mark.MarkIds.ToText(g.Id)) s.NewestTomb = "";
            Wallet.Save();

            var inv = p.GetInventory();
            int drop = 0;
            foreach (ItemDrop.ItemData item in g.Items.GetAllItems())
            {
                // Items that do not fit are dropped in front of the player and counted for the
                // message.
                if (!inv.AddItem(item))
                {
                    ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
                    drop++;
                }
            }

            Einherjar.UI.Banner.Show(g.Echoes > 0 ? "ECHOES RETRIEVED" : "GRAVE RECOVERED", Einherjar.UI.Banner.Echo, 2.5f, 1.4f);
            p.Message(MessageHud.MessageType.Center, drop > 0
                ? string.Format("Grave recovered ({0} stacks at your feet)", drop) : "Grave recovered");
            Forget();
            Einherjar.UI.EchoShop.Refresh();
        }

        /// <summary>Takes a pulled grave whose answer came while no local player was there.</summary>
        public static void TakeUnclaimed()
        {
            if (_unclaimed == null) return;
            var pkg = new ZPackage(_unclaimed);
            _unclaimed = null;
            OnPulled(0, pkg);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class Register
        {
            private static void Postfix()
            {
                // Reset on every game start, so a pull left pending from an earlier session cannot
                // block new ones, nor its grave reach another character.
                Pulling = false;
                _paidForPull = 0;
                _unclaimed = null;
                ZRoutedRpc.instance.Register<ZDOID, long>(QueryRpc, OnQuery);
                ZRoutedRpc.instance.Register<ZDOID, long>(PullRpc, OnPull);
                ZRoutedRpc.instance.Register<ZPackage>(InfoRpc, (_, pkg) => { Info = Read(pkg); Einherjar.UI.EchoShop.Refresh(); });
                ZRoutedRpc.instance.Register<ZPackage>(PulledRpc, OnPulled);
            }
        }
    }
}
