// Stand-in for the game's classes (assembly_valheim), written from the add-on's calls; not the game's code.
using UnityEngine;

/// <summary>A plant that can be picked (berries, flax...).</summary>
public partial class Pickable : MonoBehaviour
{
}

/// <summary>A trader standing in the world.</summary>
public partial class Trader : MonoBehaviour
{
}

/// <summary>A small bird flying about.</summary>
public partial class RandomFlyingBird : MonoBehaviour
{
}

/// <summary>The mist-clearing field of a wisp light.</summary>
public partial class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay;
}
