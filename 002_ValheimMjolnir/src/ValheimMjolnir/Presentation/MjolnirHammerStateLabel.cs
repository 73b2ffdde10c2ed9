/*
 * An immutable record of whether a hammer is present, holding the hammer and ability tokens
 * exactly as passed.
 */
namespace ValheimMjolnir.Presentation
{
    internal readonly struct MjolnirHammerStateLabel
    {
        internal MjolnirHammerStateLabel(bool hasHammer, string hammerToken, string abilityToken)
        {
            HasHammer = hasHammer;
            HammerToken = hammerToken;
            AbilityToken = abilityToken;
        }

        internal bool HasHammer { get; }
        internal string HammerToken { get; }
        internal string AbilityToken { get; }
    }
}
