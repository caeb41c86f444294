/*
 * Runs on the local player's own death: a death banner always shows, and on a hard death with the
 * wallet ready an XP loss is rolled and passed to MarkLedger.OnDeath, whose result decides what is
 * taken, which older mark is destroyed and whether a new mark is queued for the tombstone patches.
 * EchoMark is the object left behind. Hovering it shows the owner's name and Echoes, and only the
 * owner can use it, after which it is destroyed whether or not the ledger still pays out.
 */
using Einherjar.Core;
using Einherjar.Integration;
using Einherjar.Tombstones;
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Mark
{
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    public static class DeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // OnDeath fires for every Player this client knows of, so only the local player's own,
            // owned instance goes on and a death is handled once.
            if (__instance != Player.m_localPlayer || !__instance.m_nview.IsOwner()) return;
            UI.Banner.Show("YOU DIED", UI.Banner.Death, 3.7f, 5f);
            // The banner shows on any death, but nothing is taken unless the wallet is ready and
            // HardDeath is true.
            if (!Wallet.Ready || !__instance.HardDeath()) return;

            var xp = Plugin.Xp;
            // The loss is rolled between MinLossExp and MaxLossExp only when the XP integration is
            // available; otherwise 0 is passed.
            double rolledLoss = xp is { Available: true } ? UnityEngine.Random.Range(xp.MinLossExp, xp.MaxLossExp) : 0;
            var drop = MarkLedger.OnDeath(Wallet.State, xp?.ExpInLevel ?? 0, rolledLoss);

            // drop.Xp is the amount the ledger chose to take, removed here from the live XP.
            if (drop.Xp > 0) xp!.RemoveExp(drop.Xp);

            // An empty id means there is no older mark to remove.
            if (drop.OldMarkIdToDestroy != "") MarkServer.RequestDestroy(drop.OldMarkIdToDestroy);
            // Set to the drop only when a mark should spawn and cleared otherwise, so a drop from
            // an earlier death is never reused.
            TombstonePatches.Pending = drop.SpawnMark ? drop : (DeathDrop?)null;
            Wallet.Save();
        }
    }

    // The mark left where a player died. Its owner, name, Echoes and XP live on its ZDO, and only
    // its owner can recover them.
    public class EchoMark : MonoBehaviour, Hoverable, Interactable
    {
        public const string Owner = "einherjar_owner";
        public const string OwnerName = "einherjar_name";
        public const string Echoes = "einherjar_echoes";
        public const string Xp = "einherjar_xp";
        public const string Life = "einherjar_life";

        private ZNetView _nview;

        private void Awake() => _nview = GetComponent<ZNetView>();

        private ZDO Zdo => _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;

        /// <summary>
        /// Owner defaults to 0 when the key is unset, and the comparison is against the local
        /// player's ID.
        /// </summary>
        private bool IsMine => Zdo != null && Player.m_localPlayer != null
                               && Zdo.GetLong(Owner, 0L) == Player.m_localPlayer.GetPlayerID();

        public string GetHoverName() => "Echoes";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            var zdo = Zdo;
            if (zdo == null) return "";

            string text = $"<color=#c8e6ff>{zdo.GetString(OwnerName, "")}'s Echoes</color>\n" +
                          $"{zdo.GetLong(Echoes, 0):N0} Echoes";
            if (IsMine) text += "\n[<color=yellow><b>$KEY_Use</b></color>] Recover";
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding, a non-owner or a user other than the local player returns false and leaves
            // the mark untouched.
            if (hold || !IsMine || user is not Player player || player != Player.m_localPlayer) return false;

            var zdo = Zdo;
            long echoes = zdo.GetLong(Echoes, 0);
            long xp = zdo.GetLong(Xp, 0);

            // The ledger decides whether this mark can still be paid out; either way the mark is
            // removed afterwards.
            if (MarkLedger.TryRecover(Wallet.State, MarkIds.ToText(zdo.m_uid), echoes, xp))
            {
                Plugin.Xp?.AddExp(xp);
                Wallet.Save();
                UI.Banner.Show("ECHOES RETRIEVED", UI.Banner.Echo, 2.5f, 1.4f);
                player.Message(MessageHud.MessageType.Center, $"Echoes recovered: {echoes:N0}");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "This echo has faded");
            }

            // Ownership is claimed before Destroy so this client is the one allowed to remove the
            // networked object.
            _nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
