using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Persistence
{
    /// <summary>
    /// Pure, serializer-agnostic aggregate of Hammer identity, runtime state and
    /// monotonic revision. Host persistence policy accepts only
    /// <see cref="CurrentSchema"/>; an unknown schema is never silently issued as
    /// a fresh Hammer by this pure constructor.
    /// </summary>
    public sealed class LedgerSnapshot
    {
        /// <summary>
        /// TryRestore rejects every other value with UnsupportedSchema.
        /// </summary>
        public const int CurrentSchema = 1;

        public LedgerSnapshot(
            HammerIdentity identity,
            MjolnirAggregateState runtimeState,
            HammerRepresentation representation,
            long stateSequence,
            long revision,
            int schema = CurrentSchema)
        {
            // No validation happens here. Values are checked only when the snapshot is passed to
            // TryRestore.
            Schema = schema;
            Identity = identity;
            RuntimeState = runtimeState;
            Representation = representation;
            StateSequence = stateSequence;
            Revision = revision;
        }

        public int Schema { get; }

        public HammerIdentity Identity { get; }

        public MjolnirAggregateState RuntimeState { get; }

        public HammerRepresentation Representation { get; }

        public long StateSequence { get; }

        public long Revision { get; }
    }
}
