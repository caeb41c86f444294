/*
 * Shows one full-width text bar in the middle of the screen that fades in, holds and fades out.
 * Attach must run first; until then Show and the death-message patch do nothing. Show stores the
 * fade-out length and calls Play, which builds the bar on first use, sets text and colour and
 * restarts the clock. Each frame, Update derives alpha and text scale from the time since that
 * restart. Hide ends the hold early, so the fade-out begins at once. A Harmony prefix drops the
 * game's own "You died" message while banners are enabled.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace Einherjar.UI
{
    /// The centre banner for deaths, escapes and level-ups (a CanvasGroup alpha
    /// drives show/fade; Update returns at once while idle).
    public class Banner : MonoBehaviour
    {
        public static readonly Color Death = new Color(0.72f, 0.08f, 0.06f);
        public static readonly Color Gold = Theme.Gold;
        public static readonly Color Echo = Theme.Echo;

        const float FadeIn = 0.8f, Grow = 0.08f;

        static Banner _instance;

        GameObject _root;
        CanvasGroup _group;
        Text _text;
        /// <summary>
        /// _start begins far in the past so no stale age looks recent; _hold is the hold time after
        /// the fade-in, and a negative value means the banner stays until hidden.
        /// </summary>
        float _start = -100f, _hold, _fadeOut = 1.4f;

        public static void Attach()
        {
            GameObject host = new GameObject("EinherjarBanner");
            host.transform.SetParent(Plugin.Instance.transform);
            _instance = host.AddComponent<Banner>();
        }

        /// hold < 0 = persistent: stays until Hide().
        /// fadeOut: seconds of the fade-out.
        public static void Show(string text, Color color, float hold = 2.5f, float fadeOut = 1.4f)
        {
            if (_instance == null || !EinherjarConfig.Banners.Value) return;
            // Clamping to 0.1 s keeps the fade-out division in Update away from zero.
            _instance._fadeOut = Mathf.Max(0.1f, fadeOut);
            _instance.Play(text, color, hold);
        }

        public static void Hide()
        {
            Banner b = _instance;
            if (b == null || b._root == null || !b._root.activeSelf) return;
            // Age is measured from the end of the fade-in. If the banner is persistent or still
            // holding, the hold is cut to that age. For example, with hold 2.5 and Hide called 1.8
            // s after Show, age is 1.0, so hold becomes 1.0 and the fade-out starts now.
            float age = Time.time - b._start - FadeIn;
            b._hold = Mathf.Max(0f, b._hold < 0f || age < b._hold ? age : b._hold);
        }

        void Play(string text, Color color, float hold)
        {
            // If the GUI is not up yet, the call is dropped rather than queued.
            if (!Built()) return;
            _text.text = text; _text.color = color;
            _hold = hold; _start = Time.time;
            _group.alpha = 0f; _root.SetActive(true);
        }

        // Built on first use: Jotunn's canvases exist once the GUI is up.
        bool Built()
        {
            if (_root != null) return true;
            GUIManager gui = GUIManager.Instance;
            // Returns false without building anything, so a later Show tries again.
            if (GUIManager.CustomGUIFront == null || gui?.AveriaSerifBold == null) return false;

            _root = new GameObject("EinherjarBanner", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            RectTransform rt = (RectTransform)_root.transform;
            rt.SetParent(GUIManager.CustomGUIFront.transform, false);
            rt.anchorMin = new Vector2(0f, 0.5f);   // full width, middle height of screen
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, -70f);
            rt.sizeDelta = new Vector2(0f, 150f);
            Image bar = _root.GetComponent<Image>();
            bar.color = new Color(0f, 0f, 0f, 0.62f);
            // Both the bar and the group ignore raycasts, so the banner never swallows clicks.
            bar.raycastTarget = false;
            _group = _root.GetComponent<CanvasGroup>();
            _group.blocksRaycasts = false; _group.interactable = false;

            Vector2 mid = new Vector2(0.5f, 0.5f);
            _text = gui.CreateText("", rt, mid, mid, Vector2.zero, gui.AveriaSerifBold,
                72, Gold, true, Color.black, 1600f, 140f, false).GetComponent<Text>();
            _text.alignment = TextAnchor.MiddleCenter;
            _text.raycastTarget = false;
            _root.SetActive(false);
            return true;
        }

        void Update()
        {
            if (_root == null || !_root.activeSelf) return;
            float age = Time.time - _start;
            // After 12 s, a persistent banner hides itself, which starts its normal fade-out.
            if (_hold < 0f && age > 12f) Hide(); // persistent banners cannot orphan
            // Alpha rises linearly over FadeIn, stays at 1 through the hold, then falls linearly
            // over _fadeOut.
            float a = age < FadeIn ? age / FadeIn
                : (_hold < 0f || age < FadeIn + _hold ? 1f : 1f - (age - FadeIn - _hold) / _fadeOut);
            // The age > FadeIn check stops the first frame, where alpha is 0, from closing the
            // banner at once.
            if (a <= 0f && age > FadeIn) { _root.SetActive(false); return; }
            _group.alpha = Mathf.Clamp01(a);
            // The text grows by up to 8% over the banner's life; a persistent banner, which has no
            // set end, uses 8 s.
            float life = _hold < 0f ? 8f : FadeIn + _hold + _fadeOut;
            _text.transform.localScale = Vector3.one * (1f + Grow * Mathf.Clamp01(age / life));
        }

        // --- Valheim death message interception (conditional prefix) ---

        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
        static class HideVanillaDeathMessage
        {
            // Prefix skip on ShowMessage string
            // Only applies when the central showcase banner is enabled
            static bool Prefix(string text)
            {
                // Returning true lets the original ShowMessage run; returning false skips it.
                if (_instance == null || !EinherjarConfig.Banners.Value || string.IsNullOrEmpty(text)) return true;
                if (text.StartsWith("$msg_youdied")) return false; // Localization key -> "You died"
                // Text is localized before the compare, so resolved forms of "You died", with a
                // trailing "!" or "." and any case, are also hidden.
                string resolved = Localization.instance != null ? Localization.instance.Localize(text) : text;
                return !string.Equals(resolved.Trim().TrimEnd('!', '.'), "You died",
                    System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
