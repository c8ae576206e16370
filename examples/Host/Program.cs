// The start: the game stand-in boots, BepInEx's chainloader stand-in loads both DorlaLix plugins from the build output, the
// game starts a hosted world and frames run. Each line typed on standard input is a host action ("/key F8") or a line for
// the mod's F8 console; after it the program prints what appeared. The README's "Start" lists the settings and actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using DorlaLix.Runtime;
using UnityEngine;

// Each option sets its environment variable before anything reads it, so the stand-ins see it as if set outside.
var options = new Dictionary<string, string>
{
    ["--game"] = "DORLALIX_GAME", ["--data"] = "DORLALIX_DATA", ["--save"] = "DORLALIX_SAVE",
    ["--steam-id"] = "DORLALIX_STEAM_ID", ["--steam-name"] = "DORLALIX_STEAM_NAME",
};
if (args.Contains("--guest")) Environment.SetEnvironmentVariable("DORLALIX_GUEST", "1");    // a flag: no value
args = args.Where(a => a != "--guest").ToArray();
for (int i = 0; i < args.Length; i += 2)
{
    if (!options.TryGetValue(args[i], out string variable) || i + 1 == args.Length)
    {
        Console.Error.WriteLine("usage: DorlaLix.Host [--game DIR] [--data DIR] [--save NAME] [--steam-id ID] [--steam-name NAME] [--guest]");
        return 2;
    }
    Environment.SetEnvironmentVariable(variable, args[i + 1]);
}
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } s ? s : fallback;

// The data folder stands for %LOCALAPPDATA%, which .NET finds at $XDG_DATA_HOME here (only when the folder exists).
string data = Path.GetFullPath(Setting("DORLALIX_DATA", "data"));
Directory.CreateDirectory(data);
Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

string Describe(Item item) => item == null ? "nothing" : $"{item.GetName()}{(item.Creature?.IsDrip == true ? " (drip)" : "")}, worth {item.TotalWorth}";
// What a hotbar slot shows: the texture on its material (a WEBFISHING fish's sprite frame), else the stock material.
string Shows(InventorySlot slot) => slot.Item == null ? "nothing"
    : slot.GetComponent<Renderer>().sharedMaterial is var m && m.GetTexture("_BaseMap") is Texture t ? "sprite " + t.name : $"the stock material '{m.name}'";
object Done(Action action)
{
    action();
    return null;
}
string Frames(int n)
{
    for (int i = 0; i < n; i++)
    {
        EngineLoop.Frame();
        // Game time runs as fast as it can, but the first-run setup awaits a real process, and a Steam lobby another
        // running copy: give both real time.
        if (UnityEngine.Object.FindFirstObjectByType<FirstRunSetup>()?.Running == true || ConnectionManager.IsUsingSteam) System.Threading.Thread.Sleep(16);
    }
    return n + " frames";
}

// Runs a line's work and prints what it made appear: its result, then the lines new on the screen (the console's output,
// chat and HUD lines, windows). The plugins' log lines reach standard output on their own.
void Step(Func<object> work)
{
    var before = EngineLoop.Screen().Split('\n').ToList();
    try
    {
        object result = work();
        if (result is Func<object> after) result = after();
        if (result != null) Console.WriteLine(result);
        before.AddRange(result?.ToString().Split('\n') ?? Array.Empty<string>());
    }
    catch (Exception e)
    {
        Console.WriteLine("error: " + e.Message);
    }
    foreach (string s in EngineLoop.Screen().Split('\n'))
        if (!before.Remove(s) && s.Length > 0) Console.WriteLine(s);
}

Step(() =>
{
    StandInWorld.Boot();
    Chainloader.Start(Setting("DORLALIX_GAME", "game"),
        new[] { "DorlaLix.Runtime.dll", "DorlaLix.Adapter.dll" }.Select(dll => Path.Combine(AppContext.BaseDirectory, dll)));
    EngineLoop.Frame();
    StandInWorld.StartHosted(Setting("DORLALIX_SAVE", "world"), asHost: Setting("DORLALIX_GUEST", "0") == "0");
    EngineLoop.Frame();
    return null;
});

