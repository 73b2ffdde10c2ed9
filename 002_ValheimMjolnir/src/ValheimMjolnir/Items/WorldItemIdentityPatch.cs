/*
 * Runs after every world item starts. For a loaded hammer it sets up drop collision, freezes it if
 * it already rests head-down, ensures its unique identity on the item data, and attaches a
 * registration component bound to its network view. Only the owner of the object writes the
 * identity back to the ZDO.
 */
using HarmonyLib;
using ValheimMjolnir.Gameplay;

namespace ValheimMjolnir.Items;

/// <summary>
/// Makes every in-world instance of the item identifiable as the unique hammer.
/// </summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Start))]
internal static class WorldItemIdentityPatch
{
    [HarmonyPrepare]
    private static bool Prepare()
    {
        // When Require returns false, Harmony skips this patch altogether.
        return MjolnirHarmonyGuard.Require(
            "world item identity",
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Start)));
    }

    [HarmonyPostfix]
    private static void EnsureWorldIdentity(ItemDrop __instance)
    {
        if (!MjolnirItemIdentity.IsMjolnir(__instance.m_itemData))
        {
            return;
        }

        // Non-hammer items return above, so nothing below touches ordinary drops.
        MjolnirDropCollision.Ensure(__instance.gameObject, null);

        // Only a hammer that already reads as planted is frozen, so one that arrives mid-flight is
        // left to fly on.
        if (MjolnirPlantedPose.IsPlanted(__instance.gameObject))
        {
            MjolnirPlantedPose.Plant(__instance.gameObject);
        }

        var view = __instance.GetComponent<ZNetView>();
        // Every loaded instance writes to its own item copy. Only the ZDO owner persists that copy,
        // preventing a remote client or a zone unload from erasing the global hammer identity.
        if (MjolnirItemIdentity.Ensure(__instance.m_itemData) && view != null && view.IsValid() && view.IsOwner())
        {
            ItemDrop.SaveToZDO(__instance.m_itemData, view.GetZDO());
        }

        if (view != null && view.IsValid())
        {
            // An existing registration is reused, so a second Start on the same object does not
            // add a second component.
            var registration = __instance.GetComponent<MjolnirWorldDropRegistration>()
                ?? __instance.gameObject.AddComponent<MjolnirWorldDropRegistration>();
            registration.Initialize(__instance);
        }
    }
}
