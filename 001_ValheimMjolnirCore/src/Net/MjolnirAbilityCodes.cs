/*
 * Converts between the dotted string IDs in the ledger and the `MjolnirAbilityCode` values sent
 * over the network, using two hand-kept switch tables that mirror each other. `FromId` maps an ID
 * to a code and `ToId` maps a code back to its ID. `IsKnown` is built on `ToId`, and the admission
 * policy uses `IsKnown` to reject `AbilityTriggered` messages for abilities outside the table. A
 * new ability has to be added to both switches. Without that, the ID decodes to `None`, or the
 * code has no ID and counts as unknown.
 */
namespace ValheimMjolnir.Core.Net
{
    /// <summary>
    /// Unity-free mapping between replicated ability codes and stable ledger IDs.
    /// </summary>
    public static class MjolnirAbilityCodes
    {
        /// <summary>
        /// Matches the exact, case-sensitive text of the ID. So "Mjolnir.Throw" or an ID with extra
        /// whitespace does not match any case.
        /// </summary>
        public static MjolnirAbilityCode FromId(string abilityId)
        {
            // A null `abilityId` matches no case and falls through to the default, so it returns
            // `None` rather than throwing.
            switch (abilityId)
            {
                case "mjolnir.throw": return MjolnirAbilityCode.Throw;
                case "mjolnir.lightning": return MjolnirAbilityCode.Lightning;
                case "mjolnir.flight": return MjolnirAbilityCode.Flight;
                case "mjolnir.groundslam": return MjolnirAbilityCode.GroundSlam;
                case "mjolnir.crosshaircontrol": return MjolnirAbilityCode.CrosshairControl;
                case "mjolnir.summon": return MjolnirAbilityCode.Summon;
                case "mjolnir.thunderclap": return MjolnirAbilityCode.ThunderClap;
                case "mjolnir.stormline": return MjolnirAbilityCode.StormLine;
                case "mjolnir.cyclone": return MjolnirAbilityCode.Cyclone;
                case "mjolnir.chainlightning": return MjolnirAbilityCode.ChainLightning;
                case "mjolnir.lightningpillar": return MjolnirAbilityCode.LightningPillar;
                case "mjolnir.assistedleap": return MjolnirAbilityCode.AssistedLeap;
                case "mjolnir.flightcharge": return MjolnirAbilityCode.FlightCharge;
                case "mjolnir.heavenfall": return MjolnirAbilityCode.Heavenfall;
                case "mjolnir.godofthunder": return MjolnirAbilityCode.GodOfThunder;
                case "mjolnir.overheadslam": return MjolnirAbilityCode.OverheadSlam;
                case "mjolnir.summonstorm": return MjolnirAbilityCode.SummonStorm;
                case "mjolnir.multianglebarrage": return MjolnirAbilityCode.MultiAngleBarrage;
                case "mjolnir.assault": return MjolnirAbilityCode.Assault;
                case "mjolnir.lightningstep": return MjolnirAbilityCode.LightningStep;
                case "mjolnir.guard": return MjolnirAbilityCode.Guard;
                case "mjolnir.thundergodorbit": return MjolnirAbilityCode.ThunderGodOrbit;
                case "mjolnir.clonestorm": return MjolnirAbilityCode.CloneStorm;
                // `None` is the "not recognised" result. Callers can tell an unknown ID apart from
                // a real ability only by comparing with `None`.
                default: return MjolnirAbilityCode.None;
            }
        }

        /// <summary>
        /// Inverse of `FromId` for the 23 listed codes. For example, `FromId("mjolnir.guard")`
        /// gives `Guard`, and `ToId(Guard)` gives "mjolnir.guard" again.
        /// </summary>
        public static string ToId(MjolnirAbilityCode code)
        {
            switch (code)
            {
                case MjolnirAbilityCode.Throw: return "mjolnir.throw";
                case MjolnirAbilityCode.Lightning: return "mjolnir.lightning";
                case MjolnirAbilityCode.Flight: return "mjolnir.flight";
                case MjolnirAbilityCode.GroundSlam: return "mjolnir.groundslam";
                case MjolnirAbilityCode.CrosshairControl: return "mjolnir.crosshaircontrol";
                case MjolnirAbilityCode.Summon: return "mjolnir.summon";
                case MjolnirAbilityCode.ThunderClap: return "mjolnir.thunderclap";
                case MjolnirAbilityCode.StormLine: return "mjolnir.stormline";
                case MjolnirAbilityCode.Cyclone: return "mjolnir.cyclone";
                case MjolnirAbilityCode.ChainLightning: return "mjolnir.chainlightning";
                case MjolnirAbilityCode.LightningPillar: return "mjolnir.lightningpillar";
                case MjolnirAbilityCode.AssistedLeap: return "mjolnir.assistedleap";
                case MjolnirAbilityCode.FlightCharge: return "mjolnir.flightcharge";
                case MjolnirAbilityCode.Heavenfall: return "mjolnir.heavenfall";
                case MjolnirAbilityCode.GodOfThunder: return "mjolnir.godofthunder";
                case MjolnirAbilityCode.OverheadSlam: return "mjolnir.overheadslam";
                case MjolnirAbilityCode.SummonStorm: return "mjolnir.summonstorm";
                case MjolnirAbilityCode.MultiAngleBarrage: return "mjolnir.multianglebarrage";
                case MjolnirAbilityCode.Assault: return "mjolnir.assault";
                case MjolnirAbilityCode.LightningStep: return "mjolnir.lightningstep";
                case MjolnirAbilityCode.Guard: return "mjolnir.guard";
                case MjolnirAbilityCode.ThunderGodOrbit: return "mjolnir.thundergodorbit";
                case MjolnirAbilityCode.CloneStorm: return "mjolnir.clonestorm";
                // Reached for `None` and for any integer cast to the enum that is not listed.
                // Callers get null, not an empty string.
                default: return null;
            }
        }

        /// <summary>
        /// True exactly for the 23 codes that have a string ID. `None` and out-of-range casts are
        /// false.
        /// </summary>
        public static bool IsKnown(MjolnirAbilityCode code) => ToId(code) != null;
    }
}
