/*
 * Carries one immutable actor event with its type, world position, distance and sequence number;
 * all four are set once in the constructor and only read afterwards.
 */
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    internal readonly struct MjolnirActorEvent
    {
        internal MjolnirActorEvent(MjolnirActorEventType type, Vector3 position,
            float distance, long sequence)
        {
            Type = type;
            Position = position;
            Distance = distance;
            Sequence = sequence;
        }

        internal MjolnirActorEventType Type { get; }
        internal Vector3 Position { get; }
        internal float Distance { get; }
        internal long Sequence { get; }
    }
}
