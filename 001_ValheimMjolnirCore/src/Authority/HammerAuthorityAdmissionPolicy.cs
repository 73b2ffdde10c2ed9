/*
 * Decides how a newly seen hammer representation relates to an existing authority, using plain
 * flags and two representation values. The possible results are adopt, hand off, reject the
 * incoming one, replace a stale holder, or supersede a live one. Decide tests its rules in a fixed
 * order, so an earlier rule always wins. The two private helpers define which representations
 * count as carried and which four representation pairs are valid handoffs.
 */
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Persistence;

namespace ValheimMjolnir.Core.Authority
{
    public static class HammerAuthorityAdmissionPolicy
    {
        /// <summary>
        /// Pure observe-only admission seam.
        /// </summary>
        public static HammerAuthorityAdmission Decide(
            bool hasExistingAuthority,
            bool existingIsLive,
            HammerRepresentation existingRepresentation,
            HammerRepresentation incomingRepresentation,
            bool sameIdentity,
            bool verifiedRepresentationHandoff)
        {
            // With no existing authority, every other argument is ignored and the incoming
            // representation is adopted.
            if (!hasExistingAuthority)
            {
                return HammerAuthorityAdmission.Adopt;
            }

            // A dead existing authority is replaced before identity or representation is looked
            // at.
            if (!existingIsLive)
            {
                return HammerAuthorityAdmission.ReplaceStale;
            }

            // The same identity going from None to InventoryToken counts as a handoff even when
            // the verified flag is false. IsValidHandoff also lists this pair, so it passes the
            // second test as well.
            var verifiedInventoryReturn =
                sameIdentity &&
                existingRepresentation == HammerRepresentation.None &&
                incomingRepresentation == HammerRepresentation.InventoryToken;

            // && binds tighter than ||, so this reads as (same identity and verified) or inventory
            // return, and then the pair must be a listed transition. Example: same identity,
            // verified, WorldItemDrop to None gives Handoff; WorldItemDrop to InventoryToken falls
            // through.
            if ((sameIdentity && verifiedRepresentationHandoff || verifiedInventoryReturn) &&
                IsValidHandoff(existingRepresentation, incomingRepresentation))
            {
                return HammerAuthorityAdmission.Handoff;
            }

            // A different identity appearing as a world drop cannot displace a hammer still
            // counted as carried, that is None or InventoryTokenAndLocalActor.
            if (!sameIdentity &&
                incomingRepresentation == HammerRepresentation.WorldItemDrop &&
                IsCarried(existingRepresentation))
            {
                return HammerAuthorityAdmission.RejectIncoming;
            }

            // From here on, the same identity without a valid handoff is rejected, and a different
            // identity displaces the live holder.
            return sameIdentity
                ? HammerAuthorityAdmission.RejectIncoming
                : HammerAuthorityAdmission.SupersedeExisting;
        }

        private static bool IsCarried(HammerRepresentation representation)
            => representation == HammerRepresentation.None ||
               representation == HammerRepresentation.InventoryTokenAndLocalActor;

        private static bool IsValidHandoff(
            HammerRepresentation existing,
            HammerRepresentation incoming)
        {
            return existing == HammerRepresentation.WorldItemDrop &&
                   incoming == HammerRepresentation.None ||
                   existing == HammerRepresentation.None &&
                   incoming == HammerRepresentation.InventoryTokenAndLocalActor ||
                   existing == HammerRepresentation.InventoryTokenAndLocalActor &&
                   incoming == HammerRepresentation.None ||
                   existing == HammerRepresentation.None &&
                   incoming == HammerRepresentation.InventoryToken;
        }
    }

    public enum HammerAuthorityAdmission
    {
        Adopt,
        Handoff,
        RejectIncoming,
        ReplaceStale,
        SupersedeExisting
    }
}
