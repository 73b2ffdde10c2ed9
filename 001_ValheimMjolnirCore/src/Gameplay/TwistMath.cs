using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Signed rotation of an orientation about an axis, returned in the
    /// half-open interval (-180, 180].
    /// </summary>
    public static class TwistMath
    {
        /// <summary>
        /// Twist angle in degrees of the rotation (x, y, z, w) about the
        /// axis, which need not be normalized. Uses the swing/twist
        /// decomposition: project the quaternion's vector part onto the unit
        /// axis, then take atan2(projection, scalar) in doubles. A zero or
        /// degenerate axis returns 0.
        /// </summary>
        public static float TwistDegrees(
            float x,
            float y,
            float z,
            float w,
            FlightVector axis)
        {
            float magnitude = axis.Magnitude;
            if (magnitude < 1e-6f)
            {
                return 0f;
            }

            // Normalizing the axis means any nonzero length gives the same angle, so (0, 2, 0)
            // acts like (0, 1, 0).
            float ax = axis.X / magnitude;
            float ay = axis.Y / magnitude;
            float az = axis.Z / magnitude;

            // Project the vector part of the quaternion onto the axis.
            float projection = x * ax + y * ay + z * az;

            // Projection and scalar part both near zero: the twist is
            // undefined, so report none.
            if (System.Math.Abs(projection) < 1e-7f && System.Math.Abs(w) < 1e-7f)
            {
                return 0f;
            }

            // Canonicalize double-cover (q and -q) so the angle lands in the
            // principal (-180, 180] branch.
            if (w < 0f)
            {
                projection = -projection;
                w = -w;
            }

            // Example: (0, 0.7071, 0, 0.7071) about Y projects 0.7071, and atan2 gives 45, doubled
            // to 90. With w non-negative the doubled angle lies within -180..180, so -180 is the
            // case the wrap maps to 180.
            double angle = 2.0 * Math.Atan2(projection, w) * 57.29577951308232; // *180/pi

            // Wrap into the half-open interval (-180, 180].
            if (angle > 180.0)
            {
                angle -= 360.0;
            }
            else if (angle <= -180.0)
            {
                angle += 360.0;
            }

            return (float)angle;
        }
    }
}
