namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The beats of an aerial finisher, in the order they are played.
    /// </summary>
    public enum AerialFinisherBeat
    {
        /// <summary>
        /// Play order follows declaration order, so reordering members reorders the finisher.
        /// </summary>
        Launch,
        PassUnder,
        SideStrike,
        Reverse,
        OverheadFake,
        LowStrike,
        Orbit,
        GroundCommit,
        Smash
    }
}
