/*
 * Lowers terrain under hammer impacts using the game's terrain operation component. TryCarveGrind
 * walks a straight horizontal line from start and puts one crater at ground height for each plan
 * step, using that step's depth. TryCreate builds an inactive TerrainOp object that lowers the
 * ground, applies it to every touching heightmap's compiler, and destroys it in finally.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Terrain feedback shared by impact consequences and the Stormguard landing
/// crater. Each crater is a temporary terrain operation applied to every
/// heightmap it touches and then destroyed.
/// </summary>
internal static class MjolnirTerrainCrater
{
    internal const string OperationName = "Jalledex_Mjolnir_ImpactCrater";

    internal static int TryCarveGrind(UnityEngine.Vector3 start, UnityEngine.Vector3 direction, GrindTrailPlan plan)
    {
        // The global terrain-op switch turns off both carving paths.
        if (!plan.ShouldCarve || TerrainOp.m_forceDisableTerrainOps) {
            return 0;
        }

        UnityEngine.Vector3 dir = direction;
        // Only the horizontal heading counts, so a straight-down direction has no heading and
        // carves nothing.
        dir.y = 0f;
        if (dir.sqrMagnitude <= 0.0001f) {
            return 0;
        }

        dir.Normalize();

        int carved = 0;
        for (int i = 0; i < plan.Steps; i++) {
            float depth = plan.DepthAt(i);
            if (depth <= 0.001f) {
                continue;
            }

            // Points are Spacing apart; for example, spacing 1.5 gives 0, 1.5, 3 and so on along
            // the heading.
            UnityEngine.Vector3 point = start + dir * (plan.Spacing * i);
            if (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGroundHeight(point, out float height)) {
                // Snaps each point to the ground. When the height is unknown, the first point
                // keeps start's height and later points are skipped.
                point.y = height;
            }
            else if (i > 0) {
                continue;
            }

            // The count includes only points actually carved, not every step.
            if (TryCreate(point, new CraterProfile(true, 1f, plan.Radius, depth))) {
                carved++;
            }
        }

        return carved;
    }

    internal static bool TryCreate(UnityEngine.Vector3 point, CraterProfile crater)
    {
        // Refuses inside areas that deny access, without flashing, so warded ground keeps its
        // shape.
        if (!crater.ShouldCreate
            || TerrainOp.m_forceDisableTerrainOps
            || !PrivateArea.CheckAccess(point, crater.Radius, flash: false, wardCheck: true)) {
            return false;
        }

        List<Heightmap> touching = new();
        Heightmap.FindHeightmap(point, crater.Radius, touching);
        if (touching.Count == 0) {
            return false;
        }

        GameObject? operationObject = null;
        try {
            operationObject = new GameObject(MjolnirTerrainCrater.OperationName);
            // Kept inactive so the component's own lifecycle methods do not run; it only carries
            // settings for ApplyOperation.
            operationObject.SetActive(false);
            operationObject.transform.position = point;
            TerrainOp op = operationObject.AddComponent<TerrainOp>();
            op.m_settings.m_levelOffset = 0f;
            op.m_settings.m_level = false;
            op.m_settings.m_raise = true;
            op.m_settings.m_raiseRadius = crater.Radius;
            // A negative delta lowers the ground; for example, depth 0.7 becomes -0.7.
            op.m_settings.m_raiseDelta = -crater.Depth;
            op.m_settings.m_raisePower = 1.8f;
            op.m_settings.m_smooth = false;
            op.m_settings.m_square = false;
            op.m_settings.m_paintCleared = true;
            op.m_settings.m_paintHeightCheck = false;
            op.m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
            // Dirt is painted slightly inside the dent: radius 4.5 paints out to 4.14.
            op.m_settings.m_paintRadius = crater.Radius * 0.92f;

            bool carved = false;
            foreach (Heightmap heightmap in touching) {
                if (heightmap == null) {
                    continue;
                }

                TerrainComp compiler = heightmap.GetAndCreateTerrainCompiler();
                if (compiler != null) {
                    // Raise-only: the crater lowers the ground, never levels it.
                    compiler.ApplyOperation(op);
                    carved = true;
                }
            }

            return carved;
        }
        catch (Exception ex) {
            Debug.LogWarning("[ValheimMjolnir] Could not apply impact crater: " + ex.Message);
            return false;
        }
        finally {
            if (operationObject != null) {
                // Destroyed on every path, failures included, so no operation objects are left in
                // the scene.
                UnityEngine.Object.Destroy(operationObject);
            }
        }
    }
}
