/*
 * Runs on every Player in LateUpdate and decides where the hammer visual belongs. When waist
 * storage applies, it moves either the game's native back model or a self-built copy onto the
 * pelvis bone. It places the model from configured offsets, tilts it toward the thigh, and orients
 * it by axes measured from its meshes. Remote players are first offered to the network path of the
 * partial class; the local logic below runs only when that path declines. A borrowed native
 * model's parent and local pose are saved on first adoption. RestoreBackPlacement puts them back
 * and destroys the copy, and shutdown and destruction both rely on it. The method also reports a
 * state, an optional debug sphere and throttled telemetry.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Items;
using ValheimMjolnir.Plugin;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal sealed partial class MjolnirHipAttachment : MonoBehaviour
{
    private const string DebugMarkerName = "Jalledex_Mjolnir_HipAttachmentDebug";
    private const string StoredVisualName = "Jalledex_Mjolnir_HipStoredVisual";
    private Player player;
    private MjolnirConfig config;
    private VisEquipment equipment;
    /// <summary>
    /// attachmentBone is the pelvis, or the player root when no humanoid hips exist. thighBone and
    /// kneeBone drive leg follow and are null on non-humanoid avatars. hipVisual is whatever
    /// transform is currently placed at the waist.
    /// </summary>
    private Transform attachmentBone, thighBone, kneeBone, hipVisual;
    /// <summary>
    /// The source prefab is kept so that a token from a different prefab forces the copy to be
    /// rebuilt.
    /// </summary>
    private GameObject? ownedHipVisual, ownedHipVisualSource;
    private HipVisualMetrics hipVisualMetrics;
    /// <summary>
    /// Original parent and local position of a borrowed native model, restored by
    /// RestoreBackPlacement.
    /// </summary>
    private Transform? borrowedVisualParent;
    private Vector3 borrowedVisualPosition;
    private GameObject? debugMarker;
    private Material? debugMarkerMaterial;
    private MjolnirAttachmentState state = MjolnirAttachmentState.None;
    private MjolnirAttachmentState lastLoggedState = MjolnirAttachmentState.None;
    private Vector3 lastLoggedPosition;
    private Vector3 lastLoggedRotation;
    private float nextDebugLog;
    private bool hasLoggedTelemetry, failureLogged, sentryHidBackVisual;

    internal MjolnirAttachmentState State => state;
    internal string SelectedAttachmentBone => attachmentBone != null ? attachmentBone.name : "unresolved";
    /// <summary>
    /// When nothing is placed, this reports the configured pose instead.
    /// </summary>
    internal Vector3 CurrentLocalPosition => hipVisual != null && hipVisual ? hipVisual.localPosition : ConfiguredPosition();
    internal Quaternion CurrentLocalRotation => hipVisual != null && hipVisual ? hipVisual.localRotation : ConfiguredRotation();

    /// <summary>
    /// Reuses an existing component on the player and re-initialises it, so calling this repeatedly
    /// adds only one component.
    /// </summary>
    internal static void EnsureFor(Player owner, MjolnirConfig settings)
    {
        if (owner == null || !owner || settings == null) return;
        var attachment = owner.GetComponent<MjolnirHipAttachment>();
        if (attachment == null) attachment = owner.gameObject.AddComponent<MjolnirHipAttachment>();
        attachment.Initialize(owner, settings);
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns objects outside scenes; the scene check keeps only live
    /// instances. Each one is disabled before Destroy, which is deferred to the end of the frame,
    /// so LateUpdate cannot move the model again in between. Equipment visuals are refreshed only
    /// when something was restored.
    /// </summary>
    internal static void ShutdownAll(ManualLogSource? logger)
    {
        var instances = Resources.FindObjectsOfTypeAll<MjolnirHipAttachment>();
        int restored = 0;
        foreach (var attachment in instances)
            if (attachment != null && attachment && attachment.gameObject.scene.IsValid())
            {
                attachment.enabled = false;
                attachment.RestoreBackPlacement();
                Destroy(attachment);
                restored++;
            }
        if (restored > 0) MjolnirEquipmentVisualRefresh.RefreshAll(logger);
    }

    private void Initialize(Player owner, MjolnirConfig settings)
    {
        player = owner;
        config = settings;
        equipment = owner.GetComponent<VisEquipment>();
    }

    /// <summary>
    /// A failure is logged only the first time in this component's life; later failures are silent.
    /// </summary>
    private void LateUpdate()
    {
        if (player == null || !player || config == null) return;
        try { TickAttachment(); }
        catch (Exception exception)
        {
            if (failureLogged) return;
            failureLogged = true;
            MjolnirPlugin.HipAttachmentLog?.Invoke($"[HipAttachment] presentation update failed: {exception}");
        }
    }

    private void TickAttachment()
    {
        // The network path has already handled this remote player.
        if (FitPresentationTick()) return;
        if (equipment is null) equipment = player.GetComponent<VisEquipment>();
        ResolveAttachmentBone();
        GameObject? backMjolnir = null;
        bool nativeBackVisible = equipment != null && MjolnirEquipmentVisualRefresh.TryGetRightBackMjolnir(equipment, out backMjolnir);
        Transform? nativeBackVisual = backMjolnir != null && backMjolnir ? backMjolnir.transform : null;
        bool projectileState = IsProjectileState();
        bool flightState = IsFlightState();
        bool handMjolnir = player.RightItem != null && MjolnirItemIdentity.IsMjolnir(player.RightItem);
        bool hipMode = config.StorageAttachmentMode.Value == MjolnirStorageAttachmentMode.Hip;
        // The stored hammer is looked up only for the local player. For other players in this
        // path, only a native back model can be moved to the waist.
        ItemDrop.ItemData storedHammer = player == Player.m_localPlayer ? MjolnirAbilityCommon.FindToken(player) : null;
        bool sentryOut = player == Player.m_localPlayer && Gameplay.Passives.MjolnirSentryController.Current?.IsOut == true;
        // Waist display needs waist mode, a hammer neither in hand, thrown nor flying, no sentry
        // out, and either a native back model or a stored hammer.
        bool showHipVisual = hipMode && !handMjolnir && !projectileState && !flightState && !sentryOut && (nativeBackVisual != null || storedHammer != null);
        Transform? visual = null;
        // The native model takes priority, and any self-built copy is destroyed.
        if (showHipVisual && nativeBackVisual != null)
        {
            DestroyOwnedHipVisual();
            visual = nativeBackVisual;
        }
        else if (showHipVisual && storedHammer != null) visual = EnsureOwnedHipVisual(storedHammer);
        else DestroyOwnedHipVisual();

        if (visual != null && attachmentBone != null)
        {
            visual.gameObject.SetActive(true);
            ApplyHipTransform(visual);
        }
        // In back mode, any model moved earlier is returned to its parent every frame.
        if (!hipMode) RestoreBackPlacement();
        if (sentryOut && nativeBackVisual != null)
        {
            nativeBackVisual.gameObject.SetActive(false);
            sentryHidBackVisual = true;
        }
        else if (!sentryOut && sentryHidBackVisual && nativeBackVisual != null)
        {
            nativeBackVisual.gameObject.SetActive(true);
            sentryHidBackVisual = false;
        }
        // The state follows a fixed priority: flight, then projectile, then hand, then waist, then
        // back, then none.
        if (flightState) state = MjolnirAttachmentState.Flight;
        else if (projectileState) state = MjolnirAttachmentState.Projectile;
        else if (handMjolnir) state = MjolnirAttachmentState.Hand;
        else if (hipMode && visual != null) state = MjolnirAttachmentState.Hip;
        else if (!hipMode && nativeBackVisible) state = MjolnirAttachmentState.Back;
        else state = MjolnirAttachmentState.None;
        UpdateDebugMarker(hipMode);
        LogTelemetry();
    }

    /// <summary>
    /// Resolves the bones again each frame. The leg side comes from the sign of the configured X,
    /// which ConfiguredPosition's outward offset never changes.
    /// </summary>
    private void ResolveAttachmentBone()
    {
        // Humanoid avatars expose Hips. The same animator reference validates that
        // the fallback is part of the avatar rather than an arbitrary root object.
        var animator = player.GetComponentInChildren<Animator>();
        Transform? humanoidHips = null;
        thighBone = null;
        kneeBone = null;
        if (animator != null && animator.isHuman)
        {
            humanoidHips = animator.GetBoneTransform(HumanBodyBones.Hips)
                ?? animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            bool rightSide = config.HipAttachmentPositionX.Value >= 0f;
            thighBone = animator.GetBoneTransform(rightSide ? HumanBodyBones.RightUpperLeg : HumanBodyBones.LeftUpperLeg);
            kneeBone = animator.GetBoneTransform(rightSide ? HumanBodyBones.RightLowerLeg : HumanBodyBones.LeftLowerLeg);
        }
        // Keep a carried fallback attached to its stable root anchor on avatars
        // without a Hips bone; native Valheim back visuals own their own parent.
        attachmentBone = humanoidHips ?? player.transform;
    }

    /// <summary>
    /// Builds a hidden holder carrying the hammer's visual for the stored item
    /// and switches its mesh renderers on.
    /// </summary>
    private Transform? EnsureOwnedHipVisual(ItemDrop.ItemData token)
    {
        // Reuses the copy while it is alive and built from the same prefab; otherwise it rebuilds
        // it. The holder is left inactive, and the caller activates it before placing it.
        // HideFlags.DontSave keeps it out of scene saving.
        var prefab = token.m_dropPrefab;
        if (prefab == null || !prefab) return null;
        if (ownedHipVisual != null && ownedHipVisual && ownedHipVisualSource == prefab)
            return ownedHipVisual.transform;

        DestroyOwnedHipVisual();
        var holder = new GameObject(StoredVisualName) { hideFlags = HideFlags.DontSave };
        holder.SetActive(false);
        MjolnirHammerVisual.Attach(prefab, holder.transform);
        var visual = holder.transform.Find("visual");
        // Without a "visual" child, the holder is destroyed and null is returned, so nothing is
        // shown.
        if (visual == null) { Destroy(holder); return null; }
        visual.gameObject.SetActive(true);
        ActivateMeshRenderers(holder.transform);
        ownedHipVisual = holder;
        ownedHipVisualSource = prefab;
        return holder.transform;
    }

    /// <summary>
    /// Switches on every mesh or skinned renderer and each ancestor between it and root. Root
    /// itself keeps its current active state.
    /// </summary>
    private static void ActivateMeshRenderers(Transform root)
    {
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer) continue;
            for (Transform? parent = renderer.transform; parent != null && parent != root; parent = parent.parent)
                parent.gameObject.SetActive(true);
            renderer.enabled = true;
        }
    }

    /// <summary>
    /// Clears hipVisual when it pointed at the copy, so the next adoption measures again.
    /// Deactivating first hides the copy at once, because Destroy only takes effect at the end of
    /// the frame.
    /// </summary>
    private void DestroyOwnedHipVisual()
    {
        if (ownedHipVisual == null || !ownedHipVisual)
        {
            ownedHipVisual = ownedHipVisualSource = null;
            return;
        }
        if (hipVisual == ownedHipVisual.transform) hipVisual = null;
        ownedHipVisual.SetActive(false);
        Destroy(ownedHipVisual);
        ownedHipVisual = ownedHipVisualSource = null;
    }

    /// <summary>
    /// On a new visual, records its base world scale and mesh metrics and, for a borrowed model
    /// only, its parent and local pose. It then parents the visual to the bone and sets the world
    /// rotation, then a position that puts the measured centre on the anchor point. For example, a
    /// centre of (0, 0.4, 0) at scale 1.5 moves the origin 0.6 back along the visual's rotated up
    /// axis.
    /// </summary>
    private void ApplyHipTransform(Transform visual)
    {
        if (attachmentBone == null) return;
        if (hipVisual != visual)
        {
            hipVisual = visual;
            hipVisualBaseWorldScale = visual.lossyScale;
            hipVisualMetrics = HipVisualMetrics.Measure(visual);
            // The copy's pose is never saved, because it is destroyed rather than restored.
            if (ownedHipVisual == null || visual.gameObject != ownedHipVisual)
            {
                borrowedVisualParent = visual.parent;
                borrowedVisualPosition = visual.localPosition;
                borrowedVisualRotation = visual.localRotation;
                borrowedVisualScale = visual.localScale;
            }
        }
        if (visual.parent != attachmentBone) visual.SetParent(attachmentBone, false);

        float scale = fitOwnerScale ?? Mathf.Max(.01f, config.HipAttachmentScale.Value);
        var anchorRotation = AnchorRotation();
        // The offset is applied in the player-facing anchor frame rather than the bone's own
        // frame, so pelvis rotation from animation only moves the bone position.
        var worldPosition = attachmentBone.position + anchorRotation * ConfiguredPosition();
        visual.rotation = ResolveHolsterRotation(anchorRotation);

        visual.position = worldPosition - visual.rotation * (hipVisualMetrics.LocalCenter * scale);
        // Example: a base world scale of 1, a scale of 1.5 and a bone lossy scale of 0.5 give a
        // local scale of 3, which is 1.5 in world space.
        visual.localScale = CompensateForParentScale(hipVisualBaseWorldScale * scale, attachmentBone.lossyScale);
        FitLocalHipAudit(visual);
    }

    /// <summary>
    /// Faces the player's forward direction flattened onto the plane perpendicular to carryUp, then
    /// applies the configured rotation. If forward is nearly parallel to carryUp, it falls back to
    /// the player's up, then to raw forward.
    /// </summary>
    private Quaternion AnchorRotation()
    {
        var carryUp = ResolveCarryUp();
        var forward = Vector3.ProjectOnPlane(player.transform.forward, carryUp);
        if (forward.sqrMagnitude < .0001f) forward = Vector3.ProjectOnPlane(player.transform.up, carryUp);
        if (forward.sqrMagnitude < .0001f) forward = player.transform.forward;
        return Quaternion.LookRotation(forward.normalized, carryUp) * ConfiguredRotation();
    }

    /// <summary>
    /// Blends world up toward the knee-to-thigh direction by the follow fraction, from 0 to 0.3.
    /// For example, with follow 0.15 and a thigh tilted 40° from vertical, the result tilts 6°.
    /// </summary>
    private Vector3 ResolveCarryUp()
    {
        float follow = fitOwnerFollow ?? Mathf.Clamp01(config.HipAttachmentLegFollow.Value) * .3f;
        if (follow <= 0f || thighBone == null || !thighBone || kneeBone == null || !kneeBone)
            return Vector3.up;
        var thighDown = thighBone.position - kneeBone.position;
        if (thighDown.sqrMagnitude < 1e-6f) return Vector3.up;
        thighDown.Normalize();
        // A degenerate opposite limb must degrade to stable world-up, not flip.
        if (Vector3.Dot(thighDown, Vector3.up) < -.99f) return Vector3.up;
        return Vector3.Slerp(Vector3.up, thighDown, follow).normalized;
    }

    /// <summary>
    /// meshLocal maps forward and up onto the mesh's head and broad axes; its inverse followed by
    /// the desired look rotation aims the head axis up or down the anchor and turns the broad axis
    /// toward anchor forward. An unmeasured visual simply takes the anchor rotation.
    /// </summary>
    private Quaternion ResolveHolsterRotation(Quaternion anchorRotation)
    {
        if (!hipVisualMetrics.IsValid) return anchorRotation;
        var desiredHead = anchorRotation * ((fitOwnerHeadUp ?? config.HipAttachmentHeadUp.Value) ? Vector3.up : Vector3.down);
        var desiredBroad = anchorRotation * Vector3.forward;
        var meshLocal = Quaternion.LookRotation(hipVisualMetrics.HeadAxis, hipVisualMetrics.BroadAxis);
        return Quaternion.LookRotation(desiredHead, desiredBroad) * Quaternion.Inverse(meshLocal);
    }

    private static Vector3 CompensateForParentScale(Vector3 desiredWorldScale, Vector3 parentWorldScale)
        => new Vector3(
            DivideScale(desiredWorldScale.x, parentWorldScale.x),
            DivideScale(desiredWorldScale.y, parentWorldScale.y),
            DivideScale(desiredWorldScale.z, parentWorldScale.z));

    /// <summary>
    /// Uses the parent's absolute scale, so the sign is dropped. A parent scale below 0.0001 leaves
    /// the desired value unchanged instead of dividing by nearly zero.
    /// </summary>
    private static float DivideScale(float desired, float parent)
    {
        float magnitude = Mathf.Abs(parent);
        return magnitude > .0001f ? desired / magnitude : desired;
    }

    /// <summary>
    /// The network owner pose wins. Otherwise X is pushed 0.06 further out on its own side, Y is
    /// raised 0.1 and Z is reduced 0.12. For example, X of 0.2 becomes 0.26 and X of -0.2 becomes
    /// -0.26.
    /// </summary>
    private Vector3 ConfiguredPosition() => fitOwnerPosition ?? new Vector3(
        config.HipAttachmentPositionX.Value + (config.HipAttachmentPositionX.Value >= 0f ? .06f : -.06f),
        config.HipAttachmentPositionY.Value + .1f,
        config.HipAttachmentPositionZ.Value - .12f);
    /// <summary>
    /// Adds 18° on X, and on Z adds 20° for the right side (X ≥ 0) or subtracts 4° for the left.
    /// </summary>
    private Quaternion ConfiguredRotation() => fitOwnerRotation ?? Quaternion.Euler(
        config.HipAttachmentRotationX.Value + 18f,
        config.HipAttachmentRotationY.Value,
        config.HipAttachmentRotationZ.Value + (config.HipAttachmentPositionX.Value >= 0f ? 20f : -4f));

    private bool IsFlightState()
    {
        var item = player.RightItem;
        return item != null && MjolnirItemIdentity.IsMjolnir(item)
            && item.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out var value)
            && string.Equals(value, "FlightActive", StringComparison.Ordinal);
    }

    /// <summary>
    /// When the hammer is not in hand, the live actor's token is checked if this player owns it.
    /// The method returns true if the registry reports a live world state other than the enum's
    /// default, or else if the stored state string names one of the listed states.
    /// </summary>
    private bool IsProjectileState()
    {
        var rightItem = player.RightItem;
        var active = MjolnirActiveRegistry.Current?.LiveActor;
        if ((rightItem == null || !MjolnirItemIdentity.IsMjolnir(rightItem))
            && active != null && active && active.Owner == player)
            rightItem = active.Token;
        if (rightItem == null || !MjolnirItemIdentity.IsMjolnir(rightItem)) return false;
        var registry = MjolnirActiveRegistry.Current;
        if (registry != null && registry.TryGetLiveWorldRepresentation(
            rightItem, out _, out var live) && live != default(Core.State.MjolnirState))
            return true;
        if (!rightItem.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out var value)) return false;
        return value switch
        {
            nameof(Core.State.MjolnirState.ThrownOutbound)
            or nameof(Core.State.MjolnirState.Embedded)
            or nameof(Core.State.MjolnirState.Orbiting)
            or nameof(Core.State.MjolnirState.Dropped)
            or nameof(Core.State.MjolnirState.Planted)
            or nameof(Core.State.MjolnirState.Recalling)
            or nameof(Core.State.MjolnirState.Returning)
            or nameof(Core.State.MjolnirState.LightningSummoned)
            or nameof(Core.State.MjolnirState.CrosshairControlled)
            or nameof(Core.State.MjolnirState.Levitating)
            or nameof(Core.State.MjolnirState.Unavailable) => true,
            _ => false
        };
    }

    /// <summary>
    /// Shown only in waist mode with both debug flags on and a resolved bone; otherwise it is
    /// hidden. The sphere is created once, with its collider disabled, and its material is
    /// destroyed in OnDestroy. It sits on the anchor point with the anchor rotation, at 0.07 world
    /// size.
    /// </summary>
    private void UpdateDebugMarker(bool useHip)
    {
        if (!useHip || !config.HipAttachmentDebug.Value || !config.HipAttachmentDebugVisualization.Value || attachmentBone == null)
        {
            if (debugMarker != null && debugMarker) debugMarker.SetActive(false);
            return;
        }
        if (debugMarker == null || !debugMarker)
        {
            debugMarker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            debugMarker.name = DebugMarkerName;
            debugMarker.hideFlags = HideFlags.DontSave;
            var collider = debugMarker.GetComponent<Collider>();
            if (collider != null) collider.enabled = false;
            var shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader != null)
            {
                debugMarkerMaterial = new Material(shader) { color = new Color(1f, .2f, .05f, .9f) };
                debugMarker.GetComponent<Renderer>().sharedMaterial = debugMarkerMaterial;
            }
        }
        var attachment = attachmentBone;
        var anchorRotation = AnchorRotation();
        debugMarker.transform.SetParent(attachment, false);
        debugMarker.transform.position = attachment.position + anchorRotation * ConfiguredPosition();
        debugMarker.transform.rotation = anchorRotation;
        debugMarker.transform.localScale = CompensateForParentScale(Vector3.one * .07f, attachment.lossyScale);
        debugMarker.SetActive(true);
    }

    /// <summary>
    /// A change means a new state or bone, more than 0.001 of movement, or more than 0.1 of Euler
    /// difference. Logging happens at most every 0.1 s, and the baseline is updated only when a
    /// line is written, so a change made during the wait is still logged later.
    /// </summary>
    private void LogTelemetry()
    {
        var localPosition = CurrentLocalPosition;
        var localRotation = CurrentLocalRotation.eulerAngles;
        string bone = SelectedAttachmentBone;
        bool changed = !hasLoggedTelemetry || state != lastLoggedState || bone != lastLoggedBone
            || Vector3.Distance(localPosition, lastLoggedPosition) > .001f
            || Vector3.Distance(localRotation, lastLoggedRotation) > .1f;
        if (!config.HipAttachmentDebug.Value || !changed || Time.time < nextDebugLog) return;
        hasLoggedTelemetry = true;
        lastLoggedState = state; lastLoggedBone = bone; lastLoggedPosition = localPosition; lastLoggedRotation = localRotation;
        nextDebugLog = Time.time + .1f;
        MjolnirPlugin.HipAttachmentLog?.Invoke(
            $"[HipAttachment] state={state} bone={bone} localPosition={localPosition:F3} "
            + $"localRotation={localRotation:F1}{DescribeHipVisual()}");
    }

    /// <summary>
    /// Counts active mesh renderers and merges the world bounds of all of them, inactive ones
    /// included. The model is labelled owned when it is the self-built copy.
    /// </summary>
    private string DescribeHipVisual()
    {
        if (state != MjolnirAttachmentState.Hip || hipVisual == null || !hipVisual) return string.Empty;
        var renderers = Array.FindAll(hipVisual.GetComponentsInChildren<Renderer>(true), renderer => renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
        int activeRenderers = 0;
        bool haveBounds = false;
        Bounds bounds = default;
        foreach (var renderer in renderers)
        {
            if (renderer.enabled && renderer.gameObject.activeInHierarchy) activeRenderers++;
            if (!haveBounds) { bounds = renderer.bounds; haveBounds = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        string source = ownedHipVisual != null && ownedHipVisual && hipVisual.gameObject == ownedHipVisual ? "owned" : "valheim-back";
        var center = haveBounds ? bounds.center : hipVisual.position;
        var size = haveBounds ? bounds.size : Vector3.zero;
        float playerDistance = Vector3.Distance(center, player.transform.position);
        return $" visual={source} rootActive={hipVisual.gameObject.activeInHierarchy} "
            + $"renderers={activeRenderers}/{renderers.Length} worldPosition={hipVisual.position:F3} "
            + $"lossyScale={hipVisual.lossyScale:F3} boundsCenter={center:F3} "
            + $"boundsSize={size:F3} playerDistance={playerDistance:0.000} "
            + $"headAxis={(hipVisualMetrics.IsValid ? hipVisualMetrics.HeadAxis.ToString("F2") : "unmeasured")} "
            + $"pivotOffset={hipVisualMetrics.LocalCenter:F3} carryUp={ResolveCarryUp():F2} "
            + $"thigh={(thighBone != null && thighBone ? thighBone.name : "unresolved")}";
    }

    /// <summary>
    /// Destroys the copy, then returns a borrowed model to its saved parent, or to the equipment's
    /// back-melee slot, with its saved local pose. With no parent available, the model stays where
    /// it is but is no longer tracked.
    /// </summary>
    internal void RestoreBackPlacement()
    {
        DestroyOwnedHipVisual();
        if (hipVisual == null || !hipVisual) return;
        var parent = borrowedVisualParent;
        if (parent == null || !parent) parent = equipment != null ? equipment.m_backMelee : null;
        if (parent != null && parent)
        {
            hipVisual.SetParent(parent, false);
            hipVisual.localPosition = borrowedVisualPosition;
            hipVisual.localRotation = borrowedVisualRotation;
            hipVisual.localScale = borrowedVisualScale;
        }
        hipVisual = null;
        borrowedVisualParent = null;
    }

    private void OnDestroy()
    {
        // The suppressed native model is re-enabled before the borrowed model is returned.
        FitPresentationCleanup();
        RestoreBackPlacement();
        if (debugMarker != null) { Destroy(debugMarker); debugMarker = null; }
        if (debugMarkerMaterial != null) { Destroy(debugMarkerMaterial); debugMarkerMaterial = null; }
    }

    /// <summary>
    /// The default instance has IsValid false, which makes ResolveHolsterRotation use the anchor
    /// rotation and leaves the centre at zero.
    /// </summary>
    private readonly struct HipVisualMetrics
    {
        internal Vector3 LocalCenter { get; }
        internal Vector3 HeadAxis { get; }
        internal Vector3 BroadAxis { get; }
        internal bool IsValid { get; }

        private HipVisualMetrics(Vector3 localCenter, Vector3 headAxis, Vector3 broadAxis)
        {
            LocalCenter = localCenter;
            HeadAxis = headAxis;
            BroadAxis = broadAxis;
            IsValid = true;
        }

        /// <summary>
        /// Measure every renderer's mesh bounds in the visual's own frame,
        /// ignoring its scale.
        /// </summary>
        internal static HipVisualMetrics Measure(Transform root)
        {
            // Uses root position and rotation with unit scale, so corners land in the root's
            // rotated frame without its own scale. ApplyHipTransform applies the scale later.
            var toVisual = Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            bool haveBounds = false;
            Bounds visualBounds = default;
            Mesh? dominantMesh = null;
            Transform? dominantFrame = null;
            float dominantLength = 0f;

            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!TryResolveMesh(renderer, out var mesh, out var frame)) continue;
                var bounds = mesh.bounds;
                var frameToVisual = toVisual * frame.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var point = frameToVisual.MultiplyPoint3x4(CornerOf(bounds, i));
                    if (!haveBounds) { visualBounds = new Bounds(point, Vector3.zero); haveBounds = true; }
                    else visualBounds.Encapsulate(point);
                }

                // The transformed diagonal length picks the dominant mesh; the first mesh wins a
                // tie.
                float transformedLength = frameToVisual.MultiplyVector(bounds.size).magnitude;
                if (transformedLength > dominantLength)
                {
                    dominantLength = transformedLength;
                    dominantMesh = mesh;
                    dominantFrame = frame;
                }
            }
            if (!haveBounds || dominantMesh == null || dominantFrame == null)
                return default(HipVisualMetrics);

            var dominantBounds = dominantMesh.bounds;
            // The head axis is the dominant mesh's longest local axis and the broad axis is the
            // next longest. For example, a size of (0.2, 1.0, 0.5) gives head Y and broad Z.
            int exclude = LargestAxis(dominantBounds.size, -1);
            int broad = LargestAxis(dominantBounds.size, exclude);
            var dominantToVisual = Quaternion.Inverse(root.rotation) * dominantFrame.rotation;
            var headAxis = dominantToVisual * AxisVector(exclude);
            // The head points toward the side where the bounds centre lies, so a centre at y =
            // -0.3 gives -Y.
            if (dominantBounds.center[exclude] < 0f) headAxis = -headAxis;
            var broadAxis = dominantToVisual * AxisVector(broad);
            if (headAxis.sqrMagnitude < .0001f || broadAxis.sqrMagnitude < .0001f)
                return default(HipVisualMetrics);
            return new HipVisualMetrics(visualBounds.center, headAxis.normalized, broadAxis.normalized);
        }

        /// <summary>Use the mesh frame instead of the parent transform
        /// hierarchy: imported prefab roots can contain non-uniform scale or
        /// renderer offsets that make a transform-only bound misleading.</summary>
        private static bool TryResolveMesh(Renderer renderer, out Mesh? mesh, out Transform frame)
        {
            mesh = null;
            frame = renderer.transform;
            // Skinned meshes are measured in their root bone's frame, or their own when it has
            // none.
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = skinned.sharedMesh;
                frame = skinned.rootBone != null ? skinned.rootBone : skinned.transform;
            }
            else if (renderer is MeshRenderer)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            return mesh != null;
        }

        /// <summary>
        /// Bit 0 chooses x, bit 1 chooses y and bit 2 chooses z; index 5 gives (max.x, min.y,
        /// max.z).
        /// </summary>
        private static Vector3 CornerOf(Bounds bounds, int index) => new Vector3(
            (index & 1) == 0 ? bounds.min.x : bounds.max.x,
            (index & 2) == 0 ? bounds.min.y : bounds.max.y,
            (index & 4) == 0 ? bounds.min.z : bounds.max.z);

        /// <summary>
        /// Pick by the visible size, but keep this deterministic when Unity's
        /// bounds are nearly symmetric.
        /// </summary>
        private static int LargestAxis(Vector3 size, int excluded)
        {
            int selected = -1;
            float selectedSize = float.NegativeInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                // The strict comparison keeps the lower axis on ties, so a size of (1, 1, 0.5)
                // gives 0, or 1 when axis 0 is excluded.
                if (axis == excluded || size[axis] <= selectedSize) continue;
                selectedSize = size[axis];
                selected = axis;
            }
            if (selected >= 0) return selected;
            // When no axis is chosen, it returns 1 if axis 0 is excluded and 0 otherwise.
            return excluded == 0 ? 1 : 0;
        }
        private static Vector3 AxisVector(int axis) => axis switch
        {
            0 => Vector3.right,
            1 => Vector3.up,
            _ => Vector3.forward
        };
    }
}
