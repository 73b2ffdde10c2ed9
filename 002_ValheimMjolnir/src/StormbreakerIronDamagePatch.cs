/*
 * Sets the hammer's numbers by quality. Damage and maximum durability results are replaced, attack
 * stamina halves at quality 8, and the movement modifier is swapped in only while UpdateModifiers
 * or the tooltip runs. That modifier is restored afterward even if the call throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

// Damage is replaced in ItemData.GetDamage: blunt and lightning by quality.
[HarmonyPatch]
internal static class StormbreakerIronDamagePatch
{
    static IEnumerable<MethodBase> TargetMethods() => typeof(ItemDrop.ItemData).GetMethods(
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(m => m.Name == "GetDamage" && m.ReturnType == typeof(HitData.DamageTypes)).Cast<MethodBase>();

    // A positive quality argument, as passed by tooltips, overrides the item's own quality.
    static void Postfix(ItemDrop.ItemData __instance, MethodBase __originalMethod, object[] __args,
        ref HitData.DamageTypes __result)
    {
        // Only the two hammer names are changed; every other item keeps the game's damage.
        if (__instance.m_shared == null || (__instance.m_shared.m_name != "$item_jalledex_mjolnir" &&
                __instance.m_shared.m_name != "Stormcaller")) return;
        int quality = __instance.m_quality;
        var methodParameters = __originalMethod.GetParameters();
        for (int i = 0; i < methodParameters.Length; i++)
        {
            if (methodParameters[i].ParameterType == typeof(int) && methodParameters[i].Name.IndexOf(
                "quality", StringComparison.OrdinalIgnoreCase) >= 0 && (int)__args[i] > 0) quality = (int)__args[i];
        }
        // Stormcaller damage uses quality 7 or 8 only, so 3 becomes 7 and 9 becomes 8.
        if (__instance.m_shared.m_name == "Stormcaller") quality = Math.Max(7, Math.Min(8, quality));
        // Every damage type other than blunt and lightning is zero in the new result.
        __result = new HitData.DamageTypes { m_blunt = StormDamage.Physical(quality), m_lightning = StormDamage.Lightning(quality) };
        if (__instance.m_shared.m_name == "Stormcaller" && StormWeaponMode.Slash)
        {
            // Storm Slash: all physical damage becomes slash; lightning stays unchanged.
            __result.m_slash = __result.m_blunt;
            __result.m_blunt = 0f;
        }
    }
}

// Maximum durability: 1100 at quality 8, otherwise 550.
[HarmonyPatch]
internal static class StormCrownDurability
{
    /// <summary>
    /// Covers every GetMaxDurability overload that returns float.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        return typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Where(m => m.Name == "GetMaxDurability" && m.ReturnType == typeof(float));
    }
    static void Postfix(ItemDrop.ItemData __instance, object[] __args, ref float __result)
    {
        if (!StormRecallMemory.IsStormbreaker(__instance)) return;
        // Only a single positive int argument overrides the item's quality; 5 then gives 550.
        int q = __args.Length == 1 && __args[0] is int r && r > 0 ? r : __instance.m_quality;
        __result = q >= 8 ? 1100f : 550f;
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackStamina")]
internal static class StormCrownAttackStamina
{
    static readonly System.Reflection.FieldInfo Weapon = HarmonyLib.AccessTools.Field(typeof(Attack), "m_weapon");
    static void Postfix(Attack __instance, ref float __result)
    {
        var item = Weapon?.GetValue(__instance) as ItemDrop.ItemData;
        // At quality 8 the cost halves, so 20 becomes 10.
        if (StormRecallMemory.IsStormbreaker(item) && item.m_quality >= 8) __result *= .5f;
    }
}

[HarmonyPatch(typeof(Player), "UpdateModifiers")]
internal static class StormbreakerMovementPatch
{
    internal sealed class State { public ItemDrop.ItemData item; public float old; }
    /// <summary>
    /// Returns the old value for the finalizer to restore, or null when the item is neither hammer,
    /// so callers restore only what was changed.
    /// </summary>
    internal static State Apply(ItemDrop.ItemData item, int quality)
    {
        if (item == null || item.m_shared == null || (item.m_shared.m_name != "$item_jalledex_mjolnir" &&
            item.m_shared.m_name != "Stormcaller")) return null;
        var state = new State { item = item, old = item.m_shared.m_movementModifier };
        if (item.m_shared.m_name == "Stormcaller")
        {
            // Stormcaller gets 0.1 at quality 8 and 0 otherwise.
            item.m_shared.m_movementModifier = quality >= 8 ? .1f : 0f;
            return state;
        }
        // The modifier is 0.18 at quality 1 and drops 0.03 per level to 0 at 7; quality 4 gives
        // 0.09, and anything above 7 counts as 7.
        item.m_shared.m_movementModifier = (18 - 3 * (Math.Max(1, Math.Min(7, quality)) - 1)) / 100f;
        return state;
    }
    static void Prefix(Player __instance, out State __state)
    {
        var item = __instance.GetRightItem();
        // An empty hand passes quality 1, but Apply returns null for it.
        __state = Apply(item, item == null ? 1 : item.m_quality);
    }
    internal static System.Exception Finalizer(System.Exception __exception, State __state)
    { if (__state != null) __state.item.m_shared.m_movementModifier = __state.old; return __exception; }
}
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[]
{ typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class StormbreakerMovementTooltipPatch
{
    // A positive second argument replaces the item's own quality.
    static void Prefix(ItemDrop.ItemData __0, int __1, out StormbreakerMovementPatch.State __state)
    { __state = StormbreakerMovementPatch.Apply(__0, __1 > 0 ? __1 : __0 == null ? 1 : __0.m_quality); }
    static System.Exception Finalizer(System.Exception __exception, StormbreakerMovementPatch.State __state)
    { return StormbreakerMovementPatch.Finalizer(__exception, __state); }
}
