namespace ValheimMjolnir.Core.Gameplay
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A horizontal offset from the aimed ground position, in metres.
    /// </summary>
    public readonly struct LightningOffset
    {
        public LightningOffset(float x, float z)
        {
            X = x;
            Z = z;
        }

        /// <summary>
        /// Only X and Z are held; the height comes from the aimed ground position.
        /// </summary>
        public float X { get; }
        public float Z { get; }
    }

    /// <summary>
    /// The stable identity of one strike within one cast.
    ///
    /// A delayed strike is forwarded later than it was requested, so the cast's
    /// identity has to travel with it rather than being recovered afterwards.
    /// </summary>
    public readonly struct LightningStrikeId : IEquatable<LightningStrikeId>
    {
        public LightningStrikeId(long castId, int strikeIndex)
        {
            CastId = castId;
            StrikeIndex = strikeIndex;
        }

        public long CastId { get; }
        public int StrikeIndex { get; }

        public bool Equals(LightningStrikeId other) => CastId == other.CastId && StrikeIndex == other.StrikeIndex;
        public override bool Equals(object obj) => obj is LightningStrikeId other && Equals(other);
        /// <summary>
        /// Ids compare equal only when both the cast and the strike index match, so the same index
        /// in two casts never compares equal. The multiply binds before the XOR.
        /// </summary>
        public override int GetHashCode() => CastId.GetHashCode() * 397 ^ StrikeIndex;
    }

    /// <summary>
    /// One planned strike within a cast, already resolved to an offset, a delay
    /// and a damage share.
    /// </summary>
    public readonly struct LightningStrikePlan
    {
        public LightningStrikePlan(int index, float delaySeconds, LightningOffset offset, float damageShare,
            LightningStrikeId id)
        {
            Index = index;
            DelaySeconds = delaySeconds;
            Offset = offset;
            DamageShare = damageShare;
            Id = id;
        }

        public int Index { get; }
        public float DelaySeconds { get; }
        public LightningOffset Offset { get; }

        /// <summary>
        /// The fraction of the archetype's damage this strike carries.
        /// </summary>
        public float DamageShare { get; }

        public LightningStrikeId Id { get; }
    }

    /// <summary>
    /// Everything one cast will do, decided before it does any of it, so every
    /// strike of it acts on the same decisions.
    /// </summary>
    public sealed class LightningCastPlan
    {
        /// <summary>
        /// The constructor is internal, so plans are built only inside this assembly. Strikes holds
        /// the array passed in, not a copy, so changing that array afterwards changes the plan.
        /// </summary>
        internal LightningCastPlan(
            LightningCastRoute route,
            LightningStrikePlan[] strikes,
            float cooldownSeconds)
        {
            Route = route;
            Strikes = strikes;
            CooldownSeconds = cooldownSeconds;
        }

        public LightningCastRoute Route { get; }
        public IReadOnlyList<LightningStrikePlan> Strikes { get; }
        public float CooldownSeconds { get; }
    }
}
