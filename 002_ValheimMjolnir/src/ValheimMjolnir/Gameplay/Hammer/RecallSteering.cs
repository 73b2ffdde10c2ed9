/*
 * Steers a recalled hammer toward its owner, turning aside from obstacles found by sphere casts
 * and smoothing the chosen heading over frames. The caller reports the distance each tick to
 * UpdateProgress. Once ShouldUseFallback reports too long without progress, EnterFallback makes
 * CalculateDirection aim straight at the target until a clear path appears. Otherwise
 * CalculateDirection probes ahead, scores four detour directions when blocked, and keeps a
 * preferred detour side through RecallSteeringPolicy. All casts share one eight-entry hit buffer,
 * and IsValidObstacle decides which hits count.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Hammer;

internal sealed class RecallSteering(MjolnirConfig config, Transform self, Func<Player?> owner,Func<Collider,bool> shouldIgnoreFoliage)
{
    /// <summary>
    /// Shared by every cast below, so each query overwrites the previous results; at most eight
    /// hits are seen per cast.
    /// </summary>
    private readonly RaycastHit[] probeHits = new RaycastHit[8];
    
    /// <summary>
    /// Detour side currently favoured. ScoreCandidate tells the policy which candidate matches it,
    /// and detourSideLockTimer counts how long the side has been held.
    /// </summary>
    private RecallDetourSide activeDetourSide = RecallDetourSide.None;
    private float detourSideLockTimer;
    private Vector3 smoothedDirection = Vector3.zero;
    private Collider? currentObstacle;
    /// <summary>
    /// Time spent without getting closer, advanced by UpdateProgress and compared with
    /// RecallStuckDetectionTime to decide on the fallback.
    /// </summary>
    private float noProgressTimer;
    /// <summary>
    /// Starts at float.MaxValue so the first reported distance is smaller than it.
    /// </summary>
    private float lastDistanceToTarget = float.MaxValue;
    private bool fallbackActive;
    
    internal void Reset()
    {
        activeDetourSide = RecallDetourSide.None;
        detourSideLockTimer = 0;
        smoothedDirection = Vector3.zero;
        currentObstacle = null;
        noProgressTimer = 0;
        lastDistanceToTarget = float.MaxValue;
        fallbackActive = false;
    }
    
    internal void UpdateProgress(float distanceToTarget,float deltaTime)
    {
        noProgressTimer = RecallSteeringPolicy.AdvanceNoProgressTimer(distanceToTarget, lastDistanceToTarget, noProgressTimer, deltaTime);
        lastDistanceToTarget = distanceToTarget;
    }
    
    internal bool ShouldUseFallback()=>RecallSteeringPolicy.ShouldUseFallback(
        config.RecallSteeringEnabled.Value,
        noProgressTimer,
        config.RecallStuckDetectionTime.Value);
    
    internal void EnterFallback()=>fallbackActive=true;
    
    internal bool IsFallbackActive=>fallbackActive;
    
    /// <summary>
    /// The direct and fallback branches return targetDirection as given and also store it as the
    /// smoothed heading, so a later blend starts from it.
    /// </summary>
    internal Vector3 CalculateDirection(Vector3 hammerPosition,Vector3 targetDirection,Vector3 currentVelocity,float distance,float deltaTime, float recallHoldSeconds)
    {
        if(RecallSteeringPolicy.ShouldSteerDirectly(
            config.RecallSteeringEnabled.Value,
            distance,
            config.RecallCatchDecelerationDistance.Value,
            recallHoldSeconds))
        {
            smoothedDirection=targetDirection;
            return targetDirection;
        }
        
        if(fallbackActive)
        {
            // Fallback ends once the whole remaining distance is clear. Reset then clears all
            // steering state, including fallbackActive, and normal steering continues in this same
            // tick.
            if(HasClearPath(hammerPosition,targetDirection,distance))
            {
                fallbackActive=false;
                Reset();
            }
            else
            {
                smoothedDirection=targetDirection;
                return targetDirection;
            }
        }
        
        float speed=currentVelocity.magnitude;
        Vector3 preferredDirection=targetDirection;
        
        if(TryDetectForwardObstacle(hammerPosition,targetDirection,currentVelocity,speed,
                out RaycastHit primaryHit))
            preferredDirection=SelectAvoidanceDirection(hammerPosition,targetDirection,primaryHit);
        else if(currentObstacle!=null)
        {
            // Nothing lies ahead now, but an obstacle was seen before. The current detour heading
            // is kept until the direct path to the target is clear, and then the obstacle and side
            // are forgotten.
            bool pathClear=HasClearPath(hammerPosition,targetDirection,distance);
            
            if(pathClear)
            {
                currentObstacle=null;
                activeDetourSide=RecallDetourSide.None;
            }
            else preferredDirection=smoothedDirection;
        }
        
        float blendFactor=RecallSteeringPolicy.SteeringFactor(
            config.RecallSteeringResponsiveness.Value,
            deltaTime);
        
        // On the first steered tick there is no heading to blend from, and Slerp from a zero
        // vector has nothing to rotate, so it is seeded with the target direction.
        if(smoothedDirection==Vector3.zero) 
            smoothedDirection=targetDirection;
        
        // Slerp moves part of the way toward the preferred heading each tick, by the fraction the
        // policy derives from responsiveness and deltaTime, which keeps turns smooth.
        smoothedDirection=Vector3.Slerp(smoothedDirection,preferredDirection,blendFactor).normalized;
        return smoothedDirection;
    }
    
    private bool HasClearPath(Vector3 origin,Vector3 direction,float distance)
    {
        // Casts the full distance to the target on the obstacle layers, ignoring triggers; any hit
        // that IsValidObstacle accepts means the path is blocked.
        int hitCount=Physics.SphereCastNonAlloc(
            origin,
            config.RecallProbeRadius.Value,
            direction,
            probeHits,
            distance,
            LayerMask.GetMask("Default","terrain","piece","vehicle"),
            QueryTriggerInteraction.Ignore
        );
        
        for(int i=0;i<hitCount;i++)
            if(IsValidObstacle(probeHits[i].collider))
                return false;
        
        return true;
    }
    
    private bool TryDetectForwardObstacle(Vector3 origin,Vector3 targetDirection,Vector3 currentVelocity,float speed,out RaycastHit firstHit)
    {
        firstHit=default;
        // Probes along the actual motion when moving faster than 1 unit per second, otherwise
        // along the target direction. The reach grows with speed and is capped at 20: probe
        // distance 5 at speed 40 gives 5 + 6 = 11.
        Vector3 detectionDirection=speed>1f?currentVelocity.normalized:targetDirection;
        float detectionDistance=Mathf.Min(config.RecallProbeDistance.Value+speed*0.15f,20f);
        
        int hitCount=Physics.SphereCastNonAlloc(
            origin,
            config.RecallProbeRadius.Value,
            detectionDirection,
            probeHits,
            detectionDistance,
            LayerMask.GetMask("Default","terrain","piece","vehicle"),
            QueryTriggerInteraction.Ignore
        );
        
        float nearestDistance=float.MaxValue;
        bool foundObstacle=false;
        
        // Keeps the nearest valid hit, because the non-allocating cast does not order its results
        // by distance.
        for(int i=0;i<hitCount;i++)
        {
            if(!IsValidObstacle(probeHits[i].collider)) continue;
            if(probeHits[i].distance>=nearestDistance) continue;

            nearestDistance=probeHits[i].distance;
            firstHit=probeHits[i];
            foundObstacle=true;
        }
        
        if(foundObstacle)
        {
            currentObstacle=firstHit.collider;
            return true;
        }
        
        return false;
    }
    
    private Vector3 SelectAvoidanceDirection(Vector3 origin,Vector3 targetDirection,RaycastHit primaryHit)
    {
        Vector3 forward=targetDirection.normalized;
        // Builds a frame around the target direction. When that direction points straight up or
        // down, the cross product is zero and world right is used instead.
        Vector3 right=Vector3.Cross(Vector3.up,forward).normalized;
        if(right==Vector3.zero)
            right=Vector3.right;
        
        Vector3 up=Vector3.Cross(forward,right).normalized;
        
        // The candidates are the target direction tilted by 0.6 toward up, right and left, plus
        // the target direction slid along the obstacle's surface.
        Vector3[] candidates=
        [
            (forward+(up*0.6f)).normalized,
            (forward+(right*0.6f)).normalized,
            (forward-(right*0.6f)).normalized,
            Vector3.ProjectOnPlane(targetDirection,primaryHit.normal).normalized
        ];
        
        RecallDetourSide[] sides=[RecallDetourSide.Above,RecallDetourSide.Right,RecallDetourSide.Left,RecallDetourSide.None];

        float bestScore=float.MinValue;
        Vector3 bestDirection=candidates[0];
        RecallDetourSide candidateSide=RecallDetourSide.Above;
        
        // A score must be strictly higher to win, so on ties the earlier candidate (above, then
        // right, then left) is kept.
        for(int i=0;i<candidates.Length;i++)
        {
            float score=ScoreCandidate(origin,candidates[i],targetDirection,sides[i]);

            if(score<=bestScore) continue;
            bestScore=score;
            bestDirection=candidates[i];
            candidateSide=sides[i];
        }
        
        // The side changes only when the policy does not hold the current one; holding adds one
        // fixed step to the lock timer. The best candidate is returned either way, and the active
        // side is used in later scoring.
        if(RecallSteeringPolicy.ShouldHoldDetourSide(activeDetourSide,candidateSide,detourSideLockTimer))
            detourSideLockTimer += Time.fixedDeltaTime;
        else
        {
            activeDetourSide=candidateSide;
            detourSideLockTimer=0;
        }
        
        return bestDirection;
    }
    
    private float ScoreCandidate(Vector3 origin,Vector3 candidateDirection,Vector3 targetDirection,RecallDetourSide side)
    {
        // Checks 80% of the probe distance along the candidate; with a probe distance of 5 that is
        // 4 units.
        float checkDistance=config.RecallProbeDistance.Value*0.8f;
        bool hasObstacle=false;
        
        int hitCount=Physics.SphereCastNonAlloc(
            origin,
            config.RecallProbeRadius.Value,
            candidateDirection,
            probeHits,
            checkDistance,
            LayerMask.GetMask("Default","terrain","piece","vehicle"),
            QueryTriggerInteraction.Ignore
        );
        
        for(int i=0;i<hitCount;i++)
        {
            if(!IsValidObstacle(probeHits[i].collider)) continue;
            hasObstacle=true;
            break;
        }
        
        // Passes how closely the candidate follows the target, how much it points up, the vertical
        // bias, and whether it matches the held detour side.
        return RecallSteeringPolicy.ScoreCandidate(
            hasObstacle,
            Vector3.Dot(candidateDirection,targetDirection),
            Vector3.Dot(candidateDirection,Vector3.up),
            config.RecallVerticalBias.Value,
            side==activeDetourSide);
    }
    
    /// <summary>
    /// Triggers, the hammer's own children, the owner's hierarchy, ignorable foliage and anything
    /// under a Character are not counted as obstacles.
    /// </summary>
    internal bool IsValidObstacle(Collider hitCollider)
    {
        if(hitCollider.isTrigger) return false;
        
        Transform hitTransform=hitCollider.transform;
        Transform hammerTransform=self;
        
        if(hitTransform.IsChildOf(hammerTransform)) return false;
        
        Player? player=owner();
        if(player!=null&&hitTransform.IsChildOf(player.transform)) return false;
        if(shouldIgnoreFoliage(hitCollider)) return false;
        
        Character? character=hitCollider.GetComponentInParent<Character>();
        
        return character==null;
    }
}
