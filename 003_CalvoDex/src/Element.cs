namespace CalvoDex;

/// <summary>
/// Element classes. Each value is its own index in <see cref="ElementRegistry.All"/>, which
/// CalvoDexPlugin checks at load.
/// </summary>
internal enum Element
{
    Lightning = 0,
    Rock = 1,
    Fire = 2,
    Poison = 3,
    Ice = 4
}
