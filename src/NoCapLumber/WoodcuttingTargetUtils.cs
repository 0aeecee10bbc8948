/*
 * Decides whether a GameObject counts as a woodcutting target and caches the answer per object. A
 * target is any object with a tree or log component, an IDestructible whose type includes the Tree
 * flag, or a Destructible with StaticPhysics whose normalised name contains a stump token. The
 * cache keeps each object's name and recomputes the answer whenever the name changes.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace NoCapLumber
{
    internal static class WoodcuttingTargetUtils
    {
        /// <summary>
        /// Each token is matched as a lowercase substring of the normalised name.
        /// </summary>
        private static readonly string[] StumpNameTokens =
        {
            "stub",
            "stump",
            "stomp"
        };

        /// <summary>
        /// Keys are held weakly, so an entry is dropped along with its GameObject.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, TargetClassification> TargetCache = new ConditionalWeakTable<GameObject, TargetClassification>();
        private sealed class TargetClassification
        {
            public bool Initialized;
            public bool IsWoodcuttingTarget;
            public string CachedName = string.Empty;
        }

        public static bool IsWoodcuttingTarget(GameObject target)
        {
            if (target == null)
            {
                return false;
            }

            TargetClassification entry = TargetCache.GetOrCreateValue(target);
            string currentName = target.name ?? string.Empty;
            // A new entry, or a name that differs from the cached one, triggers classification
            // again.
            if (!entry.Initialized || !string.Equals(entry.CachedName, currentName, StringComparison.Ordinal))
            {
                entry.CachedName = currentName;
                entry.IsWoodcuttingTarget = ComputeIsWoodcuttingTarget(target, currentName);
                entry.Initialized = true;
            }

            return entry.IsWoodcuttingTarget;
        }

        private static bool ComputeIsWoodcuttingTarget(GameObject target, string targetName)
        {
            if (target.GetComponent<TreeBase>() != null || target.GetComponent<TreeLog>() != null)
            {
                return true;
            }

            IDestructible destructible = target.GetComponent<IDestructible>();
            // This is a bit-flag test: any type that includes Tree qualifies, even if it has other
            // flags too.
            if (destructible != null && (destructible.GetDestructibleType() & DestructibleType.Tree) != DestructibleType.None)
            {
                return true;
            }

            return IsLikelyStumpDestructible(target, targetName);
        }

        public static bool IsLikelyStumpName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // For example, " Stump_Birch(Clone)" normalises to "stump_birch", which contains
            // "stump", so the result is true.
            string normalized = NormalizeName(name);
            for (int i = 0; i < StumpNameTokens.Length; i++)
            {
                if (normalized.IndexOf(StumpNameTokens[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsLikelyStumpDestructible(GameObject target, string targetName)
        {
            // Both the Destructible and StaticPhysics checks must pass before the name is looked
            // at.
            if (target.GetComponent<Destructible>() == null)
            {
                return false;
            }

            if (target.GetComponent<StaticPhysics>() == null)
            {
                return false;
            }

            return IsLikelyStumpName(targetName);
        }

        private static string NormalizeName(string name)
        {
            string normalized = name.Trim();
            // Everything from the first "(Clone)" onward is dropped, in any letter case.
            int cloneIndex = normalized.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
            if (cloneIndex >= 0)
            {
                normalized = normalized.Substring(0, cloneIndex);
            }

            return normalized.Trim().ToLowerInvariant();
        }
    }
}
