/*
 * Shows a tank's action menu as a screen-space overlay that is built on the first Show and kept
 * across scene loads. Show stores a title plus two callbacks, one for the status text and one for
 * the list of actions. Refresh calls them at most every quarter second of unscaled time and
 * rebuilds the buttons only when labels or enabled flags change. While the menu is open, Update
 * keeps the cursor free and closes on Escape. Close hands the cursor state saved at opening to
 * GameHooks.ReleaseCursor, and Awake registers the open state with ModUi as a blocker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// The menu that opens at a tank: a screen over the game with big buttons.
    ///
    /// While it is open the mouse is released so the buttons can be clicked, and
    /// the previous cursor state is restored when it closes.
    /// </summary>
    public sealed class TankMenu : MonoBehaviour
    {
        /// <summary>One clickable action. Label describes what clicking will do.</summary>
        public sealed class Item
        {
            public string Label;
            public Action OnClick;
            /// <summary>
            /// Disabled items are drawn greyed out and get no Button, so they cannot be clicked.
            /// </summary>
            public bool Enabled = true;
        }

        private static readonly Color PanelColor = new Color(0.07f, 0.09f, 0.12f, 0.97f);
        private static readonly Color ButtonColor = new Color(0.16f, 0.19f, 0.24f);
        private static readonly Color DisabledColor = new Color(0.11f, 0.12f, 0.14f);

        private Font _font;
        private GameObject _root, _panel;
        private Text _title, _status, _message;
        private RectTransform _buttons;

        private Func<string> _statusText;
        private Func<List<Item>> _items;
        /// <summary>
        /// Labels and enabled flags of the buttons on screen; null forces the next Refresh to
        /// rebuild them.
        /// </summary>
        private string _lastItemsKey;
        private float _nextRefresh;
        /// <summary>
        /// Cursor lock and visibility from just before the menu opened, restored on Close.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        public bool Open => _panel != null && _panel.activeSelf;

        private void Awake()
        {
            ModUi.AddBlocker(() => Open);
        }

        public void Show(string title, Func<string> status, Func<List<Item>> items)
        {
            if (_root == null) Build();
            _title.text = title;
            _statusText = status;
            _items = items;
            _message.text = "";
            // A new item provider may return the same labels with different actions, so the key is
            // cleared to force a rebuild even when the labels match.
            _lastItemsKey = null;

            // The cursor state is saved only on the step from closed to open. Calling Show again
            // while open would otherwise save the freed cursor and restore that on Close.
            if (!Open)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _panel.SetActive(true);
            }
            Refresh();
        }

        public void Close()
        {
            // Returning early keeps a second Close from restoring the cursor again.
            if (!Open) return;
            _panel.SetActive(false);
            GameHooks.ReleaseCursor(_prevLock, _prevVisible);
        }

        public void Say(string message, bool error = false)
        {
            // Before the first Show has built the UI there is nowhere to show a message, so it is
            // dropped.
            if (_message == null) return;
            _message.text = message ?? "";
            _message.color = error ? new Color(1f, 0.5f, 0.45f) : new Color(0.6f, 0.9f, 0.65f);
        }

        private void Update()
        {
            if (!Open) return;
            // Set every frame while open, so anything that locks or hides the cursor in between is
            // overridden on the next frame.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (Keys.Down(KeyCode.Escape)) { Close(); return; }

            // Re-read the status a few times a second, so the numbers stop being a
            // snapshot from when the menu opened. The buttons only rebuild when the
            // set of actions changes.
            if (Time.unscaledTime >= _nextRefresh) Refresh();
        }

        public void Refresh()
        {
            if (!Open) return;
            _nextRefresh = Time.unscaledTime + 0.25f;

            // A throwing status callback shows its message in place of the status instead of
            // breaking the menu.
            try { _status.text = _statusText?.Invoke() ?? ""; }
            catch (Exception e) { _status.text = "(status unavailable: " + e.Message + ")"; }

            List<Item> items;
            // A throwing items callback leaves an empty list, so the menu still offers Close and
            // reports the error in the message line.
            try { items = _items?.Invoke() ?? new List<Item>(); }
            catch (Exception e) { items = new List<Item>(); Say("menu error: " + e.Message, true); }

            items.Add(new Item { Label = "Close", OnClick = Close });

            // Only labels and enabled flags form the key. An enabled Feed, a disabled Sell and the
            // added Close give "Feed+|Sell-|Close+", so changing only an OnClick does not rebuild
            // the buttons.
            string key = string.Join("|", items.ConvertAll(i => i.Label + (i.Enabled ? "+" : "-")));
            if (key == _lastItemsKey) return;
            _lastItemsKey = key;

            for (int i = _buttons.childCount - 1; i >= 0; i--)
                Destroy(_buttons.GetChild(i).gameObject);

            foreach (var item in items) AddButton(item);
        }

        private void AddButton(Item item)
        {
            var go = new GameObject(item.Label, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(_buttons, false);
            go.GetComponent<Image>().color = item.Enabled ? ButtonColor : DisabledColor;
            go.GetComponent<LayoutElement>().preferredHeight = 54f;

            var label = Label(go.transform, item.Label, 22, TextAnchor.MiddleCenter);
            Fill(label.rectTransform, 0f, 0f, 1f, 1f);
            label.color = item.Enabled ? Color.white : new Color(0.5f, 0.5f, 0.5f);

            if (!item.Enabled) return;

            var click = item.OnClick;
            go.AddComponent<Button>().onClick.AddListener(() =>
            {
                // An exception from the action is shown in the message line and logged, and the
                // menu stays usable.
                try { click?.Invoke(); } catch (Exception e) { Say("error: " + e.Message, true); Plugin.Log.LogError("tank menu: " + e); }
                _lastItemsKey = null;   // rebuild: the set of actions may have changed
                // After a Close action the menu is no longer open, so this Refresh does nothing.
                Refresh();
            });
        }

        private void Build()
        {
            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            _root = new GameObject("DorlaLix Tank Menu",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // The canvas survives scene loads, so one build serves every later Show.
            DontDestroyOnLoad(_root);

            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30001;

            var scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes are given in pixels of a 1920×1080 reference and scaled by a mix of the width
            // and height ratios, so the fixed cell sizes below keep their share of the screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            var panelGo = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            var panel = panelGo.GetComponent<RectTransform>();
            panel.SetParent(_root.transform, false);
            panelGo.GetComponent<Image>().color = PanelColor;
            // Anchors are fractions of the parent: the panel takes the middle half of the screen
            // width and 84% of its height.
            Fill(panel, 0.25f, 0.08f, 0.75f, 0.92f);
            _panel = panelGo;

            _title = Label(panel, "", 34, TextAnchor.MiddleCenter, FontStyle.Bold);
            Fill(_title.rectTransform, 0.04f, 0.9f, 0.96f, 0.98f);

            _status = Label(panel, "", 22, TextAnchor.UpperLeft);
            Fill(_status.rectTransform, 0.06f, 0.6f, 0.94f, 0.89f);

            var grid = new GameObject("Buttons", typeof(RectTransform), typeof(GridLayoutGroup));
            _buttons = grid.GetComponent<RectTransform>();
            _buttons.SetParent(panel, false);
            Fill(_buttons, 0.04f, 0.1f, 0.96f, 0.6f);

            var layout = grid.GetComponent<GridLayoutGroup>();
            // Button area width in reference pixels: the panel is half of the
            // 1920-wide reference screen and the button area 92% of that. Subtract
            // the spacing so two columns exactly fill the row.
            float panelWidth = 1920f * 0.5f * 0.92f;
            layout.spacing = new Vector2(8f, 8f);
            // With 883.2 reference pixels available, each cell is (883.2 − 8) / 2 = 437.6 wide,
            // two per row.
            layout.cellSize = new Vector2((panelWidth - 8f) / 2f, 50f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 2;
            layout.childAlignment = TextAnchor.UpperCenter;

            _message = Label(panel, "", 20, TextAnchor.MiddleCenter);
            Fill(_message.rectTransform, 0.04f, 0.02f, 0.96f, 0.09f);

            // The panel starts hidden, so Open stays false until Show activates it.
            _panel.SetActive(false);
        }

        private Text Label(Transform parent, string text, int size, TextAnchor anchor, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            var t = go.GetComponent<Text>();
            t.rectTransform.SetParent(parent, false);
            t.font = _font;
            t.fontSize = size;
            t.alignment = anchor;
            t.fontStyle = style;
            t.color = Color.white;
            t.supportRichText = true;
            t.raycastTarget = false;   // let clicks fall through to the buttons
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.text = text;
            return t;
        }

        private static void Fill(RectTransform rt, float x0, float y0, float x1, float y1)
        {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            // Zero offsets make the rect match its anchor box exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}
