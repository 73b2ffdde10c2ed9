/*
 * Bridges Unity and the networking layer: a double-precision game clock, plus component-wise
 * conversions between Unity vectors and quaternions and their network forms.
 */
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Net;
using UnityEngine;

namespace ValheimMjolnir.Networking
{
    internal static class MjolnirNetClock
    {
        /// <summary>
        /// Time.timeAsDouble avoids the precision loss a float clock builds up over long sessions.
        /// </summary>
        internal static double Now => Time.timeAsDouble;
    }

    internal static class MjolnirNetConvert
    {
        internal static Vector3 ToUnity(FlightVector value) => new(value.X, value.Y, value.Z);

        internal static FlightVector ToNet(Vector3 value) => new(value.x, value.y, value.z);

        internal static Quaternion ToUnity(NetRotation value)
        {
            // Components map one to one, with w last, matching Unity's constructor order.
            return new Quaternion(value.X, value.Y, value.Z, value.W);
        }

        internal static NetRotation ToNet(Quaternion value)
        {
            return new NetRotation(value.x, value.y, value.z, value.w);
        }
    }
}
