/*
 * Checks that every game method a patch group needs was found by reflection; one null target logs
 * a warning naming the feature and returns false, while an empty list returns true.
 */
using System.Reflection;
using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    internal static class MjolnirHarmonyGuard
    {
        internal static bool Require(string feature, params MethodBase[] targets)
        {
            for (int index = 0; index < targets.Length; index++)
            {
                if (targets[index] == null)
                {
                    Debug.LogWarning(
                        "Forged in Thunder disabled the " +
                        feature +
                        " patch group because a required game method is unavailable.");
                    return false;
                }
            }

            return true;
        }
    }
}
