/*
 * Holds the whole flight tuning set as a plain mutable struct, grouped by concern from hover
 * through emergency cancellation. Create builds a set from seven configured inputs. A few fields
 * scale from cruise speed, sprint speed or acceleration, a few are floored or capped, and the rest
 * are fixed numbers. Because this is a struct, each copy carries its own values, so changing a
 * field on one copy leaves the other copies as they were.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

public struct FlightTuning
{
    // --- Section A: Hover preservation ---
    public float HoverEnterSpeed;
    public float HoverExitSpeed;
    // --- Section B: Forward acceleration curve & deceleration ---
    public float CruiseSpeed;
    public float SprintSpeed;
    public float HighSpeedEnter;
    public float HighSpeedExit;
    public float MaxSafeSpeed;
    public float MaxAccel;
    public float BrakeAccel;
    public float AccelCurveFloor;
    public float MomentumDrag;
    public float ReverseThreshold;
    // --- Section C: Steering authority ---
    public float HorizontalResponse;
    public float VerticalResponse;
    public float BankResponse;
    public float LatAccelLimit;
    public float MinTurnRate;
    public float MaxTurnRate;
    public float MaxBankDegrees;
    public float YawRateLow;
    public float YawRateHigh;
    public float StrafeAuthority;
    // --- Section D: Vertical control & pitch ---
    public float PitchDeadzone;
    public float MaxClimbAngle;
    public float VerticalIntentSpeed;
    public float HoverFrequency;
    public float HoverSway;
    public float HoverSwayRate;
    public float HoverGroundClearance;
    // --- Section E: Launch pull ---
    public float EntryClearance;
    public float EntryAccel;
    public float MaxEntryCarry;
    public float EntryHeadroom;
    public float PullAccelMin;
    public float PullAccelMax;
    public float PullSpeedMin;
    public float PullSpeedMax;
    public float PullDecay;
    public float PullSpentThreshold;
    public float PullTurnRate;
    // --- Section F: Collision feedback ---
    public float MinProbe;
    public float MaxProbe;
    public float GlanceAngle;
    public float GlanceKeep;
    public float RecontactGrace;
    public float HardCollisionSpeed;
    public float ObstructionSpeed;
    public float CapsuleRadius;
    public float CapsuleHeight;
    public float SkinWidth;
    public float MomentumRetention;

    // --- Section G: Glide mode (hands-off reduced-lift descent) ---
    public float GlideDrag;
    public float GlideGravityMultiplier;
    public float GlideSteeringStrength;
    public float ControlledDescentSpeed;

    // --- Section H: Controlled descent & staged landing ---
    public float DescentAcceleration;
    public float MaximumDescentSpeed;
    public float LandingProbe;
    public float LandingAssistDamping;
    public float MaximumSafeLandingSpeed;
    public float TouchdownVy;
    public float LandingMaxSlide;
    public float MaximumLandingSlopeDegrees;
    public float GroundContactConfirmationSeconds;
    public float LandingBlend;
    public float GroundedReleaseSpeed;

    // --- Section I: Emergency cancellation ---
    public float CancelGravity;
    public float CancelTerminalVy;

    public float SlamWindupSeconds;
    /// <summary>
    /// Create gives this a negative value (-22), while every other speed it sets is positive.
    /// </summary>
    public float SlamDescentSpeed;

    /// <summary>
    /// Each configured input feeds only a few fields. launchPull reaches only EntryAccel, with a
    /// floor of 6. collisionWarningDistance reaches only MaxProbe. hardCollisionSpeed reaches only
    /// HardCollisionSpeed, with a floor of 1. steeringRadiansPerSecond reaches only the turn-rate
    /// pair.
    /// </summary>
    public static FlightTuning Create(
        float cruiseSpeed,
        float acceleration,
        float sprintMultiplier,
        float steeringRadiansPerSecond,
        float hardCollisionSpeed,
        float collisionWarningDistance,
        float launchPull)
    {
        // Cruise has a floor of 1, so every field scaled from it stays positive. Sprint multiplies
        // cruise by a multiplier that also has a floor of 1, so for finite inputs SprintSpeed is
        // at least CruiseSpeed. Example: cruise 10 with multiplier 1.5 gives sprint 15 and
        // MaxSafeSpeed 21.75.
        float cruise = Math.Max(1, cruiseSpeed);
        float sprint = cruise * Math.Max(1, sprintMultiplier);
        // BrakeAccel is 1.35 times this value, LatAccelLimit is 1.1 times, and PullAccelMin and
        // PullAccelMax are 0.6 and 1.7 times. Example: acceleration 20 gives 27, 22, 12 and 34.
        float maxAccel = Math.Max(1, acceleration);
        // MaxTurnRate takes the larger of this value and 4.5, so it never falls below MinTurnRate.
        // Example: steering 2 gives 2 and 4.5, while steering 6 gives 6 for both.
        float minYaw = Math.Max(0.3f, steeringRadiansPerSecond);

        // Some values are capped or floored. VerticalIntentSpeed is capped at 14: cruise 10 gives
        // 5.5, and cruise 30 gives 14 instead of 16.5. MaxProbe is at least 6: a warning distance
        // of 2 gives 12, and 0.5 gives 6. ControlledDescentSpeed is at least 5, so cruise 10 gives
        // 5 instead of 3.
        return new FlightTuning
        {
            HoverEnterSpeed       = 2.4f,
            HoverExitSpeed        = 4.6f,
            CruiseSpeed           = cruise,
            SprintSpeed           = sprint,
            HighSpeedEnter        = cruise * 1.04f,
            HighSpeedExit         = cruise * 0.82f,
            MaxSafeSpeed          = sprint * 1.45f,
            MaxAccel              = maxAccel,
            BrakeAccel            = maxAccel * 1.35f,
            AccelCurveFloor       = 0.5f,
            MomentumDrag          = 0.55f,
            ReverseThreshold      = 2f,
            HorizontalResponse    = 0.18f,
            VerticalResponse      = 0.32f,
            BankResponse          = 0.22f,
            LatAccelLimit         = maxAccel * 1.1f,
            MinTurnRate           = minYaw,
            MaxTurnRate           = Math.Max(minYaw, 4.5f),
            MaxBankDegrees        = 34f,
            YawRateLow            = 240f,
            YawRateHigh           = 95f,
            StrafeAuthority       = 0.55f,
            PitchDeadzone         = 0.12f,
            MaxClimbAngle         = 68f,
            VerticalIntentSpeed   = Math.Min(14f, cruise * 0.55f),
            HoverFrequency        = 3.2f,
            HoverSway             = 0.055f,
            HoverSwayRate         = 1.15f,
            HoverGroundClearance  = 1.6f,
            EntryClearance        = 1.25f,
            EntryAccel            = Math.Max(6f, launchPull),
            MaxEntryCarry         = 18f,
            EntryHeadroom         = 2.4f,
            PullAccelMin          = maxAccel * 0.6f,
            PullAccelMax          = maxAccel * 1.7f,
            PullSpeedMin          = cruise * 0.12f,
            PullSpeedMax          = cruise * 0.35f,
            PullDecay             = 1.9f,
            PullSpentThreshold    = 0.04f,
            PullTurnRate          = 3.4f,
            MinProbe              = 1.2f,
            MaxProbe              = Math.Max(6, collisionWarningDistance * 6),
            GlanceAngle           = 38f,
            GlanceKeep            = 0.55f,
            RecontactGrace        = 0.22f,
            HardCollisionSpeed    = Math.Max(1, hardCollisionSpeed),
            ObstructionSpeed      = 6f,
            CapsuleRadius         = 0.4f,
            CapsuleHeight         = 1.8f,
            SkinWidth             = 0.06f,
            MomentumRetention     = 1f,
            GlideDrag             = 0.14f,
            GlideGravityMultiplier = 0.34f,
            GlideSteeringStrength = 0.28f,
            ControlledDescentSpeed = Math.Max(5f, cruise * 0.3f),
            DescentAcceleration = 9.81f,
            MaximumDescentSpeed = 14f,
            LandingProbe = 2f,
            LandingAssistDamping = 6f,
            MaximumSafeLandingSpeed = 4f,
            TouchdownVy = 1.6f,
            LandingMaxSlide = 2.4f,
            MaximumLandingSlopeDegrees = 50f,
            GroundContactConfirmationSeconds = 0.12f,
            LandingBlend = 0.32f,
            GroundedReleaseSpeed = 2.4f,
            CancelGravity = 16f,
            CancelTerminalVy = 4.5f,
            SlamWindupSeconds = 0.26f,
            SlamDescentSpeed = -22f,
        };
    }
}
