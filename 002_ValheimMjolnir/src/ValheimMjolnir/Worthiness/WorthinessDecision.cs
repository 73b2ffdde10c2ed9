/*
 * A provider's answer. Abstain leaves the decision to the other providers.
 */
namespace ValheimMjolnir.Worthiness;

public enum WorthinessDecision
{
    Abstain,
    Allow,
    Deny
}
