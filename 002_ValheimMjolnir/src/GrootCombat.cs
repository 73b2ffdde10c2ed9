/*
 * Changes the staff's maximum durability through a Harmony postfix, and keeps all of the staff's
 * powers as static state on the local client in GrootPowers. Melee hits (Hit) and blocks (Block)
 * roll chances and pass root, heal and shield effects to Send. Send applies an effect directly on
 * the peer that owns the target, or sends an RPC that the owner's Register handler checks before
 * calling Apply. Tick regenerates durability and prunes expired entries, Freeze holds rooted
 * characters still, and Reduce drains the shield against incoming damage. Shoot only starts a cast
 * pose, Launch spawns the projectile and spends the costs, and both re-check CanShoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch]
static class GrootDurability{
 /// <summary>
 /// Patches every float-returning GetMaxDurability overload on ItemData, public or not, so the
 /// override holds whichever overload the game calls.
 /// </summary>
 static IEnumerable<MethodBase> TargetMethods()=>typeof(ItemDrop.ItemData).GetMethods(BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance).Where(m=>m.Name=="GetMaxDurability"&&m.ReturnType==typeof(float)).Cast<MethodBase>();
 /// <summary>
 /// Leaves other items' results untouched. For staffs, the value from StormGroot.Quality picks the
 /// entry in the StormGroot.Dur table, which replaces the computed maximum.
 /// </summary>
 static void Postfix(ItemDrop.ItemData __instance,System.Reflection.MethodBase __originalMethod,object[] __args,ref float __result){if(StormGroot.Is(__instance))__result=StormGroot.Dur[StormGroot.Ix(StormGroot.Quality(__originalMethod,__args,__instance.m_quality))];}
}

static class GrootPowers{
 const string Rpc="FIT_RootStaffSupport_v1";
 /// <summary>
 /// ShotGravityScale multiplies the per-shot gravity set in Launch, giving 0.2 or 0.4 times this
 /// value.
 /// </summary>
 internal const float RootDuration=5f; internal const float ShotSpeed=42f; internal const float ShotGravityScale=0.5831405f;
 /// <summary>
 /// Maps a staff item that is not equipped and not at full durability to the time of its next +1
 /// durability tick. Only Tick fills and prunes it.
 /// </summary>
 static readonly Dictionary<ItemDrop.ItemData,float> RegenAt=new();
 /// <summary>
 /// Maps a rooted character to the game time its root ends. Apply writes it, Freeze reads it, and
 /// Tick and Freeze drop expired entries.
 /// </summary>
 static readonly Dictionary<Character,float> Roots=new();
 /// <summary>
 /// Until is the expiry time and Capacity is the damage still to absorb, starting at 50. Orb is the
 /// visual that must be destroyed whenever the entry is removed.
 /// </summary>
 sealed class Protection{internal float Until;internal float Capacity;internal GameObject Orb;}
 static readonly Dictionary<Player,Protection> Protected=new();
 /// <summary>
 /// The next* fields are cooldown end times and the *Flash fields are display end times, all in
 /// Time.time seconds. Zero means ready or off.
 /// </summary>
 static float nextShot,nextHeal,nextProtection,nextRegen,rootFlash,healFlash,protectFlash;
 /// <summary>
 /// last remembers which local player the state belongs to. When Tick sees a different player,
 /// everything is reset.
 /// </summary>
 static Player last; static readonly FieldInfo Helmet=typeof(Humanoid).GetField("m_helmetItem",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public); static readonly FieldInfo Chest=typeof(Humanoid).GetField("m_chestItem",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public); static readonly FieldInfo Legs=typeof(Humanoid).GetField("m_legItem",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
 static bool lastArmor; static int lastArmorBonus;

 /// <summary>
 /// Row 3 also stays lit for as long as the local player's shield lasts. Any row other than 1, 2 or
 /// 3 gives false.
 /// </summary>
 internal static bool Flash(int row)=>row==3?Time.time<protectFlash||ProtectionLeft(Player.m_localPlayer)>0:row==2?Time.time<healFlash:row==1&&Time.time<rootFlash;
 internal static bool FullRoot(Player p){if(p==null)return false;
  // A slot matches when its prefab name without "(Clone)", or its shared display name, equals one
  // of the given names, ignoring case. An empty slot or missing item data never matches.
  bool Slot(FieldInfo f,params string[] names){var i=f?.GetValue(p) as ItemDrop.ItemData;if(i==null||i.m_shared==null)return false;var prefab=i.m_dropPrefab==null?"":i.m_dropPrefab.name.Replace("(Clone)","");return names.Any(n=>string.Equals(n,prefab,StringComparison.OrdinalIgnoreCase)||string.Equals(n,i.m_shared.m_name,StringComparison.OrdinalIgnoreCase));}
  return Slot(Helmet,"HelmetRoot","ArmorRootHelmet","$item_helmet_root","$item_armor_root_helmet")&&Slot(Chest,"ArmorRootChest","$item_armor_root_chest")&&Slot(Legs,"ArmorRootLegs","$item_armor_root_legs");}

 internal const string RootShieldPrefab="ShieldRoots";
 static string lastBlockEligibility;
 /// <summary>
 /// Picks the highest-quality staff anywhere in the inventory, not just the equipped one, so armor
 /// bonuses apply while the staff is only carried.
 /// </summary>
 internal static ItemDrop.ItemData Carried(Player p)=>p==null?null:((Humanoid)p).GetInventory().GetAllItems().Where(StormGroot.Is).OrderByDescending(i=>i.m_quality).FirstOrDefault();
 /// <summary>
 /// Armor is 24 per table index. For example, index 2 gives 48, and the result is 0 unless the full
 /// set is worn and a staff is carried.
 /// </summary>
 internal static int ArmorBonus(Player p){var staff=Carried(p);return FullRoot(p)&&staff!=null?24*StormGroot.Ix(staff.m_quality):0;}
 internal static bool ArmorActive(Player p)=>FullRoot(p)&&Carried(p)!=null;
 /// <summary>
 /// Bonus adds 10 percentage points to every root, heal and shield roll, and the armor also lowers
 /// the shot's stamina cost from 10 to 8.
 /// </summary>
 internal static int Bonus(Player p)=>ArmorActive(p)?10:0;internal static float ShotCost(Player p)=>ArmorActive(p)?8:10;
 /// <summary>
 /// Needs only the armor set, not a carried staff. A table interval of 10 seconds becomes 8
 /// seconds.
 /// </summary>
 internal static float RegenInterval(Player p,int ix)=>StormGroot.Regen[ix]/(FullRoot(p)?1.25f:1f);
 internal static float ShotLeft=>Mathf.Max(0,nextShot-Time.time);internal static float HealLeft=>Mathf.Max(0,nextHeal-Time.time);internal static float ProtectLeft=>Mathf.Max(0,nextProtection-Time.time);
 /// <summary>
 /// Random.Range on ints excludes 100, so a chance of 30 succeeds on 0–29 (30%), 0 never succeeds
 /// and 100 or more always does.
 /// </summary>
 internal static float ProtectionLeft(Player p)=>p!=null&&Protected.TryGetValue(p,out var v)?Mathf.Max(0,v.Until-Time.time):0f;static bool Roll(int chance)=>UnityEngine.Random.Range(0,100)<chance;
 static ZNetView View(Character c)=>c==null?null:c.GetComponent<ZNetView>();
 /// <summary>
 /// Accepts any living player, including the caster.
 /// </summary>
 static bool Friendly(Player p,Player other)=>other!=null&&!other.IsDead();

 /// <summary>
 /// The owner applies effects to its own object directly. Otherwise the request goes to the ZDO
 /// owner, whose Register handler re-checks it.
 /// </summary>
 static void Send(Character target,int kind,int q){var v=View(target);if(v==null||!v.IsValid())return;if(v.IsOwner())Apply(target,kind,q);else v.InvokeRPC(v.GetZDO().GetOwner(),Rpc,kind,q);}
 /// <summary>
 /// The handler runs only on the owner and drops out-of-range kinds or qualities. It accepts the
 /// request only if the sender owns a player within 8 m (root) or 40 m (heal, shield) of the
 /// target. Roots need a hostile target, and heal and shield need a living player.
 /// </summary>
 internal static void Register(Character c){var v=View(c);if(v==null)return;v.Register<int,int>(Rpc,(sender,kind,q)=>{if(q<1||q>5||kind<1||kind>3||!v.IsOwner())return;var caster=Character.GetAllCharacters().OfType<Player>().FirstOrDefault(x=>{var z=View(x);return z!=null&&z.IsValid()&&z.GetZDO().GetOwner()==sender&&Vector3.Distance(x.transform.position,c.transform.position)<=(kind==1?8:40);});if(caster==null||caster.IsDead()||(kind!=1&&!(c is Player p&&Friendly(caster,p)))||(kind==1&&!ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.IsHostile(caster,c)))return;Apply(c,kind,q);});}
 static void Apply(Character c,int kind,int q)
 {if(c==null||c.IsDead())return;int ix=StormGroot.Ix(q);
  // Players are never rooted. Re-rooting a character simply pushes its end time forward by
  // RootDuration.
  if(kind==1){if(c.IsPlayer())return;Roots[c]=Time.time+RootDuration;GrootEntangleVisual.Spawn(c);GrootRemoteVisual.PublishRoots(c);return;}
  if(c is not Player p)return;
  // Heals a percentage of max health. For example, 120 max health at a HealPct of 15 restores 18.
  if(kind==2){float amount=p.GetMaxHealth()*StormGroot.HealPct[ix]/100f;
   // Calls whichever Heal overload exists, preferring the (float, bool) form with true.
   var heal=AccessTools.Method(typeof(Character),"Heal",new[]{typeof(float),typeof(bool)});if(heal!=null)heal.Invoke(p,new object[]{amount,true});else AccessTools.Method(typeof(Character),"Heal",new[]{typeof(float)})?.Invoke(p,new object[]{amount});
   HealingAura(p);
   if(p==Player.m_localPlayer)StormMultiplayerVisual.Send(201,p.transform.position,Vector3.zero,Vector3.zero);return;}
  // A new shield replaces the old one, destroying its orb first so only one orb stays attached.
  if(Protected.TryGetValue(p,out var previous)&&previous.Orb!=null)UnityEngine.Object.Destroy(previous.Orb);
  var orb=new GameObject("Root Guardian");orb.transform.SetParent(p.transform,false);orb.transform.localPosition=Vector3.up*1.0f;
  // A failing shell visual is only logged, and the shield entry is still created below.
  try{GrootProtectionShell.Build(orb);}catch(Exception e){Debug.LogWarning("[ROOT STAFF][SHIELD] visual failed: "+e.Message);}
  // Refreshing always resets capacity to 50 and restarts the duration. The orb destroys itself
  // when the duration runs out, even if the entry lingers until Tick prunes it.
  var duration=StormGroot.ProtectDuration[ix];Protected[p]=new Protection{Until=Time.time+duration,Capacity=50f,Orb=orb};UnityEngine.Object.Destroy(orb,duration);if(p==Player.m_localPlayer)StormMultiplayerVisual.Send(200,p.transform.position,new Vector3(duration,0,0),Vector3.zero);Debug.Log("[ROOT GUARDIAN] refreshed capacity=50 duration="+duration);}
 internal static void HealingAura(Player p)
 {var aura=new GameObject("Root Staff healing aura");aura.transform.SetParent(p.transform,false);aura.transform.localPosition=Vector3.up*.25f;var fx=aura.AddComponent<ParticleSystem>();var main=fx.main;main.loop=false;main.duration=1.5f;main.startLifetime=.5f;main.startSpeed=.85f;main.startSize=.045f;main.startColor=new Color(1f,.12f,.055f,.95f);main.maxParticles=1500;main.simulationSpace=ParticleSystemSimulationSpace.Local;
  // The material and GrootBubbleCleanup are added only when one of the two shaders is found. The
  // aura object is always destroyed after 2 seconds.
  var emission=fx.emission;emission.rateOverTime=520;var shape=fx.shape;shape.shapeType=ParticleSystemShapeType.Circle;shape.radius=.65f;shape.rotation=new Vector3(-90,0,0);var r=aura.GetComponent<ParticleSystemRenderer>();var shader=Shader.Find("Particles/Standard Unlit")??Shader.Find("Sprites/Default");if(shader!=null){var m=new Material(shader);m.mainTexture=GrootEntangleVisual.SoftTexture();r.material=m;aura.AddComponent<GrootBubbleCleanup>();}fx.Play();UnityEngine.Object.Destroy(aura,2f);}

 /// <summary>
 /// Acts only on the local player's non-ranged hits against hostiles with positive damage, dealt
 /// while a staff is in the right hand.
 /// </summary>
 internal static void Hit(Character victim,HitData hit){var caster=Player.m_localPlayer;if(caster==null||hit==null||victim==null||hit.m_ranged||hit.GetAttacker()!=caster||!ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.IsHostile(caster,victim)||hit.m_damage.GetTotalDamage()<=0)return;var staff=((Humanoid)caster).GetRightItem();if(!StormGroot.Is(staff))return;int q=staff.m_quality,ix=StormGroot.Ix(q);
  // Roots have no cooldown, so every qualifying hit rolls.
  if(Roll(StormGroot.RootChance[ix]+Bonus(caster))){rootFlash=Time.time+RootDuration;Send(victim,1,q);Debug.Log("Root Staff Entangling Roots activated, tier="+q+", duration="+RootDuration);}
  // The 10-second heal cooldown starts only when a roll succeeds. Failed rolls can retry on the
  // next hit, and the caster is included in the healed players.
  if(Time.time>=nextHeal&&Roll(StormGroot.HealChance[ix]+Bonus(caster))){healFlash=Time.time+2;nextHeal=Time.time+10;foreach(var p in Character.GetAllCharacters().OfType<Player>())if(Friendly(caster,p)&&Vector3.Distance(caster.transform.position,p.transform.position)<=40)Send(p,2,q);Debug.Log("Healing Bloom activated, tier="+q);}
 }

 internal static string BlockPrefab(ItemDrop.ItemData item)=>item?.m_dropPrefab==null?"none":item.m_dropPrefab.name.Replace("(Clone)","");
 internal static ItemDrop.ItemData ResolveProtectionStaff(ItemDrop.ItemData blocker,ItemDrop.ItemData held)
 {if(StormGroot.Is(blocker))return blocker;return string.Equals(BlockPrefab(blocker),RootShieldPrefab,StringComparison.Ordinal)&&StormGroot.Is(held)?held:null;}
 internal static void Block(Player p,ItemDrop.ItemData blocker,ItemDrop.ItemData held){if(p==null||p!=Player.m_localPlayer)return;
  var staff=ResolveProtectionStaff(blocker,held);var blockerPrefab=BlockPrefab(blocker);
  var eligibility="blocker="+blockerPrefab+" held="+BlockPrefab(held)+" staffTier="+(staff?.m_quality??0)+" eligible="+(staff!=null);
  // Logs eligibility only when it changes, so repeated blocks don't flood the log.
  if(lastBlockEligibility!=eligibility){lastBlockEligibility=eligibility;Debug.Log("[ROOT STAFF][BLOCK] "+eligibility);}
  // A failed roll leaves the 30-second cooldown unstarted.
  if(staff==null||Time.time<nextProtection)return;int q=staff.m_quality;var chance=StormGroot.ProtectChance[StormGroot.Ix(q)]+Bonus(p);var roll=Roll(chance);Debug.Log("[ROOT STAFF][BLOCK] blocker="+blockerPrefab+" staffTier="+q+" chance="+chance+" activated="+roll);if(!roll)return;
  protectFlash=Time.time+2.5f;nextProtection=Time.time+30;
  // Shields every living player within 40 m, the blocker included.
  foreach(var x in Character.GetAllCharacters().OfType<Player>())if(Friendly(p,x)&&Vector3.Distance(p.transform.position,x.transform.position)<=40)Send(x,3,q);
  Debug.Log("Root Guardian activated, tier="+q+", blocker="+blockerPrefab);}
 internal static float ShieldCapacity(Player p)=>p!=null&&Protected.TryGetValue(p,out var v)&&v.Until>Time.time?v.Capacity:0f;
 /// <summary>
 /// Sends the same visual code as Apply, but with a zero duration.
 /// </summary>
 static void RemoveProtection(Player p,Protection v){if(v.Orb!=null)UnityEngine.Object.Destroy(v.Orb);Protected.Remove(p);if(p==Player.m_localPlayer)StormMultiplayerVisual.Send(200,p.transform.position,Vector3.zero,Vector3.zero);}
 /// <summary>
 /// Absorbs up to the remaining capacity and scales all damage types by the pass-through fraction.
 /// For example, 80 damage against 50 capacity gives a factor of 30/80 = 0.375 and empties the
 /// shield, while 20 damage is fully blocked and leaves 30.
 /// </summary>
 internal static void Reduce(Character c,HitData hit){if(!(c is Player p)||p!=Player.m_localPlayer||!p.IsOwner()||p.IsDead()||p.IsTeleporting()||StormBifrost.Protect(p)||hit==null||!Protected.TryGetValue(p,out var v))return;if(v.Until<=Time.time){RemoveProtection(p,v);return;}float total=hit.m_damage.GetTotalDamage();if(total<=0||float.IsNaN(total)||float.IsInfinity(total))return;float absorbed=Mathf.Min(total,v.Capacity);v.Capacity-=absorbed;hit.m_damage.Modify(Mathf.Max(0,(total-absorbed)/total));Debug.Log($"[ROOT GUARDIAN] absorbed={absorbed} left={v.Capacity} passed={total-absorbed}");if(v.Capacity<=.001f)RemoveProtection(p,v);}
 internal static void Freeze(Character c){if(!Roots.TryGetValue(c,out var until))return;
  // Only the owner changes movement. It zeroes horizontal velocity but keeps the vertical part so
  // the character still falls, and clears m_moveDir.
  if(c==null||until<=Time.time||c.IsDead()){Roots.Remove(c);return;} if(!c.IsOwner())return;var r=c.GetComponent<Rigidbody>();if(r!=null){var v=r.linearVelocity;r.linearVelocity=new Vector3(0,v.y,0);}var move=AccessTools.Field(typeof(Character),"m_moveDir");if(move!=null)move.SetValue(c,Vector3.zero);}
 internal static void Tick(Player p){if(p==null||p!=Player.m_localPlayer)return;if(last!=p)
 {last=p;protectFlash=healFlash=rootFlash=nextRegen=nextProtection=nextHeal=nextShot=0;lastBlockEligibility=null;RegenAt.Clear();Roots.Clear();foreach(var x in Protected.Values)if(x.Orb!=null)UnityEngine.Object.Destroy(x.Orb);Protected.Clear();}
  if(Time.time<nextRegen)return;
  // Throttles the work to every 0.25 seconds, and logs the armor state only when it changes.
  nextRegen=Time.time+.25f;bool armorNow=ArmorActive(p);int bonusNow=ArmorBonus(p);if(armorNow!=lastArmor||bonusNow!=lastArmorBonus){lastArmor=armorNow;lastArmorBonus=bonusNow;Debug.Log("Living Armor active="+armorNow+", bonus armor="+bonusNow);}
  var inventory=((Humanoid)p).GetInventory().GetAllItems();
  // Forgets regeneration schedules for staffs no longer in the inventory.
  foreach(var stale in RegenAt.Keys.Where(x=>!inventory.Contains(x)).ToArray())RegenAt.Remove(stale);
  foreach(var staff in inventory.Where(StormGroot.Is))
  {int ix=StormGroot.Ix(staff.m_quality);if(staff.m_equipped||staff.m_durability>=StormGroot.Dur[ix]){RegenAt.Remove(staff);continue;}if(!RegenAt.TryGetValue(staff,out var due)){RegenAt[staff]=Time.time+RegenInterval(p,ix);continue;}if(Time.time<due)continue;staff.m_durability=Mathf.Min(StormGroot.Dur[ix],staff.m_durability+1);RegenAt[staff]=Time.time+RegenInterval(p,ix);}
  foreach(var x in Protected.Keys.Where(x=>x==null||x.IsDead()||Protected[x].Until<=Time.time).ToArray())RemoveProtection(x,Protected[x]);
  foreach(var x in Roots.Keys.Where(x=>x==null||Roots[x]<=Time.time).ToArray())Roots.Remove(x);
 }
 /// <summary>
 /// Requires the staff in the right hand, the shot cooldown over, enough stamina, at least 2
 /// durability and a living player.
 /// </summary>
 internal static bool CanShoot(Player p,ItemDrop.ItemData staff)=>p!=null&&staff!=null&&((Humanoid)p).GetRightItem()==staff&&StormGroot.Is(staff)&&Time.time>=nextShot&&p.GetStamina()>=ShotCost(p)&&staff.m_durability>=2&&!p.IsDead()
  &&ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.CanContinueThrow(p);
 internal static bool Shoot(Player p,ItemDrop.ItemData staff)
 {
  if(!CanShoot(p,staff))return false;
  return GrootCastPose.Begin(p,staff);
 }
 internal static bool Launch(Player p,ItemDrop.ItemData staff,Vector3 origin,Vector3 direction)
 {
  // Checked again so a launch never spends stamina or durability the player no longer has.
  if(!CanShoot(p,staff))return false;
  // If the visual fails, the projectile is destroyed and false is returned before any cost is
  // paid.
  var projectile=new GameObject("Root Staff Root Shot");var visual=new GameObject("Root Staff tumbling root bundle");visual.transform.SetParent(projectile.transform,false);try{StormModel.BuildRootShot(visual);}catch(Exception e){UnityEngine.Object.Destroy(projectile);Debug.LogWarning("Root Staff Root Shot visual failed: "+e.Message);return false;}
  // Deviates the aim by up to 1 degree with the armor set or 2 degrees without, drawn as a random
  // point in a circle.
  bool armorActive=ArmorActive(p);float spread=armorActive?1:2;var dev=UnityEngine.Random.insideUnitCircle*spread;direction=Quaternion.LookRotation(direction)*Quaternion.Euler(dev.x,dev.y,0)*Vector3.forward;
  // The projectile's up axis, not its forward axis, points along the flight direction.
  projectile.transform.position=origin;projectile.transform.rotation=Quaternion.FromToRotation(Vector3.up,direction);
  var beam=projectile.AddComponent<GrootRootShot>();
  beam.Owner=p;beam.Visual=visual.transform;beam.Velocity=direction*ShotSpeed;beam.Gravity=(armorActive?.2f:.4f)*ShotGravityScale;beam.Damage=StormGroot.Shot(staff.m_quality);GrootShotFeedback.LaunchVisual(projectile,origin,direction);beam.VisualId=GrootRemoteVisual.StartShot(origin,beam.Velocity,beam.Gravity);
  // Each shot costs 8 or 10 stamina and 2 durability (floored at 0) and starts a 2-second
  // cooldown.
  float stamina=ShotCost(p);p.UseStamina(stamina);staff.m_durability=Mathf.Max(0,staff.m_durability-2);nextShot=Time.time+2;
  // Audio failure is only logged, so the shot still counts as launched.
  try{GrootShotFeedback.Sound(origin,false);}catch(Exception s){Debug.LogWarning("[ROOT STAFF][SHOT] launch audio: "+s.Message);}
  Debug.Log("Root Staff Root Shot damage="+beam.Damage+", stamina="+stamina+", durability=2, speed="+ShotSpeed+", gravity="+beam.Gravity+", spread="+spread+", Living Armor="+armorActive);
  return true;
 }
}
