// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A living thing (player or creature): health lowered by Damage through RPC_Damage and ApplyDamage, death at zero,
/// stagger and pushback, status effects, and movement on the ground in the fixed step.
/// </summary>
public partial class Character : MonoBehaviour, IDestructible
{
    /// <summary>
    /// This stub has only three factions; Valheim's Faction enum has more, for example Undead,
    /// Demon and Boss.
    /// </summary>
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_airControl = 0.1f;
    public float m_jumpForce = 8f;
    public float m_staggerDamageFactor = 0.4f;
    public int m_level = 1;
    public HitData.DamageModifiers m_damageModifiers;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_running;
    protected bool m_walking;
    protected bool m_groundContact;
    protected Vector3 m_groundContactPoint = Vector3.zero;
    protected bool m_onGround;
    protected float m_lastGroundTouch;
    protected float m_maxAirAltitude = -10000f;
    protected Vector3 m_currentVel = Vector3.zero;
    protected Vector3 m_pushForce = Vector3.zero;
    protected float m_staggerDamage;
    protected float m_staggerTimer;
    protected float m_currentHealth;
    protected bool m_dead;
    protected bool m_jumpRequested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_currentHealth = GetMaxHealth();
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_maxAirAltitude = transform.position.y;
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>The owner's fixed step: lava, motion, ground contact, pushback, stagger and status effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (IsDead()) return;
        UpdateLava(dt);
        UpdateMotion(dt);
        DetectGroundContact();
        UpdateGroundContact(dt);
        UpdatePushback(dt);
        UpdateStagger(dt);
        m_seman.Update(dt);
    }

    /// <summary>
    /// This step is empty in this stub; in Valheim it is where standing in lava heats the character
    /// up and burns it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateLava(float dt) { }

    /// <summary>Walks or runs along the move direction; in the air only a little steering (air control) applies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateMotion(float dt)
    {
        float speed = GetMoveSpeed();
        Vector3 wanted = m_moveDir.sqrMagnitude > 0f ? m_moveDir.normalized * speed : Vector3.zero;
        m_running = m_run && wanted.sqrMagnitude > 0f;
        m_walking = !m_running && wanted.sqrMagnitude > 0f;
        Vector3 velocity = GetVelocity();
        Vector3 horizontal = new Vector3(velocity.x, 0f, velocity.z);
        horizontal = m_onGround ? wanted : Vector3.Lerp(horizontal, wanted, m_airControl);
        float vertical = velocity.y;
        if (m_jumpRequested && m_onGround) vertical = m_jumpForce;
        m_jumpRequested = false;
        m_currentVel = new Vector3(horizontal.x, vertical, horizontal.z);
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = m_currentVel;
        else transform.position += new Vector3(horizontal.x, 0f, horizontal.z) * dt;
        Vector3 face = GetFaceDir();
        face.y = 0f;
        if (face.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(face);
        if (!IsPlayer()) m_lookDir = transform.forward;
        if (m_zanim != null) m_zanim.SetFloat("forward_speed", horizontal.magnitude);
    }

    protected virtual float GetMoveSpeed() => m_run ? m_runSpeed : m_speed;

    protected virtual Vector3 GetFaceDir() => m_moveDir;

    /// <summary>Contact with the floor below (a piece, a dungeon floor or the ground; the engine has no contact solver): keeps the character on it.</summary>
    void DetectGroundContact()
    {
        Vector3 pos = transform.position;
        float ground = EngineLoop.GroundHeight;
        if (ZoneSystem.instance != null) ZoneSystem.instance.FindFloor(pos, out ground);
        if (pos.y > ground + 0.05f || GetVelocity().y > 0.01f) return;
        m_groundContact = true;
        m_groundContactPoint = new Vector3(pos.x, ground, pos.z);
        if (pos.y < ground) transform.position = m_groundContactPoint;
        if (m_body != null && !m_body.isKinematic && m_body.linearVelocity.y < 0f)
            m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
    }

    /// <summary>Consumes the ground contact: a landing after a long fall hurts; the highest airborne point is tracked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void UpdateGroundContact(float dt)
    {
        if (!m_groundContact)
        {
            m_onGround = false;
            m_lastGroundTouch += dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
            return;
        }
        float fall = m_maxAirAltitude - transform.position.y;
        if (!m_onGround && fall > 4f)
        {
            var fallHit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
            fallHit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
            Damage(fallHit);
        }
        m_groundContact = false;
        m_onGround = true;
        m_lastGroundTouch = 0f;
        m_maxAirAltitude = transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePushback(float dt)
    {
        if (m_pushForce.sqrMagnitude < 0.0001f) return;
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity += m_pushForce;
        else transform.position += m_pushForce * dt;
        m_pushForce = Vector3.Lerp(m_pushForce, Vector3.zero, Mathf.Clamp01(dt * 5f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce <= 0f || dir == Vector3.zero) return;
        m_pushForce = new Vector3(dir.x, 0f, dir.z).normalized * (pushForce / Mathf.Max(1f, GetMass()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsKnockedBack() => m_pushForce.sqrMagnitude > 0.01f;

    void UpdateStagger(float dt)
    {
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - dt * GetMaxHealth() * 0.05f);
    }

    /// <summary>Builds up stagger from a hit; past the threshold the character staggers. Returns whether it did.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return false;
        m_staggerDamage = 0f;
        // In this stub the stagger only runs on this peer; in Valheim it is sent as an RPC to
        // every peer so all of them see the stagger.
        RPC_Stagger(0L, forceDirection);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_staggerTimer = 1f;
        if (m_zanim != null) m_zanim.SetTrigger("stagger");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStaggering() => m_staggerTimer > 0f;

    /// <summary>A hit on this character: it goes to the character's owner (RPC_Damage), here or in the peer that owns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    /// <summary>
    /// The owner applies a hit: dodges and blocks, resistances, armour, then ApplyDamage; the stagger and
    /// pushback of the hit follow.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || IsTeleporting() || InGodMode()) return;
        Character attacker = hit.GetAttacker();
        if (hit.m_hitType == HitData.HitType.Undefined) hit.m_hitType = attacker != null && attacker.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker)) return;
        hit.m_damage.ApplyResistance(m_damageModifiers);
        float armor = GetBodyArmor();
        if (armor > 0f) hit.m_damage.ApplyArmor(armor);
        float before = GetHealth();
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        if (IsDead()) return;
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        if (m_baseAI != null && attacker != null && before > GetHealth()) m_baseAI.OnDamaged(before - GetHealth(), attacker);
    }

    /// <summary>Lowers health by the hit's total damage; at zero the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDead()) return;
        float total = hit.m_damage.GetTotalDamage();
        if (total <= 0.1f) return;
        SetHealth(GetHealth() - total);
        // The floating damage number the player sees.
        if (showDamageText) ValheimStandIn.GameWorld.Show("damage", $"{m_name} -{total:0.#} ({GetHealth():0.#}/{GetMaxHealth():0.#})");
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>The character dies and leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        // In this stub death only removes the object; in Valheim it also plays the death effects
        // and runs the death callbacks, such as the loot drops.
        m_dead = true;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void Heal(float hp, bool showText = true)
    {
        // This stub ignores showText; in Valheim it shows the healed amount as floating text.
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    /// <summary>Health lives in the network object, so every peer sees the owner's value.</summary>
    public virtual void SetHealth(float health)
    {
        m_currentHealth = Mathf.Max(0f, health);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("health", m_currentHealth);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_currentHealth) : m_currentHealth;
    public virtual float GetMaxHealth() => m_health * Mathf.Max(1, m_level);
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;
    public virtual bool IsDead() => m_dead || GetHealth() <= 0f;

    protected virtual bool InGodMode() => false;
    protected virtual bool IsDodgeInvincible() => false;
    protected virtual bool IsBlocking() => false;
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public virtual float GetBodyArmor() => 0f;
    public virtual bool IsTeleporting() => false;
    public virtual bool IsPlayer() => false;
    public virtual bool UseEitr(float eitr) => true;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public void Jump() => m_jumpRequested = true;

    /// <summary>Throws the character with the given velocity (it leaves the ground).</summary>
    public void ForceJump(Vector3 vel, bool resetSlide = true)
    {
        m_onGround = false;
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = vel;
        m_currentVel = vel;
    }

    public Vector3 GetVelocity() => m_body != null && !m_body.isKinematic ? m_body.linearVelocity : m_currentVel;
    public float GetMass() => m_body != null ? m_body.mass : 50f;
    public CapsuleCollider GetCollider() => m_collider;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetLookDir() => m_lookDir;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public bool IsOnGround() => m_onGround;
    public bool IsOwner() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    /// <summary>
    /// This stub always answers false for these three; in Valheim flying creatures report flying,
    /// and swimming and being in water depend on the water level.
    /// </summary>
    public bool IsFlying() => false;
    public bool IsSwimming() => false;
    public bool InWater() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsPVPEnabled() => false;
    public int GetLevel() => m_level;
    public void SetLevel(int level) { m_level = Mathf.Max(1, level); SetHealth(GetMaxHealth()); }
    public string GetHoverName() => m_name;
}
