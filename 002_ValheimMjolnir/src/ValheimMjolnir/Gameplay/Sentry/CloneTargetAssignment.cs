/*
 * Immutable pair of optional characters, a primary and a secondary target, passed by value.
 */
namespace ValheimMjolnir.Gameplay.Sentry;

internal readonly struct CloneTargetAssignment
{
    internal readonly Character? Primary;
    internal readonly Character? Secondary;

    internal CloneTargetAssignment(Character? primary, Character? secondary)
    {
        Primary = primary;
        Secondary = secondary;
    }
}
