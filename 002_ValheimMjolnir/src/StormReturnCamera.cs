/*
 * Hides the local player's returning hammer while the camera sits inside it. The TickReturn prefix
 * records the returning actor, and the postfix attaches the watcher component to it. After that,
 * the component checks on its own each LateUpdate. When any mesh's expanded bounds contain the
 * camera position, all of the hammer's meshes are forced off. They come back once the hammer stops
 * returning or the camera leaves the bounds.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

internal sealed class StormReturnCamera : MonoBehaviour {
    internal static ValheimMjolnir.Gameplay.MjolnirWorldActor ReturningActor;
    private ValheimMjolnir.Gameplay.MjolnirWorldActor actor;
    private Renderer[] meshes;
    private bool hidden;
    internal static void Track(GameObject root,bool returning) {
        if (root==null) return;
        StormReturnCamera x=root.GetComponent<StormReturnCamera>();
        // The component is added only for a returning actor; a non-returning call without one does
        // nothing.
        if (x==null && returning) x=root.AddComponent<StormReturnCamera>();
        if (x!=null) x.Check(returning);
    }
    internal static void Hide(GameObject root) {
        if (root==null) return;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            if (r is MeshRenderer || r is SkinnedMeshRenderer)
                r.forceRenderingOff=true;
    }
    private void Awake() {
        actor=GetComponent<ValheimMjolnir.Gameplay.MjolnirWorldActor>();
        // Renderers are cached once here, so meshes added later are never toggled.
        meshes=GetComponentsInChildren<Renderer>(true).Where(r=>r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
    }
    private void LateUpdate() {if(actor!=null)Check(actor.IsReturning);}
    private void Check(bool returning) {
        Camera c=Camera.main;bool hide=false;
        if(returning && c!=null) {
            Vector3 eye=c.transform.position;
            foreach(Renderer r in meshes) {
                if(r==null)continue;
                Bounds b=r.bounds;
                // Bounds.Expand adds 1.1 to the box size, which is 0.55 on each side.
                b.Expand(1.1f);
                if(b.Contains(eye)){hide=true;break;}
            }
        }
        // Renderers are touched only when the hidden state changes.
        if(hide==hidden)return;
        hidden=hide;
        foreach(Renderer r in meshes)if(r!=null)r.forceRenderingOff=hide;
    }
}
[HarmonyPatch(typeof(ValheimMjolnir.Gameplay.MjolnirWorldActor),"TickReturn")]
internal static class StormReturnCameraPatch {
    private static void Prefix(ValheimMjolnir.Gameplay.MjolnirWorldActor __instance) {
        if(__instance!=null&&__instance.Owner==Player.m_localPlayer&&__instance.IsReturning)StormReturnCamera.ReturningActor=__instance;
    }
    private static void Postfix(ValheimMjolnir.Gameplay.MjolnirWorldActor __instance) {
        if (__instance != null && __instance.Owner == Player.m_localPlayer && __instance.IsReturning) StormReturnCamera.Track(__instance.gameObject,true);
    }
}
