/*
 * Adds a particle force field with a Demister component under a parent, so mist is cleared around
 * it. The field's settings are copied from the force field of the first demister status effect in
 * ObjectDB that has a ball prefab, with a 6-unit sphere as the fallback. Callers can resize the
 * field with SetRadius, read its starting range through NativeRange, and switch the whole effect
 * on or off with SetClearing.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirMistClearer : MonoBehaviour
{
    /// <summary>
    /// Cached process-wide after the first search and shared by every clearer.
    /// </summary>
    private static SE_Demister wisp;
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

            // A search that found nothing is not repeated. While ObjectDB is not ready, the search
            // is deferred rather than marked as done.
            if (wispSearched || ObjectDB.instance == null)
            {
                return null;
            }

            wispSearched = true;
            foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects)
            {
                if (effect is SE_Demister demister && demister.m_ballPrefab != null)
                {
                    wisp = demister;
                    break;
                }
            }

            return wisp;
        }
    }

    internal float NativeRange => nativeRange;

    internal static MjolnirMistClearer Attach(Transform parent)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || parent == null)
        {
            return null;
        }

        GameObject clearer = new("Jalledex_Mjolnir_MistClearer");
        // Created inactive so the components added below don't run Awake or OnEnable until the
        // field is fully configured and the object is activated.
        clearer.SetActive(false);
        clearer.transform.SetParent(parent, false);
        ParticleSystemForceField created = clearer.AddComponent<ParticleSystemForceField>();
        if (!CopyWispField(created))
        {
            created.shape = ParticleSystemForceFieldShape.Sphere;
            created.endRange = 6f;
        }

        Demister demister = clearer.AddComponent<Demister>();
        demister.m_disableForcefieldDelay = 0f;

        MjolnirMistClearer helper = clearer.AddComponent<MjolnirMistClearer>();
        helper.field = created;
        // Records the starting range before any SetRadius call changes endRange.
        helper.nativeRange = created.endRange;
        clearer.SetActive(true);
        return helper;
    }

    internal void SetRadius(float radius)
    {
        if (field != null)
        {
            // The radius is floored at 0.5, so zero or negative values give 0.5.
            field.endRange = Mathf.Max(0.5f, radius);
        }
    }

    internal void SetClearing(bool clearing)
    {
        // Activation changes only when the state differs, which avoids repeated enable and disable
        // callbacks.
        if (gameObject.activeSelf != clearing)
        {
            gameObject.SetActive(clearing);
        }
    }

    private static bool CopyWispField(ParticleSystemForceField target)
    {
        GameObject ball = Wisp?.m_ballPrefab;
        // The Demister may sit on an inactive child of the ball prefab; the force field is read
        // from that same object.
        Demister demister = ball != null ? ball.GetComponentInChildren<Demister>(true) : null;
        ParticleSystemForceField template = demister != null ? demister.GetComponent<ParticleSystemForceField>() : null;
        if (template == null)
        {
            return false;
        }

        // Copies the shape, range, direction, gravity, rotation, drag and vector-field settings;
        // every other property keeps the new component's defaults.
        target.shape = template.shape;
        target.startRange = template.startRange;
        target.endRange = template.endRange;
        target.length = template.length;
        target.directionX = template.directionX;
        target.directionY = template.directionY;
        target.directionZ = template.directionZ;
        target.gravity = template.gravity;
        target.gravityFocus = template.gravityFocus;
        target.rotationSpeed = template.rotationSpeed;
        target.rotationAttraction = template.rotationAttraction;
        target.rotationRandomness = template.rotationRandomness;
        target.drag = template.drag;
        target.multiplyDragByParticleSize = template.multiplyDragByParticleSize;
        target.multiplyDragByParticleVelocity = template.multiplyDragByParticleVelocity;
        target.vectorField = template.vectorField;
        target.vectorFieldSpeed = template.vectorFieldSpeed;
        target.vectorFieldAttraction = template.vectorFieldAttraction;
        return true;
    }
}
