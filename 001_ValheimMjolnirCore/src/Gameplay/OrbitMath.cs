/*
 * Motion maths for hammers circling a point. AngularSpeed turns linear speed at a radius into a
 * clamped turn rate. AdvanceAngle moves the angle on each tick. Sample turns radius, angle and
 * height into an offset, and AngleOf is its inverse on the horizontal plane. ClearGround, Approach
 * and RampScale shape the final position. DistanceToSegment and the hit-timing helpers serve hit
 * checks. Everything is stateless, and non-finite input is replaced with 0 or a safe fallback.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct OrbitOffset
    {
        public OrbitOffset(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    /// <summary>
    /// Independent pair formation around a torso hit point. No target is held:
    /// hammers sweep through their current circumference positions, so a target
    /// that moves is simply met by the traversal rather than redirected toward.
    /// The locked far-circle orbit was removed - a scattered formation with
    /// per-hammer stagger is what keeps the two from reading as coupled.
    /// </summary>
    public static class OrbitMath
    {
        public const float MaximumAngularSpeed = 12.0f;
        public const float MinimumAngularSpeed = 0.4f;

        /// <summary>
        /// Radians per second equals speed divided by radius, held between 0.4 and 12. For example,
        /// 6 m/s at 1.5 m gives 4. A radius of 0.01 or less returns the 12 ceiling instead of
        /// dividing.
        /// </summary>
        public static float AngularSpeed(float linearSpeed, float radius)
        {
            var speed = FiniteNonNegative(linearSpeed);
            var distance = FiniteNonNegative(radius);
            if (distance <= 0.01f)
            {
                return MaximumAngularSpeed;
            }
            var raw = speed / distance;
            return Math.Min(MaximumAngularSpeed, Math.Max(MinimumAngularSpeed, raw));
        }

        public static float AdvanceAngle(float currentRadians, float angularSpeed, float deltaTime)
        {
            var current = IsNotFinite(currentRadians) ? 0f : currentRadians;
            // Negative speed or time is clamped to 0, so the angle only advances or stays put. The
            // result is wrapped into 0..2π.
            var next = current + FiniteNonNegative(angularSpeed) * FiniteNonNegative(deltaTime);
            next %= (float)(Math.PI * 2.0);
            return next < 0f ? next + (float)(Math.PI * 2.0) : next;
        }

        /// <summary>
        /// Angle 0 points along +X and turns toward +Z, with height on Y. This matches AngleOf's
        /// Atan2(z, x), so AngleOf on the X and Z of Sample returns the angle modulo 2π for any
        /// radius above 0.
        /// </summary>
        public static OrbitOffset Sample(
            float radius, float angleRadians, float height)
        {
            var distance = FiniteNonNegative(radius);
            var angle = IsNotFinite(angleRadians) ? 0f : angleRadians;
            return new OrbitOffset(
                distance * (float)Math.Cos(angle),
                IsNotFinite(height) ? 0f : height,
                distance * (float)Math.Sin(angle));
        }

        public static float ClearGround(
            float desiredHeight, float groundHeight, float minimumClearance)
        {
            // An unknown ground height returns the desired height unchanged, even if it is NaN.
            // Otherwise a NaN desired height sits exactly on the clearance floor.
            if (IsNotFinite(groundHeight))
            {
                return desiredHeight;
            }
            var floor = groundHeight + FiniteNonNegative(minimumClearance);
            var desired = IsNotFinite(desiredHeight) ? floor : desiredHeight;
            return desired < floor ? floor : desired;
        }

        /// <summary>
        /// Polar angle of a horizontal offset around its centre, in 0..2π.
        /// </summary>
        public static float AngleOf(float offsetX, float offsetZ)
        {
            var x = IsNotFinite(offsetX) ? 0f : offsetX;
            var z = IsNotFinite(offsetZ) ? 0f : offsetZ;
            if (x == 0f && z == 0f)
            {
                return 0f;
            }
            var angle = (float)Math.Atan2(z, x);
            var twoPi = (float)(Math.PI * 2.0);
            angle %= twoPi;
            return angle < 0f ? angle + twoPi : angle;
        }

        /// <summary>
        /// Moves at most maximumStep toward the target. A step limit of 0 or less, or a target
        /// already within reach, snaps straight to the target rather than holding still.
        /// </summary>
        public static OrbitOffset Approach(
            OrbitOffset current,
            OrbitOffset target,
            float maximumStep)
        {
            var limit = FiniteNonNegative(maximumStep);
            var deltaX = Finite(target.X) - Finite(current.X);
            var deltaY = Finite(target.Y) - Finite(current.Y);
            var deltaZ = Finite(target.Z) - Finite(current.Z);
            var distance = (float)Math.Sqrt(
                deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
            if (limit <= 0f || distance <= limit || distance <= 0.0001f)
            {
                return new OrbitOffset(
                    Finite(target.X), Finite(target.Y), Finite(target.Z));
            }
            var scale = limit / distance;
            return new OrbitOffset(
                Finite(current.X) + deltaX * scale,
                Finite(current.Y) + deltaY * scale,
                Finite(current.Z) + deltaZ * scale);
        }

        /// <summary>
        /// Shortest distance from a point to the segment between two positions.
        /// Used for a swept hit test, because a fast hammer can pass completely
        /// through a small monster whose single sampled position the tick misses.
        /// </summary>
        public static float DistanceToSegment(
            OrbitOffset from, OrbitOffset to, OrbitOffset point)
        {
            var ax = Finite(from.X);
            var ay = Finite(from.Y);
            var az = Finite(from.Z);
            var bx = Finite(to.X);
            var by = Finite(to.Y);
            var bz = Finite(to.Z);
            var px = Finite(point.X);
            var py = Finite(point.Y);
            var pz = Finite(point.Z);

            var dx = bx - ax;
            var dy = by - ay;
            var dz = bz - az;
            var lengthSquared = dx * dx + dy * dy + dz * dz;
            // A start and end closer than about 0.001 count as a single point.
            var t = lengthSquared <= 0.000001f
                ? 0f
                : ((px - ax) * dx + (py - ay) * dy + (pz - az) * dz) / lengthSquared;
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            var closestX = ax + dx * t - px;
            var closestY = ay + dy * t - py;
            var closestZ = az + dz * t - pz;
            return (float)Math.Sqrt(
                closestX * closestX + closestY * closestY + closestZ * closestZ);
        }

        /// <summary>
        /// Smoothstep ease from 0 to 1 over rampSeconds. Half the ramp gives 0.5 and a quarter
        /// gives about 0.156. A ramp of 0 or less is full strength at once.
        /// </summary>
        public static float RampScale(float elapsedSeconds, float rampSeconds)
        {
            var ramp = FiniteNonNegative(rampSeconds);
            if (ramp <= 0f)
            {
                return 1f;
            }
            var ratio = FiniteNonNegative(elapsedSeconds) / ramp;
            if (ratio >= 1f)
            {
                return 1f;
            }
            return ratio * ratio * (3f - 2f * ratio);
        }

        public static bool IsHitReady(float now, float nextHitAt)
        {
            // A NaN or infinite clock is never ready. A non-finite next-hit time is always ready.
            return !IsNotFinite(now) && (IsNotFinite(nextHitAt) || now >= nextHitAt);
        }

        public static float NextHitAt(float now, float cooldownSeconds)
        {
            return (IsNotFinite(now) ? 0f : now) + FiniteNonNegative(cooldownSeconds);
        }

        private static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        private static float Finite(float value)
        {
            return IsNotFinite(value) ? 0f : value;
        }

        private static float FiniteNonNegative(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Max(0f, value);
        }
    }
}
