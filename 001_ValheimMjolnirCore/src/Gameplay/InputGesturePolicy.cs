/*
 * Classifies a press by how long it has been held against a threshold. While held, it is Pending
 * until it reaches the threshold; on release, it is a Tap or a Hold. A threshold of zero or below
 * makes every press a Hold.
 */
namespace ValheimMjolnir.Core.Gameplay;

public static class InputGesturePolicy
{
    public static InputGesture ClassifyHeld(
        float heldSeconds,
        float holdThresholdSeconds)
    {
        if (holdThresholdSeconds <= 0)
            return InputGesture.Hold;
        return heldSeconds >= holdThresholdSeconds
            ? InputGesture.Hold : InputGesture.Pending;
    }

    public static InputGesture ClassifyReleased(
        float heldSeconds,
        float holdThresholdSeconds)
    {
        if (holdThresholdSeconds <= 0)
            return InputGesture.Hold;
        return heldSeconds >= holdThresholdSeconds
            ? InputGesture.Hold : InputGesture.Tap;
    }

    /// <summary>
    /// Fraction of the current hold measured against its threshold: 0 when
    /// nothing is held yet, 1 once the hold completes.
    /// </summary>
    public static float HoldProgress(float heldSeconds, float holdThresholdSeconds)
    {
        // With a threshold of zero or below, progress is complete at once, which matches the Hold
        // result from both classifiers.
        if (holdThresholdSeconds <= 0f) return 1f;
        if (heldSeconds <= 0f) return 0f;
        // Example: 0.3 seconds held against a 0.5-second threshold gives 0.6.
        float progress = heldSeconds / holdThresholdSeconds;
        return progress >= 1f ? 1f : progress;
    }
}
