/*
 * The local effect budget, cheapest first; effects compare presets by order.
 */
namespace ValheimMjolnir.Configuration
{
    public enum PerformancePreset
    {
        Low,
        Medium,
        High,
        Cinematic
    }
}
