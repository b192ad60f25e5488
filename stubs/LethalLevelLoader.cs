// Stand-in for the LethalLevelLoader mod: its extended levels and their route state.
using System.Collections.Generic;
using BepInEx;

namespace LethalLevelLoader;

[BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.7.13")]
public sealed class Plugin : BaseUnityPlugin
{
}

public sealed class ExtendedLevel
{
    public SelectableLevel SelectableLevel = null!;
    public bool IsRouteHidden;
    public bool IsRouteLocked;
    public string LockedRouteNodeText = "";

    // "12 Ember" gives "Ember".
    public string NumberlessPlanetName => SelectableLevel.PlanetName.TrimStart("0123456789".ToCharArray()).TrimStart();
}

public static class PatchedContent
{
    public static List<ExtendedLevel> ExtendedLevels { get; } = new();
}
