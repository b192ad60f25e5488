/*
 * Reroutes and reprices modded moons in the terminal so that routing follows the current
 * constellation and each level's hidden and locked state. At startup it checks the three
 * frameworks' exact versions, then installs Harmony hooks that call SyncPrefix before Dawn's price
 * and catalogue updates and after the constellation price pass. SyncPrefix swaps each eligible
 * moon's stored purchase predicate and cost provider for a Guard and a Price, recording the
 * originals in the static Bound map. RoutePrefix uses the Guard to swap a terminal node for a
 * denial node. Shutdown on application quit removes the hooks and puts back whichever originals
 * are still displaced.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using LethalConstellations.PluginCore;
using LethalLevelLoader;
using UnityEngine;

namespace Weltania.Routing;

[BepInPlugin(Id, "Weltania Constellations Dawn Bridge", "0.2.1")]
[BepInDependency("com.github.darmuh.LethalConstellations", "0.3.3")]
[BepInDependency("com.github.teamxiaolan.dawnlib", "0.9.25")]
[BepInDependency("imabatby.lethallevelloader", "1.7.13")]
public sealed class RoutingBridge : BaseUnityPlugin
{
    public const string Id = "weltania.compat.constellationsdawn";
    /// <summary>
    /// Assigned in Awake before any hook is installed, so the static hooks can always log.
    /// </summary>
    private static ManualLogSource Log = null!;
    /// <summary>
    /// The predicate and cost are written in place on Dawn's existing purchase info, so these two
    /// fields are reached by reflection.
    /// </summary>
    private static readonly FieldInfo PredicateField = AccessTools.Field(
        typeof(DawnPurchaseInfo),
        "<PurchasePredicate>k__BackingField"
    );
    private static readonly FieldInfo CostField = AccessTools.Field(
        typeof(DawnPurchaseInfo),
        "<Cost>k__BackingField"
    );
    /// <summary>
    /// Read with a null target, so it must be a static member of Collections.
    /// </summary>
    private static readonly FieldInfo MoonPricesField = AccessTools.Field(
        typeof(LethalConstellations.PluginCore.Collections),
        "MoonPrices"
    );
    private static readonly Type ConfigType = typeof(LethalConstellations.PluginCore.Collections).Assembly
        .GetType("LethalConstellations.ConfigManager.Configuration");
    private static readonly PropertyInfo ModifyPricesProperty = ConfigType.GetProperty(
        "ModifyMoonPrices",
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
    );
    /// <summary>
    /// Keyed by purchase-info reference. An entry is made once per purchase and kept until
    /// Shutdown, so the first captured originals survive repeated syncs.
    /// </summary>
    private static readonly Dictionary<DawnPurchaseInfo, Binding> Bound = new();
    /// <summary>
    /// Blocks re-entry while a sync runs. The finally block clears it even when a sync throws.
    /// </summary>
    private static bool syncing;
    /// <summary>
    /// Starts at -1 so the first sync always logs its counts, because pending is never negative.
    /// </summary>
    private static int lastPending = -1;
    private HarmonyLib.Harmony? harmony;
    private bool cleanedUp;

    /// <summary>
    /// Guard and Price keep a back-reference to this object, so they read the Level that each sync
    /// refreshes.
    /// </summary>
    private sealed class Binding
    {
        internal readonly DawnMoonInfo Info;
        internal LethalLevelLoader.ExtendedLevel Level;
        internal ITerminalPurchasePredicate OriginalPredicate;
        internal IProvider<int> OriginalPrice;
        internal readonly Guard Guard;
        internal readonly Price Price;
        /// <summary>
        /// Null at first so the first computed price is always logged.
        /// </summary>
        internal int? LastLoggedPrice;

        internal Binding(DawnMoonInfo info, LethalLevelLoader.ExtendedLevel level)
        {
            Info = info;
            Level = level;
            Guard = new Guard(this);
            Price = new Price(this);
        }
    }

    private void Awake()
    {
        Log = Logger;
        string[] ids = { "com.github.teamxiaolan.dawnlib", "imabatby.lethallevelloader", "com.github.darmuh.LethalConstellations" };
        string[] pinned = { "0.9.25", "1.7.13", "0.3.3" };
        for (int i = 0; i < ids.Length; i++)
        {
            // Exact string comparison: any other version, newer ones too, only logs an error and
            // leaves the game unpatched.
            if (Chainloader.PluginInfos[ids[i]].Metadata.Version.ToString() != pinned[i])
            {
                Logger.LogError("Unsupported framework version; bridge NOT installed.");
                return;
            }
        }
        // The true argument makes a missing type throw instead of returning null.
        var moonType = typeof(DawnPurchaseInfo).Assembly.GetType("Dawn.MoonRegistrationHandler", true);
        var terminalType = typeof(DawnPurchaseInfo).Assembly.GetType("Dawn.Internal.TerminalPatches", true);
        var consType = typeof(LethalConstellations.PluginCore.Collections).Assembly.GetType("LethalConstellations.PluginCore.MoonStuff", true);
        MethodInfo[] targets = {
            AccessTools.Method(moonType, "UpdateAllPrices"),
            AccessTools.Method(moonType, "DynamicMoonCatalogue"),
            AccessTools.Method(terminalType, "HandlePredicate"),
            AccessTools.Method(consType, "ModifyMoonPrices")
        };
        // All lookups are checked before the Harmony instance exists, so a failure here leaves
        // nothing patched.
        if (PredicateField == null || CostField == null || MoonPricesField == null || ModifyPricesProperty == null)
        {
            throw new InvalidOperationException("Reviewed backing fields/config contract absent.");
        }
        foreach (var target in targets)
        {
            if (target == null)
            {
                throw new MissingMethodException("Reviewed semantic hook missing.");
            }
        }
        harmony = new HarmonyLib.Harmony(Id);
        try
        {
            var sync = new HarmonyMethod(typeof(RoutingBridge).GetMethod(nameof(SyncPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            // The first two hooks sync before Dawn reads prices or builds the catalogue. The
            // fourth is a postfix, so the sync runs after the constellation price table has been
            // filled.
            harmony.Patch(targets[0], prefix: sync);
            harmony.Patch(targets[1], prefix: sync);
            harmony.Patch(targets[2], prefix: new HarmonyMethod(typeof(RoutingBridge).GetMethod(nameof(RoutePrefix), BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(targets[3], postfix: sync);
            // Cleanup is tied to process exit rather than to this component's lifetime (see
            // OnDestroy).
            Application.quitting += Shutdown;
            Logger.LogInfo("Bridge 0.2.1 hooks installed; process-lifetime cleanup; native bindings still PENDING.");
        }
        catch
        {
            // Removes any hooks already applied before the exception is rethrown.
            harmony.UnpatchSelf();
            throw;
        }
    }

    private static void SyncPrefix()
    {
        // Makes nested calls no-ops. One example is RoutePrefix calling in while a sync is already
        // running.
        if (syncing)
        {
            return;
        }
        syncing = true;
        try
        {
            int pending = 0;
            foreach (var info in Dawn.LethalContent.Moons.Values)
            {
                // Vanilla moons, moons tagged as external, and moons without a level are never
                // bound.
                if (info == null || info.Level == null || info.Key.IsVanilla() || info.HasTag(NamespacedKey.From("dawn_lib", "is_external")))
                {
                    continue;
                }
                LethalLevelLoader.ExtendedLevel? level = null;
                foreach (var candidate in LethalLevelLoader.PatchedContent.ExtendedLevels)
                {
                    // Matched by reference to the same SelectableLevel. A moon with no match
                    // counts as pending and is retried on the next sync.
                    if (ReferenceEquals(candidate.SelectableLevel, info.Level))
                    {
                        level = candidate;
                        break;
                    }
                }
                if (level == null)
                {
                    pending++;
                    continue;
                }
                var purchase = info.DawnPurchaseInfo;
                if (!Bound.TryGetValue(purchase, out var bound))
                {
                    bound = new Binding(info, level);
                    Bound.Add(purchase, bound);
                }
                // Refreshed on each pass, so the Guard and Price always use the current matching
                // ExtendedLevel.
                bound.Level = level;
                var predicate = (ITerminalPurchasePredicate?)PredicateField.GetValue(purchase);
                // If the field doesn't hold this Guard (first bind, or something else replaced
                // it), its current value becomes the new original. A repeated sync therefore never
                // wraps the Guard in itself.
                if (!ReferenceEquals(predicate, bound.Guard))
                {
                    bound.OriginalPredicate = predicate!;
                    PredicateField.SetValue(purchase, bound.Guard);
                    Log.LogInfo("BOUND " + level.NumberlessPlanetName + " predicate-field verified=" + ReferenceEquals(PredicateField.GetValue(purchase), bound.Guard));
                }
                var provider = (IProvider<int>?)CostField.GetValue(purchase);
                if (!ReferenceEquals(provider, bound.Price))
                {
                    bound.OriginalPrice = provider!;
                    CostField.SetValue(purchase, bound.Price);
                }
                // The price is logged only when it changes. For example, 500 then 700 gives two
                // log lines, and further syncs at 700 give none.
                var price = bound.Price.Provide();
                if (bound.LastLoggedPrice != price)
                {
                    Log.LogInfo("PRICE " + level.NumberlessPlanetName + " base=" + price + "; stored-provider verified=" + ReferenceEquals(CostField.GetValue(purchase), bound.Price));
                    bound.LastLoggedPrice = price;
                }
            }
            if (pending != lastPending)
            {
                Log.LogInfo("Native bindings=" + Bound.Count + "; awaiting LLL registration=" + pending);
                lastPending = pending;
            }
        }
        finally
        {
            syncing = false;
        }
    }

    private static void RoutePrefix(ref TerminalNode node)
    {
        // Syncs first so that moons registered since the last sync are covered.
        SyncPrefix();
        foreach (var bound in Bound.Values)
        {
            // Only the first binding whose route or receipt node matches is handled, then the
            // method returns. Nodes that match nothing pass through unchanged.
            if (!ReferenceEquals(node, bound.Info.RouteNode) && !ReferenceEquals(node, bound.Info.ReceiptNode))
            {
                continue;
            }
            var result = bound.Guard.CanPurchase();
            var failed = result as TerminalPurchaseResult.FailedPurchaseResult;
            var hidden = result as TerminalPurchaseResult.HiddenPurchaseResult;
            // A hidden result counts as a denial only when it is marked as a failure.
            if (failed != null || (hidden != null && hidden.IsFailure))
            {
                Log.LogInfo("DENIED " + bound.Level.NumberlessPlanetName + " in " + LethalConstellations.PluginCore.Collections.CurrentConstellation + " (preview or confirm)");
                node = failed != null ? failed.ReasonNode : hidden!.ReasonNode;
            }
            else
            {
                Log.LogInfo("ALLOWED " + bound.Level.NumberlessPlanetName + " in " + LethalConstellations.PluginCore.Collections.CurrentConstellation + "; base price=" + bound.Price.Provide());
            }
            return;
        }
    }

    /// <summary>
    /// Case-insensitive on both names. Every constellation carrying the current name is searched,
    /// and false is returned when none lists the moon.
    /// </summary>
    private static bool InCurrentConstellation(string moon)
    {
        foreach (var constellation in LethalConstellations.PluginCore.Collections.ConstellationStuff)
        {
            if (!string.Equals(constellation.consName, LethalConstellations.PluginCore.Collections.CurrentConstellation, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (var candidate in constellation.constelMoons)
            {
                if (string.Equals(candidate, moon, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false with value 0 when the toggle is missing or off, when the field holds another
    /// type, or when the level is not a key in the price table.
    /// </summary>
    private static bool TryConfiguredPrice(LethalLevelLoader.ExtendedLevel level, out int value)
    {
        value = 0;
        var config = (BepInEx.Configuration.ConfigEntry<bool>?)ModifyPricesProperty.GetValue(null, null);
        if (config == null || !config.Value)
        {
            return false;
        }
        return MoonPricesField.GetValue(null) is Dictionary<LethalLevelLoader.ExtendedLevel, int> map && map.TryGetValue(level, out value);
    }

    /// <summary>
    /// Check order matters. A moon outside the current constellation is always a hidden failure,
    /// whatever the original predicate says. A hidden route stays hidden. A locked visible route
    /// fails with its locked text. Otherwise the original predicate decides.
    /// </summary>
    private sealed class Guard : ITerminalPurchasePredicate
    {
        private readonly Binding binding;
        private TerminalNode? denied;

        internal Guard(Binding binding)
        {
            this.binding = binding;
        }

        public TerminalPurchaseResult CanPurchase()
        {
            var level = binding.Level;
            if (!InCurrentConstellation(level.NumberlessPlanetName))
            {
                return TerminalPurchaseResult.Hidden().SetFailure(true);
            }
            var inner = binding.OriginalPredicate.CanPurchase();
            if (level.IsRouteHidden)
            {
                bool innerHidden = inner is TerminalPurchaseResult.HiddenPurchaseResult hidden && hidden.IsFailure;
                // The original result counts as a failure unless it is a success or a non-failing
                // hidden result. For example, an original Fail makes this true, so a hidden route
                // becomes a hidden failure even when it is unlocked.
                bool innerFailure = !(inner is TerminalPurchaseResult.SuccessPurchaseResult) &&
                    !(inner is TerminalPurchaseResult.HiddenPurchaseResult && !innerHidden);
                return TerminalPurchaseResult.Hidden().SetFailure(level.IsRouteLocked || innerFailure);
            }
            if (level.IsRouteLocked)
            {
                // Created once per Guard and reused. Its text is refreshed on every call.
                if (denied == null)
                {
                    denied = ScriptableObject.CreateInstance<TerminalNode>();
                }
                denied.displayText = level.LockedRouteNodeText;
                denied.clearPreviousText = true;
                return TerminalPurchaseResult.Fail(denied);
            }
            return inner;
        }
    }

    private sealed class Price : IProvider<int>
    {
        private readonly Binding binding;

        internal Price(Binding binding)
        {
            this.binding = binding;
        }

        public int Provide()
        {
            // A price configured for the constellations and present in its table wins; otherwise
            // the captured original provider decides.
            return TryConfiguredPrice(binding.Level, out int configured) ? configured : binding.OriginalPrice.Provide();
        }
    }

    private void OnDestroy()
    {
        // The hooks and swapped fields stay live after this component goes, because cleanup waits
        // for application quit.
        Log.LogInfo("Bridge bootstrap destroyed; retaining hooks until Application.quitting.");
    }

    private void Shutdown()
    {
        // Runs at most once. Unsubscribing too keeps a repeated quit event from doing any work.
        if (cleanedUp)
        {
            return;
        }
        cleanedUp = true;
        Application.quitting -= Shutdown;
        harmony?.UnpatchSelf();
        foreach (var item in Bound)
        {
            // Restores an original only where the field still holds this bridge's wrapper, so a
            // later replacement by other code is left alone.
            if (ReferenceEquals(PredicateField.GetValue(item.Key), item.Value.Guard))
            {
                PredicateField.SetValue(item.Key, item.Value.OriginalPredicate);
            }
            if (ReferenceEquals(CostField.GetValue(item.Key), item.Value.Price))
            {
                CostField.SetValue(item.Key, item.Value.OriginalPrice);
            }
        }
        Bound.Clear();
        // Reset so that any later sync logs its counts again.
        lastPending = -1;
    }
}
