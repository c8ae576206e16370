// Stands in for part of Unity's UnityEngine assembly and its UI package: Canvas, the uGUI components, UnityEvent,
// the EventSystem and Scene. Nothing is laid out or drawn; EngineLoop.Screen prints the texts and buttons a canvas shows,
// and EngineLoop.Click presses a button by its text.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        // The active, enabled buttons under an enabled canvas, but for those already handed to Destroy.
        internal static IEnumerable<Button> Buttons() =>
            Alive<Button>(false).Where(b => b.isActiveAndEnabled && b.interactable && b.GetComponentInParent<Canvas>() is { enabled: true }
                && !EngineLoop.Doomed.Any(d => d.Obj == b || d.Obj is GameObject g && b.transform.IsChildOf(g.transform)));

        // A button's text is that of the first active Text on it or below it.
        internal static string LabelOf(Button b) => b.GetComponentInChildren<Text>()?.text ?? "";

        // What the canvases show, depth first from each root object: "[label]" for a button, then each other text. As in
        // Unity, what was handed to Destroy is gone before the frame is drawn.
        internal static IEnumerable<string> Shown()
        {
            var lines = new List<string>();
            var labels = new HashSet<Text>();
            foreach (var root in Alive<GameObject>(false).Where(g => g.transform._parent is null))
                foreach (var go in root.Tree(false))
                {
                    if (!(go.GetComponentInParent<Canvas>() is { enabled: true })
                        || EngineLoop.Doomed.Any(d => d.At <= Time.time && d.Obj is GameObject g && go.transform.IsChildOf(g.transform))) continue;
                    if (go.GetComponent<Button>() is { isActiveAndEnabled: true } b)
                    {
                        lines.Add("[" + LabelOf(b) + "]");
                        if (b.GetComponentInChildren<Text>() is { } label) labels.Add(label);
                    }
                    if (go.GetComponent<Text>() is { enabled: true } t && !labels.Contains(t) && !string.IsNullOrEmpty(t.text)) lines.Add(t.text);
                }
            return lines;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) => _calls.Add(call);

        public void Invoke()
        {
            foreach (var call in _calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable()
        {
            if (current == null) current = this;
        }

        /// <summary>
        /// Disabling the current system sets current to null in this stub, even when another
        /// EventSystem is still enabled; Unity instead makes current the next enabled EventSystem,
        /// if one is left.
        /// </summary>
        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This stub's Scene is an empty struct with no name, handle, validity check or root objects,
    /// unlike Unity's Scene, which carries and exposes these.
    /// </summary>
    public struct Scene { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    public class ScrollRect : UIBehaviour
    {
        public bool horizontal { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
    }

    public class RectMask2D : UIBehaviour { }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredHeight { get; set; } = -1f;
    }
}
