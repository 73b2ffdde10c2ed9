/*
 * A slam's fear: every creature in reach that the core FearResponsePolicy lets flee gets its own
 * flee timer set through MjolnirNativeAiAccess. No damage, stagger or knockback; bosses, tamed
 * creatures and players are never frightened.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay;

internal static class MjolnirFearWave
{
    /// <summary>
    /// worthiness01 is the wielder's level over 100; power01 scales the reach with the slam.
    /// </summary>
    internal static void Apply(Vector3 center, float worthiness01, float power01, MjolnirConfig config)
    {
        if (!config.FearEnabled.Value) return;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || !character || character.IsDead()) continue;
            FearResponse response = FearResponsePolicy.Evaluate(Classify(character),
                Vector3.Distance(center, character.transform.position), config.FearRadius.Value,
                worthiness01, power01);
            if (response.ShouldFlee)
                MjolnirNativeAiAccess.Frighten(character.GetBaseAI(), response.DurationSeconds);
        }
    }

    private static FearSubject Classify(Character character) =>
        character.IsPlayer() ? FearSubject.Player
        : character.IsTamed() ? FearSubject.Tamed
        : character.IsBoss() ? FearSubject.Boss
        : FearSubject.Nearby;
}
