// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>An item lying in the world (and, as a prefab, the template of an item): its ItemData, picked up into an inventory.</summary>
public partial class ItemDrop : MonoBehaviour
{
    /// <summary>One item or stack: the shared data of its kind plus its own quality, durability, stack and custom data.</summary>
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Misc, Trinket }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub }

        /// <summary>The data every item of one kind shares (name, icons, stats, attacks).</summary>
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_destroyBroken = true;
            public bool m_canBeReparied = true;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_movementModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public bool m_pickedUp;
        [NonSerialized] public Vector2i m_gridPos;
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy of this item (its own custom data, the same shared data).</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Misc;

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        public bool IsTwoHanded() => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public float GetWeight() => m_shared.m_weight * m_stack;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>The item's damage at its quality: the base damage plus the per-level damage for each level above the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>
        /// The worldLevel argument is ignored in this stub, so only quality raises damage; the game
        /// also adds bonus damage for the world level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var damage = m_shared.m_damages;
            var perLevel = m_shared.m_damagesPerLevel;
            perLevel.Modify(Mathf.Max(0, quality - 1));
            damage.m_damage += perLevel.m_damage; damage.m_blunt += perLevel.m_blunt; damage.m_slash += perLevel.m_slash;
            damage.m_pierce += perLevel.m_pierce; damage.m_chop += perLevel.m_chop; damage.m_pickaxe += perLevel.m_pickaxe;
            damage.m_fire += perLevel.m_fire; damage.m_frost += perLevel.m_frost; damage.m_lightning += perLevel.m_lightning;
            damage.m_poison += perLevel.m_poison; damage.m_spirit += perLevel.m_spirit;
            return damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        /// <summary>Block power grows with the blocking skill (0-1).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(float skillFactor) => GetBaseBlockPower(m_quality) * (1f + skillFactor * 0.5f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce() => GetDeflectionForce(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;

        /// <summary>The tooltip text of an item at a quality (the crafting panel asks with the next quality).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hideDurability = false)
        {
            // This stub builds a short tooltip of a few stat lines; the game's tooltip carries
            // many more lines than these.
            var text = new StringBuilder();
            text.Append(Localization.instance.Localize(item.m_shared.m_description));
            if (item.m_shared.m_maxQuality > 1) text.Append("\nQuality: ").Append(qualityLevel);
            if (item.m_shared.m_useDurability && !hideDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float current = crafting ? max : item.m_durability;
                text.Append("\nDurability: ").Append(Mathf.CeilToInt(current / max * 100f)).Append("% (")
                    .Append(Mathf.CeilToInt(current)).Append('/').Append(Mathf.CeilToInt(max)).Append(')');
            }
            float total = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            if (total > 0f) text.Append("\nDamage: ").Append(total.ToString("0", CultureInfo.InvariantCulture));
            if (item.m_shared.m_blockPower > 0f) text.Append("\nBlock armor: ").Append(item.GetBaseBlockPower(qualityLevel).ToString("0", CultureInfo.InvariantCulture));
            if (item.m_shared.m_movementModifier != 0f) text.Append("\nMovement: ").Append((item.m_shared.m_movementModifier * 100f).ToString("+0;-0", CultureInfo.InvariantCulture)).Append('%');
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            text.Append("\nWeight: ").Append((item.m_shared.m_weight * stack).ToString("0.0", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
    }

    static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    ZNetView m_nview;
    Rigidbody m_body;
    float m_spawnTime;
    bool m_loaded;

    protected virtual void Awake()
    {
        // An instance keeps its own item (custom data included) and shares the shared data of its kind.
        m_itemData = m_itemData.Clone();
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name)) : null;
        if (prefab != null && prefab != gameObject)
        {
            m_itemData.m_dropPrefab = prefab;
            m_itemData.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        }
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
    }

    /// <summary>A dropped item comes to rest on the floor below it (a dungeon's floor, a piece, or the ground).</summary>
    void FixedUpdate()
    {
        if (m_body == null || m_body.isKinematic || ZoneSystem.instance == null) return;
        float ground = ZoneSystem.instance.GetGroundHeight(transform.position);
        if (transform.position.y > ground) ZoneSystem.instance.FindFloor(transform.position, out ground);
        if (transform.position.y > ground) return;
        transform.position = new Vector3(transform.position.x, ground, transform.position.z);
        m_body.linearVelocity = Vector3.zero;
    }

    protected virtual void OnDestroy() => s_instances.Remove(this);

    /// <summary>Reads the item back from its network object, so a loaded or remote drop carries its saved state.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Load();
        InvokeRepeating(nameof(SlowUpdate), 1f, 1f);
    }

    void Load()
    {
        if (m_loaded || m_nview == null || !m_nview.IsValid()) return;
        m_loaded = true;
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SlowUpdate()
    {
        if (transform.position.y < -1000f && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>A drop still in the world can be taken once it lies a moment (so what was just dropped is not picked up again at once).</summary>
    public bool CanPickup(bool autoPickupDelay = true) => (m_nview == null || m_nview.GetZDO() != null) && (!autoPickupDelay || Time.time - m_spawnTime > 1f);

    /// <summary>Using the drop picks it up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Pickup(character);
        return true;
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    /// <summary>The character takes the item into its inventory and the drop leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(Humanoid character)
    {
        if (this == null || character == null) return;
        Load();
        character.Pickup(gameObject, true, false);
    }

    /// <summary>Writes the item's own state to its network object (the int picks a slot prefix; -1 is the plain keys).</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index = -1)
    {
        string p = index < 0 ? "" : index + "_";
        var ci = CultureInfo.InvariantCulture;
        zdo.Set(p + "durability", item.m_durability.ToString("R", ci));
        zdo.Set(p + "stack", item.m_stack.ToString(ci));
        zdo.Set(p + "quality", item.m_quality.ToString(ci));
        zdo.Set(p + "variant", item.m_variant.ToString(ci));
        zdo.Set(p + "crafterID", item.m_crafterID.ToString(ci));
        zdo.Set(p + "crafterName", item.m_crafterName ?? "");
        zdo.Set(p + "worldLevel", item.m_worldLevel.ToString(ci));
        zdo.Set(p + "dataCount", item.m_customData.Count.ToString(ci));
        int i = 0;
        foreach (var pair in item.m_customData)
        {
            zdo.Set(p + "data_" + i, pair.Key);
            zdo.Set(p + "data__" + i, pair.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index = -1)
    {
        string p = index < 0 ? "" : index + "_";
        if (zdo == null || zdo.GetString(p + "stack", "") == "") return;
        var ci = CultureInfo.InvariantCulture;
        item.m_durability = float.Parse(zdo.GetString(p + "durability", "0"), ci);
        item.m_stack = int.Parse(zdo.GetString(p + "stack", "1"), ci);
        item.m_quality = int.Parse(zdo.GetString(p + "quality", "1"), ci);
        item.m_variant = int.Parse(zdo.GetString(p + "variant", "0"), ci);
        item.m_crafterID = long.Parse(zdo.GetString(p + "crafterID", "0"), ci);
        item.m_crafterName = zdo.GetString(p + "crafterName", "");
        item.m_worldLevel = int.Parse(zdo.GetString(p + "worldLevel", "0"), ci);
        int count = int.Parse(zdo.GetString(p + "dataCount", "0"), ci);
        item.m_customData.Clear();
        for (int i = 0; i < count; i++)
            item.m_customData[zdo.GetString(p + "data_" + i, "")] = zdo.GetString(p + "data__" + i, "");
    }

    /// <summary>Puts a copy of the item, with the given stack, into the world as its drop prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        var view = drop.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) SaveToZDO(drop.m_itemData, view.GetZDO());
        drop.m_loaded = true;
        return drop;
    }

    public static List<ItemDrop> GetInstances() => s_instances;
}
