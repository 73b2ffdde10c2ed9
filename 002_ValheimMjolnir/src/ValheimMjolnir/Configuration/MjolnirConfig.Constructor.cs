/*
 * Builds every typed setting of MjolnirConfig from one BepInEx ConfigFile, grouping entries into
 * sections that follow the item, its attacks, the thrown and recalled hammer, each power,
 * worthiness, presentation, controls and debugging. Most options go through the class's Bind
 * helper with a default, a description and, where given, an acceptable-value range or list.
 * Keyboard shortcuts instead call ConfigFile.Bind directly with a plain description. A few entries
 * are adjusted straight after binding: LightingMode, LightningBoltStyle and Model. Two CloneStorm
 * properties are pointed at entries already bound rather than given keys of their own. Many ranges
 * take the shared MaximumWorthiness constant as a bound or default, so that one value moves
 * settings across several unrelated sections.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;
using ValheimMjolnir.Contracts;

namespace ValheimMjolnir.Configuration
{
    public sealed partial class MjolnirConfig
    {
        /// <summary>
        /// Binds every option once, in this order, and each call returns either a new entry holding
        /// its default or the value already saved in the file. BepInEx's AcceptableValueRange
        /// throws in its constructor unless its minimum is strictly below its maximum, and a throw
        /// here leaves no config object at all. So every range built from MaximumWorthiness (for
        /// example 5..MaximumWorthiness and MaximumWorthiness..1000) needs that constant strictly
        /// between 5 and 1000.
        /// </summary>
        public MjolnirConfig(ConfigFile config)
        {
            // Stored before any entry is bound, so other members of this partial class can reach
            // the same ConfigFile after construction without being handed it again.
            configFile = config;

            // A new file starts at CurrentSchema, and an existing file keeps the number it was
            // saved with. No range clamps it, so ConfigMigration sees a newer schema as written.
            ConfigSchema = Bind(
                config,
                "General",
                "ConfigSchema",
                CurrentSchema,
                "Configuration schema. Managed by the mod.");

            // An entry is identified by its section and key together. General/Enabled and
            // Item/Enabled are therefore two independent settings, even though both keys read
            // "Enabled", and many later sections reuse the same key name.
            Enabled = Bind(config, "General", "Enabled", true, "Enable the mod.");
            // Independent of the General switch bound just above. Nothing here makes one depend on
            // the other, so turning either off leaves the other entry's saved value untouched.
            ItemEnabled = Bind(config, "Item", "Enabled", true, "Register Mjolnir.");
            // Bound separately from ItemEnabled, so the recipe switch keeps its own saved value
            // even while item registration is off.
            Craftable = Bind(config, "Item", "Craftable", true, "Enable the crafting recipe.");
            // The station name is a free string limited by the acceptable-value list that Jotunn's
            // CraftingStations supplies. The default is the Forge entry of that same class, so the
            // default is one of the listed names.
            CraftingStation = Bind(
                config,
                "Item",
                "CraftingStation",
                CraftingStations.Forge,
                "Crafting station name.",
                CraftingStations.GetAcceptableValueList());
            // The range admits levels 1 through 10. The default of 5 asks for a mid-upgraded
            // station rather than a freshly built one.
            MinimumStationLevel = Bind(
                config,
                "Item",
                "MinimumStationLevel",
                5,
                "Minimum crafting station level.",
                new AcceptableValueRange<int>(1, 10));
            // Its description states that the one-per-identity rule holds whatever this is set to.
            // Changing this value is not a way to allow duplicate hammers.
            RequireUniqueHammer = Bind(
                config,
                "Item",
                "RequireUniqueHammer",
                true,
                "Compatibility setting. One hammer per identity is always enforced: a second copy of an existing Mjolnir is quarantined rather than kept. This has never meant one hammer per world, and in a shared world each player has their own.");
            // Defaults to off, so melee swings leave durability untouched unless a player opts in.
            UseDurability = Bind(config, "Item", "UseDurability", false, "Use vanilla durability for melee attacks.");
            // Defaults to on. The portal check that reads it lives outside this constructor.
            AllowTeleport = Bind(config, "Item", "AllowTeleport", true, "Allow portals while carrying Mjolnir.");

            // Base values before any scaling. With the defaults, a normal attack carries 70 blunt
            // plus 20 lightning, and Gameplay/DamageScale multiplies both. At a scale of 2 they
            // become 140 and 40.
            MeleeBluntDamage = Bind(
                config,
                "Combat",
                "MeleeBluntDamage",
                70f,
                "Base blunt damage dealt by normal attacks.",
                new AcceptableValueRange<float>(1f, 300f));
            // The range starts at 0, so normal attacks can be made purely blunt. The blunt entry
            // above cannot go below 1.
            MeleeLightningDamage = Bind(
                config,
                "Combat",
                "MeleeLightningDamage",
                20f,
                "Base lightning damage dealt by normal attacks.",
                new AcceptableValueRange<float>(0f, 200f));
            // Adds to MeleeLightningDamage while imbued. With both defaults, an imbued swing
            // carries 20 + 35 = 55 lightning on top of its 70 blunt.
            ImbuedLightningDamage = Bind(
                config,
                "Combat",
                "ImbuedLightningDamage",
                35f,
                "Additional melee lightning damage after calling lightning.",
                new AcceptableValueRange<float>(0f, 250f));
            // The range floor of 8 equals the fixed lower end named in the description. At the
            // minimum setting of 8, every activation lasts exactly 8 seconds, and at 12 the
            // randomized span is 8 to 12.
            ImbuementDuration = Bind(
                config,
                "Combat",
                "ImbuementDurationSeconds",
                12f,
                "Maximum randomized lightning imbuement duration; each activation lasts from 8 seconds to this value.",
                new AcceptableValueRange<float>(8f, 12f));

            // The default of 0 starts the charge from the moment the key is pressed. The cap of 1
            // second keeps the dead zone short.
            ThrowMinimumChargeTime = Bind(
                config,
                "Throwing",
                "MinimumChargeTime",
                0f,
                "Seconds ignored before throw charge begins.",
                new AcceptableValueRange<float>(0f, 1f));
            // FullChargeTime and MaximumChargeTime share the same 0.2 to 60 range. The ranges
            // alone do not keep the maximum at or above the full-charge time, so both need
            // changing together.
            ThrowFullChargeTime = Bind(
                config,
                "Throwing",
                "FullChargeTime",
                20f,
                "Seconds required for a full-power throw.",
                new AcceptableValueRange<float>(0.2f, 60f));
            // With the defaults, overcharge runs from 20 to 20.5 seconds, a window of half a
            // second past full power.
            ThrowMaximumChargeTime = Bind(
                config,
                "Throwing",
                "MaximumChargeTime",
                20.5f,
                "Seconds at which overcharge is capped.",
                new AcceptableValueRange<float>(0.2f, 60f));
            // The quick speed range tops out at 120, which is the default of MaximumThrowSpeed.
            // The two ranges overlap between 15 and 120, so nothing here keeps the quick speed
            // below the maximum.
            ThrowQuickSpeed = Bind(
                config,
                "Throwing",
                "QuickThrowSpeed",
                65f,
                "Initial launch speed for a quick ballistic throw.",
                new AcceptableValueRange<float>(5f, 120f));
            // The ceiling of 160 sits below the 250 ceiling of MaximumImpactSpeed. The default
            // outbound maximum of 120 is also below that clamp's default of 140.
            ThrowMaximumSpeed = Bind(
                config,
                "Throwing",
                "MaximumThrowSpeed",
                120f,
                "Maximum stable outbound speed.",
                new AcceptableValueRange<float>(15f, 160f));
            // The quick-throw rating's default of 400 is the floor of the full-power rating's
            // range. The two ratings can only meet at that value or above it, never cross below
            // it.
            ThrowQuickRange = Bind(
                config,
                "Throwing",
                "QuickThrowRange",
                400f,
                "Quick-throw range rating shown in the charge profile. Gravity affects the hammer from release.",
                new AcceptableValueRange<float>(50f, 1000f));
            // The full-power rating ranges 400 to 1000. Together with the quick rating's 50 to
            // 1000, this allows a profile where both ratings are equal.
            ThrowMaximumRange = Bind(
                config,
                "Throwing",
                "MaximumThrowRange",
                1000f,
                "Full-power range rating shown in the charge profile. Actual range depends on launch angle, drag, and terrain.",
                new AcceptableValueRange<float>(400f, 1000f));
            // A multiplier at full charge. With the defaults, a fully charged direct hit reaches
            // 95 × 2.5 = 237.5 before worthiness, empowerment and damage-scale factors.
            ThrowChargeDamageMultiplier = Bind(
                config,
                "Throwing",
                "ChargeDamageMultiplier",
                2.5f,
                "Maximum direct-hit damage multiplier.",
                new AcceptableValueRange<float>(1f, 5f));
            // The structure multiplier has a higher default and ceiling than the direct-hit
            // multiplier. A full charge scales structure damage by 3 while creature damage scales
            // by 2.5.
            ThrowChargeStructureDamageMultiplier = Bind(
                config,
                "Throwing",
                "ChargeStructureDamageMultiplier",
                3f,
                "Maximum structure damage multiplier.",
                new AcceptableValueRange<float>(1f, 6f));
            // Ranges 1 to 4. At the floor of 1, charge adds no knockback over a quick throw.
            ThrowChargeKnockbackMultiplier = Bind(
                config,
                "Throwing",
                "ChargeKnockbackMultiplier",
                2f,
                "Maximum knockback multiplier.",
                new AcceptableValueRange<float>(1f, 4f));
            // Only a switch. The length of the overcharge window comes from the two charge-time
            // entries above.
            AllowThrowOvercharge = Bind(
                config,
                "Throwing",
                "AllowOvercharge",
                true,
                "Allow a bounded overcharge presentation tier after full charge.");
            // Scales the player's velocity at release. Running forward at 5 m/s with the default
            // of 0.8 adds 4 m/s to the launch, and the ceiling of 1.5 can add more than the
            // player's own speed.
            ThrowInheritedVelocity = Bind(
                config,
                "Throwing",
                "PlayerVelocityInheritance",
                0.8f,
                "Fraction of player velocity inherited at release.",
                new AcceptableValueRange<float>(0f, 1.5f));
            // The range is 2 to 40. Mass and AirDrag below both describe the thrown actor's body.
            ThrowMass = Bind(
                config,
                "Throwing",
                "HammerMass",
                12f,
                "Physical mass of the thrown actor.",
                new AcceptableValueRange<float>(2f, 40f));
            // The default is small, so most of an outbound throw's shape comes from gravity and
            // launch angle rather than drag.
            ThrowDrag = Bind(
                config,
                "Throwing",
                "AirDrag",
                0.035f,
                "Linear drag applied during outbound flight.",
                new AcceptableValueRange<float>(0f, 1f));
            // Clamps impact speed wherever damage and physics read it. The default of 140 is above
            // the 120 outbound maximum, which leaves room for inherited player velocity before the
            // clamp cuts in.
            ThrowMaximumImpactSpeed = Bind(
                config,
                "Throwing",
                "MaximumImpactSpeed",
                140f,
                "Impact-speed clamp used by damage and physics.",
                new AcceptableValueRange<float>(30f, 250f));
            // Unlike most stamina costs in this file, which stop at 150, this range tops out at
            // MaximumWorthiness. Changing that constant widens or narrows the allowed throw cost
            // as well.
            ThrowStamina = Bind(
                config,
                "Throwing",
                "StaminaCost",
                18f,
                "Stamina consumed when throwing Mjolnir.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // One combined figure, not separate blunt and lightning entries as for melee.
            // Recall/DamageMultiplier is described as a fraction of this value.
            ThrowDamage = Bind(
                config,
                "Throwing",
                "ImpactDamage",
                95f,
                "Combined blunt and lightning damage dealt by a direct throw.",
                new AcceptableValueRange<float>(1f, 400f));
            // A half-angle around the crosshair. The default of 7 degrees gives a cone 14 degrees
            // across, and the cap of 25 degrees gives one 50 degrees across.
            ThrowAimAssistDegrees = Bind(
                config,
                "Throwing",
                "AimAssistDegrees",
                7f,
                "Maximum aim-assist angle around the crosshair.",
                new AcceptableValueRange<float>(0f, 25f));
            // Still bound with its range so the key and its saved value stay in the file. Its
            // description states that nothing reads it for charging any more.
            ThrowSpinRadius = Bind(
                config,
                "ThrowSpin",
                "Radius",
                0.34f,
                "No longer used: the hammer no longer orbits the hand while charging. Kept bound so existing configuration files load unchanged.",
                new AcceptableValueRange<float>(0f, 0.75f));
            // Of the four ThrowSpin entries, only this one and EffectIntensity below are described
            // as still having an effect. Radius, Acceleration and MaximumRPM are marked unused.
            ThrowSpinSpeed = Bind(
                config,
                "ThrowSpin",
                "Speed",
                1f,
                "How quickly the charge wind-up's feedback comes up as the charge builds.",
                new AcceptableValueRange<float>(0f, 2f));
            ThrowSpinAcceleration = Bind(
                config,
                "ThrowSpin",
                "Acceleration",
                180f,
                "No longer used: the hammer no longer spins while charging. Kept bound so existing configuration files load unchanged.",
                new AcceptableValueRange<float>(20f, 720f));
            // Its description limits the unused status to charging. It says nothing either way
            // about where in-flight spin gets its rate.
            ThrowSpinMaximumRpm = Bind(
                config,
                "ThrowSpin",
                "MaximumRPM",
                72f,
                "No longer used: the hammer no longer spins while charging. Does not affect the spin of a hammer already in flight.",
                new AcceptableValueRange<float>(12f, 180f));
            // Shares the ThrowSpin section with the unused entries, but its description ties it to
            // live wind, camera and lightning feedback.
            ThrowSpinEffectIntensity = Bind(
                config,
                "ThrowSpin",
                "EffectIntensity",
                0.65f,
                "Subtle wind, camera, and high-charge lightning feedback intensity.",
                new AcceptableValueRange<float>(0f, 2f));
            // Inverse seconds: a response rate of 12 corresponds to a time constant of about 1/12
            // ≈ 0.083 s. The floor of 0.1 stretches that to 10 seconds.
            ThrowOrientationAuthority = Bind(
                config,
                "ThrowOrientation",
                "Authority",
                12f,
                "Frame-rate-independent pitch/yaw response in inverse seconds; roll remains physical.",
                new AcceptableValueRange<float>(0.1f, 40f));
            // Wobble amplitude in degrees. StableSpeed, WobbleFrequencyHz and WobbleDecayPerSecond
            // below shape it over time and speed.
            ThrowMaximumWobble = Bind(
                config,
                "ThrowOrientation",
                "MaximumWobbleDegrees",
                2.5f,
                "Maximum deterministic low-speed aim wobble.",
                new AcceptableValueRange<float>(0f, 10f));
            // The speed at which wobble reaches zero. At the default of 35 m/s, a default quick
            // throw at 65 m/s already starts at or above the stable speed.
            ThrowWobbleStableSpeed = Bind(
                config,
                "ThrowOrientation",
                "StableSpeed",
                35f,
                "Speed at which flight wobble reaches zero.",
                new AcceptableValueRange<float>(1f, 160f));
            // The narrow range of 2 to 4 Hz keeps the period between 0.25 and 0.5 seconds. At the
            // default of 3 Hz it is about 0.33 s.
            ThrowWobbleFrequency = Bind(
                config,
                "ThrowOrientation",
                "WobbleFrequencyHz",
                3f,
                "Deterministic aim-wobble frequency.",
                new AcceptableValueRange<float>(2f, 4f));
            // Exponential decay per second. After one second at 1.25, e^-1.25 ≈ 0.29 of the
            // amplitude remains, so a 2.5-degree wobble falls to about 0.72 degrees.
            ThrowWobbleDecay = Bind(
                config,
                "ThrowOrientation",
                "WobbleDecayPerSecond",
                1.25f,
                "Exponential wobble decay over each flight segment.",
                new AcceptableValueRange<float>(0f, 8f));
            // A Vector3 with no acceptable-value argument, so any three components can be stored.
            // Normalization happens where the value is used, per its description.
            ThrowHeadForwardAxis = Bind(
                config,
                "ThrowOrientation",
                "HeadForwardAxis",
                Vector3.forward,
                "Actor-local axis pointing from the handle toward the head; normalized at runtime.");
            // Also bound without a range. Its description says it is made perpendicular to
            // HeadForwardAxis at runtime, so it need not be written perpendicular by hand.
            ThrowHandleUpAxis = Bind(
                config,
                "ThrowOrientation",
                "HandleUpAxis",
                Vector3.up,
                "Actor-local handle-up reference used to preserve roll; normalized and made perpendicular to HeadForwardAxis at runtime.");
            // Vector3.forward is (0, 0, 1), so this default offset of 0.22 along z lies along the
            // default head-forward axis, toward the head. If that axis is changed, this offset
            // needs to follow it.
            ThrowCenterOfMassOffset = Bind(
                config,
                "ThrowOrientation",
                "CenterOfMassOffset",
                new Vector3(0f, 0f, 0.22f),
                "Actor-local Rigidbody center of mass, biased into the hammer head.");
            // Together with AngularDamping and SleepThreshold below, this applies only after the
            // first non-penetrating impact. None of the three is described as forcing a pose.
            ThrowRestingLinearDamping = Bind(
                config,
                "ThrowOrientation",
                "RestingLinearDamping",
                0.35f,
                "Linear damping after the first non-penetrating impact; the solver still owns the final pose.",
                new AcceptableValueRange<float>(0f, 4f));
            // The default is about six times the linear value, so spin dies faster than sliding
            // once the hammer is at rest.
            ThrowRestingAngularDamping = Bind(
                config,
                "ThrowOrientation",
                "RestingAngularDamping",
                2.2f,
                "Angular damping after the first non-penetrating impact; no rotation is forced.",
                new AcceptableValueRange<float>(0f, 8f));
            // The range keeps the threshold above zero, from 0.001 to 1.
            ThrowRestingSleepThreshold = Bind(
                config,
                "ThrowOrientation",
                "RestingSleepThreshold",
                0.08f,
                "Rigidbody energy threshold used to let a resting hammer sleep without pose correction.",
                new AcceptableValueRange<float>(0.001f, 1f));

            // Thrown-hammer guidance.
            ThrowMagnetismEnabled = Bind(
                config,
                "ThrowGuidance",
                "MagnetismEnabled",
                true,
                "Let a thrown hammer bend toward a hostile it is already nearly aimed at.");
            // The furthest acquisition distance, 28 m by default. Chaining has its own radius, 22
            // m by default, bound further down.
            ThrowMagnetismRadius = Bind(
                config,
                "ThrowGuidance",
                "MagnetismRadius",
                28f,
                "Furthest a target may be and still be acquired in flight.",
                new AcceptableValueRange<float>(0f, 120f));
            // A half-angle, so the default covers a 60-degree cone ahead of the hammer. At the
            // ceiling of 90 it covers the whole forward hemisphere.
            ThrowMagnetismConeDegrees = Bind(
                config,
                "ThrowGuidance",
                "MagnetismConeDegrees",
                30f,
                "Half-angle around the hammer's heading inside which a target can be acquired. Pull falls to nothing at this edge.",
                new AcceptableValueRange<float>(0f, 90f));
            // A rate cap at full strength. At 150 degrees per second the flight can bend up to 30
            // degrees in 0.2 s.
            ThrowMagnetismTurnRate = Bind(
                config,
                "ThrowGuidance",
                "MagnetismTurnRate",
                150f,
                "Degrees per second the flight may turn at full magnetism strength.",
                new AcceptableValueRange<float>(0f, 720f));
            // The upper bound is MaximumWorthiness rather than a speed. The default of 10 stays
            // inside the range only while that constant is at least 10.
            ThrowMagnetismMinimumSpeed = Bind(
                config,
                "ThrowGuidance",
                "MagnetismMinimumSpeed",
                10f,
                "Speed below which a tumbling hammer stops being steered.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // The default of 0 lets every throw be guided, however briefly charged.
            // ChainMinimumCharge defaults much higher.
            ThrowMagnetismMinimumCharge = Bind(
                config,
                "ThrowGuidance",
                "MagnetismMinimumCharge",
                0f,
                "Throw charge below which the flight is left entirely ballistic.",
                new AcceptableValueRange<float>(0f, 1f));

            // Chaining and magnetism have separate switches, so either can run without the other.
            ThrowChainingEnabled = Bind(
                config,
                "ThrowGuidance",
                "ChainingEnabled",
                true,
                "Let a hammer that passes through a victim seek the next one.");
            // The range includes 0, which leaves chaining switched on but allows no redirects.
            ThrowChainMaximumTargets = Bind(
                config,
                "ThrowGuidance",
                "ChainMaximumTargets",
                3,
                "How many chain redirects one throw may make.",
                new AcceptableValueRange<int>(0, 10));
            // Measured from the hit that started the chain rather than from the player. The
            // default of 22 m is below the magnetism radius.
            ThrowChainRadius = Bind(
                config,
                "ThrowGuidance",
                "ChainRadius",
                22f,
                "Furthest the next chain target may be from the hit that started the chain.",
                new AcceptableValueRange<float>(0f, 120f));
            // A half-angle. The default of 120 degrees covers everything except a 120-degree cone
            // straight behind the heading, and 180 covers the full sphere.
            ThrowChainConeDegrees = Bind(
                config,
                "ThrowGuidance",
                "ChainConeDegrees",
                120f,
                "Half-angle around the post-hit heading inside which the next chain target is searched for.",
                new AcceptableValueRange<float>(0f, 180f));
            // Applied per redirect. From 120 m/s with the default of 0.85, three redirects leave
            // 102, then 86.7, then about 73.7 m/s.
            ThrowChainSpeedRetention = Bind(
                config,
                "ThrowGuidance",
                "ChainSpeedRetention",
                0.85f,
                "Fraction of speed a chain redirect keeps.",
                new AcceptableValueRange<float>(0.1f, 1f));
            // Throws charged below 0.6 embed rather than chain, per its description. Magnetism, by
            // contrast, defaults to acting on every throw.
            ThrowChainMinimumCharge = Bind(
                config,
                "ThrowGuidance",
                "ChainMinimumCharge",
                0.6f,
                "Throw charge below which a hammer never chains. Weaker throws embed in their victim instead.",
                new AcceptableValueRange<float>(0f, 1f));

            // Only described for a hammer already tracking a target, so an unguided throw is not
            // routed by this.
            ThrowAvoidanceEnabled = Bind(
                config,
                "ThrowGuidance",
                "AvoidanceEnabled",
                true,
                "Let a hammer that is tracking a target route around what stands between it and that target.");
            // A base distance that a speed-dependent term is added to, per its description. The
            // range is 1 to 24.
            ThrowAvoidanceProbeDistance = Bind(
                config,
                "ThrowGuidance",
                "AvoidanceProbeDistance",
                7f,
                "Base look-ahead for the outbound obstacle probe, before the speed term.",
                new AcceptableValueRange<float>(1f, 24f));
            // Shares its default of 0.8 and its range of 0 to 3 with Recall/VerticalBias. They are
            // separate keys, so tuning one leaves the other unchanged.
            ThrowAvoidanceVerticalBias = Bind(
                config,
                "ThrowGuidance",
                "AvoidanceVerticalBias",
                0.8f,
                "Preference for routing over an obstacle rather than around it.",
                new AcceptableValueRange<float>(0f, 3f));

            // FlightEnabled, HammerEnabled and AbilityEnabled each switch one source of the same
            // field.
            LightningTrailFlightEnabled = Bind(
                config,
                "LightningTrail",
                "FlightEnabled",
                true,
                "Surround a flying wielder with an electrical discharge field.");
            LightningTrailHammerEnabled = Bind(
                config,
                "LightningTrail",
                "HammerEnabled",
                true,
                "Give the same field to Mjolnir itself while it is thrown, recalled, or flown by remote control.");
            LightningTrailAbilityEnabled = Bind(
                config,
                "LightningTrail",
                "AbilityEnabled",
                true,
                "Wrap the wielder in the same field while any power is being used, and briefly after it lands.");
            // Its description only describes ground arcs around a wielder who is using a power.
            // The interval, radius and damage below tune them.
            LightningTrailGroundArcsEnabled = Bind(
                config,
                "LightningTrail",
                "GroundArcsEnabled",
                true,
                "Let the field around a wielder using a power occasionally reach out to the ground, or to a nearby enemy.");
            // At most one arc per interval. The default of 0.9 s allows about 1.1 arcs per second,
            // and the floor of 0.2 s allows 5 per second.
            LightningTrailGroundArcInterval = Bind(
                config,
                "LightningTrail",
                "GroundArcIntervalSeconds",
                0.9f,
                "Shortest gap between reaching arcs. One arc at most per interval, whether it finds an enemy or only the ground.",
                new AcceptableValueRange<float>(0.2f, 6f));
            // An enemy search radius of 2 to 15 m. When no enemy is in range, the arc still fires
            // at the ground, per the interval's description.
            LightningTrailGroundArcRadius = Bind(
                config,
                "LightningTrail",
                "GroundArcRadius",
                6f,
                "How far a reaching arc will look for an enemy to earth itself against.",
                new AcceptableValueRange<float>(2f, 15f));
            // Scaled afterwards by worthiness and difficulty. At 0 the arcs remain but deal
            // nothing.
            LightningTrailGroundArcDamage = Bind(
                config,
                "LightningTrail",
                "GroundArcDamage",
                8f,
                "Lightning damage one reaching arc deals to the enemy it strikes, before worthiness and difficulty scaling. 0 makes the arcs purely visual.",
                new AcceptableValueRange<float>(0f, 60f));
            // Applies to every bolt's brightness and thickness. The floor of 0.1 keeps bolts from
            // vanishing entirely.
            LightningTrailIntensity = Bind(
                config,
                "LightningTrail",
                "Intensity",
                1f,
                "Overall brightness and thickness of every bolt.",
                new AcceptableValueRange<float>(0.1f, 2f));

            // A continuous path, separate from the discrete bolts configured by the rate entries
            // further down. The four SkyPath entries below tune it.
            LightningTrailSkyPathEnabled = Bind(
                config,
                "LightningTrail",
                "SkyPathEnabled",
                true,
                "Keep a continuous, jagged white-blue path behind a flying hammer so Mjolnir remains visible at long range.");
            // The lifetime can be cut short by the path's fixed point budget, so long lifetimes at
            // high recall speed may not be reached.
            LightningTrailSkyPathLifetime = Bind(
                config,
                "LightningTrail",
                "SkyPathLifetimeSeconds",
                0.65f,
                "How long the continuous hammer path remains visible. Its fixed point budget may shorten the trail at extreme recall speed.",
                new AcceptableValueRange<float>(0.2f, 1.5f));
            // 0.032 m is 3.2 cm of core inside a 0.14 m, or 14 cm, glow layer. The ranges overlap
            // only between 0.03 and 0.08, so a core wider than its glow is possible.
            LightningTrailSkyPathCoreWidth = Bind(
                config,
                "LightningTrail",
                "SkyPathCoreWidth",
                0.032f,
                "Width in metres of the near-white electrical core in the continuous hammer path.",
                new AcceptableValueRange<float>(0.008f, 0.08f));
            LightningTrailSkyPathGlowWidth = Bind(
                config,
                "LightningTrail",
                "SkyPathGlowWidth",
                0.14f,
                "Width in metres of the soft cyan layer surrounding the continuous hammer path.",
                new AcceptableValueRange<float>(0.03f, 0.4f));
            // Purely visual displacement, capped at 0.5 m from the physical trajectory.
            LightningTrailSkyPathNoiseAmplitude = Bind(
                config,
                "LightningTrail",
                "SkyPathNoiseAmplitude",
                0.16f,
                "Maximum smooth visual displacement of the continuous path away from the physical trajectory.",
                new AcceptableValueRange<float>(0f, 0.5f));

            // The rate scales with speed: near zero at a hover, the default rate at cruise, and
            // roughly three times that flat out, so about 15 per second at full speed.
            LightningTrailArcsPerSecond = Bind(
                config,
                "LightningTrail",
                "TrailArcsPerSecond",
                5f,
                "Discharge clusters thrown behind the wielder per second at cruising speed. Each is one bright core plus secondaries, fragments and any branches. Near zero at a hover and roughly three times this flat out.",
                new AcceptableValueRange<float>(0f, 20f));
            // Unlike the trail rate, this one is present at a hover. Setting 0 switches off the
            // local field alone.
            LightningTrailLocalArcsPerSecond = Bind(
                config,
                "LightningTrail",
                "LocalArcsPerSecond",
                20f,
                "Short arcs crawling over the hammer and body per second. Over half land on Mjolnir itself. Present even at a hover; 0 disables the local field.",
                new AcceptableValueRange<float>(0f, 60f));
            // With the defaults of 1 and 6 m, "40 percent of the way" is 1 + 0.4 × 5 = 3 m. About
            // 60 percent of bolts fall between 1 and 3 m, roughly one in ten reaches 9 m, and
            // about one in fifty passes 12 m.
            LightningTrailMinimumLength = Bind(
                config,
                "LightningTrail",
                "MinimumLengthMetres",
                1f,
                "Shortest trailing bolt. Around 60 percent of them fall between this and 40 percent of the way to the maximum.",
                new AcceptableValueRange<float>(0.3f, 10f));
            // The ranges of 0.3 to 10 and 1 to 20 overlap, so the ranges alone do not keep the
            // minimum below the maximum.
            LightningTrailMaximumLength = Bind(
                config,
                "LightningTrail",
                "MaximumLengthMetres",
                6f,
                "Longest ordinary trailing bolt. Roughly one in ten reaches half again as far and one in fifty more than twice.",
                new AcceptableValueRange<float>(1f, 20f));
            // A base chance that speed and the quality preset both scale. The Low preset never
            // branches whatever this is set to, per the Quality description.
            LightningTrailBranchChance = Bind(
                config,
                "LightningTrail",
                "BranchChance",
                0.35f,
                "Chance that a cluster's core bolt forks. Scaled by speed and by the quality preset; 0 disables branching.",
                new AcceptableValueRange<float>(0f, 1f));
            // The range stops at 3, the same as the default. Branch counts above three cannot be
            // configured.
            LightningTrailMaximumBranches = Bind(
                config,
                "LightningTrail",
                "MaximumBranches",
                3,
                "Most branches one core may fork. Weighted heavily towards one regardless.",
                new AcceptableValueRange<int>(0, 3));
            // Opportunities come at most once every 0.8 s, or 1.25 per second. At a chance of 0.4
            // that averages to no more than about one long discharge every two seconds.
            LightningTrailAtmosphericChance = Bind(
                config,
                "LightningTrail",
                "AtmosphericChance",
                0.4f,
                "Chance that an eligible opportunity throws a long discharge at nearby ground or scenery. Opportunities come at most once every 0.8 s and only above cruising speed; 0 disables them.",
                new AcceptableValueRange<float>(0f, 1f));
            LightningTrailGlowIntensity = Bind(
                config,
                "LightningTrail",
                "GlowIntensity",
                1.0f,
                "How far the cold blue glow spreads around each bolt's white core. Raise for more bloom, lower for bare filaments.",
                new AcceptableValueRange<float>(0f, 3f));
            // A shared ceiling across every field. A bolt that would exceed it is dropped, not
            // delayed.
            LightningTrailMaximumArcs = Bind(
                config,
                "LightningTrail",
                "MaximumArcs",
                96,
                "Hard ceiling on bolts drawn at once, across every field, counting secondaries, fragments and branches. Spawning is skipped rather than queued at the ceiling.",
                new AcceptableValueRange<int>(8, 240));
            // The range includes 0, which casts no field lights. The Low preset also casts none.
            LightningTrailMaximumLights = Bind(
                config,
                "LightningTrail",
                "MaximumLights",
                3,
                "Hard ceiling on temporary scene lights the field may hold. Shares the mod's global flash budget; 0 disables its lighting.",
                new AcceptableValueRange<int>(0, 8));
            LightningTrailLightIntensity = Bind(
                config,
                "LightningTrail",
                "LightIntensity",
                1f,
                "Brightness of the short-lived lights cast by bolts, before environment exposure.",
                new AcceptableValueRange<float>(0f, 3f));
            // A centre value for per-bolt randomization. The range of 0.05 to 0.6 seconds caps how
            // long any single bolt can linger.
            LightningTrailLifetime = Bind(
                config,
                "LightningTrail",
                "LifetimeSeconds",
                0.16f,
                "How long one bolt hangs in the air. Randomized per bolt around this value; short is what makes the field read as a discharge rather than a ribbon.",
                new AcceptableValueRange<float>(0.05f, 0.6f));
            // The enum is named in full because its namespace is not imported at the top of the
            // file.
            LightningTrailQualityPreset = Bind(
                config,
                "LightningTrail",
                "Quality",
                ValheimMjolnir.Core.Gameplay.LightningTrailQuality.High,
                "Points per bolt, branching ceiling, and how often a bolt earns a light. Low casts no lights at all and never branches.");

            // Short-distance recall pairs an acceleration of 70 with a top speed of 60, and long
            // distance pairs 240 with 220. LongDistanceThreshold decides where recall reaches the
            // long values.
            RecallBaseAcceleration = Bind(
                config,
                "Recall",
                "BaseAcceleration",
                70f,
                "Short-distance recall acceleration.",
                new AcceptableValueRange<float>(10f, 300f));
            // The range floor of 30 is below the short-distance default, so long-distance
            // acceleration can be set lower than the short one.
            RecallLongDistanceAcceleration = Bind(
                config,
                "Recall",
                "LongDistanceAcceleration",
                240f,
                "Long-distance recall acceleration.",
                new AcceptableValueRange<float>(30f, 500f));
            RecallBaseMaximumSpeed = Bind(
                config,
                "Recall",
                "BaseMaximumSpeed",
                60f,
                "Short-distance recall maximum speed.",
                new AcceptableValueRange<float>(15f, 120f));
            // The long-distance speed range starts at 60, which equals the short-distance default.
            RecallLongDistanceMaximumSpeed = Bind(
                config,
                "Recall",
                "LongDistanceMaximumSpeed",
                220f,
                "Long-distance recall maximum speed.",
                new AcceptableValueRange<float>(60f, 350f));
            // Both the default and the bounds' neighbourhood depend on MaximumWorthiness. The
            // default lies inside 25 to 500 only while that constant does.
            RecallLongDistanceThreshold = Bind(
                config,
                "Recall",
                "LongDistanceThreshold",
                MaximumWorthiness,
                "Distance at which accelerated recall reaches its long-distance values.",
                new AcceptableValueRange<float>(25f, 500f));
            // The lower bound is MaximumWorthiness. The default of 300 stays inside the range only
            // while that constant is below 300.
            RecallExtremeDistanceThreshold = Bind(
                config,
                "Recall",
                "ExtremeDistanceThreshold",
                300f,
                "Distance that enables the extreme recall presentation.",
                new AcceptableValueRange<float>(MaximumWorthiness, 1000f));
            // Final approach begins 12 m out by default. CatchBlendSeconds and CatchDistance below
            // finish the catch.
            RecallCatchDecelerationDistance = Bind(
                config,
                "Recall",
                "CatchDecelerationDistance",
                12f,
                "Distance over which the hammer enters final approach.",
                new AcceptableValueRange<float>(2f, 30f));
            // A time-to-arrival window, not a distance. At 60 m/s, 0.2 s corresponds to the last
            // 12 m.
            RecallCatchBlendSeconds = Bind(
                config,
                "Recall",
                "CatchBlendSeconds",
                0.2f,
                "Time-to-arrival window in which flight orientation eases into the live hand grip.",
                new AcceptableValueRange<float>(0.05f, 0.5f));
            // A physical catch needs the hammer within 0.65 m of the hand socket.
            // EmergencyCatchSeconds covers returns that never get that close.
            RecallCatchDistance = Bind(
                config,
                "Recall",
                "CatchDistance",
                0.65f,
                "Maximum hand-socket distance for a physical catch.",
                new AcceptableValueRange<float>(0.25f, 1.5f));
            // With the defaults, a returning hammer deals 95 × 0.7 = 66.5. The ceiling of 2 allows
            // the return to hit harder than the throw.
            RecallDamageMultiplier = Bind(
                config,
                "Recall",
                "DamageMultiplier",
                0.7f,
                "Returning damage as a fraction of throw damage.",
                new AcceptableValueRange<float>(0f, 2f));
            // Stored under the key EmergencyCatchSeconds while the property is named
            // RecallTimeout. The file's key, not the property name, is what a saved value is
            // matched by.
            RecallTimeout = Bind(
                config,
                "Recall",
                "EmergencyCatchSeconds",
                8f,
                "Maximum return time before safe recovery.",
                new AcceptableValueRange<float>(2f, 30f));
            // An enum with no range argument, so only its defined names are accepted.
            RecallCollisions = Bind(
                config,
                "Recall",
                "CollisionMode",
                RecallCollisionMode.DamageAndPhase,
                "How the returning hammer interacts with structures.");
            // The six steering entries below apply only while this is on. FallbackMode decides
            // what happens when they fail.
            RecallSteeringEnabled = Bind(
                config,
                "Recall",
                "SteeringEnabled",
                true,
                "Enable smart obstacle-avoiding steering during recall.");
            RecallProbeDistance = Bind(
                config,
                "Recall",
                "ProbeDistance",
                6f,
                "Base predictive look-ahead distance.",
                new AcceptableValueRange<float>(2f, 20f));
            // The probe sphere's radius, 0.45 m by default, against a base look-ahead of 6 m.
            RecallProbeRadius = Bind(
                config,
                "Recall",
                "ProbeRadius",
                0.45f,
                "Radius of the spherical avoidance probe.",
                new AcceptableValueRange<float>(0.1f, 2f));
            RecallAvoidanceStrength = Bind(
                config,
                "Recall",
                "AvoidanceStrength",
                2f,
                "How aggressively the hammer turns away from detected obstacles.",
                new AcceptableValueRange<float>(0.5f, 5f));
            RecallVerticalBias = Bind(
                config,
                "Recall",
                "VerticalBias",
                0.8f,
                "Preference for routing over obstacles rather than around them.",
                new AcceptableValueRange<float>(0f, 3f));
            // A response rate, 10 by default. Higher values turn toward the avoidance route
            // faster.
            RecallSteeringResponsiveness = Bind(
                config,
                "Recall",
                "SteeringResponsiveness",
                10f,
                "How quickly the hammer turns to match the desired avoidance route.",
                new AcceptableValueRange<float>(1f, 30f));
            // After 2.5 s of active avoidance the route is treated as failed. Stalled progress
            // triggers fallback sooner, after 0.75 s.
            RecallMaximumDetourTime = Bind(
                config,
                "Recall",
                "MaximumDetourTime",
                2.5f,
                "Seconds of active avoidance before considering the route failed.",
                new AcceptableValueRange<float>(0.5f, 10f));
            RecallStuckDetectionTime = Bind(
                config,
                "Recall",
                "StuckDetectionTime",
                0.75f,
                "Seconds of stalled progress before activating fallback.",
                new AcceptableValueRange<float>(0.2f, 5f));
            // An enum default of PhaseToPlayer, applied when steering finds no route.
            RecallFallbackMode = Bind(
                config,
                "Recall",
                "FallbackMode",
                RecallSteeringFallback.PhaseToPlayer,
                "Behavior when smart steering cannot find a valid route.");
            // Bound under Recall although it governs a lightning call. Its range of 50 to 4000 m
            // stretches far beyond the recall thresholds.
            LightningSummonDistance = Bind(
                config,
                "Recall",
                "LightningSummonDistance",
                450f,
                "Distance at which an explicit lightning call uses the dramatic summon sequence.",
                new AcceptableValueRange<float>(50f, 4000f));

            // ---- Crosshair telekinesis -------------------------------------------

            CrosshairControlEnabled = Bind(
                config,
                "CrosshairControl",
                "Enabled",
                true,
                "Enable remote crosshair-controlled levitation.");
            // A press shorter than 0.18 s counts as a tap and a longer one as a hold.
            // Controls/AbilityHoldSeconds is a separate threshold for other keys.
            CrosshairControlHoldThreshold = Bind(
                config,
                "CrosshairControl",
                "HoldThresholdSeconds",
                0.18f,
                "Tap-versus-hold threshold.",
                new AcceptableValueRange<float>(0.05f, 1f));
            // The ranges of 5 to 250 and 0 to 10 overlap between 5 and 10, so the minimum range
            // can be set equal to or above the maximum.
            CrosshairControlMaximumRange = Bind(
                config,
                "CrosshairControl",
                "MaximumRange",
                80f,
                "Maximum distance from the camera for a command target.",
                new AcceptableValueRange<float>(5f, 250f));
            CrosshairControlMinimumRange = Bind(
                config,
                "CrosshairControl",
                "MinimumRange",
                2f,
                "Nearest allowed command target.",
                new AcceptableValueRange<float>(0f, 10f));
            // The clearance keeps a command target 0.55 m off the chosen surface.
            CrosshairControlSurfaceOffset = Bind(
                config,
                "CrosshairControl",
                "SurfaceOffset",
                0.55f,
                "Clearance applied away from a selected surface.",
                new AcceptableValueRange<float>(0.05f, 3f));
            CrosshairControlAcceleration = Bind(
                config,
                "CrosshairControl",
                "Acceleration",
                90f,
                "Responsive telekinetic acceleration.",
                new AcceptableValueRange<float>(5f, 200f));
            // Braking is stronger than acceleration by default: 120 against 90.
            CrosshairControlDeceleration = Bind(
                config,
                "CrosshairControl",
                "Deceleration",
                120f,
                "Braking acceleration near the destination.",
                new AcceptableValueRange<float>(5f, 300f));
            CrosshairControlMaximumSpeed = Bind(
                config,
                "CrosshairControl",
                "MaximumSpeed",
                70f,
                "Long-distance telekinetic speed.",
                new AcceptableValueRange<float>(5f, 150f));
            // Close-range speed is 8 and long-distance speed is 70. The ranges overlap between 5
            // and 30.
            CrosshairControlMinimumSpeed = Bind(
                config,
                "CrosshairControl",
                "MinimumSpeed",
                8f,
                "Close-range telekinetic speed.",
                new AcceptableValueRange<float>(0.5f, 30f));
            CrosshairControlTargetSmoothing = Bind(
                config,
                "CrosshairControl",
                "TargetSmoothing",
                10f,
                "Camera target smoothing response.",
                new AcceptableValueRange<float>(1f, 30f));
            // A hover height of 2.5 cm by default. Together with a 0.7 Hz frequency, one bob takes
            // about 1.4 s.
            CrosshairControlHoverOscillation = Bind(
                config,
                "CrosshairControl",
                "HoverOscillation",
                0.025f,
                "Subtle hover height.",
                new AcceptableValueRange<float>(0f, 0.2f));
            CrosshairControlHoverFrequency = Bind(
                config,
                "CrosshairControl",
                "HoverFrequency",
                0.7f,
                "Subtle hover frequency.",
                new AcceptableValueRange<float>(0f, 3f));
            // Taken in two half-second ticks, so the default of 2 per second removes 1 stamina
            // each tick.
            CrosshairControlBaseStamina = Bind(
                config,
                "CrosshairControl",
                "BaseStaminaPerSecond",
                2f,
                "Base telekinetic stamina drain, deducted in two half-second ticks.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // The five extra drain terms, from speed through maintenance, all default to 0. Out of
            // the box, only the base drain applies.
            CrosshairControlSpeedMultiplier = Bind(
                config,
                "CrosshairControl",
                "SpeedStaminaMultiplier",
                0f,
                "Optional additional drain at speed.",
                new AcceptableValueRange<float>(0f, 10f));
            CrosshairControlDistanceMultiplier = Bind(
                config,
                "CrosshairControl",
                "DistanceStaminaMultiplier",
                0f,
                "Optional additional drain per metre from the player.",
                new AcceptableValueRange<float>(0f, 1f));
            CrosshairControlLiftMultiplier = Bind(
                config,
                "CrosshairControl",
                "LiftStaminaMultiplier",
                0f,
                "Optional additional drain while climbing.",
                new AcceptableValueRange<float>(0f, 1f));
            CrosshairControlCameraMultiplier = Bind(
                config,
                "CrosshairControl",
                "CameraStaminaMultiplier",
                0f,
                "Optional additional drain while rapidly moving the command target.",
                new AcceptableValueRange<float>(0f, 1f));
            CrosshairControlMaintenanceDrain = Bind(
                config,
                "CrosshairControl",
                "MaintenanceStaminaPerSecond",
                0f,
                "Optional hover maintenance drain.",
                new AcceptableValueRange<float>(0f, 10f));
            // The floor of 1 keeps some stamina required to start. The range reaches 150.
            CrosshairControlMinimumStamina = Bind(
                config,
                "CrosshairControl",
                "MinimumStaminaToStart",
                5f,
                "Stamina required to begin remote control; sustained movement remains deliberately expensive.",
                new AcceptableValueRange<float>(1f, 150f));
            // An extra requirement on top of normal worthiness, with its upper bound at
            // MaximumWorthiness. The default of 0 adds nothing.
            CrosshairControlMinimumWorthiness = Bind(
                config,
                "CrosshairControl",
                "MinimumWorthinessPercent",
                0f,
                "Optional extra worthiness required for remote control; normal Mjolnir worthiness always applies.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // After exhaustion, telekinesis cannot start again for 3 s. The value 0 removes the
            // lockout.
            CrosshairControlExhaustionLockout = Bind(
                config,
                "CrosshairControl",
                "ExhaustionLockoutSeconds",
                3f,
                "Seconds before telekinesis may be started after exhaustion.",
                new AcceptableValueRange<float>(0f, 30f));

            // The master switch for structure damage. CinematicDestruction and the material
            // multipliers below only matter while it is on.
            DamageStructures = Bind(
                config,
                "StructureDamage",
                "Enabled",
                true,
                "Allow legal hammer impacts to damage structures.");
            CinematicDestruction = Bind(
                config,
                "StructureDamage",
                "CinematicDestruction",
                false,
                "Allow exceptional one-hit destruction of reinforced pieces.");
            // Material multipliers. The three wood entries range to 6 and the rest to 3. A
            // 100-point structure hit becomes 300 on light wood, 45 on reinforced stone and 25 on
            // iron-reinforced pieces.
            LightWoodMultiplier = Bind(config, "StructureDamage", "LightWoodMultiplier", 3f, "Light wood impact multiplier.", new AcceptableValueRange<float>(0f, 6f));
            CoreWoodMultiplier = Bind(config, "StructureDamage", "CoreWoodMultiplier", 2f, "Core wood impact multiplier.", new AcceptableValueRange<float>(0f, 6f));
            HeavyWoodMultiplier = Bind(config, "StructureDamage", "HeavyWoodMultiplier", 1.5f, "Heavy wood impact multiplier.", new AcceptableValueRange<float>(0f, 6f));
            StoneMultiplier = Bind(config, "StructureDamage", "StoneMultiplier", 0.8f, "Stone impact multiplier.", new AcceptableValueRange<float>(0f, 3f));
            ReinforcedStoneMultiplier = Bind(config, "StructureDamage", "ReinforcedStoneMultiplier", 0.45f, "Reinforced stone impact multiplier.", new AcceptableValueRange<float>(0f, 3f));
            IronReinforcedMultiplier = Bind(config, "StructureDamage", "IronReinforcedMultiplier", 0.25f, "Iron-reinforced impact multiplier.", new AcceptableValueRange<float>(0f, 3f));
            BlackMarbleMultiplier = Bind(config, "StructureDamage", "BlackMarbleMultiplier", 0.35f, "Black marble impact multiplier.", new AcceptableValueRange<float>(0f, 3f));
            MetalMultiplier = Bind(config, "StructureDamage", "MetalMultiplier", 0.2f, "Metal impact multiplier.", new AcceptableValueRange<float>(0f, 3f));
            // Ships get their own multiplier, half damage by default.
            ShipMultiplier = Bind(config, "StructureDamage", "ShipMultiplier", 0.5f, "Ship impact multiplier.", new AcceptableValueRange<float>(0f, 3f));

            // Persistent craters. GroundSlam/CosmeticCraters is a separate, non-persistent ring.
            ImpactCraters = Bind(
                config,
                "TerrainImpact",
                "CratersEnabled",
                true,
                "Create persistent hoe-style craters when Mjolnir strikes terrain.");
            // Radius and depth are reached at a capped impact. Weaker impacts presumably dig less,
            // scaled by the energy inputs bound further down.
            CraterMaximumRadius = Bind(config, "TerrainImpact", "MaximumRadius", 3.25f, "Maximum crater radius at a capped impact.", new AcceptableValueRange<float>(1.25f, 12f));
            CraterMaximumDepth = Bind(config, "TerrainImpact", "MaximumDepth", 1.25f, "Maximum crater depth at a capped impact.", new AcceptableValueRange<float>(0.35f, 8f));
            GrindTrails = Bind(
                config,
                "TerrainImpact",
                "GrindTrailsEnabled",
                true,
                "Scrape a shallow furrow along the ground when Mjolnir lands at a glancing angle instead of nose-first. Uses the same hoe-style terrain operation the craters do.");
            // The hard cap of 0.6 in its description matches the range ceiling, so a larger width
            // cannot be configured.
            GrindTrailRadius = Bind(
                config,
                "TerrainImpact",
                "GrindTrailRadius",
                0.45f,
                "Width of a single scrape in the skid furrow, in metres. Barely wider than the hammer by design; the hard cap is 0.6.",
                new AcceptableValueRange<float>(0.15f, 0.6f));
            // The depth range of 0.02 to 0.22 m keeps a furrow far shallower than a crater, whose
            // depth floor is 0.35.
            GrindTrailDepth = Bind(
                config,
                "TerrainImpact",
                "GrindTrailDepth",
                0.14f,
                "Depth of the deepest scrape in the skid furrow, in metres. It tapers to nothing along the trail.",
                new AcceptableValueRange<float>(0.02f, 0.22f));
            // The length at a flat, full-speed arrival. Steeper or slower arrivals scale down from
            // this.
            GrindTrailLength = Bind(
                config,
                "TerrainImpact",
                "GrindTrailLength",
                3.5f,
                "How far the furrow runs when the hammer arrives flat out and at full speed, in metres. Shallower arrivals and slower ones scale down from this.",
                new AcceptableValueRange<float>(0.5f, 6f));
            // Travel distance and fall altitude each supply a capped contribution. Past 600 m of
            // travel or 80 m of fall, that contribution stops growing.
            CraterDistanceScale = Bind(
                config,
                "TerrainImpact",
                "DistanceForMaximumContribution",
                600f,
                "Travel distance that supplies the maximum distance contribution to crater energy.",
                new AcceptableValueRange<float>(50f, 2000f));
            CraterFallAltitudeScale = Bind(
                config,
                "TerrainImpact",
                "FallAltitudeForMaximumContribution",
                80f,
                "Vertical fall that supplies the maximum altitude contribution to crater energy.",
                new AcceptableValueRange<float>(10f, 300f));

            // Only the crosshair area strike. The other lightning powers have their own Enabled
            // keys.
            EnableLightning = Bind(config, "Lightning", "Enabled", true, "Enable the crosshair-aimed area lightning strike.");
            // The default is MaximumWorthiness, inside the 1 to 500 range only while that constant
            // is. Tap strikes use MinimumStrikeDamage instead, so damage spans 45 up to this
            // value.
            LightningDamage = Bind(
                config,
                "Lightning",
                "StrikeDamage",
                MaximumWorthiness,
                "Maximum-charge lightning damage at the center of the area strike.",
                new AcceptableValueRange<float>(1f, 500f));
            LightningMinimumDamage = Bind(
                config,
                "Lightning",
                "MinimumStrikeDamage",
                45f,
                "Tap lightning damage at the center of its area strike.",
                new AcceptableValueRange<float>(1f, 500f));
            // Still bound, but its description points the crosshair cast at the tap and per-second
            // costs below.
            LightningStamina = Bind(config, "Lightning", "StaminaCost", 25f, "Legacy maximum stamina budget for compatibility; use TapStaminaCost and ChargeStaminaPerSecond for the crosshair cast.", new AcceptableValueRange<float>(0f, 150f));
            // A tap costs 8. A charged cast drains ChargeStaminaPerSecond, so holding to the
            // default maximum charge of 1.25 s drains 14 × 1.25 = 17.5.
            LightningTapStamina = Bind(config, "Lightning", "TapStaminaCost", 8f, "Stamina consumed by a quick crosshair strike.", new AcceptableValueRange<float>(0f, 150f));
            LightningChargeStaminaPerSecond = Bind(config, "Lightning", "ChargeStaminaPerSecond", 14f, "Stamina drained every second while charging crosshair lightning.", new AcceptableValueRange<float>(0f, 150f));
            // The starting requirement of 12 is above the tap cost of 8, so a player with exactly
            // enough stamina for a tap still cannot begin.
            LightningMinimumStamina = Bind(config, "Lightning", "MinimumStaminaToStart", 12f, "Minimum stamina required before starting crosshair lightning.", new AcceptableValueRange<float>(0f, 150f));
            // The upper bound is MaximumWorthiness. The default of 50 m stays inside the range
            // only while that constant is at least 50.
            LightningRange = Bind(config, "Lightning", "Range", 50f, "Maximum crosshair raycast range.", new AcceptableValueRange<float>(5f, MaximumWorthiness));
            // Shares its default and range with DamageRadius on the next line. Its description
            // names it only as a source for schema migration.
            LightningTargetRadius = Bind(config, "Lightning", "TargetRadius", 12f, "Legacy schema migration source. Gameplay uses DamageRadius.", new AcceptableValueRange<float>(2f, 30f));
            LightningDamageRadius = Bind(config, "Lightning", "DamageRadius", 12f, "Maximum-charge gameplay damage radius, independent of the visual effect radius.", new AcceptableValueRange<float>(2f, 30f));
            // A tap strikes a 3.5 m radius and a full charge strikes 12 m. The ranges overlap, so
            // the tap radius can be set larger.
            LightningMinimumDamageRadius = Bind(config, "Lightning", "MinimumDamageRadius", 3.5f, "Tap lightning gameplay damage radius.", new AcceptableValueRange<float>(0.5f, 30f));
            LightningStagger = Bind(config, "Lightning", "Stagger", 55f, "Maximum-charge additional stagger damage delivered by each lightning hit.", new AcceptableValueRange<float>(0f, 250f));
            LightningKnockback = Bind(config, "Lightning", "Knockback", 80f, "Maximum-charge knockback force delivered by lightning.", new AcceptableValueRange<float>(0f, 250f));
            // In the LightningEffects section rather than Lightning. Its default of 9.5 m differs
            // from the 12 m damage radius, and its description keeps it out of damage.
            LightningVisualRadius = Bind(config, "LightningEffects", "VisualSphereRadius", 9.5f, "Visible ground-ring and secondary-bolt radius; does not affect damage.", new AcceptableValueRange<float>(0.75f, 12f));
            LightningEffectIntensity = Bind(config, "LightningEffects", "EffectIntensity", 0.8f, "Arc, spark, and impact-flash intensity.", new AcceptableValueRange<float>(0.1f, 2f));
            LightningLightIntensity = Bind(config, "LightningEffects", "LightIntensity", 1.15f, "Brief local impact-light intensity.", new AcceptableValueRange<float>(0f, 5f));
            // One lifetime for the flash, the arcs and the ground ring together, 0.45 s by
            // default.
            LightningEffectDuration = Bind(config, "LightningEffects", "EffectDuration", 0.45f, "Lifetime of the local impact flash, arcs, and ground ring.", new AcceptableValueRange<float>(0.1f, 2f));
            // Fully qualified because the property has the same name as its enum type. The full
            // name makes clear the default comes from the enum.
            LightingMode = Bind(
                config,
                "LightningEffects",
                "LightingMode",
                ValheimMjolnir.Configuration.LightingMode.Legacy,
                "Sustained Mjolnir scene-light backend. Legacy preserves the shipped single-anchor rig; BoneFollowing is an experimental hammer-head and character-bone aura that can be changed while playing.");
            // Passes null explicitly in place of an acceptable-value argument. The same holds for
            // Distortion below.
            LightningBoltStyle = Bind(
                config,
                "LightningEffects",
                "BoltStyle",
                ValheimMjolnir.Configuration.LightningBoltStyle.Layered,
                "Layered preserves the established procedural plus native bolt. Unified uses one thinner procedural bolt family with attached forks; changes apply to newly spawned bolts.",
                null);
            LightningDistortion = Bind(
                config,
                "LightningEffects",
                "Distortion",
                false,
                "Apply a brief localized Ashlands heat-haze refraction along primary lightning bolts. Changes affect newly spawned bolts.",
                null);
            // A multiplier on particle alpha. Its description says results are capped to valid
            // alpha, so 10 can saturate rather than scale further.
            LightningDistortionStrength = Bind(
                config,
                "LightningEffects",
                "DistortionStrength",
                1f,
                "Multiplier for the distortion particle alpha. 0 is invisible, 1 preserves the shipped mapping, and 10 is the maximum test setting; values are capped to valid particle color alpha.",
                new AcceptableValueRange<float>(0f, 10f));
            // 0 is a mode, not a duration: it follows each primary bolt's own lifetime. Any
            // positive value up to 5 overrides that.
            LightningDistortionLifetime = Bind(
                config,
                "LightningEffects",
                "DistortionLifetime",
                0f,
                "Distortion particle lifetime in seconds, up to 5 seconds. 0 follows each primary bolt's lifetime; positive values override it. The Distortion toggle remains authoritative.",
                new AcceptableValueRange<float>(0f, 5f));
            // Overwrites whatever was loaded for both entries, so each construction starts from
            // Legacy and Layered regardless of the file. A value read from disk never survives
            // past this point.
            LightingMode.Value = ValheimMjolnir.Configuration.LightingMode.Legacy;
            LightningBoltStyle.Value = ValheimMjolnir.Configuration.LightningBoltStyle.Layered;
            // Bound after the two resets above and back in the Lightning section. Binding order
            // here does not change which section a key lands in.
            LightningMaximumCharge = Bind(config, "Lightning", "MaximumChargeSeconds", 1.25f, "Hold duration at which crosshair lightning reaches its configured cap; release launches the barrage.", new AcceptableValueRange<float>(0.1f, 4f));
            LightningMaximumChargeBonus = Bind(config, "Lightning", "MaximumChargeBonus", 0.75f, "Damage bonus at maximum charge.", new AcceptableValueRange<float>(0f, 3f));
            // Starts when a cast is committed. A 2.5 s cooldown is longer than a full 1.25 s
            // charge.
            LightningCooldown = Bind(config, "Lightning", "CooldownSeconds", 2.5f, "Cooldown that begins when a lightning cast is committed.", new AcceptableValueRange<float>(0f, 30f));
            // All three counts share the range 1 to 5, and ChargedStrikeCount's description caps
            // runtime at five. The ranges alone do not keep the minimum at or below the tap
            // maximum.
            LightningNormalStrikeMinimum = Bind(config, "Lightning", "NormalStrikeMinimum", 1, "Minimum bolt density for a crosshair cast.", new AcceptableValueRange<int>(1, 5));
            LightningNormalStrikeMaximum = Bind(config, "Lightning", "NormalStrikeMaximum", 3, "Maximum seeded strike count for a tap cast.", new AcceptableValueRange<int>(1, 5));
            LightningChargedStrikeCount = Bind(config, "Lightning", "ChargedStrikeCount", 5, "Maximum bolt density at full charge; runtime is capped at five.", new AcceptableValueRange<int>(1, 5));
            LightningStrikeSpreadRadius = Bind(config, "Lightning", "StrikeSpreadRadius", 5f, "Horizontal distribution radius for aimed multistrikes.", new AcceptableValueRange<float>(0f, 20f));
            // A requested spacing of 3.5 m inside a 5 m spread radius. Its description calls it
            // requested, so tight settings may not be met.
            LightningMinimumStrikeSpacing = Bind(config, "Lightning", "MinimumStrikeSpacing", 3.5f, "Requested minimum separation between aimed strike points.", new AcceptableValueRange<float>(0f, 20f));
            // With five strikes at 0.18 s apart, there are four gaps, so a full barrage spans 0.72
            // s from first to last.
            LightningStrikeInterval = Bind(config, "Lightning", "StrikeIntervalSeconds", 0.18f, "Delay between scheduled visible and damaging strikes.", new AcceptableValueRange<float>(0.05f, 1f));
            // Applies when lightning is called onto a hammer lying embedded or dropped. Its 14 m
            // default is larger than the normal 12 m damage radius.
            LightningShockwaveRadius = Bind(
                config,
                "Lightning",
                "ShockwaveRadius",
                14f,
                "Damage radius when lightning is called onto an embedded or dropped hammer.",
                new AcceptableValueRange<float>(2f, 30f));

            // ---- Powered hammer flight -------------------------------------------

            EnableFlight = Bind(config, "Flight", "Enabled", true, "Enable hold-to-fly hammer movement.");
            // Speed and Acceleration anchor the flight tuning. Acceleration's description names
            // braking, turn budget and landing flare as scaling from it.
            FlightSpeed = Bind(
                config,
                "Flight",
                "Speed",
                24f,
                "Cruising pull speed.",
                new AcceptableValueRange<float>(5f, 80f));
            // The upper bound is MaximumWorthiness. The default of 30 stays inside the range only
            // while that constant is above 30.
            FlightAcceleration = Bind(
                config,
                "Flight",
                "Acceleration",
                30f,
                "Maximum hammer-pull acceleration. Braking, the turn-rate budget and the landing flare all scale from it.",
                new AcceptableValueRange<float>(5f, MaximumWorthiness));
            // 2.25 radians per second is about 129 degrees per second. This is a floor at low
            // speed, and turns widen as speed rises.
            FlightSteering = Bind(
                config,
                "Flight",
                "SteeringRadiansPerSecond",
                2.25f,
                "Low-speed turn-rate floor. Turn radius still widens with speed; lower values produce wider arcs throughout.",
                new AcceptableValueRange<float>(0.3f, 8f));
            FlightLaunchPull = Bind(
                config,
                "Flight",
                "LaunchPull",
                18f,
                "Upward acceleration used to lift off; higher values leave the ground sooner.",
                new AcceptableValueRange<float>(5f, 40f));
            FlightSprintMultiplier = Bind(
                config,
                "Flight",
                "SprintMultiplier",
                1.55f,
                "Maximum-speed multiplier while Run is held.",
                new AcceptableValueRange<float>(1f, 2.5f));
            // Caps the predictive probe. The actual probe is the stopping distance at the current
            // speed, so slow flight probes shorter than 4 m.
            FlightCollisionWarningDistance = Bind(
                config,
                "Flight",
                "CollisionWarningDistance",
                4f,
                "Scales the longest predictive look-ahead. The actual probe is the stopping distance for the current speed, capped by this.",
                new AcceptableValueRange<float>(1f, 12f));
            // Impacts at 18 m/s or faster interrupt flight. The default cruise of 24 is above
            // this, so a head-on collision at cruise interrupts.
            FlightHardCollisionSpeed = Bind(
                config,
                "Flight",
                "HardCollisionSpeed",
                18f,
                "Impact speed which interrupts flight.",
                new AcceptableValueRange<float>(5f, 60f));
            // The upper bound is MaximumWorthiness. The default of 8 stays inside the range only
            // while that constant is at least 8.
            FlightMinimumStamina = Bind(
                config,
                "Flight",
                "MinimumStaminaToStart",
                8f,
                "Stamina needed before Mjolnir begins pulling.",
                new AcceptableValueRange<float>(1f, MaximumWorthiness));
            FlightCameraLag = Bind(
                config,
                "Flight",
                "CameraLagSeconds",
                0.12f,
                "Additional third-person follow lag at high flight speed.",
                new AcceptableValueRange<float>(0f, 0.5f));
            // The value 0 turns the widening off. The ceiling is 15 degrees.
            FlightCameraFovBoost = Bind(
                config,
                "Flight",
                "CameraFovBoost",
                4f,
                "Optional high-speed field-of-view widening; zero disables it.",
                new AcceptableValueRange<float>(0f, 15f));
            // A base drain that other terms add to and the flight state multiplies, per its
            // description. The floor of 1 means flight always costs something.
            FlightStaminaPerSecond = Bind(
                config,
                "Flight",
                "StaminaPerSecond",
                14f,
                "Base stamina drained each second while flying; acceleration, climbing, sprinting and sharp turns add to it, and the flight state multiplies it.",
                new AcceptableValueRange<float>(1f, 50f));
            // Defaults to 1, keeping all velocity when powered flight turns into a glide. The
            // floor of 0.5 keeps at least half.
            FlightMomentumRetention = Bind(
                config,
                "Flight",
                "MomentumRetention",
                1f,
                "Fraction of the current velocity retained when powered flight becomes an unpowered glide.",
                new AcceptableValueRange<float>(.5f, 1f));
            // Exponential per second. At 0.14, after 5 seconds e^-0.7 ≈ 0.5, so about half the
            // horizontal glide speed remains.
            FlightGlideDrag = Bind(
                config,
                "Flight",
                "GlideDrag",
                .14f,
                "Exponential aerodynamic drag on horizontal glide momentum, per second.",
                new AcceptableValueRange<float>(.01f, 2f));
            // Gravity is scaled to 34 percent while lift holds. DescentAcceleration takes over as
            // lift fades.
            FlightGlideGravityMultiplier = Bind(
                config,
                "Flight",
                "GlideGravityMultiplier",
                .34f,
                "Gravity multiplier while the glide still has enough airspeed for lift.",
                new AcceptableValueRange<float>(0f, 1f));
            FlightGlideSteeringStrength = Bind(
                config,
                "Flight",
                "GlideSteeringStrength",
                .28f,
                "Fraction of powered-flight steering authority retained during an unpowered glide.",
                new AcceptableValueRange<float>(0f, .75f));
            FlightDescentAcceleration = Bind(
                config,
                "Flight",
                "DescentAcceleration",
                9.81f,
                "Downward acceleration as glide lift fades.",
                new AcceptableValueRange<float>(1f, 30f));
            // A cap shared by gliding and controlled descent. LandingAssist below sheds speed from
            // it near the ground.
            FlightMaximumDescentSpeed = Bind(
                config,
                "Flight",
                "MaximumDescentSpeed",
                14f,
                "Maximum downward speed during glide and controlled descent.",
                new AcceptableValueRange<float>(3f, 40f));
            // Assist starts 2 m above a valid surface and aims to keep downward speed near 4 m/s.
            // Surfaces steeper than 50 degrees are not valid.
            FlightLandingAssistHeight = Bind(
                config,
                "Flight",
                "LandingAssistHeight",
                2f,
                "Height above a valid surface where landing assist begins.",
                new AcceptableValueRange<float>(.5f, 8f));
            FlightLandingAssistDamping = Bind(
                config,
                "Flight",
                "LandingAssistDamping",
                6f,
                "Exponential damping used to shed unsafe descent speed near a landing surface.",
                new AcceptableValueRange<float>(.5f, 20f));
            FlightMaximumSafeLandingSpeed = Bind(
                config,
                "Flight",
                "MaximumSafeLandingSpeed",
                4f,
                "Largest downward approach speed landing assist permits at its detection height.",
                new AcceptableValueRange<float>(1f, 10f));
            FlightMaximumLandingSlope = Bind(
                config,
                "Flight",
                "MaximumLandingSlopeDegrees",
                50f,
                "Steepest surface, in degrees from level, eligible for landing assist.",
                new AcceptableValueRange<float>(0f, 75f));
            // The ground must be touched continuously for 0.12 s before landing is confirmed. A
            // brief bounce does not end flight.
            FlightGroundContactConfirmation = Bind(
                config,
                "Flight",
                "GroundContactConfirmationSeconds",
                .12f,
                "Continuous grounded time required before flight confirms a landing.",
                new AcceptableValueRange<float>(.02f, .5f));
            // Off by default. When on, it draws the listed diagnostic readout during flight.
            FlightDebugOverlay = Bind(
                config,
                "Flight",
                "DebugOverlay",
                false,
                "Draw the in-flight diagnostic readout: state, speed, velocity, intent, collision prediction and pose values.");

            // GroundSlam/Enabled covers the dive. The grounded charged slam has its own switch in
            // the OverheadSlam section.
            EnableGroundSlam = Bind(config, "GroundSlam", "Enabled", true, "Enable the flight-exit dive that ends in a ground slam.");
            // The only key bound in the Summon section.
            EnableSummon = Bind(config, "Summon", "Enabled", true, "Enable calling a stored, dropped, or unreachable Mjolnir back to the hand.");
            GroundSlamDamage = Bind(
                config,
                "GroundSlam",
                "Damage",
                150f,
                "Combined blunt and lightning ground-slam damage.",
                new AcceptableValueRange<float>(1f, 600f));
            GroundSlamRadius = Bind(
                config,
                "GroundSlam",
                "Radius",
                8f,
                "Ground-slam radius.",
                new AcceptableValueRange<float>(2f, 20f));
            // A total split among the strikes. With the default of 3 branches, each gets 55 / 3 ≈
            // 18.3, and 0 damage leaves the bolts visual only.
            GroundSlamLightningDamage = Bind(config, "GroundSlam", "LightningDamage", 55f, "Total lightning damage dealt by the ground strikes at the end of a dive, split between them. Zero disables them.", new AcceptableValueRange<float>(0f, 400f));
            GroundSlamLightningRadius = Bind(config, "GroundSlam", "LightningRadius", 2.5f, "Radius of each individual ground lightning strike at the end of a dive.", new AcceptableValueRange<float>(0.5f, 12f));
            // By its description one bolt lands on the impact and the rest ring it. The default of
            // 3 is one centre strike and two around it.
            GroundSlamLightningBranches = Bind(config, "GroundSlam", "LightningBranches", 3, "Bolts a dive calls down on landing. One lands on the impact itself; the rest ring it.", new AcceptableValueRange<int>(0, 8));
            // The requested radius and depth are limited further by a cap elsewhere, per the
            // description. The value 0 digs nothing.
            GroundSlamCraterRadius = Bind(config, "GroundSlam", "CraterRadius", 3.5f, "Requested radius of the terrain crater a dive digs on landing, before the Core cap. Zero leaves the ground undisturbed.", new AcceptableValueRange<float>(0f, 6f));
            GroundSlamCraterDepth = Bind(config, "GroundSlam", "CraterDepth", 1.0f, "Requested depth of the terrain crater a dive digs on landing, before the Core cap. A dive lands harder than a charged slam, but is still not an excavator.", new AcceptableValueRange<float>(0f, 1.25f));
            // Off by default. Even when on, the description also requires local ward access.
            DamagePlayerStructures = Bind(config, "GroundSlam", "DamagePlayerStructures", false, "Allow a slam to damage player-built structures when local ward access also permits it.");
            CosmeticCraters = Bind(config, "GroundSlam", "CosmeticCraters", true, "Show a short-lived non-persistent crater ring.");

            EnableThunderClap = Bind(config, "ThunderClap", "Enabled", true, "Enable the modifier + lightning shockwave.");
            // Each minimum and maximum pair in this section shares one range. The ranges alone do
            // not keep a minimum below its maximum.
            ThunderClapMinimumRadius = Bind(config, "ThunderClap", "MinimumRadius", 5f, "Ring radius for an uncharged clap.", new AcceptableValueRange<float>(1f, 40f));
            ThunderClapMaximumRadius = Bind(config, "ThunderClap", "MaximumRadius", 16f, "Ring radius at full charge.", new AcceptableValueRange<float>(1f, 40f));
            ThunderClapMinimumDamage = Bind(config, "ThunderClap", "MinimumDamage", 25f, "Damage for an uncharged clap.", new AcceptableValueRange<float>(0f, 400f));
            ThunderClapMaximumDamage = Bind(config, "ThunderClap", "MaximumDamage", 95f, "Damage at full charge.", new AcceptableValueRange<float>(0f, 400f));
            ThunderClapMinimumStagger = Bind(config, "ThunderClap", "MinimumStagger", 20f, "Stagger damage for an uncharged clap.", new AcceptableValueRange<float>(0f, 300f));
            ThunderClapMaximumStagger = Bind(config, "ThunderClap", "MaximumStagger", 85f, "Stagger damage at full charge.", new AcceptableValueRange<float>(0f, 300f));
            ThunderClapMinimumKnockback = Bind(config, "ThunderClap", "MinimumKnockback", 40f, "Knockback for an uncharged clap.", new AcceptableValueRange<float>(0f, 300f));
            ThunderClapMaximumKnockback = Bind(config, "ThunderClap", "MaximumKnockback", 150f, "Knockback at full charge.", new AcceptableValueRange<float>(0f, 300f));
            // An uncharged ring reaches its radius in 0.18 s and a full one in 0.45 s. With
            // defaults that is about 28 m/s and 36 m/s of expansion.
            ThunderClapMinimumExpansion = Bind(config, "ThunderClap", "MinimumExpansionSeconds", 0.18f, "Time an uncharged ring takes to reach its radius.", new AcceptableValueRange<float>(0.05f, 2f));
            ThunderClapMaximumExpansion = Bind(config, "ThunderClap", "MaximumExpansionSeconds", 0.45f, "Time a fully charged ring takes to reach its radius.", new AcceptableValueRange<float>(0.05f, 2f));
            // Full strength is reached after a 1 s hold. Cost and cooldown below apply only when
            // the clap fires.
            ThunderClapMaximumCharge = Bind(config, "ThunderClap", "MaximumChargeSeconds", 1f, "Hold duration at which the clap reaches full strength.", new AcceptableValueRange<float>(0.1f, 4f));
            ThunderClapStamina = Bind(config, "ThunderClap", "StaminaCost", 30f, "Stamina consumed when the clap fires.", new AcceptableValueRange<float>(0f, 150f));
            ThunderClapCooldown = Bind(config, "ThunderClap", "CooldownSeconds", 5f, "Cooldown that begins when the clap fires.", new AcceptableValueRange<float>(0f, 60f));

            EnableOverheadSlam = Bind(config, "OverheadSlam", "Enabled", true, "Enable the grounded charged overhead slam.");
            // The three stage thresholds default to 0.25, 0.9 and 1.8 s. Their ranges overlap, so
            // their order is not held by the ranges.
            OverheadSlamBracedSeconds = Bind(config, "OverheadSlam", "BracedSeconds", 0.25f, "Hold below which the slam does not fire at all.", new AcceptableValueRange<float>(0.05f, 2f));
            OverheadSlamChargedSeconds = Bind(config, "OverheadSlam", "ChargedSeconds", 0.9f, "Hold at which the second charge stage begins.", new AcceptableValueRange<float>(0.1f, 5f));
            OverheadSlamThunderousSeconds = Bind(config, "OverheadSlam", "ThunderousSeconds", 1.8f, "Hold at which the third and strongest charge stage begins.", new AcceptableValueRange<float>(0.2f, 8f));
            // Minimum values apply at the first stage and maximum values at the third. The second
            // stage's values are not bound here.
            OverheadSlamMinimumRadius = Bind(config, "OverheadSlam", "MinimumRadius", 4f, "Impact radius at the first charge stage.", new AcceptableValueRange<float>(1f, 30f));
            OverheadSlamMaximumRadius = Bind(config, "OverheadSlam", "MaximumRadius", 11f, "Impact radius at the third charge stage.", new AcceptableValueRange<float>(1f, 30f));
            OverheadSlamMinimumDamage = Bind(config, "OverheadSlam", "MinimumDamage", 40f, "Damage at the first charge stage.", new AcceptableValueRange<float>(0f, 500f));
            OverheadSlamMaximumDamage = Bind(config, "OverheadSlam", "MaximumDamage", 160f, "Damage at the third charge stage.", new AcceptableValueRange<float>(0f, 500f));
            OverheadSlamMinimumStagger = Bind(config, "OverheadSlam", "MinimumStagger", 30f, "Stagger damage at the first charge stage.", new AcceptableValueRange<float>(0f, 300f));
            OverheadSlamMaximumStagger = Bind(config, "OverheadSlam", "MaximumStagger", 120f, "Stagger damage at the third charge stage.", new AcceptableValueRange<float>(0f, 300f));
            OverheadSlamMinimumKnockback = Bind(config, "OverheadSlam", "MinimumKnockback", 50f, "Knockback at the first charge stage.", new AcceptableValueRange<float>(0f, 300f));
            OverheadSlamMaximumKnockback = Bind(config, "OverheadSlam", "MaximumKnockback", 180f, "Knockback at the third charge stage.", new AcceptableValueRange<float>(0f, 300f));
            // Like the dive crater, the requested size is capped further. Its default of 3 m by
            // 0.9 m is a little smaller than the dive's 3.5 by 1.0.
            OverheadSlamCraterRadius = Bind(config, "OverheadSlam", "CraterRadius", 3f, "Requested crater radius before the Core cap.", new AcceptableValueRange<float>(0f, 6f));
            OverheadSlamCraterDepth = Bind(config, "OverheadSlam", "CraterDepth", 0.9f, "Requested crater depth before the Core cap. The slam is a ground attack, not an excavator.", new AcceptableValueRange<float>(0f, 1.25f));
            // Holding to the thunderous stage at 1.8 s drains 14 × 1.8 = 25.2. Adding the 20
            // impact cost makes a full slam about 45 stamina.
            OverheadSlamChargeStaminaPerSecond = Bind(config, "OverheadSlam", "ChargeStaminaPerSecond", 14f, "Stamina drained each second the slam is held. An abandoned charge still costs what it consumed.", new AcceptableValueRange<float>(0f, 80f));
            OverheadSlamStamina = Bind(config, "OverheadSlam", "ImpactStaminaCost", 20f, "Stamina consumed when the slam lands.", new AcceptableValueRange<float>(0f, 150f));
            OverheadSlamCooldown = Bind(config, "OverheadSlam", "CooldownSeconds", 6f, "Cooldown that begins when the slam lands.", new AcceptableValueRange<float>(0f, 60f));
            OverheadSlamRecoverySeconds = Bind(config, "OverheadSlam", "RecoverySeconds", 0.45f, "Time after impact during which the player cannot start another Mjolnir power.", new AcceptableValueRange<float>(0f, 3f));
            // A total split among the strikes, like the dive's. The count of strikes is not bound
            // in this section.
            OverheadSlamLightningDamage = Bind(config, "OverheadSlam", "LightningDamage", 55f, "Total lightning damage dealt by the ground strikes, split between them.", new AcceptableValueRange<float>(0f, 400f));
            OverheadSlamLightningRadius = Bind(config, "OverheadSlam", "LightningRadius", 2.5f, "Radius of each individual ground lightning strike.", new AcceptableValueRange<float>(0.5f, 12f));
            // A free string with no acceptable-value list, so a misspelled item name is stored as
            // written. Summon the Storm's cast reads it too.
            OverheadSlamAnimationDonor = Bind(config, "OverheadSlam", "AnimationDonorItem", "SledgeIron", "Vanilla item whose attack animation the two-handed overhead swing borrows. Shared with Summon the Storm's cast, which plays the same swing. Empty plays no swing.");
            // Shared by two powers because it describes the borrowed clip. Changing
            // AnimationDonorItem usually needs this retimed as well.
            OverheadSlamImpactDelay = Bind(config, "OverheadSlam", "ImpactDelaySeconds", 1.2f, "Delay between the swing starting and the ground being struck. Match this to the point in the borrowed animation where the hammer reaches the ground. Shared with Summon the Storm's cast, because it describes the clip rather than either power.", new AcceptableValueRange<float>(0f, 3f));

            EnableStormLine = Bind(config, "StormLine", "Enabled", true, "Enable the modifier + throw ground lightning line.");
            // With the defaults, 22 / 2.75 = 8 segments. At 0.05 s apart the line takes about 0.35
            // to 0.4 s to run its length.
            StormLineLength = Bind(config, "StormLine", "Length", 22f, "Total ground distance the line travels.", new AcceptableValueRange<float>(4f, 60f));
            StormLineSpacing = Bind(config, "StormLine", "Spacing", 2.75f, "Distance between consecutive ground segments.", new AcceptableValueRange<float>(0.5f, 10f));
            StormLineSegmentInterval = Bind(config, "StormLine", "SegmentIntervalSeconds", 0.05f, "Delay between consecutive segments firing.", new AcceptableValueRange<float>(0.01f, 0.5f));
            StormLineRadius = Bind(config, "StormLine", "SegmentRadius", 3f, "Damage radius of each segment.", new AcceptableValueRange<float>(0.5f, 12f));
            // Damage and stagger are shared across the whole line, while knockback is per segment.
            // Splitting 110 over 8 segments gives about 13.75 each.
            StormLineDamage = Bind(config, "StormLine", "Damage", 110f, "Damage shared across the whole line.", new AcceptableValueRange<float>(0f, 500f));
            StormLineStagger = Bind(config, "StormLine", "Stagger", 45f, "Stagger damage shared across the whole line.", new AcceptableValueRange<float>(0f, 300f));
            StormLineKnockback = Bind(config, "StormLine", "Knockback", 35f, "Knockback delivered by each segment.", new AcceptableValueRange<float>(0f, 300f));
            // A step up taller than 1.5 m or a drop deeper than 3 m stops the line.
            StormLineMaximumStepUp = Bind(config, "StormLine", "MaximumStepUp", 1.5f, "Height the line may climb between segments before a wall stops it.", new AcceptableValueRange<float>(0.1f, 10f));
            StormLineMaximumStepDown = Bind(config, "StormLine", "MaximumStepDown", 3f, "Depth the line may drop between segments before a cliff stops it.", new AcceptableValueRange<float>(0.1f, 20f));
            StormLineStamina = Bind(config, "StormLine", "StaminaCost", 35f, "Stamina consumed when the line fires.", new AcceptableValueRange<float>(0f, 150f));
            StormLineCooldown = Bind(config, "StormLine", "CooldownSeconds", 7f, "Cooldown that begins when the line fires.", new AcceptableValueRange<float>(0f, 60f));

            EnableCyclone = Bind(config, "Cyclone", "Enabled", true, "Enable the modifier + recall enemy-chain sequence.");
            // The orbit circles at 6 m radius and 1.6 m height, swinging 1.1 m up and down.
            // GroundClearance keeps it at least 0.8 m off the ground below.
            CycloneRadius = Bind(config, "Cyclone", "Radius", 6f, "Radius of the short return orbit around the player.", new AcceptableValueRange<float>(2f, 20f));
            CycloneHeight = Bind(config, "Cyclone", "Height", 1.6f, "Base height of the return orbit above the player.", new AcceptableValueRange<float>(0f, 8f));
            CycloneOrbitVerticalAmplitude = Bind(
                config,
                "Cyclone",
                "OrbitVerticalAmplitude",
                1.1f,
                "Vertical rise and fall during the return orbit.",
                new AcceptableValueRange<float>(0f, 8f));
            CycloneGroundClearance = Bind(
                config,
                "Cyclone",
                "GroundClearance",
                0.8f,
                "Minimum height the orbit keeps above the ground beneath it.",
                new AcceptableValueRange<float>(0.1f, 5f));
            // At 36 m/s around a 6 m radius, the circumference is about 37.7 m, so one lap takes a
            // little over a second.
            CycloneLinearSpeed = Bind(
                config,
                "Cyclone",
                "LinearSpeed",
                36f,
                "Path speed of the return orbit.",
                new AcceptableValueRange<float>(2f, 80f));
            // Dealt once to each target on the chain, not per lap.
            CycloneDamage = Bind(
                config,
                "Cyclone",
                "Damage",
                75f,
                "Damage dealt once to each chained target.",
                new AcceptableValueRange<float>(0f, 400f));
            CycloneHitRadius = Bind(
                config,
                "Cyclone",
                "HitRadius",
                2.2f,
                "Distance from a chained target at which it is struck.",
                new AcceptableValueRange<float>(0.5f, 8f));
            CycloneKnockback = Bind(
                config,
                "Cyclone",
                "Knockback",
                45f,
                "Knockback delivered to each chained target.",
                new AcceptableValueRange<float>(0f, 300f));
            CycloneStagger = Bind(
                config,
                "Cyclone",
                "Stagger",
                40f,
                "Stagger damage delivered to each chained target.",
                new AcceptableValueRange<float>(0f, 300f));
            // The upper bound is MaximumWorthiness. The drain covers both chaining and the orbit.
            CycloneStaminaPerSecond = Bind(
                config,
                "Cyclone",
                "StaminaPerSecond",
                14f,
                "Stamina drained throughout chaining and orbiting.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // The upper bound is MaximumWorthiness. The default of 30 m stays inside the range
            // only while that constant is at least 30.
            CycloneTargetRange = Bind(
                config,
                "Cyclone",
                "TargetRange",
                30f,
                "Player-centred range in which hostiles are added to the chain route.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // Each chained target gets 1.25 s before it is given up on.
            CycloneChainTargetTimeout = Bind(
                config,
                "Cyclone",
                "ChainTargetTimeoutSeconds",
                1.25f,
                "Maximum time spent trying to reach one chained target.",
                new AcceptableValueRange<float>(0.2f, 5f));
            // Both orbit duration bounds share the range 0 to 15, so the minimum can be set above
            // the maximum. The defaults give a random 2 to 5 s orbit.
            CycloneOrbitMinimumSeconds = Bind(
                config,
                "Cyclone",
                "OrbitMinimumSeconds",
                2f,
                "Shortest random return-orbit duration.",
                new AcceptableValueRange<float>(0f, 15f));
            CycloneOrbitMaximumSeconds = Bind(
                config,
                "Cyclone",
                "OrbitMaximumSeconds",
                5f,
                "Longest random return-orbit duration.",
                new AcceptableValueRange<float>(0f, 15f));
            CycloneSpinUpSeconds = Bind(
                config,
                "Cyclone",
                "SpinUpSeconds",
                0.45f,
                "Time the return orbit takes to reach full speed.",
                new AcceptableValueRange<float>(0f, 4f));
            // One wake sample every 0.08 s is 12.5 samples per second. The floor of 0.03 allows
            // about 33 per second.
            CycloneWakeInterval = Bind(
                config,
                "Cyclone",
                "WakeIntervalSeconds",
                0.08f,
                "Delay between lightning-wake samples.",
                new AcceptableValueRange<float>(0.03f, 0.5f));

            // Uses the modifier with the crosshair key while the hammer is near an enemy. This and
            // LargeEnemyCombo share that trigger.
            EnableMultiAngleBarrage = Bind(
                config,
                "MultiAngleBarrage",
                "Enabled",
                true,
                "Enable modifier + crosshair control while Mjolnir is near an enemy.");
            // Searched from the world hammer. Its description asks for a value above
            // MaximumAttackRadius; the defaults of 20 and 15 meet that.
            MultiAngleBarrageTargetRange = Bind(
                config,
                "MultiAngleBarrage",
                "TargetRange",
                20f,
                "Maximum distance from the world hammer to the hostile it locks, and to the next one it moves to when that hostile dies with hits still in hand. Worth keeping comfortably above MaximumAttackRadius: the hammer spends the sequence out at that distance, so a shorter search finds nothing from where it actually is.",
                new AcceptableValueRange<float>(2f, 40f));
            // Both staging-radius bounds share the range 3 to 30, so nothing here keeps minimum at
            // or below maximum. The defaults give a random 9 to 15 m.
            MultiAngleBarrageMinimumAttackRadius = Bind(
                config,
                "MultiAngleBarrage",
                "MinimumAttackRadius",
                9f,
                "Nearest random staging distance used by an elevated attack wind-up.",
                new AcceptableValueRange<float>(3f, 30f));
            MultiAngleBarrageMaximumAttackRadius = Bind(
                config,
                "MultiAngleBarrage",
                "MaximumAttackRadius",
                15f,
                "Farthest random staging distance used by an elevated attack wind-up.",
                new AcceptableValueRange<float>(3f, 30f));
            MultiAngleBarrageTransitionSpeed = Bind(
                config,
                "MultiAngleBarrage",
                "TransitionSpeed",
                82f,
                "Maximum speed between attack positions.",
                new AcceptableValueRange<float>(20f, 140f));
            // A pause of 0.06 s between impacts. At the ceiling of 0.3 s, nine impacts add up to
            // 2.4 s of pauses across eight gaps.
            MultiAngleBarrageImpactInterval = Bind(
                config,
                "MultiAngleBarrage",
                "ImpactIntervalSeconds",
                .06f,
                "Brief cadence pause between one impact and the next reposition.",
                new AcceptableValueRange<float>(0f, .3f));
            // Nine impacts at 34 give 306 before the stronger final hit and any scaling.
            MultiAngleBarrageDamage = Bind(
                config,
                "MultiAngleBarrage",
                "DamagePerHit",
                34f,
                "Damage delivered by each of the nine impacts; the final impact is stronger.",
                new AcceptableValueRange<float>(0f, 250f));
            MultiAngleBarrageStagger = Bind(
                config,
                "MultiAngleBarrage",
                "StaggerPerHit",
                30f,
                "Stagger damage delivered by each impact.",
                new AcceptableValueRange<float>(0f, 250f));
            MultiAngleBarrageKnockback = Bind(
                config,
                "MultiAngleBarrage",
                "Knockback",
                24f,
                "Knockback delivered by each impact; the final impact is stronger.",
                new AcceptableValueRange<float>(0f, 200f));
            // Paid when the target is locked. The cooldown starts when the barrage starts, per its
            // description.
            MultiAngleBarrageStamina = Bind(
                config,
                "MultiAngleBarrage",
                "StaminaCost",
                42f,
                "Stamina consumed when the barrage locks its target.",
                new AcceptableValueRange<float>(0f, 150f));
            MultiAngleBarrageCooldown = Bind(
                config,
                "MultiAngleBarrage",
                "CooldownSeconds",
                12f,
                "Cooldown that begins when the barrage starts.",
                new AcceptableValueRange<float>(0f, 90f));

            // Controlled detours. Every distance here is small on purpose: the
            // sequence is a dance around one creature, not a tour of the
            // surrounding area, and the closing blow must stay meaningful.
            MultiAngleBarrageDetourChance = Bind(
                config,
                "MultiAngleBarrage",
                "SecondaryDetourChance",
                0.75f,
                "Chance that an impact on the locked target is followed by a pass through nearby enemies. 0 keeps every leg on the locked target.",
                new AcceptableValueRange<float>(0f, 1f));
            // Measured from the locked target, not from the hammer. The default of 14 m is below
            // the 20 m lock range.
            MultiAngleBarrageDetourRadius = Bind(
                config,
                "MultiAngleBarrage",
                "SecondaryDetourRadius",
                14f,
                "Farthest a detour will reach from the locked target to cross another enemy.",
                new AcceptableValueRange<float>(4f, 30f));
            // The range of 1 to 4 always allows at least one bystander on a detour.
            MultiAngleBarrageMaximumSecondaries = Bind(
                config,
                "MultiAngleBarrage",
                "MaximumSecondaryTargets",
                3,
                "Most bystanders one detour may cross before returning to the locked target.",
                new AcceptableValueRange<int>(1, 4));
            // A bystander takes half of a locked-target hit by default: 34 damage becomes 17, with
            // stagger and knockback halved as well.
            MultiAngleBarrageSecondaryDamageFraction = Bind(
                config,
                "MultiAngleBarrage",
                "SecondaryDamageFraction",
                0.5f,
                "Share of a locked-target hit's damage, stagger, and knockback that a bystander takes in passing.",
                new AcceptableValueRange<float>(0f, 1f));

            // With defaults, the return runs at 82 × 1.45 ≈ 118.9 m/s.
            MultiAngleBarrageReturnSpeedMultiplier = Bind(
                config,
                "MultiAngleBarrage",
                "ReturnSpeedMultiplier",
                1.45f,
                "How much faster than TransitionSpeed the hammer runs back at the locked target.",
                new AcceptableValueRange<float>(1f, 2.5f));

            // The electricity leaping off a struck target, to start with. These
            // belong here rather than to the general chain lightning: the hit on
            // the locked target is the part the player is meant to read, and
            // borrowing a different power's tuning for it would leave this
            // encounter balanced by somebody else's numbers.
            MultiAngleBarrageImpactArcTargets = Bind(
                config,
                "MultiAngleBarrage",
                "ImpactArcTargets",
                3,
                "How many nearby enemies the lightning off a struck target jumps through. 0 disables the jumps.",
                new AcceptableValueRange<int>(0, 8));
            // Each jump can reach 8 m. At 0 no jump can find a target, even though
            // ImpactArcTargets may still allow them.
            MultiAngleBarrageImpactArcRadius = Bind(
                config,
                "MultiAngleBarrage",
                "ImpactArcRadius",
                8f,
                "How far each jump of that lightning may reach.",
                new AcceptableValueRange<float>(0f, 25f));
            // The first jump carries 15 percent of a locked-target hit, 34 × 0.15 = 5.1 with
            // defaults. Later jumps carry less.
            MultiAngleBarrageImpactArcDamageFraction = Bind(
                config,
                "MultiAngleBarrage",
                "ImpactArcDamageFraction",
                0.15f,
                "Share of a locked-target hit's damage carried by the first jump. Later jumps carry less.",
                new AcceptableValueRange<float>(0f, 1f));

            // Rolled once per target when it enters the window. At 1 every eligible target is
            // executed, and the window and lift limits below do the filtering.
            MultiAngleBarrageFinisherChance = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherChance",
                1f,
                "Chance that a locked target within a few hits of death is executed in the air instead of struck again normally, rolled once per target when it first enters the window. At 1 every eligible target is executed, which is still far from every enemy: the window and the lift rules do that filtering. 0 disables the aerial finisher.",
                new AcceptableValueRange<float>(0f, 1f));
            // Counted in estimated focused hits rather than a health fraction. If hits had been
            // landing at the default 34, a threshold of 5 would mean roughly 170 health left.
            MultiAngleBarrageFinisherHitsFromDeath = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherHitsFromDeath",
                5f,
                "Estimated remaining focused hits at or below which the finisher may trigger, counted from damage actually dealt to this target rather than from a health percentage. Raising it lets tougher enemies qualify; it cannot help weak ones, which are excluded at the other end by dying inside a single hit.",
                new AcceptableValueRange<float>(1.5f, 8f));

            // By the rule in its description, 11 × 0.85 / 2 ≈ 4.7 m of rise with the defaults.
            MultiAngleBarrageFinisherLaunchSpeed = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherLaunchSpeed",
                11f,
                "Upward speed the launch gives the target, in metres per second. Roughly half of this times RiseSeconds is how high it goes.",
                new AcceptableValueRange<float>(4f, 25f));
            MultiAngleBarrageFinisherRiseSeconds = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherRiseSeconds",
                0.85f,
                "How long the launched target keeps climbing before its apex.",
                new AcceptableValueRange<float>(0.2f, 2f));
            // A budget, not a fixed hold. If the combo outlasts it, the target drops before the
            // smash lands.
            MultiAngleBarrageFinisherHangSeconds = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherHangSeconds",
                4.2f,
                "Budget for how long the target may be held airborne. The smash releases it early, so this is only spent in full by the longest combo; a value the combo outlasts drops the target before the smash lands.",
                new AcceptableValueRange<float>(1f, 8f));
            MultiAngleBarrageFinisherSmashSpeed = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherSmashSpeed",
                26f,
                "Downward speed the final smash drives the target at.",
                new AcceptableValueRange<float>(8f, 60f));
            MultiAngleBarrageFinisherImpactRadius = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherImpactRadius",
                7f,
                "Radius of the shockwave when the smashed target reaches the ground.",
                new AcceptableValueRange<float>(0f, 20f));
            // Creatures above 250 mass get the grounded variant. The large-target finisher has its
            // own limit of 350.
            MultiAngleBarrageFinisherMaximumMass = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherMaximumMass",
                250f,
                "Heaviest creature the finisher will lift. Anything heavier gets the grounded variant instead.",
                new AcceptableValueRange<float>(20f, 2000f));
            MultiAngleBarrageFinisherAllowBosses = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherAllowBosses",
                false,
                "Allow the finisher to lift bosses. Off by default; bosses get the grounded variant.");
            // A switch for testing that bypasses the death estimate, the chance and the boss and
            // mass limits. It is off by default.
            MultiAngleBarrageFinisherAlways = Bind(
                config,
                "MultiAngleBarrage",
                "AerialFinisherAlwaysTrigger",
                false,
                "Testing switch. Runs the aerial finisher on the first hit against every locked target, ignoring the death estimate, the chance roll, and the boss and mass limits. Off by default: the finisher is meant to be an occasional finish on a nearly-dead enemy, and turning this on is how you watch the choreography without waiting for one.");

            // The larger-enemy combo is intentionally distinct from the ordinary
            // focused barrage: it has its own threshold, movement, finisher and
            // cooldown.
            EnableLargeEnemyCombo = Bind(
                config,
                "LargeEnemyCombo",
                "Enabled",
                true,
                "Enable the dedicated multi-motion combo for large hostile targets. The normal enemy barrage remains available when this is off.");
            // Searched from the world hammer, with a 32 m default against the ordinary barrage's
            // 20.
            LargeEnemyComboTargetRange = Bind(
                config,
                "LargeEnemyCombo",
                "TargetRange",
                32f,
                "Maximum distance from the world hammer to a large hostile target.",
                new AcceptableValueRange<float>(4f, 60f));
            // Three quarters of the default 3.25 m is 2.4375 m. Mass and health can promote only
            // creatures at or above that height.
            LargeEnemyComboSizeThreshold = Bind(
                config,
                "LargeEnemyCombo",
                "SizeThreshold",
                3.25f,
                "Height of the creature's own body capsule, in metres, at or above which it gets the large-target combo instead of the ordinary focused attack. This is the criterion: mass and health cannot promote anything below three quarters of it.",
                new AcceptableValueRange<float>(1f, 12f));
            // A creature of 2.5 m and 300 mass qualifies because it clears 2.4375 m and exceeds
            // 250 mass. A 2 m creature of any mass does not.
            LargeEnemyComboMassThreshold = Bind(
                config,
                "LargeEnemyCombo",
                "MassThreshold",
                250f,
                "Mass that promotes a creature already within three quarters of the size threshold. It cannot make a small creature large on its own.",
                new AcceptableValueRange<float>(20f, 2000f));
            // The lower bound is MaximumWorthiness. The default of 750 stays inside the range only
            // while that constant is below 750.
            LargeEnemyComboMaxHealthFallback = Bind(
                config,
                "LargeEnemyCombo",
                "MaxHealthFallback",
                750f,
                "Maximum health that promotes a creature already within three quarters of the size threshold. It cannot make a small creature large on its own.",
                new AcceptableValueRange<float>(MaximumWorthiness, 10000f));
            // A running barrage switches only to a target at least 1.35 times larger. For a 3 m
            // target that means at least 4.05 m.
            LargeEnemyComboSwitchSizeMultiplier = Bind(
                config,
                "LargeEnemyCombo",
                "SwitchSizeMultiplier",
                1.35f,
                "Relative size or health multiplier required when a running normal barrage switches to a significantly larger target.",
                new AcceptableValueRange<float>(1f, 3f));
            // The count is randomized between 5 and this value, and the range floor is also 5. At
            // the minimum setting, every combo lands exactly five setup hits.
            LargeEnemyComboHitCount = Bind(
                config,
                "LargeEnemyCombo",
                "HitCount",
                8,
                "Maximum number of cinematic setup impacts before the finisher. The combo randomizes between five and this value. Every extra hit divides the same nine-to-twelve seconds further, so a high count buys hits at the cost of being able to see the movement between them.",
                new AcceptableValueRange<int>(5, 12));
            LargeEnemyComboMovementSpeed = Bind(
                config,
                "LargeEnemyCombo",
                "MovementSpeed",
                260f,
                "Maximum Mjolnir movement speed during large-target repositioning. The finisher scales its own phases from this too.",
                new AcceptableValueRange<float>(20f, 420f));
            // The ceiling of the range equals the default of 2000. Deceleration's default of 2200
            // is higher, so stopping is sharper than starting.
            LargeEnemyComboAcceleration = Bind(
                config,
                "LargeEnemyCombo",
                "Acceleration",
                2000f,
                "Acceleration used while the hammer curves between large-target attack positions. This, not the speed cap, is what decides how long a journey actually takes: a forty-metre arc spends most of its length still building speed.",
                new AcceptableValueRange<float>(50f, 2000f));
            LargeEnemyComboDeceleration = Bind(
                config,
                "LargeEnemyCombo",
                "Deceleration",
                2200f,
                "Deceleration used when the hammer reaches a large-target attack position.",
                new AcceptableValueRange<float>(50f, 4000f));
            // The creature's size is added to this. For a 4 m creature the default staging point
            // is about 21 m out.
            LargeEnemyComboStagingDistance = Bind(
                config,
                "LargeEnemyCombo",
                "StagingDistance",
                17f,
                "Base distance the hammer pulls back to before each large-target strike. The creature's own size is added to this, so the staging point always clears its silhouette.",
                new AcceptableValueRange<float>(3f, 30f));
            // The creature's size is added here too. A 4 m creature gets a follow-through of about
            // 13 m past the body.
            LargeEnemyComboFollowThroughDistance = Bind(
                config,
                "LargeEnemyCombo",
                "FollowThroughDistance",
                9f,
                "Base distance a strike carries past the body before curving away. The creature's size is added to this as well.",
                new AcceptableValueRange<float>(2f, 20f));
            LargeEnemyComboTravelSeconds = Bind(
                config,
                "LargeEnemyCombo",
                "TravelSeconds",
                0.95f,
                "Base seconds of visible hammer flight between two large-target impacts. Each journey is randomized between 0.74 and 1.16 times this, so the shipped default flies every manoeuvre in 1.07-1.68 seconds; quick ripostes take about a third as long. This and HitCount trade against each other for the same total duration.",
                new AcceptableValueRange<float>(0.25f, 2.5f));
            // Heavy beats hold about half again as long, so roughly 0.24 s at the default.
            LargeEnemyComboAnticipationSeconds = Bind(
                config,
                "LargeEnemyCombo",
                "AnticipationSeconds",
                0.16f,
                "Base wind-up held at the staging point before the hammer accelerates in. Heavy beats hold roughly half again as long.",
                new AcceptableValueRange<float>(0.05f, 1.2f));
            LargeEnemyComboHitRadius = Bind(
                config,
                "LargeEnemyCombo",
                "HitRadius",
                1.8f,
                "Distance from a large target at which a combo pass connects.",
                new AcceptableValueRange<float>(0.5f, 4f));
            // Defaults to 0.02 s, shorter than the ordinary barrage's 0.06 s, and can be raised to
            // 0.6 s.
            LargeEnemyComboImpactInterval = Bind(
                config,
                "LargeEnemyCombo",
                "ImpactIntervalSeconds",
                .02f,
                "Cinematic cadence pause after each large-target follow-through, before the next repositioning flight begins.",
                new AcceptableValueRange<float>(0f, .6f));
            // At the default of 48, a burst lands 36, a heavy blow 72 and the final beat just over
            // 96. Each is then scaled by damage scale, empowerment and worthiness.
            LargeEnemyComboDamage = Bind(
                config,
                "LargeEnemyCombo",
                "DamagePerHit",
                48f,
                "Damage delivered by each large-target setup hit, scaled by the beat's role: a burst lands three quarters of this, a heavy blow half again, the last beat of the combo just over double. Damage scale, empowerment and worthiness all apply, as they do to the ordinary combo.",
                new AcceptableValueRange<float>(0f, 300f));
            LargeEnemyComboStagger = Bind(
                config,
                "LargeEnemyCombo",
                "StaggerPerHit",
                40f,
                "Stagger damage delivered by each large-target impact.",
                new AcceptableValueRange<float>(0f, 300f));
            LargeEnemyComboKnockback = Bind(
                config,
                "LargeEnemyCombo",
                "Knockback",
                38f,
                "Knockback delivered by each large-target impact.",
                new AcceptableValueRange<float>(0f, 300f));
            LargeEnemyComboStamina = Bind(
                config,
                "LargeEnemyCombo",
                "StaminaCost",
                50f,
                "Stamina consumed when the dedicated large-target combo begins.",
                new AcceptableValueRange<float>(0f, 150f));
            // The cooldown starts when the combo starts. At 18 s it is longer than the ordinary
            // barrage's 12 s.
            LargeEnemyComboCooldown = Bind(
                config,
                "LargeEnemyCombo",
                "CooldownSeconds",
                18f,
                "Cooldown that begins when the dedicated large-target combo starts.",
                new AcceptableValueRange<float>(0f, 120f));
            LargeEnemyComboFinisherEnabled = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherEnabled",
                true,
                "Enable the low-health cinematic large-target execution.");
            // For a 1000-health target, the window opens below 400 health, and from the third hit
            // the chance rises 12, 18, 25, 35, 50, 70, then 100 percent.
            LargeEnemyComboFinisherHpThreshold = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherHpThreshold",
                0.4f,
                "Health fraction the execution's window opens at. Every large-target combo hit that lands below it, from the third hit onward, rolls for the execution against a chance that rises with each failed roll (12, 18, 25, 35, 50, 70, then 100 percent).",
                new AcceptableValueRange<float>(0.01f, 1f));
            // Below 0.15, or 150 of 1000 health, the next eligible hit executes regardless of the
            // rising chance. The range allows this above the window threshold.
            LargeEnemyComboFinisherGuaranteedHpThreshold = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherGuaranteedHpThreshold",
                0.15f,
                "Health fraction below which the next eligible large-target combo hit executes outright, whatever the rising chance currently is.",
                new AcceptableValueRange<float>(0f, 1f));
            LargeEnemyComboFinisherCaptureSeconds = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherCaptureSeconds",
                0.16f,
                "Anticipation/capture duration before the target is lifted.",
                new AcceptableValueRange<float>(0.1f, 0.25f));
            // Minimum and maximum lift heights share the range 2 to 120, so nothing here keeps the
            // minimum below the maximum. The defaults draw between 35 and 55 m.
            LargeEnemyComboFinisherLiftMinimumHeight = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherLiftMinimumHeight",
                35f,
                "Lowest launch height for the execution. Each finisher draws a fresh height between this and the maximum, so the same creature is not always thrown to the same place.",
                new AcceptableValueRange<float>(2f, 120f));
            LargeEnemyComboFinisherLiftMaximumHeight = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherLiftMaximumHeight",
                55f,
                "Highest launch height for the execution. The rise takes longer the higher it goes, and the suspension buys hang time to match.",
                new AcceptableValueRange<float>(2f, 120f));
            LargeEnemyComboFinisherLiftAcceleration = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherLiftAcceleration",
                28f,
                "Upward acceleration used to calculate the cinematic lift.",
                new AcceptableValueRange<float>(8f, 80f));
            // Air strikes fall between launch and smash. 0 skips them, and higher counts keep the
            // creature up longer.
            LargeEnemyComboFinisherAirHits = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherAirHits",
                4,
                "Fast strikes landed on the victim while it hangs in the air, between the launch and the smash. The lift buys hang time for these, so raising it keeps the creature up longer; 0 goes straight from the launch to the smash.",
                new AcceptableValueRange<int>(0, 8));
            LargeEnemyComboFinisherApexOvershootHeight = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherApexOvershootHeight",
                3f,
                "Additional vertical hammer overshoot at the finisher apex.",
                new AcceptableValueRange<float>(0.5f, 8f));
            // The apex pause is limited to 0.1 to 0.5 s, and the overshoot of 3 m sits above the
            // creature at the top.
            LargeEnemyComboFinisherApexPauseSeconds = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherApexPauseSeconds",
                0.28f,
                "Anticipation pause at the apex before the downstrike.",
                new AcceptableValueRange<float>(0.1f, 0.5f));
            // With constant acceleration at the default 140, the descent goes from 12 to the 90
            // cap in (90 − 12) / 140 ≈ 0.56 s.
            LargeEnemyComboFinisherInitialDownwardVelocity = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherInitialDownwardVelocity",
                12f,
                "Initial downward velocity before the finisher descent accelerates.",
                new AcceptableValueRange<float>(1f, 80f));
            LargeEnemyComboFinisherDownwardAcceleration = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherDownwardAcceleration",
                140f,
                "Downward acceleration applied to the finisher hammer descent.",
                new AcceptableValueRange<float>(20f, 400f));
            LargeEnemyComboFinisherMaximumDownwardVelocity = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherMaximumDownwardVelocity",
                90f,
                "Maximum downward velocity of the finisher hammer descent.",
                new AcceptableValueRange<float>(20f, 200f));
            LargeEnemyComboFinisherLightningMultiplier = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherLightningMultiplier",
                2f,
                "Lightning visual and ground-strike multiplier for the large-target finisher.",
                new AcceptableValueRange<float>(1f, 4f));
            // Scales the existing ground-slam crater profile, so with the dive's defaults of 3.5 m
            // by 1.0 m the request becomes 5.25 by 1.5 before the cap.
            LargeEnemyComboFinisherImpactCraterMultiplier = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherImpactCraterMultiplier",
                1.5f,
                "Multiplier applied to the existing ground-slam crater profile on finisher impact.",
                new AcceptableValueRange<float>(0.5f, 3f));
            LargeEnemyComboFinisherImpactShockwaveRadius = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherImpactShockwaveRadius",
                12f,
                "Shockwave radius at the confirmed finisher ground impact.",
                new AcceptableValueRange<float>(2f, 30f));
            // Hits everyone else in the 12 m shockwave. The executed creature itself is excluded,
            // per its description.
            LargeEnemyComboFinisherImpactDamage = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherImpactDamage",
                160f,
                "Concussive damage dealt to everything inside FinisherImpactShockwaveRadius when the executed creature is driven into the ground. The victim itself is killed by the execution and is not hit again by this. Set to 0 for the old behaviour, where only the victim took the landing.",
                new AcceptableValueRange<float>(0f, 1000f));
            LargeEnemyComboFinisherRecoverySeconds = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherRecoverySeconds",
                0.3f,
                "Recovery time after the confirmed finisher impact before the hammer recalls.",
                new AcceptableValueRange<float>(0.2f, 0.5f));
            // Creatures up to 350 mass qualify, against the ordinary barrage finisher's 250.
            // Bosses need FinisherAllowBosses as well.
            LargeEnemyComboFinisherMaximumMass = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherMaximumMass",
                350f,
                "Heaviest creature the large-target finisher will lift.",
                new AcceptableValueRange<float>(20f, 2000f));
            LargeEnemyComboFinisherAllowBosses = Bind(
                config,
                "LargeEnemyCombo",
                "FinisherAllowBosses",
                false,
                "Allow the large-target finisher to lift bosses.");

            EnableChainLightning = Bind(config, "ChainLightning", "Enabled", true, "Enable the modifier + lightning chain through Mjolnir.");
            // Each arc carries 72 percent of the previous one. From 70, that is 50.4, then about
            // 36.3, and the sixth arc at the default of six jumps is about 13.5.
            ChainLightningDamage = Bind(config, "ChainLightning", "Damage", 70f, "Damage delivered by the first arc.", new AcceptableValueRange<float>(0f, 400f));
            ChainLightningRetained = Bind(config, "ChainLightning", "RetainedPerJump", 0.72f, "Share of damage carried into each subsequent arc.", new AcceptableValueRange<float>(0.1f, 1f));
            ChainLightningJumpDistance = Bind(config, "ChainLightning", "MaximumJumpDistance", 11f, "Longest distance a single arc may cross.", new AcceptableValueRange<float>(2f, 40f));
            // The range of 1 to 16 matches the runtime cap in its description, so no value in
            // range is cut.
            ChainLightningMaximumJumps = Bind(config, "ChainLightning", "MaximumJumps", 6, "Maximum arcs in one chain; runtime is capped at sixteen.", new AcceptableValueRange<int>(1, 16));
            ChainLightningJumpInterval = Bind(config, "ChainLightning", "JumpIntervalSeconds", 0.07f, "Delay between consecutive arcs.", new AcceptableValueRange<float>(0.01f, 0.5f));
            ChainLightningConductThroughMetal = Bind(config, "ChainLightning", "ConductThroughMetal", true, "Allow chain lightning to relay through player-built metal pieces.");
            ChainLightningConductThroughWet = Bind(config, "ChainLightning", "ConductThroughWet", true, "Allow friendly wet characters to relay chain lightning without taking damage.");
            // The range of 0 to 32 matches the runtime cap. 0 admits no metal pieces even while
            // ConductThroughMetal is on.
            ChainLightningMaximumMetalConductors = Bind(config, "ChainLightning", "MaximumMetalConductors", 12, "Nearest metal pieces admitted to one cast; runtime is capped at 32.", new AcceptableValueRange<int>(0, 32));
            ChainLightningStagger = Bind(config, "ChainLightning", "Stagger", 30f, "Stagger damage delivered by each arc.", new AcceptableValueRange<float>(0f, 300f));
            ChainLightningKnockback = Bind(config, "ChainLightning", "Knockback", 20f, "Knockback delivered by each arc.", new AcceptableValueRange<float>(0f, 300f));
            ChainLightningStamina = Bind(config, "ChainLightning", "StaminaCost", 28f, "Stamina consumed when the chain fires.", new AcceptableValueRange<float>(0f, 150f));
            ChainLightningCooldown = Bind(config, "ChainLightning", "CooldownSeconds", 6f, "Cooldown that begins when the chain fires.", new AcceptableValueRange<float>(0f, 60f));

            EnableLightningPillars = Bind(config, "LightningPillars", "Enabled", true, "Enable the modifier + crosshair-control pillar ring.");
            // A cast raises up to 6 pillars and at most 12 stand at once. A third cast retires the
            // oldest of the first ring.
            LightningPillarCount = Bind(config, "LightningPillars", "Count", 6, "Pillars raised per cast; runtime is capped at twelve.", new AcceptableValueRange<int>(1, 12));
            LightningPillarActiveLimit = Bind(config, "LightningPillars", "ActiveLimit", 12, "Most pillars that may stand at once; laying more retires the oldest.", new AcceptableValueRange<int>(1, 24));
            LightningPillarRingRadius = Bind(config, "LightningPillars", "RingRadius", 5f, "Radius of the ring the pillars are placed on.", new AcceptableValueRange<float>(0f, 20f));
            LightningPillarRange = Bind(config, "LightningPillars", "Range", 35f, "Maximum crosshair placement range.", new AcceptableValueRange<float>(5f, 80f));
            LightningPillarRadius = Bind(config, "LightningPillars", "PulseRadius", 3f, "Damage radius of each pillar pulse.", new AcceptableValueRange<float>(0.5f, 12f));
            LightningPillarHeight = Bind(config, "LightningPillars", "Height", 4.5f, "Visible height of a pillar.", new AcceptableValueRange<float>(1f, 15f));
            LightningPillarDamage = Bind(config, "LightningPillars", "PulseDamage", 28f, "Damage delivered by each pulse.", new AcceptableValueRange<float>(0f, 300f));
            LightningPillarStagger = Bind(config, "LightningPillars", "Stagger", 18f, "Stagger damage delivered by each pulse.", new AcceptableValueRange<float>(0f, 300f));
            LightningPillarKnockback = Bind(config, "LightningPillars", "Knockback", 15f, "Knockback delivered by each pulse.", new AcceptableValueRange<float>(0f, 300f));
            LightningPillarPulseInterval = Bind(config, "LightningPillars", "PulseIntervalSeconds", 0.85f, "Delay between pulses of one pillar.", new AcceptableValueRange<float>(0.1f, 5f));
            // Six pillars 0.06 s apart finish rising 0.3 s after the first.
            LightningPillarRiseInterval = Bind(config, "LightningPillars", "RiseIntervalSeconds", 0.06f, "Delay between consecutive pillars rising.", new AcceptableValueRange<float>(0f, 1f));
            // A 9 s pillar pulsing every 0.85 s gets about ten pulses before it expires.
            LightningPillarDuration = Bind(config, "LightningPillars", "DurationSeconds", 9f, "How long a pillar stands before expiring.", new AcceptableValueRange<float>(1f, 40f));
            LightningPillarStamina = Bind(config, "LightningPillars", "StaminaCost", 40f, "Stamina consumed when the ring is laid.", new AcceptableValueRange<float>(0f, 150f));
            LightningPillarCooldown = Bind(config, "LightningPillars", "CooldownSeconds", 10f, "Cooldown that begins when the ring is laid.", new AcceptableValueRange<float>(0f, 60f));

            EnableGroundedLightningRod = Bind(config, "GroundedLightningRod", "Enabled", true, "Enable the anchored world-hammer lightning rod.");
            // The cooldown starts when the hammer is planted, not when it recalls.
            GroundedLightningRodCooldown = Bind(config, "GroundedLightningRod", "CooldownSeconds", 14f, "Cooldown that begins when Mjolnir is planted.", new AcceptableValueRange<float>(0f, 90f));
            GroundedLightningRodStamina = Bind(config, "GroundedLightningRod", "StaminaCost", 35f, "Stamina consumed when Mjolnir is planted.", new AcceptableValueRange<float>(0f, 150f));
            // At most 12 s planted with a pulse every 1 s, so up to about 12 pulses, each striking
            // at most 3 hostiles.
            GroundedLightningRodDuration = Bind(config, "GroundedLightningRod", "DurationSeconds", 12f, "Maximum time Mjolnir remains planted before it recalls.", new AcceptableValueRange<float>(1f, 60f));
            GroundedLightningRodRadius = Bind(config, "GroundedLightningRod", "Radius", 16f, "Bounded hostile scan radius around the planted hammer.", new AcceptableValueRange<float>(2f, 60f));
            GroundedLightningRodScanInterval = Bind(config, "GroundedLightningRod", "ScanIntervalSeconds", 0.4f, "Interval between target scans.", new AcceptableValueRange<float>(0.1f, 5f));
            GroundedLightningRodPulseInterval = Bind(config, "GroundedLightningRod", "PulseIntervalSeconds", 1f, "Interval between lightning pulses.", new AcceptableValueRange<float>(0.2f, 10f));
            GroundedLightningRodMaximumTargets = Bind(config, "GroundedLightningRod", "MaximumTargetsPerPulse", 3, "Most hostiles struck by one pulse.", new AcceptableValueRange<int>(1, 12));
            GroundedLightningRodDamage = Bind(config, "GroundedLightningRod", "Damage", 34f, "Lightning damage dealt to each selected hostile.", new AcceptableValueRange<float>(0f, 300f));
            GroundedLightningRodStagger = Bind(config, "GroundedLightningRod", "Stagger", 16f, "Stagger damage dealt to each selected hostile.", new AcceptableValueRange<float>(0f, 300f));
            GroundedLightningRodVfx = Bind(config, "GroundedLightningRod", "Vfx", true, "Show local lightning bolts from the planted hammer.");

            EnableAssistedLeap = Bind(config, "AssistedLeap", "Enabled", true, "Enable the flight-tap assisted leap.");
            // At the default peak speed of 13 m/s for no more than 0.45 s, the haul covers at most
            // about 5.85 m.
            AssistedLeapPullSpeed = Bind(config, "AssistedLeap", "PullSpeed", 13f, "Peak speed the hammer hauls the player at.", new AcceptableValueRange<float>(4f, 50f));
            AssistedLeapRange = Bind(config, "AssistedLeap", "TetherRange", 10f, "Furthest ahead along the crosshair the hammer may take hold.", new AcceptableValueRange<float>(4f, 40f));
            AssistedLeapPullSeconds = Bind(config, "AssistedLeap", "MaximumPullSeconds", 0.45f, "Longest the haul may run before the hammer lets go.", new AcceptableValueRange<float>(0.2f, 1.5f));
            AssistedLeapStamina = Bind(config, "AssistedLeap", "StaminaCost", 18f, "Stamina consumed per leap.", new AcceptableValueRange<float>(0f, 150f));
            // Applies only while airborne; touching the ground clears it.
            AssistedLeapCooldown = Bind(config, "AssistedLeap", "AirborneCooldownSeconds", 2.5f, "Delay before another leap while airborne; touching the ground clears it.", new AcceptableValueRange<float>(0f, 30f));
            AssistedLeapProtectionSeconds = Bind(config, "AssistedLeap", "FallProtectionSeconds", 6f, "Fall-damage immunity granted by a leap.", new AcceptableValueRange<float>(0f, 30f));

            EnableFlightCharge = Bind(config, "FlightCharge", "Enabled", true, "Enable the modifier + throw charge while flying.");
            // Ramps from 18 to 46 m/s. At 46 for the whole 2.2 s the charge would cover 101.2 m,
            // so the 70 m distance cap is the tighter limit at top speed.
            FlightChargeLaunchSpeed = Bind(config, "FlightCharge", "LaunchSpeed", 18f, "Speed the charge starts at.", new AcceptableValueRange<float>(1f, 80f));
            FlightChargeMaximumSpeed = Bind(config, "FlightCharge", "MaximumSpeed", 46f, "Speed the charge ramps up to.", new AcceptableValueRange<float>(1f, 120f));
            // Steering is applied per frame, so the same value turns faster at higher frame rates.
            // 0 locks direction completely.
            FlightChargeSteering = Bind(config, "FlightCharge", "Steering", 0.14f, "How far the charge may be steered per frame, 0 locks it completely.", new AcceptableValueRange<float>(0f, 1f));
            FlightChargeMaximumSeconds = Bind(config, "FlightCharge", "MaximumSeconds", 2.2f, "Longest a charge may run.", new AcceptableValueRange<float>(0.2f, 10f));
            FlightChargeMaximumDistance = Bind(config, "FlightCharge", "MaximumDistance", 70f, "Furthest a charge may travel.", new AcceptableValueRange<float>(5f, 300f));
            FlightChargeDamage = Bind(config, "FlightCharge", "Damage", 120f, "Damage delivered to anything the charge hits.", new AcceptableValueRange<float>(0f, 500f));
            FlightChargeStagger = Bind(config, "FlightCharge", "Stagger", 60f, "Stagger damage delivered by the charge.", new AcceptableValueRange<float>(0f, 300f));
            FlightChargeKnockback = Bind(config, "FlightCharge", "Knockback", 90f, "Knockback delivered by the charge.", new AcceptableValueRange<float>(0f, 300f));
            FlightChargeImpactRadius = Bind(config, "FlightCharge", "ImpactRadius", 4f, "Radius of the impact when a charge stops hard.", new AcceptableValueRange<float>(0.5f, 15f));
            // Structures at or below 1 notional health are smashed through by default. The range
            // reaches 1000.
            FlightChargeLightStructureThreshold = Bind(config, "FlightCharge", "LightStructureThreshold", 1f, "Structures at or below this notional health are smashed through rather than stopping the charge.", new AcceptableValueRange<float>(0f, 1000f));
            FlightChargeStamina = Bind(config, "FlightCharge", "StaminaCost", 30f, "Stamina consumed per charge.", new AcceptableValueRange<float>(0f, 150f));
            FlightChargeCooldown = Bind(config, "FlightCharge", "CooldownSeconds", 4f, "Cooldown that begins when the charge launches.", new AcceptableValueRange<float>(0f, 60f));

            // ---- Lightning Step ---------------------------------------------------

            EnableLightningStep = Bind(config, "LightningStep", "Enabled", true, "Enable Lightning Step, a short collision-safe burst.");
            // At 32 m/s, the default 8 m burst lasts a quarter of a second.
            LightningStepCooldown = Bind(config, "LightningStep", "CooldownSeconds", 2.5f, "Delay before Lightning Step may be used again.", new AcceptableValueRange<float>(0f, 30f));
            LightningStepStamina = Bind(config, "LightningStep", "StaminaCost", 16f, "Stamina spent when Lightning Step begins.", new AcceptableValueRange<float>(0f, 150f));
            LightningStepRange = Bind(config, "LightningStep", "Range", 8f, "Maximum burst distance.", new AcceptableValueRange<float>(1f, 30f));
            // The upper bound is MaximumWorthiness. The default of 32 stays inside the range only
            // while that constant is at least 32.
            LightningStepSpeed = Bind(config, "LightningStep", "Speed", 32f, "Burst speed in metres per second.", new AcceptableValueRange<float>(4f, MaximumWorthiness));
            LightningStepAllowAirborne = Bind(config, "LightningStep", "AllowAirborne", true, "Allow Lightning Step while airborne or flying.");
            // Limits vertical movement to 2.5 m per burst. 0 keeps a burst level.
            LightningStepVerticalLimit = Bind(config, "LightningStep", "VerticalLimit", 2.5f, "Maximum vertical displacement per burst; prevents wall climbing.", new AcceptableValueRange<float>(0f, 8f));
            LightningStepMomentumBlend = Bind(config, "LightningStep", "MomentumBlend", 0.35f, "How much current horizontal momentum influences burst direction.", new AcceptableValueRange<float>(0f, 1f));
            LightningStepDamage = Bind(config, "LightningStep", "Damage", 25f, "Damage to small hostile creatures crossed by a burst; 0 disables damage.", new AcceptableValueRange<float>(0f, 300f));
            LightningStepStagger = Bind(config, "LightningStep", "Stagger", 20f, "Stagger damage to crossed small hostiles.", new AcceptableValueRange<float>(0f, 300f));
            // Off by default, so bosses and large creatures block the burst.
            LightningStepPassLargeTargets = Bind(config, "LightningStep", "PassLargeTargets", false, "Allow Lightning Step to pass through bosses and large creatures.");

            // ---- Sentry mode -------------------------------------------------
            // Bound ahead of the keybind menu sections by design: the visual-settings
            // schema resolves every bound item's serialized type, so these values
            // exist on disk before the menu opens.
            EnableSentry = Bind(
                config,
                "Sentry",
                "Enabled",
                true,
                "Enable Sentry mode: Mjolnir leaves your hand and hovers around you like a wisp, lighting the area, clearing mist, and zapping enemies that come for you.");
            // Zaps at most every 1.4 s, reaching 10 m. Damage is drawn between the two entries
            // below.
            SentryZapRange = Bind(
                config,
                "Sentry",
                "ZapRange",
                10f,
                "How far the sentry reaches for an enemy that is after you, in metres.",
                new AcceptableValueRange<float>(2f, 30f));
            SentryZapInterval = Bind(
                config,
                "Sentry",
                "ZapIntervalSeconds",
                1.4f,
                "Seconds between sentry zaps.",
                new AcceptableValueRange<float>(0.3f, 10f));
            // Both damage bounds share the range 0 to MaximumWorthiness, so nothing here keeps
            // minimum at or below maximum. The defaults give 1 to 8 per zap.
            SentryZapDamageMinimum = Bind(
                config,
                "Sentry",
                "ZapDamageMinimum",
                1f,
                "Least damage one sentry zap deals.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            SentryZapDamageMaximum = Bind(
                config,
                "Sentry",
                "ZapDamageMaximum",
                8f,
                "Most damage one sentry zap deals.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            SentryBrightness = Bind(
                config,
                "Sentry",
                "Brightness",
                1.4f,
                "How brightly the hovering hammer lights its surroundings. It does not dim at night.",
                new AcceptableValueRange<float>(0.1f, 3f));
            // At 1.9 m radius and 85 degrees per second, a full circle takes about 4.2 s.
            SentryOrbitRadius = Bind(
                config,
                "Sentry",
                "OrbitRadius",
                1.9f,
                "How far from you the hammer circles, in metres. It pulls in closer when something is in the way.",
                new AcceptableValueRange<float>(0.8f, 5f));
            SentryOrbitSpeed = Bind(
                config,
                "Sentry",
                "OrbitSpeedDegrees",
                85f,
                "How fast the hammer circles you, in degrees per second.",
                new AcceptableValueRange<float>(0f, 360f));
            // A hammer lying further than 10 m away cannot rise into sentry mode.
            SentryWorldReach = Bind(
                config,
                "Sentry",
                "WorldReach",
                10f,
                "How far away a hammer lying in the world can be and still rise into sentry mode, in metres.",
                new AcceptableValueRange<float>(1f, 50f));

            EnableThunderGodOrbit = Bind(
                config,
                "ThunderGodOrbit",
                "Enabled",
                true,
                "Enable the Thunder God Orbit sentry alternate power (tap Alt+L).");
            // With a 6 s duration and a dive every 0.55 s, there is room for about ten dives.
            ThunderGodOrbitDuration = Bind(
                config,
                "ThunderGodOrbit",
                "DurationSeconds",
                6f,
                "How long the orbital formation remains active.",
                new AcceptableValueRange<float>(3f, 15f));
            // Counts phantoms at maximum worthiness, per its description. The range is 2 to 8.
            ThunderGodOrbitPhantomCount = Bind(
                config,
                "ThunderGodOrbit",
                "PhantomCount",
                5,
                "Number of spectral hammers in orbit alongside the real hammer at max worthiness.",
                new AcceptableValueRange<int>(2, 8));
            ThunderGodOrbitRadius = Bind(
                config,
                "ThunderGodOrbit",
                "Radius",
                3.2f,
                "Radius of the orbital formation around the player, in metres.",
                new AcceptableValueRange<float>(1.5f, 8f));
            ThunderGodOrbitSpeed = Bind(
                config,
                "ThunderGodOrbit",
                "OrbitSpeedDegrees",
                180f,
                "Rotational speed of the orbit in degrees per second.",
                new AcceptableValueRange<float>(30f, 720f));
            ThunderGodOrbitDiveInterval = Bind(
                config,
                "ThunderGodOrbit",
                "DiveIntervalSeconds",
                0.55f,
                "Cadence between dive attacks from orbital phantoms.",
                new AcceptableValueRange<float>(0.2f, 2f));
            ThunderGodOrbitDiveSpeed = Bind(
                config,
                "ThunderGodOrbit",
                "DiveSpeed",
                28f,
                "Speed of phantom hammer dive attacks, in metres per second.",
                new AcceptableValueRange<float>(10f, 80f));
            ThunderGodOrbitDiveDamage = Bind(
                config,
                "ThunderGodOrbit",
                "DiveDamage",
                45f,
                "Lightning damage dealt per phantom dive attack.",
                new AcceptableValueRange<float>(0f, 300f));
            ThunderGodOrbitFinisherDamage = Bind(
                config,
                "ThunderGodOrbit",
                "FinisherDamage",
                120f,
                "Damage dealt by the inward radial shockwave when orbit concludes.",
                new AcceptableValueRange<float>(0f, 600f));
            ThunderGodOrbitFinisherRadius = Bind(
                config,
                "ThunderGodOrbit",
                "FinisherRadius",
                10f,
                "Radius of the concluding radial finisher shockwave.",
                new AcceptableValueRange<float>(3f, 30f));
            ThunderGodOrbitStamina = Bind(
                config,
                "ThunderGodOrbit",
                "StaminaCost",
                25f,
                "Stamina consumed to invoke Thunder God Orbit.",
                new AcceptableValueRange<float>(0f, 150f));
            // The cooldown begins when the orbit finishes, unlike many powers here whose cooldown
            // starts at the cast.
            ThunderGodOrbitCooldown = Bind(
                config,
                "ThunderGodOrbit",
                "CooldownSeconds",
                12f,
                "Cooldown after Thunder God Orbit finishes.",
                new AcceptableValueRange<float>(0f, 120f));

            EnableCloneStorm = Bind(
                config,
                "CloneStorm",
                "Enabled",
                true,
                "Enable the Mjolnir Clone Storm sentry alternate power (hold Alt+L).");
            // A hold shorter than 0.95 s is treated as Thunder God Orbit and a longer one arms
            // Clone Storm. Both share the same key combination.
            CloneStormChargeThreshold = Bind(
                config,
                "CloneStorm",
                "ChargeThresholdSeconds",
                0.95f,
                "Hold duration required to arm Clone Storm instead of Thunder God Orbit.",
                new AcceptableValueRange<float>(0.5f, 2.5f));
            CloneStormMaxHoldSeconds = Bind(
                config,
                "CloneStorm",
                "MaxHoldSeconds",
                10f,
                "Hold duration cap for Clone Storm at which full hammers are reached.",
                new AcceptableValueRange<float>(2f, 20f));
            // At the defaults, 9 clones × 1.11 s = 9.99 s, which matches the 10 s hold cap.
            CloneStormSecondsPerHammer = Bind(
                config,
                "CloneStorm",
                "SecondsPerHammer",
                1.11f,
                "Hold duration required per spectral clone hammer generated at max charge.",
                new AcceptableValueRange<float>(0.2f, 5f));
            CloneStormMaxHammers = Bind(
                config,
                "CloneStorm",
                "MaxHammers",
                9,
                "Maximum number of spectral clone hammers generated at full 10-second hold at max worthiness.",
                new AcceptableValueRange<int>(1, 16));
            // Fraction bounds share the range 0.05 to 1, so the minimum can be set above the
            // maximum. The defaults give 20 to 30 percent.
            CloneStormDamageFractionMin = Bind(
                config,
                "CloneStorm",
                "DamageFractionMin",
                0.2f,
                "Minimum fraction of base damage dealt per clone at 0 worthiness.",
                new AcceptableValueRange<float>(0.05f, 1f));
            CloneStormDamageFractionMax = Bind(
                config,
                "CloneStorm",
                "DamageFractionMax",
                0.3f,
                "Maximum fraction of base damage dealt per clone at 100 worthiness.",
                new AcceptableValueRange<float>(0.05f, 1f));
            // Both lines make the second property refer to the same ConfigEntry object as the
            // first. Reading or changing either one reads or changes the same value, and neither
            // alias has a key of its own.
            CloneStormMaxChargeTime = CloneStormMaxHoldSeconds;
            CloneStormCount = CloneStormMaxHammers;
            CloneStormFormationAngle = Bind(
                config,
                "CloneStorm",
                "FormationAngleSpread",
                65f,
                "Angular spread of the semicircle formation behind the player.",
                new AcceptableValueRange<float>(30f, 90f));
            CloneStormFormationRadius = Bind(
                config,
                "CloneStorm",
                "FormationRadius",
                3.5f,
                "Distance of the clone formation behind the player.",
                new AcceptableValueRange<float>(1.5f, 8f));
            CloneStormLaunchInterval = Bind(
                config,
                "CloneStorm",
                "LaunchIntervalSeconds",
                0.11f,
                "Base interval between sequential clone launches.",
                new AcceptableValueRange<float>(0.04f, 0.3f));
            CloneStormDamagePerClone = Bind(
                config,
                "CloneStorm",
                "DamagePerClone",
                35f,
                "Lightning damage dealt per clone impact.",
                new AcceptableValueRange<float>(0f, 250f));
            // Each clone may chain through 1 to 4 enemies. Across 9 clones at the default of 2,
            // that is up to 18 hits.
            CloneStormTargetsPerClone = Bind(
                config,
                "CloneStorm",
                "TargetsPerClone",
                2,
                "Maximum enemies each clone may chain through.",
                new AcceptableValueRange<int>(1, 4));
            CloneStormFinisherDamage = Bind(
                config,
                "CloneStorm",
                "FinisherDamage",
                180f,
                "Damage delivered by the real hammer's final strike.",
                new AcceptableValueRange<float>(0f, 900f));
            CloneStormDetonationDamage = Bind(
                config,
                "CloneStorm",
                "TrailDetonationDamage",
                60f,
                "Damage dealt when suspended lightning scars detonate.",
                new AcceptableValueRange<float>(0f, 400f));
            // Trails hang for 0.45 s, then detonate for the separate TrailDetonationDamage.
            CloneStormTrailLifetime = Bind(
                config,
                "CloneStorm",
                "TrailLifetimeSeconds",
                0.45f,
                "How long clone trajectory trails remain suspended before detonating.",
                new AcceptableValueRange<float>(0.2f, 1.5f));
            CloneStormStamina = Bind(
                config,
                "CloneStorm",
                "StaminaCost",
                45f,
                "Stamina consumed when Clone Storm launches.",
                new AcceptableValueRange<float>(0f, 150f));
            // The cooldown starts when the storm concludes. At 22 s it is the longest among the
            // sentry powers.
            CloneStormCooldown = Bind(
                config,
                "CloneStorm",
                "CooldownSeconds",
                22f,
                "Cooldown after Clone Storm concludes.",
                new AcceptableValueRange<float>(0f, 120f));

            // Shared by the sentry powers, which are capped at 25 m by default. The range is 10 to
            // 60.
            SentryPowerTargetRadius = Bind(
                config,
                "SentryPowers",
                "TargetRadius",
                25f,
                "Maximum targeting radius for Sentry Powers.",
                new AcceptableValueRange<float>(10f, 60f));
            SentryPowerMaxTargets = Bind(
                config,
                "SentryPowers",
                "MaxTargets",
                8,
                "Maximum distinct hostiles tracked by Sentry Powers.",
                new AcceptableValueRange<int>(1, 16));

            // ---- Heavenfall and Thunder Spear ----------------------------------

            EnableHeavenfall = Bind(config, "Heavenfall", "Enabled", true, "Enable the unmodified lightning aimed strike from flight.");
            // Minimum and maximum heights have ranges of 1 to 60 and 10 to 400, which overlap. The
            // order is not held by the ranges.
            HeavenfallMinimumHeight = Bind(config, "Heavenfall", "MinimumHeight", 8f, "Least height above the target the strike may be launched from.", new AcceptableValueRange<float>(1f, 60f));
            HeavenfallMaximumHeight = Bind(config, "Heavenfall", "MaximumHeight", 120f, "Greatest height above the target the strike may be launched from.", new AcceptableValueRange<float>(10f, 400f));
            HeavenfallRange = Bind(config, "Heavenfall", "Range", 45f, "Greatest horizontal distance to the target.", new AcceptableValueRange<float>(5f, 150f));
            HeavenfallDescentSeconds = Bind(config, "Heavenfall", "DescentSeconds", 0.75f, "Time the descent takes.", new AcceptableValueRange<float>(0.1f, 4f));
            // Radius, damage and stagger are given at full height, per their descriptions.
            // Knockback is not described as height-scaled.
            HeavenfallRadius = Bind(config, "Heavenfall", "Radius", 12f, "Impact radius at full height.", new AcceptableValueRange<float>(2f, 40f));
            HeavenfallDamage = Bind(config, "Heavenfall", "Damage", 260f, "Impact damage at full height.", new AcceptableValueRange<float>(0f, 900f));
            HeavenfallStagger = Bind(config, "Heavenfall", "Stagger", 110f, "Stagger damage at full height.", new AcceptableValueRange<float>(0f, 400f));
            HeavenfallKnockback = Bind(config, "Heavenfall", "Knockback", 160f, "Knockback delivered by the impact.", new AcceptableValueRange<float>(0f, 400f));
            HeavenfallBranches = Bind(config, "Heavenfall", "Branches", 6, "Lightning branches drawn from the impact.", new AcceptableValueRange<int>(0, 12));
            HeavenfallProtectionSeconds = Bind(config, "Heavenfall", "FallProtectionSeconds", 6f, "Fall-damage immunity granted by the strike.", new AcceptableValueRange<float>(0f, 30f));
            HeavenfallStamina = Bind(config, "Heavenfall", "StaminaCost", 55f, "Stamina consumed when the strike commits.", new AcceptableValueRange<float>(0f, 200f));
            HeavenfallCooldown = Bind(config, "Heavenfall", "CooldownSeconds", 18f, "Cooldown that begins when the strike commits.", new AcceptableValueRange<float>(0f, 120f));

            EnableThunderSpear = Bind(config, "ThunderSpear", "Enabled", true, "Enable the modifier + lightning piercing attack while flying.");
            ThunderSpearRange = Bind(config, "ThunderSpear", "Range", 80f, "Maximum distance of the spear.", new AcceptableValueRange<float>(5f, 200f));
            // Direct damage hits each pierced hostile. The blast values below apply once at the
            // spear's end.
            ThunderSpearDamage = Bind(config, "ThunderSpear", "DirectDamage", 105f, "Lightning damage dealt to each hostile pierced by the spear.", new AcceptableValueRange<float>(0f, 600f));
            ThunderSpearStagger = Bind(config, "ThunderSpear", "DirectStagger", 70f, "Stagger damage dealt to each hostile pierced by the spear.", new AcceptableValueRange<float>(0f, 400f));
            ThunderSpearKnockback = Bind(config, "ThunderSpear", "DirectKnockback", 50f, "Knockback dealt to each hostile pierced by the spear.", new AcceptableValueRange<float>(0f, 300f));
            ThunderSpearBlastRadius = Bind(config, "ThunderSpear", "BlastRadius", 4f, "Radius of the endpoint lightning blast.", new AcceptableValueRange<float>(0.5f, 20f));
            ThunderSpearBlastDamage = Bind(config, "ThunderSpear", "BlastDamage", 65f, "Lightning damage dealt by the endpoint blast.", new AcceptableValueRange<float>(0f, 600f));
            ThunderSpearBlastStagger = Bind(config, "ThunderSpear", "BlastStagger", 35f, "Stagger damage dealt by the endpoint blast.", new AcceptableValueRange<float>(0f, 400f));
            ThunderSpearBlastKnockback = Bind(config, "ThunderSpear", "BlastKnockback", 75f, "Knockback dealt by the endpoint blast.", new AcceptableValueRange<float>(0f, 300f));
            ThunderSpearStamina = Bind(config, "ThunderSpear", "StaminaCost", 32f, "Stamina consumed when the spear fires.", new AcceptableValueRange<float>(0f, 200f));
            ThunderSpearCooldown = Bind(config, "ThunderSpear", "CooldownSeconds", 6f, "Cooldown that begins when the spear fires.", new AcceptableValueRange<float>(0f, 120f));

            // ---- Passive lightning-bearer stack --------------------------------

            EnableLightningAbsorption = Bind(config, "Passives", "EnableLightningAbsorption", true, "Resist incoming lightning and store some of it as charge.");
            // The range reaches 1, while its description caps runtime below full immunity. 0.55
            // lets through 45 of 100 lightning damage.
            LightningResistance = Bind(config, "Passives", "LightningResistance", 0.55f, "Fraction of incoming lightning damage resisted; runtime is capped below total immunity.", new AcceptableValueRange<float>(0f, 1f));
            // Stores 35 percent of incoming external lightning. A 20-point hit adds 7 charge.
            AbsorptionRatio = Bind(config, "Passives", "AbsorptionRatio", 0.35f, "Fraction of incoming external lightning stored as charge.", new AcceptableValueRange<float>(0f, 1f));
            // The default is MaximumWorthiness, inside 1 to 500 only while that constant is.
            // Charge above this is not stored.
            AbsorptionChargeCap = Bind(config, "Passives", "AbsorptionChargeCap", MaximumWorthiness, "Most charge that may be stored.", new AcceptableValueRange<float>(1f, 500f));
            // The upper bound is MaximumWorthiness. Decay stops at BankedCharge, so charge at or
            // below 60 by default never decays.
            AbsorptionDecayPerSecond = Bind(config, "Passives", "AbsorptionDecayPerSecond", 4f, "Charge bled away every second, down to BankedCharge.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // One point every 3 s is 20 per minute while carrying the hammer. 0 leaves storms as
            // the only source.
            BaseChargeIntervalSeconds = Bind(config, "Passives", "BaseChargeIntervalSeconds", 3f, "Seconds per point of charge gained just for carrying Mjolnir, whatever the weather. This is what makes charge reachable when the sky is not obliging; storms are still far faster. 0 disables it for a weather-only economy.", new AcceptableValueRange<float>(0f, 60f));
            BankedCharge = Bind(config, "Passives", "BankedCharge", 60f, "Charge at or below this never decays. Charge only accrues in natural wet weather, so without a bank the powers it buys could never be afforded outside a storm - which is exactly when you want them. Set to 0 for the old bleed-to-nothing behaviour.", new AcceptableValueRange<float>(0f, 500f));
            // At the defaults, storm charging of 9 per second against decay of 4 nets about 5 per
            // second above the bank.
            StormChargePerSecond = Bind(config, "Passives", "StormChargePerSecond", 9f, "Charge gained every second while holding Mjolnir in wet weather and out of shelter. Must exceed the decay rate to be useful.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            EnableImpactResistance = Bind(config, "Passives", "EnableImpactResistance", true, "Reduce fall damage, knockback, stagger, and screen shake while Mjolnir carries you.");

            EnableWorthinessTiers = Bind(
                config,
                "Progression",
                "EnableWorthinessTiers",
                true,
                "Gate the powers added by the Thor-powers work behind worthiness tiers.");
            // With a 50-point tier and the default margin of 5, the tier is granted at 50 and
            // locks only below 45.
            TierDropMargin = Bind(
                config,
                "Progression",
                "TierDropMargin",
                5f,
                "How far worthiness may fall below a tier's threshold before its powers lock. A tier is granted the instant its threshold is reached and held through a dip this large, so powers do not flicker on and off for a wielder hovering on a boundary. Zero restores the hard step where a tier is exactly its threshold in both directions.",
                new AcceptableValueRange<float>(0f, 20f));

            EnableStormEmpowerment = Bind(
                config,
                "Empowerment",
                "Enabled",
                true,
                "Empower Mjolnir during storms and while God of Thunder is active.");
            // The range stops at 4, matching the runtime cap in its description.
            EmpoweredDamageMultiplier = Bind(
                config,
                "Empowerment",
                "DamageMultiplier",
                2f,
                "Damage multiplier while empowered; runtime is capped at 4.",
                new AcceptableValueRange<float>(1f, 4f));
            // The floors of 0.1 on this and CooldownMultiplier keep empowered costs and cooldowns
            // above zero.
            EmpoweredStaminaMultiplier = Bind(
                config,
                "Empowerment",
                "StaminaMultiplier",
                0.5f,
                "Stamina cost multiplier while empowered; never free.",
                new AcceptableValueRange<float>(0.1f, 1f));
            EmpoweredCooldownMultiplier = Bind(
                config,
                "Empowerment",
                "CooldownMultiplier",
                0.5f,
                "Cooldown duration multiplier while empowered; never instant.",
                new AcceptableValueRange<float>(0.1f, 1f));
            // The floor of 0.25 means at most three quarters of incoming damage is removed while
            // empowered.
            EmpoweredIncomingDamageMultiplier = Bind(
                config,
                "Empowerment",
                "IncomingDamageMultiplier",
                0.5f,
                "Incoming damage multiplier while empowered; never immune.",
                new AcceptableValueRange<float>(0.25f, 1f));
            ShowEmpowermentStatusIcon = Bind(
                config,
                "Empowerment",
                "ShowStatusIcon",
                true,
                "Show a Mjolnir status icon beside the minimap while empowered.");

            EnableGodOfThunder = Bind(
                config,
                "GodOfThunder",
                "Enabled",
                true,
                "Enable the modifier + flight ultimate state.");
            // Entry needs 45 stored charge. The God of Thunder cost and duration below are
            // separate from Summon the Storm's.
            GodOfThunderMinimumCharge = Bind(
                config,
                "GodOfThunder",
                "MinimumCharge",
                45f,
                "Stored lightning charge needed to enter the state.",
                new AcceptableValueRange<float>(0f, 500f));
            // A 10 s state with a 6 per second upkeep drains 60 stamina. With a strike every 1.4
            // s, about seven strikes land.
            GodOfThunderDurationSeconds = Bind(
                config,
                "GodOfThunder",
                "DurationSeconds",
                10f,
                "How long the state lasts once entered.",
                new AcceptableValueRange<float>(1f, 120f));
            // The range stops at 3, and its description adds a runtime cap.
            GodOfThunderDamageMultiplier = Bind(
                config,
                "GodOfThunder",
                "DamageMultiplier",
                1.6f,
                "Damage multiplier applied to enhanced powers; runtime is capped.",
                new AcceptableValueRange<float>(1f, 3f));
            GodOfThunderStaminaMultiplier = Bind(
                config,
                "GodOfThunder",
                "StaminaMultiplier",
                0.55f,
                "Stamina multiplier applied to enhanced powers; never free.",
                new AcceptableValueRange<float>(.1f, 1f));
            GodOfThunderStaminaPerSecond = Bind(
                config,
                "GodOfThunder",
                "UpkeepPerSecond",
                6f,
                "Stamina drained every second the state runs.",
                new AcceptableValueRange<float>(0f, 60f));
            // 0 switches off the passive strikes without ending the state.
            GodOfThunderStrikeInterval = Bind(
                config,
                "GodOfThunder",
                "StrikeIntervalSeconds",
                1.4f,
                "Delay between passive hostile strikes; 0 disables them.",
                new AcceptableValueRange<float>(0f, 10f));
            GodOfThunderStrikeRange = Bind(
                config,
                "GodOfThunder",
                "StrikeRange",
                26f,
                "Range the passive strike searches for a hostile.",
                new AcceptableValueRange<float>(2f, 80f));
            GodOfThunderStrikeRadius = Bind(
                config,
                "GodOfThunder",
                "StrikeRadius",
                4f,
                "Damage radius of each passive strike.",
                new AcceptableValueRange<float>(.5f, 15f));
            GodOfThunderStrikeDamage = Bind(
                config,
                "GodOfThunder",
                "StrikeDamage",
                60f,
                "Damage of each passive strike, before the state multiplier.",
                new AcceptableValueRange<float>(0f, 400f));
            // The cooldown starts on entry, so 45 s covers the 10 s state and 35 s after it.
            GodOfThunderCooldown = Bind(
                config,
                "GodOfThunder",
                "CooldownSeconds",
                45f,
                "Cooldown that begins when the state is entered.",
                new AcceptableValueRange<float>(0f, 300f));

            // Summon the Storm. Bound in its own group rather than a reuse of
            // GodOfThunder's keys: the two are separate machines, and sharing a key
            // between them would make a config edit intended for one silently retune
            // the other.
            EnableSummonStorm = Bind(
                config,
                "SummonStorm",
                "Enabled",
                true,
                "Enable calling a thunderstorm by holding the overhead-slam key with the ability modifier.");
            // A free string with no acceptable-value list. By its description, an unknown name
            // refuses the power rather than silently changing the weather.
            SummonStormEnvironment = Bind(
                config,
                "SummonStorm",
                "EnvironmentName",
                "ThunderStorm",
                "Valheim environment forced while the storm runs. Validated against the game's environment list; an unknown name refuses the power rather than failing silently.");
            // The range ceiling of 180 matches the code cap in its description, so every value in
            // range is honoured.
            SummonStormDurationSeconds = Bind(
                config,
                "SummonStorm",
                "DurationSeconds",
                60f,
                "How long the summoned storm lasts. Capped in code at 180 regardless of this value.",
                new AcceptableValueRange<float>(5f, 180f));
            // Deliberately above GodOfThunder.MinimumCharge. A full bar is 100 and
            // holding it is the entire point of charging the hammer; a cost at or
            // below the entry threshold would let one bar buy both, which makes
            // choosing between a storm and an ultimate a non-choice.
            SummonStormCharge = Bind(
                config,
                "SummonStorm",
                "Charge",
                60f,
                "Stored lightning charge spent to summon a storm. Deliberately above the God of Thunder threshold: a full bar buys one or the other.",
                new AcceptableValueRange<float>(0f, 500f));
            SummonStormStaminaCost = Bind(
                config,
                "SummonStorm",
                "StaminaCost",
                40f,
                "Stamina paid on the summon.",
                new AcceptableValueRange<float>(0f, 150f));
            SummonStormUpkeepPerSecond = Bind(
                config,
                "SummonStorm",
                "UpkeepPerSecond",
                0f,
                "Stamina drained every second the storm runs. Off by default; charge is the price.",
                new AcceptableValueRange<float>(0f, 30f));
            // The default of 120 s exceeds the default 60 s duration, as its description asks. The
            // ranges alone do not enforce that.
            SummonStormCooldown = Bind(
                config,
                "SummonStorm",
                "CooldownSeconds",
                120f,
                "Cooldown that begins when the storm is summoned. Should exceed DurationSeconds.",
                new AcceptableValueRange<float>(0f, 600f));

            // Releasing before 1.2 s costs nothing. MaximumChargeSeconds is forced above this at
            // runtime.
            SummonStormHoldSeconds = Bind(
                config,
                "SummonStorm",
                "HoldSeconds",
                1.2f,
                "Minimum hold before the raised hammer will call anything. Releasing sooner lowers the hammer and costs nothing.",
                new AcceptableValueRange<float>(0.2f, 4f));
            // Charge scales the storm, not the price. A 2.2 s hold with the defaults is partway
            // between 1.2 and 3.2.
            SummonStormMaximumChargeSeconds = Bind(
                config,
                "SummonStorm",
                "MaximumChargeSeconds",
                3.2f,
                "Hold at which the charge is full. Every value below is a proportionally smaller storm; the price in stored charge does not change. Forced above HoldSeconds in code.",
                new AcceptableValueRange<float>(0.4f, 10f));
            // A volley of 45 total damage split over 2 strikes is 22.5 each. 0 switches off the
            // storm's own lightning.
            SummonStormStrikesPerVolley = Bind(
                config,
                "SummonStorm",
                "StrikesPerVolley",
                2,
                "Lightning strikes the storm lands at once, at full charge. 0 turns the storm's own lightning off entirely.",
                new AcceptableValueRange<int>(0, 8));
            // A 60 s storm at 3.5 s per volley gives about 17 volleys at full charge. A weaker
            // storm waits longer, and the floor of 0.6 s matches the range's lower bound.
            SummonStormStrikeIntervalSeconds = Bind(
                config,
                "SummonStorm",
                "StrikeIntervalSeconds",
                3.5f,
                "Delay between volleys at full charge. A weaker storm waits proportionally longer. Floored in code at 0.6.",
                new AcceptableValueRange<float>(0.6f, 30f));
            SummonStormStrikeRadius = Bind(
                config,
                "SummonStorm",
                "StrikeRadius",
                18f,
                "How far from the wielder a volley may land, at full charge. Capped in code at 45.",
                new AcceptableValueRange<float>(2f, 45f));
            SummonStormStrikeImpactRadius = Bind(
                config,
                "SummonStorm",
                "StrikeImpactRadius",
                3.5f,
                "Damage radius of one strike within a volley.",
                new AcceptableValueRange<float>(0.5f, 12f));
            // The ceiling of 220 matches the code cap in its description.
            SummonStormStrikeDamage = Bind(
                config,
                "SummonStorm",
                "StrikeDamage",
                45f,
                "Lightning damage a whole volley is worth at full charge, split between its strikes. Capped in code at 220.",
                new AcceptableValueRange<float>(0f, 220f));

            // The cast's own ground lightning.
            SummonStormCastLightningBranches = Bind(
                config,
                "SummonStorm",
                "CastLightningBranches",
                5,
                "Ground strikes called down as the raised hammer comes back down. 0 plays the swing with no lightning behind it.",
                new AcceptableValueRange<int>(0, 12));
            // Five cast strikes spread within 6 m share 60 total damage, 12 each at full charge.
            SummonStormCastSpreadRadius = Bind(
                config,
                "SummonStorm",
                "CastSpreadRadius",
                6f,
                "How far from the wielder the cast's ground strikes are spread.",
                new AcceptableValueRange<float>(1f, 20f));
            SummonStormCastLightningRadius = Bind(
                config,
                "SummonStorm",
                "CastLightningRadius",
                2.5f,
                "Damage radius of each individual cast strike.",
                new AcceptableValueRange<float>(0.5f, 12f));
            SummonStormCastLightningDamage = Bind(
                config,
                "SummonStorm",
                "CastLightningDamage",
                60f,
                "Total lightning damage of the cast, split between its strikes and scaled by the charge.",
                new AcceptableValueRange<float>(0f, 400f));

            // Worthiness mode.
            this.Worthiness = Bind(config, "Worthiness", "Mode", WorthinessMode.Living,
                "Local worthiness policy. Living is the current system: worthiness is earned and lost by what you do. " +
                "Every other mode is the superseded fixed-value behaviour, kept so an existing world can be put back the way it was.");
            // Bypasses access checks only. Deeds still move the saved worthiness while it is on.
            BypassWorthinessProgression = Bind(
                config,
                "Worthiness",
                "BypassWorthinessProgression",
                false,
                "Treat the local player as fully worthy and unlock every tier-gated power. Deeds continue raising or lowering saved worthiness while access requirements are bypassed. Toggled in the in-game settings menu.");
            // On by default. An unowned hammer binds to the first local character who equips it.
            BindOnFirstEquip = Bind(config, "Worthiness", "BindOnFirstEquip", true, "Bind an unowned hammer to the first local character who equips it.");

            // The ledger.
            LivingWorthinessStart = Bind(
                config,
                "WorthinessLedger",
                "StartingWorthiness",
                12f,
                "Worthiness a character begins with. The shipped 12 sits above the unworthy threshold and below the first tier: Mjolnir permits you to carry it and grants you nothing.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // The floor and starting value both range from 0 to MaximumWorthiness. The default
            // start of 12 stays inside only while that constant is at least 12.
            LivingWorthinessFloor = Bind(
                config,
                "WorthinessLedger",
                "Floor",
                0f,
                "Lowest worthiness the ledger will fall to. Zero lets a wielder be judged all the way out of the hammer; every deed that raises worthiness can be done bare-handed, so the way back stays open.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // At full worthiness only 30 percent of a gain lands. A 1.5 gain for a stronger foe
            // adds 0.45, while losses land whole.
            LivingWorthinessResistance = Bind(
                config,
                "WorthinessLedger",
                "HighWorthinessResistance",
                0.3f,
                "Share of a gain that still lands at full worthiness. Losses always land whole. 1 restores the old ratchet where the top tier, once reached, could not be lost.",
                new AcceptableValueRange<float>(0f, 1f));

            // Deed deltas. Negative values lower worthiness; positive values raise
            // it. Bounded rather than free-ranging so a typo cannot turn one deed
            // into the whole ladder.
            DeedSparedFleeingFoe = Bind(
                config,
                "WorthinessLedger",
                "SparedFleeingFoe",
                0.25f,
                "Worthiness for letting a wounded creature that broke and ran get away.",
                new AcceptableValueRange<float>(-25f, 25f));
            // Each deed weight ranges from −25 to 25, so one deed moves worthiness by at most 25
            // points before the repeat and resistance rules.
            DeedStruckFleeingFoe = Bind(
                config,
                "WorthinessLedger",
                "StruckFleeingFoe",
                -0.3f,
                "Worthiness for killing a creature that had already broken and run.",
                new AcceptableValueRange<float>(-25f, 25f));
            DeedDefeatedStrongerFoe = Bind(
                config,
                "WorthinessLedger",
                "DefeatedStrongerFoe",
                1.5f,
                "Worthiness for putting down something well above your own weight.",
                new AcceptableValueRange<float>(-25f, 25f));
            // The largest ordinary loss besides dying, at −2.5 for killing a tame or a player.
            DeedStruckHelplessCreature = Bind(
                config,
                "WorthinessLedger",
                "StruckHelplessCreature",
                -2.5f,
                "Worthiness for killing a tame or another player. Hunting wild animals for food is not judged here.",
                new AcceptableValueRange<float>(-25f, 25f));
            DeedPunchedDown = Bind(
                config,
                "WorthinessLedger",
                "PunchedDown",
                -0.05f,
                "Worthiness for killing something far beneath you. A rounding error by default: routine kills are neither a path to Thor nor, on their own, a fall from him.",
                new AcceptableValueRange<float>(-25f, 25f));
            DeedHeldTheLine = Bind(
                config,
                "WorthinessLedger",
                "HeldTheLine",
                1f,
                "Worthiness for winning a fight from the edge of death rather than from safety.",
                new AcceptableValueRange<float>(-25f, 25f));
            DeedShieldedAnother = Bind(
                config,
                "WorthinessLedger",
                "ShieldedAnother",
                3f,
                "Worthiness for taking a blow meant for a tame or another player.",
                new AcceptableValueRange<float>(-25f, 25f));
            // With the repeat rules below at their defaults, the first mid-power death costs −6 ×
            // 0.25 = −1.5, a repeat −3, and the next the full −6.
            DeedDiedInHubris = Bind(
                config,
                "WorthinessLedger",
                "DiedInHubris",
                -6f,
                "Worthiness for dying while flying, diving, or otherwise mid-power.",
                new AcceptableValueRange<float>(-25f, 25f));
            // On the same rules, a first death on foot costs −0.75 × 0.25 ≈ −0.19, then −0.375,
            // then −0.75.
            DeedDiedFighting = Bind(
                config,
                "WorthinessLedger",
                "DiedFighting",
                -0.75f,
                "Worthiness for dying on foot with the fight joined. Small and forgiving: the first death in a while lands at a fraction of this, and only repeats climb to the full cost.",
                new AcceptableValueRange<float>(-25f, 25f));
            // The largest gain in the ledger, and still inside the ±25 range shared by every deed.
            DeedFelledAGuardian = Bind(
                config,
                "WorthinessLedger",
                "FelledAGuardian",
                10f,
                "Worthiness for felling one of the forsaken.",
                new AcceptableValueRange<float>(-25f, 25f));

            ShowDeedNotifications = Bind(
                config,
                "WorthinessLedger",
                "ShowDeedNotifications",
                true,
                "Name each deed as it is judged, with the direction worthiness moved. Turning this off makes the living ledger invisible, which will read as random nerfs.");
            // Deeds judged together are shown at least 1.5 s apart. 0 lets them overwrite each
            // other.
            DeedNotificationSpacing = Bind(
                config,
                "WorthinessLedger",
                "NotificationSpacingSeconds",
                1.5f,
                "Shortest gap between two deed messages. A crowded fight can judge several deeds at once; without a gap they overwrite each other unread.",
                new AcceptableValueRange<float>(0f, 10f));

            // At the default of 1.35, with 100 maximum health of your own, a creature needs at
            // least 135 health to count as stronger.
            StrongerFoeHealthRatio = Bind(
                config,
                "WorthinessLedger",
                "StrongerFoeHealthRatio",
                1.35f,
                "How much of your own maximum health a creature must have before defeating it counts as beating something stronger. Lower than before so worthwhile fights keep counting as you out-gear a biome, rather than the gain flow drying up the moment nothing is far above your weight.",
                new AcceptableValueRange<float>(1f, 6f));
            // At the default of 0.2 with 100 maximum health, a kill of something under 20 health
            // counts as punching down.
            WeakerFoeHealthRatio = Bind(
                config,
                "WorthinessLedger",
                "WeakerFoeHealthRatio",
                0.2f,
                "The share of your own maximum health below which a kill counts as punching down.",
                new AcceptableValueRange<float>(0.01f, 1f));
            // With 100 maximum health, finishing a kill below 25 health counts as holding the
            // line.
            HeldTheLineHealthRatio = Bind(
                config,
                "WorthinessLedger",
                "HeldTheLineHealthRatio",
                0.25f,
                "The share of your own maximum health below which surviving a kill counts as holding the line.",
                new AcceptableValueRange<float>(0.01f, 1f));
            SparedFleeingSeconds = Bind(
                config,
                "WorthinessLedger",
                "SparedFleeingSeconds",
                12f,
                "How long a creature you wounded must stay alive and fled before letting it go counts as mercy.",
                new AcceptableValueRange<float>(2f, 60f));
            // Blows within 2 s of a creature breaking are still finishing the fight. 0 judges
            // every blow after the flee threshold as a chase.
            FleeGraceSeconds = Bind(
                config,
                "WorthinessLedger",
                "FleeGraceSeconds",
                2f,
                "How long after a creature breaks and runs your blows still count as finishing the fight rather than chasing it down. A swing already in flight when the creature turns is not a chase. Zero restores the previous behaviour, where crossing the flee threshold mid-animation was judged as one.",
                new AcceptableValueRange<float>(0f, 15f));
            RepeatedLossFirstShare = Bind(
                config,
                "WorthinessLedger",
                "RepeatedLossFirstShare",
                0.25f,
                "Share of its weight the first death costs, whether on foot or mid-power. Repeats of the same kind inside the window climb back to the full weight. 1 restores the flat cost, where a single accident at the top tier undid about ten hard-won kills.",
                new AcceptableValueRange<float>(0.01f, 1f));
            RepeatedLossGrowth = Bind(
                config,
                "WorthinessLedger",
                "RepeatedLossGrowth",
                2f,
                "What each repeat inside the window multiplies the cost by.",
                new AcceptableValueRange<float>(1f, 8f));
            // A streak is remembered for 10 minutes by default. 0 makes every death a first death.
            RepeatedLossWindowSeconds = Bind(
                config,
                "WorthinessLedger",
                "RepeatedLossWindowSeconds",
                600f,
                "How long a streak of repeated deaths of the same kind is remembered. Past this, the next one is a first death again.",
                new AcceptableValueRange<float>(0f, 3600f));

            // Lightning potency by worthiness.
            LightningPotencyEnabled = Bind(
                config,
                "WorthinessLightning",
                "Enabled",
                true,
                "Scale every bolt Mjolnir calls by how worthy its wielder is, in damage and in how the arc is drawn. Off restores lightning that is identical at every worthiness, gated only by tier.");
            // Damage runs from 33 percent at the bottom to the full authored amount at 100
            // worthiness, and no higher.
            LightningPotencyMinimumDamage = Bind(
                config,
                "WorthinessLightning",
                "MinimumDamageShare",
                0.33f,
                "Share of a bolt's authored damage an unworthy wielder calls. Rises to the full authored damage at 100 worthiness, and no further: the WorthinessScaling damage bonus is what pays the worthy beyond that.",
                new AcceptableValueRange<float>(0.05f, 1f));
            // Visual scale has its own pair, 0.45 to 1.55 by default. Both share the range 0.05 to
            // 4, so the order is not held by the ranges.
            LightningPotencyMinimumVisual = Bind(
                config,
                "WorthinessLightning",
                "MinimumVisualScale",
                0.45f,
                "How thick an unworthy wielder's arcs are drawn, relative to the authored width.",
                new AcceptableValueRange<float>(0.05f, 4f));
            LightningPotencyMaximumVisual = Bind(
                config,
                "WorthinessLightning",
                "MaximumVisualScale",
                1.55f,
                "How thick a fully worthy wielder's arcs are drawn. Above 1 on purpose: a wider arc costs nothing in balance and is the only part of this the player can actually see.",
                new AcceptableValueRange<float>(0.05f, 4f));
            // An exponent on the climb. Below 1 it front-loads change, and 1 would spread it
            // evenly.
            LightningPotencyCurve = Bind(
                config,
                "WorthinessLightning",
                "CurveExponent",
                0.75f,
                "Shape of the climb between the two ends. Below 1 puts most of the visible change in the early tiers, where a wielder is still deciding whether the system is worth engaging with.",
                new AcceptableValueRange<float>(0.1f, 4f));

            UseClubsSkillForWorthiness = Bind(config, "WorthinessScaling", "UseClubsSkillLevel", true, "Use the player's current Clubs skill as the owner-only/everyone worthiness level.");
            // Upper bound MaximumWorthiness, as for every threshold in this section. The
            // exceptional threshold of 95 stays inside only while that constant is at least 95.
            DefaultWorthinessLevel = Bind(config, "WorthinessScaling", "DefaultLevelPercent", 50f, "Fallback worthiness when skill-based scoring is disabled or a custom provider supplies no level.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // The anchors default to 10, 25, 50, 75 and 95 with bonuses of 0, 6.5, 12.5, 22 and 30
            // percent. Each has its own range, so nothing here keeps them ascending.
            UnworthyThreshold = Bind(config, "WorthinessScaling", "UnworthyThresholdPercent", 10f, "At or below this worthiness, only MinimumDamageBonusPercent applies.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            BarelyWorthyThreshold = Bind(config, "WorthinessScaling", "BarelyWorthyThresholdPercent", 25f, "Barely-worthy curve anchor.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            WorthyThreshold = Bind(config, "WorthinessScaling", "WorthyThresholdPercent", 50f, "Worthy curve anchor.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            HighlyWorthyThreshold = Bind(config, "WorthinessScaling", "HighlyWorthyThresholdPercent", 75f, "Highly-worthy curve anchor.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            ExceptionalWorthinessThreshold = Bind(config, "WorthinessScaling", "ExceptionalThresholdPercent", 95f, "Worthiness at which the maximum bonus is reached.", new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // The unworthy bonus ranges 0 to 10 while the other four bonuses range 0 to 30, so the
            // exceptional cap of 30 is also the highest any anchor can be set.
            MinimumWorthinessDamageBonus = Bind(config, "WorthinessScaling", "MinimumDamageBonusPercent", 0f, "Damage bonus at unworthy levels.", new AcceptableValueRange<float>(0f, 10f));
            BarelyWorthyDamageBonus = Bind(config, "WorthinessScaling", "BarelyWorthyDamageBonusPercent", 6.5f, "Damage bonus at the barely-worthy anchor.", new AcceptableValueRange<float>(0f, 30f));
            WorthyDamageBonus = Bind(config, "WorthinessScaling", "WorthyDamageBonusPercent", 12.5f, "Damage bonus at the worthy anchor.", new AcceptableValueRange<float>(0f, 30f));
            HighlyWorthyDamageBonus = Bind(config, "WorthinessScaling", "HighlyWorthyDamageBonusPercent", 22f, "Damage bonus at the highly-worthy anchor.", new AcceptableValueRange<float>(0f, 30f));
            MaximumWorthinessDamageBonus = Bind(config, "WorthinessScaling", "MaximumDamageBonusPercent", 30f, "Hard damage-bonus cap at exceptional worthiness.", new AcceptableValueRange<float>(0f, 30f));
            WorthinessCurveExponent = Bind(config, "WorthinessScaling", "CurveExponent", 1.35f, "Nonlinear interpolation exponent between worthiness anchors.", new AcceptableValueRange<float>(0.25f, 4f));

            ScalePhysicalDamage = Bind(config, "WorthinessDamage", "AffectPhysical", true, "Scale generic, blunt, slash, and pierce combat damage; gathering damage is excluded.");
            ScaleElementalDamage = Bind(config, "WorthinessDamage", "AffectElemental", true, "Scale fire, frost, poison, and spirit damage.");
            ScaleLightningDamage = Bind(config, "WorthinessDamage", "AffectLightning", true, "Scale lightning separately from other elemental damage.");
            ScaleUnarmedDamage = Bind(config, "WorthinessDamage", "AffectUnarmed", true, "Use the unarmed category for all damage in unarmed hits.");
            ScaleMjolnirDamage = Bind(config, "WorthinessDamage", "AffectMjolnir", true, "Use the Mjolnir category for melee, throws, recalls, lightning, and slams.");
            // Off by default, unlike the other five category switches.
            ScaleMjolnirStructureDamage = Bind(config, "WorthinessDamage", "AffectMjolnirStructures", false, "Apply explicit throw, lightning, and slam bonuses to structures; disabled by default to preserve progression and reinforced resistance.");
            // A share of the curve bonus. At a 30 percent bonus, physical damage gets 30 × 0.8 =
            // 24 percent and unarmed gets 18 percent.
            PhysicalDamageScale = Bind(config, "WorthinessDamage", "PhysicalScale", 0.8f, "Share of the curve bonus applied to ordinary physical damage.", new AcceptableValueRange<float>(0f, 1f));
            ElementalDamageScale = Bind(config, "WorthinessDamage", "ElementalScale", 0.65f, "Share of the curve bonus applied to ordinary non-lightning elemental damage.", new AcceptableValueRange<float>(0f, 1f));
            LightningDamageScale = Bind(config, "WorthinessDamage", "LightningScale", 1f, "Share of the curve bonus applied to ordinary lightning damage.", new AcceptableValueRange<float>(0f, 1f));
            UnarmedDamageScale = Bind(config, "WorthinessDamage", "UnarmedScale", 0.6f, "Share of the curve bonus applied to unarmed hits.", new AcceptableValueRange<float>(0f, 1f));
            MjolnirDamageScale = Bind(config, "WorthinessDamage", "MjolnirScale", 1f, "Share of the curve bonus applied to all Mjolnir-authored damage.", new AcceptableValueRange<float>(0f, 1f));

            HeldStaggerImmunity = Bind(config, "HeldPowers", "StaggerImmunity", true, "Prevent stun and stagger while the active Mjolnir is physically held.");
            HeldKnockbackImmunity = Bind(config, "HeldPowers", "KnockbackInterruptionImmunity", true, "Prevent knockback force and its movement interruption while physically held.");
            HeldScreenShakeImmunity = Bind(config, "HeldPowers", "ScreenShakeImmunity", true, "Suppress camera shake, without suppressing impact VFX or audio, while physically held.");
            // Halves every stamina check and spend while held, so a throw's 18 costs 9. The
            // ceiling is 90 percent.
            HeldStaminaCostReduction = Bind(config, "HeldPowers", "StaminaCostReductionPercent", 50f, "Reduction to every stamina check and spend while physically held; this does not regenerate stamina.", new AcceptableValueRange<float>(0f, 90f));
            NoStaminaCost = Bind(config, "Gameplay", "NoStaminaCost", false, "Make Mjolnir attacks and abilities consume no stamina.");
            // A switch that skips the damage settings above for hostiles when on.
            OneShotKill = Bind(config, "Gameplay", "OneShotKill", false, "Make Mjolnir attacks and abilities defeat hostile creatures in one hit.");
            // The range floor is 1, so this can only raise Mjolnir's base damage.
            GameplayDamageScale = Bind(config, "Gameplay", "DamageScale", 1f, "Multiply base Mjolnir melee, throw, recall, lightning, and ability damage.", new AcceptableValueRange<float>(1f, 10f));

            Performance = Bind(config, "Presentation", "Preset", PerformancePreset.High, "Local effect budget.");
            // Bound through the custom type so the menu renders a dropdown of the
            // real catalog rather than a text box offering names that might not
            // exist, and normalized so a value written by hand can never leave the
            // app pointing at a model it cannot load.
            Model = Bind(config, "Presentation", "Model", MjolnirModelSelection.Default,
                "Visual model used by Mjolnir. Default is the maintained custom model; Ornate selects the reference-oriented bronze, rune, and wrapped-leather model.");
            // Runs straight after the bind so a name written by hand or left from an older catalog
            // is replaced before anything reads the entry.
            Model.Value = MjolnirModelCatalog.Normalize(Model.Value);
            CustomModel = Bind(config, "Presentation", "CustomModel", true, "Use the mod's own hammer model and textures. Turn this off to fall back to Valheim's Frostner model.");
            // Applied on top of the automatic fit. The range is 0.25 to 4.
            CustomModelScale = Bind(config, "Presentation", "CustomModelScale", 1f, "Multiplier on the hammer model, on top of the size it is fitted to automatically. Raise it if the hammer sits too small in the hand.", new AcceptableValueRange<float>(0.25f, 4f));
            CustomModelFlip = Bind(config, "Presentation", "CustomModelFlip", false, "Turn the hammer end for end. Set this if the head points back along your arm instead of forward.");
            CustomModelRotationX = Bind(config, "Presentation", "CustomModelRotationX", 0f, "Extra rotation in degrees about X applied to the hammer model. Only needed if the automatic fit lands it at the wrong angle.", new AcceptableValueRange<float>(-180f, 180f));
            CustomModelRotationY = Bind(config, "Presentation", "CustomModelRotationY", 0f, "Extra rotation in degrees about Y applied to the hammer model.", new AcceptableValueRange<float>(-180f, 180f));
            CustomModelRotationZ = Bind(config, "Presentation", "CustomModelRotationZ", 0f, "Extra rotation in degrees about Z applied to the hammer model.", new AcceptableValueRange<float>(-180f, 180f));
            EnablePowerAudio = Bind(config, "Audio", "EnablePowerAudio", true, "Play the distinct sound profiles for recall, cyclone, clap, storm line, chain jumps, flight charge, Heavenfall, and God of Thunder.");
            // The ceiling of 2 lets power sounds play louder than the game's effects volume alone
            // would give.
            PowerAudioVolume = Bind(config, "Audio", "PowerVolume", 1f, "Multiplier on Mjolnir power sounds, on top of Valheim's own effects volume.", new AcceptableValueRange<float>(0f, 2f));
            ReducedLightningFlash = Bind(config, "Accessibility", "ReducedLightningFlash", false, "Reduce lightning flash intensity.");
            // A multiplier from 0 to 1, so it can only reduce shake.
            // HeldPowers/ScreenShakeImmunity removes it entirely while the hammer is held.
            ScreenShake = Bind(config, "Accessibility", "ScreenShakeIntensity", 0.65f, "Camera shake multiplier.", new AcceptableValueRange<float>(0f, 1f));
            Messages = Bind(config, "Messages", "Mode", MessageMode.Standard, "Off disables essential native alerts; every other legacy mode enables them.");
            // These four Show*Messages switches remain bound, and their descriptions say the
            // routine messages they name are off regardless.
            ShowThrowMessages = Bind(config, "Messages", "ShowThrowMessages", true, "Legacy compatibility setting; routine throw messages are disabled.");
            ShowRecallMessages = Bind(config, "Messages", "ShowRecallMessages", true, "Legacy compatibility setting; routine recall messages are disabled.");
            ShowSummonMessages = Bind(config, "Messages", "ShowSummonMessages", true, "Legacy compatibility setting; routine summon messages are disabled.");
            ShowDamageMessages = Bind(config, "Messages", "ShowDamageMessages", false, "Legacy compatibility setting; hit and destruction messages are disabled.");
            ShowFailureMessages = Bind(config, "Messages", "ShowFailureMessages", true, "Show selected actionable failures through Valheim's native centered message system.");
            MessageDisplayDuration = Bind(
                config,
                "Messages",
                "DisplayDuration",
                2f,
                "Legacy compatibility setting; Valheim controls native message duration.",
                new AcceptableValueRange<float>(0.5f, 8f));
            // The same category repeats no more often than every 0.5 s.
            MessageCooldown = Bind(
                config,
                "Messages",
                "MessageCooldown",
                0.5f,
                "Minimum interval between repeated message categories.",
                new AcceptableValueRange<float>(0.1f, 5f));
            ShowChargeHud = Bind(config, "HUD", "ShowCharge", true, "Show throw charge, tier, range, and damage inside the auxiliary HUD.");
            ShowHammerDirectionIndicator = Bind(config, "HUD", "ShowHammerDirectionIndicator", false, "Legacy compatibility setting; the separate minimap direction arrow is disabled.");
            ShowAbilityHud = Bind(config, "HUD", "ShowAbilityPanel", true, "Show the Mjolnir ability panel: hammer state, stored lightning, charge, and cooldowns.");
            ShowHammerStateIndicator = Bind(config, "HUD", "ShowHammerState", true, "Show where Mjolnir is and which power currently owns it.");
            ShowStoredLightningMeter = Bind(config, "HUD", "ShowStoredLightning", true, "Show the absorbed lightning charge that God of Thunder is bought with.");
            ShowWorthiness = Bind(config, "HUD", "ShowWorthiness", true, "Show the current worthiness tier and progress toward the next one. Hidden at Thor Approved, where there is no next tier.");
            ShowAbilityChargeMeter = Bind(config, "HUD", "ShowAbilityCharge", true, "Show a charge meter, with stage marks, while a power is being held.");
            ShowCooldownIndicators = Bind(config, "HUD", "ShowCooldowns", true, "Show the cooldowns closest to being ready.");
            // Still bound with ranges as viewport fractions, though their descriptions say the HUD
            // follows the minimap instead.
            AbilityHudAnchorX = Bind(config, "HUD", "AbilityPanelAnchorX", 0.012f, "Legacy compatibility setting; the auxiliary HUD now follows the minimap.", new AcceptableValueRange<float>(0f, 1f));
            AbilityHudAnchorY = Bind(config, "HUD", "AbilityPanelAnchorY", 0.42f, "Legacy compatibility setting; the auxiliary HUD now follows the minimap.", new AcceptableValueRange<float>(0f, 1f));
            ShowUnlockNotifications = Bind(config, "HUD", "ShowUnlockNotifications", true, "Announce each worthiness tier and the powers it unlocks.");
            ShowHammerMapMarker = Bind(config, "MapTracking", "Enabled", true, "Show the single authoritative Mjolnir world representation continuously until it returns to the player.");
            HammerMapStationaryDelay = Bind(config, "MapTracking", "StationaryDelaySeconds", 60f, "Legacy compatibility setting; the away marker is now always visible.", new AcceptableValueRange<float>(0f, 300f));
            HammerMapStationarySpeed = Bind(config, "MapTracking", "StationarySpeedThreshold", 0.35f, "Legacy compatibility setting; the away marker is now always visible.", new AcceptableValueRange<float>(0f, 2f));
            HammerMapMovementResetSpeed = Bind(config, "MapTracking", "MovementResetSpeed", 0.8f, "Legacy compatibility setting; the away marker is now always visible.", new AcceptableValueRange<float>(0f, 5f));
            // At 0.1 s, the remote-hammer pin moves up to ten times per second.
            HammerMapUpdateInterval = Bind(config, "MapTracking", "UpdateIntervalSeconds", 0.1f, "Throttle for live remote-hammer map-pin position updates.", new AcceptableValueRange<float>(0.02f, 1f));

            // Keyboard shortcuts go through ConfigFile.Bind with nameof as the key. Renaming a
            // property renames its key, so a saved binding would no longer match and the default
            // would return.
            OpenSettingsMenuKey = config.Bind("Controls", nameof(OpenSettingsMenuKey), new KeyboardShortcut(KeyCode.F4), "Open the Mjolnir settings menu.");
            ThrowRecallKey = config.Bind("Controls", nameof(ThrowRecallKey), new KeyboardShortcut(KeyCode.H), "Throw Mjolnir or recall it while away.");
            LightningKey = config.Bind("Controls", nameof(LightningKey), new KeyboardShortcut(KeyCode.G), "Hold to charge an aimed area lightning strike; release early for a weaker strike.");
            // KeyCode.LeftAlt is the modifier in the KeyboardShortcut. Its description speaks of
            // either Alt key, which depends on how the shortcut is checked.
            GodBlastKey = config.Bind(
                "Controls",
                nameof(GodBlastKey),
                new KeyboardShortcut(KeyCode.Alpha2, KeyCode.LeftAlt),
                "Hold either Alt key plus 2 while Mjolnir is held to charge God Blast; release after its minimum charge to fire.");
            FlightKey = config.Bind("Controls", nameof(FlightKey), new KeyboardShortcut(KeyCode.Y), "Hold for hammer-assisted flight.");
            CancelAbilityKey = config.Bind("Controls", nameof(CancelAbilityKey), new KeyboardShortcut(KeyCode.X), "Cancel an active Mjolnir charge, recall, lightning cast, or levitation.");
            CrosshairControlKey = config.Bind("Controls", nameof(CrosshairControlKey), new KeyboardShortcut(KeyCode.J), "Tap or hold to command a thrown Mjolnir through the crosshair.");
            OverheadSlamKey = config.Bind(
                "Controls", nameof(OverheadSlamKey), new KeyboardShortcut(KeyCode.B),
                "Hold while standing to wind up a charged overhead slam; release to bring it down.");
            GroundedLightningRodKey = config.Bind(
                "Controls",
                nameof(GroundedLightningRodKey),
                new KeyboardShortcut(KeyCode.Alpha3, KeyCode.LeftAlt),
                "Press either Alt key plus 3 to plant the thrown Mjolnir as a Grounded Lightning Rod on valid static ground.");
            LightningStepKey = config.Bind(
                "Controls",
                nameof(LightningStepKey),
                new KeyboardShortcut(KeyCode.Alpha5, KeyCode.LeftAlt),
                "Press either Alt key plus 5 to burst in the movement or aim direction with Lightning Step.");
            GuardKey = config.Bind(
                "Controls",
                nameof(GuardKey),
                new KeyboardShortcut(KeyCode.Alpha6, KeyCode.LeftAlt),
                "Hold either Alt key plus 6 to guard attacks from the front with Mjolnir.");
            SentryKey = config.Bind(
                "Controls",
                nameof(SentryKey),
                new KeyboardShortcut(KeyCode.L),
                "Toggle Sentry mode: send Mjolnir from your hand to hover around you, or call it back.");
            // All three Bifrost keys share F8 as their main key. They differ only by no modifier,
            // LeftControl, or LeftShift.
            BifrostSelectKey = config.Bind("Controls", nameof(BifrostSelectKey), new KeyboardShortcut(KeyCode.F8), "Mark the Bifrost destination on the map.");
            BifrostActivateKey = config.Bind("Controls", nameof(BifrostActivateKey), new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl), "Summon the Bifrost ring where you stand.");
            BifrostDepartKey = config.Bind("Controls", nameof(BifrostDepartKey), new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift), "Depart through the charged Bifrost ring.");
            EnableGuard = Bind(config, "Guard", "Enabled", true, "Enable the held Mjolnir Guard stance.");
            // The full arc, so 110 degrees covers 55 degrees either side of forward.
            GuardAngle = Bind(
                config,
                "Guard",
                "AngleDegrees",
                110f,
                "Full forward arc protected by Guard.",
                new AcceptableValueRange<float>(10f, 180f));
            // With the defaults, a 100-point hit in the arc is cut to 35. The boss multiplier of
            // 0.5 halves the mitigation itself, to 0.325, leaving 67.5.
            GuardMitigation = Bind(
                config,
                "Guard",
                "Mitigation",
                0.65f,
                "Fraction of eligible guarded damage prevented.",
                new AcceptableValueRange<float>(0f, 1f));
            GuardStaminaPerSecond = Bind(
                config,
                "Guard",
                "StaminaPerSecond",
                8f,
                "Stamina drained while Guard is held.",
                new AcceptableValueRange<float>(0f, 50f));
            // The upper bound is MaximumWorthiness, added on top of the 8 per second hold drain.
            GuardAbsorptionStamina = Bind(
                config,
                "Guard",
                "AbsorptionStamina",
                5f,
                "Additional stamina spent when Guard absorbs a hit.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // Guards started within 0.22 s count as perfect.
            GuardPerfectWindow = Bind(
                config,
                "Guard",
                "PerfectWindowSeconds",
                0.22f,
                "Opening Guard window that counts as a perfect guard.",
                new AcceptableValueRange<float>(0f, 1f));
            GuardLightningMultiplier = Bind(
                config,
                "Guard",
                "LightningMultiplier",
                1f,
                "Mitigation multiplier for lightning damage.",
                new AcceptableValueRange<float>(0f, 2f));
            GuardElementalMultiplier = Bind(
                config,
                "Guard",
                "ElementalMultiplier",
                0.8f,
                "Mitigation multiplier for fire, frost, poison and spirit damage.",
                new AcceptableValueRange<float>(0f, 2f));
            GuardBossMultiplier = Bind(
                config,
                "Guard",
                "BossMultiplier",
                0.5f,
                "Mitigation multiplier when the attacker is a boss.",
                new AcceptableValueRange<float>(0f, 1f));
            GuardChargeCap = Bind(
                config,
                "Guard",
                "StoredEnergyCap",
                120f,
                "Maximum lightning damage a perfect guard can store for one future hammer attack.",
                new AcceptableValueRange<float>(0f, 1000f));
            // Half of the damage a perfect guard prevents becomes stored lightning. Preventing 65
            // stores 32.5, and the store never exceeds 120.
            GuardChargeConversion = Bind(
                config,
                "Guard",
                "PerfectGuardConversion",
                0.5f,
                "Fraction of damage prevented by a perfect guard converted into stored lightning damage.",
                new AcceptableValueRange<float>(0f, 2f));
            // Bound after the Guard entries but stored in Controls. LeftAlt matches the modifier
            // already built into the Alt+number shortcuts above.
            AbilityModifierKey = config.Bind(
                "Controls", nameof(AbilityModifierKey), new KeyboardShortcut(KeyCode.LeftAlt),
                "Held alongside another Mjolnir key to reach its alternate power.");
            // Uses the Bind helper with a range rather than a KeyboardShortcut. The nameof key
            // means renaming the property renames the setting.
            AbilityHoldSeconds = Bind(
                config, "Controls", nameof(AbilityHoldSeconds), 0.25f,
                "Press duration at which a Mjolnir key counts as a hold rather than a tap.",
                new AcceptableValueRange<float>(0.05f, 1.5f));

            EnableGodBlast = Bind(config, "GodBlast", "Enabled", true, "Enable the held-hammer lightning torrent.");
            // Releasing before 0.45 s does not fire, and reaching 2.5 s fires automatically. Their
            // ranges overlap, so the order is not held by the ranges.
            GodBlastMinimumCharge = Bind(
                config,
                "GodBlast",
                "MinimumChargeSeconds",
                0.45f,
                "Charge required before releasing God Blast fires it.",
                new AcceptableValueRange<float>(0.05f, 4f));
            GodBlastMaximumCharge = Bind(
                config,
                "GodBlast",
                "MaximumChargeSeconds",
                2.5f,
                "Charge cap; reaching it automatically fires God Blast.",
                new AcceptableValueRange<float>(0.1f, 8f));
            GodBlastTurnRate = Bind(
                config,
                "GodBlast",
                "TurnRateDegreesPerSecond",
                240f,
                "Maximum aim turn rate while charging or discharging.",
                new AcceptableValueRange<float>(30f, 720f));
            GodBlastRange = Bind(
                config,
                "GodBlast",
                "Range",
                32f,
                "Full-charge beam range.",
                new AcceptableValueRange<float>(4f, 80f));
            GodBlastWidth = Bind(
                config,
                "GodBlast",
                "Width",
                2.2f,
                "Full-charge beam sphere-trace radius.",
                new AcceptableValueRange<float>(0.2f, 8f));
            // At a 0.16 s tick over a 0.9 s discharge, about five full ticks land, roughly 160
            // damage per target at full charge.
            GodBlastDamage = Bind(
                config,
                "GodBlast",
                "DamagePerTick",
                32f,
                "Full-charge lightning damage each target receives per tick.",
                new AcceptableValueRange<float>(0f, 400f));
            GodBlastStagger = Bind(
                config,
                "GodBlast",
                "StaggerPerTick",
                18f,
                "Full-charge stagger each target receives per tick.",
                new AcceptableValueRange<float>(0f, 250f));
            GodBlastRecoil = Bind(
                config,
                "GodBlast",
                "Recoil",
                8f,
                "Full-charge backward recoil force.",
                new AcceptableValueRange<float>(0f, 80f));
            GodBlastTickInterval = Bind(
                config,
                "GodBlast",
                "TickIntervalSeconds",
                0.16f,
                "Damage tick cadence during discharge.",
                new AcceptableValueRange<float>(0.05f, 1f));
            // The upper bound is MaximumWorthiness. Charging the full 2.5 s and firing for 0.9 s
            // drains about 18 × 3.4 = 61.2.
            GodBlastStaminaPerSecond = Bind(
                config,
                "GodBlast",
                "StaminaPerSecond",
                18f,
                "Stamina drained while charging and firing.",
                new AcceptableValueRange<float>(0f, MaximumWorthiness));
            // Eitr is paid once at firing, and 0 removes the cost. Stamina drain above still
            // applies.
            GodBlastEitrCost = Bind(
                config,
                "GodBlast",
                "EitrCost",
                0f,
                "Eitr paid once when God Blast fires; 0 disables the cost.",
                new AcceptableValueRange<float>(0f, 200f));
            GodBlastCooldown = Bind(
                config,
                "GodBlast",
                "CooldownSeconds",
                8f,
                "Cooldown beginning when God Blast fires.",
                new AcceptableValueRange<float>(0f, 60f));
            GodBlastDuration = Bind(
                config,
                "GodBlast",
                "DischargeDurationSeconds",
                0.9f,
                "Full-charge discharge duration.",
                new AcceptableValueRange<float>(0.1f, 5f));
            GodBlastPostDischargeSeconds = Bind(
                config,
                "GodBlast",
                "PostDischargeSeconds",
                0.35f,
                "Exclusive recovery lockout after the beam ends.",
                new AcceptableValueRange<float>(0f, 5f));
            GodBlastStructureDamage = Bind(
                config,
                "GodBlast",
                "DamageStructures",
                false,
                "Allow God Blast ticks to damage structures at the beam endpoint.");
            // When structure damage is on, each tick deals a quarter share to structures, so 32
            // becomes 8.
            GodBlastStructureDamageMultiplier = Bind(
                config,
                "GodBlast",
                "StructureDamageMultiplier",
                0.25f,
                "Damage share applied to structures when enabled.",
                new AcceptableValueRange<float>(0f, 2f));
            GodBlastVfxIntensity = Bind(
                config,
                "GodBlast",
                "VfxCameraIntensity",
                1f,
                "Visual bolt and camera shake intensity.",
                new AcceptableValueRange<float>(0f, 3f));

            // ---- Feature passes: world hammer, lightning ownership, fears,
            //      weather distance, flight pose, and caster presentation -------

            WorldPlacedHammer = Bind(config, "Item", "WorldPlacedHammer", true,
                "Place Mjolnir once in the world, at a spot derived from the world seed, to be found. " +
                "Off restores the previous behaviour of handing it to a new character on first spawn. " +
                "A world that has already granted a hammer under either rule never grants a second.");
            RavenCommentaryEnabled = Bind(config, "Presentation", "RavenCommentary", true,
                "Let Hugin remark on the hammer at a handful of firsts: sighting it, being refused by it, " +
                "lifting it, first flight, first storm, and full worthiness. Each is said once per world.");
            // On by default. The BoltHeight and interval entries below tune the marker strikes.
            RestingBeaconEnabled = Bind(config, "RestingBeacon", "Enabled", true,
                "Strike the undiscovered world hammer with lightning so it can be found. The resting site is " +
                "deliberately not on the map, so this is what makes it findable; turning it off leaves " +
                "'mjolnir where' and luck.");
            RestingBeaconMinimumInterval = Bind(config, "RestingBeacon", "MinimumIntervalSeconds",
                4f, "Shortest gap between marker strikes.",
                new AcceptableValueRange<float>(0.5f, 60f));
            // Both intervals share overlapping ranges. Its description says a maximum below the
            // minimum is raised to it, so equal values give a fixed gap.
            RestingBeaconMaximumInterval = Bind(config, "RestingBeacon", "MaximumIntervalSeconds",
                9f, "Longest gap between marker strikes. " +
                "Values below the minimum are raised to it.",
                new AcceptableValueRange<float>(0.5f, 120f));
            RestingBeaconBoltHeight = Bind(config, "RestingBeacon", "BoltHeight",
                28f,
                "How far above the hammer each marker strike begins. The column is what carries across a " +
                "meadow; the hammer itself is invisible past a few dozen metres.",
                new AcceptableValueRange<float>(4f, 80f));
            FearEnabled = Bind(config, "Fear", "Enabled", true, "Let a worthy wielder's slam scatter nearby " +
                "hostiles. Applies no damage, stagger, or knockback: it sets the creature's own flee timer " +
                "and its own AI does the running. Bosses, tamed animals, and players are never affected.");
            // At full force and full worthiness it reaches 26 m, and less with lower worthiness or
            // a weaker slam. 0 disables the reach.
            FearRadius = Bind(config, "Fear", "Radius", 26f,
                "How far a full-force slam from a fully worthy wielder scatters hostiles, in metres. Lower " +
                "worthiness and weaker slams reach proportionally less far.",
                new AcceptableValueRange<float>(0f, 80f));

            DistantThunderEnabled = Bind(config, "Weather", "DistantThunder", true,
                "Delay the thunder of a distant strike by the time sound takes to travel, and roll it off " +
                "with distance. Off plays every report instantly at full volume, as before.");
            // Thunder from strikes beyond 600 m is not played. The range is 50 to 3000 m.
            DistantThunderRange = Bind(config, "Weather", "DistantThunderRange",
                600f,
                "How far a strike's thunder carries, in metres. Beyond this it is not played at all.",
                new AcceptableValueRange<float>(50f, 3000f));

            // Stored in the Flight section although bound here, apart from the other Flight keys.
            // The section and key decide where it appears in the file.
            FlightHammerRoll = Bind(config, "Flight", "HammerRollDegrees", 0f,
                "Additional roll of the hammer hand during flight, in degrees. The pose aims the hand and " +
                "hammer head along the flight path independently, then applies this roll to the forearm. " +
                "Adjust only if the grip needs extra twist for your rig.",
                new AcceptableValueRange<float>(-180f, 180f));

            // ---- Caster presentation: Mjolnir is a power the player casts, so it
            //      may rest openly where casters usually carry their staff. -----
            StorageAttachmentMode = Bind(
                config, "Presentation", "UnequippedAttachment",
                MjolnirStorageAttachmentMode.Hip,
                "Store unequipped Mjölnir at the right hip. Back restores Valheim's original weapon-on-back placement for compatibility.");

            // ---- Networking -------------------------------------------------

            MultiplayerEnabled = Bind(config, "Multiplayer", "Enabled", true,
                "Show other players' Mjolnir and be seen using yours. Gameplay is always resolved by the " +
                "hammer's owner; turning this off only stops the mod exchanging messages, and leaves the " +
                "local behaviour it always had.");
            // Fully qualified because the Networking namespace is not imported. Lifecycle is the
            // default level.
            NetworkLogLevel = Bind(config, "Multiplayer", "LogLevel",
                ValheimMjolnir.Networking.MjolnirNetLogLevel.Lifecycle,
                "How much the networking layer logs. Raise to Debug or Verbose only while diagnosing a " +
                "synchronisation fault.");

            // Both switches default to off.
            DeveloperMode = Bind(config, "Debugging", "DeveloperMode", false, "Enable local diagnostics.");
            VerboseLogging = Bind(config, "Debugging", "VerboseLogging", false, "Enable verbose local logging.");
            // Stored under Debugging, with nameof keys, so renaming any HipAttachment property
            // renames its setting.
            HipAttachmentPositionX = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentPositionX),
                0.17f,
                "Sideways offset in metres of the stored hammer's centre from the pelvis, in the player's own frame; positive is the player's right side.",
                new AcceptableValueRange<float>(-1.5f, 1.5f));
            HipAttachmentPositionY = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentPositionY),
                -0.2f,
                "Vertical offset in metres of the stored hammer's centre from the pelvis; negative hangs it further down the thigh.",
                new AcceptableValueRange<float>(-1.5f, 1.5f));
            HipAttachmentPositionZ = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentPositionZ),
                -0.02f,
                "Forward offset in metres of the stored hammer's centre from the pelvis; positive is in front of the player.",
                new AcceptableValueRange<float>(-1.5f, 1.5f));
            // 1 tracks the thigh exactly and 0 hangs the hammer straight down. Values in between
            // damp the swing.
            HipAttachmentLegFollow = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentLegFollow),
                1f,
                "How closely the stored hammer lies along the thigh rather than hanging on world vertical. 1 tracks the leg exactly; lower values damp the swing while walking; 0 hangs straight down.",
                new AcceptableValueRange<float>(0f, 1f));
            HipAttachmentHeadUp = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentHeadUp),
                true,
                "Carry stored Mjölnir head up at the belt with the handle down the thigh. Disable to hang it head down, as if suspended by the handle's strap.");
            // The rotation defaults of −6, 0 and −8 degrees lean the head back and outward. Each
            // ranges ±180.
            HipAttachmentRotationX = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentRotationX),
                -6f,
                "Degrees the stored hammer tilts forward or backward about the player's right axis; negative leans the head back.",
                new AcceptableValueRange<float>(-180f, 180f));
            HipAttachmentRotationY = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentRotationY),
                0f,
                "Degrees the stored hammer turns about the vertical axis, swinging the head's broad face away from front-on.",
                new AcceptableValueRange<float>(-180f, 180f));
            HipAttachmentRotationZ = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentRotationZ),
                -8f,
                "Degrees the stored hammer tilts sideways about the player's forward axis; negative leans the head outward off the hip.",
                new AcceptableValueRange<float>(-180f, 180f));
            HipAttachmentScale = Bind(
                config,
                "Debugging",
                nameof(HipAttachmentScale),
                1f,
                "Optional scale multiplier for stored Mjölnir.",
                new AcceptableValueRange<float>(0.25f, 2.5f));
            // Its visualization switch below only shows while this is on, per its description.
            HipAttachmentDebug = Bind(config, "Debugging", nameof(HipAttachmentDebug), false, "Log the selected hip bone, local transform, and Hand/Hip/Flight/Projectile attachment state when they change.");
            HipAttachmentDebugVisualization = Bind(config, "Debugging", nameof(HipAttachmentDebugVisualization), false, "Show a small marker at the live hip attachment point while HipAttachmentDebug is enabled.");

            // Bound last, in the Migration section. The default of Shadow only observes, per its
            // description.
            AuthorityMode = Bind(config, "Migration", nameof(AuthorityMode), MjolnirAuthorityMode.Shadow, "Observe the typed world authority without changing legacy gameplay.");
        }
    }
}
