/*
 * Three roll kinds; Rolled is the zero default, before two guaranteed kinds.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum FinisherRollKind
    {
        Rolled,
        GuaranteedLowHealth,
        GuaranteedPity
    }
}
