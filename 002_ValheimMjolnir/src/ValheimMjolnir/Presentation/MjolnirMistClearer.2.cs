using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Clears Mistlands mist around a temporary container. The component copies the Mistlands Wisp's native
    /// force field settings and falls back to a 6 metre sphere when they are unavailable.
    /// </summary>
    internal sealed class MjolnirMistClearer : MonoBehaviour
    {
        /// <summary>The Mistlands Wisp status whose native demisting field is copied.</summary>
        private static SE_Demister wisp;
        /// <summary>
        /// Set only once ObjectDB exists. After that, a failed scan is never repeated and Wisp
        /// stays null.
        /// </summary>
        private static bool wispSearched;
        private ParticleSystemForceField field;
        private float nativeRange;

        internal static SE_Demister Wisp
        {
            get
            {
                if (wisp != null)
                {
                    return wisp;
                }
                // While ObjectDB is missing the flag stays unset, so a later call scans again.
                if (wispSearched || ObjectDB.instance == null)
                {
                    return null;
                }
                wispSearched = true;
                foreach (var effect in ObjectDB.instance.m_StatusEffects)
                {
                    // Takes the first demister status that has a ball prefab; any without one are
                    // skipped.
                    if (effect is SE_Demister found && found.m_ballPrefab != null)
                    {
                        wisp = found;
                        break;
                    }
                }
                return wisp;
            }
        }

        /// <summary>Effect radius in metres at the time the field was attached.</summary>
        internal float NativeRange => nativeRange;

        /// <summary>
        /// Adds and arms the field under the supplied parent transform.
        /// </summary>
        internal static MjolnirMistClearer Attach(Transform parent)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || parent == null)
            {
                return null;
            }

            var fieldObject = new GameObject("Jalledex_Mjolnir_MistClearer");
            // Kept inactive while components are added, so their enable-time setup runs only after
            // the field is configured.
            fieldObject.SetActive(false);
            // Keeps the identity local transform, so the field sits at the parent's origin.
            fieldObject.transform.SetParent(parent, false);

            var field = fieldObject.AddComponent<ParticleSystemForceField>();
            if (!CopyWispField(field))
            {
                field.shape = ParticleSystemForceFieldShape.Sphere;
                field.endRange = 6f;
            }

            fieldObject.AddComponent<Demister>().m_disableForcefieldDelay = 0f;
            var clearer = fieldObject.AddComponent<MjolnirMistClearer>();
            clearer.field = field;
            // Captured before any SetRadius, so this holds the copied range or 6 m.
            clearer.nativeRange = field.endRange;

            fieldObject.SetActive(true);
            return clearer;
        }

        /// <summary>Adjusts the copied field to the caller-supplied effective radius.</summary>
        internal void SetRadius(float radius)
        {
            if (field != null)
            {
                // Zero or negative radii become 0.5 m.
                field.endRange = Mathf.Max(0.5f, radius);
            }
        }

        /// <summary>
        /// Activates or deactivates the field's game object.
        /// </summary>
        internal void SetClearing(bool clearing)
        {
            // Toggles the whole object, Demister included. The field stays hidden while the parent
            // is inactive.
            if (gameObject.activeSelf != clearing)
            {
                gameObject.SetActive(clearing);
            }
        }

        /// <summary>Copies only the spatial/collision parameters; the wisp particle system is not required.</summary>
        private static bool CopyWispField(ParticleSystemForceField target)
        {
            // Any missing link in this chain returns false, and the caller falls back to a 6 m
            // sphere.
            var ball = Wisp?.m_ballPrefab;
            // includeInactive is set so demisters on inactive children of the prefab are still
            // found.
            var source = ball != null ? ball.GetComponentInChildren<Demister>(true) : null;
            var field = source != null ? source.GetComponent<ParticleSystemForceField>() : null;
            if (field == null)
            {
                return false;
            }

            target.shape = field.shape;
            target.startRange = field.startRange;
            target.endRange = field.endRange;
            target.length = field.length;
            target.directionX = field.directionX;
            target.directionY = field.directionY;
            target.directionZ = field.directionZ;
            target.gravity = field.gravity;
            target.gravityFocus = field.gravityFocus;
            target.rotationSpeed = field.rotationSpeed;
            target.rotationAttraction = field.rotationAttraction;
            target.rotationRandomness = field.rotationRandomness;
            target.drag = field.drag;
            target.multiplyDragByParticleSize = field.multiplyDragByParticleSize;
            target.multiplyDragByParticleVelocity = field.multiplyDragByParticleVelocity;
            target.vectorField = field.vectorField;
            target.vectorFieldSpeed = field.vectorFieldSpeed;
            target.vectorFieldAttraction = field.vectorFieldAttraction;
            return true;
        }
    }
}
