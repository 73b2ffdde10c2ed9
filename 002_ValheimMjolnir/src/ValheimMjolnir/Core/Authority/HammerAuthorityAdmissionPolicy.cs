/*
 * Decides, as a pure function with no game state, whether a newly materialized hammer may take
 * authority from the current one; the registry calls it for inventory tokens, actors and world
 * drops.
 */
using ValheimMjolnir.Core.Persistence;

namespace ValheimMjolnir.Core.Authority;

/// <summary>Pure ownership policy for Mjolnir's inventory, actor, and world-drop representations.</summary>
internal static class HammerAuthorityAdmissionPolicy
{
    /// <summary>Decide whether a materialized representation may become authoritative.</summary>
    public static HammerAuthorityAdmission Decide(bool hasCurrent, bool currentIsLive, HammerRepresentation currentRepresentation, HammerRepresentation candidateRepresentation, bool sameIdentity, bool preferIncoming)
    {
        if (!hasCurrent || !currentIsLive)
        {
            return currentRepresentation == HammerRepresentation.Inventory ? HammerAuthorityAdmission.Replace : HammerAuthorityAdmission.Allow;
        }

        if (!sameIdentity)
        {
            return currentRepresentation == candidateRepresentation ? HammerAuthorityAdmission.Replace : HammerAuthorityAdmission.Quarantine;
        }

        // Same identity: a preferred candidate in a different form, such as an inventory token
        // after a live world drop, gets Supersede; a same-form copy is quarantined.
        if (preferIncoming)
        {
            if (currentRepresentation == candidateRepresentation) {
                return HammerAuthorityAdmission.Quarantine;
            }
            return HammerAuthorityAdmission.Supersede;
        }

        return HammerAuthorityAdmission.Quarantine;
    }
}
