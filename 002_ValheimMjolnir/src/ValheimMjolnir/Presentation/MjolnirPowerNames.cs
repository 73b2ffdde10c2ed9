/*
 * Translates Mjolnir's gameplay identifiers and enum states into localization tokens, then
 * resolves those tokens to display text. The token methods are plain switch tables. AbilityToken
 * goes back through Token, so each power's token string is written once. Localize is the only part
 * that keeps state: it caches translated strings for the Localization object that produced them,
 * and discards the cache when the game's active instance is a different object. Callers can feed a
 * token method's result straight into Localize.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Presentation
{
    internal static class MjolnirPowerNames
    {
        /// <summary>
        /// Maps an ability id to its HUD name token by exact, case-sensitive match. An unknown id
        /// comes back unchanged and so shows as raw text; for example, "mjolnir.unknown" returns
        /// "mjolnir.unknown". A null id gives an empty string, never null.
        /// </summary>
        internal static string Token(string abilityId)
        {
            switch (abilityId)
            {
                case "mjolnir.throw": return "$hud_mjolnir_power_throw";
                case "mjolnir.lightning": return "$hud_mjolnir_power_lightning";
                case "mjolnir.flight": return "$hud_mjolnir_power_flight";
                case "mjolnir.groundslam": return "$hud_mjolnir_power_groundslam";
                case "mjolnir.momentumslam": return "$hud_mjolnir_power_momentumslam";
                case "mjolnir.crosshaircontrol": return "$hud_mjolnir_power_crosshaircontrol";
                case "mjolnir.summon": return "$hud_mjolnir_power_summon";
                case "mjolnir.thunderclap": return "$hud_mjolnir_power_thunderclap";
                case "mjolnir.stormline": return "$hud_mjolnir_power_stormline";
                case "mjolnir.cyclone": return "$hud_mjolnir_power_cyclone";
                case "mjolnir.chainlightning": return "$hud_mjolnir_power_chainlightning";
                case "mjolnir.lightningpillar": return "$hud_mjolnir_power_lightningpillar";
                case "mjolnir.assistedleap": return "$hud_mjolnir_power_assistedleap";
                case "mjolnir.flightcharge": return "$hud_mjolnir_power_flightcharge";
                case "mjolnir.heavenfall": return "$hud_mjolnir_power_heavenfall";
                case "mjolnir.thunderspear": return "$hud_mjolnir_power_thunderspear";
                case "mjolnir.godofthunder": return "$hud_mjolnir_power_godofthunder";
                case "mjolnir.overheadslam": return "$hud_mjolnir_power_overheadslam";
                case "mjolnir.summonstorm": return "$hud_mjolnir_power_summonstorm";
                case "mjolnir.multianglebarrage": return "$hud_mjolnir_power_multianglebarrage";
                case "mjolnir.assault": return "$hud_mjolnir_power_assault";
                case "mjolnir.groundedlightningrod": return "$hud_mjolnir_power_groundedlightningrod";
                case "mjolnir.godblast": return "$hud_mjolnir_power_godblast";
                case "mjolnir.orbitinghammer": return "$hud_mjolnir_power_orbitinghammer";
                case "mjolnir.lightningstep": return "$hud_mjolnir_power_lightningstep";
                case "mjolnir.guard": return "$hud_mjolnir_power_guard";
                case "mjolnir.thundergodorbit": return "$hud_mjolnir_power_thundergodorbit";
                case "mjolnir.clonestorm": return "$hud_mjolnir_power_clonestorm";
                default: return abilityId != null ? abilityId : string.Empty;
            }
        }

        /// <summary>
        /// Gives the message token for a worthiness deed. Any deed not listed yields an empty
        /// string, which Localize also turns into an empty string.
        /// </summary>
        internal static string DeedToken(WorthinessDeed deed)
        {
            switch (deed)
            {
                case WorthinessDeed.SparedFleeingFoe: return "$msg_mjolnir_deed_spared";
                case WorthinessDeed.StruckFleeingFoe: return "$msg_mjolnir_deed_struckfleeing";
                case WorthinessDeed.DefeatedStrongerFoe: return "$msg_mjolnir_deed_stronger";
                case WorthinessDeed.StruckHelplessCreature: return "$msg_mjolnir_deed_helpless";
                case WorthinessDeed.PunchedDown: return "$msg_mjolnir_deed_puncheddown";
                case WorthinessDeed.HeldTheLine: return "$msg_mjolnir_deed_heldtheline";
                case WorthinessDeed.ShieldedAnother: return "$msg_mjolnir_deed_shielded";
                case WorthinessDeed.DiedInHubris: return "$msg_mjolnir_deed_hubris";
                case WorthinessDeed.DiedFighting: return "$msg_mjolnir_deed_diedfighting";
                case WorthinessDeed.FelledAGuardian: return "$msg_mjolnir_deed_guardian";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Gives the HUD token for the hammer's state. Any state not listed, including values
        /// outside the enum, falls to the "unavailable" token.
        /// </summary>
        internal static string HammerToken(MjolnirHammerState state)
        {
            switch (state)
            {
                case MjolnirHammerState.Stored: return "$hud_mjolnir_hammer_stored";
                case MjolnirHammerState.Held: return "$hud_mjolnir_hammer_held";
                // ThrowCharging and ReleasePending share one label, so the HUD does not tell them apart.
                case MjolnirHammerState.ReleasePending: return "$hud_mjolnir_hammer_charging";
                case MjolnirHammerState.ThrowCharging: return "$hud_mjolnir_hammer_charging";
                case MjolnirHammerState.Outbound: return "$hud_mjolnir_hammer_outbound";
                case MjolnirHammerState.Embedded: return "$hud_mjolnir_hammer_embedded";
                case MjolnirHammerState.EmbeddedInEnemy: return "$hud_mjolnir_hammer_embedded_enemy";
                case MjolnirHammerState.Dropped: return "$hud_mjolnir_hammer_dropped";
                case MjolnirHammerState.Returning: return "$hud_mjolnir_hammer_returning";
                // Orbiting borrows the orbiting-hammer power name, and Catching the returning
                // label.
                case MjolnirHammerState.Orbiting: return "$hud_mjolnir_power_orbitinghammer";
                case MjolnirHammerState.Catching: return "$hud_mjolnir_hammer_returning";
                case MjolnirHammerState.CrosshairControlled: return "$hud_mjolnir_hammer_controlled";
                case MjolnirHammerState.Levitating: return "$hud_mjolnir_hammer_levitating";
                case MjolnirHammerState.Planted: return "$hud_mjolnir_hammer_planted";
                default: return "$hud_mjolnir_hammer_unavailable";
            }
        }

        /// <summary>
        /// Gives the power name shown while an ability state is active, reusing Token so the text
        /// matches the power list. Unlike the other tables, an unlisted state returns null, so
        /// callers must expect null; passing that null to Localize yields an empty string.
        /// </summary>
        internal static string AbilityToken(MjolnirAbilityState state)
        {
            switch (state)
            {
                case MjolnirAbilityState.LightningCharging: return Token("mjolnir.lightning");
                // Charging and executing lightning both show the lightning power name.
                case MjolnirAbilityState.LightningExecuting: return Token("mjolnir.lightning");
                case MjolnirAbilityState.Flight: return Token("mjolnir.flight");
                case MjolnirAbilityState.GroundSlam: return Token("mjolnir.groundslam");
                case MjolnirAbilityState.MomentumSlam: return Token("mjolnir.momentumslam");
                case MjolnirAbilityState.Cyclone: return Token("mjolnir.cyclone");
                case MjolnirAbilityState.CrosshairControl: return Token("mjolnir.crosshaircontrol");
                case MjolnirAbilityState.ThunderClap: return Token("mjolnir.thunderclap");
                case MjolnirAbilityState.StormLine: return Token("mjolnir.stormline");
                case MjolnirAbilityState.ChainLightning: return Token("mjolnir.chainlightning");
                case MjolnirAbilityState.OverheadSlam: return Token("mjolnir.overheadslam");
                case MjolnirAbilityState.MultiAngleBarrage: return Token("mjolnir.multianglebarrage");
                case MjolnirAbilityState.Assaulting: return Token("mjolnir.assault");
                case MjolnirAbilityState.GroundedLightningRod: return Token("mjolnir.groundedlightningrod");
                // Both god-blast phases, discharging and charging, show the same god-blast name.
                case MjolnirAbilityState.GodBlastDischarging: return Token("mjolnir.godblast");
                case MjolnirAbilityState.GodBlastCharging: return Token("mjolnir.godblast");
                case MjolnirAbilityState.LightningStep: return Token("mjolnir.lightningstep");
                case MjolnirAbilityState.Guard: return Token("mjolnir.guard");
                default: return null;
            }
        }

        /// <summary>
        /// Gives the HUD token for a worthiness tier. Every tier other than the four listed,
        /// whatever its value, shows as the dormant label.
        /// </summary>
        internal static string TierToken(WorthinessTier tier)
        {
            switch (tier)
            {
                case WorthinessTier.MjolnirResponds: return "$hud_mjolnir_tier_responds";
                case WorthinessTier.ThunderWielder: return "$hud_mjolnir_tier_wielder";
                case WorthinessTier.StormBearer: return "$hud_mjolnir_tier_stormbearer";
                case WorthinessTier.ThorApproved: return "$hud_mjolnir_tier_approved";
                default: return "$hud_mjolnir_tier_dormant";
            }
        }

        /// <summary>
        /// Token-to-text translations, valid only for the Localization object held in cachedFor.
        /// Entries are removed only when that object changes, so the cache holds one entry per
        /// distinct token requested.
        /// </summary>
        private static readonly Dictionary<string, string> LocalizedCache = new Dictionary<string, string>();
        /// <summary>
        /// The Localization instance whose output fills LocalizedCache. It is compared by
        /// reference, not by content.
        /// </summary>
        private static Localization cachedFor;

        /// <summary>
        /// Resolve a token through the active language, caching each translation.
        /// Without an active language the token is returned without its leading '$'.
        /// </summary>
        internal static string Localize(string token)
        {
            // Null or empty tokens, including the null that AbilityToken can return, resolve to an
            // empty string before any lookup.
            if (string.IsNullOrEmpty(token)) return string.Empty;
            Localization language = Localization.instance;
            // Before the game has a language, nothing is cached. TrimStart strips every leading
            // '$', so "$hud_mjolnir_tier_dormant" becomes "hud_mjolnir_tier_dormant".
            if (language == null) return token.TrimStart('$');
            if (!ReferenceEquals(cachedFor, language))
            {
                // The active language changed; every cached translation is stale.
                LocalizedCache.Clear();
                cachedFor = language;
            }

            // Whatever text the language returns for a token is stored on first use. Later calls
            // return that stored text without asking the language again.
            if (!LocalizedCache.TryGetValue(token, out string text))
            {
                text = language.Localize(token);
                LocalizedCache[token] = text;
            }
            return text;
        }
    }
}
