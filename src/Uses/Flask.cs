using System.Collections;
using BepInEx.Configuration;
using Einherjar.Core;
using UnityEngine;

namespace Einherjar.Uses
{
    public class Flask : MonoBehaviour
    {
        const int Ticks = 4;
        const float Duration = 1f, Cooldown = 1.2f, DrinkDelay = 0.45f;
        float _readyAt;

        // Valheim's own feedback, no mod assets: the healing mead's start effects,
        // looked up once and reused for every drink.
        static EffectList _heal;

        void Update()
        {
            Player p = Player.m_localPlayer;
            // The cooldown is checked before the key, so presses during it are ignored silently.
            if (p == null || !Wallet.Ready || Time.time < _readyAt) return;
            if (!Pressed(EinherjarConfig.FlaskKey.Value) || Busy(p)) return;

            // The cooldown also applies to an empty flask, which limits repeats of the empty
            // message.
            _readyAt = Time.time + Cooldown;
            EinherjarState st = Wallet.State;   // one registry read for potency AND the charge
            if (st.FlaskLeft <= 0)
            {
                p.Message(MessageHud.MessageType.Center, "The Echo Flask is empty");
                return;
            }
            // The charge is spent and saved before healing starts. If the player dies during the
            // drink delay, the charge is still gone.
            st.FlaskLeft--;
            Wallet.Save();

            // Heal a share of the CURRENT max health; the share is the state's potency.
            float total = p.GetMaxHealth() * (float)st.Potency(EinherjarConfig.Settings);
            StartCoroutine(Drink(p, total));
            p.Message(MessageHud.MessageType.TopLeft, $"Echo Flask ({st.FlaskLeft} left)");
        }

        public static bool Pressed(KeyboardShortcut k)
        {
            // KeyCode 0 is None, so an unbound shortcut never fires.
            if (k.MainKey == KeyCode.None || !Input.GetKeyDown(k.MainKey)) return false;
            // GetKeyDown fires only on the main key's own press edge; every modifier must
            // additionally be physically HELD at that moment.
            foreach (KeyCode m in k.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        static bool Busy(Player p) =>
            p.IsDead() || p.InCutscene() || p.IsTeleporting() ||
            Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
            (Chat.instance != null && Chat.instance.HasFocus()) ||
            InventoryGui.IsVisible() || StoreGui.IsVisible() || UI.EchoShop.IsOpen ||
            Minimap.IsOpen();

        static IEnumerator Drink(Player p, float total)
        {
            // The eat animation and consume effect play at once; the heal effect waits for
            // DrinkDelay.
            p.m_zanim.SetTrigger("eat");
            p.m_consumeItemEffects.Create(p.transform.position, Quaternion.identity);
            Bosses.WardenBrain.MarkFlask(p);
            yield return new WaitForSeconds(DrinkDelay);
            // The player may have died or been destroyed during the wait, so this is checked again
            // before healing.
            if (p == null || p.IsDead()) yield break;
            HealEffects().Create(p.GetCenterPoint(), p.transform.rotation, p.transform);
            // Four ticks over one second, each healing total / 4. The second argument is true only
            // for the first tick.
            for (int i = 0; i < Ticks; i++)
            {
                if (p == null || p.IsDead()) yield break;
                p.Heal(total / Ticks, i == 0);
                yield return new WaitForSeconds(Duration / Ticks);
            }
        }

        static EffectList HealEffects()
        {
            if (_heal != null) return _heal;
            ObjectDB db = ObjectDB.instance;
            // Falls back to the medium mead, then to an empty list. The result is cached even when
            // empty, so the lookup never repeats.
            _heal = (db.GetItemPrefab("MeadHealthMajor") ?? db.GetItemPrefab("MeadHealthMedium"))
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_consumeStatusEffect?.m_startEffects
                ?? new EffectList();
            return _heal;
        }
    }
}
