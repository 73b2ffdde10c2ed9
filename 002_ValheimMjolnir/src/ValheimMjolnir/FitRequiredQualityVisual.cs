/*
 * Restyles the requirement rows of the crafting panel for three special recipes: the Groot recipe,
 * Mjolnir shaping and the final reforge trial. Rows are read by reflection, and the name label is
 * found by matching its text. The label is renamed and set to white. The row's amount texts turn
 * white when the requirement is met and take a warning colour when it is not. The warning colour
 * is taken from the amount text of a row for an ordinary missing resource. If there is none, a red
 * and white blink is used.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using HarmonyLib; using JetBrains.Annotations; using UnityEngine; using UnityEngine.UI;using TMPro;
/// <summary>
/// Only the first exception is logged, because this postfix runs on every panel refresh.
/// </summary>
[UsedImplicitly,HarmonyPatch(typeof(InventoryGui),"UpdateRecipe",new[]{typeof(Player),typeof(float)})]internal static class FitRequiredQualityVisual{private static bool warned;
[HarmonyPriority(Priority.Last)] private static void Postfix(InventoryGui __instance){try{var p=Player.m_localPlayer;if(p==null)return;
var recipe=StormCraftSelection.RecipeOf(__instance);if(recipe==null)return;bool grootRecipe=StormGroot.IsRecipe(recipe),mjolnirShaping=StormCastRecipePreview.IsRecipe(recipe),trialRecipe=StormReforgeTrial.IsFinalRecipe(recipe);if(!grootRecipe&&!mjolnirShaping&&!trialRecipe)return;
// For the Groot recipe, each resource with a positive amount at quality q is matched by its
// localized name. It is valid when StormGrootDiagnostics.Count reaches the needed amount, for
// example 3 of 3.
var upgrade=StormCraftSelection.UpgradeOf(__instance);int q=upgrade==null?1:upgrade.m_quality+1;var flash=NativeFlash(__instance,p,recipe,q);if(grootRecipe){foreach(var r in recipe.m_resources){if(r==null||r.m_resItem==null)continue;int need=r.GetAmount(q);if(need<=0)continue;string n=Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name);Mark(__instance,new[]{n},n,StormGrootDiagnostics.Count(p,r)>=need,flash);}}
else if(mjolnirShaping){Mark(__instance,new[]{"Mjolnir","Mjölnir","Mjolnir (Lv 6)","Mjolnir (Lv. 6)"},"Mjolnir (Lv. 6)",StormForgeConversion.Owned(p)!=null,flash);}
else{if(upgrade!=null)return;Mark(__instance,new[]{"Root Staff","Root Staff (Lv. 5)","Root Staff (Lv 5)"},"Root Staff (Lv. 5)",StormForgeConversion.Groot(p)!=null,flash);Mark(__instance,new[]{"Stormcaller Axe Head"},"Stormcaller Axe Head",StormReforgeTrial.HasOwnedHead(p),flash);}
}catch(Exception e){if(!warned){warned=true;UnityEngine.Debug.LogWarning("[FIT][REQUIREMENTS] "+e.Message);}}}
// The requirement list may hold GameObjects or Components, so each entry is turned into its
// GameObject. Inactive rows are skipped, which leaves only the rows on screen.
private static IEnumerable<GameObject> Rows(InventoryGui gui){if(!(AccessTools.Field(typeof(InventoryGui),"m_recipeRequirementList")?.GetValue(gui)is IEnumerable list))yield break;foreach(object o in list)if((o is GameObject go?go:(o as Component)?.gameObject)is{} row&&row.activeInHierarchy)yield return row;}
// A text counts as an amount if its object name contains "amount" in any case, or if its text
// parses as an integer such as "3".
private static bool Amount(string objectName,string text)=>objectName.IndexOf("amount",StringComparison.OrdinalIgnoreCase)>=0||int.TryParse(text,out _);
// Matches a label that equals a name exactly, or that starts with the name followed by " (Lv",
// such as "Root Staff (Lv. 5)".
private static TMP_Text Name(GameObject row,string[] names)=>row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t.gameObject.activeInHierarchy&&names.Any(n=>t.text==n||t.text.StartsWith(n+" (Lv",StringComparison.Ordinal)));
// Finds the first resource the player has too few of, then returns the colour of the amount text
// in that row, trying TextMeshPro before legacy Text. If no such row exists, the sine of time
// times 10 makes the colour switch between red and white about every 0.31 seconds.
private static Color NativeFlash(InventoryGui gui,Player p,Recipe recipe,int q){foreach(var r in recipe.m_resources){if(r==null||r.m_resItem==null||r.GetAmount(q)<=0||StormGrootDiagnostics.Count(p,r)>=r.GetAmount(q))continue;string name=Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name);foreach(var row in Rows(gui)){var label=Name(row,new[]{name});if(label==null)continue;var tmp=row.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t=>t!=label&&t.gameObject.activeInHierarchy&&Amount(t.gameObject.name,t.text));if(tmp!=null)return tmp.color;var uguiText=row.GetComponentsInChildren<Text>(true).FirstOrDefault(t=>t.gameObject.activeInHierarchy&&Amount(t.gameObject.name,t.text));if(uguiText!=null)return uguiText.color;}}return Mathf.Sin(Time.time*10f)>0f?Color.red:Color.white;}
// Only the first row with a matching label is restyled, because the method returns right after it.
private static void Mark(InventoryGui gui,string[] names,string title,bool valid,Color flash){foreach(var row in Rows(gui)){var text=Name(row,names);if(text==null)continue;text.text=title;text.color=Color.white;var amountColor=valid?Color.white:flash;foreach(var t in row.GetComponentsInChildren<TMP_Text>(true))if(t!=text&&t.gameObject.activeInHierarchy&&Amount(t.gameObject.name,t.text))t.color=amountColor;foreach(var t in row.GetComponentsInChildren<Text>(true))if(t.gameObject.activeInHierarchy&&Amount(t.gameObject.name,t.text))t.color=amountColor;return;}}}
/// <summary>
/// Per-tier combat numbers for tiers 1 to 8, shared by the tooltip text and other callers. Tier 8
/// doubles ability damage and halves costs.
/// </summary>
internal static class StormDamage
{
    /// <summary>
    /// Each table holds eight values, with index q-1 for tier q.
    /// </summary>
    private static readonly float[] PhysicalValues={31f,48f,66f,78f,101f,115f,205f,540f},LightningValues={12f,19f,26f,30f,39f,45f,80f,210f},Cap={75f,110f,160f,175f,225f,260f,435f,1500f};
    /// <summary>
    /// Out-of-range tiers are clamped to the ends, so 0 reads tier 1 and 9 reads tier 8.
    /// </summary>
    private static int Ix(int q)=>Mathf.Clamp(q,1,8)-1;
    internal static float DamageFactor(int q)=>q<8?1f:2f;
    internal static float CostFactor(int q)=>q<8?1f:0.5f;
    /// <summary>
    /// Gives 1 second for tiers 1 and 2, then one more second per tier up to 6 seconds at tier 7,
    /// and 12 seconds at tier 8.
    /// </summary>
    internal static float FlightSeconds(int q)=>q<8?Mathf.Clamp(q-1,1,6):12f;
    /// <summary>
    /// A bound Stormbreaker held in the right hand sets the tier directly. Otherwise the result is
    /// the highest quality among bound Stormbreakers in the inventory that lack the quarantine key.
    /// It is 0 if there are none or the player is null.
    /// </summary>
    internal static int LocalTier(Player p){if(p==null)return 0;var held=p.RightItem;if(StormRecallMemory.IsStormbreaker(held)&&ValheimMjolnir.Items.MjolnirItemIdentity.IsBoundTo(held,p))return held.m_quality;return p.GetInventory().GetAllItems().Where(i=>StormRecallMemory.IsStormbreaker(i)&&ValheimMjolnir.Items.MjolnirItemIdentity.IsBoundTo(i,p)&&!i.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine")).Select(i=>i.m_quality).DefaultIfEmpty(0).Max();}
internal static float Physical(int q)=>PhysicalValues[Ix(q)]; internal static float Lightning(int q)=>LightningValues[Ix(q)]; internal static float Melee(int q)=>Physical(q)+Lightning(q);
internal static float ThrowCap(int q)=>Cap[Ix(q)];
/// <summary>
/// Rises from a base value to the cap as charge goes from 0 to 1. For tier 1 the base is floor(43 ×
/// 0.75 + 0.5) = 32, so full charge gives 75. Tier 8 uses a fixed base of 560 instead.
/// </summary>
internal static float ThrowDamage(int q,float charge)=>Mathf.Lerp(q>=8?560f:Mathf.Floor(Melee(q)*.75f+.5f),ThrowCap(q),Mathf.Clamp01(charge));
/// <summary>
/// For tier 1 this is 75 / 43 − 1, about 0.74 extra damage at full charge.
/// </summary>
internal static float ChargeBonus(int q)=>ThrowCap(q)/Melee(q)-1f;
/// <summary>
/// Slam is 200 for tiers 1 to 4, 250 at tier 5, 300 at tier 6 and 600 at tier 7. At tier 8 it is
/// doubled to 1200.
/// </summary>
internal static float Slam(int q)=>(q>=7?600:q>=6?300:q>=5?250:200)*DamageFactor(q);
/// <summary>
/// Strike is 300 below tier 6, 400 at tier 6 and 750 at tier 7. At tier 8 it is doubled to 1500.
/// </summary>
internal static float Strike(int q)=>(q>=7?750:q>=6?400:300)*DamageFactor(q);
}
