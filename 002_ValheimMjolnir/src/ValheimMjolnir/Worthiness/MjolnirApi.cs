using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Worthiness;

/// <summary>
/// The door other mods use to register their own worthiness providers with Mjolnir.
/// </summary>
public static class MjolnirApi
{
    /// <summary>
    /// Registration order is kept, and RegisteredProviders hands out this list itself, so later
    /// changes show through to anyone holding it.
    /// </summary>
    private static readonly List<IMjolnirWorthinessProvider> Providers = new List<IMjolnirWorthinessProvider>();

    /// <summary>
    /// Registers a provider. Registering the same instance twice has no further effect.
    /// </summary>
    public static void RegisterWorthinessProvider(IMjolnirWorthinessProvider provider)
    {
        if (provider == null)
        {
            throw new ArgumentNullException(nameof(provider));
        }

        // Contains goes by the provider's Equals, so a provider already registered is skipped and
        // each appears once.
        if (!Providers.Contains(provider))
        {
            Providers.Add(provider);
        }
    }

    /// <summary>
    /// Removes a provider.
    /// </summary>
    public static void UnregisterWorthinessProvider(IMjolnirWorthinessProvider provider)
    {
        // Removing a provider that was never registered, or null, does nothing.
        Providers.Remove(provider);
    }

    /// <summary>
    /// The name earlier builds of this door went by, kept so a provider written
    /// against it still compiles.
    /// </summary>
    public static void RegisterWorthinessLevelProvider(IMjolnirWorthinessLevelProvider provider)
        => RegisterWorthinessProvider(provider);

    /// <summary>
    /// The name earlier builds of this door went by, kept for the same reason as
    /// <see cref="RegisterWorthinessLevelProvider"/>.
    /// </summary>
    public static void UnregisterWorthinessLevelProvider(IMjolnirWorthinessLevelProvider provider)
        => UnregisterWorthinessProvider(provider);

    /// <summary>
    /// What has been registered, in the order it was registered.
    /// </summary>
    internal static IReadOnlyList<IMjolnirWorthinessProvider> RegisteredProviders => Providers;
}
