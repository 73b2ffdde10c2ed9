using System;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Persistence
{
    /// <summary>
    /// Pure, host-independent introspection derived from a runtime state.
    /// A runtime can use this to distinguish a stored inventory token, an
    /// exported drop and an explicit quarantined exception.
    /// </summary>
    public static class HammerRepresentationPolicy
    {
        /// <summary>
        /// Every MjolnirHammerState must be listed here. An unlisted state throws, which TryRestore
        /// reports as InvalidSnapshot and which makes ToSnapshot throw.
        /// </summary>
        public static HammerRepresentation For(MjolnirHammerState state)
        {
            switch (state)
            {
                case MjolnirHammerState.Stored:
                case MjolnirHammerState.Held:
                case MjolnirHammerState.ThrowCharging:
                case MjolnirHammerState.ReleasePending:
                    return HammerRepresentation.InventoryToken;

                case MjolnirHammerState.Outbound:
                case MjolnirHammerState.Embedded:
                case MjolnirHammerState.Returning:
                case MjolnirHammerState.Catching:
                case MjolnirHammerState.CrosshairControlled:
                case MjolnirHammerState.Levitating:
                case MjolnirHammerState.Planted:
                case MjolnirHammerState.Orbiting:
                case MjolnirHammerState.EmbeddedInEnemy:
                    // These are short-lived local actor/presentation phases.
                    return HammerRepresentation.InventoryTokenAndLocalActor;

                case MjolnirHammerState.Dropped:
                    return HammerRepresentation.WorldItemDrop;

                // Unavailable is the only state from which AdvanceEpochForRecovery proceeds.
                case MjolnirHammerState.Unavailable:
                    return HammerRepresentation.Quarantined;

                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown hammer state.");
            }
        }
    }
}
