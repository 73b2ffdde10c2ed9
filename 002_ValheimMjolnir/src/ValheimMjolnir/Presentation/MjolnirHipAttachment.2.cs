/*
 * Moves the hammer's stored visual from the back to a configurable spot on the character's hip,
 * and tracks where the hammer currently is (flight, thrown, in hand, hip, back or none). One
 * component lives on each player, created or rebound through EnsureFor, and does all its work in
 * LateUpdate. Each tick it resolves the hip and leg bones and picks a visual: the game's
 * right-back hammer if present, otherwise a copy built from the stored item's drop prefab. It then
 * places that visual from the config and the measured mesh shape. The visual's original parent and
 * local pose are recorded so RestoreBackPlacement, ShutdownAll and OnDestroy can put it back.
 */
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Items;
using ValheimMjolnir.Plugin;
using BepInEx.Logging;
using System;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Pose of a borrowed back visual is captured once per new visual in ApplyHipTransform and
    /// consumed by RestoreBackPlacement; ownedHipVisual is only ever a copy this component created
    /// and destroys itself.
    /// </summary>
    internal sealed class MjolnirHipAttachment : MonoBehaviour
    {
        private const string DebugMarkerName = "Jalledex_Mjolnir_HipAttachmentDebug";
        private const string StoredVisualName = "Jalledex_Mjolnir_HipStoredVisual";

        private Player player;
        private MjolnirConfig config;
        private VisEquipment equipment;
        private Transform attachmentBone;
        private Transform thighBone;
        private Transform kneeBone;
        private Transform hipVisual;
        private GameObject ownedHipVisual;
        private GameObject ownedHipVisualSource;
        private Vector3 hipVisualBaseWorldScale = Vector3.one;
        private HipVisualMetrics hipVisualMetrics;
        private Transform borrowedVisualParent;
        private Vector3 borrowedVisualPosition;
        private Quaternion borrowedVisualRotation = Quaternion.identity;
        private Vector3 borrowedVisualScale = Vector3.one;
        private GameObject debugMarker;
        private Material debugMarkerMaterial;
        private MjolnirAttachmentState state;
        private MjolnirAttachmentState lastLoggedState;
        private string lastLoggedBone = string.Empty;
        private Vector3 lastLoggedPosition;
        private Vector3 lastLoggedRotation;
        private float nextDebugLog;
        private bool hasLoggedTelemetry;
        private bool failureLogged;
        private bool sentryHidBackVisual;

        /// <summary>
        /// The second `!owner` test uses Unity's overloaded bool to catch a destroyed Player that
        /// is not yet null. Calling this again for the same player reuses the component and only
        /// rebinds player, settings and VisEquipment.
        /// </summary>
        internal static void EnsureFor(Player owner, MjolnirConfig settings)
        {
            if (owner == null || !owner || settings == null) return;

            MjolnirHipAttachment attachment = owner.GetComponent<MjolnirHipAttachment>();
            if (attachment == null)
                attachment = owner.gameObject.AddComponent<MjolnirHipAttachment>();

            attachment.Initialize(owner, settings);
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns prefab and asset instances, so the scene check limits
        /// shutdown to live objects. Each component is disabled before Destroy because Unity defers
        /// destruction to the end of the frame, and a LateUpdate in between would reattach the
        /// visual. The equipment refresh runs only when at least one component was removed.
        /// </summary>
        internal static void ShutdownAll(ManualLogSource logger)
        {
            MjolnirHipAttachment[] attachments = Resources.FindObjectsOfTypeAll<MjolnirHipAttachment>();
            int shutDown = 0;
            foreach (MjolnirHipAttachment attachment in attachments)
            {
                if (attachment == null || !attachment) continue;
                if (!attachment.gameObject.scene.IsValid()) continue;

                attachment.enabled = false;
                attachment.RestoreBackPlacement();
                Destroy(attachment);
                shutDown++;
            }

            if (shutDown > 0) MjolnirEquipmentVisualRefresh.RefreshAll(logger);
        }

        internal MjolnirAttachmentState State
        {
            get { return state; }
        }

        internal string SelectedAttachmentBone
        {
            get
            {
                // Returns the placeholder "unresolved" before the first tick has picked a bone;
                // telemetry compares this name to detect bone changes.
                return attachmentBone != null ? attachmentBone.name : "unresolved";
            }
        }

        internal Vector3 CurrentLocalPosition
        {
            get
            {
                // With no visual placed yet, the configured offset is reported instead, so
                // telemetry still shows meaningful numbers.
                return hipVisual == null || !hipVisual
                    ? ConfiguredPosition()
                    : hipVisual.localPosition;
            }
        }

        internal Quaternion CurrentLocalRotation
        {
            get
            {
                return hipVisual == null || !hipVisual
                    ? ConfiguredRotation()
                    : hipVisual.localRotation;
            }
        }

        /// <summary>
        /// Does not reset per-visual state, so a re-initialized component keeps any visual it
        /// already holds.
        /// </summary>
        private void Initialize(Player owner, MjolnirConfig settings)
        {
            player = owner;
            config = settings;
            equipment = owner.GetComponent<VisEquipment>();
        }

        /// <summary>
        /// Runs after animation, so bone positions read in TickAttachment belong to the current
        /// frame. Only the first exception per component is logged; failureLogged is never cleared,
        /// so later failures are swallowed silently.
        /// </summary>
        private void LateUpdate()
        {
            if (player == null || !player || config == null) return;

            try
            {
                TickAttachment();
            }
            catch (Exception ex)
            {
                if (!failureLogged)
                {
                    failureLogged = true;
                    MjolnirPlugin.HipAttachmentLog?.Invoke(
                        string.Format("[HipAttachment] presentation update failed: {0}", ex));
                }
            }
        }

        /// <summary>
        /// Order matters. Bones are resolved before any placement, the visual is placed before the
        /// sentry hide or show, and state is decided last so telemetry sees this frame's result.
        /// </summary>
        private void TickAttachment()
        {
            if (equipment == null) equipment = player.GetComponent<VisEquipment>();
            ResolveAttachmentBone();

            // TryGetRightBackMjolnir may report success while handing back a destroyed object,
            // which is why hasBackVisual and backVisual are tracked separately.
            GameObject back = null;
            bool hasBackVisual = equipment != null
                && MjolnirEquipmentVisualRefresh.TryGetRightBackMjolnir(equipment, out back);
            Transform backVisual = back != null && back ? back.transform : null;

            bool projectileState = IsProjectileState();
            bool flightState = IsFlightState();
            bool heldMjolnir = player.RightItem != null
                && MjolnirItemIdentity.IsMjolnir(player.RightItem);
            bool hipConfigured = config.StorageAttachmentMode.Value
                == MjolnirStorageAttachmentMode.Hip;
            // Only the local player's inventory token and sentry are consulted; remote players can
            // use the hip slot only through their back visual.
            ItemDrop.ItemData storedToken = player == Player.m_localPlayer
                ? MjolnirAbilityCommon.FindToken(player)
                : null;
            bool outSentry = player == Player.m_localPlayer
                && MjolnirSentryController.Current != null
                && MjolnirSentryController.Current.IsOut;
            // Hip placement needs hip mode configured, the hammer not in hand, thrown, flying or
            // out as a sentry, and a source to show.
            bool useHip = hipConfigured
                && !heldMjolnir
                && !projectileState
                && !flightState
                && !outSentry
                && (backVisual != null || storedToken != null);

            Transform storedVisual = null;
            // The game's back visual wins over a self-built copy, so any copy is destroyed to
            // avoid showing two hammers.
            if (useHip && backVisual != null)
            {
                DestroyOwnedHipVisual();
                storedVisual = backVisual;
            }
            else if (useHip && storedToken != null)
            {
                storedVisual = EnsureOwnedHipVisual(storedToken);
            }
            else
            {
                DestroyOwnedHipVisual();
            }

            // Activation is needed because the owned copy is created inactive, and a back visual
            // may have been hidden earlier by the sentry branch.
            if (storedVisual != null && attachmentBone != null)
            {
                storedVisual.gameObject.SetActive(true);
                ApplyHipTransform(storedVisual);
            }

            // Runs every tick while back mode is configured; after the first restore it only
            // clears any leftover owned copy.
            if (!hipConfigured)
            {
                RestoreBackPlacement();
            }

            // sentryHidBackVisual makes sure only a visual hidden here is re-shown, so visuals
            // disabled elsewhere are left alone.
            if (outSentry && backVisual != null)
            {
                backVisual.gameObject.SetActive(false);
                sentryHidBackVisual = true;
            }
            else if (!outSentry && sentryHidBackVisual && backVisual != null)
            {
                backVisual.gameObject.SetActive(true);
                sentryHidBackVisual = false;
            }

            // Priority is flight, projectile, hand, hip, back, then none. For example, a hammer
            // that is held while its token reads FlightActive reports Flight, not Hand.
            if (flightState)
            {
                state = MjolnirAttachmentState.Flight;
            }
            else if (projectileState)
            {
                state = MjolnirAttachmentState.Projectile;
            }
            else if (heldMjolnir)
            {
                state = MjolnirAttachmentState.Hand;
            }
            else if (hipConfigured && storedVisual != null)
            {
                state = MjolnirAttachmentState.Hip;
            }
            else if (!hipConfigured && hasBackVisual)
            {
                state = MjolnirAttachmentState.Back;
            }
            else
            {
                state = MjolnirAttachmentState.None;
            }

            UpdateDebugMarker(hipConfigured);
            LogTelemetry();
        }

        /// <summary>
        /// Runs each tick and clears the leg bones first, so a non-humanoid or missing animator
        /// leaves thighBone and kneeBone null and turns off leg follow. The Hips bone is preferred,
        /// then the right upper leg, and finally the player root.
        /// </summary>
        private void ResolveAttachmentBone()
        {
            Animator animator = player.GetComponentInChildren<Animator>();
            Transform bone = null;
            thighBone = null;
            kneeBone = null;
            if (animator != null && animator.isHuman)
            {
                bone = animator.GetBoneTransform(HumanBodyBones.Hips);
                if (bone == null) bone = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);

                // The side follows the sign of the X offset. For example, X = -0.15 follows the
                // left thigh, and X = 0 follows the right.
                bool rightSide = config.HipAttachmentPositionX.Value >= 0f;
                thighBone = animator.GetBoneTransform(rightSide
                    ? HumanBodyBones.RightUpperLeg
                    : HumanBodyBones.LeftUpperLeg);
                kneeBone = animator.GetBoneTransform(rightSide
                    ? HumanBodyBones.RightLowerLeg
                    : HumanBodyBones.LeftLowerLeg);
            }

            attachmentBone = bone ?? player.transform;
        }

        /// <summary>
        /// Returns the cached copy while the token's drop prefab is unchanged; a different prefab
        /// tears down and rebuilds the copy. It returns null when the prefab is gone or Attach
        /// produced no child named "visual".
        /// </summary>
        private Transform EnsureOwnedHipVisual(ItemDrop.ItemData token)
        {
            GameObject source = token.m_dropPrefab;
            if (source == null || !source) return null;
            if (ownedHipVisual != null
                && ownedHipVisual
                && ownedHipVisualSource == source)
            {
                return ownedHipVisual.transform;
            }

            DestroyOwnedHipVisual();
            // DontSave keeps the copy out of any saved scene. Starting it inactive hides a
            // half-built hierarchy until TickAttachment activates the root after placement.
            GameObject root = new GameObject(StoredVisualName)
            {
                hideFlags = HideFlags.DontSave,
            };
            root.SetActive(false);
            MjolnirHammerVisual.Attach(source, root.transform);

            Transform visual = root.transform.Find("visual");
            if (visual == null)
            {
                Destroy(root);
                return null;
            }
            visual.gameObject.SetActive(true);
            ActivateMeshRenderers(root.transform);

            ownedHipVisual = root;
            ownedHipVisualSource = source;
            return root.transform;
        }

        /// <summary>
        /// For each mesh or skinned renderer, every ancestor up to but not including root is
        /// activated, along with the renderer itself. The root is left to the caller.
        /// </summary>
        private static void ActivateMeshRenderers(Transform root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                for (Transform current = renderer.transform;
                    current != null && current != root;
                    current = current.parent)
                {
                    current.gameObject.SetActive(true);
                }
                renderer.enabled = true;
            }
        }

        /// <summary>
        /// Destroyed or missing copies have their references cleared too, so a stale source prefab
        /// cannot make EnsureOwnedHipVisual reuse a dead object.
        /// </summary>
        private void DestroyOwnedHipVisual()
        {
            if (ownedHipVisual == null || !ownedHipVisual)
            {
                ownedHipVisual = null;
                ownedHipVisualSource = null;
                return;
            }

            // Clearing hipVisual here stops RestoreBackPlacement from trying to reparent a copy
            // that is about to be destroyed.
            if (hipVisual == ownedHipVisual.transform) hipVisual = null;
            ownedHipVisual.SetActive(false);
            Destroy(ownedHipVisual);
            ownedHipVisual = null;
            ownedHipVisualSource = null;
        }

        private void ApplyHipTransform(Transform visual)
        {
            if (attachmentBone == null) return;
            // Measurement and pose capture happen only when the visual changes and before
            // reparenting. Capturing after SetParent would record the bone as the original parent.
            if (hipVisual != visual)
            {
                hipVisual = visual;
                // The world scale is taken once, so repeated ticks scale from the original size
                // and not from the already adjusted size.
                hipVisualBaseWorldScale = visual.lossyScale;
                hipVisualMetrics = HipVisualMetrics.Measure(visual);
                // Never borrow or "restore" our own fallback visual.
                if (ownedHipVisual == null
                    || visual.gameObject != ownedHipVisual)
                {
                    borrowedVisualParent = visual.parent;
                    borrowedVisualPosition = visual.localPosition;
                    borrowedVisualRotation = visual.localRotation;
                    borrowedVisualScale = visual.localScale;
                }
            }

            // The world pose is overwritten right after, so worldPositionStays=false only avoids a
            // needless conversion.
            if (visual.parent != attachmentBone) visual.SetParent(attachmentBone, false);

            // Clamped so a zero or negative setting cannot collapse or flip the model. For
            // example, 0 becomes 0.01.
            float scaleAdjustment = Mathf.Max(0.01f, config.HipAttachmentScale.Value);
            Quaternion anchorRotation = AnchorRotation();
            Vector3 anchor = attachmentBone.position + anchorRotation * ConfiguredPosition();

            visual.rotation = ResolveHolsterRotation(anchorRotation);
            // LocalCenter is measured at the captured world scale, so scaling it by the same
            // factor keeps the mesh's bounds center exactly on the anchor, whatever the pivot.
            visual.position = anchor
                - visual.rotation * (hipVisualMetrics.LocalCenter * scaleAdjustment);
            // Local scale is divided by the bone's world scale. For example, a desired 1.2 under a
            // bone of world scale 2 gives local 0.6.
            visual.localScale = CompensateForParentScale(
                hipVisualBaseWorldScale * scaleAdjustment,
                attachmentBone.lossyScale);
        }

        /// <summary>
        /// Builds a frame whose up is the carry direction and whose forward is the player's facing
        /// flattened onto that plane, then applies the configured rotation inside it. The
        /// transform.up and raw forward fallbacks cover a carry-up nearly parallel to the player's
        /// facing.
        /// </summary>
        private Quaternion AnchorRotation()
        {
            Vector3 up = ResolveCarryUp();
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, up);
            if (forward.sqrMagnitude < 0.0001f)
                forward = Vector3.ProjectOnPlane(player.transform.up, up);
            if (forward.sqrMagnitude < 0.0001f) forward = player.transform.forward;
            return Quaternion.LookRotation(forward.normalized, up) * ConfiguredRotation();
        }

        /// <summary>
        /// Blends world up toward the knee-to-thigh direction by the leg-follow fraction. For
        /// example, follow 0.5 with the thigh tilted 40° from vertical gives a carry up tilted
        /// about 20°.
        /// </summary>
        private Vector3 ResolveCarryUp()
        {
            float follow = Mathf.Clamp01(config.HipAttachmentLegFollow.Value);
            if (follow <= 0f || thighBone == null || !thighBone
                || kneeBone == null || !kneeBone)
            {
                return Vector3.up;
            }

            Vector3 thigh = thighBone.position - kneeBone.position;
            if (thigh.sqrMagnitude < 0.000001f) return Vector3.up;
            thigh.Normalize();
            // A thigh pointing almost straight down is treated as unreliable, and world up is used
            // instead of slerping toward that direction.
            if (Vector3.Dot(thigh, Vector3.up) < -0.99f) return Vector3.up;
            return Vector3.Slerp(Vector3.up, thigh, follow).normalized;
        }

        /// <summary>
        /// The inverse of visualBasis maps the mesh's head axis to forward and its broad axis to
        /// up. LookRotation then sends those onto the target head (anchor up or down, per HeadUp)
        /// and the anchor forward. An unmeasured visual just takes the anchor rotation.
        /// </summary>
        private Quaternion ResolveHolsterRotation(Quaternion anchorRotation)
        {
            if (!hipVisualMetrics.IsValid) return anchorRotation;
            Vector3 targetHead = anchorRotation
                * (config.HipAttachmentHeadUp.Value ? Vector3.up : Vector3.down);
            Vector3 targetBroad = anchorRotation * Vector3.forward;
            Quaternion visualBasis = Quaternion.LookRotation(
                hipVisualMetrics.HeadAxis, hipVisualMetrics.BroadAxis);
            return Quaternion.LookRotation(targetHead, targetBroad)
                * Quaternion.Inverse(visualBasis);
        }

        private static Vector3 CompensateForParentScale(
            Vector3 desiredWorldScale,
            Vector3 parentWorldScale)
        {
            return new Vector3(
                DivideScale(desiredWorldScale.x, parentWorldScale.x),
                DivideScale(desiredWorldScale.y, parentWorldScale.y),
                DivideScale(desiredWorldScale.z, parentWorldScale.z));
        }

        /// <summary>
        /// Uses the magnitude only, so a mirrored parent does not flip the result. Near-zero parent
        /// scales (≤ 0.0001) return the desired value unchanged instead of blowing up.
        /// </summary>
        private static float DivideScale(float desired, float parent)
        {
            float magnitude = Mathf.Abs(parent);
            return magnitude > 0.0001f ? desired / magnitude : desired;
        }

        private Vector3 ConfiguredPosition()
        {
            return new Vector3(
                config.HipAttachmentPositionX.Value,
                config.HipAttachmentPositionY.Value,
                config.HipAttachmentPositionZ.Value);
        }

        private Quaternion ConfiguredRotation()
        {
            return Quaternion.Euler(
                config.HipAttachmentRotationX.Value,
                config.HipAttachmentRotationY.Value,
                config.HipAttachmentRotationZ.Value);
        }

        /// <summary>Predicate only; never mutates the item or advances game state.</summary>
        private bool IsFlightState()
        {
            ItemDrop.ItemData token = player.RightItem;
            string state;
            return token != null
                && MjolnirItemIdentity.IsMjolnir(token)
                && token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out state)
                && string.Equals(
                    state,
                    MjolnirState.FlightActive.ToString(),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Predicate only. Falls back to the live actor's token when the hand holds no hammer,
        /// and never mutates state.
        /// </summary>
        private bool IsProjectileState()
        {
            ItemDrop.ItemData token = player.RightItem;
            // The world actor's token is used only when this player owns it, so another player's
            // thrown hammer never affects this player.
            MjolnirWorldActor actor = MjolnirActiveRegistry.Current?.LiveActor;
            if ((token == null || !MjolnirItemIdentity.IsMjolnir(token))
                && actor != null && actor && actor.Owner == player)
            {
                token = actor.Token;
            }
            if (token == null || !MjolnirItemIdentity.IsMjolnir(token)) return false;

            MjolnirState current = MjolnirState.Home;
            HammerRepresentation representation;
            // A live world representation in any state other than Home decides the answer
            // directly. Otherwise the item's stored state string is matched against eleven
            // away-from-hand states; Home and FlightActive are not among them.
            if (MjolnirActiveRegistry.Current != null
                && MjolnirActiveRegistry.Current.TryGetLiveWorldRepresentation(
                    token, out representation, out current)
                && current != MjolnirState.Home)
            {
                return true;
            }

            string state;
            return token.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out state)
                && (string.Equals(state, MjolnirState.ThrownOutbound.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Embedded.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Dropped.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Orbiting.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Recalling.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Returning.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.LightningSummoned.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.CrosshairControlled.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Levitating.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Planted.ToString(), StringComparison.Ordinal)
                    || string.Equals(state, MjolnirState.Unavailable.ToString(), StringComparison.Ordinal));
        }

        /// <summary>
        /// The argument is whether hip mode is configured. The marker is hidden, not destroyed,
        /// whenever any debug switch is off or no bone is resolved.
        /// </summary>
        private void UpdateDebugMarker(bool useHip)
        {
            if (!useHip || !config.HipAttachmentDebug.Value
                || !config.HipAttachmentDebugVisualization.Value
                || attachmentBone == null)
            {
                if (debugMarker != null && debugMarker) debugMarker.SetActive(false);
                return;
            }

            if (debugMarker == null || !debugMarker)
            {
                // The primitive's collider is disabled so the marker cannot block movement or
                // raycasts. If neither shader is found, the sphere keeps its default material.
                debugMarker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                debugMarker.name = DebugMarkerName;
                debugMarker.hideFlags = HideFlags.DontSave;
                Collider collider = debugMarker.GetComponent<Collider>();
                if (collider != null) collider.enabled = false;

                Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                if (shader != null)
                {
                    debugMarkerMaterial = new Material(shader)
                    {
                        color = new Color(1f, 0.2f, 0.05f, 0.9f),
                    };
                    debugMarker.GetComponent<Renderer>().sharedMaterial = debugMarkerMaterial;
                }
            }

            Transform parent = attachmentBone;
            Quaternion anchorRotation = AnchorRotation();
            debugMarker.transform.SetParent(parent, false);
            // Placed at the same anchor point ApplyHipTransform uses, so the sphere shows where
            // the visual's bounds center is meant to sit. Its world size is a fixed 0.07.
            debugMarker.transform.position = parent.position + anchorRotation * ConfiguredPosition();
            debugMarker.transform.rotation = anchorRotation;
            debugMarker.transform.localScale = CompensateForParentScale(
                Vector3.one * 0.07f,
                parent.lossyScale);
            debugMarker.SetActive(true);
        }

        /// <summary>
        /// A line is logged only when debugging is on, something moved past 1 mm or 0.1° (or state
        /// or bone changed), and at least 0.1 s has passed since the last line. The last-logged
        /// values update only when a line is written, so small drifts add up until they cross the
        /// threshold.
        /// </summary>
        private void LogTelemetry()
        {
            Vector3 localPosition = CurrentLocalPosition;
            Vector3 localRotation = CurrentLocalRotation.eulerAngles;
            string bone = SelectedAttachmentBone;
            bool changed = !hasLoggedTelemetry
                || state != lastLoggedState
                || bone != lastLoggedBone
                || Vector3.Distance(localPosition, lastLoggedPosition) > 0.001f
                || Vector3.Distance(localRotation, lastLoggedRotation) > 0.1f;

            if (!config.HipAttachmentDebug.Value || !changed || Time.time < nextDebugLog)
                return;

            hasLoggedTelemetry = true;
            lastLoggedState = state;
            lastLoggedBone = bone;
            lastLoggedPosition = localPosition;
            lastLoggedRotation = localRotation;
            nextDebugLog = Time.time + 0.1f;
            MjolnirPlugin.HipAttachmentLog?.Invoke(
                string.Format("[HipAttachment] state={0} bone={1} localPosition={2:F3} ", state, bone, localPosition)
                + string.Format("localRotation={0:F1}{1}", localRotation, DescribeHipVisual()));
        }

        /// <summary>
        /// Diagnostic suffix used only in Hip state. It unions the world bounds of all mesh
        /// renderers, active or not, and counts how many are actually visible.
        /// </summary>
        private string DescribeHipVisual()
        {
            if (state != MjolnirAttachmentState.Hip || hipVisual == null || !hipVisual)
                return string.Empty;

            Renderer[] renderers = Array.FindAll(hipVisual.GetComponentsInChildren<Renderer>(true),
                renderer => renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
            int activeRenderers = 0;
            bool hasBounds = false;
            Bounds bounds = default(Bounds);
            foreach (Renderer renderer in renderers)
            {
                if (renderer.enabled && renderer.gameObject.activeInHierarchy) activeRenderers++;
                if (!hasBounds)
                {
                    bounds = renderer.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            string owner = ownedHipVisual != null
                && ownedHipVisual
                && hipVisual.gameObject == ownedHipVisual
                    ? "owned" : "valheim-back";
            Vector3 boundsCenter = hasBounds ? bounds.center : hipVisual.position;
            Vector3 boundsSize = hasBounds ? bounds.size : Vector3.zero;
            float distanceFromPlayer = Vector3.Distance(boundsCenter, player.transform.position);
            return string.Format(" visual={0} rootActive={1} ", owner, hipVisual.gameObject.activeInHierarchy)
                + string.Format("renderers={0}/{1} worldPosition={2:F3} ", activeRenderers, renderers.Length, hipVisual.position)
                + string.Format("lossyScale={0:F3} boundsCenter={1:F3} ", hipVisual.lossyScale, boundsCenter)
                + string.Format("boundsSize={0:F3} playerDistance={1:0.000} ", boundsSize, distanceFromPlayer)
                + "headAxis=" + (hipVisualMetrics.IsValid
                    ? hipVisualMetrics.HeadAxis.ToString("F2") : "unmeasured") + " "
                + string.Format("pivotOffset={0:F3} carryUp={1:F2} ", hipVisualMetrics.LocalCenter, ResolveCarryUp())
                + "thigh=" + (thighBone != null && thighBone
                    ? thighBone.name : "unresolved");
        }

        /// <summary>
        /// Returns the borrowed visual to its recorded parent and local pose. If that parent is
        /// gone, the equipment's back-melee slot is used with the same local pose. With neither
        /// available, the visual stays where it is, but the reference is dropped either way.
        /// </summary>
        internal void RestoreBackPlacement()
        {
            DestroyOwnedHipVisual();
            if (hipVisual == null || !hipVisual) return;
            Transform fallbackParent = borrowedVisualParent != null && borrowedVisualParent
                ? borrowedVisualParent
                : equipment != null ? equipment.m_backMelee : null;
            if (fallbackParent != null && fallbackParent)
            {
                hipVisual.SetParent(fallbackParent, false);
                hipVisual.localPosition = borrowedVisualPosition;
                hipVisual.localRotation = borrowedVisualRotation;
                hipVisual.localScale = borrowedVisualScale;
            }
            hipVisual = null;
            borrowedVisualParent = null;
        }

        /// <summary>
        /// The material was created with new Material, so it is destroyed explicitly along with the
        /// marker.
        /// </summary>
        private void OnDestroy()
        {
            RestoreBackPlacement();
            if (debugMarker != null)
            {
                Destroy(debugMarker);
                debugMarker = null;
            }
            if (debugMarkerMaterial != null)
            {
                Destroy(debugMarkerMaterial);
                debugMarkerMaterial = null;
            }
        }

        /// <summary>
        /// The default value has IsValid false and zero vectors. Callers check IsValid before
        /// trusting the axes, while LocalCenter then simply contributes no offset.
        /// </summary>
        private readonly struct HipVisualMetrics
        {
            private HipVisualMetrics(
                Vector3 localCenter,
                Vector3 headAxis,
                Vector3 broadAxis)
            {
                LocalCenter = localCenter;
                HeadAxis = headAxis;
                BroadAxis = broadAxis;
                IsValid = true;
            }

            internal Vector3 LocalCenter { get; }
            internal Vector3 HeadAxis { get; }
            internal Vector3 BroadAxis { get; }
            internal bool IsValid { get; }

            /// <summary>
            /// Measures in the root's position and rotation frame but keeps world scale, since TRS
            /// uses unit scale. The whole-model bounds come from the eight corners of every mesh's
            /// local bounds. The mesh with the largest transformed size is then used to find the
            /// head and broad axes.
            /// </summary>
            internal static HipVisualMetrics Measure(Transform root)
            {
                Matrix4x4 rootMotionToLocal = Matrix4x4.TRS(
                    root.position,
                    root.rotation,
                    Vector3.one).inverse;

                bool hasBounds = false;
                Bounds wholeBounds = default(Bounds);
                Mesh longestMesh = null;
                Transform longestFrame = null;
                float longestExtent = 0f;

                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    Mesh mesh;
                    Transform frame;
                    if (!TryResolveMesh(renderer, out mesh, out frame)) continue;

                    Bounds meshBounds = mesh.bounds;
                    Matrix4x4 meshFrameToLocal = rootMotionToLocal * frame.localToWorldMatrix;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 point = meshFrameToLocal.MultiplyPoint3x4(CornerOf(meshBounds, corner));
                        if (!hasBounds)
                        {
                            wholeBounds = new Bounds(point, Vector3.zero);
                            hasBounds = true;
                        }
                        else
                        {
                            wholeBounds.Encapsulate(point);
                        }
                    }

                    // Length of the transformed size diagonal, including scale, decides which mesh
                    // is longest; ties keep the earlier mesh.
                    float localExtent = meshFrameToLocal.MultiplyVector(meshBounds.size).magnitude;
                    if (localExtent <= longestExtent) continue;
                    longestExtent = localExtent;
                    longestMesh = mesh;
                    longestFrame = frame;
                }

                if (!hasBounds || longestMesh == null || longestFrame == null)
                    return default(HipVisualMetrics);

                Bounds bounds = longestMesh.bounds;
                // For example, size (0.2, 1.1, 0.5) gives head axis y and, with y excluded, broad
                // axis z.
                int headAxis = LargestAxis(bounds.size, -1);
                int broadAxis = LargestAxis(bounds.size, headAxis);
                Quaternion meshFrameToRoot = Quaternion.Inverse(root.rotation) * longestFrame.rotation;
                Vector3 head = meshFrameToRoot * AxisVector(headAxis);
                // The head direction points toward the side where the longest mesh's bounds center
                // lies off its pivot, taken as the head end.
                if (bounds.center[headAxis] < 0f) head = -head;
                Vector3 broad = meshFrameToRoot * AxisVector(broadAxis);
                if (head.sqrMagnitude < 0.0001f || broad.sqrMagnitude < 0.0001f)
                    return default(HipVisualMetrics);

                return new HipVisualMetrics(wholeBounds.center, head.normalized, broad.normalized);
            }

            /// <summary>
            /// Skinned meshes use their root bone as the reference frame when one is set, otherwise
            /// their own transform. Renderers of other kinds, and mesh renderers without a filter
            /// or mesh, are skipped.
            /// </summary>
            private static bool TryResolveMesh(
                Renderer renderer,
                out Mesh mesh,
                out Transform frame)
            {
                mesh = null;
                frame = renderer.transform;
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    mesh = skinned.sharedMesh;
                    frame = skinned.rootBone != null ? skinned.rootBone : skinned.transform;
                }
                else if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                return mesh != null;
            }

            /// <summary>
            /// Bits 0, 1 and 2 pick max over min for x, y and z. For example, index 5 (binary 101)
            /// gives (max.x, min.y, max.z).
            /// </summary>
            private static Vector3 CornerOf(Bounds bounds, int index)
            {
                return new Vector3(
                    (index & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (index & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (index & 4) == 0 ? bounds.min.z : bounds.max.z);
            }

            /// <summary>
            /// Strict comparison keeps the lower axis on ties. If no axis wins, it falls back to 0,
            /// or to 1 when 0 is excluded.
            /// </summary>
            private static int LargestAxis(Vector3 size, int excluded)
            {
                int best = -1;
                float bestExtent = float.NegativeInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (axis == excluded || size[axis] <= bestExtent) continue;
                    bestExtent = size[axis];
                    best = axis;
                }
                return best >= 0 ? best : excluded == 0 ? 1 : 0;
            }

            private static Vector3 AxisVector(int axis)
            {
                switch (axis)
                {
                    case 0:
                        return Vector3.right;
                    case 1:
                        return Vector3.up;
                    default:
                        return Vector3.forward;
                }
            }
        }
    }
}
