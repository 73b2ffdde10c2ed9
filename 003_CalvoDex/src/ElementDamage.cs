namespace CalvoDex;

/// <summary>
/// The HitData damage kind an element deals. Lightning is also what any unlisted kind deals.
/// </summary>
internal enum ElementDamage
{
    Lightning,
    Blunt,
    Fire,
    Poison,
    Frost
}
