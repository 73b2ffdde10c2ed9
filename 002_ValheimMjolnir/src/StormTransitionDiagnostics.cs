/*
 * Logs the local player's teleport state while teleporting and for 30 s afterwards, and destroys
 * lightning charge-effect objects that never get instantiated. A Harmony postfix on
 * Player.UpdateTeleport feeds Observe, which logs on begin and end edges and samples every 5 s
 * using private Player fields and HUD fade-related fields. While teleporting, GateState checks
 * loading at the target; when the zone is loaded but the area is not ready, it collects
 * charge-effect ZDOs that have no instance, and RepairMissingChargeFx destroys those still missing
 * after about 4.9 s. The remaining patches route god mode, lava, damage, party registration and
 * session reset through StormBifrost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityDebug = UnityEngine.Debug;

// Transient tracing to localize the mystery blackout: teleport state,
// load/instantiate gates, and what Valheim's HUD/native transition code is doing.
internal static class StormTransitionDiagnostics
{
    private static Player observed; private static bool wasTeleporting;
    private static float nextLog, afterUntil;
    /// <summary>
    /// Records the unscaled time each tracked charge-effect ZDO was first seen missing. The map is
    /// cleared on teleport edges and on a player change, and is pruned to the current candidates on
    /// every repair pass.
    /// </summary>
    private static readonly Dictionary<ZDO, float> missingChargeFx = new Dictionary<ZDO, float>();
    private static readonly BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// A field that cannot be found stays null, and Read then prints "unavailable" instead of
    /// throwing.
    /// </summary>
    private static readonly FieldInfo Target = typeof(Player).GetField("m_teleportTargetPos", Fields);
    private static readonly FieldInfo Timer = typeof(Player).GetField("m_teleportTimer", Fields);
    private static readonly FieldInfo Distant = typeof(Player).GetField("m_distantTeleport", Fields);

    private static bool IsChargeFx(ZDO zdo, ZNetScene scene) {
        int hash = zdo.GetPrefab();
        // The two hashes act as a quick filter, and the prefab name check confirms that the match
        // is one of the two lightning prefabs.
        if (hash != -590558407 && hash != -1838197079) return false;
        GameObject prefab = scene.GetPrefab(hash);
        return prefab != null && (prefab.name == "fx_Lightning" || prefab.name == "fx_Lightning_red");
    }

    private static int RepairMissingChargeFx(List<ZDO> candidates)
    {
        ZNetScene scene = ZNetScene.instance; ZDOMan zdos = ZDOMan.instance;
        if (scene == null || zdos == null) { missingChargeFx.Clear(); return 0; }
        HashSet<ZDO> current = new HashSet<ZDO>(candidates);
        List<ZDO> stale = new List<ZDO>();
        // Stale keys are collected first, because removing entries while enumerating the
        // dictionary throws. A ZDO that later goes missing again starts a fresh wait.
        foreach (KeyValuePair<ZDO, float> entry in missingChargeFx)
            if (!current.Contains(entry.Key)) stale.Add(entry.Key);
        foreach (ZDO zdo in stale) missingChargeFx.Remove(zdo);
        int queued = 0; float now = Time.unscaledTime;
        foreach (ZDO zdo in candidates) {
            // Only valid, locally owned, nonpersistent charge effects that still lack an instance
            // are tracked; any other candidate loses its timer.
            if (zdo == null || !zdo.IsValid() || zdo.Persistent || !zdo.IsOwner() ||
                !IsChargeFx(zdo, scene) || scene.FindInstance(zdo) != null) {
                missingChargeFx.Remove(zdo); continue;
            }
            float seen;
            // The first sighting only records the time. Because samples come every 5 s, a ZDO
            // first seen at 100 is destroyed at the 105 sample (5 ≥ 4.9); at most 32 are destroyed
            // per call.
            if (!missingChargeFx.TryGetValue(zdo, out seen)) missingChargeFx[zdo] = now;
            else if (now - seen >= 4.9f && queued < 32) {
                zdos.DestroyZDO(zdo); missingChargeFx.Remove(zdo); queued++;
                UnityDebug.LogWarning("[TRANSITION][FX CLEANUP] queued native destruction of missing locally owned nonpersistent charge effect hash=" + zdo.GetPrefab());
            }
        }
        return queued;
    }

    private static string Read(FieldInfo f, object instance) {
        // A null field value is printed as an empty string by Convert.ToString.
        return f == null ? "unavailable" : Convert.ToString(f.GetValue(instance));
    }
    private static string Describe(object value) {
        if (value == null) return "null";
        // The Unity != null check filters out destroyed objects. Live GameObjects and components
        // are shown with their object's name, active state and CanvasGroup alpha.
        if (value is UnityEngine.Object u && u != null) {
            GameObject g = value as GameObject ?? (value as Component)?.gameObject;
            if (g != null) {
                CanvasGroup cg = g.GetComponent<CanvasGroup>();
                return g.name + ":active=" + g.activeInHierarchy + (cg != null
                    ? ",alpha=" + cg.alpha.ToString("F2") : "");
            }
        }
        return Convert.ToString(value);
    }

    private static string HudState()
    {
        Type t = typeof(Hud);
        // Hud.instance is tried as a property first, then as a field named instance or m_instance.
        PropertyInfo instance = t.GetProperty("instance", Fields);
        FieldInfo instanceField = t.GetField("instance", Fields) ?? t.GetField("m_instance", Fields);
        object hud = instance != null ? instance.GetValue(null, null) :
            instanceField != null ? instanceField.GetValue(null) : null;
        if (hud == null || (hud as UnityEngine.Object) == null) return "hud=unavailable";
        StringBuilder s = new StringBuilder();
        foreach (FieldInfo f in t.GetFields(Fields)) {
            if (f.IsStatic) continue;
            string n = f.Name.ToLowerInvariant();
            if (n.Contains("black") || n.Contains("fade") || n.Contains("loading") || n.Contains("teleport")) {
                // The length check runs before each append, so the output can run somewhat past
                // 650 characters.
                if (s.Length > 650) break;
                s.Append(f.Name).Append('=').Append(Describe(f.GetValue(hud))).Append(' ');
            }
        }
        return s.Length == 0 ? "hudFields=unavailable" : s.ToString();
    }

    private static string GateState(Player p)
    {
        try {
            if (Target == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                return "gates=unavailable";
            Vector3 target = (Vector3)Target.GetValue(p);
            MethodInfo ready = AccessTools.Method(typeof(ZNetScene), "IsAreaReady",
                new[] { typeof(Vector3) });
            MethodInfo zone = AccessTools.Method(typeof(ZoneSystem), "IsZoneLoaded",
                new[] { typeof(Vector3) });
            MethodInfo floor = AccessTools.Method(typeof(ZoneSystem), "FindFloor",
                new[] { typeof(Vector3), typeof(float).MakeByRefType() });
            // FindFloor's out height is written back into floorArgs[1] by reflection, which is why
            // it is read from the array after the call.
            object[] floorArgs = { target, 0f };
            object zoneReady = zone?.Invoke(ZoneSystem.instance, new object[] { target });
            object sceneReady = ready?.Invoke(ZNetScene.instance, new object[] { target });
            object found = floor?.Invoke(ZoneSystem.instance, floorArgs);
            StringBuilder missingPrefabs = new StringBuilder();
            int missing = 0;
            List<ZDO> chargeFx = new List<ZDO>();
            // The search for missing instances runs only when the zone reports loaded but the
            // scene area does not. It counts ZDOs that IsPrefabZDOValid accepts yet have no
            // instance, and lists only the first eight.
            if (zoneReady is bool zoneOk && zoneOk && sceneReady is bool areaOk && !areaOk) {
                FieldInfo objects = AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects");
                if (objects?.GetValue(ZNetScene.instance) is System.Collections.IEnumerable list) {
                    MethodInfo valid = AccessTools.Method(typeof(ZNetScene), "IsPrefabZDOValid", new[] { typeof(ZDO) });
                    MethodInfo instantiated = AccessTools.Method(typeof(ZNetScene), "FindInstance", new[] { typeof(ZDO) });
                    MethodInfo prefab = AccessTools.Method(typeof(ZDO), "GetPrefab", Type.EmptyTypes);
                    if (valid != null && instantiated != null) foreach (object item in list)
                        if (item is ZDO zdo && valid.Invoke(ZNetScene.instance, new object[] { zdo }) is bool ok &&
                            ok && !(instantiated.Invoke(ZNetScene.instance, new object[] { zdo }) as UnityEngine.Object)) {
                            missing++; if (missing <= 8) missingPrefabs.Append(prefab?.Invoke(zdo, null)).Append(',');
                            if (IsChargeFx(zdo, ZNetScene.instance)) {
                                chargeFx.Add(zdo);
                                if (missing <= 8) missingPrefabs.Append("[owner=").Append(zdo.GetOwner()).Append(",local=")
                                    .Append(zdo.IsOwner()).Append(",persistent=").Append(zdo.Persistent).Append("] ");
                            }
                        }
                }
            }
            // This also runs when no search took place, and an empty list then drops every tracked
            // timer.
            int queued = RepairMissingChargeFx(chargeFx);
            return "zoneLoaded=" + zoneReady + " areaReady=" + sceneReady + " floorFound=" +
                found + " floorY=" + floorArgs[1] + " missingInstances=" + missing +
                " prefabHashes=" + missingPrefabs + " fxCleanupQueued=" + queued;
        } catch (Exception e) { return "gatesError=" + e.Message; }
    }

    internal static void Observe(Player p)
    {
        // A different local player instance resets all tracked state before anything is compared.
        if (p == null || p != Player.m_localPlayer) return;
        if (observed != p) {
            missingChargeFx.Clear();
            observed = p; wasTeleporting = false;
            nextLog = 0f; afterUntil = 0f;
        }
        float now = Time.unscaledTime;
        bool teleporting = p.IsTeleporting();
        bool edge = teleporting != wasTeleporting;
        // An edge forces a log and resets the sampling. After an end at 200, samples follow at
        // 205, 210 and so on through 225, since afterUntil is 230.
        if (edge) { missingChargeFx.Clear(); afterUntil = teleporting ? 0f : now + 30f; nextLog = 0f; }
        if (edge || ((teleporting || now < afterUntil) && now >= nextLog)) {
            nextLog = now + 5f; Camera cam = Camera.main;
            UnityDebug.Log("[TRANSITION][STATE] event=" + (edge ? (teleporting ? "begin" : "end") : "sample") +
                " teleporting=" + teleporting + " pos=" + p.transform.position.ToString("F2") +
                " target=" + Read(Target, p) + " nativeTimer=" + Read(Timer, p) +
                " distant=" + Read(Distant, p) + " camera=" + (cam ? cam.name + ",enabled=" +
                cam.enabled : "none") + " " + HudState() + " " + (teleporting ? GateState(p) : ""));
        }
        wasTeleporting = teleporting;
    }
}

[HarmonyPatch(typeof(Player), "UpdateTeleport")]
internal static class StormBifrostTravelWatch
{
    /// <summary>
    /// Each call is wrapped on its own, so a diagnostics failure does not stop the travel watch and
    /// neither exception reaches UpdateTeleport.
    /// </summary>
    private static void Postfix(Player __instance) {
        try { StormTransitionDiagnostics.Observe(__instance); }
        catch (Exception e) { UnityDebug.LogWarning("[TRANSITION] diagnostics: " + e.Message); }
        try { StormBifrost.WatchTravel(__instance); }
        catch (Exception e) { UnityDebug.LogWarning("[BIFROST] travel watch: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Character), "Awake")]
internal static class StormBifrostPartyRpcInit
{
    private static void Postfix(Character __instance) {
        if (__instance is Player p)
            try { StormBifrost.RegisterParty(p); }
            catch (Exception e) { UnityDebug.LogWarning("[BIFROST][PARTY] RPC registration: " + e.Message); }
    }
}

[HarmonyPatch(typeof(Player), "InGodMode")]
internal static class StormBifrostTravelProtection
{
    private static void Postfix(Player __instance, ref bool __result) {
        // The original result is forced to true only when StormBifrost.Protect returns true.
        if (StormBifrost.Protect(__instance)) __result = true;
    }
}

[HarmonyPatch(typeof(Character), "UpdateLava")]
internal static class StormBifrostLavaProtection
{
    private static bool Prefix(Character __instance) {
        // Returning false skips UpdateLava for a player that StormBifrost.Protect covers.
        return !(__instance is Player p && StormBifrost.Protect(p));
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class StormBifrostDamageProtection
{
    private static bool Prefix(Character __instance) {
        // Returning false skips RPC_Damage entirely, so the hit is never applied to a player that
        // StormBifrost.Protect covers.
        return !(__instance is Player p && StormBifrost.Protect(p));
    }
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class FitBifrostSessionEnd
{
    /// <summary>
    /// Harmony skips this patch when ZNetScene has no parameterless OnDestroy instead of failing to
    /// apply it.
    /// </summary>
    private static bool Prepare() { return AccessTools.Method(typeof(ZNetScene),
        "OnDestroy", Type.EmptyTypes) != null; }
    private static void Prefix() { StormBifrost.Reset(); }
}
