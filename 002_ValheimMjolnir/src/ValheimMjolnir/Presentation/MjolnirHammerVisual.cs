/*
 * Rebuilds the hammer's displayed mesh under a parent transform from an item prefab, and copies a
 * prefab's attach children onto a dropped item. Both methods first detach any hammer effect anchor
 * to world space so that destroying old children does not take it with them. They then copy the
 * new geometry and reattach the preserved anchor through MjolnirEffects.AddHammerEffectAnchor.
 * Attach also strips network views and turns off physics on the copy, so it moves only with its
 * parent.
 */
using BepInEx;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using HarmonyLib;
using ValheimMjolnir.Compatibility;
using System;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Presentation
{
    internal static class MjolnirHammerVisual
    {
        internal static void Attach(GameObject itemPrefab, Transform parent)
        {
            Transform oldAnchor = MjolnirEffects.FindHammerEffectAnchor(parent.gameObject);
            // Keeps the anchor's world pose while it sits at the scene root.
            oldAnchor?.SetParent(null, true);
            Transform old = parent.Find("visual");
            if (old != null)
            {
                // Immediate destruction removes the old "visual" child at once, so later lookups
                // in this call cannot find it.
                Object.DestroyImmediate(old.gameObject);
            }
            // Prefers the "attach" child, then "attach_skin", then the first renderer anywhere in
            // the prefab.
            Transform source = itemPrefab.transform.Find("attach") ??
                itemPrefab.transform.Find("attach_skin");
            GameObject instance = null;
            if (source != null)
            {
                // worldPositionStays false keeps the source's local transform values under the new
                // parent.
                instance = Object.Instantiate(source.gameObject, parent, worldPositionStays:false);
            }
            else
            {
                Renderer renderer = itemPrefab.GetComponentInChildren<Renderer>();
                if (renderer != null)
                {
                    instance = Object.Instantiate(renderer.gameObject, parent, worldPositionStays:false);
                }
            }
            // With nothing to copy, the old visual is already gone, and only the detached anchor
            // is put back on the parent.
            if (instance == null)
            {
                if (oldAnchor != null)
                {
                    MjolnirEffects.AddHammerEffectAnchor(parent.gameObject, oldAnchor);
                }
                return;
            }
            // Resets to the parent's origin, then applies the prefab's equipoffset pose when one
            // exists.
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            Transform offset = itemPrefab.transform.Find("equipoffset");
            if (offset != null)
            {
                instance.transform.localPosition = offset.localPosition;
                instance.transform.localRotation = offset.localRotation;
            }
            // When an anchor was carried over, any anchor that came in with the copied geometry is
            // destroyed, so only one remains.
            if (oldAnchor != null)
            {
                Transform oldInstanceAnchor = MjolnirEffects.FindHammerEffectAnchor(instance);
                if (oldInstanceAnchor != null)
                {
                    Object.DestroyImmediate(oldInstanceAnchor.gameObject);
                }
            }
            // Passes the preserved anchor, or null when the parent had none.
            MjolnirEffects.AddHammerEffectAnchor(parent.gameObject, oldAnchor);
            instance.name = "visual";
            // Includes inactive children, so every network view on the copy is removed.
            foreach (ZNetView view in instance.GetComponentsInChildren<ZNetView>(true))
            {
                Object.DestroyImmediate(view);
            }
            if (ZNetScene.instance != null)
            {
                // Runs only when a ZNetScene exists, right after the copy's views are destroyed.
                ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance);
            }
            // Disabled colliders, together with kinematic bodies that skip collisions, keep the
            // copy out of physics.
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }
            foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.detectCollisions = false;
            }
        }

        internal static void RefreshItemDrop(GameObject itemPrefab, GameObject target)
        {
            // Passing the prefab as its own target would destroy its attach children before they
            // could be copied, so that case returns early.
            if (itemPrefab == null || target == null || itemPrefab == target)
            {
                return;
            }

            Transform oldAnchor = MjolnirEffects.FindHammerEffectAnchor(target);
            oldAnchor?.SetParent(null, worldPositionStays:true);

            // Walks backwards because DestroyImmediate removes children at once and shifts the
            // later indices.
            for (int index = target.transform.childCount - 1; index >= 0; index--)
            {
                Transform child = target.transform.GetChild(index);
                // The ordinal prefix match covers "attach", "attach_skin" and any other child
                // whose name starts with "attach".
                if (child.name.StartsWith("attach", System.StringComparison.Ordinal))
                {
                    Object.DestroyImmediate(child.gameObject);
                }
            }
            for (int index = 0; index < itemPrefab.transform.childCount; index++)
            {
                Transform source = itemPrefab.transform.GetChild(index);
                if (source.name.StartsWith("attach", System.StringComparison.Ordinal))
                {
                    GameObject copy = Object.Instantiate(source.gameObject, target.transform, worldPositionStays: false);
                    // Instantiate appends "(Clone)" to the name. Restoring the source name keeps
                    // lookups by exact name such as Find("attach") working.
                    copy.name = source.name;
                }
            }

            Transform prefabOffset = itemPrefab.transform.Find("equipoffset");
            if (prefabOffset != null)
            {
                // Creates the target's equipoffset when it has none, so the prefab's pose always
                // has somewhere to go.
                Transform targetOffset = target.transform.Find("equipoffset");
                if (targetOffset == null)
                {
                    targetOffset = new GameObject("equipoffset").transform;
                    targetOffset.SetParent(target.transform, worldPositionStays: false);
                }
                // Position and rotation are copied as local values, relative to each parent.
                // Scale is copied as local scale.
                targetOffset.localPosition = prefabOffset.localPosition;
                targetOffset.localRotation = prefabOffset.localRotation;
                targetOffset.localScale = prefabOffset.localScale;
            }

            if (oldAnchor != null)
            {
                // Only an anchor brought in by the copied children can be found here, because the
                // old one was detached. It is dropped in favour of the preserved anchor.
                Transform instanceAnchor = MjolnirEffects.FindHammerEffectAnchor(target);
                if (instanceAnchor != null)
                {
                    Object.DestroyImmediate(instanceAnchor.gameObject);
                }
            }
            // Reattaches the preserved anchor, or passes null when the target had none.
            MjolnirEffects.AddHammerEffectAnchor(target, oldAnchor);
        }
    }
}
