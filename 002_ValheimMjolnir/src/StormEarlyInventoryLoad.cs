/*
 * Patches every concrete, non-generic overload of Inventory.Load so that
 * StormForgeConversion.Register(false) runs before inventory loading. Any exception is logged and
 * swallowed, so the load still proceeds.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

[HarmonyPatch]
internal static class StormEarlyInventoryLoad {
    static IEnumerable<MethodBase> TargetMethods() {
        return typeof(Inventory).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name=="Load" && !m.IsAbstract && !m.ContainsGenericParameters).Cast<MethodBase>();
    }
    static void Prefix() {
        try{StormForgeConversion.Register(false);}
        catch(Exception e){Debug.LogWarning("Stormcaller early registration: "+e.Message);}
    }
}
