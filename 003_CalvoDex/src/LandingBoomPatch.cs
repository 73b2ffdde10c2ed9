/*
 * Measures a fall for the local player at the moment the game's ground-contact update runs, before
 * that update resets the stored peak air altitude. A fall counts only when the plugin is enabled,
 * the current element is implemented, its ring is equipped, and at least one landing feature is
 * on. The fall height is compared against the lowest threshold of the enabled features. A shared
 * half-second cooldown then applies. The landing is broadcast for effects, and then either thunder
 * area damage or boom area damage is applied, never both.
 */
using HarmonyLib;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// Verifica o pouso do player local em Character.UpdateGroundContact, antes que <c>m_maxAirAltitude</c>
/// seja zerado. Boom: queda ≥ <see cref="CalvoDexPlugin.LandingHeight"/>. Trovao (Lightning): queda ≥
/// maior valor entre <see cref="CalvoDexPlugin.LandingThunderHeight"/> e <see cref="CalvoDexPlugin.LandingHeight"/>.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
internal static class LandingBoomPatch
{
    /// <summary>
    /// Field references read and write the private Character fields directly, so no reflection
    /// lookup happens on each frame.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> GroundContact =
        AccessTools.FieldRefAccess<Character, bool>("m_groundContact");

    private static readonly AccessTools.FieldRef<Character, float> MaxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

    private static readonly AccessTools.FieldRef<Character, Vector3> GroundContactPoint =
        AccessTools.FieldRefAccess<Character, Vector3>("m_groundContactPoint");

    /// <summary>
    /// Game time before which no further landing may trigger; static, so it is shared by every
    /// call.
    /// </summary>
    private static float _nextAllowedTime;

    /// <summary>
    /// Returns the smallest fall height that triggers any enabled feature, or float.MaxValue when
    /// neither is on. Thunder uses max(thunder height, landing height), so it is never below the
    /// boom height. Example: landing 10 and thunder 6 with both on gives min(10, max(6, 10)) = 10.
    /// </summary>
    private static float LandingThreshold(bool landingBoom, bool landingThunder)
    {
        var threshold = float.MaxValue;
        if (landingBoom)
            threshold = Mathf.Min(threshold, CalvoDexPlugin.LandingHeight.Value);
        if (landingThunder)
            threshold = Mathf.Min(threshold,
                Mathf.Max(CalvoDexPlugin.LandingThunderHeight.Value, CalvoDexPlugin.LandingHeight.Value));

        return threshold;
    }

    private static void Prefix(Character __instance)
    {
        try
        {
            // Only the local player's own landings are evaluated here.
            if (__instance is not Player player || player != Player.m_localPlayer)
                return;

            var element = ElementRegistry.Current;
            var def = ElementRegistry.Get(element);
            var landingBoom = CalvoDexPlugin.LandingBoom.Value;
            // Thunder can apply only while the current element is Lightning, even when its toggle
            // is on.
            var landingThunder = element == Element.Lightning && CalvoDexPlugin.LandingThunder.Value;

            if (!CalvoDexPlugin.Enabled.Value
                || !def.Implemented
                || !ObdatorRings.IsEquipped(player, element)
                || (!landingBoom && !landingThunder))
                return;

            // Avalia ANTES do UpdateGroundContact zerar m_maxAirAltitude / alternar m_groundContact.
            if (!GroundContact(__instance) || __instance.IsDead() || __instance.IsTeleporting()
                || __instance.IsSwimming())
                return;

            // The peak altitude is still the in-air maximum here; for example, a peak of 30 with
            // current y 18 gives a fall of 12.
            var fallHeight = MaxAirAltitude(__instance) - __instance.transform.position.y;
            if (fallHeight < LandingThreshold(landingBoom, landingThunder))
                return;

            // Limits triggers to one per 0.5 seconds of game time.
            if (Time.time < _nextAllowedTime)
                return;

            _nextAllowedTime = Time.time + 0.5f;
            var point = GroundContactPoint(__instance);
            // A zero contact point is treated as unset, and the character's own position is used
            // instead.
            if (point == Vector3.zero)
                point = __instance.transform.position;

            // Decided before the broadcast. A thunder-qualifying fall deals only thunder damage,
            // even when boom is also enabled.
            var thunderDamage = landingThunder && LandingThunder.IsAboveThreshold(fallHeight);

            // The broadcast happens even when damage is disabled, so effects still show.
            RpcSync.BroadcastLanding(element, point, fallHeight);

            if (!CalvoDexPlugin.Damage.Value)
                return;

            if (thunderDamage)
                LandingThunder.Damage(player, point, fallHeight);
            else if (landingBoom)
                CalvoDexPlugin.DamageEnemiesAt(player, point, CalvoDexPlugin.LandingRadius.Value, element);
        }
        catch (System.Exception e)
        {
            // Failures are caught and logged so the patched game update is not disturbed.
            CalvoDexPlugin.Log?.LogWarning($"Landing boom check failed: {e.Message}");
        }
    }
}
