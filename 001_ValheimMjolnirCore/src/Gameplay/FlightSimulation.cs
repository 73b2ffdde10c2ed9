/*
 * Provides an immutable three-float vector with the arithmetic, normalization, projection, angle
 * and rotation helpers that flight code relies on, plus a mutable struct that records one flight's
 * phase, motion, carried momentum, pull, contact data and several control readouts. The vector
 * helpers treat near-zero lengths as degenerate and return zero, the input or a fallback direction
 * instead of dividing by them. FlightState.Begin seeds a new state in the Entering phase from an
 * entry velocity, heading and altitude, limiting the velocity with the tuning values.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct FlightVector : IEquatable<FlightVector>
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public FlightVector(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static FlightVector Zero => new FlightVector(0f, 0f, 0f);
        public static FlightVector Up => new FlightVector(0f, 1f, 0f);
        public static FlightVector Forward => new FlightVector(0f, 0f, 1f);
        public float SqrMagnitude => X * X + Y * Y + Z * Z;
        public float Magnitude => (float)Math.Sqrt(SqrMagnitude);
        public FlightVector Horizontal => new FlightVector(X, 0f, Z);
        public FlightVector Normalized
        {
            get
            {
                var magnitude = Magnitude;
                // Lengths at or below 1e-5 give Zero rather than dividing by a tiny number; for
                // example (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
                return magnitude > 1e-5f ? this / magnitude : Zero;
            }
        }

        public static FlightVector operator +(FlightVector a, FlightVector b)
        {
            return new FlightVector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static FlightVector operator -(FlightVector a, FlightVector b)
        {
            return new FlightVector(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static FlightVector operator -(FlightVector a)
        {
            return new FlightVector(-a.X, -a.Y, -a.Z);
        }

        public static FlightVector operator *(FlightVector a, float scale)
        {
            return new FlightVector(a.X * scale, a.Y * scale, a.Z * scale);
        }

        public static FlightVector operator *(float scale, FlightVector a)
        {
            return a * scale;
        }

        public static FlightVector operator /(FlightVector a, float divisor)
        {
            return new FlightVector(a.X / divisor, a.Y / divisor, a.Z / divisor);
        }

        public static bool operator ==(FlightVector a, FlightVector b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FlightVector a, FlightVector b)
        {
            return !a.Equals(b);
        }

        public static float Dot(FlightVector a, FlightVector b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static FlightVector Cross(FlightVector a, FlightVector b)
        {
            return new FlightVector(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        public static FlightVector Lerp(FlightVector a, FlightVector b, float t)
        {
            return a + (b - a) * FlightSim.Clamp01(t);
        }

        public static FlightVector ProjectOnPlane(FlightVector value, FlightVector normal)
        {
            var unit = normal.Normalized;
            // A degenerate normal returns the value unchanged; otherwise the part along the unit
            // normal is removed, so (1, 2, 0) projected on Up gives (1, 0, 0).
            return !(unit.SqrMagnitude < 1e-8f) ? value - unit * Dot(value, unit) : value;
        }

        public static FlightVector ClampMagnitude(FlightVector value, float maximum)
        {
            // A negative maximum counts as zero, so any nonzero vector then collapses to Zero.
            var limit = Math.Max(0f, maximum);
            return !(value.Magnitude > limit) ? value : value.Normalized * limit;
        }

        public static float Angle(FlightVector a, FlightVector b)
        {
            var first = a.Normalized;
            var second = b.Normalized;
            if (first.SqrMagnitude < 1e-8f || second.SqrMagnitude < 1e-8f)
            {
                return 0f;
            }

            // The clamp keeps rounding from pushing the dot product past ±1, where Acos would
            // return NaN; 57.29578 converts radians to degrees, so the result lies between 0 and
            // 180, and it is 0 if either input has no length.
            return (float)Math.Acos(FlightSim.Clamp(Dot(first, second), -1f, 1f)) * 57.29578f;
        }

        /// <summary>
        /// The result is always a unit direction or Zero, so the length of from is not kept.
        /// </summary>
        public static FlightVector RotateTowards(FlightVector from, FlightVector to, float maximumRadians)
        {
            var start = from.Normalized;
            var target = to.Normalized;
            if (start.SqrMagnitude < 1e-8f)
            {
                return target;
            }

            if (target.SqrMagnitude < 1e-8f || maximumRadians <= 0f)
            {
                return start;
            }

            var angle = (float)Math.Acos(FlightSim.Clamp(Dot(start, target), -1f, 1f));
            // Once the remaining angle fits inside one step, the method snaps straight to the
            // target instead of overshooting it.
            if (angle <= maximumRadians || angle < 1e-5f)
            {
                return target;
            }

            var axis = Cross(start, target);
            // Past the checks above, a zero cross product means the two directions are opposite,
            // so any perpendicular axis will do: Up first, then the X axis if start is itself
            // vertical.
            if (axis.SqrMagnitude < 1e-8f)
            {
                axis = Cross(start, Up);
                if (axis.SqrMagnitude < 1e-8f)
                {
                    axis = Cross(start, new FlightVector(1f, 0f, 0f));
                }
            }

            // secondAxis lies in the rotation plane at right angles to start, on the target's
            // side, so the cos/sin mix sits exactly maximumRadians from start; with start (0, 0,
            // 1), target (1, 0, 0) and a π/4 step, axis is (0, 1, 0), secondAxis is (1, 0, 0) and
            // the result is about (0.707, 0, 0.707).
            var secondAxis = Cross(axis.Normalized, start).Normalized;
            return (start * (float)Math.Cos(maximumRadians) +
                    secondAxis * (float)Math.Sin(maximumRadians)).Normalized;
        }

        public bool Equals(FlightVector other)
        {
            // Components are compared exactly, with no tolerance, so values that differ only by
            // rounding are not equal.
            return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        }

        public override bool Equals(object obj)
        {
            return obj is FlightVector vector && Equals(vector);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return X.GetHashCode() * 397 ^ Y.GetHashCode() * 31 ^ Z.GetHashCode();
            }
        }

        public override string ToString()
        {
            return $"({X:0.00}, {Y:0.00}, {Z:0.00})";
        }
    }

    /// <summary>
    /// Because this is a mutable struct, assigning or passing it copies every field, and changes
    /// made to a copy do not reach the original.
    /// </summary>
    public struct FlightState
    {
        public FlightPhase Phase;
        public float PhaseTime;
        public FlightVector Velocity;
        public FlightVector Heading;
        public float CommandedSpeed;
        public FlightVector HorizontalCarry;
        public float VerticalCarry;
        public float BankCarry;
        public float LateralAccel;
        public float HoverAltitude;
        public float HoverPhase;
        public FlightVector PullDirection;
        public float PullStrength;
        public float PullCharge;
        public float RecontactTimer;
        public FlightVector RecontactNormal;
        public FlightContact Contact;
        public float Steering01;
        public float Bank01;
        public float Climb01;
        public float Accel01;
        public float Speed01;
        public bool LandingSettled;
        public float GroundContactTime;
        public bool Gliding;

        /// <summary>
        /// Fields not set below keep their defaults of zero, false and the default phase values.
        /// </summary>
        public static FlightState Begin(
            FlightVector velocity,
            FlightVector heading,
            float altitude,
            in FlightTuning tuning)
        {
            // The heading is flattened before it is normalized, so a vertical or zero heading
            // falls back to Forward.
            var normalizedHeading = heading.Horizontal.Normalized;
            // CommandedSpeed starts at the horizontal speed after clamping; for example, velocity
            // (6, 8, 0) with MaxEntryCarry 5 becomes (3, 4, 0), giving a commanded speed of 3.
            var carried = FlightVector.ClampMagnitude(velocity, tuning.MaxEntryCarry);
            return new FlightState
            {
                Phase = FlightPhase.Entering,
                Velocity = carried,
                Heading = normalizedHeading.SqrMagnitude > 1e-6f ? normalizedHeading : FlightVector.Forward,
                CommandedSpeed = carried.Horizontal.Magnitude,
                HoverAltitude = altitude,
                PullDirection = normalizedHeading.SqrMagnitude > 1e-6f ? normalizedHeading : FlightVector.Forward
            };
        }
    }
}
