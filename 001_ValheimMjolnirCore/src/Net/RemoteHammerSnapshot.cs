using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Net;

/// <summary>
/// What one peer knows about one hammer belonging to another peer, at one
/// instant.
///
/// Remote hammers are held as non-authoritative snapshots, because a peer has
/// no authority to assign ownership for someone else's hammer.
/// </summary>
public readonly struct RemoteHammerSnapshot
{
    /// <summary>
    /// Create a snapshot.
    /// </summary>
    public RemoteHammerSnapshot(
        HammerIdentity hammer,
        long ownerPeerId,
        MjolnirState state,
        MjolnirNetFlags flags,
        FlightVector position,
        NetRotation rotation,
        FlightVector velocity,
        double updatedAtSeconds)
    {
        // Everything is stored unchecked. Rotation may fail IsValid and velocity is not bounded
        // here.
        Hammer = hammer;
        OwnerPeerId = ownerPeerId;
        State = state;
        Flags = flags;
        Position = position;
        Rotation = rotation;
        Velocity = velocity;
        UpdatedAtSeconds = updatedAtSeconds;
    }

    /// <summary>Which hammer.</summary>
    public HammerIdentity Hammer { get; }

    /// <summary>The peer that owns it.</summary>
    public long OwnerPeerId { get; }

    /// <summary>Its ledger state.</summary>
    public MjolnirState State { get; }

    /// <summary>Its flags.</summary>
    public MjolnirNetFlags Flags { get; }

    /// <summary>Where it is.</summary>
    public FlightVector Position { get; }

    /// <summary>How it is oriented.</summary>
    public NetRotation Rotation { get; }

    /// <summary>How fast it is moving, for extrapolation between updates.</summary>
    public FlightVector Velocity { get; }

    /// <summary>When this observation came from, in seconds.</summary>
    public double UpdatedAtSeconds { get; }

    /// <summary>Whether it has a place in the world at all.</summary>
    public bool IsInWorld
    {
        get
        {
            // The default branch returns false. Any state not listed here, including one added to
            // MjolnirState later, therefore counts as not in the world.
            switch (State)
            {
                case MjolnirState.ThrownOutbound:
                case MjolnirState.Embedded:
                case MjolnirState.EmbeddedInEnemy:
                case MjolnirState.Returning:
                case MjolnirState.Recalling:
                case MjolnirState.Dropped:
                case MjolnirState.Orbiting:
                case MjolnirState.Planted:
                case MjolnirState.CrosshairControlled:
                case MjolnirState.Levitating:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>Whether the owner is flying.</summary>
    public bool IsPlayerFlight => (Flags & MjolnirNetFlags.PlayerFlight) != 0;

    /// <summary>
    /// Return a copy updated from a newer message, keeping hammer and owner.
    /// </summary>
    public RemoteHammerSnapshot WithMotion(
        MjolnirState state,
        MjolnirNetFlags flags,
        FlightVector position,
        NetRotation rotation,
        FlightVector velocity,
        double updatedAtSeconds)
    {
        // Hammer and OwnerPeerId are carried over unchanged. A motion update can never move
        // ownership; that takes a new snapshot.
        return new RemoteHammerSnapshot(
            Hammer, OwnerPeerId, state, flags, position, rotation, velocity, updatedAtSeconds);
    }

    /// <summary>
    /// Estimate where the hammer is ``elapsedSeconds`` after this snapshot.
    ///
    /// Position is extrapolated on a constant-velocity assumption, bounded so
    /// that a long silence does not fling the hammer along its last heading.
    /// </summary>
    /// <param name="elapsedSeconds">Time since the snapshot was taken.</param>
    /// <param name="maximumSeconds">Longest interval ever projected forward.</param>
    /// <returns>The estimated position.</returns>
    public FlightVector Extrapolate(double elapsedSeconds, float maximumSeconds = 0.5f)
    {
        // Zero or negative elapsed time, as when the clock is behind the snapshot, returns the
        // stored position rather than projecting backwards.
        if (elapsedSeconds <= 0d)
        {
            return Position;
        }

        // The clamp happens before the narrowing to float. Example: velocity (10, 0, 0), elapsed 2
        // s and maximum 0.5 give Position + (5, 0, 0).
        float seconds = elapsedSeconds > maximumSeconds ? maximumSeconds : (float)elapsedSeconds;
        return Position + Velocity * seconds;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"hammer={Hammer} owner={OwnerPeerId} state={State} flags={Flags}";
    }
}
