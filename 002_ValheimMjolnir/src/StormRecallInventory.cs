/*
 * Adds a recall button above a panel next to the inventory's armor text, and runs the recall when
 * it is clicked. The Harmony postfix on InventoryGui.Update builds the button, copying a nearby
 * panel image for its background and cloning the armor label for its caption. It rebuilds the
 * button whenever that armor component changes. Reflection helpers read and write members by name,
 * so the UI code needs no compile-time reference to the text component type. A click scans loaded
 * ground drops and containers for the player's bound weapon. It refuses on duplicates, then
 * transfers the single match or falls back to in-hand recovery or the remembered weapon.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValheimMjolnir.Gameplay; using ValheimMjolnir.Items;
using UnityEngine;
using UnityEngine.Events; using UnityEngine.UI;
/// <summary>
/// Recovery button in Player Inventory HUD.
/// Recovery searches loaded ground items and containers for the player's bound Mjolnir and, if exactly one is
/// found, transfers it to the player through the active registry while keeping its item data.
/// If none is found it recovers the active weapon to hand, or restores the last remembered one.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Update")]
static class StormRecallInventory
{
    /// <summary>
    /// Tries an instance field first, public or not, then a property of the same name. Returns null
    /// for a null object or a missing member. A field holding null also triggers the property
    /// lookup.
    /// </summary>
    static object Read(object o,string n){ if(o==null) return null; object v=o.GetType().GetField(n,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)?.GetValue(o); if(v==null){ var p=o.GetType().GetProperty(n,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public); if(p==null) return null; v=p.GetValue(o); } return v; }
    /// <summary>
    /// Writes only settable properties and swallows any exception, so a type mismatch silently
    /// leaves the value unchanged; fields are never written.
    /// </summary>
    static void SetProp(object o, string n, object v){ try{ var p=o.GetType().GetProperty(n,BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public); if(p!=null && p.CanWrite) p.SetValue(o,v); } catch {} }
    static void SetText(Component c, string v){ SetProp(c,"text",v); }
    /// <summary>
    /// Uses the first of Center or MiddleCenter that the alignment enum defines, so either naming
    /// style gets centred. If neither exists, alignment is left as is.
    /// </summary>
    static void TextAlign(Component c,bool center){ var pr=AccessTools.Property(c.GetType(),"alignment"); if(pr!=null && pr.PropertyType.IsEnum){ foreach(string n in new[]{"Center","MiddleCenter"}) if(Enum.IsDefined(pr.PropertyType,n)){pr.SetValue(c,Enum.Parse(pr.PropertyType,n));break;}} }
    /// <summary>
    /// Shared button state: the built object, the armor component it was built for, and the panel
    /// rect it is placed against. BuildRecall resets all three together.
    /// </summary>
    static GameObject recallPanel; static Component recallArmor; static RectTransform recallAnchor;
    /// <summary>
    /// Hides the button while the inventory is closed. It rebuilds when none exists or the armor
    /// component differs from the one it was built for. The button is repositioned every visible
    /// frame so it follows the anchor's layout.
    /// </summary>
    static void Postfix(InventoryGui __instance){ if(!InventoryGui.IsVisible()){ if(recallPanel!=null) recallPanel.SetActive(false); return; } var armor=Read(__instance,"m_armor") as Component; if(recallPanel==null || armor!=recallArmor) BuildRecall(armor); if(recallPanel!=null){recallPanel.SetActive(true);PositionRecall();} }
    /// <summary>
    /// Walks up from the armor text's parent and stops at the first ancestor wider than 300 or
    /// taller than 260. On each level it returns the first Image with a sprite, on the ancestor or
    /// its other children, that is not named like an icon. The image must be at least 40 high, at
    /// least 40 wide and 80% of the text width, and at most 300 by 260. A 100-wide text therefore
    /// needs an image at least 80 wide.
    /// </summary>
    static Component PanelImage(Component armor){ if(armor==null)return null; RectTransform textRect=armor.transform as RectTransform; for(Transform current=armor.transform.parent;current!=null;current=current.parent){ var panel=current as RectTransform; if(panel==null)break; if(panel.rect.width>300f)break; if(panel.rect.height>260f)break; Component image=(current.GetComponents<Component>().Concat(current.Cast<Transform>().Where(ch=>ch!=armor.transform).SelectMany(ch=>ch.GetComponents<Component>()))).FirstOrDefault(c=>c!=null && c.GetType().Name=="Image" && Read(c,"sprite")!=null && c.transform is RectTransform r && r.rect.width>=Mathf.Max(40f,textRect==null?40f:textRect.rect.width*.8f) && r.rect.height>=40f && r.rect.width<=300f && r.rect.height<=260f && !c.name.ToLowerInvariant().Contains("icon")); if(image!=null)return image; } return null; }
    /// <summary>
    /// Destroys any previous button first, so at most one exists. If no panel image or Button type
    /// is found, state stays null and Postfix retries next frame. The label is the armor text
    /// cloned and inset 3 units. Its font is 58% of the armor font with a floor of 10, or 18 if
    /// unreadable. Setting fontSize as both float and int covers either text component type.
    /// </summary>
    static void BuildRecall(Component armor){ if(recallPanel!=null){recallPanel.SetActive(false);UnityEngine.Object.Destroy(recallPanel);} recallPanel=null;recallArmor=armor;recallAnchor=null; if(armor==null)return; var image=PanelImage(armor); if(image==null)return; var p=image.transform as RectTransform; if(p==null||p.parent==null)return; var buttonType=image.GetType().Assembly.GetType("UnityEngine.UI.Button");if (buttonType == null) return; var go=new GameObject("RebalanceRecall82F",typeof(RectTransform)); recallPanel=go;recallAnchor=p; RectTransform r=(RectTransform)go.transform; r.SetParent(p.parent,false);r.SetAsLastSibling(); r.localScale=p.localScale;r.localRotation=p.localRotation; r.anchorMin=r.anchorMax=p.anchorMin;r.pivot=new Vector2(.5f,.5f); Component background=go.AddComponent(image.GetType()); foreach(string n in new[]{"sprite","type","color","material","pixelsPerUnitMultiplier","fillCenter","preserveAspect"}){var v=Read(image,n);if(v!=null)SetProp(background,n,v);} SetProp(background,"raycastTarget",true); var button=go.AddComponent(buttonType);SetProp(button,"targetGraphic",background); var transition=buttonType.GetProperty("transition");if(transition!=null&&transition.PropertyType.IsEnum)transition.SetValue(button,Enum.Parse(transition.PropertyType,"None"),null); ((UnityEngine.UI.Button)button).onClick.AddListener(Recall); var label=UnityEngine.Object.Instantiate(armor.gameObject,r,false);label.name="RecallLabel";label.SetActive(true); Component text=label.GetComponent(armor.GetType()); var rt=label.transform as RectTransform; if(rt!=null){rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=new Vector2(3,3);rt.offsetMax=new Vector2(-3,-3);rt.localScale=Vector3.one;rt.localRotation=Quaternion.identity;} if(text!=null){SetText(text,"Recall\nLost\nWeapon"); var sizeValue=Read(armor,"fontSize");float size=sizeValue==null?18f:Mathf.Max(10f,Convert.ToSingle(sizeValue)*.58f);SetProp(text,"fontSize",size);SetProp(text,"fontSize",Mathf.RoundToInt(size));SetProp(text,"enableAutoSizing",false);SetProp(text,"resizeTextForBestFit",false);SetProp(text,"raycastTarget",false);TextAlign(text,true);} AddRecallIcons(r,image.GetType()); PositionRecall(); }
    /// <summary>
    /// Silhouettes are cached per source sprite so each is rendered once. ItemSprite returns the
    /// prefab's first non-null icon, or null when the object database, prefab or ItemDrop is
    /// missing.
    /// </summary>
    static readonly Dictionary<Sprite,Sprite> silhouettes=new Dictionary<Sprite,Sprite>(); static Sprite ItemSprite(string prefab){var odb=ObjectDB.instance;if(odb==null)return null;var prefabObject=odb.GetItemPrefab(prefab);if(prefabObject==null)return null;var item=prefabObject.GetComponent<ItemDrop>();return item==null?null:(item.m_itemData.m_shared.m_icons?.FirstOrDefault(s=>s!=null));}
    /// <summary>
    /// Renders the sprite's region scaled so its longer side is 48 pixels, so a 96 by 64 region
    /// gives 48 by 32. It then recolours the pixels. Alpha under 20 becomes transparent. Border
    /// pixels, and those beside a neighbour with alpha under 64, take the light edge colour. The
    /// rest take the dark fill, keeping source alpha. On failure the original sprite is returned
    /// uncached. Nulling output keeps the finished texture from being destroyed in finally.
    /// </summary>
    static Sprite Silhouette(Sprite original){if(original==null)return null;if(silhouettes.TryGetValue(original,out Sprite cached))return cached;RenderTexture render=null;Texture2D output=null;RenderTexture old=RenderTexture.active;try{var rect=original.textureRect;var source=original.texture;float scale=48f/Mathf.Max(rect.width,rect.height);int width=Mathf.Max(1,Mathf.RoundToInt(rect.width*scale)),height=Mathf.Max(1,Mathf.RoundToInt(rect.height*scale));render=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32);Graphics.Blit(source,render,new Vector2(rect.width/source.width,rect.height/source.height),new Vector2(rect.x/source.width,rect.y/source.height));RenderTexture.active=render;output=new Texture2D(width,height,TextureFormat.RGBA32,false);output.ReadPixels(new Rect(0,0,width,height),0,0);output.Apply();var pixels=output.GetPixels32();var result=new Color32[pixels.Length];for(int y=0;y<height;y++)for(int x=0;x<width;x++){int i=y*width+x;byte alpha=pixels[i].a;if(alpha<20){result[i]=new Color32(0,0,0,0);continue;}bool edge=x==0||y==0||x==width-1||y==height-1||pixels[i-1].a<64||pixels[i+1].a<64||pixels[i-width].a<64||pixels[i+width].a<64;result[i]=edge?new Color32(178,185,190,alpha):new Color32(84,92,97,alpha);}output.SetPixels32(result);output.Apply();var sprite=Sprite.Create(output,new Rect(0,0,width,height),new Vector2(.5f,.5f));output=null;silhouettes[original]=sprite;return sprite;}catch(Exception ex){Debug.LogWarning("82H icon silhouette fallback: "+ex.Message);return original;}finally{RenderTexture.active=old;if(render!=null)RenderTexture.ReleaseTemporary(render);if(output!=null)UnityEngine.Object.Destroy(output);}}
    /// <summary>
    /// Places up to two silhouettes: the first at 18% across tilted -20 degrees, the second at 84%
    /// tilted 65 degrees, each 18% wide spanning 39% to 77% of the height. A sprite that fell back
    /// to the original is tinted grey.
    /// </summary>
    static void AddRecallIcons(RectTransform panel,Type imageType){ try{var sprites=new[]{ItemSprite("FIT_Mjolnir"),StormForgeConversion.Icon()};for(int i=0;i<2;i++){var original=sprites[i];if(original==null)continue;var sprite=Silhouette(original);if(sprite==null)continue;var go=new GameObject(i==0?"RecallMjolnirIcon":"RecallStormbreakerIcon",typeof(RectTransform));var r=(RectTransform)go.transform;r.SetParent(panel,false);float x=i==0?.18f:.84f;r.anchorMin=new Vector2(x-.09f,.39f);r.anchorMax=new Vector2(x+.09f,.77f);r.offsetMin=Vector2.zero;r.offsetMax=Vector2.zero;r.localRotation=Quaternion.Euler(0,0,i==0?-20f:65f);var image=go.AddComponent(imageType);SetProp(image,"sprite",sprite);SetProp(image,"preserveAspect",true);SetProp(image,"raycastTarget",false);SetProp(image,"color",sprite==original?new Color(.48f,.51f,.54f,1):Color.white);} }catch(Exception ex){Debug.LogWarning("82H recall icons: "+ex.Message);} }
    /// <summary>
    /// Sizes the button to the anchor's width and 80% of it in height. It is centred half its
    /// height plus 14 units above the anchor's top edge. A 200-wide panel gives a 200 by 160 button
    /// centred 94 units above.
    /// </summary>
    static void PositionRecall(){ if(recallPanel==null||recallAnchor==null)return;var go=recallPanel.transform as RectTransform;var p=recallAnchor;float size=p.rect.width;float height=size*.8f;go.sizeDelta=new Vector2(size,height);go.position=p.TransformPoint(new Vector3(p.rect.center.x,p.rect.yMax+height*.5f+14f,0));}
    /// <summary>
    /// Checks run in order: a reforge trial may consume the click, Thunder Guard blocks it, and an
    /// already held bound weapon stops the scan.
    /// </summary>
    static void Recall(){ Player p=Player.m_localPlayer;if(p==null||p.IsDead())return;try{ if(StormReforgeTrial.Recall(p))return; var inv=p.GetInventory(); if(StormSentry.IsOwner(p)){p.Message(MessageHud.MessageType.Center,"Cancel Thunder Guard before recalling");return;} if(inv.GetAllItems().Any(i=>MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i,p))){p.Message(MessageHud.MessageType.Center,"Weapon already in inventory");return;} var worldItems=UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.InstanceID).Where(d=>d!=null && MjolnirItemIdentity.IsMjolnir(d.m_itemData) && MjolnirItemIdentity.IsBoundTo(d.m_itemData,p)).ToList();
          // Container inventories are read by reflection. Each match keeps its container and
          // inventory so it can be removed later.
          var storedItems=UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.InstanceID).Select(c=>new {Container=c,Inventory=Read(c,"m_inventory") as Inventory}).Where(x=>x.Inventory!=null).SelectMany(x=>x.Inventory.GetAllItems().Where(i=>MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i,p)).Select(i=>new {x.Container,x.Inventory,Item=i})).ToList();
          Debug.LogWarning("Storm recall scan: ground="+worldItems.Count+" storage="+storedItems.Count);
          // Two or more matches refuse the recall, so no copy is picked arbitrarily.
          if(worldItems.Count+storedItems.Count>1){p.Message(MessageHud.MessageType.Center,"Multiple weapons found; recall refused");return;}
          if(worldItems.Count+storedItems.Count==0){ // No new weapon is created.
              // The active weapon is pulled to hand first. Only when that does not return true is
              // the remembered weapon restored. A successful pull plays the flight with no source
              // position.
              if(MjolnirAbilityController.Current?.ForceRecoverToHand()!=true)StormRecallMemory.Restore(p);
              else{var recovered=inv.GetAllItems().FirstOrDefault(i=>MjolnirItemIdentity.IsMjolnir(i) && MjolnirItemIdentity.IsBoundTo(i,p));if(recovered!=null)StormRecallMemory.Fly(p,recovered,null);}
              return;}
          // Exactly one match exists here, so either the drop or the stored item is set. Its
          // network view comes from the drop or the container.
          var worldItem=worldItems.FirstOrDefault();var storedItem=storedItems.FirstOrDefault();var data=worldItem!=null?worldItem.m_itemData:storedItem.Item;var view=worldItem!=null?worldItem.GetComponent<ZNetView>():storedItem.Container.GetComponent<ZNetView>();
          // Without a valid, locally owned view the item is not changed here. Recovery goes to
          // RecoverNonlocal, labelled ground or by container name.
          if(view==null||!view.IsValid()||!view.IsOwner()){StormRecallMemory.RecoverNonlocal(p,data,worldItem!=null?"ground":storedItem.Container.name);return;}
          // The transfer requires a registry with no live flying actor. Otherwise the player is
          // told and nothing changes.
          var registry=MjolnirActiveRegistry.Current;if(registry==null||registry.LiveActor!=null){p.Message(MessageHud.MessageType.Center,"Active flying weapon or registry unavailable");return;}
          // Local owner path: move a copy of the item data into the inventory through the active registry.
          string id=MjolnirItemIdentity.GetId(data); ItemDrop.ItemData transferred=data.Clone(); transferred.m_customData.Remove("com.jalledex.valheimmjolnir.quarantine"); transferred.m_customData["com.jalledex.valheimmjolnir.state"]="Stored";
          // Both registry changes happen before the inventory add: current references are cleared
          // by reflection, and the id leaves the retired set.
          AccessTools.Method(registry.GetType(),"ClearCurrentReferences").Invoke(registry,null); (Read(registry,"retiredIds") as HashSet<string>)?.Remove(id);
          // On a failed add the source item stays where it was.
          if(!inv.AddItem(transferred)){p.Message(MessageHud.MessageType.Center,"Inventory full or transfer refused");return;}
          // The source is removed only after a successful add: ground drops through the network
          // scene, stored items from their container. Its position is captured first for the
          // flight effect.
          Vector3 source=worldItem!=null?worldItem.transform.position:storedItem.Container.transform.position;if(worldItem!=null)ZNetScene.instance.Destroy(worldItem.gameObject);else storedItem.Inventory.RemoveItem(data);
          // The clone is registered under the player's inventory, saved as the remembered weapon,
          // and flown from the source position.
          registry.RegisterInventoryToken(transferred,inv,p,true);StormRecallMemory.Save(p,transferred);StormRecallMemory.Fly(p,transferred,source);Debug.Log("[Stormcaller][RECALL] authoritative transfer id="+id+" quality="+transferred.m_quality+" durability="+transferred.m_durability);p.Message(MessageHud.MessageType.Center,"Weapon recalled");
          }catch(Exception e){Debug.LogWarning("Storm recall: "+e);p.Message(MessageHud.MessageType.Center,"Recall failed: "+e.Message);}
    }
}
