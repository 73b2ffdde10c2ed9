/*
 * Gesture classification, with Pending as the zero default before Tap or Hold.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum InputGesture
    {
        Pending,
        Tap,
        Hold
    }
}
