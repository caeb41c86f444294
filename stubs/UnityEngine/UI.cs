// Stand-in for Unity's UI: RectTransform (real anchor/pivot/offset math), Canvas, CanvasGroup,
// UnityEvent, the EventSystem, the uGUI components (Graphic, Image, Text, Selectable, Button,
// InputField, Outline, CanvasScaler) and TextMeshPro's TMP_Text. Nothing is drawn and no pointer
// exists: the host clicks a button with onClick.Invoke().
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>Its localPosition follows from anchoredPosition, the anchors and pivot, and the
    /// parent's rect, as in Unity.</summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);

        internal RectTransform() { }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }

        public Rect rect
        {
            get
            {
                float w = m_sizeDelta.x, h = m_sizeDelta.y;
                if (m_parent is RectTransform p)
                {
                    Rect pr = p.rect;
                    w += (m_anchorMax.x - m_anchorMin.x) * pr.width;
                    h += (m_anchorMax.y - m_anchorMin.y) * pr.height;
                }
                return new Rect(-m_pivot.x * w, -m_pivot.y * h, w, h);
            }
        }

        /// <summary>Where anchoredPosition (0, 0) puts the pivot in the parent's space.</summary>
        private Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform p)) return Vector2.zero;
            Rect pr = p.rect;
            return new Vector2(pr.x + Mathf.Lerp(m_anchorMin.x, m_anchorMax.x, m_pivot.x) * pr.width,
                               pr.y + Mathf.Lerp(m_anchorMin.y, m_anchorMax.y, m_pivot.y) * pr.height);
        }

        public override Vector3 localPosition
        {
            get { Vector2 r = AnchorReference(); return new Vector3(r.x + m_anchoredPosition.x, r.y + m_anchoredPosition.y, m_localPosition.z); }
            set { Vector2 r = AnchorReference(); m_anchoredPosition = new Vector2(value.x - r.x, value.y - r.y); m_localPosition = value; }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(m_anchoredPosition.x - m_sizeDelta.x * m_pivot.x, m_anchoredPosition.y - m_sizeDelta.y * m_pivot.y);
            set
            {
                Vector2 o = offsetMin, d = new Vector2(value.x - o.x, value.y - o.y);
                m_sizeDelta = new Vector2(m_sizeDelta.x - d.x, m_sizeDelta.y - d.y);
                m_anchoredPosition = new Vector2(m_anchoredPosition.x + d.x * (1f - m_pivot.x), m_anchoredPosition.y + d.y * (1f - m_pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_anchoredPosition.x + m_sizeDelta.x * (1f - m_pivot.x), m_anchoredPosition.y + m_sizeDelta.y * (1f - m_pivot.y));
            set
            {
                Vector2 o = offsetMax, d = new Vector2(value.x - o.x, value.y - o.y);
                m_sizeDelta = new Vector2(m_sizeDelta.x + d.x, m_sizeDelta.y + d.y);
                m_anchoredPosition = new Vector2(m_anchoredPosition.x + d.x * m_pivot.x, m_anchoredPosition.y + d.y * m_pivot.y);
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        internal override bool NeedsRect => true;
        public RenderMode renderMode { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Runtime listeners. Nothing here is made in an editor, so an event has no persistent
    /// calls, and Instantiate gives the clone a fresh event, as Unity drops runtime listeners.</summary>
    public abstract class UnityEventBase
    {
        private protected readonly List<Delegate> m_calls = new List<Delegate>();

        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        internal UnityEventBase Fresh() => (UnityEventBase)Activator.CreateInstance(GetType(), true);
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (Delegate d in m_calls.ToArray()) ((UnityAction)d)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (Delegate d in m_calls.ToArray()) ((UnityAction<T0>)d)(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The current one is the last enabled; it tracks the selected object.</summary>
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        // With no pointer or keyboard navigation, nothing is ever selected.
        public GameObject currentSelectedGameObject => null;
        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }
    }

    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        internal override bool NeedsRect => true;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        internal override bool NeedsRect => true;
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    /// <summary>Setting a new text raises onValueChanged; it is focused while it is the
    /// EventSystem's selected object.</summary>
    public class InputField : Selectable
    {
        public enum ContentType { Standard }
        public class OnChangeEvent : UnityEvent<string> { }
        private string m_text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        // Nothing is ever selected here, so no field has the focus.
        public bool isFocused => false;

        public string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (m_text == value) return;
                m_text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class CanvasScaler : MonoBehaviour
    {
        /// <summary>
        /// Only a RectTransform is ensured for this component. Unity's CanvasScaler also requires a
        /// Canvas, and Unity adds one when it is missing.
        /// </summary>
        internal override bool NeedsRect => true;
        public float dynamicPixelsPerUnit { get; set; } = 1f;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public bool enableAutoSizing { get; set; }
    }
}
