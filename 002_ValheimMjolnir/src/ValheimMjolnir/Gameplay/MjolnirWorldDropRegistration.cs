/*
 * Attaches to a Mjölnir item drop and keeps its entry in the active registry current. Initialize
 * records the drop and its rigidbody and registers once. SetSummoning mirrors the summon flag into
 * the registry's state for the item, and OnDestroy unregisters. InvalidateDuplicate writes
 * quarantine and invalid-state marks into the item's custom data, cancels any summon and destroys
 * the drop, and its invalidating flag blocks later re-initialization. Update keeps a smoothed
 * speed sample alongside the rigidbody velocity.
 */
using UnityEngine;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Runtime registration for a spawned or thrown Mjölnir item. World discovery queries the
/// registry instead of searching Valheim's global object list each frame, while the item's
/// custom data remains the durable ownership token across zone transitions.
/// </summary>
internal sealed class MjolnirWorldDropRegistration : MonoBehaviour
{
    internal ItemDrop? Drop { get; private set; }
    private Rigidbody? body;
    private Vector3 previousPosition;
    private float sampledSpeed;
    private bool summoning;
    private bool invalidating;
    private bool initialized;

    /// <summary>
    /// Takes the larger of the smoothed positional speed and the rigidbody velocity, so a kinematic
    /// body moved by its transform, whose velocity reads zero, still reports how fast it moves.
    /// </summary>
    internal float Speed => Mathf.Max(sampledSpeed, body != null ? body.linearVelocity.magnitude : 0f);
    internal MjolnirState LogicalState => summoning ? MjolnirState.Recalling : MjolnirState.Dropped;

    internal void Initialize(ItemDrop drop)
    {
        // A repeated call with the same drop is ignored so the registry receives one registration,
        // while a different drop registers again.
        if (initialized && Drop == drop) { return; }
        if (invalidating) { return; }

        initialized = true;
        Drop = drop;
        body = drop.GetComponent<Rigidbody>();
        // Seeding from the current position keeps the first Update sample from measuring a jump
        // from the world origin.
        previousPosition = transform.position;
        MjolnirActiveRegistry.Current?.RegisterWorldDrop(this);
    }

    internal void SetSummoning(bool value)
    {
        summoning = value;
        // The flag is stored even when the drop is already destroyed; only the registry update is
        // skipped.
        if (Drop == null || !Drop) { return; }
        MjolnirActiveRegistry.Current?.SetState(Drop.m_itemData, value ? MjolnirState.Recalling : MjolnirState.Dropped);
    }

    internal void InvalidateDuplicate()
    {
        if (invalidating) { return; }
        invalidating = true;
        if (Drop == null || !Drop) { return; }

        Items.MjolnirItemIdentity.Ensure(Drop.m_itemData);
        Drop.m_itemData.m_customData["com.jalledex.valheimmjolnir.quarantine"] = "superseded-world-drop";
        Drop.m_itemData.m_customData["com.jalledex.valheimmjolnir.state"] = nameof(MjolnirState.Unavailable);

        Presentation.MjolnirEffects.RemoveSummonLightningTrail(gameObject);
        GetComponent<MjolnirWorldItemSummon>()?.CancelSummon();

        // Destroys through the network scene and then sanitizes it. The plain Unity Destroy below
        // runs only if the drop object is still present, which includes the case with no network
        // scene.
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(Drop.gameObject);
            Compatibility.ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance);
        }
        if (Drop != null && Drop.gameObject)
        {
            Destroy(Drop.gameObject);
            if (ZNetScene.instance != null) { Compatibility.ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance); }
        }
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        // Frames with a near-zero delta are skipped so the division cannot blow up.
        if (deltaTime > 0.0001f)
        {
            float measured = Vector3.Distance(transform.position, previousPosition) / deltaTime;
            // Each frame moves 35% toward the new measurement. Starting from 0 with 10 m/s
            // measured, the sample becomes 3.5, then 5.775 if the next measurement is also 10.
            sampledSpeed = Mathf.Lerp(sampledSpeed, measured, 0.35f);
            previousPosition = transform.position;
        }
    }

    private void OnDestroy() => MjolnirActiveRegistry.Current?.UnregisterWorldDrop(this);
}
