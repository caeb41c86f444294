using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.UI
{
    /// <summary>The Echo Shop window. Other mods may add tabs via <see cref="AddTab"/>;
    /// a tab is a function that receives its scroll content area's RectTransform
    /// and fills it with controls.</summary>
    public static class EchoShop
    {
        private static GameObject _root;
        private static RectTransform _content;
        private static RectTransform _tabRow;
        private static Text _echoes;
        private static int _tab;

        private static readonly List<KeyValuePair<string, Action<RectTransform>>> Tabs = new List<KeyValuePair<string, Action<RectTransform>>>();

        public const float ContentWidth = 700f;
        public const float ContentHeight = 420f;

        private const float PanelW = 940f, PanelH = 560f, Side = 24f, Top = 80f, ListW = 176f;

        public static bool IsOpen => _root != null && _root.activeSelf;

        // Keep vanilla's menu closed for one frame after our own close, so a
        // hotkey bound to Escape closes the shop without also opening the pause
        // menu.
        private static int _closedFrame = -10, _openedFrame = -10;
        /// <summary>
        /// True on the closing frame and the one after it. The -10 start keeps it false until the
        /// first close, since frameCount never goes negative.
        /// </summary>
        public static bool BlocksMenu => IsOpen || Time.frameCount <= _closedFrame + 1;
        /// <summary>True on the frame the shop closed.</summary>
        internal static bool JustClosed => Time.frameCount == _closedFrame;

        /// <summary>Fires when the shop closes for any reason: the Close button,
        /// Escape, our hotkey, or the player being gone or dead. Add/remove
        /// with += / -=.</summary>
        public static event Action Closed;

        /// <summary>Add a tab to the shop. The action receives the tab's scroll
        /// content RectTransform.</summary>
        public static void AddTab(string title, Action<RectTransform> build)
        {
            Tabs.Add(new KeyValuePair<string, Action<RectTransform>>(title, build));
            if (_root != null)
            {
                BuildTabButtons();
            }
        }

        public static void Open()
        {
            // Does nothing and does not retry until both are available.
            if (GUIManager.CustomGUIFront == null || !Wallet.Ready)
            {
                return;
            }
            if (_root == null)
            {
                Build();
            }
            // Read on every open, so a changed scale applies the next time; 5 becomes 3 and 0.2
            // becomes 0.5.
            var scale = Mathf.Clamp(EinherjarConfig.ShopScale.Value, 0.5f, 3f);
            _root.transform.localScale = new Vector3(scale, scale, 1f);

            // Only on a real open, so each BlockInput(true) pairs with the one BlockInput(false)
            // in Close.
            if (!IsOpen)
            {
                _openedFrame = Time.frameCount;
                _root.SetActive(true);
                GUIManager.BlockInput(true);
            }
            // Clamped so an empty list maps to 0, where ShowTab shows the empty notice.
            ShowTab(Mathf.Clamp(_tab, 0, Math.Max(0, Tabs.Count - 1)));
        }

        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            // Deactivated before Closed fires, so handlers see IsOpen false and a Close call from
            // a handler returns at once.
            _root.SetActive(false);
            Closed?.Invoke();
            GUIManager.BlockInput(false);
            // The user closed the shop; Menu.Update still sees the Escape key
            // this frame and would open the pause Menu - swallow it there.
            _closedFrame = Time.frameCount;
        }

        /// <summary>Rebuild the current tab (after a purchase etc.).</summary>
        public static void Refresh()
        {
            if (IsOpen)
            {
                ShowTab(_tab);
            }
        }

        // ----- construction -------------------------------------------------

        private static void Build()
        {
            var gui = GUIManager.Instance;
            var center = new Vector2(0.5f, 0.5f);
            _root = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero, PanelW, PanelH, false);
            _root.name = "EinherjarEchoShop";
            var panel = _root.transform;

            Theme.Label(panel, "ECHO SHOP", 320f, 22f, 300f, 44f, 34, Theme.Gold, TextAnchor.MiddleCenter, true);
            Theme.Hairline(panel, 40f, 44f, PanelW / 2f - 200f);
            Theme.Hairline(panel, PanelW / 2f + 160f, 44f, PanelW / 2f - 200f);

            _tabRow = Theme.Area(Theme.Inset(panel, "TabList", Side, Top, ListW, ContentHeight), "Tabs", 0f, 8f, ListW, 404f);

            // 24 + 176 + 16 = 216, the content box starts right of the tab list.
            var contentX = Side + ListW + 16f;
            _content = Theme.Area(Theme.Inset(panel, "ContentBox", contentX, Top, ContentWidth, ContentHeight), "Content", 0f, 0f, ContentWidth, ContentHeight);

            // 80 + 420 + 14 = 514, the footer sits under both boxes.
            var footY = Top + ContentHeight + 14f;
            Theme.Icon(panel, Theme.EchoSprite, 28f, footY + 2f, 30f);
            _echoes = Theme.Label(panel, "", 66f, footY, 360f, 34f, 22, Theme.Echo, TextAnchor.MiddleLeft, false);
            Theme.Btn(panel, "Close", PanelW - Side - 130f, footY, 130f, 34f, true, Close);

            // Driver lives on the root, so its Update runs only while the shop is shown.
            _root.AddComponent<Driver>();
            BuildTabButtons();
            // Built hidden so IsOpen stays false until Open activates it.
            _root.SetActive(false);
        }

        private static void BuildTabButtons()
        {
            // Destroy is deferred to the end of the frame; hiding first keeps the old children
            // from drawing or taking clicks meanwhile.
            foreach (Transform child in _tabRow)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Zero tabs divides by 1. Five tabs get the 42 cap; twenty tabs get 20.2 each, buttons
            // 16.2 high.
            var height = Mathf.Min(42f, 404f / Mathf.Max(1, Tabs.Count));
            for (var i = 0; i < Tabs.Count; i++)
            {
                // Copied per iteration, because the lambdas would otherwise all share the loop
                // variable and see its final value.
                var index = i;
                Theme.Tab(_tabRow, Tabs[i].Key, 0f, i * height, ListW, height - 4f, i == _tab, false, 18,
                    () => ShowTab(index));
            }
        }

        private static void ShowTab(int index)
        {
            foreach (Transform child in _content)
            {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            _tab = index;
            // After _tab is set, so the highlighted button matches the shown tab.
            BuildTabButtons();
            if (Tabs.Count == 0)
            {
                Theme.Label(_content, "Nothing to buy yet.", 0f, 190f, ContentWidth, 40f, 18, Theme.Text, TextAnchor.MiddleCenter, false);
                return;
            }
            // A failing tab is logged and leaves whatever it built so far; the shop stays open.
            try
            {
                Tabs[index].Value(_content);
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"Echo Shop tab '{Tabs[index].Key}' failed: {e.Message}");
            }
        }

        /// <summary>True while an input field in the game has keyboard focus
        /// (typing in a search box, chat-like field, etc.).</summary>
        public static bool Typing()
        {
            var go = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            var field = go != null ? go.GetComponent<InputField>() : null;
            // Only legacy InputField focus counts.
            return field != null && field.isFocused;
        }

        private class Driver : MonoBehaviour
        {
            private void Update()
            {
                var player = Player.m_localPlayer;
                // The hotkey may be bound to Escape; ignore the press that
                // opened the shop on its own frame.
                var hotkey = Time.frameCount != _openedFrame && !Typing() && EinherjarConfig.ShopKey.Value.IsDown();
                // Escape always closes, whatever the hotkey is bound to, but not on the opening frame.
                if (player == null || player.IsDead() || (Time.frameCount != _openedFrame && Input.GetKeyDown(KeyCode.Escape)) || hotkey)
                {
                    Close();
                    return;
                }
                // N0 groups thousands by the current culture, e.g. 12345 as 12,345 under en-US.
                _echoes.text = $"{Wallet.State.Echoes:N0}  <size=13><color={Theme.DimHex}>ECHOES</color></size>";
            }
        }

        /// <summary>Keep vanilla's Menu closed while the shop is open and on the
        /// frame right after it closed.</summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class KeepMenuClosed
        {
            /// <summary>
            /// Returning false makes Harmony skip Menu.Update for that frame.
            /// </summary>
            private static bool Prefix() => !BlocksMenu;
        }

        /// <summary>Button in the character screen, copied from the game's own
        /// tab buttons and placed on their row; a free-floating text button
        /// when that row cannot be found.</summary>
        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class InventoryButton
        {
            private static GameObject _button;

            private static void Postfix(InventoryGui __instance)
            {
                // Unity's null check is also true for a destroyed button, so a new one is made
                // after the old one is gone.
                if (_button != null || __instance.m_player == null)
                {
                    return;
                }
                _button = FromVanillaRow(__instance) ?? Fallback(__instance);
                _button.name = "EinherjarEchoShopButton";
                _button.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The character screen is hidden first so only the shop is shown.
                    InventoryGui.instance.Hide();
                    Open();
                });
            }

            /// <summary>The first button whose persistent action is the named
            /// method - robust to vanilla renaming its objects.</summary>
            private static Button Find(InventoryGui gui, string method)
            {
                foreach (var b in gui.GetComponentsInChildren<Button>(true))
                {
                    for (var i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                    {
                        // Only persistent (serialized) listeners are matched, not ones added at
                        // runtime.
                        if (b.onClick.GetPersistentMethodName(i) == method)
                        {
                            return b;
                        }
                    }
                }
                return null;
            }

            /// <summary>A copy of the last vanilla tab button (Texts, else
            /// Skills), placed on the same row one button-step further along,
            /// the step taken from the Trophies/Skills spacing.</summary>
            private static GameObject FromVanillaRow(InventoryGui gui)
            {
                var trophies = Find(gui, "OnOpenTrophies");
                var skills = Find(gui, "OnOpenSkills");
                // Without a Texts button, the copy is made from Skills and placed after it.
                var last = Find(gui, "OnOpenTexts") ?? skills;
                if (skills == null || last == null || trophies == null)
                {
                    return null;
                }
                var t0 = (RectTransform)trophies.transform;
                var t1 = (RectTransform)skills.transform;
                var tn = (RectTransform)last.transform;
                // Placement works on sibling positions; a split row falls back to the floating
                // button.
                if (t0.parent != tn.parent)
                {
                    return null;
                }

                var go = UnityEngine.Object.Instantiate(last.gameObject, tn.parent, false);
                // Our copy belongs to us: drop the source's foreign behaviours
                // so only the code below drives it.
                foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
                {
                    UnityEngine.Object.Destroy(pad);
                }
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!IsKept(mb))
                    {
                        // DestroyImmediate, not Destroy, so the foreign components are already
                        // gone when the Button and texts are looked up below in this same frame.
                        UnityEngine.Object.DestroyImmediate(mb);
                    }
                }
                var button = go.GetComponent<Button>();
                // Persistent listeners are copied by Instantiate and survive RemoveAllListeners,
                // so a fresh event is the way to drop the source's own click action.
                button.onClick = new Button.ButtonClickedEvent();
                button.interactable = true;

                SetIcon(go, button);

                foreach (var tip in go.GetComponentsInChildren<UITooltip>(true))
                {
                    tip.Set("Echo Shop", "Level up, flask, shop and more");
                }

                var tmp = go.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (tmp != null)
                {
                    tmp.text = "Echo Shop";
                    tmp.enableAutoSizing = true;
                }
                else
                {
                    var text = go.GetComponentInChildren<Text>(true);
                    if (text != null)
                    {
                        text.text = "Echo Shop";
                    }
                }

                // The step is the local x distance from Trophies to Skills, e.g. 100 and 160 give
                // 60.
                PlaceInRow((RectTransform)go.transform, tn, Mathf.Abs(t1.anchoredPosition.x - t0.anchoredPosition.x));
                go.SetActive(true);
                return go;
            }

            /// <summary>Is this component one to keep: from Unity UI, the game's
            /// GUI utilities, TextMeshPro or the Unity core?</summary>
            private static bool IsKept(MonoBehaviour mb)
            {
                var type = mb.GetType();
                return type.Assembly == typeof(Button).Assembly
                    || type.Assembly == typeof(UITooltip).Assembly
                    || type.Assembly == typeof(TMPro.TMP_Text).Assembly
                    || type.Assembly == typeof(MonoBehaviour).Assembly;
            }

            /// <summary>Give our button its icon: every image from the source
            /// button is switched off and one of our own fills it, used as the
            /// button's target graphic for its colour transitions.</summary>
            private static void SetIcon(GameObject go, Button button)
            {
                var sprite = Theme.ShopIcon ?? Theme.EchoSprite;
                if (sprite == null)
                {
                    return;
                }
                foreach (var image in go.GetComponentsInChildren<Image>(true))
                {
                    image.enabled = false;
                }

                var child = new GameObject("EinherjarShopIcon", typeof(RectTransform), typeof(Image));
                var rt = (RectTransform)child.transform;
                rt.SetParent(go.transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;

                var icon = child.GetComponent<Image>();
                icon.sprite = sprite;
                icon.preserveAspect = true;
                icon.raycastTarget = true; // the container bears no graphic of its own
                button.targetGraphic = icon;
            }

            /// <summary>Place the button one step after the run of buttons that
            /// follows <paramref name="last"/>; when the next slot is taken,
            /// spread the whole row evenly between its first and last buttons
            /// with ours inserted. Selectables off this row are ignored.</summary>
            private static void PlaceInRow(RectTransform rt, RectTransform last, float step)
            {
                // Without a usable step, the copy stays where Instantiate put it, on top of its
                // source.
                if (step < 1f)
                {
                    return;
                }

                // The grandparent is searched so buttons in sibling containers of the same row are
                // found.
                var row = last.parent != null && last.parent.parent != null ? last.parent.parent : last.parent;
                const float reach = 6f;

                var y = last.position.y;
                var halfH = last.rect.height * last.lossyScale.y * 0.5f;
                // Step converted to world units, e.g. 60 at a lossy scale of 0.5 gives 30.
                var stepWorld = step * last.lossyScale.x;

                var row0 = new List<RectTransform>();
                foreach (var selectable in row.GetComponentsInChildren<Selectable>(false))
                {
                    // Skips our own button, anything more than half a button off the row's height
                    // or more than six steps away, and nested selectables already counted.
                    if (!(selectable.transform is RectTransform r) || r == rt
                        || r.IsChildOf(rt) || Mathf.Abs(r.position.y - y) > halfH
                        || Mathf.Abs(r.position.x - last.position.x) > stepWorld * reach
                        || row0.Exists(o => r.IsChildOf(o) || o.IsChildOf(r)))
                    {
                        continue;
                    }
                    row0.Add(r);
                }
                // The source stays in the list even if filtered out, so IndexOf below is at least
                // 0 and i at least 1.
                if (!row0.Contains(last))
                {
                    row0.Add(last);
                }
                row0.Sort((p, q) => p.position.x.CompareTo(q.position.x));

                // Insert just after the last button of the run that follows
                // our source button - never into the middle of a run.
                var i = row0.IndexOf(last) + 1;
                // Buttons closer than 1.5 steps count as one run. With a step of 60, a neighbour
                // 70 along continues the run and one 100 along ends it.
                while (i < row0.Count && row0[i].GetComponent<Button>() != null
                       && row0[i].position.x - row0[i - 1].position.x < stepWorld * 1.5f)
                {
                    i++;
                }

                var run0 = row0[i - 1].position.x;
                foreach (Transform child in last.parent)
                {
                    Plugin.Log.LogDebug($"Inventory row: {child.name} x={child.position.x:0}");
                }
                // A gap of at least 1.95 steps leaves a free slot one step past the run. With a
                // step of 60, the next button must be 117 or more beyond run0.
                if (i >= row0.Count || row0[i].position.x - run0 >= stepWorld * 1.95f)
                {
                    rt.position = new Vector3(run0 + stepWorld, y, last.position.z);
                    return;
                }

                // Full row: space every slot, ours included, evenly from the
                // row's first slot to its last.
                var first = row0[0].position.x;
                var spanEnd = row0[row0.Count - 1].position.x;
                row0.Insert(i, rt);
                // At least last, row0[i] and ours are in the list here, so the divisor is never
                // zero. With a first slot at 0, a last slot at 240 and five slots, each slot is 60
                // apart.
                var spacing = (spanEnd - first) / (row0.Count - 1);
                for (var j = 0; j < row0.Count; j++)
                {
                    // Vanilla buttons keep their own height; only ours is set to the source row's
                    // y.
                    row0[j].position = new Vector3(first + j * spacing, j == i ? y : row0[j].position.y, row0[j].position.z);
                }
                rt.position = new Vector3(first + i * spacing, y, last.position.z);
            }

            /// <summary>No vanilla button to borrow: a free-floating text
            /// button below the player panel.</summary>
            private static GameObject Fallback(InventoryGui gui)
            {
                var pivot = new Vector2(0.5f, 0.0f);
                return GUIManager.Instance.CreateButton("Echo Shop", gui.m_player, pivot, pivot, new Vector2(0f, -26f), 160f, 34f);
            }
        }
    }

    /// <summary>Opens the Echo Shop from the gameplay loop with the configured
    /// key, whenever the player is alive and no other game window or text
    /// input has focus.</summary>
    public class ShopHotkey : MonoBehaviour
    {
        private void Update()
        {
            // An open shop is closed by its Driver, not here, and one closed on this frame stays shut.
            if (EchoShop.IsOpen || EchoShop.JustClosed || !EinherjarConfig.ShopKey.Value.IsDown())
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !Wallet.Ready
                || player.InCutscene() || player.IsTeleporting() || Console.IsVisible()
                || Menu.IsVisible() || TextInput.IsVisible()
                || Minimap.IsOpen() || StoreGui.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                return;
            }
            if (InventoryGui.IsVisible())
            {
                // The character screen is hidden so it does not stay up under the shop.
                InventoryGui.instance.Hide();
            }
            EchoShop.Open();
        }
    }
}
