// Stands in for DorlaLix.Extractor.exe, the first-run setup's extractor, which reads the fish out of the
// player's own WEBFISHING through GDRE Tools. This one reads them from a folder that stands for the
// WEBFISHING install, named by the environment variable DORLALIX_WEBFISHING_DIR (see sample/): fish.json,
// a WfCatalog holding the Steam build id and the fish, and sprites/<frame>.png. It writes the cache the mod
// reads, %LOCALAPPDATA%/DorlaLix/cache/fishdefs.wf.json and cache/fish/<frame>.png, printing the
// "@progress N status", "  skip <name>" and "ERROR: <why>" lines that FirstRunSetup follows.
// --no-pause and --progress are accepted as they are: it never pauses and always prints its progress.
using System;
using System.IO;
using System.Security.Cryptography;
using DorlaLix.Data;

const string Version = "1.0.0";
string install = Environment.GetEnvironmentVariable("DORLALIX_WEBFISHING_DIR");
string source = Path.Combine(install ?? "", "fish.json");
string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                            "DorlaLix", "cache");

Console.WriteLine("@progress 0 Looking for WEBFISHING");
if (string.IsNullOrEmpty(install) || !File.Exists(source))
{
    Console.WriteLine(string.IsNullOrEmpty(install)
        ? "ERROR: WEBFISHING wasn't found (set DORLALIX_WEBFISHING_DIR to its folder)"
        : "ERROR: WEBFISHING wasn't found: there is no " + source);
    return 1;
}
try
{
    WfCatalog found = JsonFile.Read<WfCatalog>(source);
    Console.WriteLine($"@progress 10 Reading {found.Fish.Count} fish");
    Directory.CreateDirectory(Path.Combine(cache, "fish"));
    for (int i = 0; i < found.Fish.Count; i++)
    {
        Console.WriteLine($"@progress {10 + 80 * i / found.Fish.Count} Sprites of {found.Fish[i].Name}");
        foreach (string frame in found.Fish[i].Sprite?.Frames ?? new())
            Put(Path.Combine(cache, "fish", frame), File.ReadAllBytes(Path.Combine(install, "sprites", frame)));
    }

    Console.WriteLine("@progress 90 Writing the fish list");
    string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source)));
    string target = Path.Combine(cache, "fishdefs.wf.json");
    WfCatalog old = null;
    try { old = JsonFile.Read<WfCatalog>(target); }
    catch (Exception) { }   // none yet, or broken: written anew
    if (old?.SourceSha256 == sha) Console.WriteLine("  skip fishdefs.wf.json");
    else JsonFile.WriteAtomic(target, new WfCatalog
    {
        ExtractorVersion = Version, ExtractedUtc = DateTime.UtcNow.ToString("o"), SourceFile = source,
        SourceSha256 = sha, SteamBuildId = found.SteamBuildId, Fish = found.Fish,
    });
    Console.WriteLine($"@progress 100 Done: {found.Fish.Count} WEBFISHING fish");
    return 0;
}
catch (Exception e)
{
    Console.WriteLine("ERROR: couldn't read WEBFISHING: " + e.Message);
    return 1;
}

/// <summary>Writes a cache file unless it already holds these bytes.</summary>
static void Put(string path, byte[] bytes)
{
    if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) Console.WriteLine("  skip " + Path.GetFileName(path));
    else File.WriteAllBytes(path, bytes);
}
