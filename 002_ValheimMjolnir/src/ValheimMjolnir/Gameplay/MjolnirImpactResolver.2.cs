/*
 * Classifies what Mjolnir hit into an impact material, with a damage multiplier, a speed-retention
 * fraction, and penetration and reinforcement flags. Classify resolves a destructible, building
 * piece, WearNTear and Ship from the collider's parents. It then picks a material in a fixed
 * order: ship; then the WearNTear material type; then substrings of a lowercase name built from
 * the collider, destructible and piece names; then terrain; then an indestructible fallback. A
 * final pass marks pieces Protected when structure damage is off or a ward denies access at the
 * hit point.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// The immutable result of one classification. Damage multipliers come from config, while
    /// retention values are constants in the resolver.
    /// </summary>
    internal readonly struct MjolnirImpactSurface
    {
        internal MjolnirImpactSurface(
            MjolnirImpactMaterial material,
            IDestructible destructible,
            Component component,
            float damageMultiplier,
            float speedRetention,
            bool canDamage,
            bool penetrable,
            bool reinforced)
        {
            Material = material;
            Destructible = destructible;
            Component = component;
            DamageMultiplier = damageMultiplier;
            SpeedRetention = speedRetention;
            CanDamage = canDamage;
            Penetrable = penetrable;
            Reinforced = reinforced;
        }

        internal MjolnirImpactMaterial Material { get; }
        internal IDestructible Destructible { get; }
        internal Component Component { get; }
        internal float DamageMultiplier { get; }
        internal float SpeedRetention { get; }
        internal bool CanDamage { get; }
        internal bool Penetrable { get; }
        internal bool Reinforced { get; }
        /// <summary>
        /// The instance ID of the destructible's component, or 0 when nothing destructible was
        /// found, so every non-destructible hit shares the ID 0.
        /// </summary>
        internal int StableId => Component != null ? Component.GetInstanceID() : 0;
    }

    internal static class MjolnirImpactResolver
    {
        internal static MjolnirImpactSurface Classify(Collider collider, Vector3 point, MjolnirConfig config, bool checkLocalProtection = true)
        {
            // When a destructible exists, Piece and WearNTear are searched from its own object, so
            // they belong to the thing that would take damage. Otherwise the search starts from
            // the collider.
            var destructible = collider.GetComponentInParent(typeof(IDestructible)) as IDestructible;
            var destructibleComponent = destructible as Component;
            Piece piece = destructibleComponent != null
                ? destructibleComponent.GetComponentInParent<Piece>()
                : collider.GetComponentInParent<Piece>();
            WearNTear wear = destructibleComponent != null
                ? destructibleComponent.GetComponentInParent<WearNTear>()
                : collider.GetComponentInParent<WearNTear>();
            Ship ship = collider.GetComponentInParent<Ship>();
            string name = BuildClassificationName(collider, destructibleComponent, piece);

            MjolnirImpactMaterial material;
            float multiplier;
            float retention;
            bool penetrable;
            bool reinforced;

            // A ship wins over every other rule, even when a WearNTear is also present.
            if (ship != null)
            {
                material = MjolnirImpactMaterial.Ship;
                multiplier = config.ShipMultiplier.Value;
                retention = 0.55f;
                penetrable = false;
                reinforced = true;
            }
            else if (wear != null)
            {
                switch (wear.m_materialType)
                {
                    case WearNTear.MaterialType.Wood:
                        // WearNTear only reports Wood here, so core wood is told apart from light
                        // wood by name.
                        if (Contains(name, "corewood", "core_wood", "roundlog", "round_log"))
                        {
                            material = MjolnirImpactMaterial.CoreWood;
                            multiplier = config.CoreWoodMultiplier.Value;
                            retention = 0.48f;
                            penetrable = true;
                            reinforced = false;
                        }
                        else
                        {
                            material = MjolnirImpactMaterial.LightWood;
                            multiplier = config.LightWoodMultiplier.Value;
                            retention = 0.62f;
                            penetrable = true;
                            reinforced = false;
                        }
                        break;
                    case WearNTear.MaterialType.HardWood:
                        material = MjolnirImpactMaterial.HeavyWood;
                        multiplier = config.HeavyWoodMultiplier.Value;
                        retention = 0.38f;
                        penetrable = true;
                        reinforced = false;
                        break;
                    case WearNTear.MaterialType.Stone:
                        material = MjolnirImpactMaterial.Stone;
                        multiplier = config.StoneMultiplier.Value;
                        retention = 0.12f;
                        penetrable = false;
                        reinforced = false;
                        break;
                    case WearNTear.MaterialType.Iron:
                        material = MjolnirImpactMaterial.IronReinforced;
                        multiplier = config.IronReinforcedMultiplier.Value;
                        retention = 0.22f;
                        penetrable = false;
                        reinforced = true;
                        break;
                    case WearNTear.MaterialType.Marble:
                        material = MjolnirImpactMaterial.BlackMarble;
                        multiplier = config.BlackMarbleMultiplier.Value;
                        retention = 0.18f;
                        penetrable = false;
                        reinforced = true;
                        break;
                    // Ancient and any unlisted material type are both treated as reinforced stone.
                    case WearNTear.MaterialType.Ancient:
                    default:
                        material = MjolnirImpactMaterial.ReinforcedStone;
                        multiplier = config.ReinforcedStoneMultiplier.Value;
                        retention = 0.16f;
                        penetrable = false;
                        reinforced = true;
                        break;
                }
            }
            else if (Contains(name, "blackmarble", "black_marble", "dvergr"))
            {
                material = MjolnirImpactMaterial.BlackMarble;
                multiplier = config.BlackMarbleMultiplier.Value;
                retention = 0.18f;
                penetrable = false;
                reinforced = true;
            }
            else if (Contains(name, "reinforcedstone", "reinforced_stone", "stonewalliron", "stone_wall_iron"))
            {
                material = MjolnirImpactMaterial.ReinforcedStone;
                multiplier = config.ReinforcedStoneMultiplier.Value;
                retention = 0.16f;
                penetrable = false;
                reinforced = true;
            }
            else if (Contains(name, "ironreinforced", "iron_reinforced", "woodiron", "wood_iron"))
            {
                material = MjolnirImpactMaterial.IronReinforced;
                multiplier = config.IronReinforcedMultiplier.Value;
                retention = 0.22f;
                penetrable = false;
                reinforced = true;
            }
            else if (Contains(name, "metal", "iron", "bronze", "copper", "silver"))
            {
                material = MjolnirImpactMaterial.Metal;
                multiplier = config.MetalMultiplier.Value;
                retention = 0.34f;
                penetrable = false;
                reinforced = true;
            }
            else if (Contains(name, "stone", "rock"))
            {
                material = MjolnirImpactMaterial.Stone;
                multiplier = config.StoneMultiplier.Value;
                retention = 0.12f;
                penetrable = false;
                reinforced = false;
            }
            else if (Contains(name, "darkwood", "hardwood", "heavywood", "heavy_wood"))
            {
                material = MjolnirImpactMaterial.HeavyWood;
                multiplier = config.HeavyWoodMultiplier.Value;
                retention = 0.38f;
                penetrable = true;
                reinforced = false;
            }
            else if (Contains(name, "corewood", "core_wood", "roundlog", "round_log"))
            {
                material = MjolnirImpactMaterial.CoreWood;
                multiplier = config.CoreWoodMultiplier.Value;
                retention = 0.48f;
                penetrable = true;
                reinforced = false;
            }
            else if (destructible != null || piece != null || Contains(name, "wood", "door", "fence", "beam", "roof"))
            {
                material = MjolnirImpactMaterial.LightWood;
                multiplier = config.LightWoodMultiplier.Value;
                retention = 0.62f;
                penetrable = true;
                reinforced = false;
            }
            else if (collider.GetComponentInParent<Terrain>() != null || Contains(name, "terrain", "heightmap"))
            {
                material = MjolnirImpactMaterial.Terrain;
                multiplier = 0f;
                retention = 0f;
                penetrable = false;
                reinforced = false;
            }
            else
            {
                // Anything else keeps only 10% of the hammer's speed and takes no damage.
                material = MjolnirImpactMaterial.Indestructible;
                multiplier = 0f;
                retention = 0.1f;
                penetrable = false;
                reinforced = true;
            }

            // CanDamage needs both a destructible and the DamageStructures setting; a material
            // multiplier alone does not enable damage.
            bool structureDamageEnabled = destructible != null && config.DamageStructures.Value;
            if (piece != null)
            {
                // Pieces become Protected when structure damage is disabled, or when
                // checkLocalProtection is set and PrivateArea.CheckAccess fails at the hit point.
                // Retention is kept from the material chosen above, and destructibles that are not
                // pieces skip this step.
                if (!config.DamageStructures.Value || (checkLocalProtection && !PrivateArea.CheckAccess(point, 0f, false, true)))
                {
                    material = MjolnirImpactMaterial.Protected;
                    multiplier = 0f;
                    structureDamageEnabled = false;
                    penetrable = false;
                    reinforced = true;
                }
            }

            return new MjolnirImpactSurface(
                material,
                destructible,
                destructibleComponent,
                multiplier,
                retention,
                structureDamageEnabled,
                penetrable,
                reinforced);
        }

        /// <summary>
        /// Example: collider "Beam", no destructible and piece "wood_beam" give "beam  wood_beam".
        /// The double space comes from the empty component name and does not affect the substring
        /// checks.
        /// </summary>
        private static string BuildClassificationName(Collider collider, Component component, Piece piece)
        {
            string colliderName = collider.name ?? string.Empty;
            string componentName = component != null ? component.name : string.Empty;
            string pieceName = piece != null ? piece.name : string.Empty;
            return (colliderName + " " + componentName + " " + pieceName).ToLowerInvariant();
        }

        /// <summary>
        /// Uses an ordinal search, so matches are case-insensitive only because the name is
        /// lowercased and every candidate is written in lowercase.
        /// </summary>
        private static bool Contains(string value, params string[] candidates)
        {
            for (int index = 0; index < candidates.Length; index++)
            {
                if (value.IndexOf(candidates[index], System.StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
