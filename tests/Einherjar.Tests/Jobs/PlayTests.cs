/*
 * Drives gameplay features through the live player and simulated input: the Echo Flask and its
 * refills, resting at a fire, attribute ranks, load-based rolls, weapon requirements and scaling,
 * reforging, enemy toughness and ground messages. Input goes through ZInput buttons and
 * World.Frames with a key. Effects are read back from the player, items and tooltips, and expected
 * numbers come from the plugin's own formulas and settings. Give and Drop add and remove test
 * items, and Tooltip opens the inventory only long enough to read an item's tooltip.
 */
using System.Linq;
using Einherjar.Core;
using Einherjar.EchoLevel;
using Einherjar.Messages;
using Einherjar.UI;
using Einherjar.Uses;
using UnityEngine;
using Einherjar.Tests.Jobs;
using Xunit;
using Object = UnityEngine.Object;

namespace Einherjar.Tests
{
    [Collection("World")]
    public class PlayTests
    {
        private static Player Me => PlayKit.Me;

        private static ItemDrop.ItemData Give(string prefab, bool equip = false)
        {
            var item = Me.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), 1);
            if (equip) Me.EquipItem(item);
            return item;
        }

        private static void Drop(ItemDrop.ItemData item)
        {
            // The item is unequipped before its whole stack is removed.
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item, item.m_stack);
        }

        /// <summary>The tooltip the inventory screen shows for the item.</summary>
        internal static UITooltip Tooltip(ItemDrop.ItemData item)
        {
            InventoryGui.instance.Show(null);
            // The topic starts with the item's shared name. When several slots match, the last one
            // is taken.
            var tip = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<UITooltip>()
                .Last(t => t.m_topic.StartsWith(item.m_shared.m_name));
            InventoryGui.instance.Hide();
            return tip;
        }

        private static string TapRun()
        {
            // Run is held for three frames and then released, which makes a short tap. The
            // returned text covers those frames and one more.
            ZInput.SetButton("Run", true);
            string said = World.Frames(3);
            ZInput.SetButton("Run", false);
            return said + World.Frames(1);
        }

        [Fact]
        public void FlaskHealsOverASecondAndRefillsOnDeathAndSleep()
        {
            var st = Wallet.State;
            int max = st.MaxCharges(PlayKit.S);
            float full = Me.GetMaxHealth();
            // The blow leaves the player at 1 health, so the flask's full heal can be measured; F
            // then drinks and reports one charge fewer.
            PlayKit.Strike(Me, full - 1f);
            Assert.Contains($"Echo Flask ({max - 1} left)", World.Frames(1, 0.02f, KeyCode.F));
            // The expected heal is maximum health times the flask's potency.
            float heal = full * (float)st.Potency(PlayKit.S);
            World.Frames(30);
            // After 30 frames health is only partway up, above 1.5 and at least 0.5 short of the
            // full amount; by 80 frames it reaches exactly 1 + heal.
            Assert.InRange(Me.GetHealth(), 1.5f, 1f + heal - 0.5f);
            World.Frames(50);
            Assert.Equal(1f + heal, Me.GetHealth(), 3);

            // Death refills the flask; the grave is recovered when found, so the Echoes come back.
            DeathTests.Die();
            Player me = DeathTests.Respawn();
            DeathTests.Grave(Wallet.State.MarkId)?.Interact(me, false, false);
            Assert.Equal(max, Wallet.State.FlaskLeft);

            // Drinking uses one charge, and sleeping, switched on and then off, refills the flask
            // to max.
            World.Frames(70, 0.02f, KeyCode.F);
            Assert.Equal(max - 1, Wallet.State.FlaskLeft);
            me.SetSleeping(true);
            me.SetSleeping(false);
            Assert.Equal(max, Wallet.State.FlaskLeft);

            Wallet.State.FlaskLeft = 0;
            Assert.Contains("The Echo Flask is empty", World.Frames(1, 0.02f, KeyCode.F));
            Wallet.State.FlaskLeft = max;
        }

        [Fact]
        public void RestAtAFireRefillsTheFlaskUnlessEnemiesAreNear()
        {
            // A fire pit is placed 1 m to the right and a Greydwarf 8 m ahead.
            GameObject fire = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), Me.transform.position + Vector3.right, Quaternion.identity);
            Character foe = PlayKit.Spawn("Greydwarf", Me.transform.position + Vector3.forward * 8f);
            Wallet.State.FlaskLeft = 0;
            // Sitting is signalled by setting the emote on the player's ZDO to "sit".
            Me.m_nview.GetZDO().Set("emote", "sit");
            Assert.Contains("You cannot rest with enemies nearby", World.Frames(12, 0.25f));
            // A hit from the foe puts the player in combat, and the foe is then removed, so for
            // the next 6 s (24 × 0.25) only combat state blocks the rest.
            PlayKit.Strike(Me, 1f, foe);
            ZNetScene.instance.Destroy(foe.gameObject);
            Assert.Contains("You cannot rest while in combat", World.Frames(24, 0.25f));
            Assert.Equal(0, Wallet.State.FlaskLeft);
            // After another 20 s (80 × 0.25) the rest completes, the flask is refilled to
            // MaxCharges and FireRest.AtFire is true.
            Assert.Contains("You rest by the fire. Echo Flask refilled", World.Frames(80, 0.25f));
            Assert.Equal(Wallet.State.MaxCharges(PlayKit.S), Wallet.State.FlaskLeft);
            Assert.True(FireRest.AtFire);
            Me.m_nview.GetZDO().Set("emote", "");
            ZNetScene.instance.Destroy(fire);
            World.Frames(1);
        }

        [Fact]
        public void AttributeRanksRaiseHealthStaminaAndCarry()
        {
            var s = PlayKit.S;
            int[] was = (int[])Wallet.State.Attrs.Clone();
            World.Run("einherjar_setattr Vitality 30");
            World.Run("einherjar_setattr Fortitude 40");
            World.Frames(1, 1f);
            // Each rebirth scales health by RebirthHp and stamina by RebirthStamina,
            // multiplicatively; carry weight has no rebirth term.
            double reborn = 1.0 + s.RebirthHp * Wallet.State.Rebirths;
            // Base 25 health, 50 stamina and 300 carry, plus the per-rank setting times
            // Leveling.Curve. For example, VitalityHp 2 with a curve value of 20 and no rebirths
            // gives 65.
            Assert.Equal((25 + s.VitalityHp * Leveling.Curve(30, s)) * reborn, Me.GetMaxHealth(), 3);
            Assert.Equal((50 + s.FortitudeStamina * Leveling.Curve(40, s)) * (1.0 + s.RebirthStamina * Wallet.State.Rebirths), Me.GetMaxStamina(), 3);
            Assert.Equal(300 + s.FortitudeCarry * Leveling.Curve(40, s), Me.GetMaxCarryWeight(), 3);
            World.Run("einherjar_setattr Vitality " + was[0]);
            World.Run("einherjar_setattr Fortitude " + was[1]);
            World.Frames(1, 1f);
            Me.Heal(Me.GetMaxHealth());
        }

        [Fact]
        public void TapRunRollsByLoadAndBackstepsWithNoDirection()
        {
            // Twelve seconds of 0.2 s frames let stamina refill before it is read.
            World.Frames(60, 0.2f);
            float stamina = Me.GetStamina();
            Quaternion facing = Me.transform.rotation;
            Vector3 from = Me.transform.position;
            // With no direction held the tap rolls backwards, costing 10 × LightRollStamina. The
            // player ends more than 1 m behind the start and still faces the same way within 1
            // degree.
            TapRun();
            Assert.True(Me.InDodge());
            Assert.Equal(stamina - 10f * (float)PlayKit.S.LightRollStamina, Me.GetStamina(), 3);
            World.Frames(60);
            Assert.False(Me.InDodge());
            Assert.True(Vector3.Dot(Me.transform.position - from, facing * Vector3.forward) < -1f);
            Assert.True(Vector3.Angle(facing * Vector3.forward, Me.transform.forward) < 1f);

            var legs = Give("ArmorIronLegs", true);
            var iron = Give("ArmorIronChest", true);
            World.Frames(60, 0.2f);
            // Iron legs and chest put the player in the Heavy load class.
            Assert.Equal(LoadClass.Heavy, LoadTracker.CurrentClass(Me));
            stamina = Me.GetStamina();
            from = Me.transform.position;
            // Holding Forward during the tap rolls forwards, at a cost of 10 × HeavyRollStamina.
            ZInput.SetButton("Forward", true);
            TapRun();
            ZInput.SetButton("Forward", false);
            Assert.True(Me.InDodge());
            Assert.Equal(stamina - 10f * (float)PlayKit.S.HeavyRollStamina, Me.GetStamina(), 3);
            World.Frames(60);
            Assert.True(Vector3.Dot(Me.transform.position - from, facing * Vector3.forward) > 1f);
            Drop(iron);
            // With the flametal chest in place of the iron one, the tap prints the overload
            // message and no dodge starts.
            var chest = Give("ArmorFlametalChest", true);
            World.Frames(60, 0.2f);
            Assert.Contains("Overloaded: too heavy to roll", TapRun());
            Assert.False(Me.InDodge());
            Drop(chest);
            Drop(legs);
        }

        [Fact]
        public void WeaponRequirementsScaleDamageStaminaEitrAndBlock()
        {
            var s = PlayKit.S;
            int finesse = Wallet.State.Attrs[(int)Attr.Finesse];
            // Finesse 5 is below the sword's requirement of 13, so its damage and block, and the
            // staff's eitr cost, are scaled by the under-requirement factors. For example, 55 base
            // slash with UnderReqDamage 0.5 gives 27.5.
            World.Run("einherjar_setattr Finesse 5");
            var sword = Give("SwordIron", true);
            var staff = Give("StaffFireball");
            Assert.Equal(55f * s.UnderReqDamage, sword.GetDamage().m_slash, 3);
            Assert.Equal(10f * s.UnderReqBlock, sword.GetBaseBlockPower(), 3);
            // The staff's attack is cloned and bound to the player and staff, so its eitr cost can
            // be read without casting.
            var cast = staff.m_shared.m_attack.Clone();
            cast.m_character = Me;
            cast.m_weapon = staff;
            Assert.Equal(25f * s.UnderReqStamina, cast.GetAttackEitr(), 3);
            string tip = Tooltip(sword).m_text;
            Assert.Contains("Requires Finesse 13</color> (you have 5)", tip);
            Assert.Contains("Unable to wield properly", tip);

            // Three seconds refill stamina, and then one attack frame costs 8 × UnderReqStamina.
            World.Frames(60, 0.05f);
            float stamina = Me.GetStamina();
            ZInput.SetButton("Attack", true);
            World.Frames(1);
            ZInput.SetButton("Attack", false);
            Assert.Equal(stamina - 8f * (float)s.UnderReqStamina, Me.GetStamina(), 3);

            World.Run("einherjar_setattr Finesse 40");
            // At Finesse 40 the requirement is met, damage follows DamageMultiplier(40, 13, 0.5)
            // and the tooltip shows grade C.
            Assert.Equal(55f * WeaponScaling.DamageMultiplier(40, 13, 0.5, s), sword.GetDamage().m_slash, 3);
            Assert.Contains("Scaling: Finesse C", Tooltip(sword).m_text);
            World.Run("einherjar_setattr Finesse " + finesse);
            Drop(sword);
            Drop(staff);
            World.Frames(20);
        }

        [Fact]
        public void ReforgeRaisesDamageArmorBlockDurabilityAndSaysSo()
        {
            var s = PlayKit.S;
            long start = Wallet.State.Echoes;
            World.Run("einherjar_give 1000000");
            var sword = Give("SwordIron", true);
            var chest = Give("ArmorIronChest", true);
            // Stats are read before reforging, so the +1 multipliers can be checked against them.
            float damage = sword.GetDamage().m_slash, block = sword.GetBaseBlockPower(), durability = sword.GetMaxDurability(), armor = chest.GetArmor();
            ShopKit.Open("Reforge");
            ShopKit.Click(ShopKit.Buy("Sword Iron"));
            ShopKit.Click(ShopKit.Buy("Armor Iron Chest"));
            EchoShop.Close();
            // One reforge level multiplies damage, block and armor by StatMultiplier(1) and
            // durability by DurabilityMultiplier(1). A step of 1.1 appears in the tooltip as
            // "+10%".
            float step = (float)Reforge.StatMultiplier(1, s);
            Assert.Equal(damage * step, sword.GetDamage().m_slash, 3);
            Assert.Equal(block * step, sword.GetBaseBlockPower(), 3);
            Assert.Equal(armor * step, chest.GetArmor(), 3);
            Assert.Equal(durability * (float)Reforge.DurabilityMultiplier(1, s), sword.GetMaxDurability(), 3);
            UITooltip tip = Tooltip(sword);
            Assert.EndsWith("+1</color>", tip.m_topic);
            Assert.Contains($"Reforged +1</color>: +{(step - 1) * 100:0}% damage/armor/block", tip.m_text);
            Drop(sword);
            Drop(chest);
            DeathTests.SetEchoes(start);
        }

        [Fact]
        public void EnemyToughnessDividesDamageToCreaturesAndBosses()
        {
            var s = PlayKit.S;
            Character grey = PlayKit.Spawn("Greydwarf", Me.transform.position + Vector3.forward * 3f);
            Character boss = PlayKit.Spawn("Eikthyr", Me.transform.position + Vector3.forward * 6f);
            // A 12-point blow from the player is divided by EnemyToughness on the 40-health
            // Greydwarf and by BossToughness on the 500-health boss; toughness 2 would leave the
            // Greydwarf at 34.
            PlayKit.Strike(grey, 12f, Me);
            PlayKit.Strike(boss, 12f, Me);
            Assert.Equal(40f - 12f / (float)s.EnemyToughness, grey.GetHealth(), 3);
            Assert.Equal(500f - 12f / (float)s.BossToughness, boss.GetHealth(), 3);
            float health = Me.GetHealth();
            // A blow on the player with no attacker takes the full 12, so toughness applies only
            // to creatures.
            PlayKit.Strike(Me, 12f);
            Assert.Equal(health - 12f, Me.GetHealth(), 3);
            Me.Heal(12f);
            ZNetScene.instance.Destroy(grey.gameObject);
            ZNetScene.instance.Destroy(boss.gameObject);
            World.Frames(1);
        }

        [Fact]
        public void GroundMessagesArePlacedAppraisedAndErased()
        {
            long start = Wallet.State.Echoes;
            // The author's own message shows their name with 0 appraisals and offers Erase.
            Assert.True(MessagePrefab.Place("Try jumping"));
            GroundMessage mine = Object.FindObjectsOfType<GroundMessage>().Single(m => m.GetHoverText().Contains("Try jumping"));
            Assert.Contains($"{Me.GetPlayerName()}, appraised 0x", mine.GetHoverText());
            Assert.Contains("Erase", mine.GetHoverText());

            ZNetView view = mine.GetComponent<ZNetView>();
            // The Einherjar_Appraise RPC is invoked directly with 777L, paying the author
            // Balance.Price of AppraiseH at the current tier and raising the count to 1.
            string paid = World.Capture(() => view.InvokeRPC("Einherjar_Appraise", 777L));
            long worth = Balance.Price(PlayKit.S.AppraiseH, Wallet.Tier, PlayKit.S);
            Assert.Contains($"Your message \"Try jumping\" was appraised (+{worth:N0} Echoes)", paid);
            Assert.Equal(start + worth, Wallet.State.Echoes);
            Assert.Contains("appraised 1x", mine.GetHoverText());

            Assert.True(MessagePrefab.Place("Hidden path ahead"));
            GroundMessage theirs = Object.FindObjectsOfType<GroundMessage>().Single(m => m.GetHoverText().Contains("Hidden path"));
            // Writing another owner id onto this message's ZDO makes it someone else's, so its
            // hover text offers Appraise. A second appraisal by the same player is refused, and
            // the appraiser's balance does not change.
            theirs.GetComponent<ZNetView>().GetZDO().Set("einherjar_owner", 42L);
            Assert.Contains("Appraise", theirs.GetHoverText());
            Assert.True(theirs.Interact(Me, false, false));
            Assert.Contains("You already appraised this message", World.Capture(() => theirs.Interact(Me, false, false)));
            Assert.Contains("appraised 1x", theirs.GetHoverText());
            Assert.Equal(start + worth, Wallet.State.Echoes);

            int count = MessagePrefab.Count;
            // Alternate use on one's own message erases it and lowers Count by one.
            Assert.Contains("Message erased", World.Capture(() => mine.Interact(Me, false, true)));
            Assert.Equal(count - 1, MessagePrefab.Count);
            // The other message is forgotten through MessagePrefab.Forget by its mark id before
            // its object is destroyed.
            MessagePrefab.Forget(Mark.MarkIds.ToText(theirs.GetComponent<ZNetView>().GetZDO().m_uid));
            ZNetScene.instance.Destroy(theirs.gameObject);
            World.Frames(1);
            Assert.True(mine == null);

            int max = PlayKit.S.MaxMessages;
            // Placing MaxMessages + 1 notes drops the oldest, so with a cap of 10, Note 0 goes,
            // Notes 1 to 10 stay and Count is 10.
            for (int i = 0; i <= max; i++) Assert.True(MessagePrefab.Place("Note " + i));
            World.Frames(1);
            var left = Object.FindObjectsOfType<GroundMessage>();
            Assert.Equal(max, MessagePrefab.Count);
            Assert.DoesNotContain(left, m => m.GetHoverText().Contains("Note 0"));
            Assert.Contains(left, m => m.GetHoverText().Contains("Note " + max));
            // Every remaining note is erased by alternate use before the balance is reset.
            foreach (var m in left) m.Interact(Me, false, true);
            World.Frames(1);
            DeathTests.SetEchoes(start);
        }
    }
}
