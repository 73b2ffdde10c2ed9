// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A character with an inventory and equipment: equip and unequip, pick up and drop, attack with the held weapon, block.</summary>
public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected Attack m_currentAttack;
    protected bool m_blocking;
    protected float m_blockTimer = 9999f;
    protected VisEquipment m_visEquipment;

    public ItemDrop.ItemData RightItem => m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// <summary>The weapon used to attack: the right-hand item, a left-hand weapon, or the bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>What blocks a hit: the shield in the left hand, else the weapon.</summary>
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null ? m_leftItem : GetCurrentWeapon();

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_trinketItem);

    /// <summary>Puts an inventory item into its slot (a two-handed weapon frees both hands); returns whether it was equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        if (InAttack()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            default:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (item.IsTwoHanded()) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        if (triggerEquipEffects && item.m_shared.m_equipEffect != null) item.m_shared.m_equipEffect.Create(transform.position, transform.rotation, transform);
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item)) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    /// <summary>Shows the equipment on the body and sets the animation stance for the held weapon.</summary>
    protected virtual void SetupEquipment()
    {
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "", m_rightItem != null ? m_rightItem.m_quality : 1);
            m_visEquipment.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
        }
        SetupAnimationState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupAnimationState()
    {
        var weapon = m_rightItem ?? m_leftItem;
        SetAnimationState(weapon != null ? weapon.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed);
    }

    void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        if (m_zanim != null) m_zanim.SetInt("statef", (int)state);
    }

    /// <summary>Takes a world item into the inventory (equipping a weapon when the hand is free) and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay)) return false;
        var item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        item.m_pickedUp = true;
        int stack = item.m_stack;
        if (!m_inventory.AddItem(item)) return false;
        if (autoequip && m_inventory.ContainsItem(item) && item.IsWeapon() && m_rightItem == null && m_leftItem == null) EquipItem(item);
        if (this is Player player) player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, stack, item.GetIcon());
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go);
        else Destroy(go);
        return true;
    }

    /// <summary>Drops amount of an inventory item in front of the character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        var drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (drop == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }

    public bool InAttack() => m_currentAttack != null;

    /// <summary>Starts the held weapon's primary or secondary attack (refused while attacking, staggered or dead).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || IsStaggering()) return false;
        var weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        var template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || string.IsNullOrEmpty(template.m_attackAnimation)) return false;
        var attack = template.Clone();
        if (!attack.Start(this, m_body, m_zanim, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone()) m_currentAttack = null;
    }

    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (IsDead()) return;
        UpdateAttack(dt);
        m_blockTimer += dt;
    }

    public void SetBlocking(bool block)
    {
        if (block && !m_blocking) m_blockTimer = 0f;
        m_blocking = block && !InAttack();
    }

    protected override bool IsBlocking() => m_blocking && !InAttack();

    /// <summary>
    /// Blocks a hit from the front: the blocker's power (more for a block timed just now) takes off the damage,
    /// the blocker wears and the attacker is pushed back; a hit stronger than the block goes through, less the power.
    /// Returns whether the hit was stopped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (Vector3.Dot(hit.m_dir, transform.forward) > 0.5f) return false;
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking));
        if (parry) power *= blocker.m_shared.m_timedBlockBonus;
        if (blocker.m_shared.m_useDurability) blocker.m_durability = Mathf.Max(0f, blocker.m_durability - blocker.m_shared.m_useDurabilityDrain);
        float total = hit.m_damage.GetTotalDamage();
        if (attacker != null && blocker.GetDeflectionForce() > 0f) attacker.ApplyPushback(-hit.m_dir, blocker.GetDeflectionForce());
        RaiseSkill(Skills.SkillType.Blocking, parry ? 2f : 1f);
        if (total <= power) return true;
        hit.m_damage.Modify((total - power) / total);
        return false;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }
}
