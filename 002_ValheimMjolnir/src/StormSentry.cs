/*
 * Runs the orbiting hammer power for one player at a time. Start takes a quality-6-or-higher
 * hammer from the right hand, spawns a visual copy and opens a 60-second window with a cooldown
 * reservation. Tick runs each frame: it circles the copy around the owner, keeping clear of
 * ceilings and walls, and every 1.5 seconds strikes the nearest target with lightning for 3
 * durability. Pause removes the copy but keeps the window, so a later Start resumes it, while Stop
 * settles the reservation and clears everything.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Sentry;
using ValheimMjolnir.Presentation;

internal static class StormSentry {
    internal const float StaminaCost = 50f;
    private static Player owner;
    private static ItemDrop.ItemData token;
    private static float end, next, angle, reach, headroom;
    /// <summary>
    /// A nonzero sentryCharacter marks an open reservation. The epoch and cooldown saved at Start
    /// let Stop settle it only if the testing switch hasn't been flipped since.
    /// </summary>
    private static long sentryCharacter; private static int sentryEpoch; private static float sentryCooldown;
    private static GameObject root; private static Transform anchor; private static Vector3 velocity; private static Quaternion upright;
    internal static bool IsActive => owner != null && root != null;
    internal static Transform NetworkRoot => root == null ? null : root.transform;
    internal static int NetworkQuality => token == null ? 0 : token.m_quality;
    internal static bool IsNetworkHand(Player p, Transform hand) => root != null && hand != null && hand.IsChildOf(root.transform);
    /// <summary>
    /// Returns -1 when p isn't the owner or the window has run out, which sets "no timer" apart
    /// from zero.
    /// </summary>
    internal static float HudRemaining(Player p) => owner == p && Time.time < end ? Mathf.Max(0f, end - Time.time) : -1f;
    internal static bool IsOwner(Player p) => IsActive && owner == p;
    internal static void Pause(bool equip) {
        // Returns early when there is no copy, so repeated calls do nothing; owner, token and end
        // are kept for a later resume.
        Player owner = StormSentry.owner; ItemDrop.ItemData token = StormSentry.token; if (root == null) return; UnityEngine.Object.Destroy(root); root = null; anchor = null;
        StormSentryVisual.Restore();
        if (equip && owner != null && !owner.IsDead() && token != null && token.m_durability > 0f && owner.GetInventory().GetAllItems().Contains(token) && owner.RightItem == null) owner.EquipItem(token, true);
        Debug.Log("Stormcaller Thunder Guard paused; remaining="+Mathf.Max(0f, end-Time.time));
    }
    /// <summary>
    /// The reservation is settled before Pause and before owner is cleared, so the owner-present
    /// flag it passes is still accurate; zeroing end makes HudRemaining return -1.
    /// </summary>
    internal static void Stop(bool equip) { if (sentryCharacter != 0) { if (sentryEpoch==StormPowerTest.Epoch) StormCooldownPersistence.EndReservation(sentryCharacter,"mjolnir.sentry",sentryCooldown,owner!=null); sentryCharacter=0; } Pause(equip); owner = null; token = null; end = next = 0f; }
    internal static void Start(MjolnirAbilityContext c) {
        Player p = c.Player; ItemDrop.ItemData itemData = p.RightItem; if (itemData == null || itemData.m_quality < 6 || !ValheimMjolnir.Items.MjolnirItemIdentity.IsMjolnir(itemData)) return;
        // v means this player still has an unexpired window, so this call resumes a paused power
        // without paying stamina or checking the cooldown.
        bool v = owner == p && Time.time < end;
        // A resume is refused while the copy still exists, or when the held hammer isn't the one
        // that opened the window.
        if (v && (IsActive || token != itemData)) return;
        if (!v && !c.Cooldowns.IsReady("mjolnir.sentry")) { c.Messages.Show(p, "Thunder Guard on cooldown.", 0L, 0f); return; }
        // Durability is tested first, so a failed durability check never charges stamina; the
        // message scales the base cost of 50 by quality.
        if (itemData.m_durability < 3f || (!v && !c.Stamina.TryPay(p, StaminaCost))) { c.Messages.Show(p, "Thunder Guard requires " + (StaminaCost * StormDamage.CostFactor(itemData.m_quality)) + " stamina and 3 durability.", 0L, 0f); return; }
        // A fresh start reserves the quality-scaled 600-second cooldown now, alongside the
        // 60-second window; a resume only makes sure the next strike is at least 1.5 s away.
        if (!v) { owner = p; token = itemData; end = Time.time + 60f; next = Time.time + 1.5f; sentryCharacter=StormCooldownPersistence.CharacterId(p); sentryEpoch=StormPowerTest.Epoch; sentryCooldown=c.Cooldowns.ScaledDuration(600f,itemData.m_quality); StormCooldownPersistence.Reserve(sentryCharacter,"mjolnir.sentry",sentryCooldown,60f); } else next = Mathf.Max(next, Time.time + 1.5f);
        Debug.Log("Stormcaller Thunder Guard "+(v?"resumed":"started")+"; remaining="+Mathf.Max(0f,end-Time.time));
        root = new GameObject("Jalledex_Mjolnir_Sentry"); root.transform.position = p.transform.position + Vector3.up * 1.75f;
        MjolnirHammerVisual.Attach(itemData.m_dropPrefab, root.transform);
        anchor = MjolnirEffects.FindHammerEffectAnchor(root) ?? root.transform; upright = Quaternion.identity;
        // When the hammer shape resolves, upright turns the grip-to-handle-top axis to point
        // straight up; a near-zero axis leaves identity.
        if (MjolnirChargeLightningFrame.For(anchor).TryResolve(out MjolnirChargeLightning.HammerShape shape)) { Vector3 raw = shape.Frame.TransformDirection(shape.HandleTop-shape.Grip); if (raw.sqrMagnitude>0.001f) upright = Quaternion.FromToRotation(raw.normalized,Vector3.up); }
        angle = 0f; reach = c.Config.SentryOrbitRadius.Value; headroom = 1.75f; velocity = Vector3.zero;
        p.UnequipItem(itemData, true); StormRunes.Apply(root.transform, itemData); c.Messages.Show(p, "Thunder Guard active.", 0L, 0f);
    }
    internal static void Tick(MjolnirAbilityContext c) {
        Player p = c.Player;
        // With no owner but an open reservation, Stop still settles the reservation.
        if (owner == null) { if (sentryCharacter != 0) Stop(false); return; }
        if (owner != p || p == null) { Stop(false); return; }
        // Death, expiry or losing the hammer ends the window; the hammer is re-equipped only if
        // the player is alive.
        if (p.IsDead() || Time.time >= end || token == null || !p.GetInventory().GetAllItems().Contains(token)) { Stop(!p.IsDead()); Debug.Log("Stormcaller Thunder Guard window ended; cooldown started."); return; }
        if (root == null) return;
        // Low durability or the player re-equipping the hammer only pauses, which leaves the
        // window open for a resume.
        if (token.m_durability < 3f) { Pause(false); return; }
        if (p.RightItem == token) { Pause(false); return; }
        // The angle advances by the configured speed in degrees per second and wraps into 0–360.
        float d = Time.deltaTime; angle = Mathf.Repeat(angle + c.Config.SentryOrbitSpeed.Value * d, 360f);
        float r = angle * Mathf.Deg2Rad; Vector3 dir2=new Vector3(Mathf.Cos(r),0,Mathf.Sin(r)), origin=p.transform.position;
        int guardMask=LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        // Height bobs by ±0.12 around 1.75, and an upward cast from 1.2 caps it 0.1 below any
        // ceiling: with a ceiling hit at 0.4, h becomes 1.2 + min(h−1.2, 0.3). Headroom drops at
        // once but rises back at only 1.5 units per second.
        float h=1.75f+Mathf.Sin(Time.time*1.7f)*0.12f; if(Physics.SphereCast(origin+Vector3.up*1.2f,0.28f,Vector3.up,out RaycastHit ceiling,h-1.2f+0.28f,guardMask,QueryTriggerInteraction.Ignore)) h=1.2f+Mathf.Max(0f,Mathf.Min(h-1.2f,ceiling.distance-0.1f)); headroom=h<headroom?h:Mathf.MoveTowards(headroom,h,d*1.5f);
        // In the same way, the radius shrinks at once to 0.1 short of a wall, never below 0.35,
        // and grows back at 2.5 units per second.
        Vector3 obstructed=origin+Vector3.up*headroom; float reachLimit=c.Config.SentryOrbitRadius.Value; if(Physics.SphereCast(obstructed-dir2*0.05f,0.28f,dir2,out RaycastHit side,reachLimit,guardMask,QueryTriggerInteraction.Ignore)) reachLimit=Mathf.Max(0.35f,side.distance-0.1f); reach=reachLimit<reach?reachLimit:Mathf.MoveTowards(reach,reachLimit,d*2.5f);
        // Beyond 12 units the copy snaps straight to the target position; closer than that, it is
        // smoothed toward it.
        Vector3 desired = obstructed + dir2 * reach; Vector3 position = Vector3.Distance(root.transform.position,desired)>12f?desired:Vector3.SmoothDamp(root.transform.position,desired,ref velocity,0.09f,45f,d);
        // The copy faces along the circle's tangent, and at quality 7 and above it is turned a
        // further 180 degrees.
        Quaternion rotation = Quaternion.LookRotation(new Vector3(-dir2.z,0,dir2.x),Vector3.up) * upright; if(token.m_quality>=7) rotation=Quaternion.AngleAxis(180f,Vector3.up)*rotation;
        root.transform.SetPositionAndRotation(position,rotation);
        // The strike timer resets even when no target is found, so strikes come at most once every
        // 1.5 seconds.
        if (Time.time < next) return; next = Time.time + 1.5f;
        List<Character> list = SentryTargeting.GetTargets(p, p.transform.position, 10f, int.MaxValue);
        Character target = null; float best = float.MaxValue;
        // The nearest target is measured by squared distance from the player, not from the hammer.
        foreach (Character character in list) { Vector3 delta = character.transform.position - p.transform.position; float dist = delta.sqrMagnitude; if(dist<best){best=dist;target=character;} }
        if (target == null) return;
        // Base lightning damage is 100, or 200 at quality 7 and above, multiplied by the quality
        // factor.
        float legacy = (token.m_quality >= 7 ? 200f : 100f) * StormDamage.DamageFactor(token.m_quality);
        HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_lightning = legacy }, m_point = target.GetCenterPoint(), m_ranged=true, m_blockable=false, m_dodgeable=false };
        hit.SetAttacker(p); target.Damage(hit);
        // Each strike costs 3 durability, floored at zero, and once durability falls below 3 the
        // next Tick pauses the power.
        token.m_durability = Mathf.Max(0f, token.m_durability - 3f);
        MjolnirEffects.CreateSilentLightningBolt(anchor != null ? anchor.position : root.transform.position, target.GetCenterPoint(), c.Config, 1.5f, 0.35f, 1.8f);
        StormThunderLegacy.SentrySound(target.GetCenterPoint(), c.Config.PowerAudioVolume.Value);
        c.Logger.LogInfo("Thunder Guard zap: "+legacy+", durability="+token.m_durability);
    }
}
