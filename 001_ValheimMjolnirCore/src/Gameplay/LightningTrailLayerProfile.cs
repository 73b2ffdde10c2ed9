/*
 * Holds one trail layer's width, brightness, lifetime and flicker as read-only values set only
 * through its internal constructor.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Geometry and lifetime of one trail layer.</summary>
    public readonly struct LightningTrailLayerProfile
    {
        internal LightningTrailLayerProfile(float width, float brightness, float lifetime, float flicker)
        { Width = width; Brightness = brightness; Lifetime = lifetime; Flicker = flicker; }
        public float Width { get; }
        public float Brightness { get; }
        public float Lifetime { get; }
        public float Flicker { get; }
    }
}
