using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Deterministic temporal selection without knowledge of time sources or visuals.</summary>
    public static class LightningCastSchedule
    {
        /// <summary>Counts plan entries whose authoritative delays are now due.</summary>
        public static int CountDue(LightningCastPlan plan, float elapsedSeconds, int alreadyExecuted)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            float elapsed = float.IsNaN(elapsedSeconds) || float.IsInfinity(elapsedSeconds) ? 0f : Math.Max(0f, elapsedSeconds);
            int index = Math.Min(plan.Strikes.Count, Math.Max(0, alreadyExecuted));
            int due = 0;
            while (index + due < plan.Strikes.Count && plan.Strikes[index + due].DelaySeconds <= elapsed) due++;
            return due;
        }
    }
}