// Host actions: each maps its words to the game stand-in or the engine loop. A Func result is read after the frame.
var actions = new Dictionary<string, Func<string, object>>
{
    ["key"] = key => Done(() => EngineLoop.Press(Enum.Parse<KeyCode>(key.Substring(key.LastIndexOf('+') + 1), true),
        key.Contains("ctrl+", StringComparison.OrdinalIgnoreCase), key.Contains("shift+", StringComparison.OrdinalIgnoreCase))),
    ["click"] = label => EngineLoop.Click(label) ? null : $"no button '{label}' on screen",
    ["frames"] = n => Frames(int.Parse(n)),
    ["wait"] = s => Frames((int)Math.Ceiling(float.Parse(s, CultureInfo.InvariantCulture) * 60f)),
    ["look"] = name => Done(() => StandInWorld.LookAt(name)) ?? (Func<object>)(() => "looking at: " + (StandInWorld.Prompt ?? "nothing to use")),
    ["use"] = _ => Done(StandInWorld.Interact),
    ["give"] = name => "holding " + Describe(StandInWorld.Give(name)),
    ["bite"] = bait => "on the line: " + Describe(StandInWorld.Bite(bait)),
    ["land"] = _ => "landed " + Describe(StandInWorld.Land()),
    ["sell"] = _ => $"sold for {StandInWorld.Sell()}",
    ["tnt"] = _ => "the blast brought up: " + string.Join("; ", StandInWorld.Tnt().Select(Describe)),
    ["boss"] = _ => "boss fight: " + Describe(StandInWorld.BossFight()),
    ["slot"] = _ => StandInWorld.SlotMachine() ? "the slot machine took it" : "the slot machine didn't take it",
    ["hotbar"] = n => Done(() => StandInWorld.Hotbar(int.Parse(n)))
        ?? $"holding {Describe(StandInWorld.Held)}; slot {n} shows {Shows(StandInWorld.Me.Holding.Slots[int.Parse(n)])}",
    ["save"] = _ => Done(StandInWorld.Save),
    ["tp"] = n => Done(() => StandInWorld.Teleport(int.Parse(n))),
    ["leave"] = _ => Done(StandInWorld.Leave),
    ["load"] = save => Done(() => StandInWorld.StartHosted(save)),
    ["money"] = _ => $"money: {StandInWorld.Money}",
    ["screen"] = _ => EngineLoop.Screen(),
};

// A line starting with '/' is a host action; any other line is typed into the mod's F8 console, opened first if closed,
// a character a frame, and Enter in the frame after.
string line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "/quit")
{
    if (line.Length == 0) continue;
    Console.WriteLine(">>> " + line);
    string[] words = line.StartsWith('/') ? line.Substring(1).Split(' ', 2, StringSplitOptions.TrimEntries) : null;
    Step(() =>
    {
        object result = null;
        if (words == null)
        {
            // The console ignores its key within 5 frames of the last toggle (key repeat): press it until it opens.
            DebugConsole console = ((Plugin)Chainloader.Plugins[Plugin.Guid]).Console;
            while (!console.Open)
            {
                EngineLoop.Press(console.ToggleKey);
                EngineLoop.Frame();
            }
            foreach (char c in line)
            {
                EngineLoop.Type(c.ToString());
                EngineLoop.Frame();
            }
            EngineLoop.Press(KeyCode.Return);
        }
        else if (actions.TryGetValue(words[0], out var action)) result = action(words.Length > 1 ? words[1] : "");
        else return "unknown action; the actions are /" + string.Join(", /", actions.Keys) + ", /quit";
        if (words == null || !(words[0] is "frames" or "wait" or "screen")) EngineLoop.Frame();
        return result;
    });
}
return 0;
