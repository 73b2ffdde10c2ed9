/*
 * Static helpers shared by the abilities: gating gameplay input on the player's state and open
 * menus, deciding hostility, choosing which hammer item in the inventory to act on, building the
 * crosshair ray, and checking vectors for finite values.
 */
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Input;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.UI;
using ValheimMjolnir.Worthiness;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

internal static class MjolnirAbilityCommon
{
    internal static bool CanAcceptGameplayInput(Player player)
    {
        // `player` is tested both against null and as a Unity object, so a destroyed player is
        // rejected. Any open settings menu, game menu, inventory, text input or focused chat
        // blocks input.
        return player != null &&
            player &&
            !player.IsDead() &&
            !MjolnirSettingsMenu.IsVisible &&
            !Menu.IsVisible() &&
            !InventoryGui.IsVisible() &&
            !TextInput.IsVisible() &&
            (Chat.instance == null || !Chat.instance.HasFocus());
    }

    /// <summary>
    /// Adds attack, stagger and teleport checks on top of the input gate.
    /// </summary>
    internal static bool CanContinueThrow(Player player)
    {
        return CanAcceptGameplayInput(player) &&
            !player.InAttack() &&
            !player.IsStaggering() && !player.IsTeleporting();
    }

    internal static bool IsHostile(Player owner, Character candidate)
    {
        if (candidate == null || candidate == owner || candidate.IsDead())
            return false;
        if (candidate.IsPlayer())
        {
            // Another player is hostile only when both have PvP enabled.
            return owner.IsPVPEnabled() && candidate.IsPVPEnabled();
        }
        return BaseAI.IsEnemy(owner, candidate);
    }

    // Selection scheme: an item the active registry reports as active
    // wins; otherwise first eligible in inventory-enumeration order.
    internal static ItemDrop.ItemData FindToken(Player player)
    {
        ItemDrop.ItemData fallback = null;
        foreach (ItemDrop.ItemData candidate in
            player.GetInventory().GetAllItems())
        {
            if (!MjolnirItemIdentity.IsMjolnir(candidate))
                continue;
            // Quarantined items are skipped before the registry check, so they are never chosen
            // even if the registry reports them active.
            if (candidate.m_customData.ContainsKey(
                "com.jalledex.valheimmjolnir.quarantine"))
            {
                continue;
            }
            MjolnirActiveRegistry registry =
                MjolnirActiveRegistry.Current;
            if (registry != null && registry.IsActive(candidate))
                return candidate;
            // Keeps the first eligible item in enumeration order as the fallback.
            fallback ??= candidate;
        }
        return fallback;
    }

    internal static bool TryGetCameraCrosshairRay(out Ray ray)
    {
        GameCamera gameCamera = GameCamera.instance;
        Camera camera =
            gameCamera != null ? gameCamera.GetComponent<Camera>() : null;
        if (camera == null)
        {
            ray = default;
            return false;
        }
        // The viewport centre (0.5, 0.5) is the crosshair. A ray with non-finite parts or a
        // near-zero direction is refused.
        ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        return IsFinite(ray.origin) && IsFinite(ray.direction)
            && ray.direction.sqrMagnitude > 0.0001f;
    }

    internal static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    internal static bool IsFinite(Vector3 value)
    {
        return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    }
}
