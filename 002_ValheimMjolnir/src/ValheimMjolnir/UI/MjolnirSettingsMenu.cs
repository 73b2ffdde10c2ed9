/*
 * Builds and runs an in-game settings panel by cloning the game's own menu button, label, input
 * field, slider and panel art, then laying out an ability table, a weapon settings section and
 * hotkey rebinding rows. Tick is the per-frame entry point: it opens the panel on the settings
 * hotkey, keeps the cursor free while it is shown, and routes input to key capture or closing. The
 * panel is built lazily on first open, and Refresh pulls current config, inventory and ability
 * state into the widgets each time something changes. A separate HUD settings page is made by
 * swapping the shared content root that every Create helper parents into, and Close restores the
 * main page and the cursor state saved at open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Input;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.UI
{
    using UI = UnityEngine.UI;

    /// <summary>Native Valheim settings menu with direct button rebinding.</summary>
    internal sealed class MjolnirSettingsMenu : IDisposable
    {
        /// <summary>
        /// True only while some instance has opened the panel and not yet closed it; with no
        /// instance opened, the null-conditional yields false.
        /// </summary>
        internal static bool IsVisible => Current?.visible ?? false;
        /// <summary>
        /// Set in Open and cleared in Close only when it still points at the closing instance, so a
        /// second instance closing does not hide the first one's state.
        /// </summary>
        private static MjolnirSettingsMenu Current { get; set; }

        private readonly MjolnirConfig config;
        private readonly InputBindingService input;
        private readonly MjolnirAbilityController abilities;
        private readonly MjolnirWorthinessService worthiness;
        private readonly ManualLogSource logger;
        /// <summary>
        /// Every rebindable shortcut in a fixed order; this order sets the on-screen layout of the
        /// visible rows and decides which row is reported first on a conflict.
        /// </summary>
        private readonly List<BindingRow> bindingRows;
        /// <summary>
        /// Root object of the whole menu; it stays null until EnsurePanel succeeds, which is how
        /// later opens know whether to build.
        /// </summary>
        private GameObject panel;
        /// <summary>
        /// Parent that CreateButton, CreateLabel and StormHudSlider instantiate into;
        /// OpenStormHudSettings repoints it while building the HUD page.
        /// </summary>
        private Transform entries;
        /// <summary>
        /// Cloned from the game's main menu in EnsurePanel, and every button the panel creates is
        /// an instance of it.
        /// </summary>
        private GameObject buttonTemplate;
        private GameObject labelTemplate;
        private GameObject inputTemplate;
        private GameObject sliderTemplate;
        private UI.Button bypassButton;
        private UI.Button noStaminaButton;
        private UI.Button oneShotKillButton;
        private UI.Button modelSelectionButton;
        private UI.Button storageAttachmentButton;
        private UI.Button auxiliaryHudButton;
        private UI.Button lightningBoltStyleButton;
        private UI.Button lightningDistortionButton;
        private UI.Button lightingModeButton;
        private UI.Button mapIconButton;
        private UI.Slider damageScaleSlider;
        private UI.Slider lightningDistortionStrengthSlider;
        private UI.Slider lightningDistortionLifetimeSlider;
        private TMP_Text distortionStrengthLabel;
        private TMP_Text distortionLifetimeLabel;
        private GuiInputField worthinessInput;
        private TMP_Text currentWorthinessText;
        private GuiInputField storedLightningInput;
        private TMP_Text currentStoredLightningText;
        private TMP_Text damageScaleText;
        private TMP_Text statusText;
        /// <summary>
        /// Row waiting for a key press; while non-null, Tick sends input to TickKeyCapture and
        /// Refresh shows the press-key prompt on that row's button.
        /// </summary>
        private BindingRow captureTarget;
        /// <summary>
        /// Cursor lock state captured in Open before it is overridden, so Close can put it back.
        /// </summary>
        private CursorLockMode previousCursorLock;
        private bool previousCursorVisible;
        private bool visible;
        private UI.Button stormModeButton;
        private TMP_Text stormStatus;
        private TMP_Text stormProgression;
        private TMP_Text stormBifrostHint;
        /// <summary>
        /// Indexed [row, column] over 7 ability rows and 9 table columns; column 0 holds the tier
        /// label and column 1 the ability name.
        /// </summary>
        private TMP_Text[,] stormCells;
        /// <summary>
        /// Same indexing as the TMP cells, but filled only for columns 2 and up when a numeric font
        /// was found; a null entry means that cell is drawn with its TMP label.
        /// </summary>
        private UI.Text[,] stormPlainCells;
        /// <summary>
        /// Maps each visible binding row to its name label, so RefreshStormSpecs can hide rows
        /// whose tier is not yet reached.
        /// </summary>
        private readonly Dictionary<BindingRow, TMP_Text> stormBindingLabels = new Dictionary<BindingRow, TMP_Text>();
        /// <summary>
        /// Unscaled-time deadline for the second click of the ownership reset; 0 means disarmed.
        /// </summary>
        private float stormOwnershipConfirmUntil;
        /// <summary>
        /// Holds the hidden main content root while the HUD page exists, so CloseStormHudSettings
        /// can bring it back.
        /// </summary>
        private Transform stormMainEntries;
        private Transform stormHudEntries;

        internal MjolnirSettingsMenu(
            MjolnirConfig config,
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
            // Each row pairs a display name, either plain text or a $ token localized at display
            // time, with its config entry and the default restored by ResetBinding. Example: the
            // Bring the Thunder default is LeftAlt plus the 2 key, shown as Alt+2.
            bindingRows = new List<BindingRow>
            {
                new BindingRow("Ability Menu", config.OpenSettingsMenuKey, new KeyboardShortcut(KeyCode.F4)),
                new BindingRow("$jalledex_mjolnir_throw_recall", config.ThrowRecallKey, new KeyboardShortcut(KeyCode.H)),
                new BindingRow("Lightning Strike", config.LightningKey, new KeyboardShortcut(KeyCode.G)),
                new BindingRow("Bring the Thunder", config.GodBlastKey, new KeyboardShortcut(KeyCode.Alpha2, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_flight", config.FlightKey, new KeyboardShortcut(KeyCode.Y)),
                new BindingRow("Hammer Control", config.CrosshairControlKey, new KeyboardShortcut(KeyCode.J)),
                new BindingRow("Thunder Quake", config.OverheadSlamKey, new KeyboardShortcut(KeyCode.B)),
                new BindingRow("$jalledex_mjolnir_grounded_lightning_rod", config.GroundedLightningRodKey, new KeyboardShortcut(KeyCode.Alpha3, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_lightning_step", config.LightningStepKey, new KeyboardShortcut(KeyCode.Alpha5, KeyCode.LeftAlt)),
                new BindingRow("$jalledex_mjolnir_guard", config.GuardKey, new KeyboardShortcut(KeyCode.Alpha6, KeyCode.LeftAlt)),
                new BindingRow("Thunder Guard", config.SentryKey, new KeyboardShortcut(KeyCode.L)),
                new BindingRow("$jalledex_mjolnir_cancel", config.CancelAbilityKey, new KeyboardShortcut(KeyCode.X)),
                new BindingRow("$menu_mjolnir_modifier", config.AbilityModifierKey, new KeyboardShortcut(KeyCode.LeftAlt)),
                new BindingRow("Bifrost map select", config.BifrostSelectKey, new KeyboardShortcut(KeyCode.F8)),
                new BindingRow("Bifrost summon ring", config.BifrostActivateKey, new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl)),
                new BindingRow("Bifrost depart", config.BifrostDepartKey, new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift))
            };
        }

        /// <summary>
        /// Called every frame. While the panel is shown, the checks run in a fixed order, and the
        /// first one that closes the panel or hands off to key capture ends the frame.
        /// </summary>
        internal void Tick()
        {
            if (visible)
            {
                // Reapplied every frame because other game code may lock or hide the cursor again
                // while the panel is up.
                ForceCursorAvailable();
                var player = Player.m_localPlayer;
                // The Unity null check covers a destroyed player object that is not yet a C# null.
                if (player == null || !player || player.IsDead()) { Close(); return; }
                // Runs before the capture check, so pressing the settings hotkey while a key is
                // being captured closes the menu rather than binding that key.
                if (!UnifiedPopup.IsVisible() && input.IsDown(input.OpenSettings)) { Close(); return; }
                // Capture takes priority over Escape, so Escape during capture only cancels the
                // capture inside TickKeyCapture instead of closing the panel.
                if (captureTarget != null) { TickKeyCapture(); return; }
                if (!UnifiedPopup.IsVisible() && UnityEngine.Input.GetKeyDown(KeyCode.Escape)) { Close(); }
            }
            else if (CanOpen() && input.IsDown(input.OpenSettings)) { Open(); }
        }

        /// <summary>
        /// Opening requires a living local player and no competing UI: pause menu, inventory, text
        /// input, console, popup or focused chat.
        /// </summary>
        private bool CanOpen()
        {
            var player = Player.m_localPlayer;
            return player != null && player && !player.IsDead() &&
                   !Menu.IsVisible() && !InventoryGui.IsVisible() && !TextInput.IsVisible() &&
                   !global::Console.IsVisible() && !UnifiedPopup.IsVisible() &&
                   (Chat.instance == null || !Chat.instance.HasFocus());
        }

        /// <summary>
        /// The order matters: the panel must exist before Refresh fills it, and the cursor state
        /// must be saved before ForceCursorAvailable changes it so Close can restore it.
        /// </summary>
        private void Open()
        {
            // On failure nothing changes, so the next hotkey press tries to build the panel again.
            if (!EnsurePanel()) { return; }
            Current = this;
            visible = true;
            Refresh();
            panel.SetActive(true);
            // Moving the panel to last sibling makes it draw above the other children of the same
            // parent.
            panel.transform.SetAsLastSibling();
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            ForceCursorAvailable();
            // Running abilities are cancelled so they do not keep acting while the player is in
            // the menu.
            abilities.CancelActiveAbilitiesForSettings();
            if (EventSystem.current != null && bypassButton != null) { EventSystem.current.SetSelectedGameObject(bypassButton.gameObject); }
        }

        /// <summary>
        /// Returns true immediately once the panel exists. Otherwise it locates the game's own UI
        /// pieces to clone and builds the panel only if all of them are found, so a half-built
        /// panel is never kept.
        /// </summary>
        private bool EnsurePanel()
        {
            if (panel != null) { return true; }
            if (Menu.instance == null || Menu.instance.m_menuDialog == null)
            {
                logger.LogWarning("Mjolnir settings could not open because Valheim's menu UI is not ready.");
                return false;
            }
            var menuDialog = Menu.instance.m_menuDialog;
            // Parents the panel next to the menu root when it has a parent, otherwise next to the
            // menu dialog.
            var parent = Menu.instance.m_root.parent != null ? Menu.instance.m_root.parent : menuDialog.parent;
            var menuEntries = menuDialog.Find("MenuEntries");
            var sourceButton = menuEntries != null ? menuEntries.GetComponentInChildren<UI.Button>(true) : null;
            var sourceLabel = menuEntries != null ? menuEntries.GetComponentInChildren<TMP_Text>(true) : null;
            var sourceInput = TextInput.instance != null ? TextInput.instance.m_inputField : null;
            var sourceSlider = InventoryGui.instance != null && InventoryGui.instance.m_splitDialog != null
                ? InventoryGui.instance.m_splitDialog.m_splitSlider
                : null;
            var nativePanelImage = FindNativePanelImage();
            // If any template is missing, nothing is assigned, so later Create helpers never run
            // against null templates.
            if (sourceButton == null || sourceLabel == null || sourceInput == null || sourceSlider == null || nativePanelImage == null)
            {
                logger.LogError("Mjolnir settings could not find Valheim's native panel, button, text, input-field, or slider assets.");
                return false;
            }
            buttonTemplate = sourceButton.gameObject;
            labelTemplate = sourceLabel.gameObject;
            inputTemplate = sourceInput.gameObject;
            sliderTemplate = sourceSlider.gameObject;
            panel = CreateNativePanel(parent, nativePanelImage);
            entries = CreateContentRoot(panel.transform);
            BuildPanel();
            return true;
        }

        /// <summary>
        /// Prefers the crafting panel's root image when it has a sprite; otherwise picks the child
        /// image with a sprite that covers the largest rect area.
        /// </summary>
        private static UI.Image FindNativePanelImage()
        {
            var template = InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;
            if (template == null) { return null; }
            var root = template.GetComponent<UI.Image>();
            if (root != null && root.sprite != null) { return root; }
            return template.GetComponentsInChildren<UI.Image>(true)
                .Where(image => image.sprite != null)
                .OrderByDescending(image => image.rectTransform.rect.width * image.rectTransform.rect.height)
                .FirstOrDefault();
        }

        /// <summary>
        /// Creates a 1400 by 940 panel centred on its parent, tinted dark with alpha taken from the
        /// saved menu opacity, and starts inactive until Open shows it.
        /// </summary>
        private static GameObject CreateNativePanel(Transform parent, UI.Image template)
        {
            var panel = new GameObject("MjolnirSettingsMenu", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Image));
            panel.transform.SetParent(parent, false);
            var image = panel.GetComponent<UI.Image>();
            image.sprite = template.sprite;
            image.material = template.material;
            image.sprite = null;
            image.material = null;
            image.color = new Color(0.035f, 0.04f, 0.05f, StormLegacyHud.MenuOpacity);
            image.type = template.type;
            image.preserveAspect = template.preserveAspect;
            image.raycastTarget = true;
            Position(panel.GetComponent<RectTransform>(), Vector2.zero, new Vector2(1400f, 940f));
            panel.SetActive(false);
            return panel;
        }

        /// <summary>
        /// Stretches a child across the whole panel with zero offsets, so the centre-anchored
        /// positions set by Position are measured from the panel centre.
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
        /// Lays out the whole main page in panel coordinates: title row, the 7 by 9 ability table,
        /// weapon settings, binding rows and bottom controls, then fills in the live values with
        /// RefreshStormSpecs.
        /// </summary>
        private void BuildPanel()
        {
            GameObject labelObject;
            var title = CreateLabel("ABILITY SPECIFICATIONS", new Vector2(0f, 438f), new Vector2(720f, 28f), 27f, out labelObject);
            title.color = new Color(1f, 0.79f, 0.32f);
            CreateButton("Close", new Vector2(600f, 438f), new Vector2(100f, 30f), Close);
            stormStatus = CreateLabel("", new Vector2(0f, 398f), new Vector2(1300f, 28f), 26f, out labelObject);

            // Plain Text cells stand in for the TMP cells of the numeric
            // columns; the TMP cells remain the fallback.
            float[] widths = { 62f, 230f, 275f, 100f, 100f, 145f, 130f, 130f, 125f };
            // Headers line up with widths by index; the two arrays and the 7 by 9 cell arrays all
            // assume 9 columns.
            string[] headers = { "TIER", "ABILITY", "DAMAGE / DEFENSE", "CHARGE", "RANGE", "DURATION", "STAMINA", "DURABILITY", "COOLDOWN" };
            stormCells = new TMP_Text[7, 9];
            stormPlainCells = new UI.Text[7, 9];
            // Prefer Unity's built-in font; fall back to OS fonts.
            Font numericFont = null;
            // Both font lookups are wrapped in try/catch so a missing font only logs a warning and
            // leaves numericFont null, which keeps all cells on TMP.
            try { numericFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch (Exception exception) { Debug.LogWarning("Stormcaller numeric font: " + exception.Message); }
            if (numericFont == null) { try { numericFont = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Segoe UI" }, 32); } catch (Exception exception) { Debug.LogWarning("Stormcaller font fallback: " + exception.Message); } }
            // The table is centred by starting at minus half the total width. The widths sum to
            // 1297, so x starts at -648.5 and the first column centre is -617.5.
            float x = -widths.Sum() * 0.5f;
            for (int c = 0; c < 9; c++)
            {
                float width = widths[c];
                float centre = x + width * 0.5f;
                var h = CreateLabel(headers[c], new Vector2(centre, 366f), new Vector2(width - 8f, 28f), 19f, out labelObject);
                h.color = new Color(1f, 0.79f, 0.32f);
                for (int r = 0; r < 7; r++)
                {
                    // Rows step down 23 units from y 336, so the seventh row (r = 6) sits at 198.
                    // The ability name column uses a slightly larger font.
                    var value = CreateLabel("", new Vector2(centre, 336f - 23f * r), new Vector2(width - 8f, 28f), c == 1 ? 22f : 20f, out labelObject);
                    value.enableAutoSizing = false;
                    value.richText = true;
                    if (c >= 2 && numericFont != null)
                    {
                        // When a plain Text cell replaces the TMP cell, the TMP cell is hidden but
                        // kept in stormCells, and RefreshStormSpecs writes to whichever one the
                        // plain array says is in use.
                        value.gameObject.SetActive(false);
                        var plain = new GameObject("StormNumericCell", typeof(RectTransform), typeof(CanvasRenderer), typeof(UI.Text));
                        plain.transform.SetParent(entries, false);
                        Position(plain.GetComponent<RectTransform>(), new Vector2(centre, 336f - 23f * r), new Vector2(width - 8f, 28f));
                        var text = plain.GetComponent<UI.Text>();
                        text.font = numericFont;
                        text.fontSize = 18;
                        text.fontStyle = FontStyle.Normal;
                        text.alignment = TextAnchor.MiddleCenter;
                        text.raycastTarget = false;
                        // Rich text is off on the plain cells, so RefreshStormSpecs colours them
                        // through the color property rather than colour tags.
                        text.supportRichText = false;
                        text.resizeTextForBestFit = true;
                        text.resizeTextMinSize = 12;
                        text.resizeTextMaxSize = 18;
                        stormPlainCells[r, c] = text;
                    }
                    if (c == 1)
                    {
                        value.alignment = TextAlignmentOptions.MidlineLeft;
                    }
                    stormCells[r, c] = value;
                }
                x += width;
            }
            GameObject helpLabel;
            var weaponTitle = CreateLabel("WEAPON SETTINGS", new Vector2(0f, 126f), new Vector2(720f, 28f), 27f, out helpLabel);
            weaponTitle.color = new Color(1f, 0.79f, 0.32f);
            stormProgression = CreateLabel("", new Vector2(0f, 92f), new Vector2(780f, 48f), 20f, out helpLabel);
            stormProgression.color = Color.gray;
            stormModeButton = null;
            // Toggling is ignored unless HasStormbreaker reports true for the local player, and
            // the button label is rewritten straight away from the new mode label.
            stormModeButton = CreateButton(StormWeaponMode.Label, new Vector2(-220f, 24f), new Vector2(300f, 30f), () =>
            {
                if (!StormRecallMemory.HasStormbreaker(Player.m_localPlayer)) { return; }
                StormWeaponMode.Toggle();
                stormModeButton.GetComponentInChildren<TMP_Text>(true).text = StormWeaponMode.Label;
            });
            CreateButton("HUD Settings", new Vector2(490f, 60f), new Vector2(230f, 30f), OpenStormHudSettings);
            auxiliaryHudButton = null;
            // Toggles the holster display and then runs a full Refresh, which rewrites this
            // button's label from StormHolster.Hidden.
            storageAttachmentButton = CreateButton(string.Empty, new Vector2(220f, 24f), new Vector2(300f, 30f), () => { StormHolster.Toggle(); Refresh(); });
            stormBifrostHint = CreateLabel("", new Vector2(0f, -20f), new Vector2(900f, 38f), 26f, out helpLabel);
            stormBifrostHint.color = new Color(1f, 0.79f, 0.32f);

            stormBindingLabels.Clear();
            // Only rows that pass IsBindingVisible get a label and button; hidden rows keep a null
            // ChangeButton. The rows are split into two columns with the first column taking the
            // extra row on odd counts.
            var bindings = bindingRows.Where(IsBindingVisible).ToList();
            // With 11 visible rows, perColumn is (11 + 1) / 2 = 6, so indexes 0 to 5 go left at x
            // -480 and 6 to 10 go right at x 220.
            int perColumn = (bindings.Count + 1) / 2;
            for (int index = 0; index < bindings.Count; index++)
            {
                var row = bindings[index];
                float column = index / perColumn == 0 ? -480f : 220f;
                // Each column restarts at y -65 and steps down 38 units; index 5 lands at -255,
                // and index 6 starts the right column at -65 again.
                float y =  -65f - (index % perColumn * 38f);
                var label = CreateLabel(row.Name, new Vector2(column, y), new Vector2(260f, 30f), 20f, out labelObject);
                label.color = new Color(1f, 0.75f, 0.32f);
                stormBindingLabels[row] = label;
                // The click lambda captures this iteration's row, so each button starts capture
                // for its own binding.
                row.ChangeButton = CreateButton(string.Empty, new Vector2(column + 205f, y), new Vector2(140f, 30f), () => BeginCapture(row));
            }
            // Saves the opacity and also updates the live panel image's alpha, so the change shows
            // without reopening.
            StormHudSlider("Menu opacity", new Vector2(-470f, -365f), 0.1f, 1f, () => StormLegacyHud.MenuOpacity,
                v => { StormLegacyHud.MenuOpacity = v; var image = panel.GetComponent<UI.Image>(); if (image != null) { var c = image.color; c.a = v; image.color = c; } });
            CreateButton("Reset Key Bindings", new Vector2(0f, -365f), new Vector2(260f, 32f),
                () => { foreach (var row in bindingRows) { ResetBinding(row); } });
            // Needs two clicks within 8 seconds; see ConfirmStormOwnershipRecovery.
            CreateButton("Clear Weapon Ownership", new Vector2(485f, -420f), new Vector2(330f, 32f), ConfirmStormOwnershipRecovery);
            statusText = CreateLabel(string.Empty, new Vector2(0f, -410f), new Vector2(860f, 24f), 16f, out labelObject);
            RefreshStormSpecs();
        }

        /// <summary>
        /// Lays out the four presentation buttons in rows of up to four, centred horizontally. With
        /// four entries, count is 4, width 190 and spacing 206, so firstX is -309 and the buttons
        /// sit at -309, -103, 103 and 309. The return value is the y just below the last row: (4 +
        /// 3) / 4 = 1 row, so firstRowY - 30.
        /// </summary>
        private float CreatePresentationButtons(float firstRowY)
        {
            // Each entry creates its button at the given position and size and stores it in its
            // field, so layout stays separate from what each button is.
            var definitions = new List<System.Action<Vector2, Vector2>>();
            definitions.Add((position, size) => modelSelectionButton = CreateButton(string.Empty, position, size, ToggleModelSelection));
            definitions.Add((position, size) => auxiliaryHudButton = CreateButton(string.Empty, position, size, ToggleAuxiliaryHud));
            definitions.Add((position, size) => storageAttachmentButton = CreateButton(string.Empty, position, size, ToggleStorageAttachment));
            definitions.Add((position, size) => mapIconButton = CreateButton(string.Empty, position, size, ToggleMapIcon));
            for (int row = 0; row * 4 < definitions.Count; row++)
            {
                int first = row * 4;
                int count = Math.Min(4, definitions.Count - first);
                float width = count == 1 ? 400f : count == 2 ? 400f : count == 3 ? 260f : 190f;
                float spacing = width + 16f;
                float firstX = -(count - 1) * spacing * 0.5f;
                for (int column = 0; column < count; column++)
                {
                    definitions[first + column](new Vector2(firstX + column * spacing, firstRowY - row * 30f), new Vector2(width, 26f));
                }
            }
            int rows = (definitions.Count + 3) / 4;
            return firstRowY - (rows * 30f);
        }

        /// <summary>
        /// Clones the game slider, replaces its inherited listeners with SetDamageScale, and limits
        /// it to whole numbers from 1 to 10.
        /// </summary>
        private void CreateDamageScaleSlider(Vector2 position)
        {
            var sliderObject = UnityEngine.Object.Instantiate(sliderTemplate, entries, false);
            sliderObject.name = "MjolnirDamageScaleSlider";
            damageScaleSlider = sliderObject.GetComponent<UI.Slider>();
            // A fresh event drops any listeners the cloned template carried over, so only the
            // listener added here reacts.
            damageScaleSlider.onValueChanged = new UI.Slider.SliderEvent();
            damageScaleSlider.minValue = 1f;
            damageScaleSlider.maxValue = 10f;
            damageScaleSlider.wholeNumbers = true;
            damageScaleSlider.onValueChanged.AddListener(SetDamageScale);
            var navigation = damageScaleSlider.navigation;
            navigation.mode = UI.Navigation.Mode.Automatic;
            damageScaleSlider.navigation = navigation;
            Position(sliderObject.GetComponent<RectTransform>(), position, new Vector2(250f, 24f));
            sliderObject.SetActive(true);
        }

        /// <summary>
        /// Same cloning pattern as the damage slider, with a continuous range from 0 to the given
        /// maximum and the caller's change handler.
        /// </summary>
        private void CreateDistortionSlider(string name, Vector2 position, float maximum, out UI.Slider slider, UnityEngine.Events.UnityAction<float> changed)
        {
            var sliderObject = UnityEngine.Object.Instantiate(sliderTemplate, entries, false);
            sliderObject.name = name;
            slider = sliderObject.GetComponent<UI.Slider>();
            slider.onValueChanged = new UI.Slider.SliderEvent();
            slider.minValue = 0f;
            slider.maxValue = maximum;
            slider.wholeNumbers = false;
            slider.onValueChanged.AddListener(changed);
            var navigation = slider.navigation;
            navigation.mode = UI.Navigation.Mode.Automatic;
            slider.navigation = navigation;
            Position(sliderObject.GetComponent<RectTransform>(), position, new Vector2(250f, 24f));
            sliderObject.SetActive(true);
        }

        /// <summary>
        /// Clones the game's text input, removes inherited listeners, and limits it to decimal
        /// input of at most 6 characters; the value is read later by ApplyWorthiness.
        /// </summary>
        private void CreateWorthinessInput(Vector2 position)
        {
            var inputObject = UnityEngine.Object.Instantiate(inputTemplate, entries, false);
            inputObject.name = "MjolnirWorthinessInput";
            worthinessInput = inputObject.GetComponent<GuiInputField>();
            StripInheritedListeners(worthinessInput);
            worthinessInput.contentType = TMP_InputField.ContentType.DecimalNumber;
            worthinessInput.characterLimit = 6;
            Position(inputObject.GetComponent<RectTransform>(), position, new Vector2(155f, 38f));
            inputObject.SetActive(true);
        }

        private void CreateStoredLightningInput(Vector2 position)
        {
            var inputObject = UnityEngine.Object.Instantiate(inputTemplate, entries, false);
            inputObject.name = "MjolnirStoredLightningInput";
            storedLightningInput = inputObject.GetComponent<GuiInputField>();
            StripInheritedListeners(storedLightningInput);
            storedLightningInput.contentType = TMP_InputField.ContentType.DecimalNumber;
            storedLightningInput.characterLimit = 6;
            Position(inputObject.GetComponent<RectTransform>(), position, new Vector2(110f, 36f));
            inputObject.SetActive(true);
        }

        /// <summary>
        /// Replaces the three event objects so none of the template input field's original handlers
        /// fire on the clone.
        /// </summary>
        private static void StripInheritedListeners(GuiInputField field)
        {
            field.onValueChanged = new TMP_InputField.OnChangeEvent();
            field.onEndEdit = new TMP_InputField.SubmitEvent();
            field.onSubmit = new TMP_InputField.SubmitEvent();
        }

        /// <summary>
        /// Clones the native button into the current content root, gives it a single click handler,
        /// automatic navigation and a localized, auto-sized label of 10 to 18 points.
        /// </summary>
        private UI.Button CreateButton(string text, Vector2 position, Vector2 size, Action action)
        {
            var buttonObject = UnityEngine.Object.Instantiate(buttonTemplate, entries, false);
            buttonObject.name = "MjolnirSettingsButton";
            var button = buttonObject.GetComponent<UI.Button>();
            button.onClick = new UI.Button.ButtonClickedEvent();
            // Wrapped in a lambda so the Action parameter can be used as a UnityAction.
            button.onClick.AddListener(() => action());
            var navigation = button.navigation;
            navigation.mode = UI.Navigation.Mode.Automatic;
            button.navigation = navigation;
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = Localize(text);
                label.enableAutoSizing = true;
                label.fontSizeMin = 10f;
                label.fontSizeMax = 18f;
            }
            Position(buttonObject.GetComponent<RectTransform>(), position, size);
            buttonObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// Clones the native text into the current content root with a fixed font size and
        /// left-middle alignment; the out parameter hands back the created object.
        /// </summary>
        private TMP_Text CreateLabel(string text, Vector2 position, Vector2 size, float fontSize, out GameObject labelObject)
        {
            labelObject = UnityEngine.Object.Instantiate(labelTemplate, entries, false);
            labelObject.name = "MjolnirSettingsLabel";
            var label = labelObject.GetComponent<TMP_Text>();
            label.text = Localize(text);
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            Position(labelObject.GetComponent<RectTransform>(), position, size);
            labelObject.SetActive(true);
            return label;
        }

        /// <summary>
        /// Anchors and pivots at the parent's centre, so position is an offset from the centre and
        /// size is the absolute size. Scale is reset because clones can carry the template's scale.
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
        /// Two-step confirmation using unscaled time, so pausing or time scaling does not affect
        /// the 8-second window. The first click, or any click after the window lapsed, arms it; a
        /// second click inside the window disarms it and performs the reset.
        /// </summary>
        private void ConfirmStormOwnershipRecovery()
        {
            if (stormOwnershipConfirmUntil <= 0f || Time.unscaledTime > stormOwnershipConfirmUntil)
            {
                stormOwnershipConfirmUntil = Time.unscaledTime + 8f;
                SetStatus("Click again to reset weapon registry. Saved weapon is preserved.");
                return;
            }

            stormOwnershipConfirmUntil = 0f;
            // Shows the message returned by ClearStaleOwnership as the status, then redraws the
            // table.
            SetStatus(StormRecallMemory.ClearStaleOwnership(Player.m_localPlayer));
            RefreshStormSpecs();
        }

        /// <summary>
        /// Destroys the HUD page if it exists and puts the hidden main root back as the active
        /// entries. Both steps are guarded, so calling it with no HUD page open does nothing.
        /// </summary>
        private void CloseStormHudSettings()
        {
            if (stormHudEntries != null)
            {
                stormHudEntries.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(stormHudEntries.gameObject);
                stormHudEntries = null;
            }
            if (stormMainEntries != null)
            {
                entries = stormMainEntries;
                entries.gameObject.SetActive(true);
                stormMainEntries = null;
            }
        }

        /// <summary>
        /// The closure reads the button variable, which is assigned when CreateButton returns,
        /// before any click can happen. Each click flips the value through get and set and then
        /// relabels the button from the new value.
        /// </summary>
        private void StormHudToggle(string name, Vector2 pos, Func<bool> get, Action<bool> set)
        {
            UI.Button button = null;
            button = CreateButton(name + ": " + (get() ? "On" : "Off"), pos, new Vector2(420f, 36f), () =>
            {
                set(!get());
                SetButtonText(button, name + ": " + (get() ? "On" : "Off"));
            });
        }

        /// <summary>
        /// Creates a label 22 units above pos and a slider 3 units below it. The event is replaced
        /// before the initial value is set, so setting it does not call set. Later moves save
        /// through set and update the label to at most two decimals.
        /// </summary>
        private void StormHudSlider(string name, Vector2 pos, float min, float max, Func<float> get, Action<float> set)
        {
            GameObject labelObject;
            var label = CreateLabel(name + ": " + get().ToString("0.##"), pos + new Vector2(0f, 22f), new Vector2(420f, 25f), 19f, out labelObject);
            var sliderObject = UnityEngine.Object.Instantiate(sliderTemplate, entries, false);
            sliderObject.name = "StormHudSlider";
            var slider = sliderObject.GetComponent<UI.Slider>();
            slider.onValueChanged = new UI.Slider.SliderEvent();
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            slider.value = get();
            slider.onValueChanged.AddListener(v => { set(v); label.text = name + ": " + v.ToString("0.##"); });
            Position(sliderObject.GetComponent<RectTransform>(), pos - new Vector2(0f, 3f), new Vector2(420f, 24f));
            sliderObject.SetActive(true);
        }

        /// <summary>
        /// Builds the HUD page on a new content root. entries points at that root while the Create
        /// helpers run and is switched back to the main root at the end, while stormMainEntries
        /// stays set so CloseStormHudSettings can restore the main page.
        /// </summary>
        private void OpenStormHudSettings()
        {
            // Tears down any existing HUD page first, so reopening or rebuilding never stacks two
            // pages.
            CloseStormHudSettings();
            stormMainEntries = entries;
            stormMainEntries.gameObject.SetActive(false);
            stormHudEntries = CreateContentRoot(panel.transform);
            entries = stormHudEntries;
            GameObject t;
            var title = CreateLabel("HUD SETTINGS", new Vector2(0f, 430f), new Vector2(800f, 42f), 30f, out t);
            title.color = new Color(1f, 0.79f, 0.32f);
            var left = CreateLabel("MJOLNIR HUD", new Vector2(-460f, 365f), new Vector2(420f, 35f), 24f, out t);
            left.color = new Color(1f, 0.79f, 0.32f);
            var right = CreateLabel("NATIVE HUD", new Vector2(460f, 365f), new Vector2(420f, 35f), 24f, out t);
            right.color = new Color(1f, 0.79f, 0.32f);

            StormHudToggle("Show Mjolnir HUD", new Vector2(-460f, 315f), () => StormLegacyHud.Enabled, v => StormLegacyHud.Enabled = v);
            StormHudToggle("Show weapon title", new Vector2(-460f, 273f), () => StormLegacyHud.Header, v => StormLegacyHud.Header = v);
            StormHudToggle("Hide locked abilities", new Vector2(-460f, 231f), () => StormLegacyHud.HideLocked, v => StormLegacyHud.HideLocked = v);
            StormHudToggle("Hide ready abilities", new Vector2(-460f, 189f), () => StormLegacyHud.HideReady, v => StormLegacyHud.HideReady = v);
            // One toggle per index 0 to 7, 42 units apart; i is copied so each closure keeps its
            // own index instead of the loop variable.
            for (int row = 0; row < 8; row++)
            {
                int i = row;
                StormHudToggle(StormLegacyHud.Names[i], new Vector2(-460f, 147f - row * 42f), () => StormLegacyHud.Visible(i), v => StormLegacyHud.SetVisible(i, v));
            }
            // The native HUD toggles write config entries and save at once, while the
            // StormLegacyHud toggles go through its own properties.
            StormHudToggle("Show native HUD", new Vector2(460f, 315f), () => config.ShowAbilityHud.Value, v => { config.ShowAbilityHud.Value = v; config.Save(); });
            StormHudToggle("Weapon state", new Vector2(460f, 273f), () => config.ShowHammerStateIndicator.Value, v => { config.ShowHammerStateIndicator.Value = v; config.Save(); });
            StormHudToggle("Stored lightning", new Vector2(460f, 231f), () => config.ShowStoredLightningMeter.Value, v => { config.ShowStoredLightningMeter.Value = v; config.Save(); });
            StormHudToggle("Worthiness", new Vector2(460f, 189f), () => config.ShowWorthiness.Value, v => { config.ShowWorthiness.Value = v; config.Save(); });
            StormHudToggle("Throw charge", new Vector2(460f, 147f), () => config.ShowChargeHud.Value, v => { config.ShowChargeHud.Value = v; config.Save(); });
            StormHudToggle("Ability charge", new Vector2(460f, 105f), () => config.ShowAbilityChargeMeter.Value, v => { config.ShowAbilityChargeMeter.Value = v; config.Save(); });
            StormHudToggle("Cooldown indicators", new Vector2(460f, 63f), () => config.ShowCooldownIndicators.Value, v => { config.ShowCooldownIndicators.Value = v; config.Save(); });

            var root = CreateLabel("ROOT STAFF HUD", new Vector2(0f, 365f), new Vector2(420f, 35f), 24f, out t);
            root.color = new Color(1f, 0.79f, 0.32f);
            StormHudToggle("Show Root Staff HUD", new Vector2(0f, 315f), () => StormLegacyHud.GrootEnabled, v => StormLegacyHud.GrootEnabled = v);
            StormHudToggle("Show weapon title", new Vector2(0f, 273f), () => StormLegacyHud.GrootHeader, v => StormLegacyHud.GrootHeader = v);
            StormHudToggle("Hide ready abilities", new Vector2(0f, 231f), () => StormLegacyHud.GrootHideReady, v => StormLegacyHud.GrootHideReady = v);
            // Six indexed toggles for the second HUD's per-ability visibility, stacked from y 189
            // in 42-unit steps.
            for (int row = 0; row < 6; row++)
            {
                int i = row;
                StormHudToggle(StormLegacyHud.GrootNames[i], new Vector2(0f, 189f - row * 42f), () => StormLegacyHud.GrootVisible(i), v => StormLegacyHud.SetGrootVisible(i, v));
            }

            StormHudSlider("Size", new Vector2(-330f, -190f), 0.6f, 1.5f, () => StormLegacyHud.Scale, v => StormLegacyHud.Scale = v);
            StormHudSlider("Opacity", new Vector2(-330f, -260f), 0f, 1f, () => StormLegacyHud.Opacity, v => StormLegacyHud.Opacity = v);
            // The range depends on the screen at build time. On a 1920-wide screen it is -1620 to
            // 0, and the Mathf.Max keeps at least 100 units of travel on narrow screens.
            StormHudSlider("Horizontal offset", new Vector2(330f, -190f), -Mathf.Max(100, Screen.width - 300), 0f, () => StormLegacyHud.X, v => StormLegacyHud.X = v);
            // On a 1080-high screen this gives -324 to 432.
            StormHudSlider("Vertical offset", new Vector2(330f, -260f), -Screen.height * 0.3f, Screen.height * 0.4f, () => StormLegacyHud.Y, v => StormLegacyHud.Y = v);
            // After resetting the stored values, the page is rebuilt by calling
            // OpenStormHudSettings so every control re-reads its value.
            CreateButton("Reset HUD defaults", new Vector2(-220f, -365f), new Vector2(300f, 42f), () =>
            {
                StormLegacyHud.Reset();
                config.ShowAbilityHud.Value = true;
                config.ShowHammerStateIndicator.Value = true;
                config.ShowStoredLightningMeter.Value = true;
                config.ShowWorthiness.Value = true;
                config.ShowChargeHud.Value = true;
                config.ShowAbilityChargeMeter.Value = true;
                config.ShowCooldownIndicators.Value = true;
                config.Save();
                OpenStormHudSettings();
            });
            CreateButton("Return to F4 settings", new Vector2(220f, -365f), new Vector2(300f, 42f), () => { CloseStormHudSettings(); Refresh(); });
            // Creation after this point goes to the main root again, even though the HUD page is
            // the one showing.
            entries = stormMainEntries;
        }

        /// <summary>
        /// Redraws everything that depends on the carried weapon's quality: mode button, Bifrost
        /// hint, binding row visibility and the ability table. It returns early until BuildPanel
        /// has created the table.
        /// </summary>
        private void RefreshStormSpecs()
        {
            if (stormStatus == null || stormCells == null) { return; }
            var player = Player.m_localPlayer;
            // Takes the first inventory item matching either shared name; with no player or no
            // match, storm stays null.
            var storm = player == null ? null : player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == "$item_jalledex_mjolnir" || i.m_shared.m_name == "Stormcaller");
            // Quality is 0 with no weapon, otherwise clamped to 1 to 8, so higher stored qualities
            // read as 8.
            int quality = storm == null ? 0 : Mathf.Clamp(storm.m_quality, 1, 8);
            bool storm2 = quality == 8;
            // The cost factor scales the stamina column below, for example 40 times the factor for
            // the slam row.
            float cost = StormDamage.CostFactor(quality);
            if (stormModeButton != null)
            {
                bool learned = StormRecallMemory.HasStormbreaker(player);
                stormModeButton.gameObject.SetActive(learned);
                stormModeButton.interactable = learned;
                SetButtonText(stormModeButton, StormWeaponMode.Label);
            }
            if (stormBifrostHint != null)
            {
                // The hint shows from quality 7; the summon ring part appears only at quality 8.
                stormBifrostHint.gameObject.SetActive(quality >= 7);
                stormBifrostHint.text = quality >= 8 ? "Bifrost: select on map | summon ring | depart (keys below)" : "Bifrost: select on map | depart (keys below)";
            }

            foreach (var pair in stormBindingLabels)
            {
                var row = pair.Key;
                // Each binding has a minimum quality. Rows not listed get 0 and are always shown,
                // including the menu key itself; for example, flight needs 2 and the Bifrost
                // summon needs 8.
                int requiredTier = (row.Entry == config.ThrowRecallKey) ? 1 :
                                   (row.Entry == config.FlightKey) ? 2 :
                                   (row.Entry == config.CrosshairControlKey) ? 3 :
                                   (row.Entry == config.OverheadSlamKey) ? 4 :
                                   (row.Entry == config.LightningKey) ? 5 :
                                   (row.Entry == config.SentryKey) ? 6 :
                                   (row.Entry == config.GodBlastKey ||
                                    row.Entry == config.BifrostSelectKey ||
                                    row.Entry == config.BifrostDepartKey) ? 7 :
                                   (row.Entry == config.BifrostActivateKey) ? 8 : 0;
                bool unlocked = quality >= requiredTier;
                pair.Value.gameObject.SetActive(unlocked);
                if (row.ChangeButton != null)
                {
                    row.ChangeButton.gameObject.SetActive(unlocked);
                    // Skips the row being captured so its press-key prompt is not overwritten.
                    if (unlocked && captureTarget != row) { SetButtonText(row.ChangeButton, FormatShortcut(row.Entry.Value)); }
                }
            }

            // Damage formulas get at least tier 1, so with no weapon the table still shows tier 1
            // numbers.
            int spec = Mathf.Max(1, quality);
            bool progression = storm2;
            if (stormProgression != null) { stormProgression.text = progression ? "Progression: 1–6 Mjolnir | Stormcaller\nStormbreaker 2" : "Progression: 1–6 Mjolnir | Stormcaller"; }
            // Quality 3 reads MJOLNIR — TIER 3/6, 7 reads STORMCALLER, 8 reads STORMCALLER 2 and 0
            // reads NO WEAPON.
            stormStatus.text = "<color=#FFC65A>" + (quality == 8 ? "STORMCALLER 2" : quality == 0 ? "NO WEAPON" : quality == 7 ? "STORMCALLER" : "MJOLNIR — TIER " + quality + "/6") + "</color>";
            // Each row has 8 values for table columns 1 to 8: ability name, damage, charge, range,
            // duration, stamina, durability and cooldown. Several values are halved at quality 8
            // via storm2.
            string[,] values = {
                { "Throw / Recall", "Throw " + StormDamage.ThrowDamage(spec, 0f).ToString("0") + "–" + StormDamage.ThrowCap(spec).ToString("0"), "10s", "", "", storm2 ? "6.5–17.5" : "13–35", "1–5", storm2 ? ">50%: 1m 15s" : ">50%: 2m 30s" },
                { "Hammer Flight", "", "", "", StormDamage.FlightSeconds(quality).ToString("0") + "s max", storm2 ? "5/s" : "10/s", "1/s", storm2 ? "5s" : "10s" },
                { "Enhanced Block", StormBlockRules.Spec(Mathf.Max(3, quality)), "", "", "", storm2 ? "2.5/proc" : "5/proc", "", "" },
                { (quality >= 7 && StormWeaponMode.Slash ? "Storm Cleaver" : "Thunder Quake"), StormDamage.Slam(quality).ToString("0") + " hit / " + (quality >= 7 && StormWeaponMode.Slash ? StormEnvironmentalImpact.Damage(quality).ToString("0.#") + " chop" : StormEnvironmentalImpact.MiningDamage(quality).ToString("0.##") + " mine"), "5s", config.OverheadSlamMaximumRadius.Value.ToString("0.#") + "m hit / " + (quality >= 7 && StormWeaponMode.Slash ? (StormEnvironmentalImpact.ChopRadius(quality) * 2f).ToString("0.#") + "m diameter" : StormEnvironmentalImpact.Radius(quality).ToString("0.###") + "m"), "", (40 * cost).ToString("0.#"), "10", storm2 ? "2m 30s" : "5 min" },
                { "Lightning Strike", StormDamage.Strike(quality).ToString("0") + " / bolt", "", "100m", "", (30 * cost).ToString("0.#"), "10", storm2 ? "4 min" : "8 min" },
                { "Thunder Guard", quality >= 8 ? "400 / zap" : quality >= 7 ? "200 / zap" : "100 / zap", "", "10m", "60s", (50 * cost).ToString("0.#"), "3/zap", storm2 ? "5 min" : "10 min" },
                { "Bring the Thunder", storm2 ? "2500" : "1250", "7s", "12.5m radius", "", (50 * cost).ToString("0.#"), "25", storm2 ? "7m 30s" : "15 min" }
            };
            // One tint per value column, applied only to unlocked rows; locked rows use the shared
            // locked tint.
            string[] color = { "#FFC65A", "#FF987C", "#91D4FF", "#FFFFFF", "#91D4FF", "#F7DF64", "#FFFFFF", "#91D4FF" };
            // Row r unlocks at quality r + 1; row 6 is labelled SC in the tier column.
            int[] requirement = { 1, 2, 3, 4, 5, 6, 7 };
            for (int r = 0; r < 7; r++)
            {
                int need = requirement[r];
                bool unlocked = quality >= need;
                stormCells[r, 0].text = "<color=" + (unlocked ? "#95D79A" : "#85898C") + ">" + (need == 7 ? "SC" : need.ToString()) + "</color>";
                for (int c = 0; c < 8; c++)
                {
                    string value = values[r, c];
                    string tint = unlocked ? color[c] : "#85898C";
                    // Value column c sits in table column c + 1, so the name column (c = 0) has no
                    // plain cell and always uses its TMP label.
                    var plain = stormPlainCells[r, c + 1];
                    if (plain != null)
                    {
                        // Locked rows keep the ability name but blank every other value.
                        plain.text = c == 0 || unlocked ? value : "";
                        // The tint is parsed into a Color because plain cells have rich text off.
                        if (ColorUtility.TryParseHtmlString(tint, out var parsed)) { plain.color = parsed; }
                    }
                    else
                    {
                        stormCells[r, c + 1].text = "<color=" + tint + ">" + (c == 0 || unlocked ? value : "") + "</color>";
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the table first, then stops if there is no local player. Otherwise it rewrites
        /// every value and label from config and ability state, skipping any widget that was never
        /// created.
        /// </summary>
        private void Refresh()
        {
            RefreshStormSpecs();
            var player = Player.m_localPlayer;
            if (player == null || !player) { return; }
            float level = worthiness.GetWorthinessLevel(player);
            if (worthinessInput != null) { worthinessInput.text = level.ToString("0.##", CultureInfo.InvariantCulture); }
            if (currentWorthinessText != null)
            {
                var tierName = ValheimMjolnir.Presentation.MjolnirPowerNames.Localize(ValheimMjolnir.Presentation.MjolnirPowerNames.TierToken(WorthinessTierPolicy.FromLevel(level)));
                currentWorthinessText.text = string.Format("{0}: {1:0.##} / {2:0}  ({3})", Localize("$menu_mjolnir_current"), level, 100f, tierName);
            }

            float charge = abilities.Passives.Charge;
            if (currentStoredLightningText != null) { currentStoredLightningText.text = string.Format("{0:0.##} / {1:0}", charge, config.AbsorptionChargeCap.Value); }
            // Leaves the field alone while it has focus, so typing is not overwritten by the live
            // charge value.
            if (storedLightningInput != null && !storedLightningInput.isFocused) { storedLightningInput.text = charge.ToString("0.##", CultureInfo.InvariantCulture); }
            if (bypassButton != null) { SetButtonText(bypassButton, Localize("$menu_mjolnir_bypass") + ": " + OnOff(config.BypassWorthinessProgression.Value)); }
            if (noStaminaButton != null) { SetButtonText(noStaminaButton, Localize("$menu_mjolnir_no_stamina") + ": " + OnOff(config.NoStaminaCost.Value)); }
            if (oneShotKillButton != null) { SetButtonText(oneShotKillButton, Localize("$menu_mjolnir_one_shot") + ": " + OnOff(config.OneShotKill.Value)); }
            if (auxiliaryHudButton != null) { SetButtonText(auxiliaryHudButton, Localize("$menu_mjolnir_aux_hud") + ": " + OnOff(config.ShowAbilityHud.Value)); }
            if (modelSelectionButton != null) { SetButtonText(modelSelectionButton, Localize("$menu_mjolnir_model") + ": " + ModelDisplayName(config.Model.Value)); }
            if (storageAttachmentButton != null) { SetButtonText(storageAttachmentButton, "Holster: " + (StormHolster.Hidden ? "Hidden" : "Displayed")); }
            if (lightningBoltStyleButton != null) { SetButtonText(lightningBoltStyleButton, Localize("$menu_mjolnir_bolts") + ": " + BoltStyleDisplayName(config.LightningBoltStyle.Value)); }
            if (lightningDistortionButton != null) { SetButtonText(lightningDistortionButton, Localize("$menu_mjolnir_distortion") + ": " + OnOff(config.LightningDistortion.Value)); }
            if (lightingModeButton != null) { SetButtonText(lightingModeButton, Localize("$menu_mjolnir_lighting") + ": " + LightingModeDisplayName(config.LightingMode.Value)); }
            if (mapIconButton != null) { SetButtonText(mapIconButton, Localize("$menu_mjolnir_map_icon") + ": " + OnOff(config.ShowHammerMapMarker.Value)); }
            UpdateDamageScalePresentation();
            UpdateDistortionPresentation();
            foreach (var row in bindingRows)
            {
                if (row.ChangeButton != null)
                {
                    // The row being captured shows the press-key prompt; all others show their
                    // formatted shortcut.
                    SetButtonText(row.ChangeButton, captureTarget == row ? "$menu_mjolnir_press_key" : FormatShortcut(row.Entry.Value));
                }
            }
        }

        private static void SetButtonText(UI.Button button, string text)
        {
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) { label.text = Localize(text); }
        }

        /// <summary>
        /// Only strings starting with $ go through the game's localization, and only when it
        /// exists; everything else, including already formatted text, is returned unchanged.
        /// </summary>
        private static string Localize(string text) => text.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null ? Localization.instance.Localize(text) : text;
        private static string OnOff(bool enabled) => Localize(enabled ? "$menu_mjolnir_on" : "$menu_mjolnir_off");
        /// <summary>
        /// Localizes the format token and then fills it in with invariant culture, so decimals
        /// always use a dot.
        /// </summary>
        private static string FormatText(string token, params object[] args) => string.Format(CultureInfo.InvariantCulture, Localize(token), args);

        /// <summary>
        /// Flips the setting and saves. The status message depends on both the new value and
        /// whether the worthiness service reports IsLiving.
        /// </summary>
        private void ToggleBypass()
        {
            config.BypassWorthinessProgression.Value = !config.BypassWorthinessProgression.Value;
            config.Save();
            if (!config.BypassWorthinessProgression.Value) { SetStatus(worthiness.IsLiving ? "$menu_mjolnir_bypass_living_off" : "$menu_mjolnir_bypass_saved_off"); }
            else { SetStatus(worthiness.IsLiving ? "$menu_mjolnir_bypass_living_on" : "$menu_mjolnir_bypass_saved_on"); }
            Refresh();
        }

        private void ToggleNoStaminaCost()
        {
            config.NoStaminaCost.Value = !config.NoStaminaCost.Value;
            config.Save();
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

        /// <summary>
        /// Moves to whatever MjolnirModelCatalog.Next returns for the current model, saves, and
        /// reports the new model's display name.
        /// </summary>
        private void ToggleModelSelection()
        {
            config.Model.Value = MjolnirModelCatalog.Next(config.Model.Value);
            config.Save();
            SetStatus(FormatText("$menu_mjolnir_model_status", ModelDisplayName(config.Model.Value)));
            Refresh();
        }

        /// <summary>
        /// Any value other than Legacy or Ornate maps to the default name token.
        /// </summary>
        private static string ModelDisplayName(MjolnirModelSelection selection) => Localize(selection switch
        {
            MjolnirModelSelection.Legacy => "$menu_mjolnir_model_legacy",
            MjolnirModelSelection.Ornate => "$menu_mjolnir_model_ornate",
            _ => "$menu_mjolnir_model_default"
        });

        /// <summary>
        /// Switches between Hip and Normal; any other stored value becomes Hip.
        /// </summary>
        private void ToggleStorageAttachment()
        {
            config.StorageAttachmentMode.Value = config.StorageAttachmentMode.Value == MjolnirStorageAttachmentMode.Hip
                ? MjolnirStorageAttachmentMode.Normal
                : MjolnirStorageAttachmentMode.Hip;
            config.Save();
            SetStatus(config.StorageAttachmentMode.Value == MjolnirStorageAttachmentMode.Hip
                ? "$menu_mjolnir_holster_waist_status"
                : "$menu_mjolnir_holster_back_status");
            Refresh();
        }

        private static string StorageAttachmentDisplayName(MjolnirStorageAttachmentMode mode) => Localize(mode == MjolnirStorageAttachmentMode.Hip
            ? "$menu_mjolnir_holster_waist"
            : "$menu_mjolnir_holster_normal");

        private void ToggleMapIcon()
        {
            config.ShowHammerMapMarker.Value = !config.ShowHammerMapMarker.Value;
            config.Save();
            SetStatus(config.ShowHammerMapMarker.Value ? "$menu_mjolnir_map_shown" : "$menu_mjolnir_map_hidden");
            Refresh();
        }

        private void ToggleLightningBoltStyle()
        {
            config.LightningBoltStyle.Value = config.LightningBoltStyle.Value == LightningBoltStyle.Layered
                ? LightningBoltStyle.Unified
                : LightningBoltStyle.Layered;
            config.Save();
            SetStatus(config.LightningBoltStyle.Value == LightningBoltStyle.Unified
                ? "$menu_mjolnir_bolts_unified_status"
                : "$menu_mjolnir_bolts_layered_status");
            Refresh();
        }

        private static string BoltStyleDisplayName(LightningBoltStyle style) => Localize(style == LightningBoltStyle.Unified
            ? "$menu_mjolnir_bolts_unified"
            : "$menu_mjolnir_bolts_layered");

        private void ToggleLightingMode()
        {
            config.LightingMode.Value = config.LightingMode.Value == LightingMode.BoneFollowing
                ? LightingMode.Legacy
                : LightingMode.BoneFollowing;
            config.Save();
            SetStatus(config.LightingMode.Value == LightingMode.BoneFollowing
                ? "$menu_mjolnir_lighting_bone_status"
                : "$menu_mjolnir_lighting_legacy_status");
            Refresh();
        }

        private static string LightingModeDisplayName(LightingMode mode) => Localize(mode == LightingMode.BoneFollowing
            ? "$menu_mjolnir_lighting_bone"
            : "$menu_mjolnir_lighting_legacy");

        private void ToggleLightningDistortion()
        {
            config.LightningDistortion.Value = !config.LightningDistortion.Value;
            config.Save();
            SetStatus(config.LightningDistortion.Value ? "$menu_mjolnir_distortion_on_status" : "$menu_mjolnir_distortion_off_status");
            Refresh();
        }

        /// <summary>
        /// Snaps to steps of 0.05 and clamps to 0 to 10. Example: 1.234 times 20 is 24.68, which
        /// rounds to 25, giving 1.25.
        /// </summary>
        private void SetLightningDistortionStrength(float requested)
        {
            float value = Mathf.Clamp(Mathf.Round(requested * 20f) / 20f, 0f, 10f);
            config.LightningDistortionStrength.Value = value;
            config.Save();
            UpdateDistortionPresentation();
            SetStatus(FormatText("$menu_mjolnir_distortion_strength_status", value.ToString("0.00", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Same 0.05 snapping, clamped to 0 to 5. A value of 0 gets its own status message instead
        /// of a seconds value.
        /// </summary>
        private void SetLightningDistortionLifetime(float requested)
        {
            float value = Mathf.Clamp(Mathf.Round(requested * 20f) / 20f, 0f, 5f);
            config.LightningDistortionLifetime.Value = value;
            config.Save();
            UpdateDistortionPresentation();
            SetStatus(value <= 0f ? Localize("$menu_mjolnir_distortion_follow_status") : FormatText("$menu_mjolnir_distortion_lifetime_status", value.ToString("0.00", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Rounds to a whole number and clamps to 1 to 10, so 3.6 becomes 4. The status wording
        /// changes when one-shot kill is on.
        /// </summary>
        private void SetDamageScale(float requested)
        {
            float value = Mathf.Clamp(Mathf.Round(requested), 1f, 10f);
            config.GameplayDamageScale.Value = value;
            config.Save();
            UpdateDamageScalePresentation();
            SetStatus(config.OneShotKill.Value
                ? FormatText("$menu_mjolnir_damage_override_status", value.ToString("0", CultureInfo.InvariantCulture))
                : FormatText("$menu_mjolnir_damage_status", value.ToString("0", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Sets the slider without notifying, so redrawing never calls SetDamageScale again. The
        /// label shows the override text under one-shot kill, the crowd text when more than one
        /// hammer is in the world, and otherwise just the multiplier, for example 4x.
        /// </summary>
        private void UpdateDamageScalePresentation()
        {
            float multiplier = MjolnirDamageScaling.GetMultiplier(config);
            damageScaleSlider?.SetValueWithoutNotify(multiplier);
            if (damageScaleText == null) { return; }
            if (config.OneShotKill.Value)
            {
                damageScaleText.text = FormatText("$menu_mjolnir_damage_overridden", multiplier.ToString("0", CultureInfo.InvariantCulture));
                return;
            }

            int crowdHammers = MjolnirDamageScaling.GetWorldHammerCount();
            damageScaleText.text = crowdHammers > 1
                ? FormatText("$menu_mjolnir_crowd_damage", multiplier.ToString("0", CultureInfo.InvariantCulture), MjolnirDamageScaling.GetCrowdMultiplier().ToString("0.00", CultureInfo.InvariantCulture), crowdHammers)
                : $"{multiplier:0}x";
        }

        /// <summary>
        /// Clamps stored values to the same ranges the setters use before showing them. A lifetime
        /// of 0 or less is shown as the follow-bolt label instead of seconds.
        /// </summary>
        private void UpdateDistortionPresentation()
        {
            float strength = Mathf.Clamp(config.LightningDistortionStrength.Value, 0f, 10f);
            float lifetime = Mathf.Clamp(config.LightningDistortionLifetime.Value, 0f, 5f);
            lightningDistortionStrengthSlider?.SetValueWithoutNotify(strength);
            lightningDistortionLifetimeSlider?.SetValueWithoutNotify(lifetime);
            if (distortionStrengthLabel != null) { distortionStrengthLabel.text = $"{strength:0.00}x"; }
            if (distortionLifetimeLabel != null) { distortionLifetimeLabel.text = lifetime <= 0f ? Localize("$menu_mjolnir_follow_bolt") : $"{lifetime:0.00}s"; }
        }

        /// <summary>
        /// Rejects in order: missing field or blank, unparseable, NaN or infinite, then outside 0
        /// to 100. Only then does it ask the worthiness service, and the status shows the assigned
        /// value the service returns.
        /// </summary>
        private void ApplyWorthiness()
        {
            if (worthinessInput == null || string.IsNullOrWhiteSpace(worthinessInput.text) ||
                !float.TryParse(worthinessInput.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float requested) ||
                float.IsNaN(requested) || float.IsInfinity(requested)) { SetStatus("$menu_mjolnir_invalid_worthiness"); return; }
            if (requested < 0f || requested > 100f) { SetStatus("$menu_mjolnir_worthiness_range"); return; }

            var player = Player.m_localPlayer;
            if (player == null || !worthiness.TrySetWorthiness(player, requested, out float assigned)) { SetStatus("$menu_mjolnir_no_player"); return; }
            SetStatus(worthiness.IsLiving ? FormatText("$menu_mjolnir_worthiness_set_living", assigned.ToString("0.##", CultureInfo.InvariantCulture)) : FormatText("$menu_mjolnir_worthiness_set", assigned.ToString("0.##", CultureInfo.InvariantCulture)));
            Refresh();
        }

        /// <summary>
        /// Same validation pattern with the upper bound taken from the config charge cap, for
        /// example 0 to the cap inclusive. The status shows the value SetCharge returns.
        /// </summary>
        private void ApplyStoredLightning()
        {
            float cap = config.AbsorptionChargeCap.Value;
            if (storedLightningInput == null || string.IsNullOrWhiteSpace(storedLightningInput.text) ||
                !float.TryParse(storedLightningInput.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float requested) ||
                float.IsNaN(requested) || float.IsInfinity(requested)) { SetStatus(FormatText("$menu_mjolnir_invalid_charge", cap.ToString("0", CultureInfo.InvariantCulture))); return; }
            if (requested < 0f || requested > cap) { SetStatus(FormatText("$menu_mjolnir_charge_range", cap.ToString("0", CultureInfo.InvariantCulture))); return; }

            float applied = abilities.Passives.SetCharge(requested);
            SetStatus(FormatText("$menu_mjolnir_charge_set", applied.ToString("0.##", CultureInfo.InvariantCulture)));
            Refresh();
        }

        /// <summary>
        /// Needs the game popup; if it is unavailable, only a status is shown. Yes resets and
        /// refreshes when a player exists, then closes the popup; No only closes it.
        /// </summary>
        private void ConfirmResetWorthiness()
        {
            if (!UnifiedPopup.IsAvailable()) { SetStatus("$menu_mjolnir_popup_unavailable"); return; }
            UnifiedPopup.Push(new YesNoPopup(Localize("$menu_mjolnir_reset_worthiness"), worthiness.IsLiving ? Localize("$menu_mjolnir_reset_living_prompt") : Localize("$menu_mjolnir_reset_saved_prompt"), () =>
            {
                var player = Player.m_localPlayer;
                if (player != null && worthiness.ResetWorthiness(player, out float assigned)) { SetStatus(worthiness.IsLiving ? FormatText("$menu_mjolnir_reset_living_status", assigned.ToString("0.##", CultureInfo.InvariantCulture)) : FormatText("$menu_mjolnir_reset_saved_status", assigned.ToString("0.##", CultureInfo.InvariantCulture))); Refresh(); }
                UnifiedPopup.Pop();
            }, UnifiedPopup.Pop));
        }

        /// <summary>
        /// From the next Tick on, key presses go to TickKeyCapture instead of the menu.
        /// </summary>
        private void BeginCapture(BindingRow row)
        {
            captureTarget = row;
            SetStatus("$menu_mjolnir_capture_prompt");
            Refresh();
        }

        /// <summary>
        /// Escape cancels. Otherwise every KeyCode is checked each frame, and the first
        /// non-modifier key pressed this frame is bound together with whatever modifiers are held.
        /// A modifier alone never completes a capture.
        /// </summary>
        private void TickKeyCapture()
        {
            if (captureTarget == null) { return; }
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                captureTarget = null;
                SetStatus("$menu_mjolnir_binding_cancelled");
                Refresh();
                return;
            }
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>())
            {
                if (key == KeyCode.None || key == KeyCode.Escape || IsModifier(key) || !UnityEngine.Input.GetKeyDown(key)) { continue; }
                var shortcut = new KeyboardShortcut(key, ActiveModifiers().ToArray());
                var target = captureTarget;
                // Cleared before AssignBinding so its Refresh shows the new shortcut instead of
                // the prompt.
                captureTarget = null;
                AssignBinding(target, shortcut);
                return;
            }
        }

        /// <summary>
        /// These five rows get no UI but still take part in conflict checks and in Reset Key
        /// Bindings.
        /// </summary>
        private bool IsBindingVisible(BindingRow row)
        {
            return row.Entry != config.GroundedLightningRodKey && row.Entry != config.LightningStepKey &&
                   row.Entry != config.GuardKey && row.Entry != config.CancelAbilityKey && row.Entry != config.AbilityModifierKey;
        }

        /// <summary>
        /// Checks the shortcut against every other row, hidden ones included. With no conflict it
        /// applies at once. With no popup available it refuses and reports the taken key. Otherwise
        /// Yes assigns the shortcut to the target only and leaves the other row's entry as it is,
        /// and No cancels.
        /// </summary>
        private void AssignBinding(BindingRow target, KeyboardShortcut shortcut)
        {
            var conflict = bindingRows.FirstOrDefault(row => row != target && SameShortcut(row.Entry.Value, shortcut));
            if (conflict == null) { ApplyBinding(target, shortcut); return; }
            if (!UnifiedPopup.IsAvailable()) { SetStatus(FormatText("$menu_mjolnir_binding_taken", FormatShortcut(shortcut), Localize(conflict.Name))); Refresh(); return; }
            UnifiedPopup.Push(new YesNoPopup(Localize("$menu_mjolnir_binding_conflict"), FormatText("$menu_mjolnir_binding_conflict_prompt", FormatShortcut(shortcut), Localize(conflict.Name)), () => { ApplyBinding(target, shortcut); UnifiedPopup.Pop(); }, () => { SetStatus("$menu_mjolnir_binding_cancelled"); Refresh(); UnifiedPopup.Pop(); }));
        }

        /// <summary>
        /// Writes the config entry, saves right away and refreshes so the button shows the new
        /// shortcut.
        /// </summary>
        private void ApplyBinding(BindingRow row, KeyboardShortcut shortcut)
        {
            row.Entry.Value = shortcut;
            config.Save();
            SetStatus(FormatText("$menu_mjolnir_binding_set", Localize(row.Name), FormatShortcut(shortcut)));
            Refresh();
        }

        private void ResetBinding(BindingRow row)
        {
            row.Entry.Value = row.DefaultValue;
            config.Save();
            SetStatus(FormatText("$menu_mjolnir_binding_reset", Localize(row.Name), FormatShortcut(row.DefaultValue)));
            Refresh();
        }

        /// <summary>
        /// Yields at most one key per modifier kind, preferring the left key. Holding both shifts
        /// yields only LeftShift.
        /// </summary>
        private static IEnumerable<KeyCode> ActiveModifiers()
        {
            if (UnityEngine.Input.GetKey(KeyCode.LeftShift)) { yield return KeyCode.LeftShift; }
            else if (UnityEngine.Input.GetKey(KeyCode.RightShift)) { yield return KeyCode.RightShift; }
            if (UnityEngine.Input.GetKey(KeyCode.LeftControl)) { yield return KeyCode.LeftControl; }
            else if (UnityEngine.Input.GetKey(KeyCode.RightControl)) { yield return KeyCode.RightControl; }
            if (UnityEngine.Input.GetKey(KeyCode.LeftAlt)) { yield return KeyCode.LeftAlt; }
            else if (UnityEngine.Input.GetKey(KeyCode.RightAlt)) { yield return KeyCode.RightAlt; }
        }

        private static bool IsModifier(KeyCode key) => key is KeyCode.LeftControl or KeyCode.RightControl or KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.LeftShift or KeyCode.RightShift;
        /// <summary>
        /// Main keys must match, and modifiers are compared as sorted, de-duplicated sets with both
        /// Alt keys folded together. So RightAlt+G equals LeftAlt+G, while RightShift+G does not
        /// equal LeftShift+G.
        /// </summary>
        private static bool SameShortcut(KeyboardShortcut left, KeyboardShortcut right) => left.MainKey == right.MainKey && CanonicalModifiers(left).SequenceEqual(CanonicalModifiers(right));
        /// <summary>
        /// KeyCode.None shows the unbound token. Modifier names are de-duplicated after formatting,
        /// so LeftAlt with 2 reads Alt+2 and both Alt keys together still read as one Alt.
        /// </summary>
        private static string FormatShortcut(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None) { return Localize("$menu_mjolnir_unbound"); }
            var modifiers = shortcut.Modifiers.Select(FormatKey).Distinct();
            return string.Join("+", modifiers.Concat(new[] { FormatKey(shortcut.MainKey) }));
        }

        /// <summary>
        /// Both Alt keys read as Alt, and Alpha0 to Alpha9 read as the bare digit: Alpha5 becomes
        /// 5. Other keys use their enum name.
        /// </summary>
        private static string FormatKey(KeyCode key) => key == KeyCode.LeftAlt || key == KeyCode.RightAlt ? "Alt" :
            key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9 ? ((int)key - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture) : key.ToString();
        private static IEnumerable<int> CanonicalModifiers(KeyboardShortcut shortcut) => shortcut.Modifiers.Select(key => key == KeyCode.LeftAlt || key == KeyCode.RightAlt ? (int)KeyCode.LeftAlt : (int)key).Distinct().OrderBy(key => key);

        private void SetStatus(string message) { if (statusText != null) { statusText.text = Localize(message); } }
        /// <summary>
        /// Resets confirm state, the HUD page and capture even when already hidden; the cursor and
        /// Current are touched only if the panel was visible.
        /// </summary>
        private void Close()
        {
            stormOwnershipConfirmUntil = 0f;
            CloseStormHudSettings();
            captureTarget = null;
            if (!visible) { return; }
            visible = false;
            if (panel != null) { panel.SetActive(false); }
            // Restores the cursor state saved in Open.
            Cursor.lockState = previousCursorLock;
            Cursor.visible = previousCursorVisible;
            if (Current == this) { Current = null; }
        }

        internal static void ForceCursorAvailable()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Closes first so the cursor is restored, then destroys the panel, which also destroys
        /// every cloned child and the HUD page.
        /// </summary>
        public void Dispose()
        {
            Close();
            if (panel != null) { UnityEngine.Object.Destroy(panel); panel = null; }
        }

        /// <summary>
        /// Links one shortcut config entry to its label text, its reset default and, for visible
        /// rows only, the button created in BuildPanel.
        /// </summary>
        private sealed class BindingRow
        {
            internal string Name { get; }
            internal ConfigEntry<KeyboardShortcut> Entry { get; }
            internal KeyboardShortcut DefaultValue { get; }
            internal UI.Button ChangeButton { get; set; }

            internal BindingRow(string name, ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut defaultValue)
            {
                Name = name;
                Entry = entry;
                DefaultValue = defaultValue;
            }
        }
    }
}
