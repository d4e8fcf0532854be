// Stand-in for BepInEx 5's Paths: where BepInEx keeps its folders. Host-driving: SetRoot(dir) puts
// the BepInEx folder at dir (config files go to dir/config). Until then it is ./BepInEx.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            SetRoot(Path.Combine(Environment.CurrentDirectory, "BepInEx"));
        }

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        public static void SetRoot(string dir)
        {
            BepInExRootPath = Path.GetFullPath(dir);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
