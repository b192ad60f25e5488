// Stand-in for the DawnLib mod: its moon registry, purchase rules and the terminal code that reads them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "0.9.25")]
    public sealed class Plugin : BaseUnityPlugin
    {
    }

    public sealed record NamespacedKey(string Namespace, string Key)
    {
        public static NamespacedKey From(string @namespace, string key) => new(@namespace, key);

        public bool IsVanilla() => Namespace == "lethal_company";
    }

    public interface IProvider<T>
    {
        T Provide();
    }

    public sealed class FixedProvider<T> : IProvider<T>
    {
        private readonly T value;

        public FixedProvider(T value) => this.value = value;

        public T Provide() => value;
    }

    public interface ITerminalPurchasePredicate
    {
        TerminalPurchaseResult CanPurchase();
    }

    public sealed class AlwaysSuccessPredicate : ITerminalPurchasePredicate
    {
        public TerminalPurchaseResult CanPurchase() => TerminalPurchaseResult.Success();
    }

    public abstract class TerminalPurchaseResult
    {
        public static SuccessPurchaseResult Success() => new();

        public static FailedPurchaseResult Fail(TerminalNode reasonNode) => new(reasonNode);

        public static HiddenPurchaseResult Hidden() => new();

        public sealed class SuccessPurchaseResult : TerminalPurchaseResult
        {
        }

        public sealed class FailedPurchaseResult : TerminalPurchaseResult
        {
            internal FailedPurchaseResult(TerminalNode reasonNode) => ReasonNode = reasonNode;

            public TerminalNode ReasonNode { get; }
        }

        public sealed class HiddenPurchaseResult : TerminalPurchaseResult
        {
            public bool IsFailure { get; private set; }
            public TerminalNode ReasonNode { get; } = ScriptableObject.CreateInstance<TerminalNode>();

            public HiddenPurchaseResult SetFailure(bool isFailure)
            {
                IsFailure = isFailure;
                return this;
            }
        }
    }

    public sealed class DawnPurchaseInfo
    {
        public DawnPurchaseInfo(IProvider<int> cost, ITerminalPurchasePredicate purchasePredicate)
        {
            Cost = cost;
            PurchasePredicate = purchasePredicate;
        }

        public IProvider<int> Cost { get; }
        public ITerminalPurchasePredicate PurchasePredicate { get; }
    }

    public sealed class DawnMoonInfo
    {
        private readonly HashSet<NamespacedKey> tags;

        public DawnMoonInfo(NamespacedKey key, SelectableLevel level, DawnPurchaseInfo purchaseInfo, TerminalNode routeNode, TerminalNode receiptNode, params NamespacedKey[] tags)
        {
            Key = key;
            Level = level;
            DawnPurchaseInfo = purchaseInfo;
            RouteNode = routeNode;
            ReceiptNode = receiptNode;
            this.tags = new HashSet<NamespacedKey>(tags);
        }

        public NamespacedKey Key { get; }
        public SelectableLevel Level { get; }
        public DawnPurchaseInfo DawnPurchaseInfo { get; }
        public TerminalNode RouteNode { get; }
        public TerminalNode ReceiptNode { get; }

        public bool HasTag(NamespacedKey tag) => tags.Contains(tag);
    }

    public static class LethalContent
    {
        public static Dictionary<NamespacedKey, DawnMoonInfo> Moons { get; } = new();
    }

    // The three methods below are patched by Harmony, so none may be inlined into a caller.
    public static class MoonRegistrationHandler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateAllPrices()
        {
            foreach (var moon in LethalContent.Moons.Values)
            {
                moon.RouteNode.itemCost = moon.DawnPurchaseInfo.Cost.Provide();
            }
        }

        // The terminal's moon list, name and price, of every moon whose predicate does not answer hidden.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string DynamicMoonCatalogue()
        {
            var catalogue = new StringBuilder();
            foreach (var moon in LethalContent.Moons.Values)
            {
                if (moon.DawnPurchaseInfo.PurchasePredicate.CanPurchase() is not TerminalPurchaseResult.HiddenPurchaseResult)
                {
                    catalogue.AppendLine($"* {moon.Level.PlanetName} ${moon.RouteNode.itemCost}");
                }
            }
            return catalogue.ToString();
        }
    }
}

namespace Dawn.Internal
{
    public static class TerminalPatches
    {
        // A moon's route or receipt node gives way to the reason node of a failing predicate.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandlePredicate(ref TerminalNode node)
        {
            foreach (var moon in LethalContent.Moons.Values)
            {
                if (node != moon.RouteNode && node != moon.ReceiptNode)
                {
                    continue;
                }
                switch (moon.DawnPurchaseInfo.PurchasePredicate.CanPurchase())
                {
                    case TerminalPurchaseResult.FailedPurchaseResult failed:
                        node = failed.ReasonNode;
                        break;
                    case TerminalPurchaseResult.HiddenPurchaseResult { IsFailure: true } hidden:
                        node = hidden.ReasonNode;
                        break;
                }
                return;
            }
        }
    }
}
