/*
 * Implements the charged Bring the Thunder ability and the hammer's audio helpers. Tick runs every
 * frame with the ability context. A press starts a seven-second charge tied to the item held at
 * that moment, with a looping rumble and glow. On completion it pays stamina and durability,
 * damages hostiles within 12.5 units, and queues a 20-bolt spiral released in waves. A
 * three-second tail then fades the rumble out. All charge state is static and belongs to the
 * single player in owner. The Remote* methods replay forwarded sounds and rumble levels for other
 * players.
 */
using System.Linq;
internal static class StormThunderLegacy{
/// <summary>
/// end is the time the charge finishes, or -1 when no charge is running; HudCharge and Tick treat
/// that sign as the charging flag.
/// </summary>
internal const float ChargeSeconds=7f,DamageRadius=12.5f,StaminaCost=50f; static float end=-1f;private static int sentrySoundIndex;
    /// <summary>
    /// arc, waveAt and tail hold absolute times, and bolts counts the spiral bolts still to fire.
    /// </summary>
    private static Player owner;private static ItemDrop.ItemData token;private static float arc,waveAt,angle,tail;private static int bolts;private static UnityEngine.Vector3 center;private static UnityEngine.GameObject rumble;private static UnityEngine.Component source;
    private static readonly System.Collections.Generic.Dictionary<long,RemoteRumbleState> remoteRumbles=new();
    /// <summary>
    /// seen is refreshed by each rumble update; RemoteRumbleWatch drops entries that go unseen for
    /// more than half a second.
    /// </summary>
    private sealed class RemoteRumbleState{internal UnityEngine.Component source;internal Player owner;internal float seen;}
    private static System.Type AudioType(string n)=>HarmonyLib.AccessTools.TypeByName("UnityEngine."+n); private static void Set(UnityEngine.Component c,string n,object v){c.GetType().GetProperty(n)?.SetValue(c,v);}
    /// <summary>
    /// Clip names are matched ignoring case and all non-alphanumerics, so "Amb_MistlandsThunder_01"
    /// and "amb mistlands thunder 01" are equal. The first loaded match wins, and null is returned
    /// if none is loaded.
    /// </summary>
    private static string Norm(string n)=>System.Text.RegularExpressions.Regex.Replace(n.ToLowerInvariant(),"[^a-z0-9]",""); private static UnityEngine.Object Clip(string n){var t=AudioType("AudioClip");return t==null?null:UnityEngine.Resources.FindObjectsOfTypeAll(t).FirstOrDefault(x=>Norm(x.name)==Norm(n));}
/// <summary>
/// Sound returns null when the clip or audio type is missing, so callers can chain ?? to a fallback
/// clip. Only one-shots are forwarded to other clients and self-destroy after 15 s. Loops are 25%
/// spatial and live until their holder destroys them.
/// </summary>
private static UnityEngine.Component Sound(string name,UnityEngine.Vector3 pos,float volume,bool loop=false,float delay=0){var clip=Clip(name);var type=AudioType("AudioSource");if(clip==null||type==null)return null;if(!loop)StormMultiplayerVisual.LegacySound(name,pos,volume,delay);var h=new UnityEngine.GameObject("StormThunderAudio");h.transform.position=pos;var s=h.AddComponent(type);Set(s,"clip",clip);Set(s,"loop",loop);Set(s,"spatialBlend",loop?.25f:1f);Set(s,"minDistance",8f);Set(s,"maxDistance",80f);Set(s,"dopplerLevel",0f);Set(s,"volume",UnityEngine.Mathf.Clamp01(volume));if(delay>0)s.GetType().GetMethod("PlayDelayed",new[]{typeof(float)})?.Invoke(s,new object[]{delay});else s.GetType().GetMethod("Play",System.Type.EmptyTypes)?.Invoke(s,null);if(!loop)UnityEngine.Object.Destroy(h,15);return s;}
    private static void DestroyRumble(RemoteRumbleState st){if(st.source!=null)UnityEngine.Object.Destroy(st.source.gameObject);}
    /// <summary>
    /// Iterates over a copy so entries can be removed. An entry expires when its player is gone,
    /// its source was destroyed, or no update arrived for over 0.5 s.
    /// </summary>
    internal static void RemoteRumbleWatch(){foreach(var entry in remoteRumbles.ToArray()){var st=entry.Value;if(st.owner==null||st.source==null||UnityEngine.Time.unscaledTime-st.seen>.5f){DestroyRumble(st);remoteRumbles.Remove(entry.Key);}}}
    /// <summary>
    /// A new loop is built when the id has none, its source was destroyed, or the id now maps to
    /// another player. It starts silent and follows the player. Its volume is gain × the clamped
    /// config volume; for example, gain 0.5 with config 1.4 gives 0.5.
    /// </summary>
    internal static void RemoteRumble(long id,Player p,float gain,ValheimMjolnir.Configuration.MjolnirConfig c){if(p==null||!c.EnablePowerAudio.Value)return;if(!remoteRumbles.TryGetValue(id,out var st)||st.source==null||st.owner!=p){if(st!=null)DestroyRumble(st);var s=Sound("thunder03",p.transform.position,0f,true)??Sound("Amb_MistlandsThunder_01",p.transform.position,0f,true);if(s==null)return;s.transform.SetParent(p.transform,true);Set(s,"spatialBlend",1f);st=new RemoteRumbleState{source=s,owner=p};remoteRumbles[id]=st;}st.seen=UnityEngine.Time.unscaledTime;Set(st.source,"volume",UnityEngine.Mathf.Clamp01(gain*UnityEngine.Mathf.Clamp01(c.PowerAudioVolume.Value)));}
    private static float nextRumbleNet;
    /// <summary>
    /// Sends at most one update per 0.12 s, with the gain carried in the vector's x component.
    /// </summary>
    private static void RumbleNet(Player p,float gain){if(UnityEngine.Time.unscaledTime<nextRumbleNet)return;nextRumbleNet=UnityEngine.Time.unscaledTime+.12f;StormMultiplayerVisual.Send(66,p.transform.position,new UnityEngine.Vector3(gain,0,0));}
    internal static void RemoteSound(string name,UnityEngine.Vector3 pos,float volume,float delay,ValheimMjolnir.Configuration.MjolnirConfig c){if(c.EnablePowerAudio.Value)Sound(name,pos,volume*UnityEngine.Mathf.Clamp01(c.PowerAudioVolume.Value),false,delay);}
    internal static void RemoteSlamSound(UnityEngine.Vector3 pos,ValheimMjolnir.Configuration.MjolnirConfig c){if(c.EnablePowerAudio.Value)ValheimMjolnir.Presentation.MjolnirAudio.Play(ValheimMjolnir.Core.Gameplay.MjolnirSoundCue.BarrageImpact,pos,c);}
    internal static void RecallRumble(UnityEngine.Vector3 pos){var s=Sound("thunder03",pos,.35f)??Sound("Amb_MistlandsThunder_01",pos,.35f);if(s!=null){Set(s,"spatialBlend",0f);Set(s,"pitch",.85f);}}
/// <summary>
/// Cycles through voices 1–4: five calls use 1, 2, 3, 4, 1.
/// </summary>
internal static void SentrySound(UnityEngine.Vector3 pos,float volume){int voice=(sentrySoundIndex++%4)+1;Sound("weaponsstaffthunderbloodcast0"+voice,pos,volume*.7f);}
internal static void SlamDome(ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityContext c,UnityEngine.Vector3 center){ValheimMjolnir.Presentation.MjolnirEffects.TryCreateBossVisual("fx_eikthyr_stomp",center,UnityEngine.Quaternion.identity,c.Config,.465f,1.5f,2.3f);}
/// <summary>
/// Broadcasts the slam, then draws the dome and a shockwave at 75% of the configured radius. It
/// then copies the barrage-impact clip from the template source into a temporary source; any lookup
/// that fails ends the method after the visuals.
/// </summary>
internal static void SlamVisual(ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityContext c,UnityEngine.Vector3 center){StormMultiplayerVisual.Send(63,center,default);SlamDome(c,center);Fx("CreateShockwave",center,c.Config.LightningShockwaveRadius.Value*.75f,c.Config,1f);var audio=HarmonyLib.AccessTools.TypeByName("ValheimMjolnir.Presentation.MjolnirAudio");var info=audio==null?null:HarmonyLib.AccessTools.Method(audio,"Template");if(info==null)return;var source=info.Invoke(null,new object[]{System.Enum.Parse(info.GetParameters()[0].ParameterType,"BarrageImpact")}) as UnityEngine.Component;if(source==null)return;var clip=source.GetType().GetProperty("clip")?.GetValue(source,null);if(clip==null)return;var h=new UnityEngine.GameObject("StormSlamAudio"){transform={position=center}};var s=h.AddComponent(source.GetType());Set(s,"clip",clip);Set(s,"spatialBlend",1f);Set(s,"volume",UnityEngine.Mathf.Clamp01(c.Config.PowerAudioVolume.Value));s.GetType().GetMethod("Play",System.Type.EmptyTypes)?.Invoke(s,null);UnityEngine.Object.Destroy(h,15);}
/// <summary>
/// Stop leaves bolts alone, so a spiral that is already queued keeps firing.
/// </summary>
private static void Stop(){if(rumble!=null)UnityEngine.Object.Destroy(rumble);rumble=null;source=null;end=-1;token=null;tail=0;StormModel.ChargeGlow(0);}
private static void Fx(string name,params object[] args)=>HarmonyLib.AccessTools.Method(typeof(ValheimMjolnir.Presentation.MjolnirEffects),name)?.Invoke(null,args);
    internal static float HudCharge(Player p)=>owner==p&&end>=0?UnityEngine.Mathf.Max(0,end-UnityEngine.Time.time):-1;
/// <summary>
/// A different player cancels any charge and spiral. Each wave fires 4 bolts, 0.375 s apart, so 20
/// bolts take 5 waves, and z (0–4) picks the shot sound. Bolt n turns by 2.399963 rad per step, at
/// radius 2+9·√((n+0.5)/20); for example, n=0 lands at about 3.42 and n=19 at about 10.89. Each
/// bolt snaps to the ground when that lookup succeeds.
/// </summary>
internal static bool Tick(ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityContext c,bool pressed){var p=c.Player;if(owner!=p){Stop();bolts=0;owner=p;}if(p==null)return false;float volume=c.Config.PowerAudioVolume.Value;if(bolts>0&&UnityEngine.Time.time>=waveAt){int z=(20-bolts)/4;waveAt=UnityEngine.Time.time+.375f;Sound("player weapons lightning staff shot "+(z+1),center,volume);if(z==0)Sound("obliterator lightning 02",center,volume,false,.5f);for(int i=0;i<4;i++){int n=20-bolts--;float a=angle+n*2.399963f,r=2+9*UnityEngine.Mathf.Sqrt((n+.5f)/20f);var q=center+new UnityEngine.Vector3(UnityEngine.Mathf.Cos(a)*r,0,UnityEngine.Mathf.Sin(a)*r);object[] ground={q,UnityEngine.Vector3.zero};var find=HarmonyLib.AccessTools.Method(typeof(ValheimMjolnir.Presentation.MjolnirEffects),"TryFindEffectGround");if(find!=null&&(bool)find.Invoke(null,ground))q=(UnityEngine.Vector3)ground[1];ValheimMjolnir.Presentation.MjolnirEffects.CreateSilentLightningBolt(q+UnityEngine.Vector3.up*32,q,c.Config,2,.45f,2.2f);}}
// Dying or swapping the right-hand item cancels the charge. ready rises from 0 to 1: with 3.5 s
// left it is 0.5, and the rumble plays at lerp(0.12, 1, 0.5) = 0.56 × volume. Arcs appear every
// 0.18 s.
if(end>=0){if(p.IsDead()||p.RightItem!=token){Stop();return false;}float ready=UnityEngine.Mathf.Clamp01(1-(end-UnityEngine.Time.time)/ChargeSeconds);StormModel.ChargeGlow(ready);StormReadySparks.Clap(p,c.Config,ready);if(source!=null)Set(source,"volume",volume*UnityEngine.Mathf.Lerp(.12f,1f,ready));if(c.Config.EnablePowerAudio.Value)RumbleNet(p,UnityEngine.Mathf.Lerp(.12f,1f,ready));if(UnityEngine.Time.time<end){if(UnityEngine.Time.time>=arc){arc=UnityEngine.Time.time+.18f;var a=ValheimMjolnir.Presentation.MjolnirEffects.FindHammerEffectAnchor(p.gameObject);if(a!=null)ValheimMjolnir.Presentation.MjolnirEffects.CreateChargeArc(a,c.Config,ready,true);}return true;}
// Stamina is only paid at release, and a failure cancels the charge. The shown cost scales by
// CostFactor of the weapon's quality, using 7 when no item is held.
if(token.m_durability<25||!c.Stamina.TryPay(p,StaminaCost)){Stop();c.Messages.Show(p,"Bring the Thunder requires "+(StaminaCost*StormDamage.CostFactor(p.RightItem?.m_quality??7))+" stamina and 25 durability.");return true;}
token.m_durability-=25;c.Cooldowns.Start("mjolnir.godblast",900);end=-1;token=null;tail=UnityEngine.Time.time+3;StormModel.ChargeGlow(0);
center=p.transform.position;
// Each hostile within DamageRadius of the release point takes 1250 × DamageFactor lightning
// damage, directed away from the center.
foreach(var other in Character.GetAllCharacters()){if(other==null||other==p||!ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.IsHostile(p,other)||UnityEngine.Vector3.Distance(center,other.transform.position)>DamageRadius)continue;var h=new HitData();h.m_damage.m_lightning=1250*StormDamage.DamageFactor(p.RightItem?.m_quality??7);h.m_point=other.GetCenterPoint();h.m_dir=(other.transform.position-center).normalized;h.SetAttacker(p);other.Damage(h);}
ValheimMjolnir.Presentation.MjolnirEffects.CreateSilentLightningBolt(center+UnityEngine.Vector3.up*45,center,c.Config,3,.6f,3);
// waveAt is set to now so the first wave fires on the next Tick, and the spiral starts at a random
// angle.
bolts=20;waveAt=UnityEngine.Time.time;angle=UnityEngine.Random.Range(0,6.2831853f);ValheimMjolnir.Presentation.MjolnirEffects.TryCreateBossVisual("fx_eikthyr_stomp",center,UnityEngine.Quaternion.identity,c.Config,1.364f,1.5f,2.5f);
SlamDome(c,center);
Fx("CreateShockwave",center,11f,c.Config,1.5f);Fx("CreateImpactFlash",center,c.Config,1.5f);if(GameCamera.instance!=null)GameCamera.instance.AddShake(center,45f,2.4f,false);Sound("Amb_MistlandsThunder_01",center,volume);
return true;}
// The tail fades the rumble linearly; with 1.5 s left it plays at half volume.
if(tail>0){if(UnityEngine.Time.time>=tail)Stop();else{if(source!=null)Set(source,"volume",volume*UnityEngine.Mathf.Clamp01((tail-UnityEngine.Time.time)/3));if(c.Config.EnablePowerAudio.Value)RumbleNet(p,UnityEngine.Mathf.Clamp01((tail-UnityEngine.Time.time)/3));}}
if(!pressed)return false;
if(!StormRecallMemory.IsStormbreaker(p.RightItem)){c.Messages.Show(p,"Equip Stormcaller first.");return true;}
if(!c.Cooldowns.IsReady("mjolnir.godblast")){c.Messages.Show(p,"Bring the Thunder on cooldown.");return true;}
// CanPay only checks here, and the stamina is charged at release.
if(p.RightItem.m_durability<25||!c.Stamina.CanPay(p,StaminaCost)){c.Messages.Show(p,"Bring the Thunder requires "+(StaminaCost*StormDamage.CostFactor(p.RightItem?.m_quality??7))+" stamina and 25 durability.");return true;}
// Stop first clears any leftover tail, then a fresh loop is parented to the player.
Stop();token=p.RightItem;end=UnityEngine.Time.time+ChargeSeconds;arc=UnityEngine.Time.time;source=Sound("thunder03",p.transform.position,volume*.12f,true)??Sound("Amb_MistlandsThunder_01",p.transform.position,volume*.12f,true);if(source!=null){rumble=source.gameObject;rumble.transform.SetParent(p.transform,true);}return true;}
}
