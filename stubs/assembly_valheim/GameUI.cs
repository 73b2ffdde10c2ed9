// Stand-in door for the host program (the real game has no such class): builds the game's screens (HUD, messages,
// chat, quick slots, the inventory and crafting screen, the pause menu, text input, popups, the raven) as plain UI
// objects, in place of the game's scene, and drags an item out of the open inventory for the host. Art is a blank
// placeholder sprite.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimStandIn
{
    public static class GameUI
    {
        static GameObject s_root;
        static Sprite s_placeholder;

        public static Sprite Placeholder => s_placeholder != null ? s_placeholder
            : s_placeholder = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));

        public static GameObject Rect(Transform parent, string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }

        public static TMP_Text Text(Transform parent, string name, string text)
        {
            var label = Rect(parent, name, new Vector2(200f, 30f)).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        public static Image Image(Transform parent, string name)
        {
            var image = Rect(parent, name, new Vector2(64f, 64f)).AddComponent<Image>();
            image.sprite = Placeholder;
            return image;
        }

        /// <summary>A button whose label is the text the host clicks it by.</summary>
        public static Button Button(Transform parent, string name, string label)
        {
            var go = Rect(parent, name, new Vector2(200f, 40f));
            go.AddComponent<Image>().sprite = Placeholder;
            var button = go.AddComponent<Button>();
            Text(go.transform, "Text", label);
            return button;
        }

        /// <summary>
        /// The player drags the item of that (shown) name out of their own grid in the open inventory and lets go
        /// outside it; false when the inventory is closed or the grid holds no such item.
        /// </summary>
        public static bool DragOut(string name)
        {
            var gui = InventoryGui.instance;
            var inventory = InventoryGui.IsVisible() ? gui.m_playerGrid.GetInventory() : null;
            var item = inventory?.GetAllItems().Find(i => Localization.instance.Localize(i.m_shared.m_name) == name);
            if (item == null) return false;
            gui.SetupDragItem(item, inventory, item.m_stack);
            gui.OnDropOutside();
            return true;
        }

        /// <summary>Builds every screen under one canvas; each wakes only once it is wired.</summary>
        public static void Build()
        {
            Destroy();
            s_root = new GameObject("_GUI", typeof(RectTransform));
            s_root.SetActive(false);
            s_root.AddComponent<Canvas>();
            var root = s_root.transform;

            var hud = Rect(root, "Hud", new Vector2(1920f, 1080f)).AddComponent<Hud>();
            hud.m_stats = Text(hud.transform, "Stats", "");
            hud.m_hoverName = Text(hud.transform, "HoverName", "");
            hud.m_statusEffectListRoot = (RectTransform)Rect(hud.transform, "StatusEffects", new Vector2(300f, 400f)).transform;
            var loading = Rect(hud.transform, "LoadingIndicator", new Vector2(64f, 64f));
            Image(loading.transform, "spinner");
            hud.m_loadingIndicator = loading.AddComponent<LoadingIndicator>();

            var messages = Rect(root, "MessageHud", new Vector2(1920f, 1080f)).AddComponent<MessageHud>();
            messages.m_messageCenterText = Text(messages.transform, "CenterText", "");
            messages.m_messageText = Text(messages.transform, "TopLeftText", "");

            Rect(root, "Chat", new Vector2(500f, 300f)).AddComponent<Chat>();
            Rect(root, "HotkeyBar", new Vector2(600f, 70f)).AddComponent<HotkeyBar>();
            BuildInventoryGui(root);
            BuildMenu(root);
            BuildTextInput(root);
            BuildPopup(root);
            s_root.AddComponent<Tutorial>();
            s_root.SetActive(true);
        }

        static void BuildInventoryGui(Transform root)
        {
            var gui = Rect(root, "InventoryGui", new Vector2(1920f, 1080f)).AddComponent<InventoryGui>();
            gui.m_root = Rect(gui.transform, "root", new Vector2(1920f, 1080f));
            var panel = gui.m_root.transform;
            gui.m_playerGrid = Rect(panel, "PlayerGrid", new Vector2(560f, 280f)).AddComponent<InventoryGrid>();
            gui.m_containerGrid = Rect(panel, "ContainerGrid", new Vector2(560f, 280f)).AddComponent<InventoryGrid>();
            var armor = Rect(panel, "ArmorPanel", new Vector2(200f, 150f));
            armor.AddComponent<Image>().sprite = Placeholder;
            gui.m_armor = Text(armor.transform, "Armor", "0");
            ((RectTransform)gui.m_armor.transform).sizeDelta = new Vector2(100f, 30f);

            gui.m_crafting = (RectTransform)Rect(panel, "Crafting", new Vector2(600f, 700f)).transform;
            gui.m_crafting.gameObject.AddComponent<Image>().sprite = Placeholder;
            var crafting = gui.m_crafting.transform;
            gui.m_recipeListRoot = (RectTransform)Rect(crafting, "RecipeList", new Vector2(250f, 600f)).transform;
            gui.m_recipeName = Text(crafting, "RecipeName", "");
            gui.m_recipeDecription = Text(crafting, "RecipeDescription", "");
            gui.m_recipeIcon = Image(crafting, "RecipeIcon");
            gui.m_qualityLevel = Text(crafting, "QualityLevel", "");
            gui.m_upgradeItemQuality = Text(crafting, "UpgradeItemQuality", "");
            gui.m_upgradeItemNextQuality = Text(crafting, "UpgradeItemNextQuality", "");
            gui.m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                var row = Rect(crafting, "res" + i, new Vector2(64f, 100f));
                Image(row.transform, "res_icon");
                Text(row.transform, "res_name", "");
                Text(row.transform, "res_amount", "");
                gui.m_recipeRequirementList[i] = row;
            }
            gui.m_craftButton = Button(crafting, "CraftButton", "Craft");
            gui.m_repairButton = Button(crafting, "RepairButton", "Repair");

            var split = Rect(root, "SplitDialog", new Vector2(400f, 200f));
            gui.m_splitDialog = split.AddComponent<InventoryGui.SplitDialog>();
            gui.m_splitDialog.m_splitSlider = Rect(split.transform, "Slider", new Vector2(300f, 20f)).AddComponent<Slider>();
            split.SetActive(false);
        }

        static void BuildMenu(Transform root)
        {
            var menu = Rect(root, "Menu", new Vector2(1920f, 1080f)).AddComponent<Menu>();
            menu.m_root = Rect(menu.transform, "MenuRoot", new Vector2(1920f, 1080f)).transform;
            menu.m_menuDialog = Rect(menu.m_root, "MenuDialog", new Vector2(400f, 500f)).transform;
            var entries = Rect(menu.m_menuDialog, "MenuEntries", new Vector2(300f, 400f)).transform;
            Button(entries, "Continue", "Continue").onClick.AddListener(menu.Hide);
            menu.m_menuDialog.gameObject.SetActive(false);
        }

        static void BuildTextInput(Transform root)
        {
            var input = Rect(root, "TextInput", new Vector2(600f, 200f)).AddComponent<TextInput>();
            input.m_panel = Rect(input.transform, "panel", new Vector2(600f, 200f));
            var field = Rect(input.m_panel.transform, "InputField", new Vector2(400f, 40f));
            var text = Text(field.transform, "Text", "");
            input.m_inputField = field.AddComponent<GUIFramework.GuiInputField>();
            input.m_inputField.textComponent = text;
            input.m_panel.SetActive(false);
        }

        static void BuildPopup(Transform root)
        {
            var popup = Rect(root, "UnifiedPopup", new Vector2(600f, 300f)).AddComponent<UnifiedPopup>();
            popup.m_panel = Rect(popup.transform, "panel", new Vector2(600f, 300f));
            popup.m_header = Text(popup.m_panel.transform, "Header", "");
            popup.m_text = Text(popup.m_panel.transform, "Text", "");
            popup.m_yesButton = Button(popup.m_panel.transform, "Yes", "Yes");
            popup.m_noButton = Button(popup.m_panel.transform, "No", "No");
            popup.m_panel.SetActive(false);
        }

        public static void Destroy()
        {
            if (s_root != null) Object.DestroyImmediate(s_root);
            s_root = null;
        }
    }
}
