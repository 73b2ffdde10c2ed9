/*
 * Keeps the stowed-hammer placement of a remote player in step with what that player's own client
 * chose. On the owning client, the component writes a short state string into the player's ZDO at
 * most every 0.2 s. On every other client, it parses that string and does one of three things:
 * leaves the native back model visible, moves a model onto the pelvis using the owner's pose, or
 * hides the model. The parsed pose is kept in nullable owner fields, and the placement helpers
 * prefer those fields over local config. FitPresentationTick runs first in each TickAttachment;
 * when it returns true, the local placement path is skipped. Held and stowed models are tinted by
 * quality through StormRunes, at most every 0.25 s.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Items;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal sealed partial class MjolnirHipAttachment
{
    /// <summary>
    /// Quality last tinted on the held and stowed models. A value of -1 means nothing is tinted, so
    /// the next tint call reapplies and logs.
    /// </summary>
    private int fitHandQuality = -1, fitRemoteQuality = -1;
    /// <summary>
    /// Transforms last tinted, compared by reference so that a replaced model instance is retinted
    /// at once instead of waiting out the throttle.
    /// </summary>
    private Transform? fitHandVisual, fitRemoteVisual;
    /// <summary>
    /// Unscaled times before which the held and stowed tints are not repeated.
    /// </summary>
    private float fitNextHandTint, fitNextHipTint;
    /// <summary>
    /// World scale the visual had when it was first adopted. ApplyHipTransform multiplies this
    /// fixed base by the configured scale, so the scale does not compound frame after frame.
    /// </summary>
    private Vector3 hipVisualBaseWorldScale = Vector3.one;
    /// <summary>
    /// Reflected private VisEquipment fields. If either lookup yields null, FitNativeBack only
    /// checks the right-back slot.
    /// </summary>
    private static readonly FieldInfo? FitLeftBackHash = AccessTools.Field(typeof(VisEquipment), "m_currentLeftBackItemHash");
    private static readonly FieldInfo? FitLeftBackInstance = AccessTools.Field(typeof(VisEquipment), "m_leftBackItemInstance");
    /// <summary>
    /// Native back model this component switched off. It is remembered so that it can be switched
    /// on again when the mode, the model instance or the component's life ends.
    /// </summary>
    private GameObject? fitSuppressedNative;
    /// <summary>
    /// Local rotation and scale a borrowed native model had under its original parent;
    /// RestoreBackPlacement puts them back.
    /// </summary>
    private Quaternion borrowedVisualRotation = Quaternion.identity;
    private Vector3 borrowedVisualScale = Vector3.one;
    private string lastLoggedBone = string.Empty;

    /// <summary>
    /// Accepts only qualities 1 to 6 and a drop prefab whose name, with "(Clone)" removed,
    /// canonicalises to "FIT_Mjolnir". An item carrying the quarantine key in its custom data is
    /// rejected; null custom data counts as not quarantined.
    /// </summary>
    private static bool FitHammer(ItemDrop.ItemData? item) =>
        item != null && item.m_quality is >= 1 and <= 6 && item.m_dropPrefab != null
        && FitLegacyNames.Canonical(item.m_dropPrefab.name.Replace("(Clone)", "")) == "FIT_Mjolnir"
        && (item.m_customData == null || !item.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine"));


    /// <summary>
    /// ZDO key. The value is either "q:m", or, for mode 1, "q:1" followed by nine '|'-separated
    /// fields: x, y, z, three Euler angles, scale, follow and a 0/1 head-up flag.
    /// </summary>
    private const string FitPresentationKey = "FIT.HammerPresentation.v1";
    private Animator? fitAnimator;
    /// <summary>
    /// fitReadRaw caches the last string seen, so parsing runs only when it changes. The fitLast*
    /// strings suppress repeated identical log lines.
    /// </summary>
    private string? fitReadRaw, fitLastState, fitLastRoute, fitLastFailure;
    private int fitReadQuality, fitReadMode, fitPublishedQuality;
    private bool fitReadValid;
    /// <summary>
    /// Owner pose taken from the ZDO. These fields stay null outside a valid mode-1 string, which
    /// makes the placement helpers fall back to local config.
    /// </summary>
    private Vector3? fitOwnerPosition;
    private Quaternion? fitOwnerRotation;
    private float? fitOwnerScale, fitOwnerFollow;
    private bool? fitOwnerHeadUp;
    private float fitNextPublish;

    private void FitClearOwnerPose()
    {
        fitOwnerPosition = null;
        fitOwnerRotation = null;
        fitOwnerScale = null;
        fitOwnerFollow = null;
        fitOwnerHeadUp = null;
    }

    private static string FitNumber(float value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the cached or freshly parsed quality and mode. For example, "3:0" gives quality 3,
    /// mode 0 and true; "0:2" gives mode 0 and true because quality 0 forces mode 0; a bare "3:1"
    /// fails because mode 1 needs ten fields.
    /// </summary>
    private bool FitTryReadState(out int quality, out int mode)
    {
        quality = mode = 0;
        var view = player.GetComponent<ZNetView>();
        // Forgetting the raw string makes the next successful read parse again instead of reusing
        // a stale result.
        if (view == null || !view.IsValid()) { FitClearOwnerPose(); fitReadRaw = null; return false; }
        var zdo = view.GetZDO();
        if (zdo == null) { FitClearOwnerPose(); fitReadRaw = null; return false; }
        string raw = zdo.GetString(FitPresentationKey, "");
        // An unchanged string returns the cached outcome, including a cached failure.
        if (raw == fitReadRaw) { quality = fitReadQuality; mode = fitReadMode; return fitReadValid; }
        // Marking the read invalid before parsing means every early return below leaves a cached
        // failure behind.
        fitReadRaw = raw; fitReadValid = false;
        FitClearOwnerPose();
        // Header rules: length from 3 to 256, a quality digit 0 to 6, a colon, and a mode digit 0
        // to 2.
        if (raw.Length is < 3 or > 256 || raw[1] != ':' || raw[0] is < '0' or > '6' || raw[2] is < '0' or > '2') return false;
        quality = raw[0] - '0'; mode = quality == 0 ? 0 : raw[2] - '0';
        fitReadQuality = quality; fitReadMode = mode;
        // Modes 0 and 2 carry no pose, so they are valid only when nothing follows the
        // three-character header.
        if (mode != 1) return fitReadValid = raw.Length == 3;
        var parts = raw.Split('|');
        // Requires exactly ten fields: the header, eight numbers, and a final "0" or "1".
        if (parts.Length != 10 || parts[0].Length != 3 || parts[9] is not ("0" or "1")) return false;
        var values = new float[8];
        // A single unparsable, NaN or infinite number rejects the whole string, and the pose stays
        // cleared.
        for (int i = 0; i < values.Length; i++)
            if (!float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                || float.IsNaN(values[i]) || float.IsInfinity(values[i])) return false;
        fitOwnerPosition = new Vector3(
            Mathf.Clamp(values[0], -1.6f, 1.6f),
            Mathf.Clamp(values[1], -1.6f, 1.6f),
            Mathf.Clamp(values[2], -1.7f, 1.7f));
        // The modulo keeps the angle's sign, and Euler accepts the result as it is. For example,
        // 370 becomes 10 and -30 stays -30.
        fitOwnerRotation = Quaternion.Euler(values[3] % 360f, values[4] % 360f, values[5] % 360f);
        fitOwnerScale = Mathf.Clamp(values[6], .25f, 2.5f);
        // The 0 to 0.3 range matches the publisher, which maps the 0 to 1 config value by
        // multiplying it by 0.3.
        fitOwnerFollow = Mathf.Clamp(values[7], 0f, .3f);
        fitOwnerHeadUp = parts[9] == "1";
        return fitReadValid = true;
    }

    /// <summary>
    /// Chooses the quality from the first source found: the bound hammer in hand, then a bound
    /// hammer in the inventory, then the live thrown actor's token when this player owns it. A stow
    /// mode is chosen only while a stored hammer exists and it is not hidden, held, in sentry use,
    /// in flight or live in the world.
    /// </summary>
    private void FitPublish()
    {
        if (Time.unscaledTime < fitNextPublish) return;
        fitNextPublish = Time.unscaledTime + .2f;
        int quality = 0, mode = 0;
        // A dead player always publishes quality 0 and mode 0.
        if (!player.IsDead())
        {
            var inventory = player.GetInventory();
            var stored = inventory?.GetAllItems().FirstOrDefault(i => FitHammer(i) && MjolnirItemIdentity.IsBoundTo(i, player));
            var active = MjolnirActiveRegistry.Current?.LiveActor;
            if (FitHammer(player.RightItem) && MjolnirItemIdentity.IsBoundTo(player.RightItem, player)) quality = player.RightItem.m_quality;
            else if (stored != null) quality = stored.m_quality;
            else if (active != null && active.Owner == player && FitHammer(active.Token) && MjolnirItemIdentity.IsBoundTo(active.Token, player))
                quality = active.Token.m_quality;
            // Mode 1 is waist and mode 2 is back, following the configured storage mode.
            if (stored != null && !StormHolster.Hidden
                && !MjolnirItemIdentity.IsMjolnir(player.RightItem) && !StormSentry.IsOwner(player) && !StormRecallMemory.Flying(player)
                && (active == null || active.Owner != player))
                mode = config.StorageAttachmentMode.Value == MjolnirStorageAttachmentMode.Hip ? 1 : 2;
        }
        // The quality is stored before the ownership check, so the local waist log can show it
        // even when no ZDO write happens.
        fitPublishedQuality = quality;
        var localView = player.GetComponent<ZNetView>();
        // Only the owner of the network view writes the key.
        if (localView == null || !localView.IsValid() || !localView.IsOwner()) return;
        var localZdo = localView.GetZDO();
        if (localZdo == null) return;
        // For example, a quality-4 hammer stowed in back mode publishes "4:2".
        string value = quality.ToString(CultureInfo.InvariantCulture) + ":" + mode.ToString(CultureInfo.InvariantCulture);
        if (mode == 1)
        {
            // For the local player the owner pose was cleared just before this call, so these are
            // the config values with their built-in offsets. eulerAngles yields values in 0 to
            // 360, which is why the reader applies modulo 360.
            var p = ConfiguredPosition(); var e = ConfiguredRotation().eulerAngles;
            value = value + "|" + string.Join("|", FitNumber(p.x), FitNumber(p.y), FitNumber(p.z), FitNumber(e.x), FitNumber(e.y), FitNumber(e.z),
                FitNumber(Mathf.Max(.01f, config.HipAttachmentScale.Value)),
                FitNumber(Mathf.Clamp01(config.HipAttachmentLegFollow.Value) * .3f),
                config.HipAttachmentHeadUp.Value ? "1" : "0");
        }
        // Skipping an equal value keeps the ZDO from being rewritten every 0.2 s.
        if (localZdo.GetString(FitPresentationKey, "") != value) localZdo.Set(FitPresentationKey, value);
        FitLogState("publish", quality, mode);
    }

    private void FitLogState(string role, int q, int mode)
    {
        string line = role + " quality=" + q + " stowMode=" + mode;
        if (line == fitLastState) return;
        fitLastState = line;
        UnityEngine.Debug.Log("[FIT][HAMMER SYNC] player=" + player.GetPlayerID() + " " + line);
    }
    private void FitLogRoute(string value, string detail = "")
    {
        if (fitLastRoute == value) return;
        fitLastRoute = value;
        UnityEngine.Debug.Log("[FIT][HAMMER HIP] player=" + player.GetPlayerID() + " " + value + detail);
    }

    /// <summary>
    /// Reuses the cached animator while it stays active, enabled and humanoid; otherwise it
    /// searches the active children again. The result is null until such an animator exists.
    /// </summary>
    private Animator? FitHumanoid()
    {
        if (fitAnimator != null && fitAnimator.isActiveAndEnabled && fitAnimator.isHuman) return fitAnimator;
        fitAnimator = player.GetComponentsInChildren<Animator>(false)
            .FirstOrDefault(a => a != null && a.isActiveAndEnabled && a.isHuman);
        return fitAnimator;
    }
    /// <summary>
    /// Builds a throwaway clone of the registered prefab's item data with the requested quality,
    /// used only for tinting and for building the fallback model. Returns null until ObjectDB holds
    /// the prefab.
    /// </summary>
    private static ItemDrop.ItemData? FitVisualToken(int q)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab("FIT_Mjolnir");
        var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = q;
        return item;
    }
    /// <summary>
    /// Finds the held hammer mesh under the right-hand attach point by its mesh name and tints it
    /// by quality. An out-of-range quality or a dead player resets the cache.
    /// </summary>
    private void FitRemoteHandColor(int q)
    {
        if (q is < 1 or > 6 || player.IsDead()) { fitHandVisual = null; fitHandQuality = -1; return; }
        if (equipment == null) equipment = player.GetComponent<VisEquipment>();
        var hand = equipment == null ? null : equipment.m_rightHand;
        if (hand == null) return;
        // Retinting is skipped only inside the throttle window with the same quality and a tinted
        // mesh that is still active.
        if (Time.unscaledTime < fitNextHandTint && fitHandQuality == q && fitHandVisual != null && fitHandVisual.gameObject.activeInHierarchy) return;
        fitNextHandTint = Time.unscaledTime + .25f;
        var mesh = hand.GetComponentsInChildren<MeshFilter>(false)
            .FirstOrDefault(f => f.sharedMesh != null && f.sharedMesh.name == "Jalledex_Mjolnir_Mesh");
        if (mesh == null) { fitHandVisual = null; fitHandQuality = -1; return; }
        var item = FitVisualToken(q);
        if (item == null) return;
        StormRunes.Apply(mesh.transform, item);
        if (!ReferenceEquals(fitHandVisual, mesh.transform) || fitHandQuality != q)
            UnityEngine.Debug.Log("[FIT][HAMMER COLOR] player=" + player.GetPlayerID() + " remote held quality=" + q + " mesh=" + mesh.name);
        fitHandVisual = mesh.transform;
        fitHandQuality = q;
    }
    /// <summary>
    /// Tints the stowed model in the same way; slot is used only in the log line.
    /// </summary>
    private void FitRemoteStowColor(Transform? visual, int q, string slot)
    {
        if (visual == null || q is < 1 or > 6) return;
        bool changedVisual = !ReferenceEquals(fitRemoteVisual, visual) || fitRemoteQuality != q;
        // A different model or quality bypasses the 0.25 s throttle.
        if (!changedVisual && Time.unscaledTime < fitNextHipTint) return;
        var item = FitVisualToken(q);
        if (item == null) return;
        StormRunes.Apply(visual, item);
        if (changedVisual)
            UnityEngine.Debug.Log("[FIT][HAMMER COLOR] player=" + player.GetPlayerID() + " remote "
                + slot + " quality=" + q + " model=" + visual.name);
        fitRemoteVisual = visual;
        fitRemoteQuality = q;
        fitNextHipTint = Time.unscaledTime + .25f;
    }
    private void FitReleaseSuppressed()
    {
        if (fitSuppressedNative != null) fitSuppressedNative.SetActive(true);
        fitSuppressedNative = null;
    }
    /// <summary>
    /// Returns the game's own back-slot hammer. The right-back slot is checked through the helper,
    /// then the left-back slot by comparing its reflected item hash with the stable hash of the
    /// canonical name. Returns null when neither slot holds it.
    /// </summary>
    private GameObject? FitNativeBack()
    {
        if (equipment == null) return null;
        if (MjolnirEquipmentVisualRefresh.TryGetRightBackMjolnir(equipment, out var right)) return right;
        if (FitLeftBackHash != null && FitLeftBackInstance != null
            && FitLeftBackHash.GetValue(equipment) is int hash
            && FitLegacyNames.Canonical(hash) == "FIT_Mjolnir".GetStableHashCode())
        {
            return FitLeftBackInstance.GetValue(equipment) as GameObject;
        }
        return null;
    }
    /// <summary>
    /// Logs the local waist route once per change, naming the model as fallback when it is the
    /// self-built copy and native otherwise.
    /// </summary>
    private void FitLocalHipAudit(Transform visual)
    {
        if (player != Player.m_localPlayer || visual == null || attachmentBone == null) return;
        FitLogRoute("local waist quality=" + fitPublishedQuality
            + " source=" + (ownedHipVisual != null && visual == ownedHipVisual.transform ? "fallback" : "native")
            + " bone=" + attachmentBone.name,
            " localPosition=" + visual.localPosition.ToString("F3")
            + " localRotation=" + visual.localEulerAngles.ToString("F1"));
    }
    /// <summary>
    /// Applies a received mode to a remote player. Mode 2 keeps the native back model visible and
    /// tinted. Mode 0, quality 0 or death hides the native model. Mode 1 moves a model onto the
    /// pelvis, preferring the native back model and otherwise building a fallback from the prefab.
    /// </summary>
    private void FitRemoteHip(int q, int mode)
    {
        if (equipment == null) equipment = player.GetComponent<VisEquipment>();
        var native = FitNativeBack();
        // When equipment has produced a different native instance, the previously hidden one is
        // switched back on before any decision is made.
        if (fitSuppressedNative != null && fitSuppressedNative != native) FitReleaseSuppressed();
        if (mode == 2 && q > 0 && !player.IsDead())
        {
            // Any waist move is undone first, so the native model sits under its back parent again
            // before it is shown.
            RestoreBackPlacement(); FitReleaseSuppressed();
            if (native != null) { native.SetActive(true); FitRemoteStowColor(native.transform, q, "back"); }
            else { fitRemoteVisual = null; fitRemoteQuality = -1; }
            FitLogRoute("remote explicit native back preference quality=" + q); return;
        }
        if (mode != 1 || q == 0 || player.IsDead())
        {
            RestoreBackPlacement(); fitRemoteVisual = null; fitRemoteQuality = -1;
            // The hidden native model is remembered so that a later mode change or cleanup can
            // switch it back on.
            if (native != null) { fitSuppressedNative = native; native.SetActive(false); }
            FitLogRoute("remote no stow quality=" + q); return;
        }
        var animator = FitHumanoid();
        var pelvis = animator == null ? null : animator.GetBoneTransform(HumanBodyBones.Hips);
        // Until a humanoid pelvis is found, the native model stays hidden and the check repeats on
        // the next frame.
        if (pelvis == null)
        {
            RestoreBackPlacement();
            if (native != null) { fitSuppressedNative = native; native.SetActive(false); }
            fitRemoteVisual = null; fitRemoteQuality = -1;
            FitLogRoute("waiting for humanoid pelvis"); return;
        }
        attachmentBone = pelvis;
        // The leg to follow comes from the sign of the pose's x, so a pose published by the owner
        // also picks the owner's side.
        bool rightSide = ConfiguredPosition().x >= 0f;
        thighBone = animator!.GetBoneTransform(rightSide ? HumanBodyBones.RightUpperLeg : HumanBodyBones.LeftUpperLeg);
        kneeBone = animator.GetBoneTransform(rightSide ? HumanBodyBones.RightLowerLeg : HumanBodyBones.LeftLowerLeg);
        Transform? visual;
        if (native != null)
        {
            // Switching from the fallback to the native model first destroys the fallback through
            // RestoreBackPlacement.
            if (!ReferenceEquals(hipVisual, native.transform)) RestoreBackPlacement();
            FitReleaseSuppressed();
            visual = native.transform;
        }
        else
        {
            // A borrowed model that is not the self-built copy is returned to its parent before
            // the copy takes over.
            if (ownedHipVisual == null && hipVisual != null) RestoreBackPlacement();
            if (ownedHipVisual != null) visual = ownedHipVisual.transform;
            else
            {
                var token = FitVisualToken(q);
                if (token == null) { FitLogRoute("waiting for registered hammer prefab"); return; }
                visual = EnsureOwnedHipVisual(token);
            }
        }
        if (visual == null) return;
        visual.gameObject.SetActive(true);
        ApplyHipTransform(visual);
        FitRemoteStowColor(visual, q, "waist");
        state = MjolnirAttachmentState.Hip;
        FitLogRoute("remote waist quality=" + q + " source=" + (native != null ? "native" : "fallback")
            + " bone=" + pelvis.name,
            " localPosition=" + visual.localPosition.ToString("F3")
            + " localRotation=" + visual.localEulerAngles.ToString("F1"));
    }
    /// <summary>
    /// The local player only publishes and returns false, so the normal path runs. For a remote
    /// player, a missing or invalid string undoes every remote change and returns false, leaving
    /// that player to the normal path. A valid string returns true. An exception is logged once per
    /// distinct message, and a remote player keeps returning true so the normal path stays skipped.
    /// </summary>
    private bool FitPresentationTick()
    {
        bool local = player == Player.m_localPlayer;
        try
        {
            // Clearing the owner pose makes the local player publish, and place, from its own
            // config.
            if (local) { FitClearOwnerPose(); fitReadRaw = null; FitPublish(); return false; }
            if (!FitTryReadState(out int q, out int mode))
            {
                fitHandVisual = null; fitHandQuality = -1;
                // Restoring happens only when this path had actually changed something.
                if (fitRemoteVisual != null || fitSuppressedNative != null)
                {
                    RestoreBackPlacement(); FitReleaseSuppressed(); fitRemoteVisual = null; fitRemoteQuality = -1;
                }
                return false;
            }
            // A dead remote player is treated as quality 0, mode 0, whatever the string says.
            if (player.IsDead()) { q = 0; mode = 0; }
            FitLogState("receive", q, mode);
            FitRemoteHandColor(q);
            FitRemoteHip(q, mode);
            return true;
        }
        catch (Exception ex)
        {
            if (fitLastFailure != ex.Message)
            {
                fitLastFailure = ex.Message;
                UnityEngine.Debug.LogWarning("[FIT][HAMMER PRESENTATION] local=" + local + " " + ex);
            }
            return !local;
        }
    }
    /// <summary>
    /// Called from OnDestroy before RestoreBackPlacement, so a native model hidden here is switched
    /// on again.
    /// </summary>
    private void FitPresentationCleanup()
    {
        FitReleaseSuppressed(); fitHandVisual = null; fitHandQuality = -1; fitRemoteVisual = null; fitRemoteQuality = -1;
    }
}
