/*
 * Shows a countdown as the status icon text, built from RemainingSeconds. The default of -1, or
 * any negative value, hides the text.
 */
using BepInEx;
using ValheimMjolnir.Configuration;
using HarmonyLib;
using ValheimMjolnir.Compatibility;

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

            // Rounds up and never goes below zero, so 61.2 seconds gives 62, which prints as 62/60
            // = 1 and 62%60 = 2, shown as "1:02".
            int total = UnityEngine.Mathf.Max(0, UnityEngine.Mathf.CeilToInt(RemainingSeconds));
            return string.Format("{0:0}:{1:00}", total / 60, total % 60);
        }
    }
}
