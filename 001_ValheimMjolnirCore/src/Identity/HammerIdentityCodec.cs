/*
 * Reads and writes a hammer's identity as string entries in an item's custom data: a schema
 * number, a 32-hex-digit id, an epoch, an optional world UID and an optional provisional marker.
 * Read validates the entries in a fixed order and stops at the first failure, returning a status
 * with no envelope. MigrateToCurrent runs Read, keeps the parsed id and epoch, or mints a
 * provisional id only when a factory is given, then rewrites the entries in schema 3 form and
 * reads them again. WriteBoundIdentity overwrites all entries from a validated HammerIdentity and
 * clears the provisional marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValheimMjolnir.Core.Identity;

/// <summary>
/// Parses hammer identity envelopes without ever inventing a missing value.
/// </summary>
public static class HammerIdentityCodec
{
    private const int LegacySchema = 2;

    /// <summary>
    /// Reads an explicit envelope. A missing identity is a distinct result so
    /// callers cannot accidentally mint a replacement while holding a corrupt value.
    /// </summary>
    /// <param name="data">The item custom data.</param>
    /// <returns>The parsed envelope or failure.</returns>
    public static HammerIdentityParseResult Read(IReadOnlyDictionary<string, string> data)
    {
        if (!data.TryGetValue("com.jalledex.valheimmjolnir.schema", out string schemaText))
        {
            return Reject(HammerIdentityParseStatus.MissingSchema);
        }

        if (!int.TryParse(schemaText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int schema))
        {
            return Reject(HammerIdentityParseStatus.MalformedSchema);
        }
        // Only schema 2 and schema 3 are understood; any other number, including a newer one, is
        // refused rather than parsed.
        if (schema != LegacySchema && schema != 3)
        {
            return Reject(HammerIdentityParseStatus.UnsupportedSchema);
        }

        if (!data.TryGetValue("com.jalledex.valheimmjolnir.id", out string idText) || string.IsNullOrWhiteSpace(idText))
        {
            return Reject(HammerIdentityParseStatus.MissingIdentity);
        }

        // The "N" format means 32 hex digits without hyphens, so a hyphenated guid counts as
        // malformed here, and the all-zero guid is refused as well.
        if (!Guid.TryParseExact(idText, "N", out Guid hammerId) || hammerId == Guid.Empty)
        {
            return Reject(HammerIdentityParseStatus.MalformedIdentity);
        }

        // A missing, unparsable or negative epoch all map to the same InvalidEpoch status.
        if (!data.TryGetValue("com.jalledex.valheimmjolnir.epoch", out string epochText) ||
            !int.TryParse(epochText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int epoch) ||
            epoch < 0)
        {
            return Reject(HammerIdentityParseStatus.InvalidEpoch);
        }

        // A missing or unparsable marker just means not provisional; it never rejects the
        // envelope.
        bool provisional = data.TryGetValue("com.jalledex.valheimmjolnir.provisional", out string provisionalText) &&
            bool.TryParse(provisionalText, out bool value) &&
            value;
        long? worldUid = null;
        // The world UID is read only for schema 3, and an unparsable or zero value is treated as
        // absent rather than refused, so the hammer parses as unbound.
        if (schema == 3 &&
            data.TryGetValue("com.jalledex.valheimmjolnir.world_uid", out string worldText) &&
            long.TryParse(worldText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedWorldUid) &&
            parsedWorldUid != 0)
        {
            worldUid = parsedWorldUid;
        }

        // Schema 2 always needs migration whatever else is present; schema 3 is Accepted only with
        // a nonzero world UID, otherwise UnboundCurrent. Both of these still carry an envelope.
        HammerIdentityParseStatus status = schema == LegacySchema
            ? HammerIdentityParseStatus.LegacyMigrationRequired
            : worldUid == null
                ? HammerIdentityParseStatus.UnboundCurrent
                : HammerIdentityParseStatus.Accepted;
        HammerIdentityEnvelope envelope = new HammerIdentityEnvelope(
            schema,
            hammerId,
            epoch,
            worldUid,
            provisional);
        return new HammerIdentityParseResult(status, envelope);
    }

    public static HammerIdentityMigrationResult MigrateToCurrent(
        IDictionary<string, string> data,
        long? worldUid,
        Func<Guid> idFactory = null)
    {
        // Read takes a read-only view; a Dictionary already implements one, and any other
        // IDictionary is wrapped in a view that forwards to the same storage instead of copying
        // it.
        HammerIdentityParseResult parsed = Read(
            data as IReadOnlyDictionary<string, string> ?? new DictionaryView(data));
        // This is checked before the minting branch, so an unknown schema is never overwritten
        // with a fresh id even when a factory is supplied.
        if (parsed.Status == HammerIdentityParseStatus.UnsupportedSchema)
        {
            return RejectMigration(HammerIdentityMigrationFailure.UnsupportedSchema, parsed);
        }

        HammerIdentityEnvelope envelope = parsed.Envelope;
        Guid hammerId;
        int epoch;
        bool createdIdentity = false;
        if (envelope != null)
        {
            hammerId = envelope.HammerId;
            epoch = envelope.Epoch;
            // Example: the envelope is bound to world 7 and the caller passes 9, so the result is
            // ForeignWorld and the data is left untouched. With a caller world of null or 0, or an
            // unbound envelope, the check is skipped.
            if (worldUid.HasValue && worldUid.Value != 0 &&
                envelope.IsWorldBound && envelope.WorldUid != worldUid)
            {
                return RejectMigration(HammerIdentityMigrationFailure.ForeignWorld, parsed);
            }
        }
        else
        {
            // Every other rejected read ends up here; without a factory the data is left as it is,
            // and with one the fresh id replaces any id entry already present.
            if (idFactory == null)
            {
                return RejectMigration(HammerIdentityMigrationFailure.InvalidSource, parsed);
            }
            hammerId = idFactory();
            if (hammerId == Guid.Empty)
            {
                return RejectMigration(
                    HammerIdentityMigrationFailure.InvalidGeneratedIdentity,
                    parsed);
            }
            epoch = 0;
            createdIdentity = true;
        }

        // A bound envelope keeps its own world even when the caller passes a different one.
        // Example: an unbound envelope with caller 9 writes 9; an unbound envelope with caller
        // null removes the world entry.
        long? authenticWorldUid = envelope?.IsWorldBound == true ? envelope.WorldUid : worldUid;
        string id = hammerId.ToString("N");
        string epochText = epoch.ToString(CultureInfo.InvariantCulture);
        string schemaText = 3.ToString(CultureInfo.InvariantCulture);
        // The non-short-circuit | makes all three writes run; with || the epoch and schema would
        // be skipped once the id changed.
        bool changed = Set(data, "com.jalledex.valheimmjolnir.id", id) |
            Set(data, "com.jalledex.valheimmjolnir.epoch", epochText) |
            Set(data, "com.jalledex.valheimmjolnir.schema", schemaText);
        if (authenticWorldUid.HasValue && authenticWorldUid.Value != 0)
        {
            changed |= Set(
                data,
                "com.jalledex.valheimmjolnir.world_uid",
                authenticWorldUid.Value.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            changed |= data.Remove("com.jalledex.valheimmjolnir.world_uid");
        }

        // The marker is written only for a minted id; a marker already on an existing hammer is
        // neither added nor removed here.
        if (createdIdentity)
        {
            changed |= Set(
                data,
                "com.jalledex.valheimmjolnir.provisional",
                bool.TrueString.ToLowerInvariant());
        }

        // Reading again reports the stored result: Accepted when a world was written and
        // UnboundCurrent otherwise.
        HammerIdentityParseResult result = Read(
            data as IReadOnlyDictionary<string, string> ?? new DictionaryView(data));
        return new HammerIdentityMigrationResult(true, changed, HammerIdentityMigrationFailure.None, result);
    }

    /// <summary>
    /// Writes a durable identity. World UID zero is rejected because it denotes
    /// the absence of a ledger and would defeat foreign-world detection.
    /// </summary>
    /// <param name="data">The target data dictionary.</param>
    /// <param name="identity">The identity to persist.</param>
    public static void WriteBoundIdentity(IDictionary<string, string> data, HammerIdentity identity)
    {
        // The HammerIdentity constructor already refuses an empty id and a negative epoch, so only
        // the world UID is left to check.
        if (identity.LedgerWorldUid == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(identity), "A bound identity requires a nonzero world UID.");
        }

        // These writes use plain assignment, not Set, so no change tracking is done and existing
        // values are always overwritten.
        data["com.jalledex.valheimmjolnir.id"] = identity.HammerId.ToString("N");
        data["com.jalledex.valheimmjolnir.epoch"] = identity.Epoch.ToString(CultureInfo.InvariantCulture);
        data["com.jalledex.valheimmjolnir.world_uid"] = identity.LedgerWorldUid.ToString(CultureInfo.InvariantCulture);
        data["com.jalledex.valheimmjolnir.schema"] = 3.ToString(CultureInfo.InvariantCulture);
        // Once the identity is bound to a world, it is no longer provisional.
        data.Remove("com.jalledex.valheimmjolnir.provisional");
    }

    private static HammerIdentityParseResult Reject(HammerIdentityParseStatus status)
    {
        return new HammerIdentityParseResult(status, null);
    }

    private static HammerIdentityMigrationResult RejectMigration(
        HammerIdentityMigrationFailure failure,
        HammerIdentityParseResult parsed)
    {
        return new HammerIdentityMigrationResult(false, false, failure, parsed);
    }

    /// <summary>
    /// Returns whether it actually wrote, so an ordinally equal existing value leaves the
    /// dictionary alone and keeps Changed false.
    /// </summary>
    private static bool Set(IDictionary<string, string> data, string key, string value)
    {
        if (data.TryGetValue(key, out string existing) &&
            string.Equals(existing, value, StringComparison.Ordinal))
        {
            return false;
        }
        data[key] = value;
        return true;
    }

    private sealed class DictionaryView : IReadOnlyDictionary<string, string>
    {
        private readonly IDictionary<string, string> source;

        internal DictionaryView(IDictionary<string, string> source)
        {
            this.source = source;
        }

        public int Count => source.Count;
        public IEnumerable<string> Keys => source.Keys;
        public IEnumerable<string> Values => source.Values;
        public string this[string key] => source[key];
        public bool ContainsKey(string key) => source.ContainsKey(key);
        public bool TryGetValue(string key, out string value) => source.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => source.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

public sealed class HammerIdentityEnvelope
{
    internal HammerIdentityEnvelope(
        int schema,
        Guid hammerId,
        int epoch,
        long? worldUid,
        bool isProvisional)
    {
        Schema = schema;
        HammerId = hammerId;
        Epoch = epoch;
        WorldUid = worldUid;
        IsProvisional = isProvisional;
    }

    public int Schema { get; }
    public Guid HammerId { get; }
    public int Epoch { get; }
    public long? WorldUid { get; }
    public bool IsProvisional { get; }
    public bool IsWorldBound => WorldUid.HasValue && WorldUid.Value != 0;

    /// <summary>
    /// For envelopes built by Read, the id is non-empty and the epoch non-negative, so building the
    /// HammerIdentity here cannot throw.
    /// </summary>
    public bool TryGetBoundIdentity(out HammerIdentity identity)
    {
        if (IsWorldBound)
        {
            identity = new HammerIdentity(HammerId, Epoch, WorldUid.Value);
            return true;
        }
        identity = default(HammerIdentity);
        return false;
    }
}

/// <summary>
/// A refused migration has Changed false and ParseResult from the first read; an accepted one
/// carries the read taken after rewriting.
/// </summary>
public sealed class HammerIdentityMigrationResult
{
    internal HammerIdentityMigrationResult(
        bool accepted,
        bool changed,
        HammerIdentityMigrationFailure failure,
        HammerIdentityParseResult parseResult)
    {
        Accepted = accepted;
        Changed = changed;
        Failure = failure;
        ParseResult = parseResult;
    }

    public bool Accepted { get; }
    public bool Changed { get; }
    public HammerIdentityMigrationFailure Failure { get; }
    public HammerIdentityParseResult ParseResult { get; }
}

public sealed class HammerIdentityParseResult
{
    internal HammerIdentityParseResult(HammerIdentityParseStatus status, HammerIdentityEnvelope envelope)
    {
        Status = status;
        Envelope = envelope;
    }

    public HammerIdentityParseStatus Status { get; }
    public HammerIdentityEnvelope Envelope { get; }
    /// <summary>
    /// This only means an envelope is present, so LegacyMigrationRequired and UnboundCurrent also
    /// count as accepted.
    /// </summary>
    public bool Accepted => Envelope != null;

    /// <summary>
    /// Example: an envelope bound to 7 checked against 9 is foreign; against 7, against 0, or for
    /// an unbound envelope, it is not.
    /// </summary>
    public bool IsForeignTo(long worldUid)
    {
        return worldUid != 0 && Envelope != null && Envelope.IsWorldBound &&
            Envelope.WorldUid != worldUid;
    }
}
