/*
 * Sorts a struck collider into an impact material. From that it derives a damage multiplier, how
 * much speed a striking object keeps, whether damage is possible, and whether ward protection
 * blocks it. Classify looks up the native destructible, building piece, wear component and ship
 * above the collider. It then picks a material from the ship, the wear component's material type,
 * or keywords in the combined lowercase names, in a fixed order. The result is packed into an
 * immutable MjolnirImpactSurface.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Immutable result of one classification; multipliers come from config, speed retention from
    /// fixed per-material constants.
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
        /// Instance ID of the destructible's component, or 0 when the surface has no destructible.
        /// </summary>
        internal int StableId => Component != null ? Component.GetInstanceID() : 0;
    }

    internal static class MjolnirImpactResolver
    {
        internal static MjolnirImpactSurface Classify(
            Collider collider,
            Vector3 point,
            MjolnirConfig config,
            bool checkLocalProtection = true)
        {
            // Resolution order matters. IDestructible-derived Tree/TreeBase/TreeLog can also inherit from
            // WearNTear, so native destructibles win first. WearNTear then supplies construction identity
            // before any material-name inference and before Ward/PrivateArea is consulted.
            var destructible = collider.GetComponentInParent(typeof(IDestructible)) as IDestructible;
            // Piece and WearNTear are searched from the destructible when one exists, so they
            // belong to the same object; otherwise they are searched from the collider.
            var destructibleComponent = destructible as Component;
            var owningPiece = destructibleComponent != null
                ? destructibleComponent.GetComponentInParent<Piece>()
                : collider.GetComponentInParent<Piece>();
            var wearAndTear = destructibleComponent != null
                ? destructibleComponent.GetComponentInParent<WearNTear>()
                : collider.GetComponentInParent<WearNTear>();
            var ship = collider.GetComponentInParent<Ship>();
            string classificationName = BuildClassificationName(collider, destructibleComponent, owningPiece);

            MjolnirImpactMaterial material;
            float multiplier;
            float speedRetention;
            bool structural;
            bool terrain;

            // Ship is checked first, so a ship never reaches the wear-based or name-based
            // branches.
            if (ship != null)
            {
                material = MjolnirImpactMaterial.Ship;
                multiplier = config.ShipMultiplier.Value;
                speedRetention = 0.55f;
                structural = false;
                terrain = true;
            }
            else if (wearAndTear != null)
            {
                // Wear material types not listed here fall to the default branch and count as
                // reinforced stone.
                switch (wearAndTear.m_materialType)
                {
                    case WearNTear.MaterialType.Wood:
                        // Wood pieces are split by name: core-wood keywords keep less speed (0.48)
                        // than plain wood (0.62).
                        if (Contains(classificationName, "corewood", "core_wood", "roundlog", "round_log"))
                        {
                            material = MjolnirImpactMaterial.CoreWood;
                            multiplier = config.CoreWoodMultiplier.Value;
                            speedRetention = 0.48f;
                            structural = true;
                            terrain = false;
                        }
                        else
                        {
                            material = MjolnirImpactMaterial.LightWood;
                            multiplier = config.LightWoodMultiplier.Value;
                            speedRetention = 0.62f;
                            structural = true;
                            terrain = false;
                        }
                        break;
                    case WearNTear.MaterialType.HardWood:
                        material = MjolnirImpactMaterial.HeavyWood;
                        multiplier = config.HeavyWoodMultiplier.Value;
                        speedRetention = 0.38f;
                        structural = true;
                        terrain = false;
                        break;
                    case WearNTear.MaterialType.Stone:
                        material = MjolnirImpactMaterial.Stone;
                        multiplier = config.StoneMultiplier.Value;
                        speedRetention = 0.12f;
                        structural = false;
                        terrain = false;
                        break;
                    case WearNTear.MaterialType.Iron:
                        material = MjolnirImpactMaterial.IronReinforced;
                        multiplier = config.IronReinforcedMultiplier.Value;
                        speedRetention = 0.22f;
                        structural = false;
                        terrain = true;
                        break;
                    case WearNTear.MaterialType.Marble:
                        material = MjolnirImpactMaterial.BlackMarble;
                        multiplier = config.BlackMarbleMultiplier.Value;
                        speedRetention = 0.18f;
                        structural = false;
                        terrain = true;
                        break;
                    // Ancient and any unlisted material fall back to reinforced stone.
                    case WearNTear.MaterialType.Ancient:
                    default:
                        material = MjolnirImpactMaterial.ReinforcedStone;
                        multiplier = config.ReinforcedStoneMultiplier.Value;
                        speedRetention = 0.16f;
                        structural = false;
                        terrain = true;
                        break;
                }
            }
            else if (Contains(classificationName, "blackmarble", "black_marble", "dvergr"))
            {
                material = MjolnirImpactMaterial.BlackMarble;
                multiplier = config.BlackMarbleMultiplier.Value;
                speedRetention = 0.18f;
                structural = false;
                terrain = true;
            }
            else if (Contains(classificationName, "reinforcedstone", "reinforced_stone", "stonewalliron", "stone_wall_iron"))
            {
                material = MjolnirImpactMaterial.ReinforcedStone;
                multiplier = config.ReinforcedStoneMultiplier.Value;
                speedRetention = 0.16f;
                structural = false;
                terrain = true;
            }
            else if (Contains(classificationName, "ironreinforced", "iron_reinforced", "woodiron", "wood_iron"))
            {
                material = MjolnirImpactMaterial.IronReinforced;
                multiplier = config.IronReinforcedMultiplier.Value;
                speedRetention = 0.22f;
                structural = false;
                terrain = true;
            }
            else if (Contains(classificationName, "metal", "iron", "bronze", "copper", "silver"))
            {
                material = MjolnirImpactMaterial.Metal;
                multiplier = config.MetalMultiplier.Value;
                speedRetention = 0.34f;
                structural = false;
                terrain = true;
            }
            else if (Contains(classificationName, "stone", "rock"))
            {
                material = MjolnirImpactMaterial.Stone;
                multiplier = config.StoneMultiplier.Value;
                speedRetention = 0.12f;
                structural = false;
                terrain = false;
            }
            else if (Contains(classificationName, "darkwood", "hardwood", "heavywood", "heavy_wood"))
            {
                material = MjolnirImpactMaterial.HeavyWood;
                multiplier = config.HeavyWoodMultiplier.Value;
                speedRetention = 0.38f;
                structural = true;
                terrain = false;
            }
            else if (Contains(classificationName, "corewood", "core_wood", "roundlog", "round_log"))
            {
                material = MjolnirImpactMaterial.CoreWood;
                multiplier = config.CoreWoodMultiplier.Value;
                speedRetention = 0.48f;
                structural = true;
                terrain = false;
            }
            else if (destructible != null
                     || owningPiece != null
                     || Contains(classificationName, "wood", "door", "fence", "beam", "roof"))
            {
                material = MjolnirImpactMaterial.LightWood;
                multiplier = config.LightWoodMultiplier.Value;
                speedRetention = 0.62f;
                structural = true;
                terrain = false;
            }
            else if (collider.GetComponentInParent<Terrain>() != null
                     || Contains(classificationName, "terrain", "heightmap"))
            {
                material = MjolnirImpactMaterial.Terrain;
                multiplier = 0f;
                speedRetention = 0f;
                structural = false;
                terrain = false;
            }
            else
            {
                // Rock, World/static collision, characters, water surfaces, and other unknown scene
                // colliders remain visual/kinetic only. There is deliberately no generic Default fallback.
                material = MjolnirImpactMaterial.Indestructible;
                multiplier = 0f;
                speedRetention = 0.10f;
                structural = false;
                terrain = true;
            }

            // Damage needs a native destructible as well as the config switch, so a piece found
            // without one keeps canDamage false.
            bool canDamage = destructible != null && config.DamageStructures.Value;
            // Only building pieces go through protection; a destructible with no Piece above it is
            // never marked Protected.
            if (owningPiece != null)
            {
                // With checkLocalProtection true, a ward denying access at the exact impact point
                // (zero radius) protects the piece; false skips the ward query. A protected piece
                // keeps its material's speedRetention.
                bool allowedToAffectPiece = config.DamageStructures.Value
                    && (!checkLocalProtection || PrivateArea.CheckAccess(point, 0f, false, true));
                if (!allowedToAffectPiece)
                {
                    material = MjolnirImpactMaterial.Protected;
                    multiplier = 0f;
                    canDamage = false;
                    structural = false;
                    terrain = true;
                }
            }

            // By parameter order, structural is stored as Penetrable and terrain as Reinforced.
            return new MjolnirImpactSurface(
                material,
                destructible,
                destructibleComponent,
                multiplier,
                speedRetention,
                canDamage,
                structural,
                terrain);
        }

        /// <summary>
        /// Joins the collider, destructible and piece names with spaces and lowercases them;
        /// missing parts become empty, so a collider Beam with only a piece wood_wall yields "beam
        /// wood_wall".
        /// </summary>
        private static string BuildClassificationName(
            Collider collider,
            Component component,
            Piece piece)
        {
            string colliderName = collider.name ?? string.Empty;
            string componentName = component != null ? component.name : string.Empty;
            string pieceName = piece != null ? piece.name : string.Empty;
            return (colliderName + " " + componentName + " " + pieceName).ToLowerInvariant();
        }

        /// <summary>
        /// Ordinal substring test: true if any candidate occurs anywhere in value. The candidates
        /// are lowercase to match the lowercased name, and an empty list returns false.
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
