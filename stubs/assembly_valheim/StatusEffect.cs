// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using UnityEngine;

/// <summary>A timed effect on a character (wet, rested, a power's buff): a name, an icon, a time to live.</summary>
public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public float m_staminaRegenMultiplier = 1f;

    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character != null) m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time >= m_ttl;

    public virtual void ResetTime() => m_time = 0f;

    public float GetRemaningTime() => m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time) : 0f;

    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";

    public virtual void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;

    public virtual void Stop() { }

    public StatusEffect Clone() => Instantiate(this);
}

/// <summary>The wisp light: a status effect that carries the light ball prefab it spawns.</summary>
public partial class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
}
