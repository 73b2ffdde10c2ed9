using UnityEngine;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// Per-hammer charge lightning state, attached to the hammer effect anchor's GameObject.
  /// Measures the hammer's mesh under the anchor's parent once, keeps the strike timers,
  /// and drives a mist clearer near the hammer that stops shortly after the last request.
  /// </summary>
  internal sealed class MjolnirChargeLightningFrame : MonoBehaviour
  {
    private Renderer source;
    private MjolnirChargeLightning.HammerShape shape;
    private bool resolved;
    private bool unresolvable;
    private MjolnirMistClearer mistClearer;
    /// <summary>
    /// Clearing stays on until this time, and every ClearMist request pushes it later.
    /// </summary>
    private float clearMistUntil;

    // Strike cadence for this hammer.

    internal float NextSkyStrikeAt { get; set; }

    internal float NextGroundStrikeAt { get; set; }

    internal void ClearMist(float radius)
    {
      if (this.mistClearer == null)
      {
        // If Attach returns null, nothing happens now and the next request tries to attach again.
        this.mistClearer = MjolnirMistClearer.Attach(this.transform);
        if (this.mistClearer == null)
        {
          return;
        }
      }
      this.mistClearer.SetRadius(radius);
      this.mistClearer.SetClearing(true);
      this.clearMistUntil = Time.time + 0.4f;
    }

    private void Update()
    {
      if (this.mistClearer != null && Time.time > this.clearMistUntil)
      {
        // This runs every frame after the deadline, so SetClearing(false) is called repeatedly
        // while idle.
        this.mistClearer.SetClearing(false);
      }
    }

    // Create-or-get: the frame persists across discharge ticks for a given anchor.
    internal static MjolnirChargeLightningFrame For(Transform anchor)
    {
      MjolnirChargeLightningFrame frame = anchor.GetComponent<MjolnirChargeLightningFrame>();
      return frame != null
        ? frame
        : anchor.gameObject.AddComponent<MjolnirChargeLightningFrame>();
    }

    internal bool TryResolve(out MjolnirChargeLightning.HammerShape result)
    {
      // The cached shape is reused only while its renderer and frame transform still exist.
      // Otherwise the mesh is measured again.
      if (this.resolved && this.source != null && this.shape.Frame != null)
      {
        result = this.shape;
        return true;
      }
      result = default;
      // A failed measurement is never retried for this component.
      if (this.unresolvable)
      {
        return false;
      }
      this.resolved = Measure(out this.shape, out this.source);
      this.unresolvable = !this.resolved;
      result = this.shape;
      return this.resolved;
    }

    private bool Measure(
      out MjolnirChargeLightning.HammerShape measured,
      out Renderer renderer)
    {
      measured = default;
      renderer = null;
      Transform anchor = this.transform;
      // Only the named effect anchor is measured. Any other anchor becomes permanently
      // unresolvable.
      if (anchor.name != "Jalledex_Mjolnir_HammerEffectAnchor" || anchor.parent == null)
      {
        return false;
      }
      Mesh mesh = null;
      float best = 0f;
      // Inactive renderers, the anchor's own effects, and particle, line and trail renderers are
      // skipped, so only the hammer's mesh is measured.
      foreach (Renderer candidate in anchor.parent.GetComponentsInChildren<Renderer>(false))
      {
        if (candidate.transform.IsChildOf(anchor)
          || candidate is ParticleSystemRenderer
          || candidate is LineRenderer
          || candidate is TrailRenderer)
        {
          continue;
        }
        Mesh candidateMesh = candidate is SkinnedMeshRenderer skinned
          ? skinned.sharedMesh
          : candidate is MeshRenderer
            ? candidate.GetComponent<MeshFilter>()?.sharedMesh
            : null;
        if (candidateMesh == null)
        {
          continue;
        }
        // This is the squared diagonal of the mesh's own bounds, so transform scale does not
        // affect which mesh is picked.
        float area = candidateMesh.bounds.size.sqrMagnitude;
        if (area > best)
        {
          best = area;
          mesh = candidateMesh;
          renderer = candidate;
        }
      }
      if (mesh == null || renderer == null)
      {
        return false;
      }
      Bounds bounds = mesh.bounds;
      Vector3 size = bounds.size;
      // The longest axis is the haft. Ties favour x, then y.
      int axis = size.x >= size.y && size.x >= size.z
          ? 0
          : size.y >= size.z ? 1 : 2;
      int second = (axis + 1) % 3;
      int third = (axis + 2) % 3;
      // A mesh that is flat along its longest axis has no usable haft.
      if (size[axis] <= 0.0001f)
      {
        return false;
      }
      // Tip and grip are the ends of the bounds along the longest axis; HeadSign picks
      // which end carries the head.
      float sign = HeadSign(mesh, bounds, axis);
      Vector3 towardHead = Vector3.zero;
      towardHead[axis] = sign;
      Vector3 across = Vector3.zero;
      across[second] = 1f;
      Vector3 across2 = Vector3.zero;
      across2[third] = 1f;
      Vector3 tip = bounds.center + towardHead * (size[axis] * 0.5f);
      Vector3 grip = bounds.center - towardHead * (size[axis] * 0.5f);
      // The head reaches back from the tip by the smaller cross-section size, but never
      // more than 45% of the length.
      float transverse = Mathf.Min(size[second], size[third]);
      // For a length of 1 with a cross-section of 0.3 × 0.2, the head is 0.2 deep and its center
      // sits 0.1 back from the tip. A 0.6 × 0.5 cross-section is capped at 0.45.
      float displacement = Mathf.Min(transverse, size[axis] * 0.45f);
      Vector3 handleTop = tip - towardHead * displacement;
      Vector3 headCenter = tip - towardHead * (displacement * 0.5f);
      Vector3 headExtents = Vector3.zero;
      headExtents[axis] = displacement * 0.5f;
      headExtents[second] = size[second] * 0.5f;
      headExtents[third] = size[third] * 0.5f;
      // Ten percent of the thinner cross-section, kept between 0.012 and 0.04. A width of 0.2
      // gives 0.02.
      float handleRadius = Mathf.Clamp(transverse * 0.1f, 0.012f, 0.04f);
      // The grip moves 4% of the haft toward the head, off the very end of the bounds.
      Vector3 grip2 = Vector3.Lerp(grip, handleTop, 0.04f);
      measured = new MjolnirChargeLightning.HammerShape(
          renderer.transform, grip2, handleTop, headCenter, headExtents,
          across, across2, handleRadius);
      return true;
    }

    // The head end is the half whose vertices lie farther from the long axis on average;
    // an unreadable mesh falls back to whichever bounds end lies farther from the origin.
    private static float HeadSign(Mesh mesh, Bounds bounds, int axis)
    {
      try
      {
        if (mesh.isReadable)
        {
          Vector3[] points = mesh.vertices;
          int second = (axis + 1) % 3;
          int third = (axis + 2) % 3;
          double positiveRim = 0d;
          double negativeRim = 0d;
          int positiveCount = 0;
          int negativeCount = 0;
          foreach (Vector3 point in points)
          {
            float transverseX = point[second] - bounds.center[second];
            float transverseZ = point[third] - bounds.center[third];
            // Squared distance is enough here, because only the two halves' averages are compared.
            double radius = transverseX * transverseX + transverseZ * transverseZ;
            if (point[axis] >= bounds.center[axis])
            {
              positiveRim += radius;
              positiveCount++;
            }
            else
            {
              negativeRim += radius;
              negativeCount++;
            }
          }
          // If every vertex falls on one side, neither average exists and the bounds fallback
          // below decides.
          if (positiveCount > 0 && negativeCount > 0)
          {
            return (positiveRim / positiveCount) >= (negativeRim / negativeCount) ? 1f : -1f;
          }
        }
      }
      catch (System.Exception)
      {
      }
      // Any exception while reading vertices also ends up at this fallback.
      return Mathf.Abs(bounds.max[axis]) >= Mathf.Abs(bounds.min[axis]) ? 1f : -1f;
    }
  }
}
