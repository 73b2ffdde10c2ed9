/*
 * Spins the hammer visual under the right hand while a throw charges. The spin runs around a
 * tilted axis and pivots at a grip point near the bottom of the mesh bounds. Tick finds the
 * visual, snapshots its local rotation and position, and sets the speed from the charge. Late, run
 * after animation, advances the angle and poses the visual, and Stop restores the snapshot. All
 * state is static, so only one visual spins at a time, and Late acts only for the player Tick
 * captured. Other code reads Active and Anchor to skip their own posing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class StormChargeSpin {
    private static Transform visual;
    private static Quaternion rotation;
    private static Vector3 position;
    private static float angle, speed;
    private static Player owner;
    private static Vector3 grip;

    internal static bool Active{get {return visual!=null;}}
    internal static Transform Anchor{get {return visual;}}
    internal static float Phase{get {return angle;}}
    internal static float Speed{get {return speed;}}
    /// <summary>
    /// Takes all eight corners of every mesh's bounds into t's local space. The grip sits on local
    /// y, 6% up from the lowest to the highest corner, so lo -0.5 and hi 1.5 give y -0.38. Returns
    /// zero when there are no meshes.
    /// </summary>
    internal static Vector3 GripFor(Transform t) {
        List<Vector3> points=new List<Vector3>();
        foreach (MeshFilter f in t.GetComponentsInChildren<MeshFilter>(true)) if (f.sharedMesh!=null) {
            Bounds b=f.sharedMesh.bounds;
            for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2)
                points.Add(t.InverseTransformPoint(f.transform.TransformPoint(b.center+Vector3.Scale(b.extents,new Vector3(x,y,z)))));
        }
        if (points.Count==0) return Vector3.zero;
        float lo=points.Min(v=>v.y), hi=points.Max(v=>v.y);
        return new Vector3(0f, lo+(hi-lo)*0.06f, 0f);
    }
    internal static void Stop() {
        StormMotionAudio.StopSpin();
        if (visual!=null) {visual.localRotation=rotation;visual.localPosition=position;}
        visual=null;owner=null;angle=0f;
    }
    internal static void Tick(Player p, float charge) {
        if (p==null || p.RightItem==null) {Stop();return;}
        var rig=p.GetComponent<VisEquipment>();
        Transform hand=rig==null ? null : rig.m_rightHand;
        if (hand==null) return;
        Transform found=hand.GetComponentsInChildren<Transform>(false).FirstOrDefault(t=>t.name=="StormVisual78D");
        if (found==null) {
            // Falls back to matching the mesh by name when no named visual exists.
            MeshFilter mesh=hand.GetComponentsInChildren<MeshFilter>(false).FirstOrDefault(m=>m.sharedMesh!=null && m.sharedMesh.name=="Jalledex_Mjolnir_Mesh");
            if (mesh!=null) found=mesh.transform;
        }
        if (found==null) return;
        if (visual!=found) {
            // A newly found visual first restores the previous one to its snapshot.
            Stop();
            visual=found;rotation=visual.localRotation;position=visual.localPosition;owner=p;
            grip=Vector3.zero;
            var points=new List<Vector3>();
            foreach (MeshFilter f in visual.GetComponentsInChildren<MeshFilter>(true)) if (f.sharedMesh!=null) {
                Bounds b=f.sharedMesh.bounds;
                for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2)
                    points.Add(visual.InverseTransformPoint(f.transform.TransformPoint(b.center+Vector3.Scale(b.extents,new Vector3(x,y,z)))));
            }
            if (points.Count>0){
                float lo=points.Min(v=>v.y), hi=points.Max(v=>v.y);
                grip=new Vector3(0f, lo+(hi-lo)*0.06f, 0f);
            }
        }
        // Degrees per second run from 720 at no charge to 3600 at full; a charge of 0.5 gives
        // 2160.
        speed=Mathf.Lerp(720f,3600f,Mathf.Clamp01(charge));
    }
    internal static void Late(Player p) {
        if (owner!=p || visual==null) return;
        if (p.RightItem==null) {Stop();return;}
        // Turns in the negative direction; the modulo keeps the angle within ±360.
        angle=(angle-speed*Time.deltaTime)%360f;
        const float tilt=46f*Mathf.Deg2Rad;
        // The spin axis leans 46 degrees from world up toward the player's right. Forward is the
        // player's facing flattened onto the plane across that axis.
        Vector3 spin=(Vector3.up*Mathf.Cos(tilt)+p.transform.right*Mathf.Sin(tilt)).normalized, forward=Vector3.ProjectOnPlane(p.transform.forward,spin).normalized;
        Vector3 right=Vector3.Cross(spin,forward),up=Vector3.Cross(-right.normalized,forward);
        Quaternion base0=Quaternion.LookRotation(up.normalized,forward);
        visual.rotation=Quaternion.AngleAxis(angle,spin)*base0;
        visual.localPosition=position;
        // Shifts the visual so its grip point lands on the parent's origin, making the hammer
        // whirl about the grip.
        visual.position += visual.parent.position-visual.TransformPoint(grip);
    }
}
