/*
 * Holds the values of a flight pose and never changes them. The constructor clamps Bank and Climb
 * to -1..1 and the other five scalars to 0..1. Direction is stored exactly as passed, not
 * normalized or clamped.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    internal readonly struct MjolnirFlightPose
    {
        internal MjolnirFlightPose(
            Vector3 direction, float speed01, float bank, float climb,
            float brake, float pull01, float hover01, float dive01)
        {
            Direction = direction;
            Speed01 = Mathf.Clamp01(speed01);
            // For example, a bank of 1.7 is stored as 1, and a speed01 of -0.2 is stored as 0.
            Bank = Mathf.Clamp(bank, -1f, 1f);
            Climb = Mathf.Clamp(climb, -1f, 1f);
            Brake = Mathf.Clamp01(brake);
            Pull01 = Mathf.Clamp01(pull01);
            Hover01 = Mathf.Clamp01(hover01);
            Dive01 = Mathf.Clamp01(dive01);
        }

        internal Vector3 Direction { get; }
        internal float Speed01 { get; }
        internal float Bank { get; }
        internal float Climb { get; }
        internal float Brake { get; }
        internal float Pull01 { get; }
        internal float Hover01 { get; }
        internal float Dive01 { get; }
    }
}
