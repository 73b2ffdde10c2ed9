namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Eight mutually exclusive cinematic phases.
    /// </summary>
    public enum MjolnirLightPhase
    {
        /// <summary>
        /// Idle is zero, the phase a default field holds.
        /// </summary>
        Idle,
        Equipped,
        Charging,
        Throwing,
        Recalling,
        Flying,
        Slamming,
        StormCalling
    }
}
