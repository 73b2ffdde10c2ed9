/*
 * Redirects legacy item names and hashes to their current ones so that old saves and old habits
 * still resolve. The Names table drives everything. Prefixes rewrite the name or hash passed to
 * prefab lookups before the game searches. Postfixes after ObjectDB and ZNetScene registration add
 * old-hash keys that point at the new prefabs. The console prefix rewrites spawn arguments and old
 * cheat verbs. MigrateKnowledge copies old recipe and material names to the new ones for the local
 * player. Reported is shared across calls so each alias message is logged once.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using HarmonyLib; using UnityEngine;
internal static class FitLegacyNames
{
    /// <summary>
    /// Old names are matched case-insensitively, and each value is the current prefab name.
    /// </summary>
    private static readonly Dictionary<string,string> Names=new(StringComparer.OrdinalIgnoreCase){
        {"Jalledex_Mjolnir_Item","FIT_Mjolnir"},{"Jalledex_Stormbreaker_Item","FIT_Stormcaller"},{"Jalledex_Stormbreaker_Mold","FIT_Stormcaller_Mould"},
        {"Jalledex_Stormbreaker_Cast","FIT_Stormcaller_Cast"},{"Jalledex_Stormbreaker_AxeHead","FIT_Stormcaller_AxeHead"},{"Jalledex_Groot_Item","FIT_Root_Staff"}};
    /// <summary>
    /// Built from Names when the type initialises, so a new Names entry automatically gets its
    /// old-hash to new-hash pair.
    /// </summary>
    private static readonly Dictionary<int,int> Hashes=Names.ToDictionary(k=>k.Key.GetStableHashCode(),k=>k.Value.GetStableHashCode());
    /// <summary>
    /// Ordinal matching means these display names must match exactly as stored. Two old spellings
    /// lead to the same new name.
    /// </summary>
    private static readonly Dictionary<string,string> Knowledge=new(StringComparer.Ordinal){
        {"Stormbreaker","Stormcaller"},{"Stormbreaker Mould","Stormcaller Mould"},{"Stormbreaker Mold","Stormcaller Mould"},
        {"Stormbreaker Cast","Stormcaller Cast"},{"Stormbreaker Axe Head","Stormcaller Axe Head"},{"Groot Staff","Root Staff"},{"Groot","Root Staff"}};
    /// <summary>
    /// Holds "field:hash" keys, so repeated InstallAliases runs do not log the same alias again.
    /// </summary>
    private static readonly HashSet<string> Reported=new();
    internal static string Canonical(string name)
    {
        if(string.IsNullOrEmpty(name)) return name;
        // For example, "jalledex_mjolnir_item" returns "FIT_Mjolnir".
        if(Names.TryGetValue(name,out var fit)) return fit;
        // Current names typed in any case are normalised too, so "fit_mjolnir" becomes
        // "FIT_Mjolnir". Unknown names pass through unchanged.
        foreach(var f in Names.Values) if(string.Equals(name,f,StringComparison.OrdinalIgnoreCase)) return f;
        return name;
    }
    /// <summary>
    /// Hashes without an entry are returned unchanged.
    /// </summary>
    internal static int Canonical(int hash){ return Hashes.TryGetValue(hash,out var fit)?fit:hash; }
    private static void AliasMap(object instance,string field)
    {
        if(instance==null) return;
        FieldInfo fi=AccessTools.Field(instance.GetType(),field);
        // A missing field, or one of another type, leaves the method doing nothing.
        if(fi?.GetValue(instance) is not Dictionary<int,GameObject> map) return;
        // Only pairs whose new prefab is already registered are considered.
        foreach(var pair in Hashes)
            if(map.TryGetValue(pair.Value,out var prefab) && prefab!=null)
            {
                // An existing old key is never replaced. If it already points at the same prefab,
                // as on a repeat run, nothing is logged.
                if(map.TryGetValue(pair.Key,out var existing))
                {
                    if(existing!=prefab && Reported.Add(field+":"+pair.Key)) Debug.LogWarning("[FIT][MIGRATION] Existing old hash belongs to another prefab; not overwritten: "+pair.Key);
                }
                else
                {
                    // Afterwards, a lookup by the old hash finds the new prefab directly in the
                    // map.
                    map.Add(pair.Key,prefab);
                    if(Reported.Add(field+":"+pair.Key)) Debug.Log("[FIT][MIGRATION] legacy hash alias "+pair.Key+" -> "+prefab.name+" ("+field+")");
                }
            }
    }
    /// <summary>
    /// Either argument may be null, and that map is then skipped.
    /// </summary>
    internal static void InstallAliases(ObjectDB db,ZNetScene scene){ AliasMap(db,"m_itemByHash"); AliasMap(scene,"m_namedPrefabs"); }
    internal static void MigrateKnowledge(Player p)
    {
        if(p==null || p!=Player.m_localPlayer) return;
        foreach(var field in new[]{"m_knownRecipes","m_knownMaterial"})
            if(AccessTools.Field(typeof(Player),field)?.GetValue(p) is HashSet<string> known)
                foreach(var legacy in Knowledge)
                    if(known.Contains(legacy.Key) && known.Add(legacy.Value))
                        Debug.Log("[FIT][MIGRATION] preserved known item: "+legacy.Value);
    }
    internal static string Command(string text)
    {
        if(string.IsNullOrWhiteSpace(text)) return text;
        // The groups are leading space, verb, gap, first argument and remainder. For "spawn
        // Jalledex_Mjolnir_Item 5" they are "", "spawn", " ", "Jalledex_Mjolnir_Item" and " 5".
        var m=System.Text.RegularExpressions.Regex.Match(text,@"^(\s*)(\S+)(\s*)(\S*)(.*)$",System.Text.RegularExpressions.RegexOptions.Singleline);
        if(!m.Success) return text;
        string verb=m.Groups[2].Value,arg=m.Groups[4].Value;
        // Only the first argument is rewritten, so the example above becomes "spawn FIT_Mjolnir
        // 5".
        if(string.Equals(verb,"spawn",StringComparison.OrdinalIgnoreCase)) return m.Groups[1].Value+verb+m.Groups[3].Value+Canonical(arg)+m.Groups[5].Value;
        var cheats=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {"mjolnir","fit_mjolnir"},{"worthiness","fit_worthiness"},{"power_10","fit_power_10"},{"power_reset","fit_power_reset"},
            {"storm_reforge_audit","fit_reforge_audit"}};
        // For example, "MJOLNIR x" becomes "fit_mjolnir x". Unmatched verbs return the original
        // text untouched.
        return cheats.TryGetValue(verb,out string fit)?m.Groups[1].Value+fit+m.Groups[3].Value+arg+m.Groups[5].Value:text;
    }
}
[HarmonyPatch] internal static class FitLegacyPrefabStringLookup
{
    /// <summary>
    /// Picks every GameObject-returning overload that takes one string: GetItemPrefab on ObjectDB
    /// and GetPrefab on ZNetScene.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()=>new[]{typeof(ObjectDB),typeof(ZNetScene)}.SelectMany(t=>t.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)).Where(m=>m.Name==(m.DeclaringType==typeof(ObjectDB)?"GetItemPrefab":"GetPrefab")&&m.ReturnType==typeof(GameObject)&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==typeof(string)).Cast<MethodBase>();
    /// <summary>
    /// Priority.First lets later prefixes see the canonical name.
    /// </summary>
    [HarmonyPriority(Priority.First)] static void Prefix(ref string __0)=>__0=FitLegacyNames.Canonical(__0);
}
[HarmonyPatch] internal static class FitLegacyPrefabHashLookup
{
    /// <summary>
    /// This is the same selection for overloads taking an int hash.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()=>new[]{typeof(ObjectDB),typeof(ZNetScene)}.SelectMany(t=>t.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)).Where(m=>m.Name==(m.DeclaringType==typeof(ObjectDB)?"GetItemPrefab":"GetPrefab")&&m.ReturnType==typeof(GameObject)&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==typeof(int)).Cast<MethodBase>();
    [HarmonyPriority(Priority.First)] static void Prefix(ref int __0)=>__0=FitLegacyNames.Canonical(__0);
}
[HarmonyPatch] internal static class FitLegacyTryItemString
{
    /// <summary>
    /// Matches TryGetItemPrefab overloads with two parameters whose first is a string.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()=>typeof(ObjectDB).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name=="TryGetItemPrefab"&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType==typeof(string)).Cast<MethodBase>();
    [HarmonyPriority(Priority.First)] static void Prefix(ref string __0)=>__0=FitLegacyNames.Canonical(__0);
}
[HarmonyPatch] internal static class FitLegacyTryItemHash
{
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()=>typeof(ObjectDB).GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Where(m=>m.Name=="TryGetItemPrefab"&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType==typeof(int)).Cast<MethodBase>();
    [HarmonyPriority(Priority.First)] static void Prefix(ref int __0)=>__0=FitLegacyNames.Canonical(__0);
}
[HarmonyPatch] internal static class FitLegacyItemHashMap
{
    /// <summary>
    /// Methods that are not found are dropped. Aliases are reinstalled after each registration path
    /// that may rebuild the map.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()=>new[]{AccessTools.Method(typeof(ObjectDB),"Awake",Type.EmptyTypes),AccessTools.Method(typeof(ObjectDB),"CopyOtherDB",new[]{typeof(ObjectDB)}),AccessTools.Method(typeof(ObjectDB),"UpdateRegisters",Type.EmptyTypes)}.Where(m=>m!=null).Cast<MethodBase>();
    /// <summary>
    /// Priority.Last lets prefabs added by other postfixes be present before aliasing.
    /// </summary>
    [HarmonyPriority(Priority.Last)] static void Postfix(ObjectDB __instance)=>FitLegacyNames.InstallAliases(__instance,null);
}
[HarmonyPatch(typeof(ZNetScene),"Awake")] internal static class FitLegacySceneHashMap
{
    [HarmonyPriority(Priority.Last)] static void Postfix(ZNetScene __instance)=>FitLegacyNames.InstallAliases(null,__instance);
}
[HarmonyPatch] internal static class FitLegacyConsole
{
    static MethodBase TargetMethod()=>AccessTools.Method(typeof(Terminal),"TryRunCommand");
    /// <summary>
    /// Rewrites the command text before TryRunCommand handles it.
    /// </summary>
    [HarmonyPriority(Priority.First)] static void Prefix(ref string __0)=>__0=FitLegacyNames.Command(__0);
}
[HarmonyPatch(typeof(CookingStation),"GetSlot")] internal static class FitLegacyFoundrySlot
{
    /// <summary>
    /// After GetSlot runs, its second argument is replaced with its canonical name.
    /// </summary>
    [HarmonyPriority(Priority.First)] static void Postfix(ref string __1)=>__1=FitLegacyNames.Canonical(__1);
}
