/*
 * Mirrors one player's hammer visuals to every other player over a single routed RPC whose packet
 * is a kind number plus three vectors. Local-player hooks (Tick, Late, SendWeapon, SendPose and
 * the effect helpers) encode state into kinds and Send them at throttled rates. OnRoute checks
 * each packet, and Receive finds the sending player, filters by distance and rate, then either
 * fires a one-shot effect or stores per-sender state in dictionaries keyed by sender id. Late
 * applies that stored state each time it runs, and Tick expires entries whose sender went quiet,
 * restoring any transforms or renderers they had changed.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using System.Text.RegularExpressions;
using HarmonyLib;using UnityEngine;using ValheimMjolnir.Configuration;using ValheimMjolnir.Items;using ValheimMjolnir.Gameplay;using ValheimMjolnir.Presentation;
internal static class StormMultiplayerVisual{
/// <summary>
/// Named kinds for Send: 64 and 65 carry the spin and wind loop levels that Receive hands to
/// StormMotionAudio.RemoteLoop.
/// </summary>
internal static class Type{internal const int Spin=64,Wind=65;}
private const string Rpc="FITVisual42M";
/// <summary>
/// Set only while Receive runs; while it is true Send drops every call, so effect helpers invoked
/// by a received packet cannot re-broadcast it.
/// </summary>
internal static bool Receiving;
/// <summary>
/// Unscaled-time deadlines that throttle the back-stow, thrown/spin, pose and held-weapon sends;
/// zero means send on the next call.
/// </summary>
static float nextStow,nextMotion,nextPose,nextWeapon;
static bool sendingFlight;
/// <summary>
/// Held-weapon poses per sender; an entry lives until a stop packet, a flight/held switch, a spin,
/// or half a second without updates.
/// </summary>
static readonly Dictionary<long,WeaponFrame> weaponFrames=new();
/// <summary>
/// position and rotation are relative to the remote right hand; original* hold the model's own
/// local pose to restore, and last* what Late last wrote, so a later change made by the game can be
/// told apart from ours.
/// </summary>
sealed class WeaponFrame{internal Player player;internal Vector3 position;internal Quaternion rotation;internal float seen;internal bool flight;internal Transform appliedModel;
	internal Quaternion originalRotation,lastRotation;internal Vector3 originalPosition,lastPosition;}
/// <summary>
/// The order fixes the wire index: a pose packet's kind is 40 plus the position in this array, so
/// sender and receiver must agree; 15 bones give kinds 40 to 54.
/// </summary>
static readonly HumanBodyBones[] poseBones={HumanBodyBones.Hips,HumanBodyBones.Spine,HumanBodyBones.Chest,HumanBodyBones.RightShoulder,HumanBodyBones.RightUpperArm,HumanBodyBones.RightLowerArm,HumanBodyBones.RightHand,
	HumanBodyBones.LeftShoulder,HumanBodyBones.LeftUpperArm,HumanBodyBones.LeftLowerArm,HumanBodyBones.LeftHand,HumanBodyBones.LeftUpperLeg,HumanBodyBones.RightUpperLeg,HumanBodyBones.LeftLowerLeg,HumanBodyBones.RightLowerLeg};
/// <summary>
/// Per sender and bone index, the last received local rotation and when it arrived; Late applies it
/// only while fresh.
/// </summary>
static readonly Dictionary<long,Dictionary<int,BoneFrame>> poses=new();sealed class BoneFrame{internal Transform bone;internal Quaternion target;internal float seen;}
/// <summary>
/// Thrown-model proxies per sender, split over these dictionaries: target position and rotation,
/// the proxy object, last update time and the quality it was built from.
/// </summary>
static readonly Dictionary<long,Vector3> actorTargets=new();
static readonly Dictionary<long,Quaternion> actorRotations=new();
static readonly Dictionary<long,GameObject> actors=new();
static readonly Dictionary<long,float> actorSeen=new();
static readonly Dictionary<long,int> actorQuality=new();
static readonly Dictionary<long,RemoteSpin> spins=new();
/// <summary>
/// t is the remote hand model, original and pos its local pose to restore, grip the point kept on
/// the hand; phase and speed together with seen drive the extrapolated angle.
/// </summary>
sealed class RemoteSpin{internal Transform t;internal Quaternion original;internal Vector3 pos;internal float seen;internal Player player;internal Vector3 target;internal Quaternion targetRotation;internal float phase,speed;internal Vector3 grip;}
/// <summary>
/// The position in this array is the wire index: kind 70+i for normal effects and 100+i for boss
/// visuals, so the order must match on every client.
/// </summary>
static readonly string[] nativeFx={"fx_Lightning","vfx_HitSparks","sfx_eikthyr_attack","fx_lightningweapon_hit","fx_chainlightning_hit","fx_chainlightning_spread","fx_eikthyr_forwardshockwave","fx_eikthyr_stomp","vfx_gdking_stomp","fx_Bonemass_aoe_start","fx_QueenPierceGround","fx_dragon_land","fx_Queen_BurrowUp",
	"fx_GP_Activation","fx_GP_Player","vfx_WoodHit","sfx_wood_hit","vfx_RockHit","sfx_rock_hit","vfx_MetalHit","sfx_metal_blocked"};
/// <summary>
/// vanillaSounds map to kinds 130+i and legacySounds to 150+i (150 to 161); kinds 135 to 148 are
/// sound cue numbers instead.
/// </summary>
static readonly string[] vanillaSounds={"sfx_weapons_lightning_impact","sfx_thunder"};
static readonly string[] legacySounds={"thunder03","Amb_MistlandsThunder_01","obliterator lightning 02","weaponsstaffthunderbloodcast01","weaponsstaffthunderbloodcast02","weaponsstaffthunderbloodcast03","weaponsstaffthunderbloodcast04",
	"player weapons lightning staff shot 1","player weapons lightning staff shot 2","player weapons lightning staff shot 3","player weapons lightning staff shot 4","player weapons lightning staff shot 5"};
/// <summary>
/// Kinds already logged, so each cosmetic kind is logged only on its first receipt.
/// </summary>
static readonly HashSet<int> receivedKinds=new();
/// <summary>
/// x holds the start of a sender's one-second window, y the number of effects accepted in it.
/// </summary>
static readonly Dictionary<long,Vector2> effectBudget=new();
static bool AllowEffect(long sender){
	float now=Time.unscaledTime;
	// A window opens when none exists or the current one is a second old; a window opened at 10.0
	// is reset by a packet at 11.0.
	if(!effectBudget.TryGetValue(sender,out Vector2 budget)||now-budget.x>=1f)budget=new Vector2(now,0);
	// At most 100 effects per sender per window; the 101st within the second is refused and not
	// counted.
	if(budget.y>=100)return false;budget.y++;effectBudget[sender]=budget;return true;
}
/// <summary>
/// Names outside the list are not sent. Scale, min and max ride in extra; the receiver reads scale
/// only for boss visuals.
/// </summary>
internal static void NativeFx(string name,Vector3 pos,Quaternion rotation,float scale,float min,float max,bool boss){int i=Array.IndexOf(nativeFx,name);if(i>=0)Send((boss?100:70)+i,pos,rotation.eulerAngles,new Vector3(scale,min,max));}
/// <summary>
/// b carries volume and pitch; names outside the list are not sent.
/// </summary>
internal static void VanillaSound(string name,Vector3 pos,float volume,float pitch){int i=Array.IndexOf(vanillaSounds,name);if(i>=0)Send(130+i,pos,new Vector3(volume,pitch,0));}
/// <summary>
/// b carries volume and delay; names outside the list are not sent.
/// </summary>
internal static void LegacySound(string name,Vector3 pos,float volume,float delay){int i=Array.IndexOf(legacySounds,name);if(i>=0)Send(150+i,pos,new Vector3(volume,delay,0));}
static readonly Dictionary<long,GameObject> beams=new();
static readonly Dictionary<long,GameObject> backs=new();
static readonly Dictionary<long,float> seen=new();
static readonly Dictionary<long,int> qualities=new();
static readonly Dictionary<long,Player> backPlayers=new();
static readonly Dictionary<long,float> backScaleY=new();
/// <summary>
/// The native back renderers this code disabled for each sender, kept so exactly those get
/// re-enabled later.
/// </summary>
static readonly Dictionary<long,HashSet<Renderer>> suppressedBacks=new();
/// <summary>
/// The ZRoutedRpc instance the handler is registered on; while null, Send sends nothing.
/// </summary>
static ZRoutedRpc routed;
/// <summary>
/// Qualities below 7 use the plain hammer mesh, 7 and above the StormVisual78D object; only active
/// children are searched, so a hidden model gives null.
/// </summary>
static Transform SentryModel(Transform root,int quality){if(!root)return null;return quality<7?root.GetComponentsInChildren<MeshFilter>(false).FirstOrDefault(m=>m.sharedMesh&&m.sharedMesh.name=="Jalledex_Mjolnir_Mesh")?.transform:
	root.GetComponentsInChildren<Transform>(false).FirstOrDefault(t=>t.name=="StormVisual78D");}
/// <summary>
/// Registers once per instance; a new ZRoutedRpc no longer equals routed and is registered again.
/// </summary>
static void EnsureRoute(){ZRoutedRpc current=ZRoutedRpc.instance;if(current==null||current==routed)return;current.Register<ZPackage>(Rpc,OnRoute);routed=current;Debug.Log("[FIT][VISUAL] routed registered");}
/// <summary>
/// Packets whose length differs from the int and three vectors that Send writes are dropped unread;
/// exceptions are logged instead of propagating into the RPC dispatch.
/// </summary>
static void OnRoute(long sender,ZPackage pkg){try{if(pkg==null||pkg.GetArray().Length!=40)return;Receive(sender,pkg.ReadInt(),pkg.ReadVector3(),pkg.ReadVector3(),pkg.ReadVector3());}catch(Exception e){Debug.LogWarning("[FIT][VISUAL] packet: "+e.Message);}}
static ZNetView View(Player p)=>p?p.GetComponent<ZNetView>():null;
/// <summary>
/// Rejects NaN and infinity in any component, since these values go straight into transforms,
/// distances and clamps.
/// </summary>
static bool Finite(Vector3 v)=>!float.IsNaN(v.x)&&!float.IsInfinity(v.x)&&!float.IsNaN(v.y)&&!float.IsInfinity(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.z);
/// <summary>
/// Sends nothing while a received packet is being handled or before a local player exists.
/// </summary>
internal static void Send(int kind,Vector3 a,Vector3 b,Vector3 extra=default){if(Receiving||Player.m_localPlayer==null)return;
try{EnsureRoute();if(routed==null)return;ZPackage p=new ZPackage();p.Write(kind);p.Write(a);p.Write(b);p.Write(extra);
	// Send failures are logged and swallowed, so a visual send cannot break the gameplay code that
	// called it.
	routed.InvokeRoutedRPC(0,Rpc,new object[]{p});
}catch(Exception e){Debug.LogWarning("[FIT][VISUAL] send: "+e.Message);}}
/// <summary>
/// Registration is per RPC instance, not per player; this only makes sure the handler exists.
/// </summary>
internal static void Register(Player p){EnsureRoute();}
/// <summary>
/// The sender is matched to a remote Player whose ZDO owner equals the routed sender id; the local
/// player is excluded, so a packet coming back to its own sender does nothing.
/// </summary>
static void Receive(long sender,int kind,Vector3 a,Vector3 b,Vector3 extra){var local=Player.m_localPlayer;if(!local||!Finite(a)||!Finite(b)||!Finite(extra))return;var p=Character.GetAllCharacters().OfType<Player>().FirstOrDefault(x=>x!=local&&View(x)&&View(x).IsValid()&&View(x).GetZDO().GetOwner()==sender);
if(!p)return;
// Drops packets from players more than 160 m away, except kinds 1 (bolt) and 4 (landing beam).
if(kind!=1&&kind!=4&&Vector3.Distance(p.transform.position,local.transform.position)>160f)return;
// For most kinds a is a world point that must be within 200 m; kind 9 carries a player-local
// offset and kinds 40 to 55 carry bone angles or nothing, so they skip this test.
if(kind!=9&&!(kind>=40&&kind<56)&&Vector3.Distance(a,local.transform.position)>200f)return;
try{
		// Receiving is set inside try so the finally clears it even on the early return below.
		Receiving=true;var configuration=StormSpecialFeedback.Config;
		// Kinds 60 to 199 are cosmetic: they count against the sender's rate budget and need the
		// config loaded.
		if(kind>=60&&kind<200){
			if(!AllowEffect(sender)||configuration==null)return;
		}
		if(kind>=60&&kind<200&&receivedKinds.Add(kind))Debug.Log("[FIT][VISUAL 4.2M] received cosmetic kind="+kind+" from="+sender);
		// Each kind range reads its vectors differently and clamps every magnitude before use;
		// effects tied to the sender's body also need a within 8 or 12 of that player. Native
		// effects take Euler angles in b and scale/min/max in extra, skipping sfx_ names when
		// power audio is off; kind 1 needs bolt endpoints within 180 of each other.
		if(kind==60)MjolnirLighting.Flash(a,Mathf.Clamp(b.x,0,8),Mathf.Clamp(b.y,.05f,5),configuration,Mathf.Clamp(Mathf.RoundToInt(b.z),1,12));
		else if(kind==61&&Vector3.Distance(a,p.transform.position)<8){Transform anchor=StormSpecialFeedback.Anchor(p);if(anchor)StormSpecialFeedback.StaticArcs(anchor,Mathf.Clamp01(b.x),Mathf.Clamp(b.y,.1f,2));}
		else if(kind==62&&Vector3.Distance(a,p.transform.position)<8){Transform anchor=StormSpecialFeedback.Anchor(p);if(anchor)StormSpecialFeedback.RemoteSlamCharge(sender,anchor,configuration,Mathf.Clamp01(b.x));}
		else if(kind==63)StormThunderLegacy.RemoteSlamSound(a,configuration);
		else if((kind==Type.Spin||kind==Type.Wind)&&Vector3.Distance(a,p.transform.position)<12)StormMotionAudio.RemoteLoop(sender,p,kind==Type.Spin,b.x,configuration);
		else if(kind==66&&Vector3.Distance(a,p.transform.position)<12)StormThunderLegacy.RemoteRumble(sender,p,b.x,configuration);
		else if(kind>=70&&kind<70+nativeFx.Length){string name=nativeFx[kind-70];if(configuration.EnablePowerAudio.Value||!name.StartsWith("sfx_"))MjolnirEffects.TryCreateVanillaEffect(name,a,Quaternion.Euler(b),Mathf.Clamp(extra.y,.1f,14),Mathf.Clamp(extra.z,.1f,14));}
		else if(kind>=100&&kind<100+nativeFx.Length)MjolnirEffects.TryCreateBossVisual(nativeFx[kind-100],a,Quaternion.Euler(b),configuration,Mathf.Clamp(extra.x,.08f,3),Mathf.Clamp(extra.y,.1f,14),Mathf.Clamp(extra.z,.1f,14));
		else if(kind>=130&&kind<130+vanillaSounds.Length){if(configuration.EnablePowerAudio.Value)MjolnirEffects.PlayVanillaSound(vanillaSounds[kind-130],a,Mathf.Clamp01(b.x)*Mathf.Clamp01(configuration.PowerAudioVolume.Value),Mathf.Clamp(b.y,.25f,2));}
		else if(kind>=135&&kind<149)MjolnirAudio.Play((ValheimMjolnir.Core.Gameplay.MjolnirSoundCue)(kind-135),a,configuration,Mathf.Clamp(b.x,0,5),Mathf.Clamp(b.y,0,2));
		else if(kind>=150&&kind<150+legacySounds.Length)StormThunderLegacy.RemoteSound(legacySounds[kind-150],a,Mathf.Clamp01(b.x),Mathf.Clamp(b.y,0,2),configuration);
		else if(kind==1&&Vector3.Distance(a,b)<180&&StormSpecialFeedback.Config!=null)MjolnirEffects.FitRemoteBolt(a,b,StormSpecialFeedback.Config,Mathf.Clamp(extra.x,.05f,8),Mathf.Clamp(extra.y,.05f,10),Mathf.Clamp(extra.z,.05f,8));
		else if(kind>=2&&kind<=5){
			// Kinds 2, 3 and 5 replace the sender's persistent beam by destroying the old one
			// first, so each sender holds at most one; kind 5 only clears it.
			if(kind==2||kind==3||kind==5){if(beams.TryGetValue(sender,out GameObject old)&&old)UnityEngine.Object.Destroy(old);beams.Remove(sender);}
			// Only kind 2's beam is stored in beams, until the next 2, 3 or 5; beams from kinds 3
			// and 4 are not tracked here.
			if(kind==2){beams[sender]=StormBifrost.RemoteBeam(a,5.2f,true);StormMotionAudio.Bifrost(a,true);}
			if(kind==3||kind==4){StormBifrost.RemoteBeam(a,kind==3?4:5,false);StormBifrost.RemoteMark(a);StormMotionAudio.Bifrost(a,false);}
		}else if(kind==7&&StormSpecialFeedback.Config!=null)MjolnirEffects.CreateImpactShockwave(a,Mathf.Clamp(b.x,.1f,40),StormSpecialFeedback.Config,Mathf.Clamp(b.y,.1f,3));
		else if(kind==8&&StormSpecialFeedback.Config!=null)MjolnirEffects.CreateSlamRing(a,extra.sqrMagnitude>.001f?extra.normalized:Vector3.up,Mathf.Clamp(b.x,.1f,40),StormSpecialFeedback.Config);
		else if(kind>=20&&kind<=28)Actor(sender,kind-20,a,b);
		else if(kind>=40&&kind<55)Pose(sender,p,kind-40,a);
		else if(kind==55){poses.Remove(sender);}
		else if(kind==9)Spin(sender,p,a,b,extra);
		else if(kind==10)StopSpin(sender);
		else if(kind==6&&Vector3.Distance(a,p.transform.position)<8)Back(sender,p,Mathf.Clamp(Mathf.RoundToInt(b.x),0,8));
		else if(kind==200&&Vector3.Distance(a,p.transform.position)<12)GrootRemoteVisual.Shield(sender,p,b.x);
		else if(kind==201&&Vector3.Distance(a,p.transform.position)<12&&AllowEffect(sender))GrootPowers.HealingAura(p);
		else if(kind>=202&&kind<=204&&AllowEffect(sender))GrootRemoteVisual.ReceiveShot(sender,kind,a,b,extra);
		else if((kind==205||kind==207)&&Vector3.Distance(a,p.transform.position)<8&&extra.sqrMagnitude<64){
			// Kind 207 is the flight pose and 205 the held pose; extra is the model's hand-local
			// offset, kept under 8 units by the check above.
			bool flight=kind==207;
			// Switching between flight and held restores the model and starts a fresh frame,
			// because the two modes pose different transforms.
			if(!weaponFrames.TryGetValue(sender,out WeaponFrame frame)||frame.flight!=flight){
				StopWeapon(sender);frame=new WeaponFrame{flight=flight};weaponFrames[sender]=frame;
				if(flight)Debug.Log("[FIT][FLIGHT VISUAL] received held-weapon pose player="+p.GetPlayerID());
			}
			// Only the target is stored; Late applies it and Tick drops it after 0.5 s without
			// updates.
			frame.player=p;frame.position=extra;frame.rotation=Quaternion.Euler(b);frame.seen=Time.unscaledTime;
		}
		else if(kind==206)StopWeapon(sender);
	}catch(Exception e){Debug.LogWarning("[FIT][VISUAL] receive: "+e.Message);}finally{Receiving=false;}
}
/// <summary>
/// Finds the hammer model in a player's right hand, preferring StormVisual78D and falling back to
/// the plain hammer mesh; returns null when neither is there.
/// </summary>
static Transform HandVisual(Player p){VisEquipment equipment=p.GetComponent<VisEquipment>();var hand=equipment==null?null:equipment.m_rightHand;if(!hand)return null;
	// sentryGhost holds when a sentry root exists and the local live actor uses the token of a
	// FIT_Stormcaller in this player's inventory.
	MjolnirWorldActor live=MjolnirActiveRegistry.Current?.LiveActor;bool sentryGhost=StormSentry.NetworkRoot&&live&&p.GetInventory().GetAllItems().Any(i=>i.m_shared.m_name=="FIT_Stormcaller"&&live.UsesToken(i));
	// In this case, and when the hand belongs to the network sentry below, the matching mesh
	// renderers are disabled and null is returned, so no pose is applied to them.
	if(sentryGhost){
		Transform root=SentryModel(StormSentry.NetworkRoot,StormSentry.NetworkQuality)??StormSentry.NetworkRoot;
		foreach(var renderer in root.GetComponentsInChildren<MeshRenderer>(true))renderer.enabled=false;return null;
	}
	if(StormSentry.IsNetworkHand(p,hand)){foreach(var renderer in hand.GetComponentsInChildren<MeshRenderer>(true))renderer.enabled=false;return null;}
	var known=hand.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="StormVisual78D");
	Transform model=known??hand.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(m=>m.sharedMesh&&m.sharedMesh.name=="Jalledex_Mjolnir_Mesh")?.transform;
	return model;}
/// <summary>
/// The model is put back only if it still holds the pose last written, within 0.1 degrees and 0.001
/// units; if the game changed it since, that change stays.
/// </summary>
static void RestoreWeapon(WeaponFrame frame){Transform model=frame.appliedModel;if(model){
	if(Quaternion.Angle(model.localRotation,frame.lastRotation)<.1f)model.localRotation=frame.originalRotation;
	if((model.localPosition-frame.lastPosition).sqrMagnitude<.000001f)model.localPosition=frame.originalPosition;
}frame.appliedModel=null;}
/// <summary>
/// WithDictionary runs the action only when the id is present, so stopping an unknown sender does
/// nothing.
/// </summary>
static void StopWeapon(long id)=>WithDictionary(weaponFrames,id,frame=>{RestoreWeapon(frame);weaponFrames.Remove(id);});
static Transform HandAnchor(Player p){var equipment=p==null?null:p.GetComponent<VisEquipment>();return equipment==null?null:equipment.m_rightHand;}
/// <summary>
/// Flight mode poses the first active direct child of the hand that holds a hammer effect anchor,
/// not the named model.
/// </summary>
static Transform FlightHandRoot(Transform hand){
	if(!hand)return null;
	for(int i=0;i<hand.childCount;i++){Transform child=hand.GetChild(i);if(child.gameObject.activeInHierarchy&&MjolnirEffects.FindHammerEffectAnchor(child.gameObject))return child;}
	return null;
}
static void WithDictionary<T>(Dictionary<long,T> values,long id,Action<T> action){if(values.TryGetValue(id,out T value))action(value);}
/// <summary>
/// Runs only for the local player. Poses are sent relative to the right hand, so each receiver can
/// rebuild them on its own copy of that hand.
/// </summary>
internal static void SendWeapon(Player p,bool slam,bool otherPose,Transform flightModel){
	if(p!=Player.m_localPlayer)return;
	Transform hand=HandAnchor(p);
	// Flight needs the given model parented directly to the hand, a living player not in a charge
	// spin, and a Mjolnir in the right hand.
	bool flight=flightModel&&hand&&flightModel.parent==hand&&!p.IsDead()&&!StormChargeSpin.Active&&MjolnirItemIdentity.IsMjolnir(p.RightItem);
	// A change of mode clears the deadline, so the first packet of the new mode goes out at once.
	if(flight!=sendingFlight){sendingFlight=flight;nextWeapon=0;Debug.Log("[FIT][FLIGHT VISUAL] owner "+(flight?"start":"end")+" player="+p.GetPlayerID());}
	if(Time.unscaledTime<nextWeapon)return;
	// Slams and flight send every 0.05 s (20 per second), other poses every 0.15 s.
	nextWeapon=Time.unscaledTime+((slam||flight)?.05f:.15f);
	if(flight){
		// a is the player position used for the receiver's range checks, b the model rotation
		// relative to the hand, extra its hand-local offset.
		Send(207,p.transform.position,(Quaternion.Inverse(hand.rotation)*flightModel.rotation).eulerAngles,hand.InverseTransformPoint(flightModel.position));
		return;
	}
	// Any state that should not be mirrored sends 206, which makes receivers restore the model and
	// drop the frame.
	if(StormChargeSpin.Active||(!slam&&otherPose)||p.IsDead()||!StormRecallMemory.IsStormbreaker(p.RightItem)){Send(206,p.transform.position,Vector3.zero);return;}
	Transform model=HandVisual(p);
	if(!model||!hand||model.name!="StormVisual78D"){Send(206,p.transform.position,Vector3.zero);return;}
	Send(205,p.transform.position,(Quaternion.Inverse(hand.rotation)*model.rotation).eulerAngles,hand.InverseTransformPoint(model.position));
}
/// <summary>
/// Restores the hand model's local rotation and position before dropping the spin.
/// </summary>
static void StopSpin(long id)=>WithDictionary(spins,id,s=>{if(s.t){s.t.localRotation=s.original;s.t.localPosition=s.pos;}spins.Remove(id);});
static void Spin(long id,Player p,Vector3 pos,Vector3 euler,Vector3 extra){
	// A spin owns the hand model, so any held-weapon pose for this sender is restored and removed
	// first.
	if(weaponFrames.ContainsKey(id))StopWeapon(id);
	Transform hand=HandVisual(p);if(!hand)return;
	// A new state is made when none exists or the hand model changed; the old model is restored
	// first and the current local pose captured for the later restore.
	if(!spins.TryGetValue(id,out RemoteSpin spin)||spin.t!=hand){StopSpin(id);spin=new RemoteSpin{t=hand,original=hand.localRotation,pos=hand.localPosition,
		grip=StormChargeSpin.GripFor(hand)};spins[id]=spin;}
	// seen marks the moment phase was valid; Late advances the angle from it.
	spin.seen=Time.unscaledTime;spin.player=p;spin.target=pos;spin.targetRotation=Quaternion.Euler(euler);spin.phase=extra.x;spin.speed=extra.y;
}
/// <summary>
/// q comes from kind 20+q; 0 means the sender has nothing thrown.
/// </summary>
static void Actor(long id,int q,Vector3 pos,Vector3 euler){actors.TryGetValue(id,out GameObject a);actorQuality.TryGetValue(id,out int quality);
	// A zero or a different quality tears down the proxy and all its entries, so a new one is
	// built from the matching prefab.
	if(q==0||quality!=q){if(a)UnityEngine.Object.Destroy(a);actors.Remove(id);actorQuality.Remove(id);actorSeen.Remove(id);actorTargets.Remove(id);actorRotations.Remove(id);a=null;}
	if(q==0)return;
	// Qualities 7 and up copy StormVisual78D from FIT_Stormcaller, lower ones the plain mesh from
	// FIT_Mjolnir; a missing prefab or mesh builds nothing.
	if(!a){GameObject prefab=ObjectDB.instance?.GetItemPrefab(q>=7?"FIT_Stormcaller":"FIT_Mjolnir");if(!prefab)return;
		Transform mesh=q>=7?prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="StormVisual78D"):
		prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f=>f.sharedMesh&&f.sharedMesh.name=="Jalledex_Mjolnir_Mesh")?.transform;if(!mesh)return;
		// The proxy is made of bare MeshFilter/MeshRenderer copies laid out relative to the source
		// root; the first update snaps it into place, later ones only set targets that Late moves
		// toward.
		a=new GameObject("FITRemoteThrown");foreach(MeshFilter filter in mesh.GetComponentsInChildren<MeshFilter>(true)){MeshRenderer renderer=filter.GetComponent<MeshRenderer>();if(!filter.sharedMesh||!renderer)continue;GameObject piece=new GameObject(filter.name);piece.transform.SetParent(a.transform,false);piece.transform.localPosition=mesh.InverseTransformPoint(filter.transform.position);piece.transform.localRotation=Quaternion.Inverse(mesh.rotation)*filter.transform.rotation;piece.transform.localScale=filter.transform.lossyScale;piece.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;piece.AddComponent<MeshRenderer>().sharedMaterials=renderer.sharedMaterials;}actors[id]=a;actorQuality[id]=q;a.transform.position=pos;a.transform.rotation=Quaternion.Euler(euler);}actorTargets[id]=pos;actorRotations[id]=Quaternion.Euler(euler);actorSeen[id]=Time.unscaledTime;}
/// <summary>
/// Back items hang from VisEquipment's private m_backTwohandedMelee, read by reflection; when that
/// is null the chest bone of a humanoid animator is used, and chest is returned either way for
/// placement.
/// </summary>
static Transform BackParent(Player p,out Transform chest){VisEquipment eq=p.GetComponent<VisEquipment>();Animator animator=p.GetComponentInChildren<Animator>();chest=animator!=null&&animator.isHuman?animator.GetBoneTransform(HumanBodyBones.Chest):null;Transform parent=eq==null?null:AccessTools.Field(typeof(VisEquipment),"m_backTwohandedMelee")?.GetValue(eq) as Transform;return parent??chest;}
static void RestoreBackRenderers(long id){if(suppressedBacks.TryGetValue(id,out var renderers)){foreach(var renderer in renderers)if(renderer)renderer.enabled=true;suppressedBacks.Remove(id);}}
/// <summary>
/// Hides every StormVisual78D renderer on the player outside the right hand and outside the clone,
/// so only the synced copy shows on the back.
/// </summary>
static void SuppressNativeBack(long id,Player p,GameObject clone){VisEquipment equipment=p.GetComponent<VisEquipment>();Transform rightHand=equipment==null?null:equipment.m_rightHand;if(!suppressedBacks.TryGetValue(id,out var suppressed)){suppressed=new HashSet<Renderer>();suppressedBacks[id]=suppressed;}HashSet<Renderer> visible=new HashSet<Renderer>();foreach(Transform t in p.GetComponentsInChildren<Transform>(true)){
	if(t.name!="StormVisual78D")continue;if(rightHand!=null&&t.IsChildOf(rightHand))continue;if(clone!=null&&t.IsChildOf(clone.transform))continue;
	foreach(MeshRenderer renderer in t.GetComponentsInChildren<MeshRenderer>(true))visible.Add(renderer);
}
// Renderers no longer in the visible set are re-enabled and forgotten.
foreach(Renderer renderer in suppressed.ToArray()){if(renderer==null||!visible.Contains(renderer)){if(renderer!=null)renderer.enabled=true;suppressed.Remove(renderer);}}
// Renderers that are already disabled are not taken over, so a later restore never shows something
// the game hid itself.
foreach(Renderer renderer in visible){if(renderer==null||!renderer.enabled)continue;suppressed.Add(renderer);renderer.enabled=false;}}
/// <summary>
/// SetActive(false) hides the copy at once, because Destroy only takes effect at the end of the
/// frame.
/// </summary>
static void ClearBack(long id){if(backs.TryGetValue(id,out GameObject old)&&old){old.SetActive(false);UnityEngine.Object.Destroy(old);}backs.Remove(id);qualities.Remove(id);backPlayers.Remove(id);backScaleY.Remove(id);RestoreBackRenderers(id);}
/// <summary>
/// Only qualities 7 and above are shown on the back; 1 to 6, or a dead player, count as 0. seen is
/// updated even then, so the 2 s stale check treats the sender as present.
/// </summary>
static void Back(long sender,Player p,int q){if(q>0&&q<7)q=0;if(p.IsDead())q=0;seen[sender]=Time.unscaledTime;
	backs.TryGetValue(sender,out GameObject a);qualities.TryGetValue(sender,out int oldQuality);
	// A new quality or 0 clears the copy; a different Player object for the same sender also
	// forces a rebuild.
	if(q==0||q!=oldQuality){ClearBack(sender);a=null;}if(q==0)return;
	if(a&&backPlayers.TryGetValue(sender,out Player oldPlayer)&&oldPlayer!=p){ClearBack(sender);a=null;}
	Transform parent=BackParent(p,out Transform chest);if(!parent)return;
	if(!a){GameObject prefab=ObjectDB.instance?.GetItemPrefab("FIT_Stormcaller");
		Transform source=prefab==null?null:prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="StormVisual78D");
		if(!source)return;a=StormBackPlacement.CreateCopy(source,parent,"FITRemoteBack");backs[sender]=a;qualities[sender]=q;backPlayers[sender]=p;backScaleY[sender]=source.lossyScale.y;StormCrownVisual.Apply(a.transform,q);Debug.Log("[FIT][STORM BACK] remote player="+p.GetPlayerID()+" quality="+q+" parent="+parent.name+" shared placement");}
	SuppressNativeBack(sender,p,a);
	// Placement uses the source's world Y scale recorded when the copy was created.
	StormBackPlacement.Place(p,a.transform,chest,parent,backScaleY[sender]);}
/// <summary>
/// The packet is ignored when the remote model has no humanoid animator or lacks this bone.
/// </summary>
static void Pose(long id,Player p,int index,Vector3 euler){var animator=p.GetComponentInChildren<Animator>();if(!animator||!animator.isHuman)return;var bone=animator.GetBoneTransform(poseBones[index]);if(!bone)return;
	if(!poses.TryGetValue(id,out var values)){values=new Dictionary<int,BoneFrame>();poses[id]=values;}
	values[index]=new BoneFrame{bone=bone,target=Quaternion.Euler(euler),seen=Time.unscaledTime};}
/// <summary>
/// Runs only for the local player. t is a frame-rate-independent blend factor: at 60 fps,
/// 1-exp(-25/60) is about 0.34 of the remaining gap per frame.
/// </summary>
internal static void Late(Player p){if(p!=Player.m_localPlayer)return;float t=1-Mathf.Exp(-25*Time.unscaledDeltaTime);
	// Back copies are dropped when their player, copy or recorded scale is gone or the player
	// died; otherwise they are re-placed and native renderers suppressed again each frame.
	foreach(var pair in backPlayers.ToArray()){Player player=pair.Value;if(!player||player.IsDead()||!backs.TryGetValue(pair.Key,out GameObject clone)||!clone||!backScaleY.TryGetValue(pair.Key,out float scaleY)){ClearBack(pair.Key);continue;}
		Transform parent=BackParent(player,out Transform chest);if(!parent)continue;SuppressNativeBack(pair.Key,player,clone);StormBackPlacement.Place(player,clone.transform,chest,parent,scaleY);}
foreach(var pair in actors){GameObject o=pair.Value;if(!o||!actorTargets.TryGetValue(pair.Key,out Vector3 target))continue;
	// A proxy more than 12 units from its target snaps there instead of sliding.
	o.transform.position=Vector3.Distance(o.transform.position,target)>12?target:Vector3.Lerp(o.transform.position,target,t);
	o.transform.rotation=Quaternion.Slerp(o.transform.rotation,actorRotations[pair.Key],t);}
// Bone rotations older than 0.35 s are left to the animator.
foreach(var dict in poses.Values)foreach(BoneFrame b in dict.Values)if(b.bone&&Time.unscaledTime-b.seen<.35f)b.bone.localRotation=b.target;
// Frames are skipped while stale or while the sender has a spin; Tick removes them after 0.5 s.
foreach(var pair in weaponFrames){WeaponFrame frame=pair.Value;if(!frame.player||Time.unscaledTime-frame.seen>.35f||spins.ContainsKey(pair.Key))continue;
	// If the model cannot be found, or a held pose's model is not StormVisual78D, the previous one
	// is restored and nothing is applied this frame.
	Transform hand=HandAnchor(frame.player);Transform model=frame.flight?FlightHandRoot(hand):HandVisual(frame.player);if(!model||!hand||!frame.flight&&model.name!="StormVisual78D"){RestoreWeapon(frame);continue;}
	// When the model changed, the old one is restored and the new one's local pose recorded for
	// the later restore.
	if(frame.appliedModel!=model){
		RestoreWeapon(frame);frame.appliedModel=model;frame.originalRotation=model.localRotation;frame.originalPosition=model.localPosition;
		if(frame.flight)Debug.Log("[FIT][FLIGHT VISUAL] applied remote root="+model.name+" player="+frame.player.GetPlayerID());
	}else{
		// A local pose different from the one last written means the game moved the model, so it
		// becomes the new restore pose.
		if(Quaternion.Angle(model.localRotation,frame.lastRotation)>.1f)frame.originalRotation=model.localRotation;
		if((model.localPosition-frame.lastPosition).sqrMagnitude>.000001f)frame.originalPosition=model.localPosition;
	}
	// Reverses the sender's encoding: hand rotation times the relative rotation, and the
	// hand-local offset back to world space.
	model.rotation=hand.rotation*frame.rotation;model.position=hand.TransformPoint(frame.position);
	frame.lastRotation=model.localRotation;frame.lastPosition=model.localPosition;}
// Spins whose player, model or parent is missing are skipped.
foreach(RemoteSpin spin in spins.Values){if(!spin.player||!spin.t||!spin.t.parent)continue;
	const float visualGripAngle=46f*Mathf.Deg2Rad;
	// The wield axis tilts 46 degrees from up toward the player's right.
	Vector3 wield=(Vector3.up*Mathf.Cos(visualGripAngle)+spin.player.transform.right*Mathf.Sin(visualGripAngle)).normalized;
	Vector3 path=Vector3.ProjectOnPlane(spin.player.transform.forward,wield).normalized;
	// For unit wield w and path p at right angles, (w×p)×p is -w, so dbl ends up equal to the
	// wield axis; the stance looks along that axis with path as up.
	Vector3 dbl=Vector3.Cross(wield,path);dbl=Vector3.Cross(-dbl.normalized,path);
	Quaternion stance=Quaternion.LookRotation(dbl.normalized,path);
	// The angle in degrees is extrapolated from the last packet: phase 90 and speed 720, 0.1 s
	// later, give 18. The position shift then puts the grip point on the parent's origin.
	spin.t.rotation=Quaternion.AngleAxis(spin.phase-spin.speed*(Time.unscaledTime-spin.seen),wield)*stance;spin.t.position+=spin.t.parent.position-spin.t.TransformPoint(spin.grip);
}
}
/// <summary>
/// Sends at most every 0.05 s while NetworkPoseActive, otherwise every 0.08 s; when inactive it
/// sends kind 55 so receivers drop all stored bones.
/// </summary>
internal static void SendPose(Player p,bool active){if(p!=Player.m_localPlayer||Time.unscaledTime<nextPose)return;nextPose=Time.unscaledTime+(StormSlamSwingSpeed.NetworkPoseActive(p)?.05f:.08f);if(!active){Send(55,Vector3.zero,Vector3.zero);return;}
	var animator=p.GetComponentInChildren<Animator>();if(!animator||!animator.isHuman)return;
	// One packet per bone, kind 40+i, with the bone's local Euler angles in a.
	for(int i=0;i<poseBones.Length;i++){Transform bone=animator.GetBoneTransform(poseBones[i]);if(bone)Send(40+i,bone.localEulerAngles,Vector3.zero);}}
/// <summary>
/// Runs only for the local player: re-checks registration, runs the remote watchers, expires stale
/// remote state, then sends.
/// </summary>
internal static void Tick(Player p){if(p!=Player.m_localPlayer)return;
	EnsureRoute();
	StormSpecialFeedback.RemoteSlamWatch();StormMotionAudio.RemoteLoopWatch();StormThunderLegacy.RemoteRumbleWatch();
	GrootRemoteVisual.Tick(p);
	// Timeouts: thrown proxies 0.6 s, spins 0.35 s, held poses 0.5 s; Actor with quality 0 is the
	// teardown path.
	foreach(long id in actorSeen.Keys.ToArray())if(Time.unscaledTime-actorSeen[id]>.6f)Actor(id,0,Vector3.zero,Vector3.zero);
	foreach(long id in spins.Keys.ToArray())if(Time.unscaledTime-spins[id].seen>.35f)StopSpin(id);
	foreach(long id in weaponFrames.Keys.ToArray())if(Time.unscaledTime-weaponFrames[id].seen>.5f)StopWeapon(id);
// Every 0.05 s the thrown model is sent, preferring sentry, then recall, then live actor; kind 20
// alone tells receivers nothing is thrown.
if(Time.unscaledTime>=nextMotion){nextMotion=Time.unscaledTime+.05f;MjolnirWorldActor live=MjolnirActiveRegistry.Current?.LiveActor;
	// Quality is clamped to 1 through 8 so the kind stays within 21 to 28.
	if(StormSentry.NetworkRoot){Transform model=SentryModel(StormSentry.NetworkRoot,StormSentry.NetworkQuality)??StormSentry.NetworkRoot;
		Send(20+Mathf.Clamp(StormSentry.NetworkQuality,1,8),model.position,model.eulerAngles);}
	else if(StormRecallMemory.NetworkRoot)Send(20+Mathf.Clamp(StormRecallMemory.NetworkQuality,1,8),StormRecallMemory.NetworkRoot.position,StormRecallMemory.NetworkRoot.eulerAngles);
	else if(live&&live.Token!=null)Send(20+Mathf.Clamp(live.Token.m_quality,1,8),live.transform.position,live.transform.eulerAngles);
	else Send(20,p.transform.position,Vector3.zero);
// The spin is sent in player space on each motion tick as kind 9, or kind 10 when there is none.
Transform spin=StormChargeSpin.Anchor;
	if(spin)Send(9,p.transform.InverseTransformPoint(spin.position),(Quaternion.Inverse(p.transform.rotation)*spin.rotation).eulerAngles,new Vector3(StormChargeSpin.Phase,StormChargeSpin.Speed,0));
	else Send(10,p.transform.position,Vector3.zero);
}
// Every 0.5 s, back copies unseen for 2 s are cleared and then the stow state is sent.
if(Time.unscaledTime<nextStow)return;nextStow=Time.unscaledTime+.5f;
	foreach(long id in seen.Keys.ToArray())if(Time.unscaledTime-seen[id]>2){ClearBack(id);seen.Remove(id);}
	var item=p.GetInventory().GetAllItems().FirstOrDefault(i=>MjolnirItemIdentity.IsMjolnir(i)&&MjolnirItemIdentity.IsBoundTo(i,p));var live2=MjolnirActiveRegistry.Current;
	// The hammer counts as worn on the back only when it is bound to this player, the player is
	// alive, and it is not hidden, held, deployed as sentry or flying back, with no live actor.
	int q=item!=null&&!p.IsDead()&&!StormHolster.Hidden&&(p.RightItem==null||!MjolnirItemIdentity.IsMjolnir(p.RightItem))&&!StormSentry.IsOwner(p)&&!StormRecallMemory.Flying(p)&&(live2==null||live2.LiveActor==null)?item.m_quality:0;
	// Quality is sent only when it is 7 or more, otherwise 0, matching what Back accepts.
	Send(6,p.transform.position,new Vector3(q>=7?q:0,0,0));}
}
