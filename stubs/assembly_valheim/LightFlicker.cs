// Stand-in for the game's classes (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Makes a light's intensity flicker and its position wander around their base values, fading in, and
/// fading out before its time to live ends (0 lives for ever). MonoUpdaters drives it each frame.
/// </summary>
public partial class LightFlicker : MonoBehaviour
{
    public enum LightFlashSettings { Off, OnIncludeFade }

    internal static readonly List<LightFlicker> s_instances = new List<LightFlicker>();

    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_ttl;
    public float m_fadeDuration = 0.2f;
    public float m_fadeInDuration;
    public LightFlashSettings m_flashingLightsSetting = LightFlashSettings.OnIncludeFade;
    public float m_accessibilityBrightnessMultiplier = 1f;

    Light m_light;
    float m_baseIntensity = 1f;
    Vector3 m_basePosition;
    float m_time;
    bool m_flicker = true;

    void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light != null) m_baseIntensity = m_light.intensity;
        m_basePosition = transform.localPosition;
        ApplySettings();
    }

    void OnEnable() => s_instances.Add(this);
    void OnDisable() => s_instances.Remove(this);

    /// <summary>Takes in the flashing-lights setting: off stops the flicker and the wandering.</summary>
    public void ApplySettings() => m_flicker = m_flashingLightsSetting != LightFlashSettings.Off;

    public void CustomUpdate(float dt)
    {
        m_time += dt;
        if (m_ttl > 0f && m_time >= m_ttl) { Destroy(gameObject); return; }
        float fade = m_fadeInDuration > 0f ? Mathf.Clamp01(m_time / m_fadeInDuration) : 1f;
        if (m_ttl > 0f && m_fadeDuration > 0f) fade *= Mathf.Clamp01((m_ttl - m_time) / m_fadeDuration);
        float flicker = m_flicker ? 1f + (Mathf.PerlinNoise(m_time * m_flickerSpeed, 0.5f) - 0.5f) * 2f * m_flickerIntensity : 1f;
        if (m_light != null) m_light.intensity = m_baseIntensity * m_accessibilityBrightnessMultiplier * fade * flicker;
        if (m_flicker && m_movement > 0f)
            transform.localPosition = m_basePosition + new Vector3(Mathf.PerlinNoise(m_time * m_flickerSpeed, 1.5f) - 0.5f,
                Mathf.PerlinNoise(m_time * m_flickerSpeed, 2.5f) - 0.5f, Mathf.PerlinNoise(m_time * m_flickerSpeed, 3.5f) - 0.5f) * m_movement;
    }
}

/// <summary>Runs the game's per-frame updates of many components (here: every LightFlicker).</summary>
public partial class MonoUpdaters : MonoBehaviour
{
    static MonoUpdaters s_instance;

    void Awake() { s_instance = this; }

    void OnDestroy() { if (s_instance == this) s_instance = null; }

    void Update()
    {
        foreach (LightFlicker flicker in LightFlicker.s_instances.ToArray())
            if (flicker != null) flicker.CustomUpdate(Time.deltaTime);
    }
}

/// <summary>A light's level-of-detail settings, with the range and shadow strength it started with.</summary>
public partial class LightLod : MonoBehaviour
{
    /// <summary>How many lights may cast shadows (0: none).</summary>
    public static int m_shadowLimit = 4;

    public bool m_lightLod = true;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;

    float m_baseRange;
    float m_baseShadowStrength;

    void Awake()
    {
        var light = GetComponent<Light>();
        if (light == null) return;
        m_baseRange = light.range;
        m_baseShadowStrength = light.shadowStrength;
    }
}
