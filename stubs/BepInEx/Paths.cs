// Stands in for BepInEx's Paths: the BepInEx folders of the running game, set by the chainloader.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
