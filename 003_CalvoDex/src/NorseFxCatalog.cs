namespace CalvoDex.NorseFx;

/// <summary>
/// The effects selected from norsefx.bundle, by asset name: one strike/landing VFX per element
/// and the landing impact sound.
/// </summary>
internal static class NorseFxCatalog
{
    internal const string ImpactSound = "NorseFx_ImpactSound";

    private static readonly string[] ElementVfx =
    {
        "NorseFx_Lightning", "NorseFx_Rock", "NorseFx_Fire", "NorseFx_Poison", "NorseFx_Ice"
    };

    internal static int Count => ElementVfx.Length + 1;

    internal static string VfxFor(Element element)
    {
        return ElementVfx[(int)element];
    }
}
