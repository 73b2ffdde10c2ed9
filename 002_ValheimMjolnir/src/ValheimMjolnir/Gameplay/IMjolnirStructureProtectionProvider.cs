using UnityEngine;

namespace ValheimMjolnir.Gameplay
{
    // Public integration point for other mods. A provider returns false if that mod owns
    // the target and wants Mjolnir to cancel its structural impact.
    public interface IMjolnirStructureProtectionProvider
    {
        bool CanDamage(Player player, Component target, Vector3 point);
    }
}
