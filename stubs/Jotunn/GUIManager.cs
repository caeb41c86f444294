// Stand-in for Jotunn's GUIManager: the front canvas custom UI hangs off, the game's fonts, and
// helpers that build plain UI objects (text, buttons, input fields, wood panels) placed by
// RectTransform anchors, position and size.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>A screen canvas drawn over the game's own GUI; made when a world loads.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public Font Norse { get; } = new Font { name = "Norse" };
        public Font NorseBold { get; } = new Font { name = "Norsebold" };

        internal static void MakeFront()
        {
            if (CustomGUIFront == null) CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
        }

        /// <summary>The host has no mouse or keyboard input of its own to hold back.</summary>
        public static void BlockInput(bool block)
        {
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text t = go.GetComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            if (outline)
            {
                Outline o = go.AddComponent<Outline>();
                o.effectColor = outlineColor;
                o.effectDistance = new Vector2(1f, -1f);
            }
            return go;
        }

        /// <summary>An Image with a Button, and a "Text" child filling it that holds the label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white,
                true, Color.black, 0f, 0f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>An Image with an InputField, a "Placeholder" text child and an empty "Text" child.</summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "text...",
            int fontSize = 20, float width = 0f, float height = 0f)
        {
            GameObject go = Make("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize,
                new Color(1f, 1f, 1f, 0.5f), false, Color.black, 0f, 0f, false).name = "Placeholder";
            CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize,
                Color.white, false, Color.black, 0f, 0f, false);
            return go;
        }

        /// <summary>An Image panel; nothing here drags, so draggable changes nothing.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
            => Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
