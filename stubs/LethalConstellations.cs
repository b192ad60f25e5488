// Stand-in for the LethalConstellations mod: constellations, the current one, and configured moon prices.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using LethalLevelLoader;

namespace LethalConstellations
{
    [BepInPlugin("com.github.darmuh.LethalConstellations", "LethalConstellations", "0.3.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }
}

namespace LethalConstellations.ConfigManager
{
    public static class Configuration
    {
        public static ConfigEntry<bool> ModifyMoonPrices { get; } = new(false);
    }
}

namespace LethalConstellations.PluginCore
{
    public sealed class Constellation
    {
        public string consName = "";
        public List<string> constelMoons = new();
    }

    public static class Collections
    {
        public static List<Constellation> ConstellationStuff = new();
        public static string CurrentConstellation = "";
        public static Dictionary<ExtendedLevel, int> MoonPrices = new();
    }

    public static class MoonStuff
    {
        // Prices are configured by numberless planet name; with the toggle off, none applies.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ModifyMoonPrices(Dictionary<string, int> configuredPrices)
        {
            Collections.MoonPrices.Clear();
            if (!ConfigManager.Configuration.ModifyMoonPrices.Value)
            {
                return;
            }
            foreach (var level in PatchedContent.ExtendedLevels)
            {
                if (configuredPrices.TryGetValue(level.NumberlessPlanetName, out int price))
                {
                    Collections.MoonPrices[level] = price;
                }
            }
        }
    }
}
