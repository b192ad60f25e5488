// Does the host's part: the game and BepInEx register content, load the plug-ins and drive the terminal.
using System;
using BepInEx.Bootstrap;
using Dawn;
using Dawn.Internal;
using LethalConstellations.ConfigManager;
using LethalConstellations.PluginCore;
using LethalLevelLoader;
using UnityEngine;
using Weltania.Routing;

// Each call registers the moon with DawnLib at the given price. The planet name keeps its number,
// which the constellation lists and price keys leave out.
var ember = Moon("7 Ember", 300);
var gale = Moon("20 Gale", 500);
var ash = Moon("33 Ash", 200);
var frost = Moon("8 Frost", 150);
// Ash is held back here and its level is added only between the two catalogue prints.
foreach (var moon in new[] { ember, gale, frost })
{
    PatchedContent.ExtendedLevels.Add(new ExtendedLevel
    {
        SelectableLevel = moon.Level,
        IsRouteLocked = moon == gale,
        LockedRouteNodeText = "Gale's route is locked until the storm passes."
    });
}
Collections.ConstellationStuff.Add(new Constellation { consName = "Inner", constelMoons = { "Ember", "Gale", "Ash" } });
Collections.ConstellationStuff.Add(new Constellation { consName = "Outer", constelMoons = { "Frost" } });
Collections.CurrentConstellation = "Inner";

// All metadata is recorded before any Awake runs, and RoutingBridge comes last, so it wakes after
// the three hosts.
Chainloader.Start(typeof(Dawn.Plugin), typeof(LethalLevelLoader.Plugin), typeof(LethalConstellations.Plugin), typeof(RoutingBridge));

// The toggle must be on first, because ModifyMoonPrices clears its prices and returns at once
// while it is off. Ember is keyed by its numberless name: 450 against the registered 300.
Configuration.ModifyMoonPrices.Value = true;
MoonStuff.ModifyMoonPrices(new() { ["Ember"] = 450 });

PrintCatalogue();
PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = ash.Level });
PrintCatalogue();

foreach (var moon in LethalContent.Moons.Values)
{
    Console.WriteLine("> " + Terminal(moon.RouteNode));
    Console.WriteLine("> " + Terminal(moon.ReceiptNode));
}

// Destroying the manager object sends OnDestroy to each plug-in, and Quit then raises quitting.
// The last two prints show the state after that teardown.
UnityEngine.Object.Destroy(Chainloader.ManagerObject);
Application.Quit();
PrintCatalogue();
Console.WriteLine("> " + Terminal(frost.RouteNode));

static DawnMoonInfo Moon(string planetName, int price)
{
    var level = ScriptableObject.CreateInstance<SelectableLevel>();
    level.PlanetName = planetName;
    var info = new DawnMoonInfo(NamespacedKey.From("weltania", planetName), level,
        new DawnPurchaseInfo(new FixedProvider<int>(price), new AlwaysSuccessPredicate()),
        Node("Route to " + planetName + "?"), Node("Routing to " + planetName + "."));
    // Dictionary.Add throws on a repeated key, so one planet name cannot be registered twice.
    LethalContent.Moons.Add(info.Key, info);
    return info;
}

static TerminalNode Node(string text)
{
    var node = ScriptableObject.CreateInstance<TerminalNode>();
    node.displayText = text;
    return node;
}

static void PrintCatalogue()
{
    // The catalogue prints RouteNode.itemCost, not the cost provider, so costs are copied into the
    // nodes first.
    MoonRegistrationHandler.UpdateAllPrices();
    Console.Write(MoonRegistrationHandler.DynamicMoonCatalogue());
}

static string Terminal(TerminalNode node)
{
    // The node may be swapped through ref. A node of no moon comes back unchanged.
    TerminalPatches.HandlePredicate(ref node);
    return node.displayText;
}
