/*
 * Checks the hammer identity codec over string-keyed dictionaries: writing and reading a
 * world-bound identity, and naming each way a stored record can be invalid without inventing
 * values. It also covers migrating legacy or empty records to the current schema, and the claim
 * rules for who may use a hammer. All keys share one prefix, which the tests write directly to
 * build broken records.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Identity;
using Xunit;

namespace ValheimMjolnir.Tests.Core.Identity;

public class IdentityTests
{
    private const string Prefix = "com.jalledex.valheimmjolnir.";

    [Fact]
    public void AWrittenIdentityReadsBackBoundToItsWorld()
    {
        var identity = new HammerIdentity(Guid.NewGuid(), 3, 42);
        // The provisional flag set beforehand is cleared when a bound identity is written. A world
        // of 0 is refused with an out-of-range exception.
        var data = new Dictionary<string, string> { [Prefix + "provisional"] = "true" };
        HammerIdentityCodec.WriteBoundIdentity(data, identity);

        var parsed = HammerIdentityCodec.Read(data);
        Assert.Equal(HammerIdentityParseStatus.Accepted, parsed.Status);
        Assert.False(parsed.Envelope.IsProvisional);
        Assert.True(parsed.Envelope.TryGetBoundIdentity(out var read));
        Assert.Equal(identity, read);
        Assert.True(parsed.IsForeignTo(7));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            HammerIdentityCodec.WriteBoundIdentity(data, new HammerIdentity(Guid.NewGuid(), 0, 0)));
    }

    /// <summary>
    /// Epoch is always written, while schema and id are added per row. Ids must be in the 32-digit
    /// form without hyphens, schema 2 needs legacy migration and 4 is unsupported. Only an unbound
    /// current record or a legacy one counts as accepted.
    /// </summary>
    [Theory]
    [InlineData(null, "id", "0", HammerIdentityParseStatus.MissingSchema)]
    [InlineData("three", "id", "0", HammerIdentityParseStatus.MalformedSchema)]
    [InlineData("4", "id", "0", HammerIdentityParseStatus.UnsupportedSchema)]
    [InlineData("3", null, "0", HammerIdentityParseStatus.MissingIdentity)]
    [InlineData("3", "hyphen", "0", HammerIdentityParseStatus.MalformedIdentity)]
    [InlineData("3", "id", "-1", HammerIdentityParseStatus.InvalidEpoch)]
    [InlineData("3", "id", "0", HammerIdentityParseStatus.UnboundCurrent)]
    [InlineData("2", "id", "0", HammerIdentityParseStatus.LegacyMigrationRequired)]
    public void ReadNamesWhatIsWrongWithoutInventingAValue(string? schema, string? id, string epoch, HammerIdentityParseStatus expected)
    {
        var guid = Guid.NewGuid();
        var data = new Dictionary<string, string> { [Prefix + "epoch"] = epoch };
        if (schema != null) data[Prefix + "schema"] = schema;
        if (id != null) data[Prefix + "id"] = id == "hyphen" ? guid.ToString("D") : guid.ToString("N");

        var parsed = HammerIdentityCodec.Read(data);
        Assert.Equal(expected, parsed.Status);
        Assert.Equal(expected is HammerIdentityParseStatus.UnboundCurrent or HammerIdentityParseStatus.LegacyMigrationRequired, parsed.Accepted);
    }

    [Fact]
    public void MigrationKeepsALegacyIdentityAndRefusesAForeignOne()
    {
        var guid = Guid.NewGuid();
        var data = new Dictionary<string, string> { [Prefix + "schema"] = "2", [Prefix + "id"] = guid.ToString("N"), [Prefix + "epoch"] = "5" };

        // Migrating to world 42 keeps the id and epoch 5. Run again on the same dictionary it
        // reports no change, and asked for world 7 it fails as foreign because the record is now
        // bound to 42.
        var migrated = HammerIdentityCodec.MigrateToCurrent(data, 42);
        Assert.True(migrated.Accepted && migrated.Changed);
        Assert.Equal(HammerIdentityParseStatus.Accepted, migrated.ParseResult.Status);
        Assert.Equal(new HammerIdentity(guid, 5, 42), Bound(migrated.ParseResult));
        Assert.False(HammerIdentityCodec.MigrateToCurrent(data, 42).Changed);
        Assert.Equal(HammerIdentityMigrationFailure.ForeignWorld, HammerIdentityCodec.MigrateToCurrent(data, 7).Failure);

        var empty = new Dictionary<string, string>();
        // An empty record cannot migrate without a generator. With one and no world, it gets a new
        // provisional, unbound identity. If the generator returns an empty Guid, the migration is
        // refused.
        Assert.Equal(HammerIdentityMigrationFailure.InvalidSource, HammerIdentityCodec.MigrateToCurrent(empty, null).Failure);
        var minted = HammerIdentityCodec.MigrateToCurrent(empty, null, () => guid);
        Assert.Equal(HammerIdentityParseStatus.UnboundCurrent, minted.ParseResult.Status);
        Assert.True(minted.ParseResult.Envelope.IsProvisional);
        Assert.Equal(HammerIdentityMigrationFailure.InvalidGeneratedIdentity,
            HammerIdentityCodec.MigrateToCurrent(new Dictionary<string, string>(), 42, () => Guid.Empty).Failure);
    }

    /// <summary>
    /// Names compare by exact case, so "Owner" is not the owner "owner". A blank owner leaves the
    /// hammer unclaimed and usable by anyone, and the row with every name empty or blank is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("owner", "borrower", "owner", HammerClaim.Owner, true)]
    [InlineData("owner", "borrower", "borrower", HammerClaim.Borrower, true)]
    [InlineData(" ", "borrower", "anyone", HammerClaim.Unclaimed, true)]
    [InlineData("owner", "", "Owner", HammerClaim.None, false)]
    [InlineData("", "", " ", HammerClaim.None, false)]
    public void ClaimPolicyLetsOnlyTheOwnerBorrowerOrAnyoneOnAnUnclaimedHammerUseIt(
        string owner, string borrower, string character, HammerClaim expected, bool permitted)
    {
        var claim = HammerClaimPolicy.Classify(owner, borrower, character);
        Assert.Equal(expected, claim);
        Assert.Equal(permitted, HammerClaimPolicy.PermitsUse(claim));
    }

    private static HammerIdentity Bound(HammerIdentityParseResult parsed)
    {
        Assert.True(parsed.Envelope.TryGetBoundIdentity(out var identity));
        return identity;
    }
}
