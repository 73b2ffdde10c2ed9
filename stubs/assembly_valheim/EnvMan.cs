// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>One named weather environment.</summary>
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isFreezing;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>
/// The weather: a current environment that changes to a queued one over the transition time, and a
/// forced environment that, while set, is the one in effect.
/// </summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>
    {
        new EnvSetup { m_name = "Clear" },
        new EnvSetup { m_name = "Misty" },
        new EnvSetup { m_name = "Rain", m_isWet = true },
        new EnvSetup { m_name = "ThunderStorm", m_isWet = true },
        new EnvSetup { m_name = "Snow", m_isFreezing = true },
    };
    public float m_transitionDuration = 2f;
    public string m_forceEnv = "";

    EnvSetup m_currentEnv;
    EnvSetup m_prevEnv;
    EnvSetup m_nextEnv;
    float m_transitionTimer;

    void Awake()
    {
        instance = this;
        m_currentEnv = m_environments[0].Clone();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (m_nextEnv == null) return;
        m_transitionTimer += Time.deltaTime;
        if (m_transitionTimer < m_transitionDuration) return;
        m_prevEnv = m_currentEnv;
        m_currentEnv = m_nextEnv;
        m_nextEnv = null;
        m_transitionTimer = 0f;
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    /// <summary>The forced environment while one is set, else the current one.</summary>
    public EnvSetup GetCurrentEnvironment() => !string.IsNullOrEmpty(m_forceEnv) ? GetEnv(m_forceEnv) ?? m_currentEnv : m_currentEnv;

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    void QueueEnvironment(EnvSetup env)
    {
        m_nextEnv = env.Clone();
        m_transitionTimer = 0f;
    }

    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment() is EnvSetup env && env.m_isWet;
}
