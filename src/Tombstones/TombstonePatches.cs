/*
 * Extends the game's graves to carry Echoes and lost XP from a death and to charge a toll before
 * their items can be taken. Setup's patch stores a pending DeathDrop in the local player's own new
 * grave and records it in the ledger. The OnDeath patch makes a grave itself when the drop is
 * still pending after death. Interact takes the stored Echoes first, then asks the toll once per
 * grave and marks payment on its ZDO so later uses open the container; an alt-use while standing
 * still sacrifices the grave instead. The hover text mirrors these branches, and the despawn patch
 * keeps empty graves that still hold Echoes or XP.
 */
using Einherjar.Core;
using HarmonyLib;
using UnityEngine;

namespace Einherjar.Tombstones
{
    public static class TombstonePatches
    {
        private const string PaidKey = "einherjar_paid";
        private static ZDOID _sacrificeArmed = ZDOID.None;
        private static float _sacrificeUntil;
        private static float _sacrificeFrom;
        /// <summary>
        /// Once set, this is consumed by the next grave Setup for the local player while the wallet
        /// is ready. The OnDeath patch clears it after making a grave.
        /// </summary>
        internal static DeathDrop? Pending;

        /// <summary>
        /// Unix seconds, the same scale as LastSacrificeUnix and the cooldown check.
        /// </summary>
        private static long Now { get { return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        private static bool Valid(TombStone t) { return t.m_nview != null && t.m_nview.IsValid(); }
        private static bool Paid(TombStone t) { return t.m_nview.GetZDO().GetBool(PaidKey, false); }
        private static long StoredEchoes(TombStone t) { return t.m_nview.GetZDO().GetLong("einherjar_echoes", 0); }
        private static long StoredXp(TombStone t) { return t.m_nview.GetZDO().GetLong("einherjar_xp", 0); }
        private static int Items(TombStone t) { return t.m_container.GetInventory().NrOfItems(); }
        private static double Value(TombStone t) { return RecipeBook.ValueOf(t.m_container.GetInventory()); }
        private static bool HoldsSouls(TombStone t) { return StoredEchoes(t) > 0 || StoredXp(t) > 0; }
        private static bool StandingStill(Player p) { return !p.IsRunning() && p.GetVelocity().magnitude < 0.5f; }

        internal static bool SameLife(int graveLife)
        {
            // XP goes back only to the life it was lost in: a grave stamped with rebirth count 2
            // gives no XP once the count reaches 3.
            return graveLife == Wallet.State.Rebirths;
        }

        private static long TakeEchoes(TombStone t, Player p)
        {
            long echoes = StoredEchoes(t), xp = StoredXp(t);
            if (echoes <= 0 && xp <= 0) return 0;
            ZDO z = t.m_nview.GetZDO();
            // The counts are cleared before the ledger check, so a grave whose Echoes the ledger
            // refuses no longer holds them either.
            t.m_nview.ClaimOwnership();
            z.Set("einherjar_echoes", 0L);
            z.Set("einherjar_xp", 0L);

            // Recovery goes through the ledger, keyed by the grave's id. On refusal, nothing here
            // adds Echoes or XP.
            if (!Einherjar.Core.MarkLedger.TryRecover(Wallet.State, Einherjar.Mark.MarkIds.ToText(z.m_uid), echoes, xp))
            {
                p.Message(MessageHud.MessageType.Center, "These Echoes have faded");
                return 0;
            }
            if (xp > 0 && SameLife(z.GetInt("einherjar_life", 0))) Plugin.Xp?.AddExp(xp);
            Wallet.Save();
            if (echoes > 0) Einherjar.UI.Banner.Show("ECHOES RETRIEVED", Einherjar.UI.Banner.Echo, 2.5f, 1.4f);
            p.Message(MessageHud.MessageType.Center, string.Format("Echoes recovered: {0:N0}", echoes));
            return echoes;
        }

        private static bool PayToll(TombStone t, Player p)
        {
            EinherjarState s = Wallet.State;
            // The toll is priced from the current value of the grave's items and the wallet tier,
            // so it follows recipe and tier changes.
            long toll = Einherjar.Core.Tombstone.Toll(Value(t), Wallet.Tier, EinherjarConfig.Settings);
            if (!Einherjar.Core.Tombstone.TryPay(s, toll))
            {
                p.Message(MessageHud.MessageType.Center,
                    string.Format("The grave asks {0:N0} Echoes (you have {1:N0})", toll, s.Echoes));
                return false;
            }
            // Payment is stored on the grave itself, so the toll is asked only once. Later uses
            // fall through to the game's own container opening.
            t.m_nview.ClaimOwnership();
            t.m_nview.GetZDO().Set(PaidKey, true);
            Wallet.Save();
            p.Message(MessageHud.MessageType.Center, string.Format("Paid {0:N0} Echoes", toll));
            return true;
        }

        /// <summary>Destructive, so it takes two presses.</summary>
        private static bool Sacrifice(TombStone t, Player p)
        {
            BalanceSettings settings = EinherjarConfig.Settings;
            EinherjarState s = Wallet.State;
            ZDOID id = t.m_nview.GetZDO().m_uid;

            if (!Einherjar.Core.Tombstone.CanSacrifice(s, Now, settings))
            {
                // The remaining seconds are shown as whole minutes plus one: 90 s shows 2 min, and
                // 120 s shows 3.
                long left = s.LastSacrificeUnix + settings.SacrificeCooldownMin * 60L - Now;
                p.Message(MessageHud.MessageType.Center, string.Format("You can sacrifice again in {0} min", left / 60 + 1));
                return false;
            }
            // A first press on a grave, or a press after its 4 s window, only arms the gate for
            // this grave.
            if (_sacrificeArmed != id || Time.time > _sacrificeUntil)
            {
                _sacrificeArmed = id;
                _sacrificeFrom = Time.time + 0.5f;
                _sacrificeUntil = Time.time + 4f;
                p.Message(MessageHud.MessageType.Center, "Sacrifice destroys everything in this grave. Press again to confirm.");
                return false;
            }
            // Confirmation counts only between 0.5 s and 4 s after arming, so a repeat of the
            // arming input cannot also confirm.
            if (Time.time < _sacrificeFrom) return false;   // the tap that opened the gate
            _sacrificeArmed = ZDOID.None;

            // The reward is priced before anything is removed. Stored Echoes come back separately
            // through TakeEchoes, and the message reports both together.
            long reward = Einherjar.Core.Tombstone.SacrificeReward(Value(t), Wallet.Tier, settings);
            long echoes = TakeEchoes(t, p);
            s.LastSacrificeUnix = Now;
            s.AddEchoes(reward);
            // A sacrificed grave can no longer be the newest tomb.
            if (s.NewestTomb == Einherjar.Mark.MarkIds.ToText(id)) s.NewestTomb = "";
            Wallet.Save();
            t.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(t.gameObject);
            p.Message(MessageHud.MessageType.Center, string.Format("Sacrificed: +{0:N0} Echoes", reward + echoes));
            return true;
        }

        [HarmonyPatch(typeof(TombStone), "Setup")]
        private static class OnGraveCreated
        {
            private static void Postfix(TombStone __instance, long ownerUID)
            {
                // Only the local player's own graves are handled, and only once the wallet has
                // loaded.
                if (!Wallet.Ready || ownerUID != Game.instance.GetPlayerProfile().GetPlayerID() || !Valid(__instance)) return;
                EinherjarState s = Wallet.State;
                string id = Einherjar.Mark.MarkIds.ToText(__instance.m_nview.GetZDO().m_uid);
                s.NewestTomb = id;
                if (Pending.HasValue)
                {
                    DeathDrop d = Pending.Value;
                    Pending = null;
                    ZDO z = __instance.m_nview.GetZDO();
                    z.Set("einherjar_echoes", d.Echoes);
                    z.Set("einherjar_xp", d.Xp);
                    // The rebirth count is stamped here so SameLife can withhold the XP after a
                    // later rebirth.
                    z.Set("einherjar_life", s.Rebirths);
                    Einherjar.Core.MarkLedger.Placed(s, id, d);
                }
                Wallet.Save();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class GraveForEchoesOnly
        {
            private static void Postfix(Player __instance)
            {
                // A drop still pending here means no grave Setup took it during death. A grave is
                // made at the body, and Setup's patch then stores the Echoes and XP in it.
                if (!Pending.HasValue || __instance != Player.m_localPlayer || __instance.m_tombstone == null) return;
                GameObject go = Object.Instantiate(__instance.m_tombstone, __instance.GetCenterPoint(), __instance.transform.rotation);
                PlayerProfile profile = Game.instance.GetPlayerProfile();
                go.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
                // Cleared even if Setup's patch skipped the drop, so it cannot land in a later
                // grave.
                Pending = null;
            }
        }

        /// <summary>An empty grave that still holds Echoes or lost XP is kept from despawning.</summary>
        [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
        private static class KeepWhileHoldingEchoes
        {
            private static bool Prefix(TombStone __instance)
            {
                // Returning false skips the game's despawn. That happens only for a valid grave
                // with no items that still holds Echoes or XP.
                return !Valid(__instance) || Items(__instance) > 0 || !HoldsSouls(__instance);
            }
        }

        [HarmonyPatch(typeof(TombStone), "GetHoverText")]
        private static class Hover
        {
            private static void Postfix(TombStone __instance, ref string __result)
            {
                if (!Valid(__instance) || !Wallet.Ready) return;
                long echoes = StoredEchoes(__instance), xp = StoredXp(__instance);
                int items = Items(__instance);
                // A grave with nothing left keeps the game's own text.
                if (items == 0 && echoes <= 0 && xp <= 0) return;
                string text = __instance.m_text + " " + __instance.GetOwnerName();
                // Another player's grave only shows that it is bound, matching Interact's refusal.
                if (!__instance.IsOwner()) { __result = Localization.instance.Localize(text + "\n<color=#a0a0a0>Bound to its owner</color>"); return; }

                BalanceSettings s = EinherjarConfig.Settings;
                string info = text;
                if (echoes > 0) info += string.Format("\n<color=#c8e6ff>Holds {0:N0} Echoes</color>", echoes);
                if (xp > 0) info += string.Format("\n<color=#c8e6ff>Holds {0:N0} lost XP</color>", xp);

                string takeLabel;
                if (items == 0) takeLabel = echoes > 0 ? "Take Echoes" : "Take back XP";
                else if (Paid(__instance)) takeLabel = "$piece_container_open";
                else
                {
                    long toll = Einherjar.Core.Tombstone.Toll(Value(__instance), Wallet.Tier, s);
                    // Stored Echoes count toward the toll because Interact takes them before
                    // paying it. The toll turns red only when both together fall short.
                    bool covered = Wallet.State.Echoes + echoes >= toll;
                    takeLabel = "Recover (toll " + (covered ? toll.ToString("N0") : $"<color=#e05050>{toll:N0}</color>") + " Echoes)";
                }
                info += "\n[<color=yellow><b>$KEY_Use</b></color>] " + takeLabel;

                // The shown reward includes the stored Echoes, matching the total that Sacrifice
                // reports.
                long reward = echoes + (items > 0 ? Einherjar.Core.Tombstone.SacrificeReward(Value(__instance), Wallet.Tier, s) : 0);
                if (items > 0)
                    info += $"\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Sacrifice (+{reward:N0} Echoes)";

                __result = Localization.instance.Localize(info);
            }
        }

        [HarmonyPatch(typeof(TombStone), "Interact")]
        private static class Use
        {
            private static bool Prefix(TombStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                // Held use, and any use that is not the local player's on a grave with contents,
                // goes to the game's own Interact.
                if (hold) return true;
                if (!Wallet.Ready || !Valid(__instance)) return true;
                var p = character as Player;
                if (p == null || p != Player.m_localPlayer) return true;
                int items = Items(__instance);
                if (items == 0 && !HoldsSouls(__instance)) return true;

                if (!__instance.IsOwner())
                {
                    p.Message(MessageHud.MessageType.Center, "Bound to " + __instance.GetOwnerName());
                    __result = false;
                    return false;
                }
                // Sacrifice needs alt, items and standing still. Without all three, an alt-use
                // falls through to recovery.
                if (alt && items > 0 && StandingStill(p)) { __result = Sacrifice(__instance, p); return false; }

                // Echoes and XP are taken before the toll so they can help pay it. An empty grave
                // stops here.
                TakeEchoes(__instance, p);
                if (items == 0) { __result = true; return false; }
                // An unpaid grave asks the toll. A failed payment blocks opening, and a paid grave
                // lets the game open the container.
                if (!Paid(__instance) && !PayToll(__instance, p)) { __result = false; return false; }
                return true;
            }
        }
    }
}
