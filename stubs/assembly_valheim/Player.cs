// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The player's character: stamina and eitr, skills, known recipes and materials, crafting requirements,
/// teleporting, auto pickup and using things nearby, messages, and its own custom data.
/// </summary>
public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_maxEitr = 100f;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 1f;
    public float m_autoPickupRange = 2f;
    public float m_interactRange = 2.5f;
    public float m_craftingStationRange = 20f;

    float m_stamina = 100f;
    float m_staminaRegenTimer;
    float m_eitr = 100f;
    float m_eitrRegenTimer;
    float m_equipmentMovementModifier;
    long m_playerID;
    string m_playerName = "";
    /// <summary>
    /// Nothing in this stub ever sets this field, so NoCostCheat and the no-cost branches below
    /// always see false. In the game the no-cost cheat toggles it.
    /// </summary>
    bool m_noPlacementCost;
    bool m_teleporting;
    bool m_distantTeleport;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    bool m_isLoading;
    CraftingStation m_currentStation;
    Skills m_skills;
    readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    readonly HashSet<string> m_shownTutorials = new HashSet<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>The spawned player becomes the local player and learns what it carries.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    /// <summary>Another peer's player is known here by what its owner wrote into its network data.</summary>
    bool IsRemote => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner();
    public long GetPlayerID() => IsRemote ? m_nview.GetZDO().GetLong("playerID") : m_playerID;
    public void SetPlayerID(long id, string name)
    {
        m_playerID = id; m_playerName = name;
        if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set("playerID", id); m_nview.GetZDO().Set("playerName", name); }
    }
    public string GetPlayerName() => IsRemote ? m_nview.GetZDO().GetString("playerName") : m_playerName;
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }

    /// <summary>Shows a message to this player when it is the local one.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        // This stub drops messages meant for any player other than the local one. The game sends
        // such a message over the network to the peer that owns that player.
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        if (TakeInput())
        {
            if (ZInput.GetButtonDown("Use")) Interact(FindHoverObject(), false, false);
            for (int slot = 0; slot < 8; slot++)
                if (Input.GetKeyDown(KeyCode.Alpha1 + slot)) UseHotbarItem(slot + 1);
        }
        UpdateTeleport(Time.deltaTime);
    }

    protected override void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        UpdateStats(dt);
        AutoPickup(dt);
        CustomFixedUpdate(dt);
    }

    /// <summary>Whether the player's own keys move and act (not while a menu, the console or the chat has them).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        bool menus = InventoryGui.IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        return !menus && !IsTeleporting();
    }

    /// <summary>The nearest thing within reach that can be used: an item, a station, a chest.</summary>
    public GameObject FindHoverObject()
    {
        GameObject best = null;
        float bestDistance = m_interactRange;
        // This stub searches a sphere around the player's body and takes the nearest usable
        // object. The game picks the hovered object with a ray cast from the camera.
        foreach (var collider in Physics.OverlapSphere(transform.position + Vector3.up, m_interactRange))
        {
            var usable = Usable(collider.gameObject);
            if (usable == null || usable == gameObject) continue;
            float distance = Vector3.Distance(transform.position, collider.ClosestPoint(transform.position));
            if (distance <= bestDistance) { bestDistance = distance; best = usable; }
        }
        return best;
    }

    static GameObject Usable(GameObject go)
    {
        Component c = go.GetComponentInParent<ItemDrop>();
        if (c == null) c = go.GetComponentInParent<CraftingStation>();
        if (c == null) c = go.GetComponentInParent<CookingStation>();
        if (c == null) c = go.GetComponentInParent<Container>();
        return c != null ? c.gameObject : null;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return;
        if (go.GetComponent<ItemDrop>() is ItemDrop drop) drop.Interact(this, hold, alt);
        else if (go.GetComponent<CraftingStation>() is CraftingStation station) station.Interact(this, hold, alt);
        else if (go.GetComponent<CookingStation>() is CookingStation cooking) cooking.Interact(this, hold, alt);
        else if (go.GetComponent<Container>() is Container container) container.Interact(this, hold, alt);
    }

    /// <summary>Uses a quick-slot item: on the cooking station in reach, else equips or unequips it.</summary>
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null) return;
        var hover = FindHoverObject();
        var station = hover != null ? hover.GetComponent<CookingStation>() : null;
        if (station != null && station.UseItem(this, item)) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Picks up the auto-pickup items lying within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || this != m_localPlayer) return;
        foreach (var drop in ItemDrop.GetInstances().ToArray())
        {
            if (drop == null || !drop.m_autoPickup || !drop.CanPickup()) continue;
            if (Vector3.Distance(drop.transform.position, transform.position + Vector3.up * 0.5f) > m_autoPickupRange) continue;
            if (!m_inventory.CanAddItem(drop.m_itemData)) continue;
            drop.Pickup(this);
        }
    }

    /// <summary>Stamina and eitr come back after a short delay since they were last used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float multiplier = 1f;
            m_seman.ModifyStaminaRegen(ref multiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * multiplier * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr) m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - v);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f)
    {
        if (m_stamina > amount) return true;
        if (this == m_localPlayer && Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
        return false;
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;

    public override bool UseEitr(float eitr)
    {
        if (eitr == 0f) return true;
        if (m_eitr < eitr) return false;
        m_eitr -= eitr;
        m_eitrRegenTimer = m_eitrRegenDelay;
        return true;
    }

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);

    /// <summary>The movement modifier of the worn and held equipment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateModifiers()
    {
        float modifier = 0f;
        foreach (var item in m_inventory.GetAllItems())
            if (item.m_equipped) modifier += item.m_shared.m_movementModifier;
        m_equipmentMovementModifier = modifier;
    }

    protected override float GetMoveSpeed() => base.GetMoveSpeed() * Mathf.Max(0f, 1f + m_equipmentMovementModifier);

    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        UpdateModifiers();
    }

    void OnInventoryChanged()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_trinketItem })
            if (item != null && !m_inventory.ContainsItem(item)) UnequipItem(item, false);
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
        if (!m_isLoading) UpdateKnownRecipesList();
    }

    /// <summary>Writes what the player carries and knows (the profile's player data).</summary>
    public void Save(BinaryWriter writer)
    {
        // This layout starts straight with the health and writes no version number. The game's
        // player data starts with a version number, so these bytes do not match the game's saves.
        writer.Write(GetHealth());
        writer.Write(m_customData.Count);
        foreach (var pair in m_customData) { writer.Write(pair.Key); writer.Write(pair.Value); }
        foreach (var set in new[] { m_knownRecipes, m_knownMaterial, m_shownTutorials })
        {
            writer.Write(set.Count);
            foreach (var name in set) writer.Write(name);
        }
        m_skills.Save(writer);
        m_inventory.Save(writer);
    }

    /// <summary>Reads the player data back; equipped items are equipped again.</summary>
    public void Load(BinaryReader reader)
    {
        m_isLoading = true;
        try
        {
            float health = reader.ReadSingle();
            m_customData.Clear();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) m_customData[reader.ReadString()] = reader.ReadString();
            foreach (var set in new[] { m_knownRecipes, m_knownMaterial, m_shownTutorials })
            {
                set.Clear();
                count = reader.ReadInt32();
                for (int i = 0; i < count; i++) set.Add(reader.ReadString());
            }
            m_skills.Load(reader);
            m_inventory.Load(reader);
            foreach (var item in m_inventory.GetAllItems().ToArray())
                if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
            SetHealth(health > 0f ? health : GetMaxHealth());
        }
        finally { m_isLoading = false; }
    }

    /// <summary>Records a tutorial as shown to this character; false when it already was.</summary>
    public bool MarkTutorialShown(string name) => m_shownTutorials.Add(name);

    /// <summary>Moves the player; a distant teleport takes a moment (the world around the target loads).</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_distantTeleport && m_teleportTimer < 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = m_teleportTargetPos.y;
        m_teleporting = false;
    }

    public override bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// God mode is always off in this stub. The game returns the player's god-mode flag, which its
    /// cheat command toggles.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool InGodMode() => false;

    public bool NoCostCheat() => m_noPlacementCost;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        Message(MessageHud.MessageType.Center, "You died");
    }

    public CraftingStation GetCurrentCraftingStation() =>
        m_currentStation != null && Vector3.Distance(m_currentStation.transform.position, transform.position) <= m_craftingStationRange ? m_currentStation : null;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;


    /// <summary>Learns every enabled recipe whose materials the player has seen and whose station is at hand.</summary>
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || !recipe.m_enabled) continue;
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            if (!m_knownRecipes.Contains(name) && HaveRequirements(recipe, true, 0)) m_knownRecipes.Add(name);
        }
    }

    /// <summary>The known recipes that can be made here: with no station, or at a station of the recipe's kind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        var station = GetCurrentCraftingStation();
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || !recipe.m_enabled) continue;
            if (!m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && !m_noPlacementCost) continue;
            if (recipe.m_craftingStation != null && (station == null || station.m_name != recipe.m_craftingStation.m_name)) continue;
            available.Add(recipe);
        }
    }

    /// <summary>
    /// Whether the recipe can be made at a quality: discovering only needs the materials seen and the station near;
    /// crafting needs the station at its level and every material in the inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            if (piece.m_craftingStation != null && !StationInRange(piece.m_craftingStation)) return false;
            foreach (var req in piece.m_resources)
                if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) return false;
            return true;
        }
        if (piece.m_craftingStation != null)
        {
            var station = GetCurrentCraftingStation();
            if (station == null || station.m_name != piece.m_craftingStation.m_name) return false;
            if (station.GetLevel() < piece.GetRequiredStationLevel(qualityLevel)) return false;
        }
        if (m_noPlacementCost) return true;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    bool StationInRange(CraftingStation kind)
    {
        foreach (var station in CraftingStation.GetAllStations())
            if (station.m_name == kind.m_name && Vector3.Distance(station.transform.position, transform.position) <= m_craftingStationRange) return true;
        return false;
    }

    /// <summary>Takes the recipe's materials for a quality from the inventory.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>
    /// This stub places the eye at a fixed 1.6 units above the player's position. The game takes
    /// the position of the character's eye transform.
    /// </summary>
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public void SetLookDir(Vector3 dir) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    protected override Vector3 GetFaceDir() => m_lookDir;
    /// <summary>
    /// The empty body means noise is never recorded here. In the game, a player's noise lets nearby
    /// creatures notice it.
    /// </summary>
    public void AddNoise(float range) { }
    /// <summary>
    /// This stub always gives null. The game returns the controller of whatever the player is
    /// attached to, such as a ship's helm.
    /// </summary>
    public object GetDoodadController() => null;
    /// <summary>
    /// This query and all those down to InLava return a fixed false in this stub, so riding,
    /// sitting, sleeping, dodging, shelter, lava and the other states never occur here. In the game
    /// each one reflects the player's actual state.
    /// </summary>
    public bool IsAttachedToShip() => false;
    public bool IsRiding() => false;
    public bool IsSitting() => false;
    public bool IsSleeping() => false;
    public bool InBed() => false;
    public bool InCutscene() => false;
    public bool InIntro() => false;
    public bool InDodge() => false;
    public bool InMinorAction() => false;
    public bool InPlaceMode() => false;
    public bool InInterior() => false;
    public bool InShelter() => false;
    public bool InLava() => false;
    /// <summary>
    /// This stub compares against a fixed 300. The game compares against the player's maximum carry
    /// weight, which equipment and status effects can raise above its base.
    /// </summary>
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > 300f;
}
