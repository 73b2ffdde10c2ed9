/*
 * Layers a procedural right-arm and hammer pose over the animated player during the hammer's
 * abilities, and turns encoded recipe amounts into per-level upgrade costs. Begin or Ability
 * switches on a per-player component. Each LateUpdate first undoes the previous frame's edits,
 * then re-aims the upper arm, forearm and hand; when holding overhead, it also turns and moves the
 * hammer model so its grip stays in the hand. Mode 2 aims at a stored target and ends on its
 * timer. Other modes hold until End, the timer, death or a change of right-hand item, and other
 * code asks OwnsOverheadModel or LightningActive whether the pose applies.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Core;
using ValheimMjolnir.Presentation;

/// <summary>
/// A later execution order runs this LateUpdate after default-order scripts, so its edits land on
/// top of theirs.
/// </summary>
[DefaultExecutionOrder(450)]
internal sealed class StormBifrostPose : MonoBehaviour
{
    /// <summary>
    /// Parallel lists hold each edited bone, its local rotation before the edit and the one
    /// written; every bone added must also add to bases and applied so the indexes stay aligned.
    /// </summary>
    readonly List<Transform> bones = new(); readonly List<Quaternion> bases = new(); readonly List<Quaternion> applied = new();
    Player player; Animator animator; float began, until; bool active; int mode; Vector3 target; ItemDrop.ItemData held;
    Transform shiftedModel; Vector3 originalPosition, appliedPosition; Quaternion originalModelRotation, appliedModelRotation; bool rotatedModel; bool overheadLogged; bool overheadCheckPending;
    /// <summary>
    /// Creates the component on first use and resets it. With until at infinity and mode 0, the
    /// overhead hold lasts until something ends it, and calling again restarts the weight ramp from
    /// zero.
    /// </summary>
    internal static void Begin(Player p)
    {
        var b = p.GetComponent<StormBifrostPose>(); if (!b) b = p.gameObject.AddComponent<StormBifrostPose>();
        b.player = p; b.animator = p.GetComponentsInChildren<Animator>(false).FirstOrDefault(a => a.isHuman);
        b.began = Time.time; b.until = float.PositiveInfinity; b.mode = 0; b.overheadLogged = false; b.overheadCheckPending = false; b.held = p.RightItem; b.active = true;
        Debug.Log("[BIFROST][POSE] overhead hold; no attack");
    }
    /// <summary>
    /// Starts like Begin, then sets the mode, a deadline that many seconds from now and the aim
    /// point; kind 2 with 1.5 seconds poses the lightning aim for 1.5 seconds.
    /// </summary>
    internal static void Ability(Player p, int kind, float seconds, Vector3 aim) { Begin(p); var b = p.GetComponent<StormBifrostPose>(); b.mode = kind; b.until = Time.time + seconds; b.target = aim; }
    internal static bool OwnsOverheadModel(Player p, Transform model)
    {
        // True only while an active, non-lightning pose has shifted this exact model; the first
        // call after the overhead log also logs once how far the model's local rotation has
        // drifted from the one written.
        if (!p || !model) return false; var b = p.GetComponent<StormBifrostPose>();
        if (!b || !b.active || b.mode == 2 || b.shiftedModel != model) return false;
        if (b.overheadCheckPending)
        {
            b.overheadCheckPending = false;
            Debug.Log("[STORM][OVERHEAD CHECK] mode=" + b.mode + " previous-frame local rotation error=" +
                Quaternion.Angle(model.localRotation, b.appliedModelRotation).ToString("F1"));
        }
        return true;
    }
    /// <summary>
    /// Checks the deadline as well, since active is cleared only when LateUpdate next runs.
    /// </summary>
    internal static bool LightningActive(Player p) { var b = p ? p.GetComponent<StormBifrostPose>() : null; return b && b.active && b.mode == 2 && Time.time < b.until; }
    /// <summary>
    /// Ends only when the running mode matches, so ending one ability leaves a different ability's
    /// pose in place.
    /// </summary>
    internal static void EndAbility(Player p, int kind) { if (!p) return; var b = p.GetComponent<StormBifrostPose>(); if (b && b.mode == kind) End(p); }
    internal static void End(Player p) { var b = p.GetComponent<StormBifrostPose>(); if (b) { b.active = false; b.Restore(); } }
    /// <summary>
    /// Puts back only values still equal to what this component wrote, so anything the animator or
    /// another script wrote since is kept, then forgets every record.
    /// </summary>
    void Restore()
    {
        if (shiftedModel)
        {
            // A squared distance below 0.000001 means the positions are under 0.001 units apart.
            if ((shiftedModel.localPosition - appliedPosition).sqrMagnitude < 0.000001f) shiftedModel.localPosition = originalPosition;
            if (rotatedModel && Quaternion.Angle(shiftedModel.localRotation, appliedModelRotation) < 0.05f)
                shiftedModel.localRotation = originalModelRotation;
        }
        shiftedModel = null; rotatedModel = false;
        for (int i = 0; i < bones.Count; i++) if (bones[i] && Quaternion.Angle(bones[i].localRotation, applied[i]) < 0.05f) bones[i].localRotation = bases[i];
        bones.Clear(); bases.Clear(); applied.Clear();
    }
    // One slerp step turning the bone so that its tip points along the requested direction.
    void Aim(Transform bone, Transform tip, Vector3 direction, float weight)
    {
        // A tip within 0.01 units of the bone gives no direction, so it returns before recording
        // anything and the lists stay aligned.
        if (!bone || !tip) return; var current = tip.position - bone.position; if (current.sqrMagnitude < 0.0001f) return;
        bones.Add(bone); bases.Add(bone.localRotation);
        // The from-to turn is applied in world space before the bone's rotation; weight 0 leaves
        // it, and 1 aims the tip fully along the direction.
        bone.rotation = Quaternion.Slerp(bone.rotation, Quaternion.FromToRotation(current.normalized, direction.normalized) * bone.rotation, weight);
        applied.Add(bone.localRotation);
    }
    void LateUpdate()
    {
        // Restoring first also keeps edits from stacking frame after frame on bones the animator
        // does not write.
        Restore(); // Animator wrote first.
        // A passed deadline, death or a different right-hand item ends the pose; Restore has
        // already run this frame.
        if (!active || !player || !animator) return; if (Time.time >= until || player.IsDead() || held != player.RightItem) { active = false; return; }
        // Weight ramps in with smoothstep over 0.12 s in mode 2 or 0.45 s otherwise, and mode 2
        // fades out over its last 0.18 s. For example, mode 0 at 0.225 s gives 0.5, and mode 2
        // with 0.09 s left is multiplied by 0.5.
        float w = Mathf.SmoothStep(0, 1, Mathf.Clamp01((Time.time - began) / (mode == 2 ? .12f : .45f))); if (mode == 2) w *= Mathf.Clamp01((until - Time.time) / .18f);
        var upper = animator.GetBoneTransform(HumanBodyBones.RightUpperArm); var lower = animator.GetBoneTransform(HumanBodyBones.RightLowerArm); var hand = animator.GetBoneTransform(HumanBodyBones.RightHand); if (!hand) return;
        var right = player.transform.right; var forward = player.transform.forward; var up = Vector3.up;
        if (mode != 2) { Overhead(upper, lower, hand, right, forward, up, w); return; }
        // In lightning mode the direction runs from the hand to the stored target.
        var lightning = mode == 2 ? (target - hand.position).normalized : (up + right * (mode == 1 ? .95f : .65f) + forward * .22f).normalized;
        Aim(upper, lower, mode == 2 ? lightning + right * .12f : up * .7f + right * (mode == 1 ? .85f : .55f) + forward * .28f, w);
        Aim(lower, hand, mode == 2 ? lightning : up + right * .1f + forward * .35f, w);
        // The hammer axis comes from the named model's up, or else from the hand to the effect
        // anchor; with neither, the hand is not turned.
        var model = hand.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "StormVisual78D" || t.name == "Stormbreaker79Visual");
        var anchor = MjolnirEffects.FindHammerEffectAnchor(hand.gameObject);
        var axis = model ? model.up : anchor ? anchor.position - hand.position : Vector3.zero;
        if (axis.sqrMagnitude > .0001f) { bones.Add(hand); bases.Add(hand.localRotation); hand.rotation = Quaternion.Slerp(hand.rotation, Quaternion.FromToRotation(axis.normalized, lightning) * hand.rotation, w); applied.Add(hand.localRotation); }
        if (mode == 2 && player == Player.m_localPlayer) StormMultiplayerVisual.SendPose(player, true);
        if (model && mode != 2) { shiftedModel = model; originalPosition = model.localPosition; model.position -= model.up * (.25f * w); appliedPosition = model.localPosition; }
    }
    /// <summary>
    /// Aims the arm, turns the hand toward a fixed shaft axis, then rotates and moves the model so
    /// a point on its shaft sits where the grip was carried.
    /// </summary>
    void Overhead(Transform upper, Transform lower, Transform hand, Vector3 right, Vector3 forward, Vector3 up, float w)
    {
        var equipment = player.GetComponent<VisEquipment>();
        var attachment = equipment ? equipment.m_rightHand : null;
        if (!attachment) return;
        var model = attachment.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == "StormVisual78D" || t.name == "Stormbreaker79Visual");
        if (!model) return;
        // Model-local point that becomes the grip as the weight reaches 1.
        var faceLocal = new Vector3(0f, -1.04f, .008f);
        var gripLocal = model.InverseTransformPoint(attachment.position);
        // The attachment's height along the shaft is clamped into -1.72 to -0.4, so -2.0 becomes
        // -1.72 and -0.1 becomes -0.4.
        var gripTarget = model.TransformPoint(new Vector3(0f, Mathf.Clamp(gripLocal.y, -1.72f, -.4f), .008f));
        // Stored relative to the hand before the hand turns, so that afterward it shows where the
        // grip was carried.
        var gripFromHand = hand.InverseTransformPoint(gripTarget);
        Aim(upper, lower, up * .58f + right * .76f + forward * .28f, w);
        Aim(lower, hand, up * .91f - right * .18f + forward * .35f, w);
        var desiredAxis = (up * .86f + right * .38f + forward * .38f).normalized;
        var desiredRotation = Quaternion.FromToRotation(model.up, desiredAxis);
        bones.Add(hand); bases.Add(hand.localRotation);
        // RotateTowards caps this turn at 20 degrees from the animated rotation, and the weight
        // scales it further.
        hand.rotation = Quaternion.Slerp(hand.rotation, Quaternion.RotateTowards(hand.rotation, desiredRotation * hand.rotation, 20f), w);
        shiftedModel = model; originalPosition = model.localPosition; originalModelRotation = model.localRotation; rotatedModel = true;
        // The smallest turn that puts the shaft on the axis, keeping the model's roll about it.
        var shaftTarget = Quaternion.FromToRotation(model.up, desiredAxis) * model.rotation;
        var attitudeTarget = Quaternion.Slerp(model.rotation, shaftTarget, w);
        // Shaft along the desired axis, model forward toward the player's forward projected off that axis.
        var faceTarget = Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, desiredAxis).normalized, desiredAxis);
        // The roll from shaftTarget to faceTarget, weighted, is also given to the hand so the hand
        // follows the hammer's face.
        var faceAlignment = Quaternion.Slerp(Quaternion.identity, faceTarget * Quaternion.Inverse(shaftTarget), w);
        hand.rotation = faceAlignment * hand.rotation; applied.Add(hand.localRotation);
        var actualGrip = hand.TransformPoint(gripFromHand);
        model.rotation = Quaternion.Slerp(attitudeTarget, faceTarget, w);
        // Shifts the model so the shaft point blended from grip toward faceLocal lands on the
        // carried grip, scaled by weight; the written values are kept for Restore's checks.
        model.position += (actualGrip - model.TransformPoint(Vector3.Lerp(new Vector3(0f, Mathf.Clamp(gripLocal.y, -1.72f, -.4f), .008f), faceLocal, w))) * w; appliedPosition = model.localPosition; appliedModelRotation = model.localRotation;
        // Once per Begin, on the first frame at full weight, it logs the pose and arms the one-off
        // check in OwnsOverheadModel.
        if (!overheadLogged && w >= .999f)
        {
            overheadLogged = true;
            overheadCheckPending = true;
            Debug.Log("[STORM][OVERHEAD 4.2G] mode=" + mode +
                " model=" + model.name +
                " rollFromNative=" + Quaternion.Angle(shaftTarget, faceTarget).ToString("F1") +
                " targetError=" + Quaternion.Angle(model.rotation, faceTarget).ToString("F1") +
                " shaft=" + model.up + " face=" + model.forward);
        }
    }
    /// <summary>
    /// Disabling or destroying the component restores bones and model so no edited pose is left
    /// behind.
    /// </summary>
    void OnDisable() { active = false; Restore(); }
}

/// <summary>
/// Runs before GetAmount, where __0 is the level asked about and returning false replaces the
/// game's amount; unlisted markers fall through to the game.
/// </summary>
[HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
internal static class StormbreakerTierRecipeAmount
{
    // 810001: one per level up to 7; 820001: one at level 8; other markers hold the level in the
    // hundred-thousands and the amount in the last three digits.
    static bool Prefix(Piece.Requirement __instance, int __0, ref int __result)
    {
        int marker = __instance.m_amountPerLevel;
        if (marker == StormReforgeTrial.FinalBaseMarker) { __result = __0 <= 7 ? 1 : 0; return false; }
        if (marker == StormReforgeTrial.FinalUpgradeMarker) { __result = __0 == 8 ? 1 : 0; return false; }
        if (marker != 250025 && marker != 250010 && marker != 250005 && marker != 350025 && marker != 350010 && marker != 350005 &&
            marker != 450025 && marker != 450010 && marker != 450005 && marker != 550020 && marker != 550010 && marker != 550005 &&
            marker != 650025 && marker != 650010 && marker != 650005 && marker != 750025 && marker != 750010 && marker != 750005) return true;
        // The leading digit gives the level, so 450010 is level 4.
        int requiredLevel = marker >= 750000 ? 7 : marker >= 650000 ? 6 : marker >= 550000 ? 5 : marker >= 450000 ? 4 : marker >= 350000 ? 3 : 2;
        // The amount applies at that level only; 550020 gives 20 at level 5 and 0 elsewhere.
        __result = __0 == requiredLevel ? marker % 1000 : 0;
        return false;
    }
}
