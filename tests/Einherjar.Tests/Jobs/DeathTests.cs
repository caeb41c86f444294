/*
 * Exercises the death cycle through the live world: a lethal blow, the grave it leaves, the Echoes
 * and experience stored on that grave's ZDO, and how the owner gets them back or sacrifices them.
 * The static helpers at the top are shared with other test classes. Die kills the local player and
 * runs a frame, and Respawn spawns a new player. Grave turns a mark id text into its TombStone
 * through ZDOMan and ZNetScene, and SetEchoes sets the wallet to an absolute amount by giving the
 * difference. The tests put back the Echoes, experience and lost-xp flags they change.
 */
using System;
using Einherjar.Core;
using Einherjar.Mark;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Einherjar.Tests
{
    /// <summary>
    /// Sharing the "World" collection keeps these tests from running in parallel with the other
    /// world-driven classes, because all of them change the one local player and wallet.
    /// </summary>
    [Collection("World")]
    public class DeathTests
    {
        private static Player Me => PlayKit.Me;

        /// <summary>A blow nothing survives; the body goes at the end of the frame.</summary>
        internal static string Die() => PlayKit.Kill(Me) + World.Frames(1);

        /// <summary>Back on his feet, as the start left him.</summary>
        internal static Player Respawn()
        {
            // The new player gets one frame to set up before it is returned. Callers use this
            // returned instance rather than a player reference taken before the death.
            Player p = GameHost.SpawnPlayer();
            World.Frames(1);
            return p;
        }

        /// <summary>
        /// MarkIds.Parse gives the ZDO id, ZDOMan looks up the ZDO, and ZNetScene maps it to its
        /// live object. The null-conditional makes the result null when FindInstance finds none.
        /// </summary>
        internal static TombStone Grave(string id) =>
            ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(MarkIds.Parse(id)))?.GetComponent<TombStone>();

        /// <summary>
        /// Gives only the difference, so holding 1200 and calling SetEchoes(1000) runs
        /// "einherjar_give -200".
        /// </summary>
        internal static void SetEchoes(long n) => World.Run("einherjar_give " + (n - Wallet.State.Echoes));

        /// <summary>
        /// Reads a long from the grave's ZDO, or 0 when the key is absent; this is how the
        /// einherjar_echoes and einherjar_xp amounts a death moved onto the grave are read.
        /// </summary>
        internal static long Stored(TombStone t, string key) => t.m_nview.GetZDO().GetLong(key, 0L);

        /// <summary>Fills the level's experience up to one short of the next level.</summary>
        internal static long TopUpXp()
        {
            // give is the gap to one below NeedExp. With NeedExp 100 and ExpInLevel 40 it is 59,
            // leaving 99 in the level without levelling up.
            long give = Plugin.Xp.NeedExp - 1 - Plugin.Xp.ExpInLevel;
            // When the level already holds NeedExp - 1 or more, give is zero or negative and no
            // command runs.
            if (give > 0) World.Run("einherjar_givexp " + give);
            // Returns the actual in-level amount afterwards, which is the base the loss checks
            // use.
            return Plugin.Xp.ExpInLevel;
        }

        [Fact]
        public void DeathMovesEchoesAndXpToTheGraveAndStripsTheOldOne()
        {
            var xp = Plugin.Xp;
            // exp is the in-level experience just before death, and start is the balance to
            // restore at the end.
            long exp = TopUpXp(), start = Wallet.State.Echoes;
            World.Run("einherjar_give 3000");
            long carried = Wallet.State.Echoes;
            Die();
            Assert.True(PlayKit.Banner("YOU DIED"));
            // Dying empties the wallet, because every carried Echo moves onto the grave.
            Assert.Equal(0, Wallet.State.Echoes);
            // Five half-second frames give the grave time to appear before it is looked up by the
            // mark id the death recorded.
            World.Frames(5, 0.5f);
            TombStone first = Grave(Wallet.State.MarkId);
            Assert.NotNull(first);
            // The grave's container is expected to be empty; what the grave carries is stored on
            // its ZDO.
            Assert.Equal(0, first.m_container.GetInventory().NrOfItems());
            Assert.Equal(carried, Stored(first, "einherjar_echoes"));
            long lost = Stored(first, "einherjar_xp");
            // The loss must lie between the floored loss fractions of exp. For example, exp 99
            // with fractions 0.05 and 0.25 allows 4 to 24.
            Assert.InRange(lost, (long)Math.Floor(exp * xp.MinLossExp), (long)Math.Floor(exp * xp.MaxLossExp));
            Respawn();
            Assert.Equal(exp - lost, xp.ExpInLevel);

            // The first grave's ZDO is kept, because the TombStone itself is expected to be gone
            // after the second death.
            ZDO old = first.m_nview.GetZDO();
            World.Run("einherjar_give 500");
            Die();
            // A second death strips the older grave, so both of its stored amounts read 0 on the
            // kept ZDO.
            Assert.Equal(0, old.GetLong("einherjar_echoes") + old.GetLong("einherjar_xp"));
            // The stripped grave's experience becomes LostXp and is flagged as buyable.
            Assert.Equal(lost, Wallet.State.LostXp);
            Assert.True(Wallet.State.LostXpBuyable);
            TombStone second = Grave(Wallet.State.MarkId);
            Assert.Equal(500, Stored(second, "einherjar_echoes"));
            // Unity's overloaded == reports a destroyed object as null, so this checks that the
            // first grave was removed.
            Assert.True(first == null);

            Respawn();
            second.Interact(Me, false, false);
            Assert.Equal(500, Wallet.State.Echoes);
            // The buyable lost xp is cleared, the lost experience is given back directly and the
            // balance is reset, so later tests start where this one began.
            Wallet.State.LostXp = 0;
            Wallet.State.LostXpBuyable = false;
            World.Run("einherjar_givexp " + lost);
            SetEchoes(start);
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
        }

        [Fact]
        public void GraveRecoversForItsOwnerOnceTolledAndSacrificesOnAltUse()
        {
            long exp = TopUpXp(), start = Wallet.State.Echoes;
            World.Run("einherjar_give 10000");
            long carried = Wallet.State.Echoes;
            // The sword gives the grave an item to value for the toll and to return on recovery.
            Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordIron"), 1);
            Die();
            Player me = Respawn();
            TombStone grave = Grave(Wallet.State.MarkId);
            // The toll is computed from the RecipeBook value of the grave's contents, the wallet
            // tier and the settings, and both the hover text and the deduction are checked against
            // it.
            long toll = Einherjar.Core.Tombstone.Toll(Tombstones.RecipeBook.ValueOf(grave.m_container.GetInventory()), Wallet.Tier, PlayKit.S);
            string hover = grave.GetHoverText();
            Assert.Contains($"Holds {carried:N0} Echoes", hover);
            Assert.Contains($"Recover (toll {toll:N0} Echoes)", hover);
            Assert.Contains("Sacrifice (+", hover);

            // This grave is spawned 3 m to the player's left and set up with another owner's name
            // and id, so it cannot be opened by this player.
            GameObject other = Object.Instantiate(me.m_tombstone, me.transform.position + Vector3.right * -3f, Quaternion.identity);
            TombStone theirs = other.GetComponent<TombStone>();
            theirs.Setup("Bjorn", 42L);
            theirs.m_container.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 5);
            Assert.Contains("Bound to its owner", theirs.GetHoverText());
            // Interact must return false and print the owner's name; World.Capture collects what
            // the action printed.
            Assert.Contains("Bound to Bjorn", World.Capture(() => Assert.False(theirs.Interact(me, false, false))));
            ZNetScene.instance.Destroy(other);

            // Recovering one's own grave charges the toll, returns the sword, restores the
            // experience the death took and sets einherjar_paid on the grave's ZDO.
            Assert.True(grave.Interact(me, false, false));
            Assert.Equal(carried - toll, Wallet.State.Echoes);
            Assert.Equal(1, PlayKit.Count("SwordIron"));
            Assert.Equal(exp, Plugin.Xp.ExpInLevel);
            Assert.True(PlayKit.Banner("ECHOES RETRIEVED"));
            Assert.True(grave.m_nview.GetZDO().GetBool("einherjar_paid"));
            World.Frames(1);

            long echoes = Wallet.State.Echoes;
            Die();
            me = Respawn();
            // The grave from the second death is looked up through NewestTomb.
            grave = Grave(Wallet.State.NewestTomb);
            long reward = Einherjar.Core.Tombstone.SacrificeReward(Tombstones.RecipeBook.ValueOf(grave.m_container.GetInventory()), Wallet.Tier, PlayKit.S);
            // Sacrifice is the alternate use (third argument true) and takes two presses; the
            // first press only asks for confirmation.
            Assert.Contains("Press again to confirm", World.Capture(() => grave.Interact(me, false, true)));
            World.Frames(1, 0.6f);
            // The confirmed sacrifice reports the reward plus the Echoes the grave held, which was
            // the whole balance at death.
            Assert.Contains($"Sacrificed: +{reward + echoes:N0} Echoes", World.Capture(() => grave.Interact(me, false, true)));
            World.Frames(1);
            // The grave reads as null because Unity's == treats a destroyed object as null.
            Assert.True(grave == null);
            Assert.Equal(echoes + reward, Wallet.State.Echoes);
            SetEchoes(start);
        }

        [Fact]
        public void GraveOfAnotherLifeGivesNoXpBack()
        {
            long start = Wallet.State.Echoes, exp = TopUpXp();
            World.Run("einherjar_give 200");
            Die();
            Player me = Respawn();
            TombStone grave = Grave(Wallet.State.MarkId);
            long lost = Stored(grave, "einherjar_xp");
            // Giving the grave a life number one past the current rebirth count makes it belong to
            // another life.
            grave.m_nview.GetZDO().Set("einherjar_life", Wallet.State.Rebirths + 1);
            grave.Interact(me, false, false);
            // The Echoes still come back, but the experience does not, so the level stays at exp -
            // lost and the test gives lost back by command.
            Assert.Equal(start + 200, Wallet.State.Echoes);
            Assert.Equal(exp - lost, Plugin.Xp.ExpInLevel);
            World.Run("einherjar_givexp " + lost);
            SetEchoes(start);
        }

        [Fact]
        public void FlameBurnsOverGravesHoldingEchoes()
        {
            // A grave holding one item is spawned 3 m to the right. Its EchoFlame child should
            // burn only while the grave's ZDO holds Echoes.
            GameObject go = Object.Instantiate(Me.m_tombstone, Me.transform.position + Vector3.right * 3f, Quaternion.identity);
            go.GetComponent<TombStone>().m_container.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 1);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            World.Frames(2, 0.5f);
            // With no Echoes stored, no EchoFlame child exists yet.
            Assert.Null(go.transform.Find("EchoFlame"));
            zdo.Set("einherjar_echoes", 50L);
            World.Frames(2, 0.5f);
            // After the flame is created it stays in place and is switched on and off, so it is
            // later found inactive rather than missing.
            Assert.True(go.transform.Find("EchoFlame").gameObject.activeSelf);
            zdo.Set("einherjar_echoes", 0L);
            World.Frames(2, 0.5f);
            Assert.False(go.transform.Find("EchoFlame").gameObject.activeSelf);
            ZNetScene.instance.Destroy(go);
        }

        [Fact]
        public void OldEchoMarkIsRecoveredByUse()
        {
            // An echo mark is placed 3 m behind the player, with owner, name, 700 Echoes and 30 xp
            // written directly to its ZDO, and it is recorded as the wallet's current mark.
            var mark = Object.Instantiate(ZNetScene.instance.GetPrefab(MarkPrefab.Name), Me.transform.position + Vector3.forward * -3f, Quaternion.identity);
            ZDO zdo = mark.GetComponent<ZNetView>().GetZDO();
            zdo.Set(EchoMark.Owner, Me.GetPlayerID());
            zdo.Set(EchoMark.OwnerName, Me.GetPlayerName());
            zdo.Set(EchoMark.Echoes, 700L);
            zdo.Set(EchoMark.Xp, 30L);
            Wallet.State.MarkId = MarkIds.ToText(zdo.m_uid);
            long echoes = Wallet.State.Echoes, total = EpicMMOSystem.LevelSystem.Instance.getTotalExp();
            Assert.Contains("700 Echoes", mark.GetComponent<EchoMark>().GetHoverText());
            Assert.Contains("Recover", mark.GetComponent<EchoMark>().GetHoverText());
            // Using the mark pays out both amounts, destroys it and clears MarkId to the empty
            // string.
            Assert.True(mark.GetComponent<EchoMark>().Interact(Me, false, false));
            World.Frames(1);
            Assert.True(mark == null);
            Assert.Equal(echoes + 700, Wallet.State.Echoes);
            Assert.Equal(total + 30, EpicMMOSystem.LevelSystem.Instance.getTotalExp());
            Assert.Equal("", Wallet.State.MarkId);
            SetEchoes(echoes);
        }
    }
}
