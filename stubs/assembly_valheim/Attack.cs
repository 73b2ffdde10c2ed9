// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A weapon swing: costs stamina, and after its hit delay strikes the enemies in front within range and angle.</summary>
[Serializable]
public partial class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_hitDelay = 0.35f;
    public float m_attackDuration = 0.8f;

    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon;
    [NonSerialized] ZSyncAnimation m_zanim;
    [NonSerialized] float m_time;
    [NonSerialized] bool m_hitDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>The stamina a swing costs, less with the weapon's skill.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        float skill = m_character != null && m_weapon != null ? m_character.GetSkillFactor(m_weapon.m_shared.m_skillType) : 0f;
        return m_attackStamina * (1f - skill * 0.33f);
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_zanim = zanim;
        float stamina = GetAttackStamina();
        if (stamina > 0f && character is Player player)
        {
            if (!player.HaveStamina(stamina + 0.1f)) return false;
            player.UseStamina(stamina);
        }
        if (zanim != null) zanim.SetTrigger(m_attackAnimation);
        m_time = 0f;
        m_hitDone = false;
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_hitDone && m_time >= m_hitDelay) { m_hitDone = true; DoMeleeAttack(); }
    }

    public bool IsDone() => m_time >= m_attackDuration;

    /// <summary>Damages every enemy in front of the attacker; the weapon wears and its skill rises when something was hit.</summary>
    void DoMeleeAttack()
    {
        Vector3 origin = m_character.transform.position + Vector3.up;
        Vector3 forward = m_character.transform.forward;
        bool hitSomething = false;
        // This stub hits only enemy characters it picks by distance and angle from the list of all
        // characters; in Valheim a melee attack finds its targets by collider tests and can also
        // strike trees, rocks and building pieces.
        foreach (var target in Character.GetAllCharacters().ToArray())
        {
            if (target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target)) continue;
            Vector3 to = target.GetCenterPoint() - origin;
            if (to.magnitude > m_attackRange + 0.5f || Vector3.Angle(forward, new Vector3(to.x, 0f, to.z)) > m_attackAngle / 2f) continue;
            var hit = new HitData
            {
                m_damage = m_weapon.GetDamage(),
                m_pushForce = m_weapon.m_shared.m_attackForce,
                m_dir = to.normalized,
                m_point = target.GetCenterPoint(),
                m_skill = m_weapon.m_shared.m_skillType,
                m_blockable = true,
                m_dodgeable = true,
                m_itemLevel = (short)m_weapon.m_quality,
            };
            hit.SetAttacker(m_character);
            target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
            hitSomething = true;
        }
        if (!hitSomething) return;
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }
}
