using System;

namespace ValheimMjolnir.Core.Identity;

/// <summary>
/// Decide whether a character may use or inherit a hammer.
///
/// Ownership here is an assertion about the character's own identity record;
/// a character without an identity may use nothing.
/// </summary>
public static class HammerClaimPolicy
{
    /// <summary>
    /// Classify a character against a hammer's claim fields.
    /// </summary>
    /// <param name="ownerId">The hammer's recorded owner, or empty or null.</param>
    /// <param name="borrowerId">The recorded borrower, or empty or null.</param>
    /// <param name="characterId">The character's own identity.</param>
    /// <returns>The resulting claim class.</returns>
    public static HammerClaim Classify(string ownerId, string borrowerId, string characterId)
    {
        if (string.IsNullOrWhiteSpace(characterId))
        {
            // An anonymous character may use nothing. Without this, an
            // unknown identity would be indistinguishable from an unclaimed
            // hammer.
            return HammerClaim.None;
        }

        // A blank owner means Unclaimed whatever the borrower field says. The borrower only
        // matters once an owner exists.
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return HammerClaim.Unclaimed;
        }

        // The comparison is ordinal and untrimmed. "Abc" and "abc" differ, and so do " id" and
        // "id".
        if (Same(ownerId, characterId))
        {
            return HammerClaim.Owner;
        }

        // Same rejects a blank borrower, so an empty borrower field never matches anyone.
        if (Same(borrowerId, characterId))
        {
            return HammerClaim.Borrower;
        }

        return HammerClaim.None;
    }

    /// <summary>Whether a claim is enough to pick the hammer up or throw it.</summary>
    public static bool PermitsUse(HammerClaim claim)
    {
        // Any claim not listed, None included, denies use.
        return claim == HammerClaim.Unclaimed ||
               claim == HammerClaim.Owner ||
               claim == HammerClaim.Borrower;
    }

    private static bool Same(string left, string right)
    {
        return !string.IsNullOrWhiteSpace(left)
               && !string.IsNullOrWhiteSpace(right)
               && string.Equals(left, right, StringComparison.Ordinal);
    }
}
