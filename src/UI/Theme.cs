/*
 * Shared palette and widget builders for the Echo Shop panels. Every builder goes through Place,
 * which pins anchors and pivot to the parent's top-left and treats y as a distance downward, so
 * callers lay out in top-down units. Labels and buttons come from Jotunn's GUIManager. Rows and
 * tabs carry HoverTint, which swaps their Image color on pointer enter and exit. ShopIcon decodes
 * an embedded PNG by reflection and caches the sprite once decoding succeeds.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Einherjar.UI
{
    /// <summary>Shared styling - colors, geometry and widget builders that
    /// keep the Echo Shop panels consistent.</summary>
    public static class Theme
    {
        public static readonly Color Gold  = new Color(1f, 0.82f, 0.45f);
        public static readonly Color Echo  = new Color(0.78f, 0.9f, 1f);
        public static readonly Color Text  = new Color(0.93f, 0.9f, 0.84f);
        public static readonly Color Dim   = new Color(0.6f, 0.56f, 0.5f);
        /// <summary>
        /// Hex strings are for rich-text color tags inside label text; the Color fields are for
        /// components.
        /// </summary>
        public const  string GoldHex = "#ffd173";

        public static readonly Color Red = new Color(1f, 0.35f, 0.3f);
        public static readonly Color Up  = new Color(0.62f, 0.86f, 1f);
        public const string UpHex  = "#9fdcff";
        public const string RedHex = "#ff5a4d";
        public const string DimHex = "#9a9080";
        public const string OrangeHex = "#ffb060";

        /// <summary>
        /// Panel fills. Ink is a dark backdrop at 86% opacity, and InkLight fills the selected tab.
        /// </summary>
        public static readonly Color Ink       = new Color(0.05f, 0.04f, 0.03f, 0.86f);
        public static readonly Color InkLight  = new Color(0.22f, 0.17f, 0.1f, 0.92f);
        /// <summary>
        /// Stripe tints odd rows with 3.5% white; Hover is Gold at 10% opacity.
        /// </summary>
        public static readonly Color Stripe    = new Color(1f, 1f, 1f, 0.035f);
        public static readonly Color Hover     = new Color(1f, 0.82f, 0.45f, 0.1f);
        public static readonly Color Line      = new Color(1f, 0.82f, 0.45f, 0.4f);
        /// <summary>
        /// LineSoft is a fainter Line, used for inset frames and softer separators.
        /// </summary>
        public static readonly Color LineSoft  = new Color(1f, 0.82f, 0.45f, 0.18f);
        public static readonly Color Clear     = new Color(0f, 0f, 0f, 0f);

        public const float Grid = 8f;
        /// <summary>
        /// Anchor and pivot point (0, 1), the top-left corner in Unity's UI space.
        /// </summary>
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);

        /// <summary>
        /// Anchors and pivot all go to the top-left, so (x, y) is measured from the parent's
        /// top-left corner. y is negated because Unity's y axis points up; y = 52 becomes an
        /// anchored position of (x, -52).
        /// </summary>
        public static RectTransform Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMax = rt.anchorMin = rt.pivot = TopLeft;
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        public static RectTransform Area(Transform parent, string name, float x, float y, float w, float h)
        {
            // A bare container with no Image, so it draws nothing and takes no clicks.
            RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // worldPositionStays is false, so the child takes local layout under the parent
            // instead of keeping a world position.
            rt.SetParent(parent, false);
            return Place(rt, x, y, w, h);
        }

        public static RectTransform Box(Transform parent, Color color, string name = "Box")
        {
            GameObject g = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            g.transform.SetParent(parent, false);
            g.GetComponent<UnityEngine.UI.Image>().color = color;
            return (RectTransform)g.transform;
        }

        public static RectTransform Inset(Transform parent, string name, float x, float y, float w, float h)
        {
            // Dark Ink panel with a LineSoft frame, used for boxed areas such as the message
            // preview.
            RectTransform rt = Place(Box(parent, Ink, name), x, y, w, h);
            Frame(rt, LineSoft);
            return rt;
        }

        /// <summary>
        /// Adds four 1-unit Image strips, each stretched along one side of rt.
        /// </summary>
        public static void Frame(RectTransform rt, Color color)
        {
            Edge(rt, color, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 1f));  // top
            Edge(rt, color, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f));  // bottom
            Edge(rt, color, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f));  // left
            Edge(rt, color, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0f));  // right
        }

        /// <summary>
        /// Anchors min and max stretch the strip along one side. size adds one unit across that
        /// side and nothing along it. The pivot at the min corner keeps the strip inside the rect,
        /// and raycasts are off so edges never block clicks.
        /// </summary>
        private static void Edge(RectTransform parent, Color color, Vector2 min, Vector2 max, Vector2 size)
        {
            RectTransform e = Box(parent, color, "Edge");
            e.anchorMin = min; e.anchorMax = max;
            e.pivot = new Vector2(min.x, min.y);
            e.anchoredPosition = Vector2.zero;
            e.sizeDelta = size;
            e.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
        }

        /// <summary>
        /// A 1-unit-tall strip that defaults to Line and does not catch pointer events.
        /// </summary>
        public static void Hairline(Transform parent, float x, float y, float w, Color? color = null) =>
            Place(Box(parent, color ?? Line, "Hairline"), x, y, w, 1f)
                .GetComponent<UnityEngine.UI.Image>().raycastTarget = false;

        public static Text Label(Transform parent, string text, float x, float y, float w, float h,
                                 int size, Color color, TextAnchor align = TextAnchor.MiddleLeft,
                                 bool heading = false)
        {
            GUIManager gui = GUIManager.Instance;
            // The true and the 85% black color give the text an outline; the final false skips a
            // content size fitter.
            GameObject t = gui.CreateText(text, parent, TopLeft, TopLeft, Vector2.zero,
                heading ? gui.NorseBold : gui.AveriaSerifBold, size, color,
                true, new Color(0f, 0f, 0f, 0.85f), w, h, false);
            // Placed again so the label follows the top-left convention at the requested offset.
            Place((RectTransform)t.transform, x, y, w, h);
            Text lab = t.GetComponent<Text>();
            lab.alignment = align;
            lab.supportRichText = true;
            // Labels ignore the pointer, so rows and buttons underneath still get hover and
            // clicks.
            lab.raycastTarget = false;
            lab.resizeTextForBestFit = true;
            lab.resizeTextMaxSize = size;
            // Best fit shrinks long text down to five below size, but never below 10. Size 14
            // ranges over 10 to 14, and size 20 over 15 to 20.
            lab.resizeTextMinSize = Math.Max(10, size - 5);
            return lab;
        }

        /// <summary>Upper-cases once, here. Heading casing is part of the theme,
        /// so callers pass title case and this owns the shouting.</summary>
        public static void Heading(Transform parent, string text, float y, float width)
        {
            Label(parent, text.ToUpperInvariant(), 16f, y, width - 32f, 26f, 19, Gold, TextAnchor.MiddleLeft, true);
            Hairline(parent, 16f, y + 30f, width - 32f);
        }

        public static Button Btn(Transform parent, string text, float x, float y, float w, float h,
                                 bool enabled, Action onClick)
        {
            GameObject b = GUIManager.Instance.CreateButton(text, parent, TopLeft, TopLeft, Vector2.zero, w, h);
            Place((RectTransform)b.transform, x, y, w, h);
            Button btn = b.GetComponent<Button>();
            btn.interactable = enabled;
            // Disabled buttons also grey their text, including inactive children.
            if (!enabled)
                foreach (Text t in b.GetComponentsInChildren<Text>(true)) t.color = Dim;
            // onClick may be null, giving a button that does nothing.
            if (onClick != null) btn.onClick.AddListener(() => onClick());
            return btn;
        }

        public static RectTransform Row(Transform parent, int index, float x, float y, float w, float h)
        {
            // Odd rows get the stripe, even rows a nearly invisible fill. HoverTint restores
            // whichever color the row started with.
            Color c = index % 2 == 1 ? Stripe : new Color(1f, 1f, 1f, 0.001f);
            RectTransform rt = Place(Box(parent, c, "Row"), x, y, w, h);
            HoverTint hover = rt.gameObject.AddComponent<HoverTint>();
            hover.Normal = c; hover.Over = Hover;
            return rt;
        }

        public static Button Tab(Transform parent, string text, float x, float y, float w, float h,
                                 bool selected, bool barBelow, int size, Action onClick)
        {
            // A selected tab gets the InkLight fill and a gold bar: 2 units along the bottom when
            // barBelow is set, otherwise 3 units down the left side.
            RectTransform rt = Place(Box(parent, selected ? InkLight : new Color(1f, 1f, 1f, 0.001f), "Tab"),
                                     x, y, w, h);
            HoverTint hover = rt.gameObject.AddComponent<HoverTint>();
            hover.Normal = rt.GetComponent<UnityEngine.UI.Image>().color;
            // A selected tab hovers to its own fill color, so hovering shows no change.
            hover.Over = selected ? InkLight : Hover;
            if (selected)
            {
                RectTransform bar = Box(rt, Gold, "Bar");
                if (barBelow)
                    Place(bar, 0f, h - 2f, w, 2f);
                else
                    Place(bar, 0f, 0f, 3f, h);
                bar.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
            }
            Label(rt, text, barBelow ? 2f : 18f, 0f, barBelow ? w - 4f : w - 22f, h, size,
                  selected ? Gold : Text, barBelow ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft, true);
            // The tab's own Image is the target graphic, with no transition and no keyboard
            // navigation, so only HoverTint changes its color.
            Button btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = rt.GetComponent<UnityEngine.UI.Image>();
            btn.transition = Selectable.Transition.None;
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            btn.onClick.AddListener(() => onClick());
            return btn;
        }

        /// <summary>Places and sizes the given icon.</summary>
        public static UnityEngine.UI.Image Icon(Transform parent, Sprite sprite, float x, float y, float size)
        {
            UnityEngine.UI.Image img = Place(Box(parent, Color.white, "Icon"), x, y, size, size)
                .GetComponent<UnityEngine.UI.Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.enabled = sprite != null;
            return img;
        }

        /// <summary>Echo Shop header icon.</summary>
        public static Sprite EchoSprite =>
            ObjectDB.instance?.GetItemPrefab("Wisp")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

        private static Sprite _shopIcon;

        /// <summary>
        /// Einherjar's own header art, decoded once from the embedded
        /// Assets/shop_icon.png. Null if the resource or the decoder is
        /// unavailable.
        /// </summary>
        public static Sprite ShopIcon
        {
            get
            {
                // Unity object truth test: a destroyed cached sprite counts as false, so it is
                // decoded again.
                if (_shopIcon) return _shopIcon;
                using (System.IO.Stream s = typeof(Theme).Assembly.GetManifestResourceStream("Einherjar.Assets.shop_icon.png"))
                {
                    if (s == null) return null;
                    // Reads the whole resource into a buffer sized from the stream length.
                    byte[] bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    // 2x2 placeholder texture, resized by LoadImage to the decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage is found by reflection, so no compile-time reference to the image
                    // conversion module is needed. If the method is missing or decoding fails,
                    // null is returned and nothing is cached, so the next read tries again.
                    System.Reflection.MethodInfo load = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                        ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, bytes })) return null;
                    tex.filterMode = FilterMode.Bilinear;
                    // The sprite covers the whole texture, with a centred pivot and 100 pixels per
                    // unit.
                    _shopIcon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(.5f, .5f), 100f);
                    _shopIcon.name = "EinherjarShopIcon";
                    return _shopIcon;
                }
            }
        }

        /// <summary>Rich-text gold wrapper.</summary>
        public static string Gilded(string s) => $"<color={GoldHex}>{s}</color>";

        /// <summary>
        /// Gold hover tint. Add it and set Normal and Over; pointer enter shows
        /// Over and pointer exit puts Normal back on the Image.
        /// </summary>
        public class HoverTint : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
                                 UnityEngine.EventSystems.IPointerExitHandler
        {
            /// <summary>
            /// Both colors are applied to an Image on the same GameObject, so HoverTint needs one
            /// present there.
            /// </summary>
            public Color Normal, Over;
            public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) =>
                GetComponent<UnityEngine.UI.Image>().color = Over;
            public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) =>
                GetComponent<UnityEngine.UI.Image>().color = Normal;
        }
    }
}
