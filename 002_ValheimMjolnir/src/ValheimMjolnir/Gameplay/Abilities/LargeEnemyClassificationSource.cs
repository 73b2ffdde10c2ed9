/*
 * Which measurement or rule marked a target as large; None when none did.
 */
namespace ValheimMjolnir.Gameplay.Abilities
{
    internal enum LargeEnemyClassificationSource
    {
        None,
        BossClassification,
        BodyCapsule,
        ColliderBounds,
        RendererBounds,
        CharacterScale,
        Mass,
        MaxHealthFallback
    }
}
