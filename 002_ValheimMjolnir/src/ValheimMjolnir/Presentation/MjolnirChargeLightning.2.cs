using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// The charging hammer's presentation: arcs crawling along the held hammer's handle,
  /// branches off its head, bolts angled toward the ground, a strike from the sky near
  /// full charge, light flashes, and mist clearing under a strong charge. Shapes are
  /// measured from the meshes under the anchor's parent.
  /// </summary>
  internal static class MjolnirChargeLightning
  {
    /// <summary>
    /// -1 means the mask has not been built yet. It is built on first use and then reused.
    /// </summary>
    private static int overheadMask = -1;
    private const float SkyHeightMinimum = 10f;
    private const float SkyHeightMaximum = 16f;

    /// <summary>
    /// The held hammer's shape measured from its mesh bounds, expressed in the local
    /// space of the measured renderer's transform.
    /// </summary>
    internal readonly struct HammerShape
    {
      internal HammerShape(
        Transform frame,
        Vector3 grip,
        Vector3 handleTop,
        Vector3 headCenter,
        Vector3 headExtents,
        Vector3 across,
        Vector3 across2,
        float handleRadius)
      {
        Frame = frame;
        Grip = grip;
        HandleTop = handleTop;
        HeadCenter = headCenter;
        HeadExtents = headExtents;
        Across = across;
        Across2 = across2;
        HandleRadius = handleRadius;
      }

      internal Transform Frame { get; }

      /// <summary>Near the end of the bounds opposite the head, along the haft axis.</summary>
      internal Vector3 Grip { get; }

      /// <summary>The haft-side end of the head's bounds.</summary>
      internal Vector3 HandleTop { get; }

      /// <summary>The center of the measured head bounds.</summary>
      internal Vector3 HeadCenter { get; }

      /// <summary>Half the measured head size along the three mesh axes.</summary>
      internal Vector3 HeadExtents { get; }

      /// <summary>
      /// A unit vector along one of the two mesh axes perpendicular to the haft.
      /// </summary>
      internal Vector3 Across { get; }

      /// <summary>
      /// The unit vector along the other perpendicular axis.
      /// </summary>
      internal Vector3 Across2 { get; }

      /// <summary>
      /// Half the haft's width, used to push handle arcs just off its surface.
      /// </summary>
      internal float HandleRadius { get; }

      // Frame-local to world.
      internal Vector3 World(Vector3 local)
      {
        return Frame.TransformPoint(local);
      }

      /// <summary>
      /// t runs from 0 at the grip to 1 at the handle top and is clamped. The point is placed
      /// 1.15–1.5 radii off the axis, so arcs run outside the handle.
      /// </summary>
      internal Vector3 OnHandle(float t, float angle)
      {
        return Vector3.LerpUnclamped(Grip, HandleTop, Mathf.Clamp01(t))
          + (Across * Mathf.Cos(angle) + Across2 * Mathf.Sin(angle))
            * this.HandleRadius * UnityEngine.Random.Range(1.15f, 1.5f);
      }

      /// <summary>The point where the ray from the head's center along the requested
      /// direction meets the head's bounding volume — the boxy head's real projection,
      /// not a sphere around it.</summary>
      internal Vector3 OnHead(Vector3 direction)
      {
        Vector3 extents = HeadExtents;
        float distance = float.MaxValue;
        // Each axis gives the distance at which the ray reaches that face, and the nearest face
        // wins. With extents (0.1, 0.2, 0.1) and direction (1, 0, 0) the hit is 0.1, pushed out 4%
        // to 0.104. A zero direction returns the center.
        for (int axis = 0; axis < 3; axis++)
        {
          if (Mathf.Abs(direction[axis]) > 0.0001f)
          {
            distance = Mathf.Min(distance, extents[axis] / Mathf.Abs(direction[axis]));
          }
        }
        return HeadCenter
          + direction * (distance == float.MaxValue ? 0f : distance * 1.04f);
      }
    }

    internal static void Discharge(
      Transform anchor,
      MjolnirConfig config,
      float charge,
      bool drawsSky)
    {
      MjolnirChargeLightningFrame frame = MjolnirChargeLightningFrame.For(anchor);
      HammerShape shape;
      if (!frame.TryResolve(out shape))
      {
        DischargeWithoutShape(anchor, config, charge);
        return;
      }
      bool low = config.Performance.Value == PerformancePreset.Low;
      // Low always draws 1 arc. Otherwise there is 1 arc, 2 above 0.45 charge, and 3 on Cinematic
      // above 0.75.
      int handleArcs = low ? 1
        : 1 + (charge > 0.45f ? 1 : 0) + (config.Performance.Value == PerformancePreset.Cinematic && charge > 0.75f ? 1 : 0);
      for (int i = 0; i < handleArcs; i++)
      {
        CrawlHandle(shape, config, charge);
      }
      // The chance is 0 at or below 0.2 charge and reaches 0.9 (0.5 on Low) at 0.9 charge. At 0.55
      // charge it is 0.5 × 0.9 = 0.45.
      if (UnityEngine.Random.value < Mathf.InverseLerp(0.2f, 0.9f, charge) * (low ? 0.5f : 0.9f))
      {
        DischargeHead(shape, config, charge);
      }
      if (drawsSky && charge >= 0.45f && Time.time >= frame.NextGroundStrikeAt)
      {
        // The interval is 0.55 s at 0.45 charge and 0.14 s at full charge, jittered ±30% and
        // doubled on Low. At full charge that gives 0.098–0.182 s.
        float interval = Mathf.Lerp(0.55f, 0.14f, Mathf.InverseLerp(0.45f, 1f, charge));
        frame.NextGroundStrikeAt = Time.time + UnityEngine.Random.Range(interval * 0.7f, interval * 1.3f) * (low ? 2f : 1f);
        StrikeGround(shape, config, charge);
      }
      if (drawsSky && charge >= 0.45f)
      {
        // Because this only runs from 0.45 charge, the radius here is 6.25 to 9. Each call keeps
        // clearing on for another 0.4 s.
        frame.ClearMist(Mathf.Lerp(4f, 9f, charge));
      }
      if (drawsSky && !low && charge >= 0.97f && Time.time >= frame.NextSkyStrikeAt)
      {
        // The timer is advanced before the strike, so a strike cancelled by a ceiling still uses
        // up this slot.
        frame.NextSkyStrikeAt = Time.time + UnityEngine.Random.Range(0.8f, 1.5f);
        StrikeFromSky(shape, config);
      }
    }

    /// <summary>Swift arcs racing along the handle, occasionally touching the head.</summary>
    private static void CrawlHandle(HammerShape shape, MjolnirConfig config, float charge)
    {
      float from = UnityEngine.Random.Range(0.02f, Mathf.Lerp(0.75f, 0.55f, charge));
      float step = UnityEngine.Random.Range(0.14f, Mathf.Lerp(0.35f, 0.9f, charge));
      // Most arcs run toward the head, and forward ends past 1 finish on the head. Backward arcs
      // go half as far and stop at the grip.
      float to = UnityEngine.Random.value < Mathf.Lerp(0.6f, 0.9f, charge)
        ? Mathf.Min(1.08f, from + step)
        : Mathf.Max(0f, from - step * 0.5f);
      float startAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
      float endAngle = startAngle + UnityEngine.Random.Range(1.2f, 3.4f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
      Vector3 start = shape.OnHandle(from, startAngle);
      Vector3 end = to <= 1f ? shape.OnHandle(to, endAngle) : shape.OnHead(UnityEngine.Random.onUnitSphere);
      MjolnirEffects.CreateDischargeArc(
        shape.World(start),
        shape.World(end),
        config,
        Mathf.Lerp(0.35f, 0.6f, charge),
        UnityEngine.Random.Range(0.07f, 0.13f),
        shape.Frame,
        Mathf.Lerp(0.14f, 0.22f, charge),
        3.5f);
    }

    /// <summary>A head branch arcing outward from the head's edge.</summary>
    private static void DischargeHead(HammerShape shape, MjolnirConfig config, float charge)
    {
      Vector3 direction = UnityEngine.Random.onUnitSphere;
      Vector3 origin = shape.OnHead(direction);
      Vector3 world = shape.World(origin);
      Transform frame = shape.Frame;
      // The outward direction is built in frame space, from the center through the origin, and
      // then converted so it can be added to the world point.
      Vector3 outward = (origin - shape.HeadCenter).normalized
        + UnityEngine.Random.onUnitSphere * 0.55f;
      outward = frame.TransformDirection(outward).normalized;
      float length = Mathf.Lerp(0.14f, 0.55f, charge) * UnityEngine.Random.Range(0.7f, 1.2f);
      Vector3 end = world + outward * length;
      float duration = UnityEngine.Random.Range(0.09f, 0.16f);
      MjolnirEffects.CreateDischargeArc(world, end, config, Mathf.Lerp(0.45f, 0.8f, charge), duration, shape.Frame, 0.3f, 2.4f);
      if (config.Performance.Value != PerformancePreset.Low && UnityEngine.Random.value < 0.4f + charge * 0.4f)
      {
        Vector3 branchOrigin = Vector3.Lerp(world, end, UnityEngine.Random.Range(0.35f, 0.6f));
        Vector3 branchEnd = branchOrigin + ((outward + UnityEngine.Random.onUnitSphere * 0.8f).normalized * length * UnityEngine.Random.Range(0.35f, 0.6f));
        MjolnirEffects.CreateDischargeArc(branchOrigin, branchEnd, config, 0.4f, duration * 0.8f, shape.Frame, 0.18f, 2.8f);
      }
      if (charge > 0.35f)
      {
        MjolnirLighting.Flash(world, Mathf.Lerp(0.08f, 0.26f, charge), duration + 0.05f, config, 2);
      }
    }

    /// <summary>A bolt from the hammer head angled down toward the ground, stopping short
    /// of any solid surface in its way.</summary>
    private static void StrikeGround(HammerShape shape, MjolnirConfig config, float charge)
    {
      bool low = config.Performance.Value == PerformancePreset.Low;
      Vector3 top = shape.World(shape.OnHead(UnityEngine.Random.onUnitSphere));
      float azimuth = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
      float depression = UnityEngine.Random.Range(18f, 55f) * Mathf.Deg2Rad;
      Vector3 direction = new Vector3(
        Mathf.Cos(azimuth) * Mathf.Cos(depression),
        -Mathf.Sin(depression),
        Mathf.Sin(azimuth) * Mathf.Cos(depression));
      // Reach grows from 4.5 at no charge to 10 at full charge, and the bolt length is 55–85% of
      // it.
      float reach = Mathf.Lerp(4.5f, SkyHeightMinimum, charge);
      float distance = reach * UnityEngine.Random.Range(0.55f, 0.85f);
      RaycastHit terrainHit;
      // The ray starts 0.3 along the bolt, and that 0.3 is added back to the hit distance. The
      // bolt then ends at 50–72% of the way to the surface. A hit at 5 gives 2.65–3.82.
      if (Physics.Raycast(top + direction * 0.3f, direction, out terrainHit, reach, SolidMask(), QueryTriggerInteraction.Ignore))
      {
        distance = Mathf.Min(distance, (terrainHit.distance + 0.3f) * UnityEngine.Random.Range(0.5f, 0.72f));
      }
      Vector3 end = top + direction * distance;
      float duration = UnityEngine.Random.Range(0.16f, 0.26f);
      float brightness = Mathf.Lerp(0.75f, 1.2f, charge);
      MjolnirEffects.CreateDischargeArc(top, end, config, brightness, duration, null, 0.42f, 1.9f);
      // Random.Range with integers excludes its upper bound. That gives 1–2 forks, or 1–3 above
      // 0.8 charge, and always 1 on Low.
      int forks = low ? 1 : UnityEngine.Random.Range(1, charge > 0.8f ? 4 : 3);
      for (int i = 0; i < forks; i++)
      {
        Vector3 forkOrigin = Vector3.Lerp(top, end, UnityEngine.Random.Range(0.2f, 0.6f));
        Vector3 forkDirection = (end - top).normalized + UnityEngine.Random.onUnitSphere * 0.9f;
        MjolnirEffects.CreateDischargeArc(
          forkOrigin,
          forkOrigin + forkDirection.normalized * Vector3.Distance(top, end) * UnityEngine.Random.Range(0.15f, 0.3f),
          config,
          brightness * 0.55f,
          duration * 0.8f,
          null,
          0.18f,
          2.4f);
      }
      MjolnirLighting.Flash(Vector3.Lerp(top, end, 0.6f), Mathf.Lerp(0.5f, 1.05f, charge), duration + 0.12f, config, 3);
    }

    private static int SolidMask()
    {
      if (overheadMask < 0)
      {
        overheadMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      }
      return overheadMask;
    }

    /// <summary>The full-charge moment: lightning pouring down onto the hammer head from
    /// an altitude varying between strikes — but never through a ceiling.</summary>
    private static void StrikeFromSky(HammerShape shape, MjolnirConfig config)
    {
      Vector3 target = shape.World(shape.HeadCenter);
      float altitude = UnityEngine.Random.Range(SkyHeightMinimum, SkyHeightMaximum);
      // The ray starts 0.8 above the head, and any solid within the chosen altitude cancels the
      // whole strike.
      if (Physics.Raycast(target + Vector3.up * 0.8f, Vector3.up, altitude, SolidMask(), QueryTriggerInteraction.Ignore))
      {
        return;
      }
      // The bolt's top is shifted up to 3 units sideways from the hammer.
      Vector2 planar = UnityEngine.Random.insideUnitCircle * 3f;
      Vector3 top = target + new Vector3(planar.x, altitude, planar.y);
      MjolnirEffects.CreateDischargeArc(top, target, config, 0.9f, 0.24f, null, 0.5f, 1.3f);
      Vector3 forkOrigin = Vector3.Lerp(top, target, UnityEngine.Random.Range(0.3f, 0.55f));
      Vector3 forkDirection = (Vector3.down + UnityEngine.Random.onUnitSphere * 0.9f).normalized;
      MjolnirEffects.CreateDischargeArc(
        forkOrigin,
        forkOrigin + forkDirection * altitude * UnityEngine.Random.Range(0.15f, 0.3f),
        config,
        0.5f,
        0.18f,
        null,
        0.3f,
        1.6f);
      MjolnirLighting.Flash(target, 0.55f, 0.24f, config, 3);
    }

    /// <summary>Hammers without a measurable mesh shape still show crawling current
    /// around their anchor point.</summary>
    private static void DischargeWithoutShape(Transform anchor, MjolnirConfig config, float charge)
    {
      // Arcs run between two random points 0.12–0.24 and 0.2–0.4 from the anchor, growing with
      // charge.
      Vector3 point = anchor.position;
      Vector3 from = point + UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.12f, 0.24f, charge);
      Vector3 to = point + UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.2f, 0.4f, charge);
      MjolnirEffects.CreateDischargeArc(from, to, config, Mathf.Lerp(0.4f, 0.7f, charge), UnityEngine.Random.Range(0.08f, 0.14f), anchor, 0.22f, 3f);
    }
  }
}
