/*
 * Collects per-frame presentation helpers. One reapplies the charge spin after the animation
 * driver's LateUpdate. One hides the hammer's body meshes when the holster toggle is on. One holds
 * a borrowed native hammer animation state for a timed blunt slam, then restores the player's own
 * state. One throttles the charge sparks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;

/// <summary>
/// Runs after the driver's LateUpdate, and only for the local player, so the spin pose overrides
/// the animated one.
/// </summary>
[HarmonyPatch(typeof(MjolnirAnimationDriver),"LateUpdate")]
internal static class StormSpinLate {
    private static void Postfix(MjolnirAnimationDriver __instance) {
        var player=Player.m_localPlayer;
        if (player!=null && __instance.gameObject==player.gameObject) StormChargeSpin.Late(player);
    }
}
/// <summary>
/// Each tick first re-enables the renderers it hid on the last tick, then hides the current hammer
/// meshes again. Only renderers it switched off itself are recorded, so renderers disabled
/// elsewhere stay off.
/// </summary>
internal static class StormHolster {
    internal static bool Hidden {get {return PlayerPrefs.GetInt("Stormbreaker.HolsterHidden", 0) == 1;}}
    internal static void Toggle() {PlayerPrefs.SetInt("Stormbreaker.HolsterHidden", Hidden ? 0 : 1); PlayerPrefs.Save();}
    internal static void Tick(Player p) {
        foreach (Renderer r in hidden) if (r!=null) r.enabled=true;
        hidden.Clear();
        if (!Hidden || StormSentry.IsOwner(p) || StormRecallMemory.Flying(p)) return;
        var rig=p.GetComponent<VisEquipment>();
        Transform hand=rig==null ? null : rig.m_rightHand;
        foreach (MeshFilter f in p.GetComponentsInChildren<MeshFilter>(true)) {
            // Meshes under the right hand are left alone, so the held hammer stays visible.
            if (hand!=null && f.transform.IsChildOf(hand)) continue;
            bool hammer=f.sharedMesh!=null && f.sharedMesh.name=="Jalledex_Mjolnir_Mesh";
            // Walks up to the player root. Meshes under the hand visual or the back copy count as
            // the hammer even when their mesh name differs.
            for (Transform t=f.transform; t!=null && t!=p.transform; t=t.parent)
                if (t.name=="StormVisual78D" || t.name=="StormBack78E") hammer=true;
            if (!hammer) continue;
            foreach (Renderer r in f.GetComponentsInChildren<Renderer>(true))
                if (r.enabled) {hidden.Add(r); r.enabled=false;}
        }
    }
    private static readonly HashSet<Renderer> hidden = new HashSet<Renderer>();
}
/// <summary>
/// Begin records the owner, the held item and the state to borrow. The window lasts at least 1.8 s,
/// or impactDelay plus 0.65 s when that is longer, so a delay of 1.5 gives 2.15 s.
/// </summary>
internal static class StormBluntSlamPose {
    private static Player owner;
    private static ItemDrop.ItemData item;
    private static object hammerState;
    private static float began, until;
    private static bool checkedState;
    internal static bool ActiveFor(Player p) {
        // The window ends early if the held item changes, the player dies or the player teleports.
        return owner!=null && p==owner && p.RightItem==item && Time.time<until && !p.IsDead() && !p.IsTeleporting();
    }
    internal static void Begin(Player p, float impactDelay) {
        // Ends any earlier slam so its state is restored first.
        End();
        if (p==null || !StormRecallMemory.IsStormbreaker(p.RightItem) || StormWeaponMode.SlashHeld(p)) return;
        GameObject prefab=ObjectDB.instance?.GetItemPrefab("FIT_Mjolnir");
        ItemDrop.ItemData.SharedData shared=prefab!=null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        // If the prefab or either reflected method is missing, no slam starts.
        if (shared==null || setState==null || setupState==null) {
            Debug.LogWarning("Stormcaller native slam: Mjolnir or native animation-state method unavailable");
            return;
        }
        owner=p; item=p.RightItem; hammerState=shared.m_animationState;
        began=Time.time; until=began+Mathf.Max(1.8f, impactDelay+0.65f);
        checkedState=false;
        try {
            Apply(p);
            GameObject sledge=ObjectDB.instance?.GetItemPrefab("SledgeIron");
            string trigger=sledge!=null ? sledge.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation : null;
            Debug.Log("Stormcaller native slam: Mjolnir state="+Convert.ToInt32(hammerState)+", trigger="+trigger+", "+Describe(p));
        } catch (Exception e) {
            Debug.LogWarning("Stormcaller native slam setup: "+e);
            End();
        }
    }
    internal static void Apply(Player p) {
        // Reapplied every tick because the game may reset the state during the swing.
        if (ActiveFor(p)) setState.Invoke(p, new object[]{hammerState});
    }
    private static string Describe(Player p) {
        ZSyncAnimation sync=p.GetComponentInChildren<ZSyncAnimation>();
        Animator animator=sync==null ? null : AccessTools.Field(typeof(ZSyncAnimation),"m_animator")?.GetValue(sync) as Animator;
        if (animator==null) return "animator unavailable";
        string text="";
        foreach (AnimatorControllerParameter parameter in animator.parameters) {
            if (parameter.name=="statei" && parameter.type==AnimatorControllerParameterType.Int) text+="statei="+animator.GetInteger(parameter.nameHash)+" ";
            if (parameter.name=="statef" && parameter.type==AnimatorControllerParameterType.Float) text+="statef="+animator.GetFloat(parameter.nameHash)+" ";
        }
        return text+"layer0="+animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
    }
    internal static void Tick(Player p) {
        if (owner==null) return;
        if (!ActiveFor(p)) {End(); return;}
        try {
            Apply(p);
            // Logs one diagnostic snapshot 0.3 s into the swing.
            if (!checkedState && Time.time-began>=0.3f) {
                checkedState=true;
                Debug.Log("Stormcaller native slam during swing: "+Describe(p));
            }
        } catch (Exception e) {
            Debug.LogWarning("Stormcaller native slam update: "+e);
            End();
        }
    }
    private static void End() {
        Player last=owner;
        // Fields are cleared before SetupAnimationState runs. The postfix below then sees
        // ActiveFor as false and does not reapply the slam state.
        owner=null; item=null; hammerState=null;
        if (last==null || setupState==null) return;
        try {setupState.Invoke(last, null);}
        catch (Exception e) {Debug.LogWarning("Stormcaller native slam restore: "+e);}
    }
    /// <summary>
    /// The parameter type is taken from the m_animationState field, so the overload lookup matches
    /// that field's type.
    /// </summary>
    private static readonly MethodInfo setState=AccessTools.Method(typeof(Humanoid),"SetAnimationState",new[]{AccessTools.Field(typeof(ItemDrop.ItemData.SharedData),"m_animationState").FieldType});
    private static readonly MethodInfo setupState=AccessTools.Method(typeof(Humanoid),"SetupAnimationState",Type.EmptyTypes);
}
/// <summary>
/// When the game sets up its own animation state during a slam window, the slam state is put back.
/// </summary>
[HarmonyPatch(typeof(Humanoid),"SetupAnimationState")]
internal static class StormNativeSlamState {
    private static void Postfix(Humanoid __instance) {
        Player player=__instance as Player;
        if (player!=null && StormBluntSlamPose.ActiveFor(player)) StormBluntSlamPose.Apply(player);
    }
}
/// <summary>
/// Throw, slam and clap each keep their own next-fire time, so one doesn't throttle another.
/// </summary>
internal static class StormReadySparks {
    private static float nextThrow, nextSlam, nextClap;
    private static void Zap(Player p, MjolnirConfig config, float charge, ref float next, bool throwing, bool slamSound=false) {
        // Charges below 20% give no sparks.
        if (p==null || p.RightItem==null || charge<0.2f || Time.time<next) return;
        float level=Mathf.InverseLerp(0.2f,1f,charge);
        // The interval shrinks from 0.36 s just above 20% charge to 0.09 s at full. A charge of
        // 0.6 gives a level of 0.5 and a 0.225 s interval.
        next=Time.time+Mathf.Lerp(0.36f,0.09f,level);
        // Throw sparks follow the spinning visual and otherwise fall back to the special-feedback
        // anchor.
        Transform anchor=throwing ? StormChargeSpin.Anchor : null;
        if (anchor==null) anchor=StormSpecialFeedback.Anchor(p);
        if (anchor==null) return;
        if (slamSound) {StormSpecialFeedback.SlamChargeEffect(anchor,config,level); return;}
        if (!throwing) MjolnirEffects.CreateChargeArc(anchor,config,Mathf.Lerp(0.25f,1f,level),false);
        // Throwing arcs use 0.4 strength, other arcs full strength.
        StormSpecialFeedback.StaticArcs(anchor,level,throwing ? 0.4f : 1f);
    }
    internal static void Throw(Player p, MjolnirConfig config, float charge) {Zap(p,config,charge,ref nextThrow,true,false);}
    internal static void Slam(Player p, MjolnirConfig config, float charge) {Zap(p,config,charge,ref nextSlam,false,true);}
    internal static void Clap(Player p, MjolnirConfig config, float charge) {Zap(p,config,charge,ref nextClap,false,false);}
}
