/*
 * Finds and deletes hammer copies whose ids are on a retirement ledger, and stops the local player
 * from taking copies that belong to someone else. The local player's own retired ids come from
 * PlayerPrefs. Once a second they are published on that player's ZDO, and other players' published
 * ledgers are merged into a per-owner cache that is also saved to PlayerPrefs. The Player.Update
 * postfix drives Tick, which sweeps the local inventory and any world drops and containers this
 * client owns. The pickup and move prefixes block transfers before they happen.
 */
using System.Linq;
/// <summary>
/// A ledger is a pipe-joined list of "N"-format GUIDs. Read keeps only valid entries and compares
/// them ordinally, so null, empty or junk input yields an empty set. Owner prefers the crafter id
/// and falls back to the owner id stored in custom data. Non-hammer items and unparsable values
/// give 0, which every caller treats as unowned.
/// </summary>
internal static class StormRetiredWeapons{private const string LedgerField="FIT.retired.weapon.ids.v1"; private const string CachePrefix="FIT.RetiredWeapons.Observed.v1."; private static readonly System.Collections.Generic.Dictionary<long,System.Collections.Generic.HashSet<string>> learned=new(); private static readonly System.Reflection.FieldInfo ContainerInventory=HarmonyLib.AccessTools.Field(typeof(Container),"m_inventory"); private static float next; private static bool cleaning; private static bool Valid(string id)=>System.Guid.TryParseExact(id,"N",out _); private static bool Weapon(ItemDrop.ItemData i)=>i!=null&&i.m_dropPrefab!=null&&(i.m_dropPrefab.name=="FIT_Mjolnir"||i.m_dropPrefab.name=="FIT_Stormcaller"); private static long Owner(ItemDrop.ItemData i)=>!Weapon(i)?0:i.m_crafterID!=0?i.m_crafterID:i.m_customData!=null&&i.m_customData.TryGetValue("com.jalledex.valheimmjolnir.hammer_owner",out var r)&&long.TryParse(r,out var o)?o:0; private static string Id(ItemDrop.ItemData i)=>i!=null&&i.m_customData!=null&&i.m_customData.TryGetValue("com.jalledex.valheimmjolnir.id",out var id)?id:""; private static System.Collections.Generic.HashSet<string> Read(string raw)=>new((raw??"").Split('|').Where(Valid),System.StringComparer.Ordinal); private static string OwnLedger(long owner)=>UnityEngine.PlayerPrefs.GetString("Stormbreaker.Recovery."+owner+".retired","");
/// <summary>
/// Cache loads an owner's saved set only on first use. Merge writes PlayerPrefs and logs only when
/// the union actually grew, so an unchanged remote ledger costs no disk write.
/// </summary>
private static System.Collections.Generic.HashSet<string> Cache(long owner){if(!learned.TryGetValue(owner,out var r))learned[owner]=r=Read(UnityEngine.PlayerPrefs.GetString(CachePrefix+owner,""));return r;} private static void Merge(long owner,string raw){if(owner==0||string.IsNullOrEmpty(raw))return;var cache=Cache(owner);var before=cache.Count;cache.UnionWith(Read(raw));if(cache.Count!=before){UnityEngine.PlayerPrefs.SetString(CachePrefix+owner,string.Join("|",cache));UnityEngine.PlayerPrefs.Save();UnityEngine.Debug.Log("[FIT][RETIRED] learned owner="+owner+" entries="+cache.Count);}}
/// <summary>
/// An item with no owner or no valid id is never obsolete. For the local player's own copies, the
/// PlayerPrefs ledger is re-read on every call. Other owners' copies can only be matched once their
/// published ledger has been learned.
/// </summary>
internal static bool Obsolete(ItemDrop.ItemData i){var owner=Owner(i);var id=Id(i);if(owner==0||!Valid(id))return false;var player=Player.m_localPlayer;return player!=null&&owner==player.GetPlayerID()?Read(OwnLedger(owner)).Contains(id):Cache(owner).Contains(id);}
/// <summary>
/// Authority needs a valid view owned by this client, so only one client deletes a given drop or
/// container item.
/// </summary>
private static ZNetView View(UnityEngine.Component c)=>c==null?null:c.GetComponent<ZNetView>(); private static bool Authority(ZNetView v)=>v!=null&&v.IsValid()&&v.IsOwner();
/// <summary>
/// Matches are copied to a list before removal so the inventory is not changed while it is
/// enumerated. The item is unequipped before removal, and ContainsItem guards against an item that
/// is no longer present.
/// </summary>
private static void Remove(Inventory inv,Player player){if(inv==null)return;foreach(var i in inv.GetAllItems().Where(Obsolete).ToList()){if(player!=null)player.UnequipItem(i,false);if(inv.ContainsItem(i)){inv.RemoveItem(i);UnityEngine.Debug.Log("[FIT][RETIRED] removed inventory owner="+Owner(i)+" id="+Id(i));}}}
/// <summary>
/// The drop is destroyed through ZNetScene, and only by the client that owns its view.
/// </summary>
internal static void RemoveDrop(ItemDrop d){if(d==null||!Obsolete(d.m_itemData)||ZNetScene.instance==null||!Authority(View(d)))return;UnityEngine.Debug.Log("[FIT][RETIRED] removed world owner="+Owner(d.m_itemData)+" id="+Id(d.m_itemData));ZNetScene.instance.Destroy(d.gameObject);}

/// <summary>
/// Tick runs at most once per unscaled second, and the cleaning flag blocks re-entry; finally
/// always resets it, even on early return or an exception. The order is: publish the own ledger,
/// sorted so the string is stable and only rewritten on change; learn other players' ledgers; then
/// sweep. Id 0 is skipped because 0 means unowned.
/// </summary>
internal static void Tick(Player p){ if(p==null||p!=Player.m_localPlayer||p.GetPlayerID()==0||UnityEngine.Time.unscaledTime<next||cleaning)return; next=UnityEngine.Time.unscaledTime+1; cleaning=true; try{ var authority=View(p); if(!Authority(authority))return; var local=string.Join("|",Read(OwnLedger(p.GetPlayerID())).OrderBy(x=>x)); var zdo=authority.GetZDO(); if(zdo.GetString(LedgerField,"")!=local)zdo.Set(LedgerField,local); foreach(var other in Character.GetAllCharacters().OfType<Player>()){if(other==p||other.GetPlayerID()==0)continue;var v=View(other);if(v!=null&&v.IsValid())Merge(other.GetPlayerID(),v.GetZDO().GetString(LedgerField,""));} Remove(p.GetInventory(),p); foreach(var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None))RemoveDrop(d); foreach(var c in UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)){var v=View(c);if(Authority(v)&&ContainerInventory!=null)Remove(ContainerInventory.GetValue(c) as Inventory,null);}}catch(System.Exception e){UnityEngine.Debug.LogWarning("[FIT][RETIRED] "+e.Message);}finally{cleaning=false;}}
/// <summary>
/// An unowned item is never foreign.
/// </summary>
internal static bool Foreign(ItemDrop.ItemData i,Player p)=>p!=null&&Owner(i)!=0&&Owner(i)!=p.GetPlayerID();
/// <summary>
/// Only moves into the local player's own inventory from somewhere else are checked. For example, a
/// copy owned by player 42, moved into player 7's inventory, shows the message and is refused.
/// </summary>
internal static bool CanTake(Inventory destination,Inventory source,ItemDrop.ItemData i){var p=Player.m_localPlayer;if(p==null||p.GetPlayerID()==0||destination!=p.GetInventory()||destination==source)return true;if(!Foreign(i,p)&&!Obsolete(i))return true;p.Message(MessageHud.MessageType.Center,"This weapon belongs to another.");return false;}
}
[HarmonyLib.HarmonyPatch(typeof(Player),"Update")] internal static class StormRetiredWeaponTick{private static void Postfix(Player __instance)=>StormRetiredWeapons.Tick(__instance);}
/// <summary>
/// An obsolete drop is deleted instead of picked up, provided this client owns it. Pickups by other
/// players are left to their own clients.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ItemDrop),nameof(ItemDrop.Pickup),new[]{typeof(Humanoid)})] internal static class StormRetiredPickup{private static bool Prefix(ItemDrop __instance,Humanoid __0){if(__0 is not Player p||p!=Player.m_localPlayer)return true;if(StormRetiredWeapons.Obsolete(__instance.m_itemData)){StormRetiredWeapons.RemoveDrop(__instance);return false;}return StormRetiredWeapons.CanTake(p.GetInventory(),null,__instance.m_itemData);}}
[HarmonyLib.HarmonyPatch(typeof(Inventory),nameof(Inventory.MoveItemToThis),new[]{typeof(Inventory),typeof(ItemDrop.ItemData)})] internal static class StormForeignMove{private static bool Prefix(Inventory __instance,Inventory __0,ItemDrop.ItemData __1)=>StormRetiredWeapons.CanTake(__instance,__0,__1);}
/// <summary>
/// This overload returns bool, so a refusal also sets __result to false.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Inventory),nameof(Inventory.MoveItemToThis),new[]{typeof(Inventory),typeof(ItemDrop.ItemData),typeof(int),typeof(int),typeof(int)})] internal static class StormForeignMoveAmount{private static bool Prefix(Inventory __instance,Inventory __0,ItemDrop.ItemData __1,ref bool __result){if(StormRetiredWeapons.CanTake(__instance,__0,__1))return true;__result=false;return false;}}
/// <summary>
/// MoveAll is found by reflection, and Prepare skips the patch when it is absent. A single refused
/// item cancels the whole bulk move.
/// </summary>
[HarmonyLib.HarmonyPatch] internal static class StormForeignBulkMove{private static System.Reflection.MethodBase Method()=>HarmonyLib.AccessTools.Method(typeof(Inventory),"MoveAll",new[]{typeof(Inventory)});private static bool Prepare()=>Method()!=null;private static System.Reflection.MethodBase TargetMethod()=>Method();private static bool Prefix(Inventory __instance,Inventory __0){var p=Player.m_localPlayer;if(p==null||__instance!=p.GetInventory()||__0==null||__instance==__0)return true;return !__0.GetAllItems().Any(i=>!StormRetiredWeapons.CanTake(__instance,__0,i));}}
