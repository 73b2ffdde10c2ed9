/*
 * Combines bolts, shockwaves, rings, flashes, sounds and the game's boss effects into the hammer's
 * larger moments: area strikes, planned strikes, slams, flight changes, summons and material hits.
 * Preset levels decide how many forks, branches and boss copies are added, and a power or charge
 * level chooses which thresholds fire. Timed sequences are passed to Schedule as delayed steps run
 * by a MjolnirPresentationStep sequence object. Ground-hugging effects first find a walkable
 * surface with TryFindEffectGround and are skipped when there is none.
 */
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Configuration;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    internal static void CreateAreaLightningImpact(Vector3 center, MjolnirConfig config, float scale)
    {
        var radius = config.LightningVisualRadius.Value;
        // Intensity is never below 0.1, and the main bolt's scale is never below 0.65.
        var intensity = Mathf.Max(0.1f, config.LightningEffectIntensity.Value * scale);
        CreateLightningBolt(
            center + Vector3.up * 18f, center, config, Mathf.Max(0.65f, intensity), false,
            config.LightningEffectDuration.Value, null);

        // Forks are 3 Low, 5 Medium, 10 Cinematic and 7 for any other preset, spread evenly round
        // a random starting angle.
        var forkCount = config.Performance.Value == PerformancePreset.Low ? 3 :
            config.Performance.Value == PerformancePreset.Medium ? 5 :
            config.Performance.Value == PerformancePreset.Cinematic ? 10 : 7;
        var forkPhase = Random.Range(0f, Mathf.PI * 2f);
        for (var index = 0; index < forkCount; index += 1)
        {
            // Even spacing plus up to 0.12 rad jitter; each fork lands 48 to 96% of the visual
            // radius from the centre.
            var angle = forkPhase + index * Mathf.PI * 2f / forkCount + Random.Range(-0.12f, 0.12f);
            var distance = radius * Random.Range(0.48f, 0.96f);
            var offset = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            var forkGround = center + offset + Vector3.up * 0.1f;
            CreateLightningBolt(
                forkGround + Vector3.up * Random.Range(7f, 13f), forkGround, config,
                Mathf.Max(0.3f, intensity * Random.Range(0.38f, 0.65f)), false,
                config.LightningEffectDuration.Value * 0.7f, null);
            // Every even-numbered fork also gets a thin ground-level arc from the centre, 4 arcs
            // for 7 forks.
            if (index % 2 == 0)
                CreateLightningBolt(
                    center + Vector3.up * 0.14f, forkGround + Vector3.up * 0.04f, config,
                    Mathf.Max(0.22f, intensity * 0.3f), false,
                    config.LightningEffectDuration.Value * 0.85f, null);
        }

        CreateImpactFlash(center, config, intensity);
        TryCreateVanillaEffect("vfx_HitSparks", center, Quaternion.identity);
        TryCreateVanillaEffect("sfx_eikthyr_attack", center, Quaternion.identity);
        CreateEikthyrStrikeAccent(center, config, scale);
        // Shake radius is at least 22, or twice the damage radius when that is larger.
        Shake(center, Mathf.Max(22f, config.LightningDamageRadius.Value * 2f), 0.7f * intensity, config);
    }

    internal static void CreatePlannedLightningStrike(Vector3 center, float radius, MjolnirConfig config, float scale)
    {
        // Power maps scale 0.65..1.5 onto 0..1; the 0.8 used by thunder rifts gives about 0.18.
        var power = Mathf.Clamp01(Mathf.InverseLerp(0.65f, 1.5f, scale));
        var intensity = Mathf.Clamp(config.LightningEffectIntensity.Value * Mathf.Lerp(0.85f, 1.8f, power), 0.1f, 3f);
        var impactPoint = center + Vector3.up * 0.08f;
        var spread = Random.insideUnitCircle * Mathf.Lerp(0.8f, 3.2f, power);
        // The main bolt starts 30 to 48 units up, offset by up to 0.8..3.2 units as power grows.
        var primarySource = impactPoint + new Vector3(spread.x, Mathf.Lerp(30f, 48f, power), spread.y);
        CreateLightningBolt(
            primarySource, impactPoint, config,
            Mathf.Clamp(intensity * 1.15f, 0.8f, 2.4f), true,
            config.LightningEffectDuration.Value * Mathf.Lerp(1f, 1.35f, power), null);

        var branchBase = config.Performance.Value == PerformancePreset.Low ? 0 :
            config.Performance.Value == PerformancePreset.Medium ? 2 :
            config.Performance.Value == PerformancePreset.Cinematic ? 4 : 3;
        // Branch base is 0 Low, 2 Medium, 4 Cinematic, 3 otherwise, scaled by 0.35..1 and rounded
        // up; base 3 at power 0.18 gives ceil(1.39) = 2.
        var branchCount = Mathf.CeilToInt(branchBase * Mathf.Lerp(0.35f, 1f, power));
        for (var index = 0; index < branchCount; index += 1)
        {
            // Each branch takes a random angle within its own slice of the circle, so branches do
            // not bunch together.
            var angle = (index + Random.Range(0.1f, 0.9f)) * Mathf.PI * 2f / Mathf.Max(1, branchCount);
            var side = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Vector3 start, end;
            // Unified branches start on the main path and end further down it, pushed sideways;
            // layered ones have both ends offset to the side.
            if (config.LightningBoltStyle.Value == LightningBoltStyle.Unified)
            {
                var ground = Random.Range(0.2f, 0.58f);
                start = Vector3.Lerp(primarySource, impactPoint, ground);
                end = Vector3.Lerp(
                    primarySource, impactPoint,
                    Mathf.Min(0.92f, ground + Random.Range(0.16f, 0.3f))) + side * Random.Range(1.5f, 4.5f);
            }
            else
            {
                start = Vector3.Lerp(primarySource, impactPoint, Random.Range(0.18f, 0.5f)) + side * Random.Range(1.5f, 4.5f);
                end = Vector3.Lerp(primarySource, impactPoint, Random.Range(0.62f, 0.86f)) + side * Random.Range(0.7f, 2.2f);
            }
            CreateLightningBolt(start, end, config, Mathf.Clamp(intensity * Random.Range(0.32f, 0.52f), 0.28f, 1.05f),
                false, config.LightningEffectDuration.Value * Random.Range(0.5f, 0.85f), null);
        }

        Vector3 groundPoint;
        // Ground forks and the shockwave appear only when a surface is found; the strike in the
        // air and the sounds are played either way.
        if (TryFindEffectGround(center, out groundPoint))
        {
            // Radius is limited by the configured visual radius and never below 0.75.
            var boundedRadius = Mathf.Max(0.75f, Mathf.Min(radius, config.LightningVisualRadius.Value));
            // Ground forks are 2 Low, and otherwise 3, 4 or 5 plus a share of power for Medium,
            // default and Cinematic, up to 5, 7 and 10.
            var groundBolts = config.Performance.Value == PerformancePreset.Low ? 2 :
                config.Performance.Value == PerformancePreset.Medium ? 3 + Mathf.RoundToInt(power * 2f) :
                config.Performance.Value == PerformancePreset.Cinematic ? 5 + Mathf.RoundToInt(power * 5f) :
                4 + Mathf.RoundToInt(power * 3f);
            var forkPhase = Random.Range(0f, Mathf.PI * 2f);
            for (var index = 0; index < groundBolts; index += 1)
            {
                var angle = forkPhase + index * Mathf.PI * 2f / groundBolts + Random.Range(-0.2f, 0.2f);
                var distance = boundedRadius * Random.Range(0.4f, 1f);
                // Each fork probes for ground 1.5 above its target point and is dropped if nothing
                // is found, so forks do not hang over ledges.
                if (TryFindEffectGround(groundPoint + new Vector3(Mathf.Cos(angle) * distance, 1.5f, Mathf.Sin(angle) * distance), out var branchGround))
                    CreateLightningBolt(
                        groundPoint + Vector3.up * Random.Range(0.1f, 0.35f),
                        branchGround + Vector3.up * 0.08f, config,
                        Mathf.Clamp(intensity * Random.Range(0.22f, 0.42f), 0.2f, 0.8f), false,
                        config.LightningEffectDuration.Value * Random.Range(0.65f, 1.05f), null);
            }

            CreateShockwave(
                groundPoint, boundedRadius * Mathf.Lerp(0.65f, 1f, power), config,
                Mathf.Lerp(0.7f, 1.25f, power));
        }

        CreateImpactFlash(center, config, intensity);
        TryCreateVanillaEffect("fx_lightningweapon_hit", center, Quaternion.identity, 7f, 14f);
        TryCreateVanillaEffect("fx_chainlightning_hit", center, Quaternion.identity, 7f, 14f);
        TryCreateVanillaEffect("vfx_HitSparks", center, Quaternion.identity, 7f, 14f);
        // Power of 0.45 or more adds chain spread and a forward shockwave on any preset but Low.
        if (power >= 0.45f && config.Performance.Value != PerformancePreset.Low)
        {
            TryCreateVanillaEffect(
                "fx_chainlightning_spread", center, Quaternion.identity, 7f, 14f);
            TryCreateBossVisual(
                "fx_eikthyr_forwardshockwave", center,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), config,
                Mathf.Lerp(0.55f, 0.9f, power), 1.5f, 2.5f);
        }
        // The stomp needs power of 0.85 or more and a preset above Medium in the enum's order.
        var bossImpact = power >= 0.85f && config.Performance.Value > PerformancePreset.Medium;
        if (bossImpact) TryCreateBossVisual(
            "fx_eikthyr_stomp", center, Quaternion.identity, config, 0.75f, 1.8f, 2.8f);
        PlayVanillaSound("sfx_weapons_lightning_impact", center);
        // Distant thunder is added only from power 0.65 up.
        if (power >= 0.65f) CreateDistantThunder(center, config);
        Shake(center, Mathf.Max(24f, radius * 2.25f), Mathf.Lerp(0.65f, 1.35f, power) * intensity, config);
    }

    private const int MaximumEffectGroundHits = 64;

    /// <summary>
    /// Finds the nearest walkable, non-character surface near a point and returns it lifted
    /// slightly off the surface.
    /// </summary>
    private static bool TryFindEffectGround(Vector3 candidate, out Vector3 groundPoint)
    {
        // The ray starts 3 above the point and runs 10 down, covering 3 above to 7 below.
        var hitCount = Physics.RaycastNonAlloc(
            candidate + Vector3.up * 3f, Vector3.down, EffectGroundHits, 10f, -5,
            QueryTriggerInteraction.Ignore);
        var hits = EffectGroundHits;
        // A full buffer means hits may have been cut off, so the query is repeated with the
        // allocating version and a one-time warning.
        if (hitCount == hits.Length)
        {
            hits = Physics.RaycastAll(
                candidate + Vector3.up * 3f, Vector3.down, 10f, -5,
                QueryTriggerInteraction.Ignore);
            hitCount = hits.Length;
            if (!effectGroundSaturationWarned)
            {
                effectGroundSaturationWarned = true;
                Debug.LogWarning(
                    $"Mjolnir effect ground ray exceeded {EffectGroundHits.Length} hits; " +
                    "using the complete allocating fallback.");
            }
        }

        var nearest = float.MaxValue;
        var nearestHit = new RaycastHit();
        // Characters are never treated as ground.
        for (var index = 0; index < hitCount; index += 1)
        {
            var hit = hits[index];
            // Hits steeper than a normal.y of 0.3 are rejected; the loop keeps the nearest
            // remaining hit itself instead of relying on hit order.
            if (hit.collider == null || hit.collider.isTrigger || hit.normal.y < 0.3f ||
                hit.collider.GetComponentInParent<Character>() != null ||
                hit.distance >= nearest) continue;
            nearest = hit.distance;
            nearestHit = hit;
        }

        // A hit more than 6.5 units above or below the point counts as no ground.
        if (nearest == float.MaxValue || Mathf.Abs(nearestHit.point.y - candidate.y) > 6.5f)
        {
            groundPoint = default;
            return false;
        }
        // Lifted 0.06 along the normal so effects placed there do not sink in.
        groundPoint = nearestHit.point + nearestHit.normal * 0.06f;
        return true;
    }

    /// <summary>
    /// Small randomly turned forward shockwave, scaled 0.2..0.36 by the clamped scale; skipped on
    /// Low.
    /// </summary>
    internal static void CreateEikthyrStrikeAccent(Vector3 center, MjolnirConfig config, float scale)
    {
        if (config.Performance.Value == PerformancePreset.Low) return;
        TryCreateBossVisual(
            "fx_eikthyr_forwardshockwave", center,
            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), config,
            Mathf.Lerp(0.2f, 0.36f, Mathf.Clamp01(scale)), 1.1f, 1.6f);
    }

    internal static void CreateThunderRiftImpact(
        Vector3 center,
        float radius,
        int segmentIndex,
        int totalSegments,
        MjolnirConfig config)
    {
        // Every segment gets a fixed-power strike; whether it also gets the boss stomp copy is
        // decided by the shared segment math under the preset's budget.
        CreatePlannedLightningStrike(center, radius, config, 0.8f);
        // Budgets are 2 Low, 4 Medium, 8 Cinematic and 6 otherwise.
        var visualBudget = config.Performance.Value == PerformancePreset.Low ? 2 :
            config.Performance.Value == PerformancePreset.Medium ? 4 :
            config.Performance.Value == PerformancePreset.Cinematic ? 8 : 6;
        if (BossDerivedPresentationMath.ShouldUseNativeSegmentVisual(segmentIndex, totalSegments, visualBudget))
            TryCreateBossVisual(
                "vfx_gdking_stomp", center, Quaternion.identity, config, 0.38f, 1.4f, 2f);
    }

    internal static void CreateRollingThunder(
        Vector3 center,
        float radius,
        float expansionSeconds,
        MjolnirConfig config)
    {
        if (config.Performance.Value > PerformancePreset.Medium)
            TryCreateBossVisual(
                "fx_Bonemass_aoe_start", center, Quaternion.identity, config, 0.42f, 1.3f, 1.9f);

        var steps = new MjolnirPresentationStep[3];
        for (var pulse = 0; pulse < steps.Length; pulse += 1)
        {
            // Copies the loop variable so each delayed step keeps its own pulse index.
            var index = pulse;
            steps[pulse] = new MjolnirPresentationStep(
                BossDerivedPresentationMath.RollingThunderDelay(index, expansionSeconds),
                () =>
                {
                    var pulseRadius = BossDerivedPresentationMath.RollingThunderRadius(radius, index);
                    // Pulse intensity grows 0.55, 0.73, 0.91 across the three pulses, and each
                    // pulse also draws a ring at the same radius.
                    CreateShockwave(center, pulseRadius, config, 0.55f + 0.18f * index);
                    CreateSlamRing(center, Vector3.up, pulseRadius, config);
                });
        }
        Schedule(steps);
    }

    internal static void CreateOverheadSlamDoublePulse(
        Vector3 center,
        Vector3 surfaceNormal,
        float radius,
        MjolnirConfig config)
    {
        if (config.Performance.Value > PerformancePreset.Medium)
            TryCreateBossVisual(
                "fx_QueenPierceGround", center,
                Quaternion.FromToRotation(Vector3.up, surfaceNormal), config, 0.45f, 1.1f, 1.6f);
        // The second pulse is a shockwave 0.2 s after the call.
        Schedule(new[] { new MjolnirPresentationStep(0.2f, () => CreateShockwave(center, radius, config, 0.82f)) });
    }

    internal static void CreatePillarRiseCadence(
        Vector3 center,
        float radius,
        MjolnirConfig config)
    {
        // Three rings 0.14 s apart at 55%, 77% and 99% of the radius.
        var steps = new MjolnirPresentationStep[3];
        for (var pulse = 0; pulse < steps.Length; pulse += 1)
        {
            var index = pulse;
            steps[pulse] = new MjolnirPresentationStep(
                index * 0.14f,
                () => CreateSlamRing(
                    center, Vector3.up, radius * (0.55f + 0.22f * index), config));
        }
        Schedule(steps);
    }

    internal static void CreateFlightTransition(
        Vector3 center,
        bool landing,
        MjolnirConfig config)
    {
        // Landing uses a larger effect, radius and intensity (0.5, 3.2, 0.7) than take-off (0.32,
        // 1.8, 0.4).
        var effectScale = landing ? 0.5f : 0.32f;
        if (config.Performance.Value != PerformancePreset.Low)
            TryCreateBossVisual(
                "fx_dragon_land", center, Quaternion.identity, config, effectScale, 1.2f, 1.8f);
        CreateShockwave(center, landing ? 3.2f : 1.8f, config, landing ? 0.7f : 0.4f);
    }

    internal static void CreateFlightChargeWake(Vector3 candidate, MjolnirConfig config)
    {
        // Needs both a non-Low preset and a surface; the short bolt drops 2.5 onto the found
        // point.
        if (config.Performance.Value != PerformancePreset.Low &&
            TryFindEffectGround(candidate, out var point))
        {
            CreateLightningBolt(
                point + Vector3.up * 2.5f, point, config, 0.28f, false, 0.14f, null);
            if (config.Performance.Value > PerformancePreset.Medium)
                TryCreateBossVisual(
                    "fx_Queen_BurrowUp", point, Quaternion.identity, config,
                    0.18f, 0.8f, 1.2f);
        }
    }

    internal static void CreateWorthinessAscension(
        Player player,
        WorthinessTier tier,
        MjolnirConfig config)
    {
        if (player == null || !player) return;
        var center = player.GetCenterPoint();
        TryCreateBossVisual(
            "fx_GP_Activation", center, player.transform.rotation, config, 0.72f, 2f, 3f);
        var tierIndex = (int)tier;
        // Tiers 1 to 4 pick one boss-stone effect each; any other tier gets none, and the Length
        // check below skips it.
        var stoneEffect = tierIndex < 1 || tierIndex > 4
            ? string.Empty
            : new[]
            {
                "fx_bossstone_activate_Eikthyr",
                "fx_bossstone_activate_TheElder",
                "fx_bossstone_activate_DragonQueen",
                "fx_bossstone_activate_Yagluth"
            }[tierIndex - 1];
        // The stone effect follows at 0.35 s and the player glow at 0.8 s, with the player's
        // rotation read when each step runs.
        if (stoneEffect.Length > 0 && config.Performance.Value != PerformancePreset.Low)
            Schedule(new[] { new MjolnirPresentationStep(0.35f, () =>
                TryCreateBossVisual(
                    stoneEffect, center, player.transform.rotation, config,
                    0.55f, 2f, 3f)) });
        if (config.Performance.Value > PerformancePreset.Medium)
            Schedule(new[] { new MjolnirPresentationStep(0.8f, () =>
                TryCreateBossVisual(
                    "fx_GP_Player", center, player.transform.rotation, config,
                    0.55f, 2.5f, 3.5f)) });
    }

    internal static void CreateSustainedLightningCadence(
        Vector3 start,
        Vector3 end,
        MjolnirConfig config,
        float intensity)
    {
        // Pulses are 0 Low, 5 Cinematic, 2 Medium and 3 otherwise, 0.1 s apart; Low returns before
        // anything is scheduled.
        var pulseCount = config.Performance.Value == PerformancePreset.Low ? 0 :
            config.Performance.Value == PerformancePreset.Cinematic ? 5 :
            config.Performance.Value == PerformancePreset.Medium ? 2 : 3;
        if (pulseCount <= 0) return;
        var steps = new MjolnirPresentationStep[pulseCount];
        for (var pulse = 0; pulse < pulseCount; pulse += 1)
        {
            var index = pulse;
            steps[pulse] = new MjolnirPresentationStep(
                index * 0.1f,
                () => CreateLightningBolt(
                    start + Random.insideUnitSphere * 0.18f,
                    end + Random.insideUnitSphere * 0.12f, config,
                    Mathf.Clamp(intensity * (0.42f + 0.08f * index), 0.22f, 0.85f),
                    false, 0.12f, null));
        }
        Schedule(steps);
    }

    /// <summary>
    /// Starts a sequence object that runs the steps; with no graphics device or no steps nothing is
    /// created.
    /// </summary>
    private static void Schedule(MjolnirPresentationStep[] steps)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || steps.Length == 0) return;
        new GameObject("Jalledex_Mjolnir_BossPresentationSequence")
            .AddComponent<MjolnirPresentationSequence>().Initialize(steps);
    }

    internal static void CreateSlamImpact(
        Vector3 center,
        Vector3 surfaceNormal,
        MjolnirConfig config,
        bool includeElderDebris = true)
    {
        // A near-zero normal falls back to up, and every slam effect is turned to match the
        // surface.
        var normal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
        var alignment = Quaternion.FromToRotation(Vector3.up, normal);
        TryCreateBossVisual("fx_eikthyr_stomp", center, alignment, config, 0.72f, 1.8f, 2.8f);
        if (includeElderDebris && config.Performance.Value != PerformancePreset.Low)
            TryCreateBossVisual("vfx_gdking_stomp", center, alignment, config, 0.58f, 1.6f, 2.4f);
        // The dragon landing copy needs a preset above Medium and reduced flashing off.
        if (!config.ReducedLightningFlash.Value &&
            config.Performance.Value > PerformancePreset.Medium)
            TryCreateBossVisual(
                "fx_dragon_land", center, alignment, config, 0.65f, 1.5f, 2.4f);
        var profile =
            LightningLightMath.Profile(MjolnirLightPhase.Slamming, 1f);
        MjolnirLighting.Flash(
            center + normal * 0.5f, profile.Intensity,
            config.LightningEffectDuration.Value, config);
    }

    internal static void CreateThrowRelease(
        Player player,
        Vector3 position,
        Vector3 direction,
        ThrowProfile profile,
        MjolnirConfig config)
    {
        var rotation = direction.sqrMagnitude > 0.001f
            ? Quaternion.LookRotation(direction)
            : Quaternion.identity;
        TryCreateVanillaEffect("sfx_eikthyr_attack", position, rotation);
        // From charge 0.55 a bolt starts 0.6 to 1.8 above the hand and is parented to the thrower;
        // shake grows from 0.08 to 0.24 with charge.
        if (profile.NormalizedCharge >= 0.55f)
            CreateLightningBolt(
                position + Vector3.up * Mathf.Lerp(0.6f, 1.8f, profile.NormalizedCharge),
                position, config,
                0.3f + profile.NormalizedCharge * 0.5f,
                false, null, player.transform);
        Shake(position, 10f, 0.08f + profile.NormalizedCharge * 0.16f, config);
    }

    internal static void CreateDramaticSummon(Player player, Vector3 hammerPosition, MjolnirConfig config)
    {
        // The reference point is just right of the eye, and the main bolt falls 22 units onto it.
        var reference = player.GetEyePoint() + player.transform.right * 0.35f;
        var initial = reference + Vector3.up * 22f;
        CreateLightningBolt(initial, reference, config, 1.6f, false, null, player.transform);
        // Side branches are 2 Low, 4 Medium, 8 Cinematic and 6 otherwise.
        var branches = config.Performance.Value == PerformancePreset.Low ? 2 : config.Performance.Value == PerformancePreset.Medium ? 4 : config.Performance.Value == PerformancePreset.Cinematic ? 8 : 6;
        for (var index = 0; index < branches; index += 1)
        {
            var between = Vector3.Lerp(initial, reference, Random.Range(0.12f, 0.72f));
            var target = between + Random.onUnitSphere * Random.Range(2f, 6f);
            // Branch ends are kept no lower than half a unit below the reference point.
            target.y = Mathf.Max(reference.y - 0.5f, target.y);
            CreateLightningBolt(between, target, config, Random.Range(0.45f, 0.85f), false, null, player.transform);
        }

        // The hammer gets its own strike only when it lies within 500 units of the player.
        if (Vector3.Distance(hammerPosition, reference) < 500f)
        {
            CreateLightningBolt(hammerPosition + Vector3.up * 12f, hammerPosition, config, 1.1f, false, null, null);
            if (config.Performance.Value != PerformancePreset.Low)
                TryCreateBossVisual("fx_Queen_BurrowUp", hammerPosition, Quaternion.identity, config, 0.42f, 1.25f, 2f);
        }

        PulseAbilityLightning(player, config);
        Shake(player.transform.position, 45f, 1.25f, config);
    }

    internal static void CreateDroppedHammerLightningShockwave(
        Vector3 hammerPosition,
        MjolnirConfig config)
    {
        TryCreateBossVisual("fx_eikthyr_stomp", hammerPosition, Quaternion.identity, config, 0.62f, 1.5f, 2.3f);
        CreateShockwave(hammerPosition, config.LightningShockwaveRadius.Value, config);
    }

    internal static void CreateMaterialImpact(
        Vector3 point,
        Vector3 normal,
        MjolnirImpactMaterial material,
        MjolnirConfig config,
        float normalizedCharge)
    {
        var rotation = normal.sqrMagnitude > 0.001f
            ? Quaternion.LookRotation(normal)
            : Quaternion.identity;
        // Wood, stone, metal and creature hits use the matching game effects; metal adds a small
        // bolt growing with charge, and protected hits get only a tiny bolt with no sound.
        switch (material)
        {
            case MjolnirImpactMaterial.LightWood:
            case MjolnirImpactMaterial.CoreWood:
            case MjolnirImpactMaterial.HeavyWood:
            case MjolnirImpactMaterial.Ship:
                TryCreateVanillaEffect("vfx_WoodHit", point, rotation);
                TryCreateVanillaEffect("sfx_wood_hit", point, rotation);
                break;
            case MjolnirImpactMaterial.Stone:
            case MjolnirImpactMaterial.ReinforcedStone:
            case MjolnirImpactMaterial.BlackMarble:
            case MjolnirImpactMaterial.Terrain:
                TryCreateVanillaEffect("vfx_RockHit", point, rotation);
                TryCreateVanillaEffect("sfx_rock_hit", point, rotation);
                break;
            case MjolnirImpactMaterial.IronReinforced:
            case MjolnirImpactMaterial.Metal:
                TryCreateVanillaEffect("vfx_MetalHit", point, rotation);
                TryCreateVanillaEffect("sfx_metal_blocked", point, rotation);
                CreateLightningBolt(point + normal * 0.5f, point, config, 0.3f + normalizedCharge * 0.3f);
                break;
            case MjolnirImpactMaterial.Creature:
                TryCreateVanillaEffect("vfx_HitSparks", point, rotation);
                break;
            case MjolnirImpactMaterial.Protected:
                CreateLightningBolt(point + normal * 0.4f, point, config, 0.22f);
                break;
        }
        // Charge of 0.9 or more adds a shockwave of radius 1.5 to 3.5 on every material except
        // protected ones.
        if (normalizedCharge >= 0.9f && material != MjolnirImpactMaterial.Protected)
            CreateShockwave(point, Mathf.Lerp(1.5f, 3.5f, normalizedCharge), config);
    }
}
