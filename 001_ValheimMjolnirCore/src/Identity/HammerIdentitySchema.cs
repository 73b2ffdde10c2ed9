/*
 * Holds schema version 3 and the metadata keys used for hammer identity data. Every key shares one
 * reverse-domain prefix, which keeps them apart from keys without it. As compile-time constants
 * they are copied into callers at build time, so changing one affects other assemblies only after
 * those are rebuilt.
 */
namespace ValheimMjolnir.Core.Identity
{
    public static class HammerIdentitySchema
    {
        public const int Current = 3;
        public const string IdKey = "com.jalledex.valheimmjolnir.id";
        public const string EpochKey = "com.jalledex.valheimmjolnir.epoch";
        public const string WorldUidKey = "com.jalledex.valheimmjolnir.world_uid";
        public const string SchemaKey = "com.jalledex.valheimmjolnir.schema";
        public const string ProvisionalKey = "com.jalledex.valheimmjolnir.provisional";
        public const string OwnerKey = "com.jalledex.valheimmjolnir.owner";
        public const string QuarantineKey = "com.jalledex.valheimmjolnir.quarantine";
        public const string UndiscoveredKey = "com.jalledex.valheimmjolnir.undiscovered";
        public const string HammerOwnerKey = "com.jalledex.valheimmjolnir.hammer_owner";
        public const string BorrowerKey = "com.jalledex.valheimmjolnir.borrower";
        public const string LegacyStateKey = "com.jalledex.valheimmjolnir.state";
    }
}
