/*
 * Keeps a list of providers that can veto Mjolnir damage to a target. Allows asks each provider in
 * registration order and denies on the first refusal or the first exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    public static class MjolnirProtectionApi
    {
        /// <summary>
        /// Kept in registration order; Contains, which uses the provider's equality, stops
        /// duplicates.
        /// </summary>
        private static readonly List<IMjolnirStructureProtectionProvider> Providers = new();

        // Register from the consuming mod's Awake(); Allows() invokes all registered providers.
        public static void Register(IMjolnirStructureProtectionProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException(nameof(provider));
            }

            if (!Providers.Contains(provider))
            {
                Providers.Add(provider);
            }
        }

        /// <summary>
        /// Returns false when the provider was not registered.
        /// </summary>
        public static bool Unregister(IMjolnirStructureProtectionProvider provider)
        {
            return Providers.Remove(provider);
        }

        internal static bool Allows(Player player, Component target, Vector3 point)
        {
            // Uses Unity's overloaded equality for Component, so a destroyed target is also
            // allowed without asking any provider.
            if (target == null)
            {
                return true;
            }

            // With no providers registered the loop is skipped and damage is allowed.
            foreach (var provider in Providers)
            {
                try
                {
                    if (!provider.CanDamage(player, target, point))
                    {
                        return false;
                    }
                }
                catch
                {
                    // Never expose a provider's target merely because its check threw.
                    return false;
                }
            }

            return true;
        }
    }
}
