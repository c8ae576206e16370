/*
 * Builds and runs a journal browser made in code with uGUI. It lists every fish definition from
 * the sprite cache and marks each one caught or uncaught from the journal service's entries.
 * Update polls the toggle key, Escape and the native-journal check every frame; it closes the
 * panel when the check refuses it, and shows a timed OnGUI hint when a key press is refused.
 * SetOpen builds the canvas lazily, reloads the journal for the current account, and saves and
 * restores the cursor only when no native hook exists. Refresh rebuilds the pool bars and the
 * grid, then ShowDetail rewrites the pane for the selected fish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DorlaLix.Core;
using DorlaLix.Data;

namespace DorlaLix.Runtime {
    // The journal's own UI, built in code: a fish browser with per-pool completion bars and a
    // detail pane.
    //
    // Lives on its own DontDestroyOnLoad Canvas so it survives scene changes.
    public sealed class JournalUI : MonoBehaviour {
        /// <summary>
        /// Also baked into the Close and Opener button labels when Build runs, so a later change
        /// leaves those labels showing the old key.
        /// </summary>
        public KeyCode ToggleKey = KeyCode.J;

        private SpriteCache  _cache;   // fish sprites and definitions
        private JournalService _journal;

        private Font _font;
        private GameObject   _root;          // canvas
        private GameObject   _panel;         // the browser
        private GameObject   _opener;        // the small "Journal" button
        private float _hintUntil;            // the toggle key was refused here; show the hint until this time
        private bool         _managedCursor; // we released the cursor ourselves (no native journal hook)
        private GUIStyle     _hintStyle;

        // Browser state.
        private Transform _grid;
        private Text _header;
        private Text _detail;
        private RawImage _detailIcon;
        /// <summary>
        /// One entry per filter tab, in tab order; a null Pool is the "All" tab. Refresh widens
        /// each Image by setting its anchorMax.x to the caught fraction.
        /// </summary>
        private readonly List<(WfPool? Pool, Image Bar, Text Count)>        _bars = new();
        /// <summary>
        /// Null shows every pool. The tab buttons set it, and Refresh compares it with each bar's
        /// Pool to highlight the active count.
        /// </summary>
        private WfPool? _filter;
        /// <summary>
        /// Kept across Refresh calls, so the pane keeps the last clicked fish even when the filter
        /// hides its cell.
        /// </summary>
        private FishDef _selected;

        // What SetOpen(true) found locked, restored on close so the panel doesn't fight a game that
        // was already managing its own cursor.
        private CursorLockMode _prevLock;
        private bool           _prevVisible;

        /// <summary>
        /// Gold marks completed pools, caught ultra-rare names and the opener label; Accent marks
        /// unfinished bars and the active count.
        /// </summary>
        private static readonly Color Panel  = new(0.07f, 0.09f, 0.12f, 1f);
        private static readonly Color Cell   = new(0.16f, 0.19f, 0.24f, 1f);
        private static readonly Color Accent = new(0.55f, 0.78f, 1f, 1f);
        private static readonly Color Gold   = new(0.9f, 0.71f, 0.13f, 1f);

        /// <summary>
        /// False until Build has made the panel, so Update and SetOpen treat an unbuilt UI as
        /// closed.
        /// </summary>
        public bool Open => _panel != null && _panel.activeSelf;

        public void Init(SpriteCache cache, JournalService journal) {
            // Registers a condition that holds only while the panel is open and this class has
            // released the cursor itself.
            ModUi.AddBlocker(() => Open && _managedCursor);
            _cache   = cache;
            _journal = journal;
            // Changes that arrive while the panel is closed are skipped; SetOpen calls Refresh on
            // the next open anyway.
            _journal.Changed += () => { if (Open) Refresh(); };
        }

        // With a native-journal hook present the game manages the cursor and the opener button is shown.
        private static bool Gated => GameHooks.NativeJournalOpen != null;

        // Read fresh on every call. If the check throws it is dropped and the panel opens anywhere.
        private static bool Allowed() {
            // A local copy keeps the null test and the call on the same delegate.
            var check = GameHooks.NativeJournalOpen;
            if (check == null) return true;
            try { return check(); }
            catch (Exception ex) {
                // Clearing the hook also makes Gated false, so from now on the opener stays hidden
                // and SetOpen manages the cursor itself.
                GameHooks.NativeJournalOpen = null;
                Plugin.Log.LogWarning("journal: native journal check failed, the panel now opens anywhere: " + ex.Message);
                return true;
            }
        }

        private void Update() {
            // Evaluated once and reused below. An open panel that is no longer allowed is closed
            // before key handling, so a key press in that frame can only raise the hint.
            var allowed = Allowed();
            if (Open && !allowed) SetOpen(false);
            // The key is ignored while the plugin console is open; a missing console counts as
            // closed.
            if (Keys.Down(ToggleKey) && !(Plugin.Instance.Console?.Open ?? false)) {
                if (Open) SetOpen(false);
                else if (allowed) SetOpen(true);
                else _hintUntil = Time.unscaledTime + 3f;  // say why nothing opened rather than looking broken
            }
            if (Open && Keys.Down(KeyCode.Escape)) SetOpen(false);
            // Re-applied every frame, so anything that relocks or hides the cursor while the panel
            // is open is undone on the next frame.
            if (Open && _managedCursor) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // The opener shows only with a native hook, where it is allowed, while the panel is
            // closed and the cache is loaded. The first time this holds, the canvas is built; a
            // failed build leaves _root null, so TryBuild runs again on later frames.
            bool show = Gated && allowed && !Open && _cache is { Loaded: true };
            if (show && _root == null) TryBuild();
            // SetActive is called only when the state actually differs.
            if (_opener != null && _opener.activeSelf != show) _opener.SetActive(show);
        }

        // Short hint shown after the toggle key was pressed where the panel isn't allowed.
        private void OnGUI() {
            // Shown for 3 s of unscaled time after a refused key press, and only when the hook
            // supplies text.
            if (Time.unscaledTime >= _hintUntil || string.IsNullOrEmpty(GameHooks.NativeJournalHint)) return;
            // Created here, not at field-init: GUIStyle's component-copying constructor needs GUI's
            // skin to already exist, which it may not yet when a script instance is first constructed.
            _hintStyle ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter, fontSize = 22 };
            // A 640x44 px box centred horizontally, with its top at 80% of screen height because
            // GUI y grows downward; at 1920x1080 that is x 640, y 864.
            GUI.Box(new Rect(Screen.width / 2f - 320, Screen.height * 0.8f, 640, 44),
                    GameHooks.NativeJournalHint, _hintStyle);
        }

        public void SetOpen(bool open) {
            // Requests for the current state do nothing, so repeated closes don't restore the
            // cursor twice.
            if (open == Open) return;
            if (open) {
                // With a failed cache load the panel stays closed and the cache's error goes to
                // the console.
                if (!_cache.Loaded) { Plugin.Instance.Console?.Print("journal: " + _cache.Error); return; }
                // Built on first open; if the build fails, the panel stays closed.
                if (_root == null && !TryBuild()) return;
                // Load when nothing is loaded yet or the loaded journal belongs to another account.
                if (_journal.Journal is null || _journal.Journal.OwnerId != Identity.SteamId.ToString())
                    _journal.Load();
                // The cursor is captured before the panel shows, so closing restores what was in
                // place, not the state Update forces.
                _managedCursor = !Gated;
                if (_managedCursor) (_prevLock, _prevVisible) = (Cursor.lockState, Cursor.visible);
                _panel.SetActive(true);
                // Runs after activation; Refresh reads the journal just loaded above.
                Refresh();
            } else {
                _panel.SetActive(false);
                // Restores only what this open saved, then drops ownership so the blocker from
                // Init turns false.
                if (_managedCursor) GameHooks.ReleaseCursor(_prevLock, _prevVisible);
                _managedCursor = false;
            }
        }

        private bool TryBuild() {
            // On failure, the partial canvas is destroyed and all references are reset so the next
            // attempt starts clean. _bars is cleared too, otherwise the next Build would append a
            // second set of tab entries.
            try { Build(); return true; }
            catch (Exception ex) {
                Plugin.Log.LogError("journal: building the panel failed: " + ex);
                Plugin.Instance.Console?.Print("journal: panel failed to build (see BepInEx log)");
                if (_root != null) Destroy(_root);
                _root = _panel = null;
                _opener = null;
                _bars.Clear();
                return false;
            }
        }

        private void Build() {
            // Uses the engine's built-in legacy font, and falls back to the OS Arial only if that
            // lookup yields null.
            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ?? Font.CreateDynamicFontFromOSFont("Arial", 16);
            // Without an EventSystem the buttons don't respond, so leave a trace in the log.
            if (EventSystem.current == null)
                Plugin.Log.LogWarning("journal: no EventSystem in scene; buttons won't respond");
            // A screen-space overlay with sort order 30000 draws above canvases with lower orders.
            // The scaler scales from 1920x1080 and, at 0.5, blends width and height scaling
            // equally.
            _root = new GameObject("DorlaLix Journal", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            DontDestroyOnLoad(_root);
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 30000;
            var scaler = _root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var panel = Box(_root.transform, "Panel", Panel);
            // The panel covers the middle 84% of the screen on both axes.
            Stretch(panel, 0.08f, 0.08f, 0.92f, 0.92f);
            _panel = panel.gameObject;

            _header = Label(panel, "Header", "", 34, TextAnchor.MiddleLeft, FontStyle.Bold);
            Place(_header.rectTransform, 0.02f, 0.92f, 0.6f, 0.99f);

            var close = Button(panel, "Close", "Close (" + ToggleKey + ")", () => SetOpen(false));
            Place(close, 0.86f, 0.93f, 0.98f, 0.985f);

            // Pool filter tabs.
            (string Label, WfPool? Pool)[] filters = {
                ("All", null), ("Freshwater", WfPool.Freshwater), ("Saltwater", WfPool.Saltwater),
                ("Rain", WfPool.Rain), ("Misc", WfPool.Misc)
            };
            for (int i = 0; i < filters.Length; i++) {
                var (label, pool) = filters[i];
                // The i-th tab starts at 0.02 + 0.13·i of panel width and is 0.12 wide; the last
                // (i = 4) spans 0.54–0.66, matching the scroll area's right edge.
                float x = 0.02f + i * 0.13f;
                // Each lambda captures the deconstructed pool of its own iteration, not the loop
                // index.
                var tab = Button(panel, "Tab " + label, label, () => { _filter = pool; Refresh(); });
                Place(tab, x, 0.85f, x + 0.12f, 0.905f);
                // Completion bar and count under each tab.
                var track = Box(panel, "Bar " + label, Cell);
                Place(track, x, 0.825f, x + 0.12f, 0.84f);
                var fill = Box(track, "Fill", Accent);
                // The fill starts with zero width; Refresh sets its right anchor to the caught
                // fraction.
                Place(fill, 0, 0, 0, 1);
                var countLabel = Label(panel, "Count " + label, "", 18, TextAnchor.MiddleCenter);
                Place(countLabel.rectTransform, x, 0.79f, x + 0.12f, 0.825f);
                _bars.Add((pool, fill.GetComponent<Image>(), countLabel));
            }

            // Scroll area holding the fish grid.
            var sv = Box(panel, "Scroll", new Color(0, 0, 0, 0.25f));
            Place(sv, 0.02f, 0.03f, 0.66f, 0.78f);
            var scroll = sv.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.scrollSensitivity = 40f;

            var viewport = Box(sv, "Viewport", new Color(0, 0, 0, 0.01f));
            Place(viewport, 0, 0, 1, 1);
            viewport.gameObject.AddComponent<RectMask2D>();

            // Anchored and pivoted at the viewport's top edge, so the ContentSizeFitter grows it
            // downward as rows are added and the ScrollRect scrolls it vertically.
            var grid = new GameObject("Grid", typeof(RectTransform)).GetComponent<RectTransform>();
            grid.SetParent(viewport, false);
            grid.anchorMin = new Vector2(0, 1);
            grid.anchorMax = new Vector2(1, 1);
            grid.pivot = new Vector2(0.5f, 1);
            grid.offsetMin = grid.offsetMax = Vector2.zero;
            var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            // Cells are 150 px squares with 10 px spacing and padding, so the column count follows
            // the viewport width.
            layout.cellSize = new Vector2(150, 150);
            layout.spacing = new Vector2(10, 10);
            layout.padding = new RectOffset(10, 10, 10, 10);
            grid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll.viewport = viewport;
            scroll.content = grid;
            _grid = grid;

            // Detail pane.
            var det = Box(panel, "Detail", Cell);
            Place(det, 0.68f, 0.03f, 0.98f, 0.78f);
            _detailIcon = new GameObject("Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            _detailIcon.rectTransform.SetParent(det, false);
            Place(_detailIcon.rectTransform, 0.1f, 0.55f, 0.9f, 0.97f);
            _detail = Label(det, "Text", "Select a fish.", 22, TextAnchor.UpperLeft);
            Place(_detail.rectTransform, 0.06f, 0.03f, 0.96f, 0.53f);

            // Hidden once built; only SetOpen shows it.
            _panel.SetActive(false);

            // Opener button, shown by Update while the native journal hook allows the panel.
            var op = Button(_root.transform, "Opener", "WEBFISHING Journal (" + ToggleKey + ")", () => SetOpen(true));
            Place(op, 0.79f, 0.04f, 0.97f, 0.1f);
            op.GetComponentInChildren<Text>().color = Gold;
            _opener = op.gameObject;
            _opener.SetActive(false);
        }

        private void Refresh() {
            var entries = _journal.Journal?.Entries;
            // False when no journal is loaded, when the fish has no entry, or when its entry isn't
            // marked caught.
            bool Caught(FishDef d) => entries != null && entries.TryGetValue(d.Id, out var e) && e.Caught;

            int caughtCount = _cache.Defs.Count(Caught);
            _header.text = $"WEBFISHING Journal    {caughtCount} / {_cache.Defs.Count}";

            // Completion bars: caught / total within each pool, regardless of the current filter.
            foreach (var bar in _bars) {
                // "All" has a null Pool, so the pattern test passes and every definition is
                // counted.
                var pool = _cache.Defs.Where(d => bar.Pool is not { } p || d.Wf.Pool == p).ToList();
                int got = pool.Count(Caught);
                // An empty pool gives 0 instead of dividing by zero; 3 caught of 12 gives a
                // quarter-width bar.
                float frac = pool.Count == 0 ? 0 : (float)got / pool.Count;
                bar.Bar.rectTransform.anchorMax = new Vector2(frac, 1);
                bar.Bar.color = frac >= 1f ? Gold : Accent;  // gold once a whole pool is complete
                bar.Count.text = $"{got} / {pool.Count}";
                bar.Count.color = _filter == bar.Pool ? Accent : Color.white;
            }

            // Every cell and listener is recreated on each Refresh, so nothing from the previous
            // filter survives.
            for (int i = _grid.childCount - 1; i >= 0; i--) Destroy(_grid.GetChild(i).gameObject);
            foreach (var def in _cache.Defs.Where(d => _filter is not { } p || d.Wf.Pool == p)) {
                bool caught = Caught(def);
                var cell = Box(_grid, def.Id, Cell);
                var btn = cell.gameObject.AddComponent<Button>();
                // A click updates only the pane, not the grid.
                btn.onClick.AddListener(() => { _selected = def; ShowDetail(); });

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
                icon.rectTransform.SetParent(cell, false);
                Place(icon.rectTransform, 0.05f, 0.2f, 0.95f, 0.98f);
                icon.texture = _cache.Frame(def, 0);
                icon.color = caught ? Color.white : Color.black;  // unseen reads as a silhouette
                icon.raycastTarget = false;

                // Uncaught fish show "???" under their silhouette.
                var name = Label(cell, "Name", caught ? def.Name : "???", 16, TextAnchor.MiddleCenter);
                Place(name.rectTransform, 0.02f, 0, 0.98f, 0.2f);
                if (def.Htf.UltraRare && caught) name.color = Gold;
            }

            // Re-run so the pane reflects new catch data for the kept selection.
            ShowDetail();
        }

        private void ShowDetail() {
            // No selection yet, for example right after the first open, clears the icon and shows
            // the prompt.
            if (_selected is null) {
                _detailIcon.texture = null;
                _detailIcon.color = Color.clear;
                _detail.text = "Select a fish.";
                return;
            }
            var def = _selected;
            JournalEntry entry = null;
            // Entry is non-null whenever caught is true, which the caught-only text below relies
            // on.
            bool caught = _journal.Journal != null && _journal.Journal.Entries.TryGetValue(def.Id, out entry) && entry.Caught;

            _detailIcon.texture = _cache.Frame(def, 0);
            _detailIcon.color = caught ? Color.white : Color.black;

            // Any other ZoneRule value falls through to the very-rare text.
            string where = def.Htf.Zone switch {
                ZoneRule.Freshwater  => "Freshwater islands",
                ZoneRule.Saltwater   => "The last two islands (saltwater)",
                ZoneRule.AnyDuringRain   => "Anywhere, while it rains",
                _                        => "Anywhere (very rare)"
            };
            string[] tiers = { "Beginner", "Standard", "Professional", "Scientific" };
            // Clamped into 0–3, so a stored tier of 7 reads "Scientific" and -1 reads "Beginner".
            string tier = tiers[Mathf.Clamp(def.Htf.MinBaitTier, 0, 3)];

            // Uncaught fish hide their name and description but still show where and with which
            // lure to find them.
            string hdr = caught ? $"<b>{def.Name}</b>\n<i>{def.Wf.Description}</i>\n\n" : "<b>???</b>\n\n";
            var body = hdr
                     + $"Where: {where}\nLure: {tier} or better\n";
            if (def.Htf.UltraRare) body += "<color=#e6b422>Ultra-rare: guarantees a Legendary skin at the slot machine</color>\n";
            if (caught)
                body += $"\nCaught: {entry.Count}{(entry.ShinyCount > 0 ? $" ({entry.ShinyCount} shiny!)" : "")}\n"
                      + $"Best weight: {entry.BestWeightKg:0.##} kg\n"
                      + $"Best quality: {entry.BestQuality}\n"
                      + $"First caught: {LocalDate(entry.FirstCatchUtc)} by {CatcherName(entry)}\n"
                      + (string.IsNullOrEmpty(entry.FirstIsland) ? "" : $"Island: {entry.FirstIsland}\n")
                      + (string.IsNullOrEmpty(entry.FirstBait) ? "" : $"Bait: {entry.FirstBait}\n")
                      + $"\n\"{def.Wf.Blurb}\"";
            _detail.text = body;
        }

        // Stored as UTC; shown as a local date. Unparseable values are shown as-is.
        private static string LocalDate(string utc) =>
            DateTime.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
                ? dt.ToLocalTime().ToString("yyyy-MM-dd")
                : utc;

        // Entries without a visible catcher name get a generic fallback rather than a raw steam id,
        // which is a long bland number to most players.
        private static string CatcherName(JournalEntry e) =>
            DisplayText.VisibleOr(e.FirstCatcherName, e.FirstCatcherId == Identity.SteamId ? "you" : $"player {e.FirstCatcherId % 10000ul:0000}");

        // --- uGUI helpers --------------------------------------------------

        private RectTransform Box(Transform parent, string name, Color color) {
            // Every panel, cell and bar is a tinted Image; the returned RectTransform lets callers
            // Place it.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = color;
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Labels ignore raycasts so clicks reach the Button beneath them. Text wraps horizontally
        /// and is cut off vertically, so long detail text is clipped at the pane's bottom.
        /// </summary>
        private Text Label(Transform parent, string name, string text, int size, TextAnchor anchor, FontStyle style = FontStyle.Normal) {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<Text>();
            label.font = _font;
            label.fontSize = size;
            label.alignment = anchor;
            label.fontStyle = style;
            label.color = Color.white;
            label.supportRichText = true;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.text = text;
            return label;
        }

        /// <summary>
        /// The label fills the whole button; callers size the returned root with Place.
        /// </summary>
        private RectTransform Button(Transform parent, string name, string text, UnityEngine.Events.UnityAction onClick) {
            var root = Box(parent, name, Cell);
            root.gameObject.AddComponent<Button>().onClick.AddListener(onClick);
            var label = Label(root, "Text", text, 22, TextAnchor.MiddleCenter);
            Place(label.rectTransform, 0, 0, 1, 1);
            return root;
        }

        private static void Stretch(RectTransform rt, float x0, float y0, float x1, float y1) => Place(rt, x0, y0, x1, y1);

        /// <summary>
        /// Anchors are fractions of the parent's rect, and zeroed offsets make the child exactly
        /// fill that anchor box, so layouts follow the parent's size.
        /// </summary>
        private static void Place(RectTransform rt, float x0, float y0, float x1, float y1) {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}
