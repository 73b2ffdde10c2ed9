/*
 * Stores a blunt or slash damage mode in PlayerPrefs. While the Stormbreaker is held and no charge
 * spin or slam pose is running, each hand visual is turned 180 degrees about its local up axis
 * when the mode is slash.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class StormWeaponMode {
    internal static bool Slash {get {return PlayerPrefs.GetInt("Stormbreaker.Slash", 0) == 1;}}
    internal static string Label {get {return "Damage mode: " + (Slash ? "Slash" : "Blunt");}}
    internal static void Toggle() {PlayerPrefs.SetInt("Stormbreaker.Slash", Slash ? 0 : 1); PlayerPrefs.Save();}
    internal static void Align(Player p) {
        if (StormChargeSpin.Active || StormBluntSlamPose.ActiveFor(p) || !StormRecallMemory.IsStormbreaker(p.RightItem)) return;
        foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            if (t.name == "StormVisual78D" && !StormBifrostPose.OwnsOverheadModel(p, t)) {
                // The first local rotation seen for each visual is cached weakly, so repeated
                // calls always rotate from that base instead of compounding.
                Pose pose = poses.GetValue(t, k => new Pose{rotation=k.localRotation});
                t.localRotation = pose.rotation * Quaternion.AngleAxis(Slash ? 180f : 0f, Vector3.up);
            }
    }
    internal static bool SlashHeld(Player p) {return Slash && p != null && StormRecallMemory.IsStormbreaker(p.RightItem);}
    private sealed class Pose {internal Quaternion rotation;}
    private static readonly ConditionalWeakTable<Transform, Pose> poses = new ConditionalWeakTable<Transform, Pose>();
}
