/*
 * Immutable value describing one actor event: its event type, a world position, a distance and a
 * sequence number, all set once by the constructor and only readable afterwards.
 */
using System;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay
{
    internal readonly struct MjolnirActorEvent
    {
        internal MjolnirActorEvent(MjolnirActorEventType type, UnityEngine.Vector3 position, float distance,
            long sequence)
        {
            Type = type;
            Position = position;
            Distance = distance;
            Sequence = sequence;
        }

        internal MjolnirActorEventType Type { get; }
        internal UnityEngine.Vector3 Position { get; }
        internal float Distance { get; }
        internal long Sequence { get; }
    }
}
