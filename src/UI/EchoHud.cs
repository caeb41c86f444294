/*
 * Draws an Echoes balance panel and a compact XP bar on the GUI canvas. Attach hangs a host object
 * under the plugin. From then on the component listens for wallet changes and, each frame, builds
 * its widgets once the canvas and font exist. After that it sets visibility, position, size and
 * text from the settings, the wallet and the XP source. The panel shows while the setting forces
 * it, the inventory or shop is open, or for four seconds after a wallet change.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Einherjar.UI
{
    /// The Echoes panel (bottom right) and the compact XP bar (top centre), placed and shown by the
    /// client settings; the panel also shows for a few seconds after the wallet changes.
    public class EchoHud : MonoBehaviour
    {
        const float ShowSeconds = 4f, BarWidth = 360f, BarHeight = 6f;

        GameObject _panel, _bar;
        Text _echoes, _level;
        RectTransform _fill;
        /// <summary>
        /// Starts 100 s in the past so the panel does not count as freshly changed when the game
        /// begins.
        /// </summary>
        float _changedAt = -100f;

        public static void Attach()
        {
            GameObject host = new GameObject("EinherjarHud");
            // Parented to the plugin object, like the banner.
            host.transform.SetParent(Plugin.Instance.transform);
            host.AddComponent<EchoHud>();
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable means a disabled or destroyed HUD is no
        /// longer called by later wallet changes.
        /// </summary>
        void OnEnable() => Wallet.Changed += OnChanged;
        void OnDisable() => Wallet.Changed -= OnChanged;
        void OnChanged() => _changedAt = Time.time;

        // Built on first use: Jotunn's canvases exist once the GUI is up.
        bool Built()
        {
            if (_panel != null) return true;
            GUIManager gui = GUIManager.Instance;
            // Until the front canvas and the font are ready this returns false, so Update skips
            // the frame and tries again on the next one.
            if (GUIManager.CustomGUIFront == null || gui?.AveriaSerifBold == null) return false;

            Vector2 corner = new Vector2(1f, 0f), top = new Vector2(0.5f, 1f);
            _panel = Box("EinherjarEchoes", corner, new Color(0f, 0f, 0f, 0.55f));
            ((RectTransform)_panel.transform).sizeDelta = new Vector2(220f, 40f);
            _echoes = gui.CreateText("", _panel.transform, corner, corner, new Vector2(-12f, 20f), gui.AveriaSerifBold,
                22, Theme.Echo, true, Color.black, 200f, 36f, false).GetComponent<Text>();
            _echoes.alignment = TextAnchor.MiddleRight;

            _bar = Box("EinherjarXpBar", top, Color.black);
            GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            _fill = (RectTransform)fill.transform;
            _fill.SetParent(_bar.transform, false);
            // The fill starts at the bar's left edge, and Update moves only anchorMax.x, so the
            // fill's width becomes the level fraction of the bar's width.
            _fill.anchorMin = Vector2.zero; _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            fill.GetComponent<Image>().color = Theme.Gold;
            _level = gui.CreateText("", _bar.transform, top, top, new Vector2(0f, -14f), gui.AveriaSerifBold,
                13, Theme.Text, true, Color.black, 200f, 18f, false).GetComponent<Text>();
            _level.alignment = TextAnchor.MiddleCenter;
            return true;
        }

        static GameObject Box(string name, Vector2 anchor, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            // Anchor and pivot share one point, so the anchoredPosition from the settings is
            // measured from that corner or edge of the screen.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Not a raycast target, so clicks pass through to whatever lies beneath.
            image.raycastTarget = false;
            return go;
        }

        void Update()
        {
            if (!Built()) return;
            bool playing = Player.m_localPlayer != null && Wallet.Ready;
            bool show = playing && (EinherjarConfig.HudAlwaysVisible.Value || InventoryGui.IsVisible()
                || EchoShop.IsOpen || Time.time - _changedAt < ShowSeconds);
            _panel.SetActive(show);
            if (show)
            {
                ((RectTransform)_panel.transform).anchoredPosition = EinherjarConfig.HudPosition.Value;
                _echoes.text = $"{Wallet.State.Echoes:N0}  <size=13><color={Theme.DimHex}>ECHOES</color></size>";
            }

            // The bar shows only while the XP system answers.
            bool bar = playing && EinherjarConfig.CompactXpBar.Value && Plugin.Xp != null && Plugin.Xp.Available;
            _bar.SetActive(bar);
            if (!bar) return;
            float scale = EinherjarConfig.XpBarScale.Value;
            RectTransform rt = (RectTransform)_bar.transform;
            rt.anchoredPosition = EinherjarConfig.XpBarPosition.Value;
            // The base size is multiplied by the setting, so a scale of 1.5 gives 540 by 9.
            rt.sizeDelta = new Vector2(BarWidth, BarHeight) * scale;
            _bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, EinherjarConfig.XpBarBackgroundAlpha.Value);
            long need = Plugin.Xp.NeedExp;
            // The fill is ExpInLevel over NeedExp, clamped to 0..1, so 150 of 600 fills a quarter.
            // A need of zero or less shows an empty bar instead of dividing by zero.
            _fill.anchorMax = new Vector2(need > 0 ? Mathf.Clamp01((float)Plugin.Xp.ExpInLevel / need) : 0f, 1f);
            _level.text = $"Lv {Plugin.Xp.Level}  {Plugin.Xp.ExpInLevel:N0} / {need:N0}";
        }
    }
}
