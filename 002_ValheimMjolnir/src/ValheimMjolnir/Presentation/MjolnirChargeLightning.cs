/*
 * Draws lightning around the hammer each time Discharge is called, scaling how much and how far
 * with a charge value from 0 to 1. Discharge gets the per-anchor MjolnirChargeLightningFrame,
 * which supplies the measured HammerShape and the ground and sky strike timers. Without a shape it
 * draws one small arc near the anchor instead. With a shape it draws handle crawls, maybe a head
 * discharge, rate-limited ground strikes, mist clearing and, near full charge, sky strikes, all
 * built from MjolnirEffects.CreateDischargeArc and MjolnirLighting.Flash. The Low preset cuts
 * counts and forks, and drawsSky gates everything after the head discharge.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Charge-scaled lightning swarming the hammer: crawls along the handle, head
/// discharges growing from 0.2, ground strikes from 0.45 and, outside the low
/// preset, sky strikes at full charge.
/// </summary>
internal static class MjolnirChargeLightning
{
    /// <summary>
    /// Cached layer mask. A value of -1 means it is not built yet, and SolidMask builds it on first
    /// use.
    /// </summary>
    private static int overheadMask = -1;
    /// <summary>
    /// Lower bound of the sky bolt height, and also the ground strike reach at full charge.
    /// </summary>
    private const float SkyHeightMinimum = 10f;
    private const float SkyHeightMaximum = 16f;

    internal static void Discharge(Transform anchor, MjolnirConfig config, float charge, bool drawsSky)
    {
        MjolnirChargeLightningFrame frame = MjolnirChargeLightningFrame.For(anchor);
        if (!frame.TryResolve(out HammerShape shape))
        {
            DischargeWithoutShape(anchor, config, charge);
            return;
        }

        bool low = config.Performance.Value == PerformancePreset.Low;
        // One crawl, plus one above 0.45 charge, plus one on Cinematic above 0.75. For example,
        // Cinematic at 0.8 gives 3. Low is forced to 1 below.
        int crawls = 1 + (charge > 0.45f ? 1 : 0)
            + (config.Performance.Value == PerformancePreset.Cinematic && charge > 0.75f ? 1 : 0);
        if (low)
        {
            crawls = 1;
        }
        for (int index = 0; index < crawls; index++)
        {
            CrawlHandle(shape, config, charge);
        }

        // The chance is zero at or below 0.2 charge and rises linearly to 0.9. For example, charge
        // 0.55 is halfway, giving a 0.45 chance per call, or 0.25 on Low.
        float headChance = Mathf.InverseLerp(0.2f, 0.9f, charge) * (low ? 0.5f : 0.9f);
        if (UnityEngine.Random.value < headChance)
        {
            DischargeHead(shape, config, charge);
        }

        if (drawsSky && charge >= 0.45f && Time.time >= frame.NextGroundStrikeAt)
        {
            // The interval shrinks from 0.55s at 0.45 charge to 0.14s at full charge. The next
            // strike time is jittered by ±30% and doubled on Low. At full charge that gives a wait
            // of 0.098–0.182s.
            float interval = Mathf.Lerp(0.55f, 0.14f, Mathf.InverseLerp(0.45f, 1f, charge));
            frame.NextGroundStrikeAt = Time.time + (UnityEngine.Random.Range(interval * 0.7f, interval * 1.3f) * (low ? 2f : 1f));
            StrikeGround(shape, config, charge);
        }

        // The radius lerps over the whole 0–1 charge range. With this gate it therefore runs from
        // 6.25 at 0.45 charge to 9 at full charge.
        if (drawsSky && charge >= 0.45f)
        {
            // Clears the mist around the hammer; the frame stops clearing shortly
            // after discharging stops.
            frame.ClearMist(Mathf.Lerp(4f, 9f, charge));
        }
        // Sky strikes need at least 0.97 charge and a non-Low preset, and wait 0.8–1.5s between
        // them.
        if (drawsSky && !low && charge >= 0.97f && Time.time >= frame.NextSkyStrikeAt)
        {
            frame.NextSkyStrikeAt = Time.time + UnityEngine.Random.Range(0.8f, 1.5f);
            StrikeFromSky(shape, config);
        }
    }

    /// <summary>
    /// One arc between two random points along the handle, sometimes ending on the head.
    /// </summary>
    private static void CrawlHandle(HammerShape shape, MjolnirConfig config, float charge)
    {
        // Start and span are handle fractions, with 0 at the grip and 1 at the top. Higher charge
        // lowers the start's upper limit and allows longer spans.
        float from = UnityEngine.Random.Range(0.02f, Mathf.Lerp(0.75f, 0.55f, charge));
        float span = UnityEngine.Random.Range(0.14f, Mathf.Lerp(0.35f, 0.9f, charge));
        // The arc climbs toward the head 60% to 90% of the time, depending on charge. The climb is
        // capped at 1.08, and any value past 1 ends on the head surface instead of the handle.
        float to = UnityEngine.Random.value < Mathf.Lerp(0.6f, 0.9f, charge)
            ? Mathf.Min(1.08f, from + span)
            : Mathf.Max(0f, from - (span * 0.5f));
        float angleFrom = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The end sits 1.2–3.4 radians around the handle from the start, in either direction, so
        // the arc wraps partway around.
        float angleTo = angleFrom + (UnityEngine.Random.Range(1.2f, 3.4f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f));
        Vector3 fromWorld = shape.OnHandle(from, angleFrom);
        Vector3 toWorld = to > 1f ? shape.OnHead(UnityEngine.Random.onUnitSphere) : shape.OnHandle(to, angleTo);
        // Endpoints are computed in the renderer's local space and converted to world, and the
        // renderer's transform is passed as the anchor.
        MjolnirEffects.CreateDischargeArc(shape.World(fromWorld), shape.World(toWorld), config,
            Mathf.Lerp(0.35f, 0.6f, charge), UnityEngine.Random.Range(0.07f, 0.13f),
            shape.Frame, Mathf.Lerp(0.14f, 0.22f, charge), 3.5f);
    }

    /// <summary>
    /// An arc from the head to a point just outside it, in a random direction biased
    /// outward from the head's centre, with an occasional fork.
    /// </summary>
    private static void DischargeHead(HammerShape shape, MjolnirConfig config, float charge)
    {
        Vector3 direction = UnityEngine.Random.onUnitSphere;
        Vector3 origin = shape.OnHead(direction);
        Vector3 originWorld = shape.World(origin);
        // The head point's local offset from the head centre is normalized, jittered by a random
        // vector of length 0.55, then turned into a world direction by the frame.
        Vector3 awayFromHandle = origin - shape.HeadCenter;
        awayFromHandle = shape.Frame.TransformDirection(awayFromHandle.normalized + (UnityEngine.Random.onUnitSphere * 0.55f)).normalized;
        // The base length runs from 0.14 to 0.55 with charge and is then scaled by 0.7–1.2.
        float length = Mathf.Lerp(0.14f, 0.55f, charge) * UnityEngine.Random.Range(0.7f, 1.2f);
        Vector3 end = originWorld + (awayFromHandle * length);
        float width = UnityEngine.Random.Range(0.09f, 0.16f);
        MjolnirEffects.CreateDischargeArc(originWorld, end, config,
            Mathf.Lerp(0.45f, 0.8f, charge), width,
            shape.Frame, 0.3f, 2.4f);
        // The fork chance is 0.4 + 0.4 × charge, for example 0.6 at half charge. There is never a
        // fork on Low.
        if (config.Performance.Value != PerformancePreset.Low && UnityEngine.Random.value < 0.4f + (charge * 0.4f))
        {
            Vector3 split = Vector3.Lerp(originWorld, end, UnityEngine.Random.Range(0.35f, 0.6f));
            Vector3 forked = awayFromHandle + (UnityEngine.Random.onUnitSphere * 0.8f);
            Vector3 splitEnd = split + (forked.normalized * length * UnityEngine.Random.Range(0.35f, 0.6f));
            MjolnirEffects.CreateDischargeArc(split, splitEnd, config,
                0.4f, width * 0.8f, shape.Frame,
                0.18f, 2.8f);
        }

        // A light flash is added only above 0.35 charge.
        if (charge > 0.35f)
        {
            MjolnirLighting.Flash(originWorld, Mathf.Lerp(0.08f, 0.26f, charge),
                width + 0.05f, config, 2);
        }
    }

    /// <summary>
    /// A bolt from the head toward a random tilted direction below it, stopping short
    /// of the first solid surface, with a few forks and a light flash.
    /// </summary>
    private static void StrikeGround(HammerShape shape, MjolnirConfig config, float charge)
    {
        bool low = config.Performance.Value == PerformancePreset.Low;
        Vector3 originWorld = shape.World(shape.OnHead(UnityEngine.Random.onUnitSphere));
        float heading = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        // The direction points 18–55° below horizontal at a random heading. The cos/sin form keeps
        // it unit length.
        float tilt = UnityEngine.Random.Range(18f, 55f) * Mathf.Deg2Rad;
        Vector3 direction = new(Mathf.Cos(heading) * Mathf.Cos(tilt),
            -Mathf.Sin(tilt),
            Mathf.Sin(heading) * Mathf.Cos(tilt));
        // Reach grows from 4.5 at no charge to 10 at full charge. The bolt itself is 55–85% of the
        // reach unless something solid is closer.
        float reach = Mathf.Lerp(4.5f, SkyHeightMinimum, charge);
        float length = reach * UnityEngine.Random.Range(0.55f, 0.85f);
        // The ray starts 0.3 ahead along the direction, and that 0.3 is added back to the hit
        // distance below.
        if (Physics.Raycast(originWorld + (direction * 0.3f), direction, out RaycastHit hit,
                reach, SolidMask(), QueryTriggerInteraction.Ignore))
        {
            // A hit limits the bolt to 50–72% of the distance to the surface, so it stops short of
            // it. For example, a hit at 2.7 allows 1.5–2.16.
            length = Mathf.Min(length, (hit.distance + 0.3f) * UnityEngine.Random.Range(0.5f, 0.72f));
        }

        Vector3 end = originWorld + (direction * length);
        float width = UnityEngine.Random.Range(0.16f, 0.26f);
        float intensity = Mathf.Lerp(0.75f, 1.2f, charge);
        MjolnirEffects.CreateDischargeArc(originWorld, end, config, intensity, width,
            null, 0.42f, 1.9f);
        // Integer Random.Range excludes its maximum. That gives 1–2 forks, 1–3 above 0.8 charge,
        // and always 1 on Low.
        int forks = low ? 1 : UnityEngine.Random.Range(1, charge > 0.8f ? 4 : 3);
        for (int index = 0; index < forks; index++)
        {
            Vector3 split = Vector3.Lerp(originWorld, end, UnityEngine.Random.Range(0.2f, 0.6f));
            // Each fork heads roughly along the main bolt, heavily jittered, and runs 15–30% of
            // the bolt's length from a point 20–60% along it.
            Vector3 forked = (end - originWorld).normalized + (UnityEngine.Random.onUnitSphere * 0.9f);
            Vector3 splitEnd = split + (forked.normalized * Vector3.Distance(originWorld, end) * UnityEngine.Random.Range(0.15f, 0.3f));
            MjolnirEffects.CreateDischargeArc(split, splitEnd, config,
                intensity * 0.55f, width * 0.8f, null, 0.18f, 2.4f);
        }

        // The flash sits 60% of the way from the head to the bolt's end.
        MjolnirLighting.Flash(Vector3.Lerp(originWorld, end, 0.6f), Mathf.Lerp(0.5f, 1.05f, charge),
            width + 0.12f, config, 3);
    }

    private static int SolidMask()
    {
        // Built once and shared by the ground and sky raycasts.
        if (overheadMask < 0)
        {
            overheadMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        return overheadMask;
    }

    /// <summary>At full charge, a bolt from the open sky down to the hammer head.</summary>
    private static void StrikeFromSky(HammerShape shape, MjolnirConfig config)
    {
        Vector3 chest = shape.World(shape.HeadCenter);
        float sky = UnityEngine.Random.Range(SkyHeightMinimum, SkyHeightMaximum);
        // Casts straight up from 0.8 above the head centre for the chosen sky height. Any solid
        // hit cancels the strike.
        if (Physics.Raycast(chest + (Vector3.up * 0.8f), Vector3.up, sky,
                SolidMask(), QueryTriggerInteraction.Ignore))
        {
            return; // sheltered: no sky to strike from
        }

        // The bolt starts at the random height, offset up to 3 units sideways.
        Vector2 offset = UnityEngine.Random.insideUnitCircle * 3f;
        Vector3 origin = chest + new Vector3(offset.x, sky, offset.y);
        MjolnirEffects.CreateDischargeArc(origin, chest, config, 0.9f, 0.24f,
            null, 0.5f, 1.3f);
        // A fork splits off partway down and reaches further down.
        Vector3 fork = Vector3.Lerp(origin, chest, UnityEngine.Random.Range(0.3f, 0.55f));
        Vector3 forkDirection = (Vector3.down + (UnityEngine.Random.onUnitSphere * 0.9f)).normalized;
        // The fork length is 15–30% of the sky height, not of the bolt's actual length.
        Vector3 forkEnd = fork + (forkDirection * sky * UnityEngine.Random.Range(0.15f, 0.3f));
        MjolnirEffects.CreateDischargeArc(fork, forkEnd, config, 0.5f, 0.18f,
            null, 0.3f, 1.6f);
        MjolnirLighting.Flash(chest, 0.55f, 0.24f, config, 3);
    }

    /// <summary>An arc near the anchor when the hammer's shape cannot be measured.</summary>
    private static void DischargeWithoutShape(Transform anchor, MjolnirConfig config, float charge)
    {
        Vector3 center = anchor.position;
        // Both endpoints lie on spheres around the anchor, of radius 0.12–0.24 and 0.2–0.4,
        // growing with charge.
        Vector3 from = center + (UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.12f, 0.24f, charge));
        Vector3 to = center + (UnityEngine.Random.onUnitSphere * Mathf.Lerp(0.2f, 0.4f, charge));
        MjolnirEffects.CreateDischargeArc(from, to, config,
            Mathf.Lerp(0.4f, 0.7f, charge), UnityEngine.Random.Range(0.08f, 0.14f),
            anchor, 0.22f, 3f);
    }

    /// <summary>The hammer's handle and head measured in the local space of its renderer.</summary>
    internal readonly struct HammerShape
    {
        /// <summary>
        /// All points are in Frame's local space. Across and Across2 are the unit axes
        /// perpendicular to the handle, as built by Measure.
        /// </summary>
        internal HammerShape(Transform frame, Vector3 grip, Vector3 handleTop, Vector3 headCenter,
            Vector3 headExtents, Vector3 across, Vector3 across2, float handleRadius)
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

        internal Vector3 Grip { get; }

        internal Vector3 HandleTop { get; }

        internal Vector3 HeadCenter { get; }

        internal Vector3 HeadExtents { get; }

        internal Vector3 Across { get; }

        internal Vector3 Across2 { get; }

        internal float HandleRadius { get; }

        internal Vector3 World(Vector3 local)
        {
            return Frame.TransformPoint(local);
        }

        internal Vector3 OnHandle(float t, float angle)
        {
            // Builds a radial direction around the handle at the given angle. It clamps t to 0–1
            // and places the point 1.15–1.5 handle radii out.
            Vector3 radial = (Across * Mathf.Cos(angle)) + (Across2 * Mathf.Sin(angle));
            return Vector3.LerpUnclamped(Grip, HandleTop, Mathf.Clamp01(t))
                + (radial * HandleRadius * UnityEngine.Random.Range(1.15f, 1.5f));
        }

        internal Vector3 OnHead(Vector3 direction)
        {
            // Scales the direction until it meets the first face of the head box, then pushes out
            // 4%. For example, extents (0.1, 0.2, 0.2) and direction (0.6, 0.8, 0) give
            // min(0.1/0.6, 0.2/0.8) = 0.167, so the point lands at the centre plus the direction
            // times 0.173.
            float scale = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(direction[axis]) > 0.0001f)
                {
                    scale = Mathf.Min(scale, HeadExtents[axis] / Mathf.Abs(direction[axis]));
                }
            }

            // A zero direction leaves scale at MaxValue and yields the head centre itself.
            return HeadCenter + (direction * (scale == float.MaxValue ? 0f : scale * 1.04f));
        }
    }
}
