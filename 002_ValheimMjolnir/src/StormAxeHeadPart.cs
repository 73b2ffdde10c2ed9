/*
 * Registers a single-quality axe-head item with Jotunn by cloning the "Iron" prefab under an
 * inactive, persistent holder. The clone gets its own copy of the shared data, its name and stats
 * are set, and StormModel builds its model. The clone is then wrapped in a CustomItem built
 * through whichever constructor fits, found by reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

internal static class StormAxeHeadPart
{
    internal const string Prefab = "FIT_Stormcaller_AxeHead";
    static GameObject holder, registered;

    internal static void RegisterEarly()
    {
        // registered is set only after AddItem succeeds, so a call that threw earlier can run
        // again.
        if (registered != null) return;
        GameObject source = PrefabManager.Instance.GetPrefab("Iron");
        if (source == null) throw new InvalidOperationException("Axe head material donor unavailable");
        holder = new GameObject("Stormcaller axe head prefab holder");
        // The inactive parent keeps the clone out of the live scene, and DontDestroyOnLoad keeps
        // it across scene loads.
        holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder);
        GameObject p = UnityEngine.Object.Instantiate(source, holder.transform); p.name = Prefab;
        var drop = p.GetComponent<ItemDrop>(); var d = drop.m_itemData; d.m_dropPrefab = p;
        // MemberwiseClone makes a shallow copy, so the renaming below leaves the donor's own
        // shared data unchanged.
        d.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(d.m_shared, null);
        var s = d.m_shared; s.m_name = "Stormcaller Axe Head"; s.m_description = "A forged metal axe head. A component of Stormcaller.";
        s.m_maxQuality = 1; s.m_maxStackSize = 1; s.m_weight = 4f; d.m_quality = 1; d.m_stack = 1;
        StormModel.BuildAxeHead(p);
        // Accepts a (GameObject, bool, ...) constructor whose remaining parameters are reference
        // types or have default values.
        var constructor = typeof(CustomItem).GetConstructors().FirstOrDefault(c => { var q = c.GetParameters(); return q.Length >= 2 && q[0].ParameterType == typeof(GameObject) && q[1].ParameterType == typeof(bool) && q.Skip(2).All(x => !x.ParameterType.IsValueType || x.HasDefaultValue); });
        if (constructor == null) throw new InvalidOperationException("Axe head CustomItem constructor unavailable");
        // The arguments are the prefab, false, and then each parameter's default value or null.
        object[] args = constructor.GetParameters().Select((a,n)=> n==0?(object)p:n==1?(object)false:a.HasDefaultValue?a.DefaultValue:null).ToArray();
        if (!ItemManager.Instance.AddItem((CustomItem)constructor.Invoke(args))) throw new InvalidOperationException("Jotunn rejected Stormcaller axe head");
        registered = p; Debug.Log("Stormcaller standalone axe head registered with Jotunn (model trial)");
    }
}
