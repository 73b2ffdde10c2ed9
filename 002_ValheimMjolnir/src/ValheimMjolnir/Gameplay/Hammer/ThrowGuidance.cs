/*
 * Bends a thrown hammer's flight toward nearby eligible characters and can redirect it to a
 * further target, avoiding obstacles on the way. Steer runs each tick: it rereads config into
 * ThrowGuidanceSettings, keeps or acquires a target through ResolveTarget, and turns the velocity
 * by a rate-limited angle. When a sphere cast ahead hits something, Steer swaps in a detour
 * heading. TryChain points the hammer straight at a new target and counts chains, which Reset
 * clears. Phase reports whether the last tick was disengaged, tracking or deflecting.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Hammer;

internal sealed class ThrowGuidance(
    MjolnirConfig config, Transform self, 
    Func<Player?> owner, Func<Collider, bool> shouldIgnoreFoliage, 
    Func<Character, bool> isEligibleTarget)
{
    /// <summary>
    /// Default, terrain, piece and vehicle are the only layers probed for obstacles and line of
    /// sight.
    /// </summary>
    private static readonly int ObstacleLayers=LayerMask.GetMask("Default","terrain","piece","vehicle");
    /// <summary>
    /// One eight-hit buffer is shared by all casts and raycasts, so each query overwrites the last.
    /// </summary>
    private readonly RaycastHit[] probeHits = new RaycastHit[8];
    /// <summary>
    /// Reused by TrySelectDetour so the candidate list is not allocated on every call.
    /// </summary>
    private readonly Vector3[] candidateDirections = new Vector3[4];
    
    private Character? target;
    /// <summary>
    /// Time.time before which a lost target is not replaced, which limits how often Acquire scans
    /// every character.
    /// </summary>
    private float nextAcquisitionAt;
    private int chainsUsed;
    
    internal ThrowGuidancePhase Phase{get;private set;}
    /// <summary>
    /// Unity's bool conversion on a Character is false once it is destroyed, so a dead reference
    /// reads as null.
    /// </summary>
    internal Character? Target=>target!=null && target ? target:null;
    internal int ChainsUsed=>chainsUsed;
    
    internal void Reset()
    {
        target=null;
        nextAcquisitionAt=0;
        chainsUsed=0;
        Phase=ThrowGuidancePhase.Disengaged;
    }
    
    internal Vector3 Steer(Vector3 position,Vector3 velocity,float normalizedCharge,float deltaTime)
    {
        ThrowGuidanceSettings settings=ReadSettings();
        float speed=velocity.magnitude;
        // When the policy refuses tracking, the target is dropped, so a later tick must acquire
        // one again.
        if(!ThrowGuidancePolicy.CanTrack(ref settings,normalizedCharge,speed))
        {
            target=null;
            Phase=ThrowGuidancePhase.Disengaged;
            return velocity;
        }
        
        // Unit heading of the current flight. The speed is kept and reapplied at the end, so
        // guidance changes only direction.
        Vector3 currentHeading=velocity/speed;
        Character? desiredTarget=ResolveTarget(in settings,position,currentHeading);
        if(desiredTarget==null)
        {
            Phase=ThrowGuidancePhase.Disengaged;
            return velocity;
        }
        
        Vector3 toTarget=desiredTarget.GetCenterPoint()-position;
        float distance=toTarget.magnitude;
        // A target almost at the hammer's position gives no usable heading, so the flight
        // continues unchanged while still reporting Tracking.
        if(distance<=0.01f)
        {
            Phase=ThrowGuidancePhase.Tracking;
            return velocity;
        }
        
        Vector3 desiredHeading=toTarget/distance;
        // Strength comes from how well the heading lines up with the target within the cone and
        // from the distance within the radius. This tick's turn limit is derived from strength,
        // turn rate and deltaTime.
        float strength=ThrowGuidancePolicy.Strength01(
            Vector3.Dot(currentHeading,desiredHeading),settings.MagnetismConeDegrees,
            distance,settings.MagnetismRadius);
        
        float turn=ThrowGuidancePolicy.TurnDegrees(settings.MagnetismTurnRate,strength,deltaTime);
        Phase=ThrowGuidancePhase.Tracking;
        
        if(settings.AvoidanceEnabled)
        {
            // The obstacle probe is cut at the target's distance, so objects beyond the target
            // cause no detour.
            float probeDistance=ThrowGuidancePolicy.ProbeDistance(settings.AvoidanceProbeDistance,speed);
            if(TryDetectObstacle(position,currentHeading,Mathf.Min(probeDistance,distance),out RaycastHit hit))
            {
                // A detour replaces the target heading and raises the turn limit to at least the
                // deflection turn, which depends on where the hit lies within the probe distance.
                // If every detour is blocked, the velocity is returned unchanged.
                if(TrySelectDetour(position,desiredHeading,hit,in settings,out Vector3 detourHeading))
                {
                    desiredHeading=detourHeading;
                    turn=Mathf.Max(turn,ThrowGuidancePolicy.DeflectionTurnDegrees(
                        settings.MagnetismTurnRate,hit.distance,probeDistance,deltaTime));
                    Phase=ThrowGuidancePhase.Deflecting;
                }
                else
                    return velocity;
            }
        }
        
        if(turn<=0)
            return velocity;
        
        // RotateTowards with a magnitude delta of 0 changes only the direction, by at most turn
        // degrees; the result is rescaled to the original speed.
        Vector3 steered=Vector3.RotateTowards(currentHeading,desiredHeading,turn*Mathf.Deg2Rad,0f);
        return steered.normalized*speed;
    }
    
    internal bool TryChain(Vector3 position,Vector3 velocity,float normalizedCharge,out Vector3 chained)
    {
        chained=velocity;
        ThrowGuidanceSettings settings=ReadSettings();
        float speed=velocity.magnitude;
        // Near-zero speed is rejected first, so the division by speed below never divides by zero.
        if(speed<=0.01f||!ThrowGuidancePolicy.CanChain(ref settings,chainsUsed,normalizedCharge,speed))
            return false;
        
        // Searches along the current heading with the chain radius and cone, not the magnetism
        // ones.
        Character? candidate=Acquire(position,velocity/speed,settings.ChainRadius,settings.ChainConeDegrees);
        if(candidate==null)
            return false;
        
        Vector3 direction=candidate.GetCenterPoint()-position;
        if(direction.sqrMagnitude<=1e-4f)
            return false;
        
        // The chained character becomes the tracked target, and re-acquisition is pushed back one
        // interval. The new velocity points straight at the character's centre at the policy's
        // retained speed.
        chainsUsed++;
        target=candidate;
        nextAcquisitionAt=Time.time+ThrowGuidancePolicy.AcquisitionIntervalSeconds;
        Phase=ThrowGuidancePhase.Tracking;
        chained=direction.normalized*ThrowGuidancePolicy.ChainSpeed(speed,settings.ChainSpeedRetention);
        return true;
    }
    
    private ThrowGuidanceSettings ReadSettings()=>new(
        config.ThrowMagnetismEnabled.Value,config.ThrowMagnetismRadius.Value,config.ThrowMagnetismConeDegrees.Value,
        config.ThrowMagnetismTurnRate.Value,config.ThrowMagnetismMinimumSpeed.Value,config.ThrowMagnetismMinimumCharge.Value,
        config.ThrowChainingEnabled.Value,config.ThrowChainMaximumTargets.Value,config.ThrowChainRadius.Value,
        config.ThrowChainConeDegrees.Value,config.ThrowChainSpeedRetention.Value,config.ThrowChainMinimumCharge.Value,
        config.ThrowAvoidanceEnabled.Value,config.ThrowAvoidanceProbeDistance.Value,config.ThrowAvoidanceVerticalBias.Value);
    
    private Character? ResolveTarget(in ThrowGuidanceSettings settings,Vector3 position,Vector3 heading)
    {
        // A target that is still eligible, in range, inside the cone and in sight is kept without
        // rescanning. Otherwise it is dropped, and at most once per acquisition interval a fresh
        // scan picks a new target, which may be null.
        if(target!=null&&target&&IsStillWorthChasing(in settings,position,heading,target))
            return target;
        
        target=null;
        if(Time.time<nextAcquisitionAt) return null;
        nextAcquisitionAt=Time.time+ThrowGuidancePolicy.AcquisitionIntervalSeconds;
        target=Acquire(position,heading,settings.MagnetismRadius,settings.MagnetismConeDegrees);
        return target;
    }
    
    private bool IsStillWorthChasing(in ThrowGuidanceSettings settings,Vector3 position,Vector3 heading,Character candidate)
    {
        if(!isEligibleTarget(candidate))
            return false;
        
        Vector3 toTarget=candidate.GetCenterPoint()-position;
        float distance=toTarget.magnitude;
        return distance>0.01f&&ThrowGuidancePolicy.IsAcquirable(distance,settings.MagnetismRadius,
            Vector3.Dot(heading,toTarget/distance),settings.MagnetismConeDegrees,
            HasLineOfSight(position,toTarget/distance,distance));
    }
    
    private Character? Acquire(Vector3 position,Vector3 heading,float radius,float coneDegrees)
    {
        Character? best=null;
        float bestScore=float.MinValue;
        // Each candidate must be alive, eligible, farther than 0.01 and within both radius and
        // cone; the highest policy score wins. Line of sight is cast only for a candidate that
        // would beat the current best.
        foreach(Character candidate in Character.GetAllCharacters())
        {
            if(candidate==null||!candidate||!isEligibleTarget(candidate))
                continue;
            
            Vector3 toTarget=candidate.GetCenterPoint()-position;
            float distance=toTarget.magnitude;
            if(distance<=0.01f||distance>radius)
                continue;
            
            Vector3 direction=toTarget/distance;
            float dot=Vector3.Dot(heading,direction);
            if(!AbilityMath.IsInsideAimCone(dot,coneDegrees))
                continue;
            
            float score=ThrowGuidancePolicy.ScoreCandidate(distance,radius,dot);
            if(score<=bestScore||!HasLineOfSight(position,direction,distance))
                continue;
            
            best=candidate;
            bestScore=score;
        }
        return best;
    }
    
    private bool HasLineOfSight(Vector3 origin,Vector3 direction,float distance)
    {
        // The ray stops 0.5 short of the target point, clamped at 0: a target 3 units away is
        // checked over 2.5 units.
        int hitCount=Physics.RaycastNonAlloc(origin,direction,probeHits,
            Mathf.Max(0,distance-0.5f),ObstacleLayers,QueryTriggerInteraction.Ignore);
        for(int i=0;i<hitCount;i++)
            if(IsValidObstacle(probeHits[i].collider))
                return false;
        
        return true;
    }
    
    private bool TryDetectObstacle(Vector3 origin,Vector3 heading,float probeDistance,out RaycastHit firstHit)
    {
        firstHit=default;
        // A non-positive distance leaves nothing to probe.
        if(probeDistance<=0) return false;
        // Uses the recall probe radius, so throw and recall probes have the same thickness.
        int hitCount=Physics.SphereCastNonAlloc(origin,config.RecallProbeRadius.Value,heading,
            probeHits,probeDistance,ObstacleLayers,QueryTriggerInteraction.Ignore);
        float nearest=float.MaxValue;
        bool found=false;
        // Keeps the nearest valid hit, because the cast results are not ordered by distance.
        for(int i=0;i<hitCount;i++)
        {
            if(!IsValidObstacle(probeHits[i].collider)||probeHits[i].distance>=nearest)
                continue;
            
            nearest=probeHits[i].distance;
            firstHit=probeHits[i];
            found=true;
        }
        return found;
    }
    
    private bool TrySelectDetour(Vector3 origin,Vector3 targetDirection,RaycastHit obstacle,in ThrowGuidanceSettings settings,out Vector3 detour)
    {
        detour=targetDirection;
        Vector3 forward=targetDirection.normalized;
        // Uses the same frame as recall detours: world right replaces a zero cross product when
        // forward is vertical.
        Vector3 right=Vector3.Cross(Vector3.up,forward).normalized;
        if(right==Vector3.zero) right=Vector3.right;
        Vector3 up=Vector3.Cross(forward,right).normalized;
        
        candidateDirections[0]=(forward+up*0.6f).normalized;
        candidateDirections[1]=(forward+right*0.6f).normalized;
        candidateDirections[2]=(forward-right*0.6f).normalized;
        candidateDirections[3]=Vector3.ProjectOnPlane(forward,obstacle.normal).normalized;
        
        float best=float.MinValue;
        bool found=false;
        for(int i=0;i<candidateDirections.Length;i++)
        {
            Vector3 candidate=candidateDirections[i];
            // Sliding along a surface met head-on projects to nearly zero, so that candidate is
            // skipped.
            if(candidate.sqrMagnitude<=1e-4f)
                continue;
            
            // Each candidate is probed with the policy distance for zero speed and scored with the
            // recall scoring, with the held-side flag set to false. Blocked candidates are never
            // chosen, so the method returns false when all of them are blocked.
            bool blocked=TryDetectObstacle(origin,candidate,ThrowGuidancePolicy.ProbeDistance(settings.AvoidanceProbeDistance,0),out _);
            float score=RecallSteeringPolicy.ScoreCandidate(blocked,Vector3.Dot(candidate,forward),Vector3.Dot(candidate,Vector3.up),settings.AvoidanceVerticalBias,false);
            if(blocked||score<=best)
                continue;
            
            found=true;
            best=score;
            detour=candidate;
        }
        return found;
    }
    
    private bool IsValidObstacle(Collider hitCollider)
    {
        // Excludes null and trigger colliders, the hammer's own children, the owner's hierarchy,
        // ignorable foliage and anything under a Character.
        if(hitCollider==null||hitCollider.isTrigger||hitCollider.transform.IsChildOf(self))
            return false;
        
        Player? player=owner();
        if(player!=null&&player&&hitCollider.transform.IsChildOf(player.transform))
            return false;
        
        return !shouldIgnoreFoliage(hitCollider)&&hitCollider.GetComponentInParent<Character>()==null;
    }
}
