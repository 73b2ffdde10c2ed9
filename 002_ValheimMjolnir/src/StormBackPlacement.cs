/*
 * Each tick, shows a cloned Stormbreaker visual on the player's back while the hammer is in the
 * inventory but not held, flying, owned by a sentry or live in the world, and the holster is not
 * hidden. The clone hangs from the back two-handed attach point, read by reflection, or from the
 * chest bone otherwise. Every other hammer visual's meshes are disabled so only the copy shows.
 * When any blocking condition holds, the copy is destroyed, and a held hammer's visual meshes are
 * re-enabled. There is only one copy, tied to one owner, so changing players clears it.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

internal static class StormBackPlacement {
    private static GameObject copy;
    private static Player owner;

    private static void Clear() {
        // Destroy is deferred to the end of the frame, so deactivating first hides the copy at
        // once.
        if (copy!=null) {copy.SetActive(false);UnityEngine.Object.Destroy(copy);}
        copy=null;
    }
    internal static void Tick(Player p) {
        if (owner!=p) { Clear(); owner=p; }
        ItemDrop.ItemData data=p.GetInventory().GetAllItems().FirstOrDefault(StormRecallMemory.IsStormbreaker);
        var live=ValheimMjolnir.Gameplay.MjolnirActiveRegistry.Current;
        if (StormHolster.Hidden || data==null || p.IsDead()
            || StormRecallMemory.IsStormbreaker(p.RightItem) || StormSentry.IsOwner(p) || StormRecallMemory.Flying(p)
            || (live!=null && live.LiveActor!=null)) {
            Clear();
            if (StormRecallMemory.IsStormbreaker(p.RightItem))
                foreach (Transform visual in p.GetComponentsInChildren<Transform>(true))
                    if (visual.name=="StormVisual78D") {
                        StormCrownVisual.Apply(visual, p.RightItem.m_quality);
                        foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
                            r.enabled=true;
                    }
            return;
        }
        var equipment=p.GetComponent<VisEquipment>();
        if (equipment==null) return;
        var field=AccessTools.Field(typeof(VisEquipment),"m_backTwohandedMelee");
        Transform overhead=field?.GetValue(equipment) as Transform;
        Animator a=p.GetComponentInChildren<Animator>();
        Transform chest=a!=null && a.isHuman ? a.GetBoneTransform(HumanBodyBones.Chest) : null;
        Transform parent=overhead ?? chest;
        if (parent==null) return;
        Transform source=data.m_dropPrefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="StormVisual78D");
        if (source==null) return;
        foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            if (t.name=="StormVisual78D" && (copy==null || !t.IsChildOf(copy.transform)))
                foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>(true))
                    r.enabled=false;
        if (copy==null) copy=CreateCopy(source,parent,"StormBack78E");
        StormCrownVisual.Apply(copy.transform, data.m_quality);
        // Placement is recomputed every tick because the bones it follows move with the animation.
        Place(p,copy.transform,chest,parent,source.lossyScale.y);
    }
    internal static GameObject CreateCopy(Transform visual, Transform parent, string name) {
        var g=UnityEngine.Object.Instantiate(visual.gameObject,parent,false); g.name=name;
        foreach (MeshRenderer r in g.GetComponentsInChildren<MeshRenderer>(true)) r.enabled=true;
        foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) c.enabled=false;
        Vector3 v=visual.lossyScale, s=parent.lossyScale;
        // Gives the copy the source's world size under the new parent. For example, source y 0.5
        // under a parent with y 0.25 gives a local y of 2; Abs drops mirrored signs.
        g.transform.localScale=new Vector3(Mathf.Abs(v.x/s.x),Mathf.Abs(v.y/s.y),Mathf.Abs(v.z/s.z));
        g.SetActive(true);
        return g;
    }
    internal static void Place(Player p, Transform model, Transform chest, Transform parent, float sourceScaleY) {
        const float backLateral=0.22f;
        // The axis leans toward the player's right by about 35 degrees from vertical (0.57 against
        // 0.82).
        Vector3 up=(p.transform.up*0.82f+p.transform.right*0.57f).normalized;
        Vector3 back=(chest!=null?chest.position:parent.position)-p.transform.forward*backLateral;
        model.rotation=Quaternion.LookRotation(-p.transform.forward,up);
        // Slides along the tilted axis by 0.76 of the source's y scale, so a scale of 1 gives 0.76
        // units.
        model.position=back+up*(Mathf.Abs(sourceScaleY)*0.76f);
    }


}
