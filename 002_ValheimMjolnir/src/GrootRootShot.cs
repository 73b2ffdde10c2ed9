/*
 * Flies a root shot through the world one frame at a time, under scaled gravity, until it hits
 * something, its owner is gone or its lifetime runs out. Each frame it sweeps a sphere along the
 * frame's step and takes the nearest hit it accepts. That hit damages a hostile character or a
 * bird, then plays impact feedback, ends the shared visual and destroys the shot. OnDestroy ends
 * the visual only while VisualId is still nonzero, so a shot that has already hit does not end it
 * twice.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Gameplay.Abilities;

internal sealed class GrootRootShot : MonoBehaviour
{
    internal Player Owner;
    internal Transform Visual;
    internal Vector3 Velocity;
    /// <summary>
    /// Applied as blunt damage only.
    /// </summary>
    internal float Damage;
    /// <summary>
    /// Multiplier on 9.81 downward acceleration; 0 gives a straight flight.
    /// </summary>
    internal float Gravity;
    /// <summary>
    /// Zero means there is no visual left to end.
    /// </summary>
    internal int VisualId;
    float life;
    void Update()
    {
        float dt = Time.deltaTime;
        life += dt;
        // The lifetime cap is in seconds of accumulated deltaTime.
        if (Owner == null || life > 7.857143f) { Destroy(gameObject); return; }
        Vector3 old = transform.position;
        // Example: with Gravity 0.5 and dt 0.02, the vertical velocity drops by 0.0981 this frame.
        Velocity += Vector3.down * 9.81f * Gravity * dt;
        Vector3 step = Velocity * dt;
        // A zero step has no direction to cast along.
        if (step.sqrMagnitude <= 0f) return;
        // Sorting by distance makes the first accepted hit the nearest one. ~0 tests every layer,
        // and triggers are included so that trigger colliders on characters or birds count.
        foreach (RaycastHit hit in Physics.SphereCastAll(old, 0.15f, step.normalized, step.magnitude, ~0, QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
        {
            if (hit.collider == null || hit.collider.transform.IsChildOf(Owner.transform)) continue;
            Character target = hit.collider.GetComponentInParent<Character>();
            RandomFlyingBird bird = hit.collider.GetComponentInParent<RandomFlyingBird>();
            // Triggers without a character or bird are passed through. A solid collider with
            // neither still falls through to the impact below, so terrain stops the shot without
            // damage.
            if (hit.collider.isTrigger && target == null && bird == null) continue;
            if (target == Owner) continue;
            // Friendly players are passed through entirely rather than stopping the shot.
            if (target is Player other && !MjolnirAbilityCommon.IsHostile(Owner, other)) continue;
            HitData hd = new HitData { m_damage = new HitData.DamageTypes { m_blunt = Damage }, m_point = hit.point, m_dir = Velocity.normalized, m_ranged = true, m_blockable = true, m_dodgeable = true };
            hd.SetAttacker(Owner);
            if (target != null && MjolnirAbilityCommon.IsHostile(Owner, target)) { target.Damage(hd); Debug.Log("Root Staff Root Shot hit: " + target.gameObject.name); }
            else if (bird != null)
            {
                // Tries the hit collider's parents first, then any child of the bird, including
                // inactive ones.
                var destructible = hit.collider.GetComponentInParent(typeof(IDestructible)) as IDestructible;
                if (destructible == null) destructible = bird.GetComponentInChildren(typeof(IDestructible), true) as IDestructible;
                if (destructible != null) { destructible.Damage(hd); Debug.Log("Root Staff Root Shot hit bird: " + bird.gameObject.name); }
                else
                {
                    // As a last resort, calls a Damage(HitData) method on the bird's own type by
                    // reflection.
                    System.Reflection.MethodInfo damage = AccessTools.Method(bird.GetType(), "Damage", new[] { typeof(HitData) });
                    if (damage != null) { damage.Invoke(bird, new object[] { hd }); Debug.Log("Root Staff Root Shot hit bird: " + bird.gameObject.name); }
                    else Debug.LogWarning("Root Staff Root Shot: bird damage receiver not found");
                }
            }
            // SphereCastAll reports a zero point for colliders already overlapping at the sweep
            // start, so the previous position stands in.
            Vector3 impact = hit.point == Vector3.zero ? old : hit.point;
            GrootShotFeedback.Impact(impact);
            GrootRemoteVisual.EndShot(VisualId, impact, true);
            // Clearing the id keeps OnDestroy from ending the visual a second time.
            VisualId = 0;
            Destroy(gameObject);
            return;
        }
        transform.position = old + step;
        // Points the shot's up axis along its flight direction.
        transform.rotation = Quaternion.FromToRotation(Vector3.up, Velocity.normalized);
        // The spin rates are degrees per second of lifetime, one rate for each axis.
        if (Visual != null) Visual.localRotation = Quaternion.Euler(life * 470f, life * 760f, life * 290f);
    }
    void OnDestroy()
    {
        if (VisualId != 0) GrootRemoteVisual.EndShot(VisualId, transform.position, false);
    }
}
