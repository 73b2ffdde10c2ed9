// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using UnityEngine;

/// <summary>
/// A creature's mind: it notices the nearest enemy in view, becomes alerted, walks up to it and hits it,
/// and runs away while frightened (its flee timer) or badly hurt.
/// </summary>
public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_attackRange = 2f;
    public float m_attackInterval = 2f;
    public float m_attackDamage = 10f;

    protected Character m_character;
    protected Character m_targetCreature;
    protected bool m_alerted;
    protected float m_fleeTimer;
    protected float m_timeSinceHurt = 99999f;
    protected float m_timeSinceAttack = 99999f;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Players fight everything that is not a player (and each other only with PvP on both); creatures of one faction are friends.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayer = a.IsPlayer(), bPlayer = b.IsPlayer();
        if (aPlayer && bPlayer) return a.IsPVPEnabled() && b.IsPVPEnabled();
        if (a.IsTamed() && bPlayer || b.IsTamed() && aPlayer) return false;
        if (aPlayer || bPlayer) return true;
        return a.m_faction != b.m_faction && a.IsTamed() != b.IsTamed();
    }

    public Character GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
    protected void SetAlerted(bool alert) => m_alerted = alert;

    /// <summary>A hit makes the creature alerted and turns it on the attacker.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
        if (attacker != null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    protected virtual void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead() || !m_character.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        m_timeSinceHurt += dt;
        m_timeSinceAttack += dt;
        if (m_fleeTimer > 0f) m_fleeTimer -= dt;
        UpdateAI(dt);
    }

    protected virtual void UpdateAI(float dt)
    {
        if (m_targetCreature == null || m_targetCreature.IsDead() ||
            Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f)
            m_targetCreature = FindEnemy();
        if (m_targetCreature == null) { m_character.SetMoveDir(Vector3.zero); return; }
        SetAlerted(true);
        Vector3 toTarget = m_targetCreature.transform.position - transform.position;
        toTarget.y = 0f;
        if (IsFleeing()) { m_character.SetMoveDir(-toTarget.normalized); m_character.SetRun(true); return; }
        m_character.SetRun(false);
        if (toTarget.magnitude > m_attackRange) { m_character.SetMoveDir(toTarget.normalized); return; }
        m_character.SetMoveDir(Vector3.zero);
        if (toTarget.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(toTarget);
        if (m_timeSinceAttack >= m_attackInterval) { m_timeSinceAttack = 0f; DoAttack(m_targetCreature, toTarget.normalized); }
    }

    protected virtual bool IsFleeing() => m_fleeTimer > 0f;

    Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (var other in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, other) || other.IsDead()) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { bestDistance = distance; best = other; }
        }
        return best;
    }

    /// <summary>A blow at the target with the creature's own damage.</summary>
    protected virtual void DoAttack(Character target, Vector3 dir)
    {
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = dir, m_pushForce = 20f, m_blockable = true, m_dodgeable = true };
        hit.m_damage.m_blunt = m_attackDamage;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

/// <summary>An aggressive creature's mind; it also flees below a share of its health.</summary>
public partial class MonsterAI : BaseAI
{
    public float m_fleeIfLowHealth;

    protected override bool IsFleeing() => base.IsFleeing() || (m_fleeIfLowHealth > 0f && m_character.GetHealthPercentage() < m_fleeIfLowHealth);
}

/// <summary>An animal's mind: it only runs from what hurt it.</summary>
public partial class AnimalAI : BaseAI
{
    protected override void UpdateAI(float dt)
    {
        if (m_timeSinceHurt < 10f && m_targetCreature != null)
        {
            Vector3 away = transform.position - m_targetCreature.transform.position;
            away.y = 0f;
            m_character.SetMoveDir(away.normalized);
            m_character.SetRun(true);
            return;
        }
        m_character.SetMoveDir(Vector3.zero);
    }
}
