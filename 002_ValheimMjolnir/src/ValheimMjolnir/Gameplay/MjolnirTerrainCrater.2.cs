/*
 * Lowers terrain into craters with the game's TerrainOp, either one at a time or as a trail of
 * craters, and patches TerrainOp.Settings serialization for them. TryCarveGrind walks points along
 * a flattened direction, snaps each to ground height and calls TryCreate. TryCreate builds a
 * temporary, inactive host carrying a TerrainOp and applies it to every heightmap within the
 * radius. The host is named OperationName. The Harmony prefixes recognise that name when
 * serializing and its hash when deserializing, and write or read their own versioned layout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay
{
    internal static class MjolnirTerrainCrater
    {
        /// <summary>
        /// Serves both as the temporary host's name and, through its stable hash, as the tag on
        /// serialized crater settings. Stored data tagged with the hash of a different name would
        /// not be recognised as a crater.
        /// </summary>
        internal const string OperationName = "Jalledex_Mjolnir_ImpactCrater";

        /// <summary>
        /// Presses a line into the ground from <paramref name="start"/> along
        /// <paramref name="direction"/>, using Valheim's own TerrainOp.
        /// </summary>
        internal static int TryCarveGrind(
            Vector3 start,
            Vector3 direction,
            GrindTrailPlan plan)
        {
            // Carves nothing when the plan declines or terrain ops are disabled globally;
            // otherwise it returns the number of craters applied.
            if (!plan.ShouldCarve || TerrainOp.m_forceDisableTerrainOps)
            {
                return 0;
            }

            // Only the horizontal part of the direction counts; a direction with squared length of
            // at most 0.0001 in the XZ plane carves nothing.
            Vector3 flat = direction;
            flat.y = 0f;
            if (flat.sqrMagnitude <= 0.0001f)
            {
                return 0;
            }

            flat.Normalize();
            int carved = 0;
            for (int step = 0; step < plan.Steps; step++)
            {
                float depth = plan.DepthAt(step);
                // Steps with negligible depth are skipped, but they still take up their place in
                // the spacing.
                if (depth <= 0.001f)
                {
                    continue;
                }

                // Example: spacing 1.5 at step 4 puts the point 6 m from the start.
                Vector3 point = start + flat * (plan.Spacing * step);
                // Without a ground height, the first step still carves at the start's own height,
                // while later steps are skipped.
                if (ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(point, out float ground))
                {
                    point.y = ground;
                }
                else if (step > 0)
                {
                    continue;
                }

                CraterProfile crater = new CraterProfile(true, 1f, plan.Radius, depth);
                if (TryCreate(point, crater))
                {
                    carved++;
                }
            }

            return carved;
        }

        internal static bool TryCreate(Vector3 point, CraterProfile crater)
        {
            // Refused when the profile declines, when terrain ops are disabled, or when
            // PrivateArea.CheckAccess denies the area.
            if (!crater.ShouldCreate ||
                TerrainOp.m_forceDisableTerrainOps ||
                !PrivateArea.CheckAccess(point, crater.Radius, false, true))
            {
                return false;
            }

            List<Heightmap> maps = new List<Heightmap>();
            Heightmap.FindHeightmap(point, crater.Radius, maps);
            // With no heightmap within the radius there is nothing to modify.
            if (maps.Count == 0)
            {
                return false;
            }

            GameObject host = null;
            try
            {
                host = new GameObject(OperationName);
                // The host is deactivated before the component is added, so Unity does not run the
                // TerrainOp's Awake. The host only carries the settings for ApplyOperation and is
                // destroyed in finally.
                host.SetActive(false);
                host.transform.position = point;
                TerrainOp terrainOp = host.AddComponent<TerrainOp>();
                // A raise with a negative delta digs down by Depth, and the painted radius is 92%
                // of the crater radius. Example: radius 4.5 and depth 0.7 give raiseDelta -0.7 and
                // paintRadius 4.14.
                terrainOp.m_settings = new TerrainOp.Settings
                {
                    m_levelOffset = 0f,
                    m_level = false,
                    m_raise = true,
                    m_raiseRadius = crater.Radius,
                    m_raiseDelta = -crater.Depth,
                    m_raisePower = 1.8f,
                    m_smooth = false,
                    m_square = false,
                    m_paintCleared = true,
                    m_paintHeightCheck = false,
                    m_paintType = TerrainModifier.PaintType.Dirt,
                    m_paintRadius = crater.Radius * 0.92f
                };

                bool changed = false;
                foreach (Heightmap heightmap in maps)
                {
                    if (heightmap == null)
                    {
                        continue;
                    }

                    TerrainComp compiler = heightmap.GetAndCreateTerrainCompiler();
                    if (compiler != null)
                    {
                        compiler.ApplyOperation(terrainOp);
                        // changed reports that some terrain compiler received the operation, not
                        // that any height actually moved.
                        changed = true;
                    }
                }

                return changed;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[ValheimMjolnir] Could not apply impact crater: " + error.Message);
                return false;
            }
            finally
            {
                if (host != null)
                {
                    // Runs on every exit path, including exceptions and early returns from the try
                    // block.
                    UnityEngine.Object.Destroy(host);
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class MjolnirTerrainCraterSettingsPatch
    {
        /// <summary>
        /// Written right after the hash; a reader that finds a different value rejects the data.
        /// </summary>
        private const int WireVersion = 1;
        /// <summary>
        /// A stable hash keeps the tag the same on every machine and on every run.
        /// </summary>
        private static readonly int OperationHash = StringExtensionMethods.GetStableHashCode(
            MjolnirTerrainCrater.OperationName);

        // Crater operations are written in their own versioned format, tagged with the
        // operation's hash; vanilla terrain operations pass through untouched.
        [HarmonyPatch(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Serialize),
            typeof(ZPackage), typeof(GameObject))]
        [HarmonyPrefix]
        private static bool SerializeCrater(TerrainOp.Settings __instance,
            ZPackage pkg, GameObject prefab)
        {
            // Only settings serialized with a prefab named OperationName take the crater path;
            // returning true lets the vanilla Serialize run.
            if (prefab == null ||
                !string.Equals(Utils.GetPrefabName(prefab.name),
                    MjolnirTerrainCrater.OperationName, StringComparison.Ordinal))
            {
                return true;
            }

            // The order of these writes must match the reads in DeserializeCrater exactly: hash,
            // version, then the raise and paint fields.
            pkg.Write(OperationHash);
            pkg.Write(WireVersion);
            pkg.Write(__instance.m_raiseRadius);
            pkg.Write(__instance.m_raiseDelta);
            pkg.Write(__instance.m_raisePower);
            pkg.Write(__instance.m_paintCleared);
            pkg.Write(__instance.m_paintHeightCheck);
            pkg.Write((int)__instance.m_paintType);
            pkg.Write(__instance.m_paintRadius);
            pkg.Write(__instance.m_paintStrength);
            pkg.Write(__instance.m_paintExp);
            pkg.Write(__instance.m_halfOffset);
            // Returning false skips the vanilla serializer, so only this layout is written.
            return false;
        }

        [HarmonyPatch(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.Deserialize),
            typeof(ZPackage))]
        [HarmonyPrefix]
        private static bool DeserializeCrater(ZPackage pkg,
            ref TerrainOp.Settings __result)
        {
            // Peeks at the first int; if it is not the crater hash, the position is restored so
            // the vanilla reader sees the package unchanged.
            int start = pkg.GetPos();
            if (pkg.ReadInt() != OperationHash)
            {
                pkg.SetPos(start);
                return true;
            }

            int version = pkg.ReadInt();
            // An unknown version returns null settings and skips the vanilla reader, without
            // reading the remaining fields.
            if (version != WireVersion)
            {
                Debug.LogError($"[ValheimMjolnir] Unsupported impact-crater wire version {version}.");
                __result = null;
                return false;
            }

            // Flags that are not in the layout are set to fixed values matching TryCreate's, and
            // the reads follow the write order in SerializeCrater.
            __result = new TerrainOp.Settings
            {
                m_levelOffset = 0f,
                m_level = false,
                m_square = false,
                m_raise = true,
                m_raiseRadius = pkg.ReadSingle(),
                m_raiseDelta = pkg.ReadSingle(),
                m_raisePower = pkg.ReadSingle(),
                m_smooth = false,
                m_paintCleared = pkg.ReadBool(),
                m_paintHeightCheck = pkg.ReadBool(),
                m_paintType = (TerrainModifier.PaintType)pkg.ReadInt(),
                m_paintRadius = pkg.ReadSingle(),
                m_paintStrength = pkg.ReadSingle(),
                m_paintExp = pkg.ReadSingle(),
                m_halfOffset = pkg.ReadBool(),
                m_rotation = false,
                m_sides = false,
            };
            return false;
        }
    }
}
