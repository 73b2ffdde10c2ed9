/*
 * An immutable snapshot of flight motion whose constructor clamps every scalar: speed, brake,
 * pull, hover and dive to 0..1, and bank and climb to -1..1.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    internal readonly struct MjolnirFlightPose
    {
        internal MjolnirFlightPose(
            Vector3 direction,
            float speed01,
            float bank,
            float climb,
            float brake,
            float pull01,
            float hover01,
            float dive01)
        {
            // Direction is stored as given, neither clamped nor normalized.
            Direction = direction;
            Speed01 = Mathf.Clamp01(speed01);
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
