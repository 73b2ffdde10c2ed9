/*
 * A status effect whose icon text is a minutes:seconds countdown taken from RemainingSeconds, or
 * empty while that value is negative.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirEmpoweredStatusEffect : StatusEffect
    {
        internal float RemainingSeconds { get; set; } = -1f;

        public override string GetIconText()
        {
            if (RemainingSeconds < 0f)
            {
                return string.Empty;
            }

            // Rounding up keeps a partial second visible: 61.2 seconds becomes 62 and shows as
            // 1:02.
            int total = Mathf.Max(0, Mathf.CeilToInt(RemainingSeconds));
            int minutes = total / 60;
            int seconds = total % 60;
            return string.Format("{0:0}:{1:00}", minutes, seconds);
        }
    }
}
