/*
 * Pooled lightning line: Initialize binds its LineRenderer once, Activate resets age and width for
 * each reuse, and Update shrinks the width either linearly or by the strike envelope, then
 * disables the bolt and hands it back through ReleaseLightningBolt when its lifetime ends.
 */
using UnityEngine;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Lightweight code-owned lightning line that fades over its lifetime and
/// returns itself to the pool when done.
/// </summary>
internal sealed class MjolnirLightningBolt : MonoBehaviour
{
    internal LineRenderer Line { get; private set; }
    float age;
    float lifetime;
    float initialWidth;
    bool strikeEnvelope;

    internal void Initialize(LineRenderer line)
    {
        Line = line;
    }

    internal void Activate(float duration, float width, bool strike = false)
    {
        age = 0f;
        // The 0.05 floor keeps the division in Update away from zero.
        lifetime = Mathf.Max(0.05f, duration);
        initialWidth = width;
        strikeEnvelope = strike;
        // A strike starts at zero width and lets the envelope shape its growth.
        Line.widthMultiplier = strike ? 0f : width;
        enabled = true;
    }

    void Update()
    {
        age += Time.deltaTime;
        float progress = Mathf.Clamp01(age / lifetime);
        Line.widthMultiplier = initialWidth *
                               (strikeEnvelope
                                    ? ValheimMjolnir.Core.Gameplay.LightningLightMath
                                        .StrikeEnvelope(progress)
                                    : 1f - progress);
        if (age >= lifetime)
        {
            enabled = false;
            MjolnirEffects.ReleaseLightningBolt(this);
        }
    }
}
