/*
 * Replaces the hammer's block power, deflection force and parry bonus by tier while ItemData's
 * block getters run, and may double the block power for one block. The BlockAttack patch opens a
 * thread-static context only when the local player blocks with the hammer. The first GetBlockPower
 * call inside it rolls once and pays extra stamina unless configured off; later getter calls in
 * that block reuse the result. Finalizers restore the outer context and the item's shared values
 * even when the call throws.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

internal static class StormBlockRules
{
    /// <summary>
    /// Indexed by tier 1 to 7; tiers 1 and 2 never roll for a doubled block.
    /// </summary>
    static readonly int[] Armor = { 15, 25, 35, 45, 55, 65, 80 };
    static readonly int[] Chances = { 0, 0, 20, 35, 50, 65, 80 };
    /// <summary>
    /// Each thread has its own value, which is null outside a local-player hammer block.
    /// </summary>
    [ThreadStatic] internal static BlockContext Current;
    /// <summary>
    /// True only around the extra stamina spend, and cleared by finally even if that call throws.
    /// </summary>
    [ThreadStatic] internal static bool PayingExtra;
    internal sealed class BlockContext { internal ItemDrop.ItemData Item; internal bool Rolled; internal bool Enhanced; }
    /// <summary>
    /// Clamps quality to 1..7 and makes it an index, so 9 gives 6 and 0 gives 0.
    /// </summary>
    internal static int Index(int q) => Math.Max(1, Math.Min(7, q)) - 1;
    internal static int Base(int q) => Armor[Index(q)];
    internal static int Force(int q) => (Index(q) + 1) * 10;
    /// <summary>
    /// Quality 0 or below gets no chance, even though the clamp would lift it to tier 1.
    /// </summary>
    internal static int Chance(int q) => q <= 0 ? 0 : Chances[Index(q)];
    internal static bool IsWeapon(ItemDrop.ItemData i) => i?.m_shared != null && (i.m_shared.m_name == "$item_jalledex_mjolnir" || i.m_shared.m_name == "Stormcaller");
    internal static int Tier(ItemDrop.ItemData i) => i.m_shared.m_name == "Stormcaller" ? 7 : i.m_quality;
    /// <summary>
    /// Tier 4 reads "45/90 (35%) Force 40", and tier 1 reads "15 Force 10".
    /// </summary>
    internal static string Spec(int q) => Base(q) + (Chance(q) > 0 ? "/" + (Base(q) * 2) + " (" + Chance(q) + "%)" : "") + " Force " + Force(q);
    // The context is only set while Humanoid.BlockAttack runs for the local player.
    internal static bool EnhancedFor(ItemDrop.ItemData item, string method)
    {
        var c = Current; if (c == null || c.Item != item) return false;
        // The roll happens once per block, on the first GetBlockPower call; getters called before
        // that see no doubling.
        if (!c.Rolled && method == "GetBlockPower")
        {
            c.Rolled = true; int tier = Tier(item), chance = Chance(tier);
            var player = Player.m_localPlayer;
            bool noCost = StormSpecialFeedback.Config != null && StormSpecialFeedback.Config.NoStaminaCost.Value;
            float extra = 5f * StormDamage.CostFactor(item.m_quality);
            // The integer Random.Range gives 0..99, so a 35% chance succeeds on 35 of 100 values;
            // without enough stamina and the no-cost setting, the block is never doubled.
            c.Enhanced = chance > 0 && player != null && (noCost || player.GetStamina() >= extra) && UnityEngine.Random.Range(0, 100) < chance;
            if (c.Enhanced && !noCost) { try { PayingExtra = true; player.UseStamina(extra); } finally { PayingExtra = false; } }
            if (chance > 0) UnityEngine.Debug.Log("Stormcaller block: tier=" + tier + ", chance=" + chance + "%, enhanced=" + c.Enhanced + ", armor=" + (Base(tier) * (c.Enhanced ? 2 : 1)));
        }
        return c.Rolled && c.Enhanced;
    }
}

[HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
internal static class StormbreakerBlockRoll
{
    static void Prefix(Humanoid __instance, out StormBlockRules.BlockContext __state)
    {
        // Any outer context is kept in __state and cleared, so a nested BlockAttack for another
        // character cannot reuse it.
        __state = StormBlockRules.Current; StormBlockRules.Current = null;
        if (!(__instance is Player p) || p != Player.m_localPlayer) return;
        var item = __instance.GetCurrentBlocker();
        if (StormBlockRules.IsWeapon(item)) StormBlockRules.Current = new StormBlockRules.BlockContext { Item = item };
    }
    static Exception Finalizer(StormBlockRules.BlockContext __state, Exception __exception)
    {
        // Runs even when BlockAttack throws, and returning the exception rethrows it unchanged.
        var c = StormBlockRules.Current; StormBlockRules.Current = __state;
        if (__exception == null && c != null && c.Rolled && c.Enhanced) StormSpecialFeedback.Block(Player.m_localPlayer);
        return __exception;
    }
}

[HarmonyPatch]
internal static class StormbreakerSilverBlock
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        return typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .Where(m => (m.Name == "GetBaseBlockPower" || m.Name == "GetBlockPower" || m.Name == "GetBlockPowerTooltip" || m.Name == "GetDeflectionForce") && m.ReturnType == typeof(float)).Cast<System.Reflection.MethodBase>();
    }
    internal class State { public ItemDrop.ItemData item; public float block, blockPerLevel, force, forcePerLevel, parry; }
    static void Prefix(ItemDrop.ItemData __instance, System.Reflection.MethodBase __originalMethod,
        object[] __args, out State __state)
    {
        __state = null;
        if (!StormBlockRules.IsWeapon(__instance)) return;
        int quality = StormBlockRules.Tier(__instance);
        // For the non-Stormcaller hammer, a positive int parameter named like quality, as tooltips
        // pass, overrides its own quality.
        if (__instance.m_shared.m_name != "Stormcaller")
        {
            var methodParameters = __originalMethod.GetParameters();
            for (int i = 0; i < methodParameters.Length; i++)
            {
                if (methodParameters[i].ParameterType == typeof(int) && methodParameters[i].Name.IndexOf(
                        "quality", StringComparison.OrdinalIgnoreCase) >= 0 && (int)__args[i] > 0)
                    quality = (int)__args[i];
            }
        }
        var s = __instance.m_shared;
        __state = new State { item = __instance, block = s.m_blockPower, blockPerLevel = s.m_blockPowerPerLevel,
            force = s.m_deflectionForce, forcePerLevel = s.m_deflectionForcePerLevel, parry = s.m_timedBlockBonus };
        bool enhanced = StormBlockRules.EnhancedFor(__instance, __originalMethod.Name);
        // Zeroed per-level values keep the game's per-level scaling from adding to the tier value.
        s.m_blockPower = StormBlockRules.Base(quality) * (enhanced ? 2f : 1f); s.m_blockPowerPerLevel = 0;
        s.m_deflectionForce = StormBlockRules.Force(quality); s.m_deflectionForcePerLevel = 0;
        s.m_timedBlockBonus = 2f;
    }
    static Exception Finalizer(State __state, Exception __exception)
    {
        // Restoring here limits the overrides to this one call.
        if (__state != null)
        {
            var s = __state.item.m_shared;
            s.m_blockPower = __state.block; s.m_blockPowerPerLevel = __state.blockPerLevel;
            s.m_deflectionForce = __state.force; s.m_deflectionForcePerLevel = __state.forcePerLevel;
            s.m_timedBlockBonus = __state.parry;
        }
        return __exception;
    }
}
