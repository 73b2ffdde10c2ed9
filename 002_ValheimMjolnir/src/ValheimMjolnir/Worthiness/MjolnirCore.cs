/*
 * Connects game events and companion mods to the worthiness system. Harmony postfixes on damage,
 * creature death and player death pass each event to MjolnirDeedObserver.Current, and do nothing
 * when it is unset. MjolnirApi keeps one provider list, which other code reads through
 * RegisteredProviders.
 */
namespace ValheimMjolnir.Worthiness;
[HarmonyLib.HarmonyPatch] internal static class DeedPatches
{
    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })][HarmonyLib.HarmonyPostfix]
    private static void NoteDamage(Character __instance, HitData hit)=>MjolnirDeedObserver.Current?.ObserveDamage(__instance,hit);
    [HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")][HarmonyLib.HarmonyPostfix]
    private static void NoteCreatureDeath(Character __instance)=>MjolnirDeedObserver.Current?.ObserveDeath(__instance);
    [HarmonyLib.HarmonyPatch(typeof(Player), "OnDeath")][HarmonyLib.HarmonyPostfix]
    private static void NotePlayerDeath(Player __instance)=>MjolnirDeedObserver.Current?.ObservePlayerDeath(__instance);
}
/// <summary>Public registration surface for companion mods.</summary>
public static class MjolnirApi {
    internal static System.Collections.Generic.IReadOnlyList<IMjolnirWorthinessProvider> RegisteredProviders => Providers;
    private static readonly System.Collections.Generic.List<IMjolnirWorthinessProvider> Providers=new();
    /// <summary>
    /// Null throws an exception. A second registration of the same provider is ignored, so one
    /// Unregister removes it.
    /// </summary>
    public static void RegisterWorthinessProvider(IMjolnirWorthinessProvider provider){if(provider==null)throw new System.ArgumentNullException(nameof(provider));if(!Providers.Contains(provider))Providers.Add(provider);}
    public static void UnregisterWorthinessProvider(IMjolnirWorthinessProvider provider)=>Providers.Remove(provider);
    /// <summary>
    /// Level providers go into the same list, because they are passed as
    /// IMjolnirWorthinessProvider.
    /// </summary>
    public static void RegisterWorthinessLevelProvider(IMjolnirWorthinessLevelProvider provider)=>RegisterWorthinessProvider(provider);
    public static void UnregisterWorthinessLevelProvider(IMjolnirWorthinessLevelProvider provider)=>UnregisterWorthinessProvider(provider);
}
