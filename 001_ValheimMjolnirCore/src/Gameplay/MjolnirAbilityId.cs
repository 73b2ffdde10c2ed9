/*
 * String identifiers for each hammer ability, all lowercase and sharing the mjolnir. prefix. They
 * are compile-time constants, so their values are copied into any assembly that uses them when it
 * is built; a changed value reaches such an assembly only after it is rebuilt. Comparisons against
 * them are ordinary string comparisons, so a different case or spacing does not match.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public static class MjolnirAbilityId
    {
        /// <summary>
        /// Each value is the prefix followed by the ability name with spaces removed and
        /// lowercased, for example Ground Slam becomes mjolnir.groundslam.
        /// </summary>
        public const string Throw = "mjolnir.throw";
        public const string Lightning = "mjolnir.lightning";
        public const string Flight = "mjolnir.flight";
        public const string GroundSlam = "mjolnir.groundslam";
        public const string MomentumSlam = "mjolnir.momentumslam";
        public const string CrosshairControl = "mjolnir.crosshaircontrol";
        public const string Summon = "mjolnir.summon";

        // Charged Storm Wielder abilities.
        public const string ThunderClap = "mjolnir.thunderclap";
        public const string StormLine = "mjolnir.stormline";
        public const string Cyclone = "mjolnir.cyclone";
        public const string ChainLightning = "mjolnir.chainlightning";
        public const string LightningPillar = "mjolnir.lightningpillar";
        public const string AssistedLeap = "mjolnir.assistedleap";
        public const string FlightCharge = "mjolnir.flightcharge";
        public const string Heavenfall = "mjolnir.heavenfall";

        // Storm Bearer finisher.
        public const string ThunderSpear = "mjolnir.thunderspear";

        // God of Thunder pillar.
        public const string GodOfThunder = "mjolnir.godofthunder";

        // Grounded combat control.
        public const string OverheadSlam = "mjolnir.overheadslam";
        public const string SummonStorm = "mjolnir.summonstorm";
        public const string MultiAngleBarrage = "mjolnir.multianglebarrage";

        public const string Assault = "mjolnir.assault";

        public const string GroundedLightningRod = "mjolnir.groundedlightningrod";
        public const string GodBlast = "mjolnir.godblast";

        public const string OrbitingHammer = "mjolnir.orbitinghammer";

        public const string LightningStep = "mjolnir.lightningstep";
        public const string Guard = "mjolnir.guard";

        public const string PinDrag = "mjolnir.pindrag";

        public const string ThunderGodOrbit = "mjolnir.thundergodorbit";

        public const string CloneStorm = "mjolnir.clonestorm";
    }
}
