/*
 * Shared helpers for the hammer abilities. They decide whether gameplay input is accepted, whether
 * a character counts as hostile, which carried item acts as the hammer token, and where the
 * crosshair ray points, with finiteness checks on vectors.
 */
using UnityEngine;
using ValheimMjolnir.Items;
using ValheimMjolnir.UI;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal static class MjolnirAbilityCommon
    {
        internal static bool CanAcceptGameplayInput(Player player)
        {
            // Any open menu, inventory, text input, settings menu or focused chat blocks input. A
            // missing Chat instance counts as no focus.
            return player != null && player && !player.IsDead() && !MjolnirSettingsMenu.IsVisible &&
                !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible() &&
                (Chat.instance == null || !Chat.instance.HasFocus());
        }

        internal static bool CanContinueThrow(Player player)
        {
            return CanAcceptGameplayInput(player) && !player.InAttack() &&
                !player.IsStaggering() && !player.IsTeleporting();
        }

        internal static bool IsHostile(Player owner, Character candidate)
        {
            // The owner itself, null and dead characters are never hostile. Players are hostile
            // only when both have PvP enabled, and everything else uses BaseAI.IsEnemy.
            if (candidate == null || candidate == owner || candidate.IsDead()) return false;
            return candidate.IsPlayer()
                ? owner.IsPVPEnabled() && candidate.IsPVPEnabled()
                : BaseAI.IsEnemy(owner, candidate);
        }

        /// <summary>
        /// Skips quarantined items. An item the active registry marks as active wins at once;
        /// otherwise the first matching item is used, or null if none matches.
        /// </summary>
        internal static ItemDrop.ItemData FindToken(Player player)
        {
            ItemDrop.ItemData fallback = null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!MjolnirItemIdentity.IsMjolnir(item) ||
                    item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine")) continue;
                if (MjolnirActiveRegistry.Current?.IsActive(item) == true) return item;
                if (fallback == null) fallback = item;
            }
            return fallback;
        }

        internal static bool TryGetCameraCrosshairRay(out Ray ray)
        {
            GameCamera gameCamera = GameCamera.instance;
            Camera activeCamera = gameCamera != null ? gameCamera.GetComponent<Camera>() : null;
            if (activeCamera == null)
            {
                ray = default(Ray);
                return false;
            }
            // The ray goes through the centre of the viewport. A ray with non-finite values or an
            // almost-zero direction is rejected.
            ray = activeCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            return IsFinite(ray.origin) && IsFinite(ray.direction) && ray.direction.sqrMagnitude > 0.0001f;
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
}
