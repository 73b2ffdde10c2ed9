/*
 * Builds and runs an in-game settings panel for the hammer mod by cloning Valheim's own widgets: a
 * main-menu button and label, the text-input dialog's field, the split dialog's slider, and the
 * crafting panel's background sprite. Tick runs once per frame. While the panel is closed, Tick
 * opens it when the settings shortcut is pressed and CanOpen allows it. While it is open, Tick
 * keeps the cursor free, closes the panel, or hands input to key capture. The panel is built
 * lazily on the first Open (EnsurePanel, then BuildPanel), and every control handler follows the
 * same order: write a config entry or a service value, call config.Save, set the status line, then
 * call Refresh so all texts are read again from config and services. Key binding rows pair a
 * ConfigEntry with a fixed default, and a captured key is checked against the other rows before it
 * is stored. The static Current lets IsVisible report on whichever instance has the panel open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Input;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Worthiness;
using BepInEx.Logging;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMjolnir.UI
{
    /// <summary>
    /// Owns one lazily built panel GameObject; Dispose closes the menu and destroys that panel.
    /// </summary>
    internal sealed class MjolnirSettingsMenu : IDisposable
    {
        private readonly ValheimMjolnir.Configuration.MjolnirConfig config;
        private readonly InputBindingService input;
        private readonly MjolnirAbilityController abilities;
        private readonly MjolnirWorthinessService worthiness;
        private readonly ManualLogSource logger;
        /// <summary>
        /// The row order here is the layout order in BuildPanel and the search order for binding
        /// conflicts.
        /// </summary>
        private readonly List<BindingRow> bindingRows;

        /// <summary>
        /// Stays null until EnsurePanel succeeds, so a non-null panel means every template and
        /// control has been created; Dispose sets it back to null.
        /// </summary>
        private GameObject panel;
        /// <summary>
        /// The parent of every cloned widget; it is stretched over the whole panel, so each widget
        /// position is an offset from the panel's center.
        /// </summary>
        private Transform entries;
        /// <summary>
        /// Captured once in EnsurePanel; every button, label, input and slider is an Instantiate
        /// copy of one of these four.
        /// </summary>
        private GameObject buttonTemplate;
        private GameObject labelTemplate;
        private GameObject inputTemplate;
        private GameObject sliderTemplate;
        /// <summary>
        /// Each button's label is rewritten by Refresh; Refresh checks every button for null and
        /// skips any that was not created.
        /// </summary>
        private Button bypassButton;
        private Button noStaminaButton;
        private Button oneShotKillButton;
        private Button modelSelectionButton;
        private Button storageAttachmentButton;
        private Button auxiliaryHudButton;
        private Button lightningBoltStyleButton;
        private Button lightningDistortionButton;
        private Button lightingModeButton;
        private Button mapIconButton;
        /// <summary>
        /// Slider values are pushed with SetValueWithoutNotify during refresh, so redrawing never
        /// calls back into the setters that save config.
        /// </summary>
        private Slider damageScaleSlider;
        private Slider lightningDistortionStrengthSlider;
        private Slider lightningDistortionLifetimeSlider;
        private TMP_Text distortionStrengthLabel;
        private TMP_Text distortionLifetimeLabel;
        private GuiInputField worthinessInput;
        private TMP_Text currentWorthinessText;
        private GuiInputField storedLightningInput;
        private TMP_Text currentStoredLightningText;
        private TMP_Text damageScaleText;
        private TMP_Text statusText;
        /// <summary>
        /// Non-null while the menu waits for a key to bind; Tick then routes input to
        /// TickKeyCapture, and Escape cancels the capture instead of closing the menu.
        /// </summary>
        private BindingRow captureTarget;
        /// <summary>
        /// Recorded in Open before the cursor is forced free, and restored in Close.
        /// </summary>
        private CursorLockMode previousCursorLock;
        private bool previousCursorVisible;
        private bool visible;

        internal MjolnirSettingsMenu(
            ValheimMjolnir.Configuration.MjolnirConfig config,
            InputBindingService input,
            MjolnirAbilityController abilities,
            MjolnirWorthinessService worthiness,
            ManualLogSource logger)
        {
            this.config = config;
            this.input = input;
            this.abilities = abilities;
            this.worthiness = worthiness;
            this.logger = logger;
            // Each third argument is what ResetBinding restores; it is kept here, not read from
            // the config entry. With 13 rows, BuildPanel puts 7 rows in the left column and 6 in
            // the right.
            bindingRows = new List<BindingRow>
            {
                new BindingRow("$jalledex_mjolnir_settings", config.OpenSettingsMenuKey, new KeyboardShortcut(KeyCode.F4)),
                new BindingRow("$jalledex_mjolnir_throw_recall", config.ThrowRecallKey, new KeyboardShortcut(KeyCode.H)),
                new BindingRow("$jalledex_mjolnir_lightning", config.LightningKey, new KeyboardShortcut(KeyCode.G)),
                new BindingRow("$jalledex_mjolnir_god_blast", config.GodBlastKey, new KeyboardShortcut(KeyCode.Alpha2, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_flight", config.FlightKey, new KeyboardShortcut(KeyCode.Y)),
                new BindingRow("$jalledex_mjolnir_crosshair_control", config.CrosshairControlKey, new KeyboardShortcut(KeyCode.J)),
                new BindingRow("$jalledex_mjolnir_overhead_slam", config.OverheadSlamKey, new KeyboardShortcut(KeyCode.B)),
                new BindingRow("$jalledex_mjolnir_grounded_lightning_rod", config.GroundedLightningRodKey, new KeyboardShortcut(KeyCode.Alpha3, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_lightning_step", config.LightningStepKey, new KeyboardShortcut(KeyCode.Alpha5, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_guard", config.GuardKey, new KeyboardShortcut(KeyCode.Alpha6, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_sentry", config.SentryKey, new KeyboardShortcut(KeyCode.L)),
                new BindingRow("$jalledex_mjolnir_cancel", config.CancelAbilityKey, new KeyboardShortcut(KeyCode.X)),
                new BindingRow("$menu_mjolnir_modifier", config.AbilityModifierKey, new KeyboardShortcut(KeyCode.LeftAlt)),
            };
        }

        /// <summary>
        /// Reads the static Current, so callers can ask without holding an instance; it is false
        /// when no menu has been opened or the last one was closed.
        /// </summary>
        internal static bool IsVisible => Current?.visible ?? false;

        /// <summary>
        /// Set by Open and cleared by Close, but only when Close runs on the same instance that set
        /// it.
        /// </summary>
        private static MjolnirSettingsMenu Current { get; set; }

        /// <summary>
        /// The order of checks matters. The settings-shortcut check runs before key capture, so
        /// pressing the current settings shortcut during a capture closes the menu rather than
        /// being recorded as a binding.
        /// </summary>
        internal void Tick()
        {
            if (visible)
            {
                // This is reapplied every frame, not only in Open, so any change made to the
                // cursor state between frames is undone while the panel is shown.
                ForceCursorAvailable();
                var player = Player.m_localPlayer;
                // The implicit bool check catches a destroyed Unity player object that the plain
                // null comparison would miss; death also closes the menu.
                if (player == null || !player || player.IsDead())
                {
                    Close();
                    return;
                }

                // Skipped while a confirmation popup is showing, so keys pressed for the popup do
                // not close the panel under it.
                if (!UnifiedPopup.IsVisible() && input.IsDown(input.OpenSettings))
                {
                    Close();
                    return;
                }

                // Capture takes the whole frame, which is why Escape below is not reached while a
                // key is being bound.
                if (captureTarget != null)
                {
                    TickKeyCapture();
                    return;
                }

                if (!UnifiedPopup.IsVisible() && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                    Close();
                return;
            }

            // A closed menu can only open when CanOpen allows it, so the shortcut is ignored while
            // other game UI has input.
            if (CanOpen() && input.IsDown(input.OpenSettings))
                Open();
        }

        /// <summary>
        /// Returns false when there is no live player, the player is dead, any of the listed game
        /// menus or popups is showing, or chat has focus; a null Chat.instance counts as no chat
        /// focus.
        /// </summary>
        private bool CanOpen()
        {
            var player = Player.m_localPlayer;
            return player != null && player && !player.IsDead() &&
                !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible() &&
                !Console.IsVisible() && !UnifiedPopup.IsVisible() &&
                (Chat.instance == null || !Chat.instance.HasFocus());
        }

        /// <summary>
        /// If EnsurePanel fails, nothing changes and the menu stays closed; a later press tries to
        /// build the panel again.
        /// </summary>
        private void Open()
        {
            if (!EnsurePanel())
                return;

            Current = this;
            visible = true;
            // Refresh runs before SetActive so the first shown frame already has the current
            // labels instead of the empty button texts left by BuildPanel.
            Refresh();
            panel.SetActive(true);
            // Moves the panel to the end of its siblings so it draws over the other children of
            // the same parent.
            panel.transform.SetAsLastSibling();
            // The cursor state must be saved before ForceCursorAvailable overwrites it, or Close
            // would restore the forced values.
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            ForceCursorAvailable();
            abilities.CancelActiveAbilitiesForSettings();
            // Selecting the first toggle gives keyboard and gamepad navigation a starting point;
            // it is skipped when there is no EventSystem.
            if (EventSystem.current != null && bypassButton != null)
                EventSystem.current.SetSelectedGameObject(bypassButton.gameObject);
        }

        /// <summary>
        /// Builds the panel once. Each failure logs and returns false without setting panel, so the
        /// next Open tries again.
        /// </summary>
        private bool EnsurePanel()
        {
            if (panel != null)
                return true;

            var menu = Menu.instance;
            if (menu == null || menu.m_menuDialog == null)
            {
                logger.LogWarning("Mjolnir settings could not open because Valheim's menu UI is not ready.");
                return false;
            }

            var dialog = menu.m_menuDialog;
            // Prefers the parent of the menu's root so the new panel sits beside it; otherwise it
            // falls back to the dialog's parent.
            var parent = menu.m_root.parent != null ? menu.m_root.parent : dialog.parent;
            var entryRoot = dialog.Find("MenuEntries");
            // The first Button and the first TMP_Text under the "MenuEntries" child become the
            // button and label templates; inactive children are searched too.
            var button = entryRoot != null ? entryRoot.GetComponentInChildren<Button>(true) : null;
            var text = entryRoot != null ? entryRoot.GetComponentInChildren<TMP_Text>(true) : null;
            var field = TextInput.instance != null ? TextInput.instance.m_inputField : null;
            var slider = InventoryGui.instance != null && InventoryGui.instance.m_splitDialog != null
                ? InventoryGui.instance.m_splitDialog.m_splitSlider
                : null;
            var backgroundTemplate = FindNativePanelImage();

            // All five are needed. Templates are only stored after this check, so a partial
            // failure leaves no half-set state.
            if (button == null || text == null || field == null || slider == null || backgroundTemplate == null)
            {
                logger.LogError("Mjolnir settings could not find Valheim's native panel, button, text, input-field, or slider assets.");
                return false;
            }

            buttonTemplate = button.gameObject;
            labelTemplate = text.gameObject;
            inputTemplate = field.gameObject;
            sliderTemplate = slider.gameObject;
            panel = CreateNativePanel(parent, backgroundTemplate);
            entries = CreateContentRoot(panel.transform);
            BuildPanel();
            return true;
        }

        /// <summary>
        /// Returns the crafting panel's own Image when it has a sprite. Otherwise it returns the
        /// child Image with a sprite and the largest rect area: for example, 400x300 (120000) beats
        /// 200x50 (10000). It returns null when the inventory GUI or any sprite image is missing.
        /// </summary>
        private static Image FindNativePanelImage()
        {
            var crafting = InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;
            if (crafting == null)
                return null;

            var directImage = crafting.GetComponent<Image>();
            if (directImage != null && directImage.sprite != null)
                return directImage;

            return crafting.GetComponentsInChildren<Image>(true)
                .Where(image => image.sprite != null)
                .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height)
                .FirstOrDefault();
        }

        /// <summary>
        /// Copies only the visual settings of the native image onto a fresh Image. The panel is
        /// 960x840, centered on its parent, and left inactive until Open shows it.
        /// </summary>
        private static GameObject CreateNativePanel(Transform parent, Image template)
        {
            var root = new GameObject("MjolnirSettingsMenu", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            root.transform.SetParent(parent, false);
            var image = root.GetComponent<Image>();
            image.sprite = template.sprite;
            image.material = template.material;
            image.color = template.color;
            image.type = template.type;
            image.preserveAspect = template.preserveAspect;
            // With raycastTarget on, clicks on empty parts of the panel land on the panel instead
            // of passing to UI behind it.
            image.raycastTarget = true;
            Position(root.GetComponent<RectTransform>(), Vector2.zero, new Vector2(960f, 840f));
            root.SetActive(false);
            return root;
        }

        /// <summary>
        /// Zero offsets with full anchors make the content area exactly match the panel's rect.
        /// </summary>
        private static Transform CreateContentRoot(Transform parent)
        {
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(parent, false);
            var rect = content.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return content.transform;
        }

        /// <summary>
        /// All coordinates are offsets from the panel's center, and the 840-unit-high panel spans y
        /// from -420 to 420. Buttons created with empty text get their labels from the next
        /// Refresh.
        /// </summary>
        private void BuildPanel()
        {
            CreateLabel("$jalledex_mjolnir_settings", new Vector2(-25f, 350f), new Vector2(500f, 36f), 24f, out var _);
            CreateButton("$menu_mjolnir_close", new Vector2(405f, 350f), new Vector2(100f, 30f), Close);

            CreateLabel("$menu_mjolnir_worthiness", new Vector2(0f, 315f), new Vector2(700f, 24f), 16f, out var _);
            // Toggle buttons are kept in fields because Refresh rewrites their text with the
            // current On/Off or mode value.
            bypassButton = CreateButton("", new Vector2(0f, 284f), new Vector2(620f, 30f), ToggleBypass);
            CreateLabel("$menu_mjolnir_bypass_hint", new Vector2(0f, 258f), new Vector2(760f, 20f), 12f, out var _);
            CreateLabel("$menu_mjolnir_manual_worthiness", new Vector2(-260f, 228f), new Vector2(220f, 24f), 14f, out var _);
            currentWorthinessText = CreateLabel("", new Vector2(120f, 228f), new Vector2(390f, 24f), 14f, out var _);
            CreateWorthinessInput(new Vector2(-250f, 197f));
            CreateButton("$menu_mjolnir_apply", new Vector2(80f, 197f), new Vector2(120f, 28f), ApplyWorthiness);
            CreateLabel("$menu_mjolnir_valid_range", new Vector2(-250f, 164f), new Vector2(240f, 20f), 12f, out var _);
            CreateButton("$menu_mjolnir_reset_base", new Vector2(95f, 164f), new Vector2(210f, 28f), ConfirmResetWorthiness);

            CreateLabel("$menu_mjolnir_gameplay", new Vector2(0f, 130f), new Vector2(700f, 24f), 16f, out var _);
            noStaminaButton = CreateButton("", new Vector2(0f, 101f), new Vector2(500f, 26f), ToggleNoStaminaCost);
            oneShotKillButton = CreateButton("", new Vector2(0f, 72f), new Vector2(500f, 26f), ToggleOneShotKill);
            CreateLabel("$menu_mjolnir_base_damage", new Vector2(-290f, 42f), new Vector2(180f, 22f), 13f, out var _);
            CreateDamageScaleSlider(new Vector2(15f, 42f));
            damageScaleText = CreateLabel("", new Vector2(230f, 42f), new Vector2(130f, 22f), 12f, out var _);
            CreateLabel("$hud_mjolnir_stored_lightning", new Vector2(-300f, 12f), new Vector2(170f, 22f), 13f, out var _);
            currentStoredLightningText = CreateLabel("", new Vector2(-145f, 12f), new Vector2(120f, 22f), 12f, out var _);
            CreateStoredLightningInput(new Vector2(20f, 12f));
            CreateButton("$menu_mjolnir_set", new Vector2(160f, 12f), new Vector2(90f, 28f), ApplyStoredLightning);

            CreateLabel("$menu_mjolnir_presentation", new Vector2(0f, -25f), new Vector2(700f, 24f), 16f, out var _);
            // The y returned below the last presentation row places the note under it and pushes
            // the key-binding section down; adding toggles moves everything below them.
            var presentationBottom = CreatePresentationButtons(-54f);
            CreateLabel("$menu_mjolnir_saved_immediately", new Vector2(0f, presentationBottom), new Vector2(700f, 20f), 12f, out var _);

            // With the current four presentation toggles, presentationBottom is -84, so the
            // heading sits at -113 and the first binding row at -142. Seven rows at 27 units each
            // end at -304, above the status line at -394.
            var bindingFirstRow = presentationBottom - 29f;
            CreateLabel("$menu_mjolnir_key_bindings", new Vector2(-90f, bindingFirstRow), new Vector2(700f, 24f), 16f, out var _);
            var visibleRows = bindingRows.Where(IsBindingVisible).ToList();
            // This is the row count rounded up, so the left column gets the extra row (13 rows
            // give 7 and 6). With no rows it is 0, but then the loop body never runs, so there is
            // no division by zero.
            var rowsPerColumn = (visibleRows.Count + 1) / 2;
            for (var index = 0; index < visibleRows.Count; index++)
            {
                var row = visibleRows[index];
                // For example, index 8 with 7 rows per column gives column 1 and rowIndex 1, so it
                // is drawn 470 units to the right on the second line.
                var column = index / rowsPerColumn;
                var rowIndex = index % rowsPerColumn;
                var x = column * 470f;
                var y = bindingFirstRow - 29f - rowIndex * 27f;
                CreateLabel(row.Name, new Vector2(-370f + x, y), new Vector2(170f, 22f), 12f, out var _);
                // row is declared inside the loop body, so each lambda keeps its own row rather
                // than the last one.
                row.ChangeButton = CreateButton("", new Vector2(-215f + x, y), new Vector2(130f, 24f), () => BeginCapture(row));
                CreateButton("$menu_mjolnir_reset", new Vector2(-105f + x, y), new Vector2(80f, 24f), () => ResetBinding(row));
            }

            statusText = CreateLabel("", new Vector2(0f, -394f), new Vector2(860f, 22f), 12f, out var _);
        }

        /// <summary>
        /// Each entry creates one toggle and stores it in its field. The toggles are laid out in
        /// centered rows of up to four, and the method returns the y just below the last row.
        /// </summary>
        private float CreatePresentationButtons(float firstRowY)
        {
            var toggles = new List<Action<Vector2, Vector2>>
            {
                (position, size) => modelSelectionButton = CreateButton("", position, size, ToggleModelSelection),
                (position, size) => auxiliaryHudButton = CreateButton("", position, size, ToggleAuxiliaryHud),
                (position, size) => storageAttachmentButton = CreateButton("", position, size, ToggleStorageAttachment),
                (position, size) => mapIconButton = CreateButton("", position, size, ToggleMapIcon),
            };

            const int columns = 4;
            const float gap = 16f;
            const float rowSpacing = 30f;
            for (var row = 0; row * columns < toggles.Count; row++)
            {
                var first = row * columns;
                var count = Math.Min(columns, toggles.Count - first);
                // Fewer buttons in a row get wider ones. With four buttons, width is 190 and pitch
                // is 206, so left is -309 and the x values are -309, -103, 103 and 309.
                var width = count switch
                {
                    1 => 400f,
                    2 => 400f,
                    3 => 260f,
                    _ => 190f,
                };
                var pitch = width + gap;
                var left = -((count - 1) * pitch) / 2f;
                for (var index = 0; index < count; index++)
                    toggles[first + index](new Vector2(left + index * pitch, firstRowY - row * rowSpacing), new Vector2(width, 26f));
            }

            // A ceiling division, so five toggles would give 2 rows and move the returned y down
            // by 60.
            var rowCount = (toggles.Count + columns - 1) / columns;
            return firstRowY - rowCount * rowSpacing;
        }

        /// <summary>
        /// The split dialog's slider is cloned, so its value-changed event is replaced first to
        /// drop listeners copied from the template. The slider runs in whole steps from 1 to 10 to
        /// match the clamp in SetDamageScale.
        /// </summary>
        private void CreateDamageScaleSlider(Vector2 position)
        {
            var sliderObject = UnityEngine.Object.Instantiate(sliderTemplate, entries, false);
            sliderObject.name = "MjolnirDamageScaleSlider";
            damageScaleSlider = sliderObject.GetComponent<Slider>();
            damageScaleSlider.onValueChanged = new Slider.SliderEvent();
            damageScaleSlider.minValue = 1f;
            damageScaleSlider.maxValue = 10f;
            damageScaleSlider.wholeNumbers = true;
            damageScaleSlider.onValueChanged.AddListener(SetDamageScale);
            var navigation = damageScaleSlider.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            damageScaleSlider.navigation = navigation;
            Position(sliderObject.GetComponent<RectTransform>(), position, new Vector2(250f, 24f));
            sliderObject.SetActive(true);
        }

        /// <summary>
        /// Same cloning steps as the damage slider, but the value is continuous from 0 to the given
        /// maximum, and the caller gets the slider through the out parameter.
        /// </summary>
        private void CreateDistortionSlider(string name, Vector2 position, float maximum, out Slider slider, UnityAction<float> changed)
        {
            var sliderObject = UnityEngine.Object.Instantiate(sliderTemplate, entries, false);
            sliderObject.name = name;
            slider = sliderObject.GetComponent<Slider>();
            slider.onValueChanged = new Slider.SliderEvent();
            slider.minValue = 0f;
            slider.maxValue = maximum;
            slider.wholeNumbers = false;
            slider.onValueChanged.AddListener(changed);
            var navigation = slider.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            slider.navigation = navigation;
            Position(sliderObject.GetComponent<RectTransform>(), position, new Vector2(250f, 24f));
            sliderObject.SetActive(true);
        }

        /// <summary>
        /// The field only accepts decimal input, and the 6-character limit still fits "100.00", the
        /// top of the valid range.
        /// </summary>
        private void CreateWorthinessInput(Vector2 position)
        {
            var fieldObject = UnityEngine.Object.Instantiate(inputTemplate, entries, false);
            fieldObject.name = "MjolnirWorthinessInput";
            worthinessInput = fieldObject.GetComponent<GuiInputField>();
            StripInheritedListeners(worthinessInput);
            worthinessInput.contentType = TMP_InputField.ContentType.DecimalNumber;
            worthinessInput.characterLimit = 6;
            Position(fieldObject.GetComponent<RectTransform>(), position, new Vector2(155f, 38f));
            fieldObject.SetActive(true);
        }

        /// <summary>
        /// Same cloning as the worthiness field, with a narrower box; range checks happen in
        /// ApplyStoredLightning, not in the field.
        /// </summary>
        private void CreateStoredLightningInput(Vector2 position)
        {
            var fieldObject = UnityEngine.Object.Instantiate(inputTemplate, entries, false);
            fieldObject.name = "MjolnirStoredLightningInput";
            storedLightningInput = fieldObject.GetComponent<GuiInputField>();
            StripInheritedListeners(storedLightningInput);
            storedLightningInput.contentType = TMP_InputField.ContentType.DecimalNumber;
            storedLightningInput.characterLimit = 6;
            Position(fieldObject.GetComponent<RectTransform>(), position, new Vector2(110f, 36f));
            fieldObject.SetActive(true);
        }

        /// <summary>
        /// Instantiate copies the text-input dialog's serialized event listeners, so all three
        /// events are replaced to keep typing or submitting from running that dialog's handlers.
        /// </summary>
        private static void StripInheritedListeners(GuiInputField field)
        {
            field.onValueChanged = new TMP_InputField.OnChangeEvent();
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            field.onSubmit = new TMP_InputField.SubmitEvent();
        }

        /// <summary>
        /// The cloned menu button's click event is replaced, so only the given action runs. An
        /// empty text gives an empty label until Refresh fills it.
        /// </summary>
        private Button CreateButton(string text, Vector2 position, Vector2 size, Action action)
        {
            var buttonObject = UnityEngine.Object.Instantiate(buttonTemplate, entries, false);
            buttonObject.name = "MjolnirSettingsButton";
            var button = buttonObject.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            // AddListener needs a UnityAction, so the plain Action is wrapped in a lambda.
            button.onClick.AddListener(() => action());
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            button.navigation = navigation;
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = Localize(text);
                // Auto-sizing between 10 and 18 lets long localized texts such as "Label: Value"
                // fit the fixed button width.
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 18f;
            }
            Position(buttonObject.GetComponent<RectTransform>(), position, size);
            buttonObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// The label is left aligned inside its box, so position is the center of the box, not
        /// where the text starts.
        /// </summary>
        private TMP_Text CreateLabel(string text, Vector2 position, Vector2 size, float fontSize, out GameObject labelObject)
        {
            labelObject = UnityEngine.Object.Instantiate(labelTemplate, entries, false);
            labelObject.name = "MjolnirSettingsLabel";
            var label = labelObject.GetComponent<TMP_Text>();
            label.text = Localize(text);
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Left;
            Position(labelObject.GetComponent<RectTransform>(), position, size);
            labelObject.SetActive(true);
            return label;
        }

        /// <summary>
        /// Center anchors and pivot make position an offset from the parent's center. The scale is
        /// reset because a clone may carry its template's scale.
        /// </summary>
        private static void Position(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            rect.localScale = Vector3.one;
        }

        /// <summary>
        /// Returns early without a live player, so no text changes. Each control is null-checked,
        /// so this is harmless before BuildPanel or for controls never built.
        /// </summary>
        private void Refresh()
        {
            var player = Player.m_localPlayer;
            if (player == null || !player)
                return;

            var level = worthiness.GetWorthinessLevel(player);
            if (worthinessInput != null)
                worthinessInput.text = level.ToString("0.##", CultureInfo.InvariantCulture);
            if (currentWorthinessText != null)
            {
                // The tier comes from the level, e.g. a level of 42.5 shows "42.5 / 100 (tier
                // name)" with the name localized.
                var tier = MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(WorthinessTierPolicy.FromLevel(level)));
                currentWorthinessText.text = $"{Localize("$menu_mjolnir_current")}: {level:0.##} / {100f:0}  ({tier})";
            }
            var storedLightning = abilities.Passives.Charge;
            if (currentStoredLightningText != null)
                currentStoredLightningText.text = $"{storedLightning:0.##} / {config.AbsorptionChargeCap.Value:0}";
            if (storedLightningInput != null && !storedLightningInput.isFocused)
                storedLightningInput.text = storedLightning.ToString("0.##", CultureInfo.InvariantCulture);

            if (bypassButton != null)
                SetButtonText(bypassButton, Localize("$menu_mjolnir_bypass") + ": " + OnOff(config.BypassWorthinessProgression.Value));
            if (noStaminaButton != null)
                SetButtonText(noStaminaButton, Localize("$menu_mjolnir_no_stamina") + ": " + OnOff(config.NoStaminaCost.Value));
            if (oneShotKillButton != null)
                SetButtonText(oneShotKillButton, Localize("$menu_mjolnir_one_shot") + ": " + OnOff(config.OneShotKill.Value));
            if (auxiliaryHudButton != null)
                SetButtonText(auxiliaryHudButton, Localize("$menu_mjolnir_aux_hud") + ": " + OnOff(config.ShowAbilityHud.Value));
            if (modelSelectionButton != null)
                SetButtonText(modelSelectionButton, Localize("$menu_mjolnir_model") + ": " + ModelDisplayName(config.Model.Value));
            if (storageAttachmentButton != null)
                SetButtonText(storageAttachmentButton, Localize("$menu_mjolnir_holster") + ": " + StorageAttachmentDisplayName(config.StorageAttachmentMode.Value));
            if (lightningBoltStyleButton != null)
                SetButtonText(lightningBoltStyleButton, Localize("$menu_mjolnir_bolts") + ": " + BoltStyleDisplayName(config.LightningBoltStyle.Value));
            if (lightningDistortionButton != null)
                SetButtonText(lightningDistortionButton, Localize("$menu_mjolnir_distortion") + ": " + OnOff(config.LightningDistortion.Value));
            if (lightingModeButton != null)
                SetButtonText(lightingModeButton, Localize("$menu_mjolnir_lighting") + ": " + LightingModeDisplayName(config.LightingMode.Value));
            if (mapIconButton != null)
                SetButtonText(mapIconButton, Localize("$menu_mjolnir_map_icon") + ": " + OnOff(config.ShowHammerMapMarker.Value));
            UpdateDamageScalePresentation();
            UpdateDistortionPresentation();
            foreach (var row in bindingRows)
            {
                if (row.ChangeButton != null)
                    SetButtonText(row.ChangeButton, ReferenceEquals(captureTarget, row) ? "$menu_mjolnir_press_key" : FormatShortcut(row.Entry.Value));
            }
        }

        /// <summary>
        /// Localize passes non-token text through unchanged, so already-localized strings are safe
        /// to pass here.
        /// </summary>
        private static void SetButtonText(Button button, string text)
        {
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
                label.text = Localize(text);
        }

        /// <summary>
        /// Only strings that start with "$" are looked up, and only when Localization exists;
        /// anything else, including an empty string, is returned as given.
        /// </summary>
        private static string Localize(string text)
        {
            return text.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null
                ? Localization.instance.Localize(text)
                : text;
        }

        private static string OnOff(bool enabled) => Localize(enabled ? "$menu_mjolnir_on" : "$menu_mjolnir_off");

        /// <summary>
        /// The localized token supplies the format placeholders, and the arguments are formatted
        /// with the invariant culture.
        /// </summary>
        private static string FormatText(string token, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, Localize(token), args);

        /// <summary>
        /// The same order is used by every toggle: flip the value, save, choose a status from the
        /// new value, then Refresh. Here IsLiving selects the living or saved wording.
        /// </summary>
        private void ToggleBypass()
        {
            config.BypassWorthinessProgression.Value = !config.BypassWorthinessProgression.Value;
            config.Save();
            if (!config.BypassWorthinessProgression.Value)
            {
                SetStatus(worthiness.IsLiving ? "$menu_mjolnir_bypass_living_off" : "$menu_mjolnir_bypass_saved_off");
            }
            else
            {
                SetStatus(worthiness.IsLiving ? "$menu_mjolnir_bypass_living_on" : "$menu_mjolnir_bypass_saved_on");
            }
            Refresh();
        }

        private void ToggleNoStaminaCost()
        {
            config.NoStaminaCost.Value = !config.NoStaminaCost.Value;
            config.Save();
            // The wording is inverted on purpose: turning NoStaminaCost on reports that the
            // stamina cost is off.
            SetStatus(config.NoStaminaCost.Value ? "$menu_mjolnir_stamina_off_status" : "$menu_mjolnir_stamina_on_status");
            Refresh();
        }

        private void ToggleOneShotKill()
        {
            config.OneShotKill.Value = !config.OneShotKill.Value;
            config.Save();
            SetStatus(config.OneShotKill.Value ? "$menu_mjolnir_one_shot_on_status" : "$menu_mjolnir_one_shot_off_status");
            Refresh();
        }

        private void ToggleAuxiliaryHud()
        {
            config.ShowAbilityHud.Value = !config.ShowAbilityHud.Value;
            config.Save();
            SetStatus(config.ShowAbilityHud.Value ? "$menu_mjolnir_hud_shown" : "$menu_mjolnir_hud_hidden");
            Refresh();
        }

        private void ToggleModelSelection()
        {
            // MjolnirModelCatalog.Next decides the cycle order; this method only stores and
            // reports the result.
            config.Model.Value = MjolnirModelCatalog.Next(config.Model.Value);
            config.Save();
            SetStatus(FormatText("$menu_mjolnir_model_status", ModelDisplayName(config.Model.Value)));
            Refresh();
        }

        /// <summary>
        /// Any value other than Legacy or Ornate shows the default model name.
        /// </summary>
        private static string ModelDisplayName(MjolnirModelSelection selection) =>
            Localize(selection switch
            {
                MjolnirModelSelection.Legacy => "$menu_mjolnir_model_legacy",
                MjolnirModelSelection.Ornate => "$menu_mjolnir_model_ornate",
                _ => "$menu_mjolnir_model_default",
            });

        private void ToggleStorageAttachment()
        {
            // A two-state toggle: Hip becomes Normal, and any other value becomes Hip.
            config.StorageAttachmentMode.Value = config.StorageAttachmentMode.Value == MjolnirStorageAttachmentMode.Hip
                ? MjolnirStorageAttachmentMode.Normal
                : MjolnirStorageAttachmentMode.Hip;
            config.Save();
            SetStatus(config.StorageAttachmentMode.Value == MjolnirStorageAttachmentMode.Hip
                ? "$menu_mjolnir_holster_waist_status"
                : "$menu_mjolnir_holster_back_status");
            Refresh();
        }

        private static string StorageAttachmentDisplayName(MjolnirStorageAttachmentMode mode) =>
            Localize(mode == MjolnirStorageAttachmentMode.Hip ? "$menu_mjolnir_holster_waist" : "$menu_mjolnir_holster_normal");

        private void ToggleMapIcon()
        {
            config.ShowHammerMapMarker.Value = !config.ShowHammerMapMarker.Value;
            config.Save();
            SetStatus(config.ShowHammerMapMarker.Value ? "$menu_mjolnir_map_shown" : "$menu_mjolnir_map_hidden");
            Refresh();
        }

        private void ToggleLightningBoltStyle()
        {
            // Layered becomes Unified, and any other value becomes Layered.
            config.LightningBoltStyle.Value = config.LightningBoltStyle.Value == LightningBoltStyle.Layered
                ? LightningBoltStyle.Unified
                : LightningBoltStyle.Layered;
            config.Save();
            SetStatus(config.LightningBoltStyle.Value == LightningBoltStyle.Unified
                ? "$menu_mjolnir_bolts_unified_status"
                : "$menu_mjolnir_bolts_layered_status");
            Refresh();
        }

        private static string BoltStyleDisplayName(LightningBoltStyle style) =>
            Localize(style == LightningBoltStyle.Unified ? "$menu_mjolnir_bolts_unified" : "$menu_mjolnir_bolts_layered");

        private void ToggleLightingMode()
        {
            // BoneFollowing becomes Legacy, and any other value becomes BoneFollowing.
            config.LightingMode.Value = config.LightingMode.Value == LightingMode.BoneFollowing
                ? LightingMode.Legacy
                : LightingMode.BoneFollowing;
            config.Save();
            SetStatus(config.LightingMode.Value == LightingMode.BoneFollowing
                ? "$menu_mjolnir_lighting_bone_status"
                : "$menu_mjolnir_lighting_legacy_status");
            Refresh();
        }

        private static string LightingModeDisplayName(LightingMode mode) =>
            Localize(mode == LightingMode.BoneFollowing ? "$menu_mjolnir_lighting_bone" : "$menu_mjolnir_lighting_legacy");

        /// <summary>
        /// Flips the flag that UpdateDistortionPresentation and Refresh show; the strength and
        /// lifetime values are kept.
        /// </summary>
        private void ToggleLightningDistortion()
        {
            config.LightningDistortion.Value = !config.LightningDistortion.Value;
            config.Save();
            SetStatus(config.LightningDistortion.Value ? "$menu_mjolnir_distortion_on_status" : "$menu_mjolnir_distortion_off_status");
            Refresh();
        }

        /// <summary>
        /// Snaps to steps of 0.05 and clamps to 0..10; for example, 3.337 becomes 66.74, rounds to
        /// 67, and gives 3.35.
        /// </summary>
        private void SetLightningDistortionStrength(float requested)
        {
            var snapped = Mathf.Clamp(Mathf.Round(requested * 20f) / 20f, 0f, 10f);
            config.LightningDistortionStrength.Value = snapped;
            config.Save();
            UpdateDistortionPresentation();
            SetStatus(FormatText("$menu_mjolnir_distortion_strength_status", snapped.ToString("0.00", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Same 0.05 snapping, clamped to 0..5. A result of 0 is reported with the follow-bolt
        /// message instead of a duration.
        /// </summary>
        private void SetLightningDistortionLifetime(float requested)
        {
            var snapped = Mathf.Clamp(Mathf.Round(requested * 20f) / 20f, 0f, 5f);
            config.LightningDistortionLifetime.Value = snapped;
            config.Save();
            UpdateDistortionPresentation();
            SetStatus(snapped <= 0f
                ? Localize("$menu_mjolnir_distortion_follow_status")
                : FormatText("$menu_mjolnir_distortion_lifetime_status", snapped.ToString("0.00", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Rounds to a whole multiplier in 1..10, e.g. 3.6 becomes 4. The status changes when
        /// OneShotKill is on, to show the value is overridden.
        /// </summary>
        private void SetDamageScale(float requested)
        {
            var snapped = Mathf.Clamp(
                Mathf.Round(requested),
                1f,
                10f);
            config.GameplayDamageScale.Value = snapped;
            config.Save();
            UpdateDamageScalePresentation();
            SetStatus(config.OneShotKill.Value
                ? FormatText("$menu_mjolnir_damage_override_status", snapped.ToString("0", CultureInfo.InvariantCulture))
                : FormatText("$menu_mjolnir_damage_status", snapped.ToString("0", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The shown value comes from MjolnirDamageScaling.GetMultiplier(config), not straight from
        /// the config entry. SetValueWithoutNotify keeps this from calling SetDamageScale and
        /// saving again.
        /// </summary>
        private void UpdateDamageScalePresentation()
        {
            var multiplier = MjolnirDamageScaling.GetMultiplier(config);
            damageScaleSlider?.SetValueWithoutNotify(multiplier);

            if (damageScaleText == null)
                return;

            if (config.OneShotKill.Value)
            {
                damageScaleText.text = FormatText("$menu_mjolnir_damage_overridden", multiplier.ToString("0", CultureInfo.InvariantCulture));
                return;
            }

            // When the world has more than one hammer, the text adds the crowd multiplier and the
            // count; otherwise it is just the multiplier, e.g. "4x".
            var totalCount = MjolnirDamageScaling.GetWorldHammerCount();
            damageScaleText.text = totalCount > 1
                ? FormatText("$menu_mjolnir_crowd_damage",
                    multiplier.ToString("0", CultureInfo.InvariantCulture),
                    MjolnirDamageScaling.GetCrowdMultiplier().ToString("0.00", CultureInfo.InvariantCulture),
                    totalCount)
                : $"{multiplier:0}x";
        }

        /// <summary>
        /// Values are clamped to the slider ranges before display, so an out-of-range config value
        /// is shown at the nearest end; the clamped value is not saved back.
        /// </summary>
        private void UpdateDistortionPresentation()
        {
            var strength = Mathf.Clamp(config.LightningDistortionStrength.Value, 0f, 10f);
            var lifetime = Mathf.Clamp(config.LightningDistortionLifetime.Value, 0f, 5f);
            lightningDistortionStrengthSlider?.SetValueWithoutNotify(strength);
            lightningDistortionLifetimeSlider?.SetValueWithoutNotify(lifetime);
            if (distortionStrengthLabel != null)
                distortionStrengthLabel.text = $"{strength:0.00}x";
            if (distortionLifetimeLabel != null)
            {
                distortionLifetimeLabel.text = lifetime <= 0f
                    ? Localize("$menu_mjolnir_follow_bolt")
                    : $"{lifetime:0.00}s";
            }
        }

        /// <summary>
        /// Checks run in order: unparsable, NaN or infinite text gives the invalid message, then
        /// values outside 0..100 give the range message. For example, "abc" is invalid and "150" is
        /// out of range.
        /// </summary>
        private void ApplyWorthiness()
        {
            if (worthinessInput == null ||
                string.IsNullOrWhiteSpace(worthinessInput.text) ||
                !float.TryParse(worthinessInput.text, NumberStyles.Float, CultureInfo.InvariantCulture, out var requested) ||
                float.IsNaN(requested) || float.IsInfinity(requested))
            {
                SetStatus("$menu_mjolnir_invalid_worthiness");
                return;
            }
            if (requested < 0f || requested > 100f)
            {
                SetStatus("$menu_mjolnir_worthiness_range");
                return;
            }

            var player = Player.m_localPlayer;
            // A false result from TrySetWorthiness shows the no-player message even when a player
            // exists.
            if (player == null || !worthiness.TrySetWorthiness(player, requested, out var effective))
            {
                SetStatus("$menu_mjolnir_no_player");
                return;
            }

            // The status shows the value the service reports as effective, which can differ from
            // what was typed.
            SetStatus(worthiness.IsLiving
                ? FormatText("$menu_mjolnir_worthiness_set_living", effective.ToString("0.##", CultureInfo.InvariantCulture))
                : FormatText("$menu_mjolnir_worthiness_set", effective.ToString("0.##", CultureInfo.InvariantCulture)));
            Refresh();
        }

        /// <summary>
        /// The upper limit is read from AbsorptionChargeCap each time, so it follows config
        /// changes. The status shows the amount SetCharge returns, not the typed value.
        /// </summary>
        private void ApplyStoredLightning()
        {
            var limit = config.AbsorptionChargeCap.Value;
            if (storedLightningInput == null ||
                string.IsNullOrWhiteSpace(storedLightningInput.text) ||
                !float.TryParse(storedLightningInput.text, NumberStyles.Float, CultureInfo.InvariantCulture, out var requested) ||
                float.IsNaN(requested) || float.IsInfinity(requested))
            {
                SetStatus(FormatText("$menu_mjolnir_invalid_charge", limit.ToString("0", CultureInfo.InvariantCulture)));
                return;
            }

            if (requested < 0f || requested > limit)
            {
                SetStatus(FormatText("$menu_mjolnir_charge_range", limit.ToString("0", CultureInfo.InvariantCulture)));
                return;
            }

            var applied = abilities.Passives.SetCharge(requested);
            SetStatus(FormatText("$menu_mjolnir_charge_set", applied.ToString("0.##", CultureInfo.InvariantCulture)));
            Refresh();
        }

        /// <summary>
        /// Without a popup system there is no confirmation, so the reset is refused with a status
        /// message instead of running unconfirmed.
        /// </summary>
        private void ConfirmResetWorthiness()
        {
            if (!UnifiedPopup.IsAvailable())
            {
                SetStatus("$menu_mjolnir_popup_unavailable");
                return;
            }

            UnifiedPopup.Push(new YesNoPopup(
                Localize("$menu_mjolnir_reset_worthiness"),
                worthiness.IsLiving ? Localize("$menu_mjolnir_reset_living_prompt") : Localize("$menu_mjolnir_reset_saved_prompt"),
                () =>
                {
                    // If there is no player or the reset fails, no status is set, but the popup is
                    // still popped.
                    var player = Player.m_localPlayer;
                    if (player != null && worthiness.ResetWorthiness(player, out var effective))
                    {
                        SetStatus(worthiness.IsLiving
                            ? FormatText("$menu_mjolnir_reset_living_status", effective.ToString("0.##", CultureInfo.InvariantCulture))
                            : FormatText("$menu_mjolnir_reset_saved_status", effective.ToString("0.##", CultureInfo.InvariantCulture)));
                        Refresh();
                    }
                    UnifiedPopup.Pop();
                },
                UnifiedPopup.Pop));
        }

        /// <summary>
        /// Only marks the row. Tick reads keys on later frames, and Refresh shows the prompt on the
        /// row's button.
        /// </summary>
        private void BeginCapture(BindingRow row)
        {
            captureTarget = row;
            SetStatus("$menu_mjolnir_capture_prompt");
            Refresh();
        }

        private void TickKeyCapture()
        {
            if (captureTarget == null)
                return;
            // Escape is checked first and is also skipped in the loop below, so it can never be
            // bound.
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                captureTarget = null;
                SetStatus("$menu_mjolnir_binding_cancelled");
                Refresh();
                return;
            }

            // Scans every KeyCode, including mouse and joystick button codes, each frame. The
            // first pressed one in enum order wins, and modifier keys alone are never recorded.
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>())
            {
                if (key == KeyCode.None || key == KeyCode.Escape || IsModifier(key) || !UnityEngine.Input.GetKeyDown(key))
                    continue;

                var shortcut = new KeyboardShortcut(key, ActiveModifiers().ToArray());
                // captureTarget is cleared before AssignBinding so its Refresh shows the new
                // shortcut instead of the prompt.
                var target = captureTarget;
                captureTarget = null;
                AssignBinding(target, shortcut);
                return;
            }
        }

        private bool IsBindingVisible(BindingRow row) => true;

        /// <summary>
        /// Searches the other rows with SameShortcut. With no conflict the shortcut is applied at
        /// once. Without a popup the change is refused. Otherwise the player is asked, and
        /// confirming leaves the conflicting row's binding unchanged, so both rows then share the
        /// shortcut.
        /// </summary>
        private void AssignBinding(BindingRow target, KeyboardShortcut shortcut)
        {
            var conflict = bindingRows.FirstOrDefault(row => !ReferenceEquals(row, target) && SameShortcut(row.Entry.Value, shortcut));
            if (conflict == null)
            {
                ApplyBinding(target, shortcut);
                return;
            }

            if (!UnifiedPopup.IsAvailable())
            {
                SetStatus(FormatText("$menu_mjolnir_binding_taken", FormatShortcut(shortcut), Localize(conflict.Name)));
                Refresh();
                return;
            }

            UnifiedPopup.Push(new YesNoPopup(
                Localize("$menu_mjolnir_binding_conflict"),
                FormatText("$menu_mjolnir_binding_conflict_prompt", FormatShortcut(shortcut), Localize(conflict.Name)),
                () =>
                {
                    ApplyBinding(target, shortcut);
                    UnifiedPopup.Pop();
                },
                () =>
                {
                    SetStatus("$menu_mjolnir_binding_cancelled");
                    Refresh();
                    UnifiedPopup.Pop();
                }));
        }

        /// <summary>
        /// The entry is written and saved before the status and Refresh read it back through
        /// FormatShortcut.
        /// </summary>
        private void ApplyBinding(BindingRow row, KeyboardShortcut shortcut)
        {
            row.Entry.Value = shortcut;
            config.Save();
            SetStatus(FormatText("$menu_mjolnir_binding_set", Localize(row.Name), FormatShortcut(shortcut)));
            Refresh();
        }

        /// <summary>
        /// Restores the default from the row without a conflict check, so a default can match
        /// another row's current binding.
        /// </summary>
        private void ResetBinding(BindingRow row)
        {
            row.Entry.Value = row.DefaultValue;
            config.Save();
            SetStatus(FormatText("$menu_mjolnir_binding_reset", Localize(row.Name), FormatShortcut(row.DefaultValue)));
            Refresh();
        }

        /// <summary>
        /// Returns at most one key per pair and prefers the left key when both are held, always in
        /// the order Shift, Control, Alt.
        /// </summary>
        private static IEnumerable<KeyCode> ActiveModifiers()
        {
            if (UnityEngine.Input.GetKey(KeyCode.LeftShift)) yield return KeyCode.LeftShift;
            else if (UnityEngine.Input.GetKey(KeyCode.RightShift)) yield return KeyCode.RightShift;
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl)) yield return KeyCode.LeftControl;
            else if (UnityEngine.Input.GetKey(KeyCode.RightControl)) yield return KeyCode.RightControl;
            if (UnityEngine.Input.GetKey(KeyCode.LeftAlt)) yield return KeyCode.LeftAlt;
            else if (UnityEngine.Input.GetKey(KeyCode.RightAlt)) yield return KeyCode.RightAlt;
        }

        private static bool IsModifier(KeyCode key)
        {
            return key is KeyCode.LeftShift or KeyCode.RightShift or
                KeyCode.LeftControl or KeyCode.RightControl or
                KeyCode.LeftAlt or KeyCode.RightAlt;
        }

        /// <summary>
        /// The main keys must match exactly, while modifiers are compared as sorted sets with left
        /// and right Alt merged. So LeftAlt+2 equals RightAlt+2, but LeftShift+2 differs from
        /// RightShift+2.
        /// </summary>
        private static bool SameShortcut(KeyboardShortcut left, KeyboardShortcut right)
        {
            return left.MainKey == right.MainKey &&
                CanonicalModifiers(left).SequenceEqual(CanonicalModifiers(right));
        }

        /// <summary>
        /// For example, the god-blast default gives "Alt" for LeftAlt and "2" for Alpha2, so it
        /// shows "Alt+2". Distinct also folds LeftAlt and RightAlt into one "Alt".
        /// </summary>
        private static string FormatShortcut(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
                return Localize("$menu_mjolnir_unbound");

            var modifiers = shortcut.Modifiers.Select(FormatKey).Distinct();
            return string.Join("+", modifiers.Concat(new[] { FormatKey(shortcut.MainKey) }));
        }

        private static string FormatKey(KeyCode key)
        {
            if (key is KeyCode.LeftAlt or KeyCode.RightAlt) return "Alt";
            // Top-row digit keys print as the bare digit: Alpha7 minus Alpha0 is 7.
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                return ((int)key - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
            return key.ToString();
        }

        /// <summary>
        /// Only Alt is merged; Shift and Control keep their left and right codes, matching
        /// FormatKey, which only renames Alt.
        /// </summary>
        private static IEnumerable<int> CanonicalModifiers(KeyboardShortcut shortcut)
        {
            return shortcut.Modifiers
                .Select(key => key is KeyCode.LeftAlt or KeyCode.RightAlt
                    ? (int)KeyCode.LeftAlt
                    : (int)key)
                .Distinct()
                .OrderBy(key => key);
        }

        /// <summary>
        /// Does nothing before BuildPanel has created the status label.
        /// </summary>
        private void SetStatus(string message)
        {
            if (statusText != null)
                statusText.text = Localize(message);
        }

        /// <summary>
        /// Capture is cleared even when the menu is already closed. The cursor is restored to what
        /// Open saved, so calling Close without an Open first would restore the default field
        /// values.
        /// </summary>
        private void Close()
        {
            captureTarget = null;
            if (!visible)
                return;
            visible = false;
            if (panel != null)
                panel.SetActive(false);
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
            // Only clears Current when it still points here, so one instance closing cannot hide
            // another instance's open menu.
            if (ReferenceEquals(Current, this))
                Current = null;
        }

        /// <summary>
        /// Internal and static so code outside this class can apply the same unlocked, visible
        /// cursor.
        /// </summary>
        internal static void ForceCursorAvailable()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Close runs first so the cursor state is restored before the panel goes away. Nulling
        /// panel makes a later Open rebuild it through EnsurePanel.
        /// </summary>
        public void Dispose()
        {
            Close();
            if (panel != null)
            {
                UnityEngine.Object.Destroy(panel);
                panel = null;
            }
        }

        /// <summary>
        /// Name is a localization token passed through Localize wherever it is shown. ChangeButton
        /// is assigned in BuildPanel and stays null until then.
        /// </summary>
        private sealed class BindingRow
        {
            internal BindingRow(string name, ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut defaultValue)
            {
                Name = name;
                Entry = entry;
                DefaultValue = defaultValue;
            }

            internal string Name { get; }

            internal ConfigEntry<KeyboardShortcut> Entry { get; }

            internal KeyboardShortcut DefaultValue { get; }

            internal Button ChangeButton { get; set; }
        }
    }
}
