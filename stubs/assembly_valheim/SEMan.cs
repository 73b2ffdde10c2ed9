// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The status effects a character carries: added by name hash, ticked, removed when done.</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se != null && se.NameHash() == nameHash);

    /// <summary>Adds the effect ObjectDB holds under that name (a copy); an effect already running restarts when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var running = GetStatusEffect(nameHash);
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        var template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template == null ? null : AddStatusEffect(template, resetTime);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        if (statusEffect == null) return null;
        var running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        var copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => RemoveStatusEffect(GetStatusEffect(nameHash), quiet);

    public bool RemoveStatusEffect(StatusEffect statusEffect, bool quiet = false)
    {
        if (statusEffect == null || !m_statusEffects.Remove(statusEffect)) return false;
        statusEffect.Stop();
        return true;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }

    /// <summary>Each running effect scales the stamina regeneration.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier);
    }
}
