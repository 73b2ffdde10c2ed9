/*
 * Lets other mods veto hammer damage to structures. Registered providers are asked in registration
 * order by Allows, and a single refusal, or any exception a provider throws, denies the damage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMjolnir.Gameplay;

public static class MjolnirProtectionApi
{
    private static readonly List<IMjolnirStructureProtectionProvider> Providers = new();

    public static void Register(IMjolnirStructureProtectionProvider provider)
    {
        if (provider == null) {
            throw new ArgumentNullException(nameof(provider));
        }

        // Duplicate registrations are ignored, so each provider is asked only once per check.
        if (!Providers.Contains(provider)) {
            Providers.Add(provider);
        }
    }

    public static bool Unregister(IMjolnirStructureProtectionProvider provider)
    {
        return Providers.Remove(provider);
    }

    internal static bool Allows(Player? player, Component? target, UnityEngine.Vector3 point)
    {
        // A missing target has nothing to protect, so damage is allowed; with no providers
        // registered, every target is allowed.
        if (target == null) {
            return true;
        }

        foreach (IMjolnirStructureProtectionProvider provider in Providers) {
            try {
                if (!provider.CanDamage(player, target!, point)) {
                    return false;
                }
            }
            catch {
                return false;
            }
        }

        return true;
    }
}
