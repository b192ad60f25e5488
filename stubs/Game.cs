// Stand-in for the game's own assembly: the terminal's node and the level that a moon routes to.
using UnityEngine;

public sealed class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int itemCost;
}

public sealed class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
}
