using System;

namespace ValheimMjolnir.Core.Identity;

/// <summary>
/// The identity of a hammer: a stable guid, a creation epoch and the world
/// whose ledger owns it.
///
/// Equality compares the full value.
/// </summary>
public readonly struct HammerIdentity : IEquatable<HammerIdentity>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HammerIdentity"/> struct.
    /// </summary>
    /// <param name="hammerId">The hammer identifier.</param>
    /// <param name="epoch">The migration epoch.</param>
    /// <param name="ledgerWorldUid">The world whose ledger owns the hammer.</param>
    public HammerIdentity(Guid hammerId, int epoch, long ledgerWorldUid)
    {
        // Guid.Empty is refused, so only default(HammerIdentity), which skips this constructor,
        // can hold an empty id.
        if (hammerId == Guid.Empty)
        {
            throw new ArgumentException("Hammer ID cannot be empty.", nameof(hammerId));
        }

        // Zero is a valid first epoch. The codec assigns 0 to newly created identities.
        if (epoch < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(epoch));
        }

        HammerId = hammerId;
        Epoch = epoch;
        LedgerWorldUid = ledgerWorldUid;
    }

    /// <summary>
    /// Gets the identifier that survives migration, restore, and trade across the ledger.
    /// </summary>
    public Guid HammerId { get; }

    /// <summary>
    /// Gets the monotonically increasing epoch.
    /// </summary>
    public int Epoch { get; }

    /// <summary>
    /// Gets the identifier of the file-backed ledger that currently owns the hammer.
    /// </summary>
    public long LedgerWorldUid { get; }

    /// <summary>
    /// Advances the identity for a durable ledger migration.
    /// </summary>
    public HammerIdentity NextEpoch()
    {
        // At int.MaxValue this throws OverflowException instead of wrapping to a negative epoch.
        return new HammerIdentity(HammerId, checked(Epoch + 1), LedgerWorldUid);
    }

    /// <inheritdoc />
    public bool Equals(HammerIdentity other)
    {
        // All three parts count. The same guid in another epoch or world is a different key in any
        // dictionary, such as the sequence gate.
        return HammerId.Equals(other.HammerId) && Epoch == other.Epoch
            && LedgerWorldUid == other.LedgerWorldUid;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is HammerIdentity other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        unchecked
        {
            int hashCode = HammerId.GetHashCode();
            hashCode = (hashCode * 397) ^ Epoch;
            return (hashCode * 397) ^ LedgerWorldUid.GetHashCode();
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Format "N" is 32 hex digits without hyphens, the same form the codec writes and
        // requires.
        return $"{HammerId:N}:{Epoch}:{LedgerWorldUid}";
    }
}
