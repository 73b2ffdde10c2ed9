// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The inventory screen with its crafting panel: the recipes known at the current station (new items and
/// upgrades of carried ones), the selected recipe's description and materials, and the craft and repair buttons.
/// </summary>
public partial class InventoryGui : MonoBehaviour
{
    /// <summary>A row of the recipe list: the recipe and, for an upgrade, the carried item it upgrades.</summary>
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, bool canCraft) { Recipe = recipe; ItemData = itemData; CanCraft = canCraft; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
    }

    /// <summary>The dialog splitting a stack, with its amount slider.</summary>
    public partial class SplitDialog : MonoBehaviour
    {
        public Slider m_splitSlider;
    }

    public static InventoryGui instance;

    public GameObject m_root;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public Button m_craftButton;
    public Button m_repairButton;
    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public TMP_Text m_qualityLevel;
    public TMP_Text m_upgradeItemQuality;
    public TMP_Text m_upgradeItemNextQuality;
    public TMP_Text m_armor;
    public Image m_recipeIcon;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public SplitDialog m_splitDialog;

    RecipeDataPair m_selectedRecipe;
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;
    bool m_multiCrafting;
    int m_multiCraftAmount = 1;
    bool m_visible;
    Container m_currentContainer;
    ItemDrop.ItemData m_dragItem;
    Inventory m_dragInventory;
    int m_dragAmount = 1;
    readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    readonly List<GameObject> m_recipeList = new List<GameObject>();

    void Awake()
    {
        instance = this;
        m_craftButton.onClick.AddListener(OnCraftPressed);
        if (m_repairButton != null) m_repairButton.onClick.AddListener(RepairOneItem);
        m_playerGrid.m_onSelected = OnSelectedItem;
        if (m_containerGrid != null) m_containerGrid.m_onSelected = OnSelectedItem;
        m_root.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the screen (with a chest's contents when one is given) and lists the recipes at hand.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        m_visible = true;
        m_root.SetActive(true);
        m_currentContainer = container;
        player.UpdateKnownRecipesList();
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        m_root.SetActive(false);
        m_currentContainer = null;
        Player.m_localPlayer?.SetCraftingStation(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { if (m_visible) Hide(); return; }
        if (ZInput.GetButtonDown("Inventory") || (m_visible && Input.GetKeyDown(KeyCode.Escape)))
        {
            if (m_visible) Hide(); else Show(null);
            return;
        }
        if (!m_visible) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, null);
        if (m_containerGrid != null)
        {
            m_containerGrid.gameObject.SetActive(m_currentContainer != null);
            if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), player, null);
        }
        if (m_armor != null) m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
        UpdateRecipe(player, Time.deltaTime);
    }

    /// <summary>
    /// A clicked slot: with a chest open the item moves to the other side (to the chest's first free slot),
    /// else the player's item is equipped or unequipped.
    /// </summary>
    void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (grid == m_containerGrid && m_currentContainer != null)
            player.GetInventory().MoveItemToThis(m_currentContainer.GetInventory(), item);
        else if (m_currentContainer != null)
        {
            var target = m_currentContainer.GetInventory();
            var slot = target.FindEmptySlot();
            if (slot.x >= 0) target.MoveItemToThis(player.GetInventory(), item, item.m_stack, slot.x, slot.y);
        }
        else if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    /// <summary>The item taken on the pointer from a shown grid (with the amount dragged), as a drag out of its slot begins.</summary>
    internal void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    /// <summary>The dragged item let go outside the grids: the local player drops it in front of them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDropOutside()
    {
        var player = Player.m_localPlayer;
        if (m_dragItem != null && player != null) player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }

    void UpdateCraftingPanel()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
    }

    /// <summary>One row per recipe that makes a new item, and one per carried item a recipe can upgrade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateRecipeList(List<Recipe> recipes)
    {
        var player = Player.m_localPlayer;
        var previous = m_selectedRecipe;
        foreach (var row in m_recipeList) Destroy(row);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        foreach (var recipe in recipes)
        {
            AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
        int index = m_availableRecipes.FindIndex(r => r.Recipe == previous.Recipe && r.ItemData == previous.ItemData);
        SetRecipe(index >= 0 ? index : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        int index = m_availableRecipes.Count;
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        if (item != null) name += " " + (item.m_quality + 1);
        var button = ValheimStandIn.GameUI.Button(m_recipeListRoot, "Recipe", name);
        button.onClick.AddListener(() => SetRecipe(index));
        m_recipeList.Add(button.gameObject);
    }

    void SetRecipe(int index)
    {
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
    }

    /// <summary>Shows the selected recipe: name, description at the target quality, materials, and whether it can be made now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        var recipe = m_selectedRecipe.Recipe;
        if (recipe == null)
        {
            m_recipeName.text = "";
            m_recipeDecription.text = "";
            m_craftButton.interactable = false;
            foreach (var row in m_recipeRequirementList) row.SetActive(false);
            return;
        }
        var upgrade = m_selectedRecipe.ItemData;
        var item = upgrade ?? recipe.m_item.m_itemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        m_recipeName.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        m_recipeDecription.text = ItemDrop.ItemData.GetTooltip(item, quality, true, item.m_worldLevel);
        m_recipeIcon.sprite = recipe.m_item.m_itemData.GetIcon();
        m_qualityLevel.text = quality.ToString();
        m_upgradeItemQuality.text = upgrade != null ? upgrade.m_quality.ToString() : "";
        m_upgradeItemNextQuality.text = upgrade != null ? quality.ToString() : "";
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var req = i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            int amount = req != null && req.m_resItem != null ? req.GetAmount(quality) : 0;
            var row = m_recipeRequirementList[i];
            row.SetActive(amount > 0);
            if (amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            row.transform.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
            row.transform.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(name);
            row.transform.Find("res_amount").GetComponent<TMP_Text>().text = player.GetInventory().CountItems(name) + "/" + amount;
        }
        bool room = upgrade != null || player.GetInventory().HaveEmptySlot();
        m_craftButton.interactable = quality <= item.m_shared.m_maxQuality && room && player.HaveRequirements(recipe, false, quality);
        m_craftButton.GetComponentInChildren<TMP_Text>().text = upgrade != null ? "Upgrade" : "Craft";
    }

    void OnCraftPressed()
    {
        var player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(player);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        UpdateCraftingPanel();
    }

    /// <summary>
    /// Makes the pending recipe: checks the quality, the requirements (station level included) and the room,
    /// takes the materials, then upgrades the carried item in place or adds the new item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        var upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) return;
        var inventory = player.GetInventory();
        if (upgrade != null ? !inventory.ContainsItem(upgrade) : !inventory.HaveEmptySlot()) return;
        int multiplier = upgrade == null && m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (!player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, multiplier);
        string name = m_craftRecipe.m_item.m_itemData.m_shared.m_name;
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            inventory.Changed();
        }
        else if (inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * multiplier, quality, 0, player.GetPlayerID(), player.GetPlayerName()) == null)
            return;
        player.Message(MessageHud.MessageType.TopLeft, (upgrade != null ? "$msg_upgraded " : "$msg_crafted ") + name);
    }

    /// <summary>An item can be repaired at the station of its recipe's kind (its repair station, else its crafting station).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CanRepair(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (player == null || !item.m_shared.m_canBeReparied) return false;
        if (player.NoCostCheat()) return true;
        var station = player.GetCurrentCraftingStation();
        var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(item) : null;
        if (station == null || recipe == null) return false;
        var needed = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
        return needed != null && needed.m_name == station.m_name && station.GetLevel() >= recipe.m_minStationLevel;
    }

    /// <summary>Repairs the first worn item that this station can repair.</summary>
    void RepairOneItem()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_useDurability || item.m_durability >= item.GetMaxDurability() || !CanRepair(item)) continue;
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, "$msg_repaired " + item.m_shared.m_name);
            return;
        }
        player.Message(MessageHud.MessageType.Center, "$msg_doesnotneedrepair");
    }
}
