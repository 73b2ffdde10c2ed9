/*
 * Patches the Mjolnir world actor's ResolveImpact method, found by reflection, with a prefix and a
 * postfix that share a decision through Harmony's __state. The prefix reads the actor's state
 * before the original runs and approves the hit only if all of these hold: it is the local
 * player's hammer, it is in the ThrownOutbound state, it is fast enough, and it struck something
 * other than its owner that is a character, terrain or a destructible. The postfix acts only on
 * approved hits. It applies a shared cooldown, broadcasts a lightning visual for non-character
 * hits, and deals lightning damage to enemies and, optionally, to structures.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// Reacts only to impacts of the local player's Mjolnir while it is thrown
/// outbound. Recall and every other movement state are ignored.
/// </summary>
internal static class MjolnirImpactPatch
{
    private const string ActorTypeName = "ValheimMjolnir.Gameplay.MjolnirWorldActor";
    /// <summary>
    /// These reflection handles are filled in by Apply and read on every impact by both patches.
    /// </summary>
    private static PropertyInfo _ownerProperty;
    private static PropertyInfo _stateProperty;
    private static PropertyInfo _speedProperty;
    private static FieldInfo _velocityBeforePhysicsField;
    /// <summary>
    /// Set only after patching succeeds, so a failed Apply can be retried but a successful one is
    /// never repeated.
    /// </summary>
    private static bool _applied;
    /// <summary>
    /// Only the first failure per session is logged, which keeps repeated impacts from flooding the
    /// log.
    /// </summary>
    private static bool _errorLogged;
    /// <summary>
    /// Game time before which the postfix does nothing; shared by all actors.
    /// </summary>
    private static float _nextAllowedTime;

    internal static void Apply(Harmony harmony)
    {
        if (_applied)
            return;

        try
        {
            var actorType = AccessTools.TypeByName(ActorTypeName);
            var impactMethod = actorType is null
                ? null
                : AccessTools.Method(
                    actorType,
                    "ResolveImpact",
                    [
                        typeof(Collider),
                        typeof(Vector3),
                        typeof(Vector3),
                        typeof(Vector3),
                        typeof(bool)
                    ]);

            if (impactMethod is null)
            {
                CalvoDexPlugin.Log?.LogWarning(
                    "Mjolnir impact patch skipped: MjolnirWorldActor.ResolveImpact not found.");
                return;
            }

            _ownerProperty = AccessTools.Property(actorType, "Owner");
            _stateProperty = AccessTools.Property(actorType, "LogicalState");
            _speedProperty = AccessTools.Property(actorType, "Speed");
            _velocityBeforePhysicsField = AccessTools.Field(
                actorType,
                "outboundVelocityBeforePhysics");
            var protectionType = AccessTools.TypeByName(
                "ValheimMjolnir.Gameplay.MjolnirProtectionApi");
            // The protection method is optional; when it is not found, structure damage runs
            // without that check.
            MjolnirImpactDamage.ProtectionAllows = protectionType is null
                ? null
                : AccessTools.Method(
                    protectionType,
                    "Allows",
                    [typeof(Player), typeof(Component), typeof(Vector3)]);
            // Owner, state and speed are required. The pre-physics velocity field and the
            // protection method may be missing.
            if (_ownerProperty is null || _stateProperty is null || _speedProperty is null)
            {
                CalvoDexPlugin.Log?.LogWarning(
                    "Mjolnir impact patch skipped: MjolnirWorldActor properties not found.");
                return;
            }

            harmony.Patch(
                impactMethod,
                prefix: new HarmonyMethod(typeof(MjolnirImpactPatch), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(MjolnirImpactPatch), nameof(Postfix)));

            _applied = true;
            CalvoDexPlugin.Log?.LogInfo(
                "Mjolnir impact module active: lightning and area damage on thrown impacts.");
        }
        catch (Exception e)
        {
            CalvoDexPlugin.Log?.LogWarning("Could not patch Mjolnir impacts: " + e.Message);
        }
    }

    private static void Prefix(
        object __instance,
        Collider __0,
        bool __4,
        out bool __state)
    {
        // False by default, so any early return or exception leaves the postfix inactive.
        __state = false;

        try
        {
            if (!CalvoDexPlugin.Enabled.Value
                || !CalvoDexPlugin.MjolnirImpactEnabled.Value
                || __4
                || __instance is null
                || __0 == null)
            {
                return;
            }

            // The hammer must belong to the local player.
            if (_ownerProperty?.GetValue(__instance, null) is not Player owner
                || owner != Player.m_localPlayer)
            {
                return;
            }

            // The state is compared by its ToString name, so only the exact text ThrownOutbound
            // passes.
            var logicalState = _stateProperty?.GetValue(__instance, null)?.ToString();
            if (logicalState != "ThrownOutbound")
                return; // Covers Recalling and every non-throw movement.

            // Starts from the Speed property and prefers the pre-physics velocity when it is
            // nonzero. For example, Speed 12 with a velocity of (0, 0, 20) gives 20.
            var impactSpeed = _speedProperty is null
                ? 0f
                : Convert.ToSingle(_speedProperty.GetValue(__instance, null));
            if (_velocityBeforePhysicsField is not null)
            {
                var liveSpeed = (Vector3)_velocityBeforePhysicsField.GetValue(__instance);
                if (liveSpeed.sqrMagnitude > 0.0001f)
                    impactSpeed = liveSpeed.magnitude;
            }

            if (impactSpeed < CalvoDexPlugin.MjolnirImpactMinSpeed.Value)
                return;

            var characterTarget = __0.GetComponentInParent<Character>();
            var dealingDamage = characterTarget != null;
            // Hitting the owning player is ignored.
            if (characterTarget == owner)
                return;

            var terrain = IsTerrain(__0);
            // Destructibles are tested only when no character was hit.
            var destructible = !dealingDamage
                               && __0.GetComponentInParent(typeof(IDestructible)) is not null;
            if (!dealingDamage && !terrain && !destructible)
                return;

            // Hands approval to the postfix through Harmony's state parameter.
            __state = true;
        }
        catch (Exception e)
        {
            LogErrorOnce(e);
        }
    }

    private static void Postfix(
        object __instance,
        Collider __0,
        Vector3 __1,
        Vector3 __2,
        bool __4,
        bool __state)
    {
        if (!__state)
            return;

        try
        {
            var now = Time.time;
            // The cooldown timer is set before the owner check, so a skipped hit still starts the
            // cooldown.
            if (now < _nextAllowedTime)
                return;

            _nextAllowedTime = now + CalvoDexPlugin.MjolnirImpactCooldown.Value;
            var owner = _ownerProperty?.GetValue(__instance, null) as Player;
            if (owner == null)
                return;

            // Recomputed here, because __state carries only a boolean.
            var characterTarget = __0 != null
                                  && __0.GetComponentInParent<Character>() != null;

            if (!CalvoDexPlugin.IsHeadless
                && CalvoDexPlugin.MjolnirImpactVfx.Value
                && !characterTarget)
            {
                // The visual is nudged 0.1 along the normalized __2, while damage below uses the
                // raw __1.
                var contactPoint = __1;
                if (__2.sqrMagnitude > 0.0001f)
                    contactPoint += __2.normalized * 0.1f;

                RpcSync.Broadcast(
                    Element.Lightning,
                    contactPoint,
                    CalvoDexPlugin.Duration.Value,
                    CalvoDexPlugin.MjolnirImpactRadius.Value,
                    CalvoDexPlugin.Height.Value,
                    ElementRegistry.Get(Element.Lightning).Tint);
            }

            if (!CalvoDexPlugin.Damage.Value || !CalvoDexPlugin.MjolnirImpactDamageEnabled.Value)
                return;

            CalvoDexPlugin.DamageEnemiesWithLightning(
                owner,
                __1,
                CalvoDexPlugin.MjolnirImpactRadius.Value,
                CalvoDexPlugin.MjolnirImpactDamageAmount.Value);

            // Structure damage is also gated by both damage toggles checked above.
            if (CalvoDexPlugin.MjolnirImpactStructures.Value)
            {
                MjolnirImpactDamage.DamageStructuresAt(
                    owner,
                    __1,
                    CalvoDexPlugin.MjolnirImpactRadius.Value,
                    CalvoDexPlugin.MjolnirImpactDamageAmount.Value,
                    CalvoDexPlugin.MjolnirImpactPlayerStructures.Value);
            }
        }
        catch (Exception e)
        {
            LogErrorOnce(e);
        }
    }

    /// <summary>
    /// Counts as terrain if the collider has a Terrain parent or its name contains "terrain" or
    /// "heightmap", ignoring case.
    /// </summary>
    private static bool IsTerrain(Collider collider)
    {
        if (collider.GetComponentInParent<Terrain>() != null)
            return true;

        var name = collider.name ?? string.Empty;
        return name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("heightmap", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void LogErrorOnce(Exception e)
    {
        if (_errorLogged)
            return;

        _errorLogged = true;
        CalvoDexPlugin.Log?.LogWarning("Mjolnir impact effect failed: " + e);
    }
}
