/*
 * Lets the hammer's physics body pass through foliage by telling Unity physics to ignore
 * collisions between every actor collider and each nearby collider the classifier marks as
 * ignorable. PreparePassThrough gathers candidates from an overlap capsule around the hammer's
 * current capsule and from a sphere cast along its velocity. ShouldIgnore classifies each collider
 * once through FoliageCollisionPolicy and caches the answer. Ignore records the collider so the
 * collision-pair setup runs once per collider.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Hammer;

internal sealed class FoliageFilter
{
    private readonly CapsuleCollider actorCollider;
    private readonly Collider[] actorColliders;
    private readonly Rigidbody body;
    private readonly Transform self;
    private readonly RaycastHit[] probeHits = new RaycastHit[64];
    private readonly Collider[] overlapHits = new Collider[32];
    /// <summary>
    /// Colliders already passed to Physics.IgnoreCollision; a duplicate Add returns false and skips
    /// the work.
    /// </summary>
    private readonly HashSet<Collider> ignored = [];
    /// <summary>
    /// Per-collider verdict cache, filled by ShouldIgnore and not cleared in this class, so a
    /// collider keeps its first verdict.
    /// </summary>
    private readonly Dictionary<Collider, bool> classification = [];
    private static readonly int ViewBlockLayer = LayerMask.NameToLayer("viewblock");
    internal FoliageFilter(CapsuleCollider actorCollider, Collider[] actorColliders, Rigidbody body, Transform self){this.actorCollider=actorCollider;this.actorColliders=actorColliders;this.body=body;this.self=self;}
    internal void PreparePassThrough()
    {
        if(actorCollider==null||body==null||actorCollider.isTrigger) return;
        Vector3 center = self.TransformPoint(actorCollider.center);
        Vector3 direction = actorCollider.direction==0?self.right:actorCollider.direction==1?self.up:self.forward;
        // CapsuleCollider.direction values 0, 1 and 2 select the local X, Y and Z axes. With
        // height 2 and radius 0.5, segment is 0.5, so the end-cap centres sit 0.5 either side of
        // the centre; a height under twice the radius clamps segment to 0.
        float segment = Mathf.Max(0f,actorCollider.height*0.5f-actorCollider.radius);
        Vector3 start = center+direction*segment;
        Vector3 end = center-direction*segment;
        Collider[] hits = overlapHits;
        // The radius is padded by 0.04 so colliders just touching the capsule count. A full buffer
        // may mean results were cut off, so the allocating query is rerun to get them all.
        int count = Physics.OverlapCapsuleNonAlloc(start,end,actorCollider.radius+0.04f,hits,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
        if(count==hits.Length) {hits=Physics.OverlapCapsule(start,end,actorCollider.radius+0.04f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);count=hits.Length;}
        for(int i=0;i<count;i++){Collider hit=hits[i];if(hit!=null&&!IsActorCollider(hit)&&ShouldIgnore(hit))Ignore(hit);}
        Vector3 velocity = body.linearVelocity;
        if(velocity.sqrMagnitude<=0.0001f) return;
        // Looks ahead about two physics steps, and at least 1 unit: at speed 30 and a 0.02 s step
        // the cast is 1.2 units long.
        float sweep = Mathf.Max(1f,velocity.magnitude*Time.fixedDeltaTime*2f);
        RaycastHit[] swept = probeHits;
        int sweptCount = Physics.SphereCastNonAlloc(center,actorCollider.radius+0.04f,velocity.normalized,swept,sweep,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
        if(sweptCount==swept.Length)
        {
            swept=Physics.SphereCastAll(center,actorCollider.radius+0.04f,velocity.normalized,sweep,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
            sweptCount=swept.Length;
        }
        for(int i=0;i<sweptCount;i++)
        {
            Collider hit=swept[i].collider;
            if(hit!=null&&!IsActorCollider(hit)&&ShouldIgnore(hit)) Ignore(hit);
        }
    }
    internal bool ShouldIgnore(Collider hitCollider)
    {
        if(classification.TryGetValue(hitCollider,out bool cached)) return cached;
        // Building pieces, ships, terrain, logs, rocks and characters are passed as protected, and
        // Plant or Pickable marks owned vegetation. The policy weighs these flags together with
        // the names and the view-block layer.
        bool protectedGeometry = hitCollider.GetComponentInParent<Piece>()!=null||hitCollider.GetComponentInParent<WearNTear>()!=null||hitCollider.GetComponentInParent<Ship>()!=null||hitCollider.GetComponentInParent<Terrain>()!=null||hitCollider.GetComponentInParent<TreeLog>()!=null||hitCollider.GetComponentInParent<MineRock>()!=null||hitCollider.GetComponentInParent<MineRock5>()!=null||hitCollider.GetComponentInParent<Character>()!=null;
        bool ownedVegetation = hitCollider.GetComponentInParent<Plant>()!=null||hitCollider.GetComponentInParent<Pickable>()!=null;
        bool ignore = FoliageCollisionPolicy.ShouldIgnore(hitCollider.name,BuildColliderHierarchyName(hitCollider.transform),hitCollider.gameObject.layer==ViewBlockLayer,ownedVegetation,protectedGeometry);
        classification[hitCollider]=ignore;
        return ignore;
    }
    internal void Ignore(Collider foliageCollider)
    {
        if(!ignored.Add(foliageCollider)) return;
        foreach(Collider actor in actorColliders) if(actor!=null) Physics.IgnoreCollision(actor,foliageCollider,true);
    }
    private bool IsActorCollider(Collider candidate)
    {
        foreach(Collider actor in actorColliders) if(candidate==actor) return true;
        return false;
    }
    /// <summary>
    /// Joins up to eight names from the collider upward, each with a leading space, e.g. " Leaf
    /// Branch Tree", so the policy can match on ancestor names as well.
    /// </summary>
    private static string BuildColliderHierarchyName(Transform leaf)
    {
        string text = string.Empty;
        Transform current=leaf;
        for (int depth=0;current!=null&&depth<8;depth++,current=current.parent)
            text+=" "+current.name;
        return text;
    }
}
