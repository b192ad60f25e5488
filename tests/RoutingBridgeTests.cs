/*
 * Tests of RoutingBridge driven through the stubbed hosts. Each test registers moons with DawnLib,
 * and usually their levels with LethalLevelLoader, then starts the chainloader with the bridge. It
 * then calls the hosts' own entry points (price sync, catalogue, terminal predicate, constellation
 * pricing) and checks what the bridge changed. A predicate or cost counts as wrapped when its type
 * is nested in RoutingBridge, and restoration is checked by object identity.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dawn;
using Dawn.Internal;
using HarmonyLib;
using LethalConstellations.ConfigManager;
using LethalConstellations.PluginCore;
using LethalLevelLoader;
using UnityEngine;
using Xunit;

namespace Weltania.Routing.Tests;

/// <summary>
/// This shares DawnLib's GUID but carries another version, so loading it in place of Dawn.Plugin
/// gives the bridge a DawnLib entry that does not match.
/// </summary>
[BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.9.26")]
public sealed class OtherDawnLib : BaseUnityPlugin
{
}

// Patches and registries are static: the tests of this one class run one at a time, and each ends
// by quitting the application, so its patches come off.
public sealed class RoutingBridgeTests : IDisposable
{
    /// <summary>
    /// PurchasePredicate has only a getter, so the tests swap it through its backing field by
    /// reflection.
    /// </summary>
    private static readonly FieldInfo PredicateField = AccessTools.Field(typeof(DawnPurchaseInfo), "<PurchasePredicate>k__BackingField");

    /// <summary>
    /// This runs before each test. It empties the moon and level registries, clears configured
    /// prices, turns the price toggle off and replaces the constellation list with a fresh one.
    /// </summary>
    public RoutingBridgeTests()
    {
        LethalContent.Moons.Clear();
        PatchedContent.ExtendedLevels.Clear();
        Collections.MoonPrices.Clear();
        Configuration.ModifyMoonPrices.Value = false;
        // Names differ in case from the levels' on purpose: they match whatever their case.
        Collections.ConstellationStuff = new()
        {
            new Constellation { consName = "inner", constelMoons = { "EMBER", "Gale", "Ash", "Hale", "Dune", "Fern" } },
            new Constellation { consName = "Outer", constelMoons = { "Frost" } }
        };
        Collections.CurrentConstellation = "Inner";
    }

    public void Dispose() => Application.Quit();

    [Fact]
    public void Load_InstallsHooksOnlyWithThePinnedVersions()
    {
        var ember = Moon("7 Ember");
        var registered = ember.DawnPurchaseInfo.PurchasePredicate;
        var log = new StringWriter();
        Console.SetOut(log);
        Chainloader.Start(typeof(OtherDawnLib), typeof(LethalLevelLoader.Plugin), typeof(LethalConstellations.Plugin), typeof(RoutingBridge));
        // The sync runs here so that any binding would happen. An unchanged predicate then shows
        // nothing was wrapped. Start clears PluginInfos, so the reload below sees only the right
        // versions.
        MoonRegistrationHandler.UpdateAllPrices();
        Assert.Contains("bridge NOT installed", log.ToString());
        Assert.Same(registered, ember.DawnPurchaseInfo.PurchasePredicate);

        Load();
        MoonRegistrationHandler.UpdateAllPrices();
        Assert.NotSame(registered, ember.DawnPurchaseInfo.PurchasePredicate);
    }

    [Fact]
    public void Binding_WrapsEachMatchedMoonAndALateOneAtTheNextSync()
    {
        var ember = Moon("7 Ember");
        // Ash is known to DawnLib only. Adding its level later must make the next price sync wrap
        // it.
        var late = Moon("33 Ash", registered: false);
        Load();
        MoonRegistrationHandler.UpdateAllPrices();
        Assert.True(Wrapped(ember.DawnPurchaseInfo.PurchasePredicate) && Wrapped(ember.DawnPurchaseInfo.Cost));
        Assert.False(Wrapped(late.DawnPurchaseInfo.PurchasePredicate));

        PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = late.Level });
        MoonRegistrationHandler.UpdateAllPrices();
        Assert.True(Wrapped(late.DawnPurchaseInfo.PurchasePredicate));
    }

    [Fact]
    public void ConstellationGuard_HidesAndRefusesMoonsOfAnotherConstellation()
    {
        var ember = Moon("7 Ember");
        // Frost belongs to "Outer" while "Inner" is current. So it is left out of the catalogue,
        // and both of its nodes are swapped for another node.
        var frost = Moon("8 Frost");
        Load();
        var catalogue = MoonRegistrationHandler.DynamicMoonCatalogue();
        Assert.Contains("Ember", catalogue);
        Assert.DoesNotContain("Frost", catalogue);
        Assert.NotSame(frost.RouteNode, Terminal(frost.RouteNode));
        Assert.NotSame(frost.ReceiptNode, Terminal(frost.ReceiptNode));
        Assert.Same(ember.RouteNode, Terminal(ember.RouteNode));
    }

    [Fact]
    public void ConfiguredPrice_ReplacesTheRegisteredOne()
    {
        var ember = Moon("7 Ember");
        Load();
        // No price sync is called here, and the configured 450 still replaces the registered 100.
        Configuration.ModifyMoonPrices.Value = true;
        MoonStuff.ModifyMoonPrices(new() { ["Ember"] = 450 });
        Assert.Equal(450, ember.DawnPurchaseInfo.Cost.Provide());
    }

    [Fact]
    public void Quit_RestoresTheRegisteredPredicateAndCost()
    {
        var frost = Moon("8 Frost");
        var predicate = frost.DawnPurchaseInfo.PurchasePredicate;
        var cost = frost.DawnPurchaseInfo.Cost;
        Load();
        MoonRegistrationHandler.UpdateAllPrices();
        Application.Quit();
        Assert.Same(predicate, frost.DawnPurchaseInfo.PurchasePredicate);
        Assert.Same(cost, frost.DawnPurchaseInfo.Cost);
        // Frost is outside the current constellation. A node that comes back unchanged shows the
        // guard left with the quit.
        Assert.Same(frost.RouteNode, Terminal(frost.RouteNode));
    }

    [Fact]
    public void NeverWrapped_VanillaAndExternalMoonsAndNoWrapperAroundAWrapper()
    {
        // The "lethal_company" namespace is the one IsVanilla checks. The tag on the next moon
        // marks it as external.
        var vanilla = Moon("41 Experimentation", "lethal_company");
        var external = Moon("9 Outer", tag: NamespacedKey.From("dawn_lib", "is_external"));
        var ember = Moon("7 Ember");
        var registered = ember.DawnPurchaseInfo.PurchasePredicate;
        Load();
        // LethalConstellations' price pass alone binds the moons.
        MoonStuff.ModifyMoonPrices(new());
        Assert.True(Wrapped(ember.DawnPurchaseInfo.PurchasePredicate));
        Assert.False(Wrapped(vanilla.DawnPurchaseInfo.PurchasePredicate) || Wrapped(external.DawnPurchaseInfo.PurchasePredicate));

        MoonRegistrationHandler.UpdateAllPrices();
        // Ember was already wrapped before this second sync. Getting the registered predicate back
        // after the quit shows the sync did not wrap the wrapper.
        Application.Quit();
        Assert.Same(registered, ember.DawnPurchaseInfo.PurchasePredicate);
    }

    [Fact]
    public void GuardBranches_LockedHiddenAndFailingRoutes()
    {
        // Cases traced: Gale is locked, so its receipt gives its locked text. Ash is only hidden,
        // so it leaves the catalogue but still routes. Hale is hidden and locked, so it is
        // refused. Dune combines a refusing predicate with hidden. Fern's refusal passes its own
        // reason node through.
        var ember = Moon("7 Ember");
        var gale = Moon("20 Gale", locked: true);
        var ash = Moon("33 Ash", hidden: true);
        var hale = Moon("34 Hale", hidden: true, locked: true);
        var refusal = new Refusal();
        var dune = Moon("35 Dune", predicate: refusal, hidden: true);
        var fern = Moon("36 Fern", predicate: refusal);
        Load();

        Assert.Same(ember.RouteNode, Terminal(ember.RouteNode));
        Assert.Equal("20 Gale is locked.", Terminal(gale.ReceiptNode).displayText);
        Assert.DoesNotContain("Ash", MoonRegistrationHandler.DynamicMoonCatalogue());
        Assert.Same(ash.RouteNode, Terminal(ash.RouteNode));
        Assert.NotSame(hale.RouteNode, Terminal(hale.RouteNode));
        Assert.NotSame(dune.RouteNode, Terminal(dune.RouteNode));
        Assert.Same(refusal.Reason, Terminal(fern.RouteNode));
    }

    [Fact]
    public void PriceFallBack_ToggleOffOrNoConfiguredPriceGivesTheRegisteredOne()
    {
        var ember = Moon("7 Ember");
        var ash = Moon("33 Ash");
        Load();
        Configuration.ModifyMoonPrices.Value = true;
        MoonStuff.ModifyMoonPrices(new() { ["Ember"] = 450 });
        // Ash has no configured price, so it gives the registered 100. After the toggle goes off,
        // Ember gives 100 even though MoonPrices still holds 450. The toggle is therefore expected
        // to be read at each Provide.
        Assert.Equal(100, ash.DawnPurchaseInfo.Cost.Provide());
        Configuration.ModifyMoonPrices.Value = false;
        Assert.Equal(100, ember.DawnPurchaseInfo.Cost.Provide());
    }

    [Fact]
    public void QuitsCare_LeavesALaterPredicateAndASecondQuitAlone()
    {
        var ember = Moon("7 Ember");
        var frost = Moon("8 Frost");
        var registered = frost.DawnPurchaseInfo.PurchasePredicate;
        Load();
        MoonRegistrationHandler.UpdateAllPrices();
        var later = new AlwaysSuccessPredicate();
        // Ember's predicate is replaced after wrapping. The quit must then keep that later
        // predicate rather than restore the registered one.
        PredicateField.SetValue(ember.DawnPurchaseInfo, later);
        Application.Quit();
        Assert.Same(later, ember.DawnPurchaseInfo.PurchasePredicate);
        Assert.Same(registered, frost.DawnPurchaseInfo.PurchasePredicate);

        PredicateField.SetValue(frost.DawnPurchaseInfo, later);
        // A second quit must not restore again, so Frost keeps the predicate set after the first
        // quit.
        Application.Quit();
        Assert.Same(later, frost.DawnPurchaseInfo.PurchasePredicate);
    }

    private sealed class Refusal : ITerminalPurchasePredicate
    {
        internal readonly TerminalNode Reason = ScriptableObject.CreateInstance<TerminalNode>();

        /// <summary>
        /// Every call fails with the same Reason node, so a test can check that exactly this node
        /// reaches the terminal.
        /// </summary>
        public TerminalPurchaseResult CanPurchase() => TerminalPurchaseResult.Fail(Reason);
    }

    /// <summary>
    /// Loads the three hosts and the bridge in the order the game would.
    /// </summary>
    private static void Load() =>
        Chainloader.Start(typeof(Dawn.Plugin), typeof(LethalLevelLoader.Plugin), typeof(LethalConstellations.Plugin), typeof(RoutingBridge));

    // Registers a moon at price 100 with DawnLib and, unless told not to, its level with LethalLevelLoader.
    private static DawnMoonInfo Moon(string planetName, string @namespace = "weltania", ITerminalPurchasePredicate? predicate = null,
        NamespacedKey? tag = null, bool hidden = false, bool locked = false, bool registered = true)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = planetName;
        var info = new DawnMoonInfo(NamespacedKey.From(@namespace, planetName), level,
            new DawnPurchaseInfo(new FixedProvider<int>(100), predicate ?? new AlwaysSuccessPredicate()),
            ScriptableObject.CreateInstance<TerminalNode>(), ScriptableObject.CreateInstance<TerminalNode>(), tag == null ? [] : [tag]);
        LethalContent.Moons.Add(info.Key, info);
        if (registered)
        {
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel
            {
                SelectableLevel = level, IsRouteHidden = hidden, IsRouteLocked = locked, LockedRouteNodeText = planetName + " is locked."
            });
        }
        return info;
    }

    private static bool Wrapped(object value) => value.GetType().DeclaringType == typeof(RoutingBridge);

    /// <summary>
    /// Returns the node itself, not its text, so tests can compare nodes by identity.
    /// </summary>
    private static TerminalNode Terminal(TerminalNode node)
    {
        TerminalPatches.HandlePredicate(ref node);
        return node;
    }
}
