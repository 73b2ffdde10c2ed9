/*
 * Drives a diving slam: each active tick checks the player, the held hammer and worthiness, pushes
 * the player downward and probes for ground. The first confirmed surface runs CompleteImpact once.
 * That method commits the finish command through the authority, marks the hammer Held and releases
 * slam state, then applies damage, radial lightning, a crater and effects inside an ability
 * sequence. Failed checks, the cancel key or the 30 s timeout go to Cancel instead, which commits
 * the same command with no impact effects.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class GroundSlamAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.groundslam";
    /// <summary>
    /// Downward speed cap in m/s; the descent only ever makes vertical velocity more negative.
    /// </summary>
    private const float DescentSpeed = -22f;
    private const float DescentTimeoutSeconds = 30f;
    /// <summary>
    /// Probe buffer; hits beyond 16 are dropped.
    /// </summary>
    private readonly RaycastHit[] groundProbeHits = new RaycastHit[16];
    private Player owner;
    /// <summary>
    /// Item held when the slam began; Tick cancels if the right hand holds anything else.
    /// </summary>
    private ItemDrop.ItemData token;
    private float started;
    /// <summary>
    /// Set when an impact begins; only Cancel and ForceCleanup clear it.
    /// </summary>
    private bool impactResolved;
    public string Id => AbilityId;
    public bool IsActive => owner != null;
    internal Player Owner => owner;

    public bool CanStart(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        // Refuses a second slam while one is running (owner is set), and needs the right hand to
        // hold the hammer.
        if (player == null || !player || owner != null
            || !context.Config.EnableGroundSlam.Value)
        {
            return false;
        }
        ItemDrop.ItemData held = player.RightItem;
        return held != null && MjolnirItemIdentity.IsMjolnir(held);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player == null || !player)
        {
            return AbilityStartResult.InvalidState;
        }
        if (!context.Config.EnableGroundSlam.Value)
        {
            return AbilityStartResult.Blocked;
        }

        ItemDrop.ItemData held = player.RightItem;
        if (held == null || !MjolnirItemIdentity.IsMjolnir(held)
            || !context.Worthiness.CanUse(player, held, true, true))
        {
            // Ends flight as well for an unworthy or non-hammer hand, not just this slam.
            context.Host.StopFlight(true, true);
            return AbilityStartResult.NotUnlocked;
        }
        if (!context.Stamina.CanPay(player, context.Config.LightningStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina", 0L, 0f);
            return AbilityStartResult.InsufficientStamina;
        }

        MjolnirAuthorityPreview preview = context.Authority.Preview(
            held,
            MjolnirCommand.BeginGroundSlam,
            nameof(Start));
        if (!preview.ShouldProceed)
        {
            return AbilityStartResult.Blocked;
        }
        // These flags record how far the start got, so rollback undoes only what ran.
        bool committed = false;
        bool flightStopped = false;
        try
        {
            context.Stamina.Pay(player, context.Config.LightningStamina.Value);
            MjolnirFlightController.For(player)?.BeginSlamWindup();
            context.Host.StopFlight(false, false);
            flightStopped = true;
            held.m_customData["com.jalledex.valheimmjolnir.state"]
                = "GroundSlam";
            owner = player;
            token = held;
            started = Time.time;
            impactResolved = false;
            context.Host.ClearTouchdownProtection();
            // From the commit on, rollback goes through Cancel instead of Abandon.
            context.Authority.Commit(preview);
            committed = true;
            ApplyDescentVelocity(player);
        }
        catch
        {
            RollbackFailedStart(context, held, preview, committed, flightStopped);
            throw;
        }
        context.Logger.LogDebug(
            "Mjolnir ground-slam descent started; " +
            "impact effects are deferred until confirmed contact.");
        return AbilityStartResult.Started;
    }

    private void RollbackFailedStart(
        MjolnirAbilityContext context,
        ItemDrop.ItemData held,
        MjolnirAuthorityPreview preview,
        bool committed,
        bool flightStopped)
    {
        // Once committed, rollback goes through the normal Cancel path; before a commit the
        // preview is abandoned instead.
        if (committed)
        {
            Cancel(context, AbilityCancelReason.ExceptionRecovery);
            return;
        }

        context.Authority.Abandon(preview, "exception");
        // If flight was already stopped, the held state is restored and an EndFlight command is
        // committed so the ride state matches.
        if (flightStopped)
        {
            held.m_customData["com.jalledex.valheimmjolnir.state"]
                = "Held";
            owner = null;
            token = null;
            started = 0f;
            MjolnirAuthorityPreview recovery = context.Authority.Preview(
                held,
                MjolnirCommand.EndFlight,
                "ground-slam-rollback");
            context.Authority.Commit(recovery);
        }
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        Player player = context.Player;
        if (player == null || !player || owner == null)
        {
            return;
        }
        // A change of player or held item, death, teleport, swimming or lost worthiness cancels
        // the slam as a conflict.
        if (owner != player || token == null
            || player.RightItem != token || player.IsDead()
            || player.IsTeleporting() || player.IsSwimming()
            || !context.Worthiness.CanUse(player, token, false, false))
        {
            Cancel(context, AbilityCancelReason.Conflict);
            return;
        }
        ApplyDescentVelocity(player);

        if (TryResolveSurface(player, out RaycastHit hit))
        {
            CompleteImpact(context, player, hit);
            return;
        }
        // The cancel key and the timeout are only checked when no surface was found this tick.
        if (context.Input.IsDown(context.Input.CancelAbility)
            || Time.time - started >= DescentTimeoutSeconds)
        {
            context.Logger.LogDebug(
                "Mjolnir ground slam cancelled before confirmed impact; " +
                "no impact effects were created.");
            Cancel(context, AbilityCancelReason.Manual);
        }
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    private static void ApplyDescentVelocity(Player player)
    {
        MjolnirFlightController controller = MjolnirFlightController.For(player);
        // Leaves motion alone while the flight controller owns it; missing or kinematic bodies are
        // also skipped.
        if (controller is { OwnsMotion: true })
        {
            return;
        }
        Rigidbody body = player.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic)
        {
            return;
        }
        Vector3 velocity = body.linearVelocity;
        // Min keeps any faster fall: a current -30 stays -30, while +5 or -10 become -22.
        velocity.y = Mathf.Min(velocity.y, DescentSpeed);
        body.linearVelocity = velocity;
    }

    private bool TryResolveSurface(Player player, out RaycastHit resolvedHit)
    {
        resolvedHit = default;
        // Requires the engine's grounded flag before probing, so passing close to a surface does
        // not count.
        if (!player.IsOnGround())
        {
            return false;
        }
        // Casts 2 m down from 0.65 m above the feet, covering about 1.35 m below them.
        int count = Physics.RaycastNonAlloc(
            player.transform.position + Vector3.up * 0.65f,
            Vector3.down,
            groundProbeHits,
            2f,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int index = 0; index < count; index++)
        {
            RaycastHit candidate = groundProbeHits[index];
            // Accepts the nearest hit that is not near-vertical (normal.y at least 0.25), not part
            // of the player and not another character.
            if (candidate.collider == null || candidate.distance >= nearest
                || candidate.normal.y < 0.25f
                || candidate.collider.transform.IsChildOf(player.transform)
                || candidate.collider.GetComponentInParent<Character>()
                    != null)
            {
                continue;
            }
            nearest = candidate.distance;
            resolvedHit = candidate;
        }
        return nearest < float.MaxValue;
    }

    private void CompleteImpact(
        MjolnirAbilityContext context,
        Player player,
        RaycastHit hit)
    {
        // Runs at most once per slam, and only for the slam's own owner and token.
        if (impactResolved || owner != player || token == null)
        {
            return;
        }

        // The flag is set before the authority call, so a rejected or failing impact cannot
        // re-enter.
        impactResolved = true;
        ItemDrop.ItemData currentToken = token;
        MjolnirAuthorityPreview preview = context.Authority.Preview(
            currentToken,
            MjolnirCommand.CompleteGroundSlam,
            nameof(CompleteImpact));
        if (!preview.ShouldProceed)
        {
            context.Logger.LogWarning(
                "Mjolnir ground-slam impact authority was rejected; " +
                "cancelling without impact effects.");
            Cancel(context, AbilityCancelReason.Conflict);
            return;
        }

        Vector3 point;
        Vector3 normal;
        Quaternion surfaceRotation;
        try
        {
            // If the commit fails, the preview is abandoned and the slam cancelled, so no damage
            // or effects happen without an accepted finish.
            context.Authority.Commit(preview);
        }
        catch (Exception exception)
        {
            context.Authority.Abandon(preview, "exception");
            context.Logger.LogError(
                $"Mjolnir ground-slam impact authority failed: {exception}");
            Cancel(context, AbilityCancelReason.ExceptionRecovery);
            return;
        }

        point = hit.point;
        // A degenerate normal falls back to straight up, so the rotation below is always defined.
        normal = hit.normal.sqrMagnitude > 0.001f
            ? hit.normal.normalized
            : Vector3.up;
        surfaceRotation = Quaternion.FromToRotation(Vector3.up, normal);
        // Slam state is released before damage and effects, so later exceptions cannot leave the
        // slam active; the sequence opened here is closed in the final finally.
        context.Host.BeginAbilitySequence();
        currentToken.m_customData["com.jalledex.valheimmjolnir.state"]
            = "Held";
        context.Host.BeginTouchdownProtection(player, 1f);
        owner = null;
        token = null;
        started = 0f;
        context.Logger.LogDebug(
            $"Mjolnir ground-slam impact confirmed at {point}.");

        // Gameplay and presentation sit in separate try blocks, so a failure in one still lets the
        // other run.
        try
        {
            context.Impact.DamageDestructiblesAt(
                player,
                point,
                context.Config.GroundSlamRadius.Value,
                context.Config.GroundSlamDamage.Value,
                false,
                0f,
                -1f,
                true,
                false,
                null);
            player.RaiseSkill(Skills.SkillType.Clubs, 2f);
            player.AddNoise(100f);
        }
        catch (Exception exception)
        {
            context.Logger.LogError(
                "Mjolnir ground-slam gameplay failed after completion: " +
                $"{exception}");
        }

        DeployGroundLightning(context, player, point);

        try
        {
            MjolnirTerrainCrater.TryCreate(
                point,
                ValheimMjolnir.Core.Gameplay.SlamCraterPolicy.Build(
                    context.Config.GroundSlamCraterRadius.Value,
                    context.Config.GroundSlamCraterDepth.Value,
                    1f));

            currentToken.m_shared.m_hitTerrainEffect.Create(
                point,
                surfaceRotation,
                null,
                1f,
                -1,
                default(ZDOID));
            Presentation.MjolnirEffects.CreateLightningBolt(
                point + Vector3.up * 18f,
                point,
                context.Config,
                1.2f);
            Presentation.MjolnirEffects.CreateSlamImpact(
                point,
                normal,
                context.Config,
                true);
            // Fear strength is the worthiness level divided by 100; level 50 gives 0.5.
            MjolnirFearWave.Apply(
                point,
                context.Worthiness.GetWorthinessLevel(player) / 100f,
                1f,
                context.Config);
            Presentation.MjolnirEffects.PulseAbilityLightning(
                player,
                context.Config);
            Presentation.MjolnirEffects.Shake(
                point,
                40f,
                1.25f,
                context.Config);
            Presentation.MjolnirAudio.Play(
                ValheimMjolnir.Core.Gameplay.MjolnirSoundCue.GroundSlamImpact,
                point,
                context.Config,
                1f,
                0f);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir ground-slam presentation failed: {exception}");
        }
        finally
        {
            context.Host.EndAbilitySequence();
        }
    }

    private static void DeployGroundLightning(
        MjolnirAbilityContext context,
        Player player,
        Vector3 center)
    {
        int branches = context.Config.GroundSlamLightningBranches.Value;
        float damage = context.Config.GroundSlamLightningDamage.Value;
        // Zero branches or zero damage skip the lightning entirely.
        if (branches <= 0 || damage <= 0f)
        {
            return;
        }

        context.Impact.DeployRadialLightning(
            player,
            center,
            branches,
            context.Config.GroundSlamRadius.Value,
            context.Config.GroundSlamLightningRadius.Value,
            damage,
            0f,
            1.1f);
    }

    public void Cancel(
        MjolnirAbilityContext context,
        AbilityCancelReason reason)
    {
        ItemDrop.ItemData currentToken = token;
        // With no token there is nothing to commit, so the preview stays null and only the fields
        // are reset.
        MjolnirAuthorityPreview preview = currentToken == null
            ? null
            : context.Authority.Preview(
                currentToken,
                MjolnirCommand.CompleteGroundSlam,
                nameof(Cancel));
        try
        {
            if (currentToken != null && currentToken.m_customData != null)
            {
                currentToken.m_customData[
                    "com.jalledex.valheimmjolnir.state"] = "Held";
            }
            if (preview != null)
            {
                context.Authority.Commit(preview);
            }
        }
        catch
        {
            // A failed commit abandons the preview and rethrows; the finally still resets the
            // fields, so the slam ends idle either way.
            if (preview != null)
            {
                context.Authority.Abandon(preview, "exception");
            }
            throw;
        }
        finally
        {
            owner = null;
            token = null;
            started = 0f;
            impactResolved = false;
        }
    }

    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try
        {
            Cancel(context, AbilityCancelReason.ExceptionRecovery);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir ground slam force cleanup failed: {exception}");
            // If Cancel throws, the fields are reset here and the exception is logged instead of
            // rethrown.
            owner = null;
            token = null;
            started = 0f;
            impactResolved = false;
        }
    }
}
