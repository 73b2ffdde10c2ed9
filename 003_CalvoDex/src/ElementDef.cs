using UnityEngine;

namespace CalvoDex;

/// <summary>
/// One element class: its display name, the SelectedElement config value naming it, its tint,
/// the damage it deals and its stagger multiplier.
/// </summary>
internal sealed class ElementDef
{
    internal ElementDef(Element id, string name, string configName, Color tint,
        ElementDamage damage, float staggerMultiplier, bool implemented = true)
    {
        Id = id;
        Name = name;
        ConfigName = configName;
        Tint = tint;
        Damage = damage;
        StaggerMultiplier = staggerMultiplier;
        Implemented = implemented;
    }

    internal Element Id { get; }
    internal string Name { get; }
    internal string ConfigName { get; }
    internal Color Tint { get; }
    internal ElementDamage Damage { get; }
    internal float StaggerMultiplier { get; }
    internal bool Implemented { get; }
}
