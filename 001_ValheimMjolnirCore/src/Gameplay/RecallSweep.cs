using System;

namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct RecallSweepDecision
    {
        public RecallSweepDecision(bool blocked, float travelDistance)
        {
            Blocked = blocked;
            TravelDistance = travelDistance;
        }

        public bool Blocked { get; }
        public float TravelDistance { get; }
    }

    /// <summary>
    /// When recall is set to stop at reinforced obstacles, a reinforced hit cuts
    /// the step short at the hit distance less the skin.
    /// </summary>
    public static class RecallSweepPolicy
    {
        public static RecallSweepDecision Plan(
            float requestedDistance, float hitDistance, bool stopAtReinforced,
            bool reinforced, float skin)
        {
            // A negative request moves nowhere.
            float request = Math.Max(0f, requestedDistance);
            if (!stopAtReinforced || !reinforced)
            {
                return new RecallSweepDecision(blocked: false, request);
            }

            // Skin keeps the hammer off the surface. A hit at 2.0 with skin 0.1 allows 1.9, and a
            // hit inside the skin allows 0. Blocked is reported even when the request was already
            // shorter.
            float allowed = Math.Max(0f, hitDistance - Math.Max(0f, skin));
            return new RecallSweepDecision(blocked: true, Math.Min(request, allowed));
        }
    }
}
