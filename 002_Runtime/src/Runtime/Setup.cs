/*
 * Runtime pieces of the mod that run inside the game. ConfigBinder turns an object's public fields
 * into config entries and writes the stored values back into them. DebugConsole is an
 * immediate-mode text console that runs registered commands and keeps a short log. DebugTank feeds
 * its aquarium's events to that console and to its view. FirstRunSetup starts an external
 * extractor process whose output arrives on background threads, queues it under a lock and handles
 * it on the main thread in Update. GameHooks holds delegates that are set elsewhere and are called
 * with fallbacks, and GlowOrb builds and animates a small sphere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using DorlaLix.Core;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// Binds an object's public fields to a BepInEx config section, one entry per field.
    /// </summary>
    public static class ConfigBinder
    {
        /// <summary>
        /// Bind every public, non-readonly instance field of a supported type. Each field's current
        /// value is its default; an unparseable enum or array value keeps that default.
        /// Returns the number of fields bound.
        /// </summary>
        public static int Bind(ConfigFile file, object target, string section = null)
        {
            // With no section given, the runtime type's name is used, so an object of class Foo
            // binds under [Foo].
            section = section ?? target.GetType().Name;
            var bound = 0;
            // Only public instance fields are seen; properties and static fields never become
            // entries.
            foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                // Readonly fields can't be written after construction, so they are skipped and not
                // counted.
                if (field.IsInitOnly) continue;
                var type = field.FieldType;
                // The field's current value is the default. If the config file already holds a
                // value, Bind returns that value instead, and the field is overwritten with it.
                var fallback = field.GetValue(target);
                // Scalars bind directly. A null string field binds with an empty default. Enums
                // and arrays are stored as text and converted back below.
                if (type == typeof(float)) field.SetValue(target, file.Bind(section, field.Name, (float)fallback).Value);
                else if (type == typeof(int)) field.SetValue(target, file.Bind(section, field.Name, (int)fallback).Value);
                else if (type == typeof(bool)) field.SetValue(target, file.Bind(section, field.Name, (bool)fallback).Value);
                else if (type == typeof(double)) field.SetValue(target, file.Bind(section, field.Name, (double)fallback).Value);
                else if (type == typeof(string)) field.SetValue(target, file.Bind(section, field.Name, (string)fallback ?? "").Value);
                else if (type.IsEnum)
                {
                    // The description lists every allowed name, so whoever edits the file can see
                    // the valid choices.
                    var entry = file.Bind(section, field.Name, fallback.ToString(),
                        new ConfigDescription("One of: " + string.Join(", ", Enum.GetNames(type))));
                    // Enum.IsDefined with a string needs an exact, case-sensitive name. Any other
                    // text, including a numeric one, leaves the field at its previous value.
                    field.SetValue(target, Enum.IsDefined(type, entry.Value) ? Enum.Parse(type, entry.Value) : fallback);
                }
                else if (type == typeof(int[]))
                    field.SetValue(target, ParseArray(file.Bind(section, field.Name, Join((int[])fallback)).Value,
                        int.Parse, (int[])fallback));
                else if (type == typeof(float[]))
                    field.SetValue(target, ParseArray(file.Bind(section, field.Name, Join((float[])fallback)).Value,
                        s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture), (float[])fallback));
                else continue;
                // Unsupported types reach continue above, so the count covers only fields actually
                // bound; a float, an int[] and a List<int> give 2.
                bound++;
            }
            return bound;
        }

        /// <summary>
        /// Invariant culture writes 1.5 as "1.5" rather than "1,5", which would collide with the
        /// comma separator.
        /// </summary>
        private static string Join<T>(IEnumerable<T> xs) =>
            string.Join(", ", xs.Select(x => Convert.ToString(x, System.Globalization.CultureInfo.InvariantCulture)));
        /// <summary>
        /// All or nothing: "1, x, 3" fails on "x" and the whole fallback array comes back.
        /// </summary>
        private static T[] ParseArray<T>(string text, Func<string, T> parse, T[] fallback)
        {
            // Empty text splits to one empty piece, which int.Parse or float.Parse rejects, so an
            // emptied entry also restores the fallback.
            try { return text.Split(',').Select(s => parse(s.Trim())).ToArray(); }
            catch (Exception) { return fallback; }
        }
    }

    /// <summary>F8: an in-game console. Scrollable output plus an input line.</summary>
    public sealed class DebugConsole : MonoBehaviour
    {
        /// <summary>
        /// This key both opens and closes the console, in Update and in OnGUI.
        /// </summary>
        public KeyCode ToggleKey = KeyCode.F8;
        public bool Open { get; private set; }

        /// <summary>
        /// Command table keyed by name; registering an existing name replaces its help text and
        /// runner.
        /// </summary>
        private readonly Dictionary<string, (string Help, Func<string[], string> Run)> _commands =
            new Dictionary<string, (string, Func<string[], string>)>();
        /// <summary>
        /// Output lines, capped at 200 by Print.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        private string _input = "";
        private Vector2 _scroll;
        /// <summary>
        /// Starts far in the past so the five-frame guard in Toggle never blocks the first press.
        /// </summary>
        private int _lastToggleFrame = -100;
        private Texture2D _bg;
        /// <summary>
        /// Cursor state saved when the console opens and handed back through GameHooks when it
        /// closes.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;
        /// <summary>Gated commands run only while this is true.</summary>
        public bool DebugAllowed;
        private const string DebugOff = "that's a cheat/test command: set [Debug] Commands = true in " +
                                        "BepInEx\\config\\com.dorlalix.mod.cfg to use it";

        /// <summary>A debug command's help text starts with DEBUG; it runs only while DebugAllowed is set.</summary>
        public static bool IsDebug(string help) => help != null && help.StartsWith("DEBUG");

        /// <summary>
        /// Debug commands are wrapped at registration, but DebugAllowed is read each time they run,
        /// so changing it later takes effect without registering again.
        /// </summary>
        public void Register(string name, string help, Func<string[], string> run) =>
            _commands[name] = (help, IsDebug(help) ? a => DebugAllowed ? run(a) : DebugOff : run);
        /// <summary>
        /// The oldest line drops once the log passes 200. Setting the scroll to the maximum makes
        /// the view show the newest line.
        /// </summary>
        public void Print(string line) { _log.Add(line); if (_log.Count > 200) _log.RemoveAt(0); _scroll.y = float.MaxValue; }

        private void Awake()
        {
            // Help lists commands sorted by name with names padded to 12 characters, and hides
            // debug commands while they are not allowed.
            Register("help", "list commands", _ => string.Join("\n",
                _commands
                    .Where(c => DebugAllowed || !IsDebug(c.Value.Help))
                    .OrderBy(c => c.Key)
                    .Select(c => $"{c.Key,-12} {c.Value.Help}")));
        }

        private void Update()
        {
            // Update keeps running while the console is open, so a single press may be seen here
            // and in OnGUI; the frame guard in Toggle lets only one of them count.
            if (Keys.Down(ToggleKey)) Toggle();
            // The game counters cursor locking every frame, which makes clicking below impossible.
            if (Open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        private void Toggle()
        {
            // A second toggle within five frames of the last one is dropped, whichever path sent
            // it.
            if (Time.frameCount - _lastToggleFrame < 5) return;   // ignore key repeat
            _lastToggleFrame = Time.frameCount;
            SetOpen(!Open);
        }

        private void SetOpen(bool open)
        {
            // Opening twice in a row must not overwrite the saved cursor state with the forced
            // unlocked one.
            if (open == Open) return;
            Open = open;
            // The saved state is captured before Update starts forcing the cursor free each frame.
            if (open) { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; }
            else GameHooks.ReleaseCursor(_prevLock, _prevVisible);
        }

        private void OnGUI()
        {
            if (!Open) return;
            var e = Event.current;
            // Close keys are consumed before the text field is drawn, so they never reach the
            // input line.
            if (e.type == EventType.KeyDown && (e.keyCode == ToggleKey || e.keyCode == KeyCode.Escape))
            {
                e.Use();
                // Escape stamps the frame as well, so a toggle-key press in the next few frames
                // can't reopen the console at once.
                if (e.keyCode == KeyCode.Escape) { _lastToggleFrame = Time.frameCount; SetOpen(false); }
                else Toggle();
                return;
            }
            // At most 900 pixels wide, with 20-pixel margins on narrower screens.
            var w = Mathf.Min(900, Screen.width - 40);
            const float h = 320f;
            // The one-pixel background texture is built on first draw and reused after that.
            if (_bg == null)
            {
                _bg = new Texture2D(1, 1);
                _bg.SetPixel(0, 0, new Color(0.04f, 0.05f, 0.07f, 0.95f));
                _bg.Apply();
            }
            GUI.DrawTexture(new Rect(20, 20, w, h), _bg);
            GUI.Box(new Rect(20, 20, w, h), $"DorlaLix console  ({ToggleKey} or Esc to close, 'help' for commands)");
            GUILayout.BeginArea(new Rect(30, 45, w - 20, h - 35));
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(h - 75));
            foreach (var line in _log) GUILayout.Label(line);
            GUILayout.EndScrollView();
            // Enter is read from the raw event for this pass before the text field is laid out.
            var submit = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
            GUI.SetNextControlName("wf_input");
            _input = GUILayout.TextField(_input ?? "");
            // Focus is forced on every pass, so typing always goes to the input line.
            GUI.FocusControl("wf_input");
            GUILayout.EndArea();
            // Whitespace-only input is not run and stays in the field. The event is used only when
            // a command actually runs.
            if (submit && !string.IsNullOrWhiteSpace(_input)) { Execute(_input); _input = ""; e.Use(); }
        }

        public void Execute(string line)
        {
            Print("> " + line);
            // A null separator splits on any whitespace, and empty pieces are dropped, so "add
            // cod" gives ["add", "cod"].
            var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return;
            // Only the command word is lowercased, so "HELP" finds "help" while the arguments keep
            // their case.
            if (!_commands.TryGetValue(parts[0].ToLowerInvariant(), out var cmd)) { Print("unknown command; try 'help'"); return; }
            // A runner returning null prints "ok". An exception is shown in the console and logged
            // with its stack, and the console keeps working.
            try { Print(cmd.Run(parts.Skip(1).ToArray()) ?? "ok"); }
            catch (Exception ex) { Print("error: " + ex.Message); Plugin.Log.LogError($"console '{line}': {ex}"); }
        }
    }

    /// <summary>
    /// A debug tank placed in the scene in front of the camera, so the simulation and the
    /// display can be tried out: <see cref="Add"/> deposits a fish, <see cref="Dump"/> prints its state.
    /// </summary>
    public sealed class DebugTank : MonoBehaviour
    {
        /// <summary>
        /// A fresh, empty Aquarium built from the given config; it is stepped every frame in
        /// Update.
        /// </summary>
        public Aquarium Tank { get; private set; }
        public TankView View { get; private set; }
        private SpriteCache _cache;
        private DebugConsole _console;

        /// <summary>
        /// Returns null when there is no view camera. Otherwise it places the tank four units ahead
        /// of the camera along its level forward direction.
        /// </summary>
        public static DebugTank Spawn(SpriteCache cache, AquariumConfig cfg, DebugConsole console)
        {
            var cam = UnityUtil.ViewCamera();
            if (cam == null) return null;
            var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            // A camera looking straight up or down has almost no horizontal forward, so world
            // forward is used instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var at = cam.transform.position + fwd * 4f;
            // The ray starts three units above the point and reaches 20 units down, ignoring
            // triggers, so the tank sits on whatever ground it hits.
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var hit, 20f, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
                at.y = hit.point.y;
            else
                at.y = cam.transform.position.y - 1.6f;
            // The tank faces the same level direction it was pushed along, at scale 1.
            var view = TankView.Create(cache, at, Quaternion.LookRotation(fwd, Vector3.up), 1f);
            // The references are filled in straight after AddComponent, before this component's
            // first Update can read them.
            var debugTank = view.gameObject.AddComponent<DebugTank>();
            debugTank._cache = cache;
            debugTank._console = console;
            debugTank.View = view;
            debugTank.Tank = new Aquarium(cfg);   // empty, not seeded
            return debugTank;
        }

        private void Update()
        {
            // Converts the frame time to tank days: seconds / 60 gives minutes, divided by
            // TankDayRealMinutes. With 0.02 s and 20 minutes per day that is about 0.0000167 days.
            Handle(Tank.Advance(Time.deltaTime / 60.0 / Tank.Config.TankDayRealMinutes, true));
            View.Sync(Tank);
        }

        /// <summary>Events feed the console log and the view.</summary>
        public int Handle(List<AqEvent> events)
        {
            // AttackEnded events get a suffix telling a defeat from a timeout. Nothing is printed
            // while no console was given.
            foreach (var ev in events)
                _console?.Print($"[tank] {ev.Kind} {ev.SpeciesId} {ev.Reason}{(ev.Kind == AqEventKind.AttackEnded ? ev.Defeated ? " (defeated)" : " (timed out)" : "")}");
            // The view receives the same event list after it is logged; the return value is the
            // number of events.
            View.OnEvents(events);
            return events.Count;
        }

        /// <summary>Deposit one fish of the given species and quality.</summary>
        public string Add(Data.FishDef def, Data.Quality q)
        {
            // The deposit uses the species' mean weight. Its value is 20 times RelativeWorth,
            // rounded, and at least 1: 0.03 gives 1 and 2.5 gives 50.
            var weight = def.Htf.WeightKgMean;
            var value = Mathf.Max(1, Mathf.RoundToInt(20 * def.Htf.RelativeWorth));
            // The local player is recorded as depositor. A refusal returns the aquarium's reason
            // instead of throwing.
            if (!Tank.TryDeposit(def.Id, weight, q, Identity.SteamId, Identity.Name, value, out var uid, out var reason))
                return "refused: " + reason;
            return $"deposited {def.Name} ({q}) as #{uid}, value {value}";
        }

        public string Dump()
        {
            var s = Tank.State;
            var sb = new System.Text.StringBuilder();
            // Summary line: sequence, fish count against capacity, tray coins, zen and hopper
            // food.
            sb.AppendLine($"seq {s.Seq}  fish {s.Fish.Count}/{Tank.Capacity}  tray {s.TrayCoins:0.00}  zen {s.Zen}  hopper {s.HopperFood}");
            // Shows either the running attack's progress and threat HP, or the time left until the
            // next attack.
            sb.AppendLine(s.Attack != null
                ? $"ATTACK: {s.Attack.ElapsedDays:0.00}/{Tank.Config.AttackTimeoutDays} days, threat {s.Attack.ThreatHp}/{s.Attack.ThreatMaxHp}"
                : $"next attack in {s.NextAttackInDays:0.00} days");
            // Each fish is named through GameHooks.SpeciesName, so unknown species still print an
            // id. STARVING appears only while StarvedDays is above zero.
            foreach (var f in s.Fish)
                sb.AppendLine($"  #{f.Uid} {GameHooks.SpeciesName(_cache, f.SpeciesId),-20} {f.Quality,-10} " +
                              $"hunger {f.Hunger:0.00} health {f.Health:0.00} value {f.Value}" +
                              (f.StarvedDays > 0 ? $" STARVING {f.StarvedDays:0.00}d" : ""));
            // The aquarium's hash closes the dump, so two dumps can be compared at a glance.
            sb.Append("hash " + Tank.Hash());
            return sb.ToString();
        }
    }

    /// <summary>
    /// The one-time setup that reads WEBFISHING's fish from the player's own game through the
    /// extractor shipped beside the mod (which needs GDRE Tools). Shows a panel while visible
    /// and a small progress line otherwise.
    /// </summary>
    public sealed class FirstRunSetup : MonoBehaviour
    {
        /// <summary>
        /// Controls only the centred panel. While it is hidden, Update shows progress in the small
        /// HUD line instead.
        /// </summary>
        public bool Visible;

        /// <summary>
        /// Guards _incoming, which the process output threads fill and Update empties on the main
        /// thread.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Queue<string> _incoming = new Queue<string>();
        /// <summary>
        /// The last 40 kept output lines; they are written to the log when the process ends.
        /// </summary>
        private readonly List<string> _tail = new List<string>();
        private Process _proc;
        private int _pct;
        private string _error;
        private bool _finished;
        private string _status = "";
        /// <summary>
        /// A value of -1 means no automatic close is pending. After a success it is set to five
        /// seconds ahead.
        /// </summary>
        private float _closeAt = -1f;
        private GUIStyle _wrap;
        public const string GdrePage = "https://github.com/GDRETools/gdsdecomp/releases/tag/v2.7.4";
        public const string GdreZip = "GDRE_tools-v2.7.4-windows.zip";
        /// <summary>
        /// Time of the next file-system check, so the readiness test runs at most once a second
        /// while the panel is drawn.
        /// </summary>
        private float _gdreCheckAt;
        private bool _gdreReady;
        public bool Running => _proc != null;

        private static string ToolsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "tools");

        private static string DownloadsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>A GDRE install unpacked under the tools folder, or the 2.7.4 download left in Downloads.</summary>
        private static bool GdreLooksReady()
        {
            try
            {
                if (Directory.Exists(ToolsDir) &&
                    Directory.GetFiles(ToolsDir, "gdre_tools.exe", SearchOption.AllDirectories).Length > 0)
                    return true;
                return Directory.Exists(DownloadsDir) &&
                       Directory.GetFiles(DownloadsDir, GdreZip.Replace(".zip", "*.zip")).Length > 0;
            }
            catch (Exception) { return false; }
        }

        public static string ExtractorPath()
        {
            // The extractor must sit in an Extractor folder beside the plugin assembly. Null hides
            // the "Set up now" button.
            var p = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "",
                                 "Extractor", "DorlaLix.Extractor.exe");
            return File.Exists(p) ? p : null;
        }

        /// <summary>Starts the one process; progress comes back line by line, off the main thread.</summary>
        public string Run()
        {
            // Only one process at a time; a second call just reports that one is running.
            if (_proc != null) return "the setup is already running";
            var exe = ExtractorPath();
            if (exe == null) { _error = "the extractor isn't next to the mod (BepInEx\\plugins\\...\\Extractor)"; return _error; }
            // Earlier results are cleared, so "Try again" starts from a clean panel.
            _error = null; _finished = false; _pct = 0; _status = "Starting"; _closeAt = -1f;
            _tail.Clear();
            try
            {
                // The extractor runs without a window, with output and error redirected so both
                // streams can be read line by line.
                var psi = new ProcessStartInfo(exe, "--no-pause --progress")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                };
                var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // These handlers run on background threads, so they only queue lines; the
                // end-of-stream null is dropped in Enqueue.
                p.OutputDataReceived += (_, e) => Enqueue(e.Data);
                p.ErrorDataReceived += (_, e) => Enqueue(e.Data);
                p.Start();
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // _proc is set only after a successful start, so Running stays false when Start
                // throws.
                _proc = p;
                Plugin.Log.LogInfo("setup: running " + exe);
                return "setting up the WEBFISHING fish";
            }
            catch (Exception e) { _error = "couldn't start the extractor: " + e.Message; Plugin.Log.LogError($"setup: {_error}"); return _error; }
        }

        private void Enqueue(string line)
        {
            if (line == null) return;
            lock (_gate) _incoming.Enqueue(line);
        }

        private void Update()
        {
            // Drains the whole queue each frame. The lock is held only for each dequeue, and
            // Handle runs outside it.
            while (true)
            {
                string line;
                lock (_gate) { if (_incoming.Count == 0) break; line = _incoming.Dequeue(); }
                Handle(line);
            }
            // Exit is noticed by polling here; Finish clears _proc, so it runs once.
            if (_proc != null && _proc.HasExited) Finish();
            // While hidden, the HUD shows the percentage during the run, then the done message
            // until the automatic close, and nothing otherwise.
            if (_proc != null && !Visible)
                Hud.ShowSmall("wfsetup", string.Format("Setting up WEBFISHING fish: {0}%", _pct));
            else if (_finished && !Visible && _closeAt > 0) Hud.ShowSmall("wfsetup", _status);
            else Hud.Hide("wfsetup");
            // The automatic close hides the panel and the HUD line together and disarms the timer.
            if (_closeAt > 0 && Time.unscaledTime >= _closeAt) { Visible = false; _closeAt = -1; Hud.Hide("wfsetup"); }
        }

        private void Handle(string line)
        {
            if (line.StartsWith("@progress "))
            {
                // Splitting into at most three parts keeps spaces in the status: "@progress 42
                // Copying files" gives 42 and "Copying files". Values outside 0 to 100 are
                // clamped, and a non-number leaves the percentage as it was.
                var bits = line.Split(new[] { ' ' }, 3);
                if (bits.Length >= 2 && int.TryParse(bits[1], out var pct)) _pct = Mathf.Clamp(pct, 0, 100);
                if (bits.Length == 3) _status = bits[2];
                return;
            }
            // The text after "ERROR:" becomes the error, and a later error line replaces it. The
            // line still goes into the tail below.
            if (line.StartsWith("ERROR:")) _error = line.Substring(6).Trim();
            // Files already up to date - no line at all, so it never floods the log.
            if (line.StartsWith("  skip ")) return;
            _tail.Add(line);
            if (_tail.Count > 40) _tail.RemoveAt(0);
        }

        /// <summary>
        /// WaitForExit without a timeout also waits for the redirected streams to end, so every
        /// output line has been queued before the drain below.
        /// </summary>
        private void Finish()
        {
            _proc.WaitForExit();
            var code = _proc.ExitCode;
            // _proc is cleared before the nested Update, so that call drains the queue without
            // entering Finish again.
            _proc.Dispose();
            _proc = null;
            // Read everything still buffered first, so a fast failure keeps its error line.
            Update();
            foreach (var line in _tail) Plugin.Log.LogInfo("setup> " + line);
            // Success needs exit code 0 and a cache reload that reports success; the done message
            // shows how many definitions loaded.
            if (code == 0 && Plugin.Instance != null && Plugin.Instance.ReloadCache())
            {
                _finished = true;
                _pct = 100;
                _status = string.Format("Done: {0} WEBFISHING fish are ready.",
                                        Plugin.Instance.Cache.Defs.Count);
                _closeAt = Time.unscaledTime + 5f;
                return;
            }
            // An error line from the extractor wins. Otherwise a non-zero exit code is reported,
            // then the cache's own error, then a generic message.
            _error ??= code != 0
                ? $"the extractor stopped (exit code {code})"
                : Plugin.Instance?.Cache.Error ?? "the fish couldn't be loaded";
            Plugin.Log.LogWarning($"setup failed: {_error}");
        }

        private void OnDestroy()
        {
            // A process still running when this component is destroyed is killed. A failure there,
            // such as the process exiting in between, is ignored.
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch (Exception) { }
        }

        private void OnGUI()
        {
            if (!Visible) return;
            if (_wrap == null) _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true };

            const float w = 600f, h = 230f;
            var box = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(box, "How to Webfish: WEBFISHING fish");
            var text = new Rect(box.x + 20, box.y + 30, w - 40, 120);
            var left = new Rect(box.x + 20, box.y + h - 48, 220, 32);
            var right = new Rect(box.x + w - 160, box.y + h - 48, 140, 32);

            // Progress view, shown while running and after a success, until the panel closes.
            if (_proc != null || _finished)
            {
                GUI.Label(text, _status + (_finished ? "" :
                    "\n\nThis takes about a minute. You can keep playing; the fish appear when it's done."), _wrap);
                var bar = new Rect(box.x + 20, box.y + 150, w - 40, 18);
                GUI.Box(bar, "");
                // The fill covers the bar minus a two-pixel border, scaled by _pct: at 50% the
                // 556-pixel inner width gives 278 pixels.
                var fill = new Rect(bar.x + 2, bar.y + 2, (bar.width - 4) * _pct / 100f, bar.height - 4);
                var was = GUI.color;
                GUI.color = new Color(0.45f, 0.8f, 1f);
                GUI.DrawTexture(fill, Texture2D.whiteTexture);
                GUI.color = was;
                if (GUI.Button(right, _finished ? "Close" : "Hide")) Visible = false;
                return;
            }
            var middle = new Rect(box.x + (w - 220) / 2f, box.y + h - 48, 220, 32);
            // Readiness is checked again at most once a second, so installing the tool updates the
            // panel without a restart.
            if (Time.unscaledTime >= _gdreCheckAt) { _gdreReady = GdreLooksReady(); _gdreCheckAt = Time.unscaledTime + 1f; }

            // Error view: retry, the download page while the tool is not found, and close.
            if (_error != null)
            {
                GUI.Label(text, "<b>The setup didn't finish:</b> " + _error +
                    "\n\nWEBFISHING must be installed in Steam. Details are in BepInEx\\LogOutput.log.", _wrap);
                if (GUI.Button(left, "Try again")) Run();
                if (!_gdreReady && GUI.Button(middle, "GDRE download page"))
                    Application.OpenURL(GdrePage);
                if (GUI.Button(right, "Close")) Visible = false;
                return;
            }

            GUI.Label(text,
                "How to Webfish shows WEBFISHING's fish by reading them from <b>your own WEBFISHING</b> (it must be installed in Steam). This happens once, takes about a minute, and keeps them in %LOCALAPPDATA%\\DorlaLix." + "\n\n" +
                (_gdreReady
                    ? "GDRE Tools found. Press <b>Set up now</b>."
                    : "It needs GDRE Tools (free, open source). Press <b>GDRE download page</b>, download <b>GDRE_tools-v2.7.4-windows.zip</b> into your Downloads folder, then press <b>Set up now</b>."),
                _wrap);
            // "Set up now" is drawn only when the extractor exists beside the mod.
            if (ExtractorPath() != null && GUI.Button(left, "Set up now")) Run();
            if (!_gdreReady && GUI.Button(middle, "GDRE download page"))
                Application.OpenURL(GdrePage);
            if (GUI.Button(right, "Later")) Visible = false;
        }
    }

    /// <summary>
    /// Static slots for delegates set elsewhere at boot. Each may still be null, so callers check
    /// before use.
    /// </summary>
    public static class GameHooks
    {
        /// <summary>Wired at boot: the game's own journal toggle.</summary>
        public static System.Func<bool> NativeJournalOpen;
        /// <summary>Why the journal hook is off.</summary>
        public static string NativeJournalHint;
        /// <summary>Wired at boot: hands the cursor back to the game's own handling.</summary>
        public static Action RestoreCursor;
        /// <summary>Wired at boot: builds the game's own model for a fish.</summary>
        public static System.Func<string, bool, GameObject> NativeFishModel;
        /// <summary>Wired at boot: the main scene light.</summary>
        public static Func<Light> MainLight;
        /// <summary>Wired at boot: a stock particle system used as a template.</summary>
        public static Func<ParticleSystem> CloudTemplate;
        /// <summary>Wired at boot: the water surface height under a world point.</summary>
        public static System.Func<Vector3, float> WaterHeightAt;
        /// <summary>Wired at boot: the game's own name for a species id.</summary>
        public static Func<string, string> NativeFishName;

        /// <summary>
        /// The fish's name: our own definition first, then the game's name, and the id itself
        /// as the last resort.
        /// </summary>
        public static string SpeciesName(SpriteCache cache, string speciesId)
        {
            // The cache's own definition comes first. The game's hook is tried next, and a null
            // result or an exception from it falls back to the raw id.
            var def = cache?.Find(speciesId);
            if (def != null) return def.Name;
            try { return NativeFishName?.Invoke(speciesId) ?? speciesId; }
            catch { return speciesId; }
        }

        /// <summary>
        /// Hand the cursor back: through the game's own hook when it is wired and works,
        /// otherwise to the saved lock state and visibility.
        /// </summary>
        public static void ReleaseCursor(CursorLockMode prevLock, bool prevVisible)
        {
            // Copied to a local, so the null check and the call use the same delegate.
            var restore = RestoreCursor;
            // When the hook throws, the saved lock state and visibility are applied instead.
            if (restore != null) { try { restore(); return; } catch { } }
            Cursor.lockState = prevLock;
            Cursor.visible = prevVisible;
        }
    }

    /// <summary>
    /// A small glowing orb: an opaque core, an additive halo and sparkles, bobbing and
    /// turning slowly.
    /// </summary>
    public sealed class GlowOrb : MonoBehaviour
    {
        /// <summary>
        /// One sphere mesh shared by every orb, taken from Unity's primitive on first use.
        /// </summary>
        private static Mesh _sphere;
        private float _phase;
        private Transform _core;

        public static GlowOrb Create(string name, float radius, Color colour)
        {
            var go = new GameObject(name);
            var orb = go.AddComponent<GlowOrb>();
            // A random phase keeps several orbs from bobbing in step.
            orb._phase = UnityEngine.Random.value * 10f;
            // The primitive sphere is one unit across, and Ball doubles the scale, so the core's
            // radius is the given radius. Its colour is boosted 1.8 times.
            orb._core = Ball(go.transform, "Core", radius, SpriteMaterial.CreatePlain(colour * 1.8f, PlainBlend.Opaque));
            // The halo is a child of the core, so it moves with it. Its local scale of 3.4 makes
            // its radius 3.4 times the core's, and it is drawn additively at 0.35 of the colour.
            Ball(orb._core, "Halo", 1.7f, SpriteMaterial.CreatePlain(colour * 0.35f, PlainBlend.Additive));
            Sparkle.AttachBox(orb._core, Vector3.zero, Vector3.one * 2.6f, radius * 4f);
            return orb;
        }

        private static Transform Ball(Transform parent, string name, float scale, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * scale * 2f;
            go.AddComponent<MeshFilter>().sharedMesh = Sphere();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// A temporary primitive is created only to take its mesh and is destroyed at once. The
        /// mesh is a shared asset and stays usable afterwards.
        /// </summary>
        private static Mesh Sphere()
        {
            if (_sphere != null) return _sphere;
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(tmp);
            return _sphere;
        }

        private void Update()
        {
            if (_core == null) return;
            var t = Time.time + _phase;
            // The core bobs 0.05 units up and down at 1.7 radians per second and turns 40 degrees
            // per second around its vertical axis.
            _core.localPosition = new Vector3(0f, Mathf.Sin(t * 1.7f) * 0.05f, 0f);
            _core.localRotation = Quaternion.Euler(0f, t * 40f, 0f);
        }
    }
}
