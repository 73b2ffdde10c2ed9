/*
 * Registers a one-handed hammer item cloned from the vanilla MaceSilver prefab once Jotunn reports
 * that vanilla prefabs exist, and keeps its look in step with the model setting afterwards.
 * Registration runs once from that event. It adds the English texts and the bundled language
 * files, clears the borrowed animation and material caches, and, unless the item is disabled,
 * builds the recipe, stats and icons before handing the item to Jotunn and starting four companion
 * registrations. The prefab's visual is rebuilt in a fixed order: MaceSilver's attach children are
 * restored, then the vanilla Hammer's held attach is borrowed, then a custom mesh is laid on top.
 * A change to the model setting reruns that rebuild and then walks every loaded drop, inventory,
 * container and hammer actor to update its icon and visual, while boolean flags pair each event
 * subscription with exactly one removal.
 */
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Presentation;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Items
{
    /// <summary>
    /// The state shared by every handler lives here: the item created by Register and the three
    /// cached model icons. Nothing happens until Subscribe is called. Every visual method returns
    /// early while Item is still null, so handlers that fire before a successful registration do
    /// nothing.
    /// </summary>
    internal sealed class MjolnirItemRegistry
    {
        // Valheim's one-handed item animation state needs a vanilla one-handed
        // weapon. Ornate and Legacy retain Valheim's own Frostner held posture.
        private const string HeldPoseDonorPrefab = "Hammer";

        /// <summary>
        /// Read live by every handler rather than copied, so a handler always sees the model,
        /// damage scale and calibration values that are current when it runs.
        /// </summary>
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        /// <summary>
        /// True only while the vanilla-prefabs handler is attached. Subscribe checks it so that
        /// repeated calls attach the handler once, and Unsubscribe checks it so that the handler is
        /// removed only if this instance added it.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Set together with modelSubscribed, only after Jotunn has accepted the item. If
        /// registration throws before that point, neither the damage-scale handler nor the model
        /// handler is left attached.
        /// </summary>
        private bool damageScaleSubscribed;
        /// <summary>
        /// Unlike the two flags around it, this one is set before the enabled check in Register.
        /// The animation-donor handler is therefore attached even when the item itself is disabled.
        /// </summary>
        private bool animationDonorSubscribed;
        private bool modelSubscribed;
        /// <summary>
        /// Filled once by Register and never reloaded afterwards. Any of the three may be null; for
        /// example, the Legacy icon is null when MaceSilver has no ItemDrop. SelectedIcon falls
        /// through the others in that case, and a later model change only picks among these cached
        /// sprites.
        /// </summary>
        private Sprite currentModelIcon;
        private Sprite ornateModelIcon;
        private Sprite legacyModelIcon;

        /// <summary>
        /// Assigned by Register before Jotunn accepts the item, so Item can be non-null even when
        /// AddItem rejected it. It stays null when the item is disabled or when registration failed
        /// before the item was built.
        /// </summary>
        internal CustomItem Item { get; private set; }
        /// <summary>
        /// Set only in the catch around Register and never cleared here. A disabled item returns
        /// from Register without throwing, so it leaves this false.
        /// </summary>
        internal bool RegistrationFailed { get; private set; }

        /// <summary>
        /// Only stores its arguments. No game or configuration event is touched until Subscribe
        /// runs.
        /// </summary>
        internal MjolnirItemRegistry(MjolnirConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
        }

        /// <summary>
        /// Idempotent. Registration waits for OnVanillaPrefabsAvailable because the MaceSilver,
        /// Hammer and material prefabs it clones and borrows from must already be loaded.
        /// </summary>
        internal void Subscribe()
        {
            if (subscribed)
            {
                return;
            }

            PrefabManager.OnVanillaPrefabsAvailable += RegisterWhenVanillaItemsAreAvailable;
            subscribed = true;
        }

        /// <summary>
        /// Removes every handler this instance attached, whatever stage registration reached, and
        /// can be called any number of times. Each removal is guarded by its flag and the flag is
        /// cleared afterwards, so a later Register can attach each handler again without
        /// duplicates.
        /// </summary>
        internal void Unsubscribe()
        {
            if (subscribed)
            {
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterWhenVanillaItemsAreAvailable;
                subscribed = false;
            }

            if (damageScaleSubscribed)
            {
                config.GameplayDamageScale.SettingChanged -= UpdateMeleeDamageScale;
                damageScaleSubscribed = false;
            }
            if (animationDonorSubscribed)
            {
                config.OverheadSlamAnimationDonor.SettingChanged -= ForgetBorrowedAnimation;
                animationDonorSubscribed = false;
            }
            if (modelSubscribed)
            {
                config.Model.SettingChanged -= OnModelChanged;
                modelSubscribed = false;
            }
        }

        /// <summary>
        /// The handler removes itself first, so the item is registered at most once even if the
        /// event is raised again. The same call also detaches the setting handlers and clears their
        /// flags, which lets Register attach each of them exactly once.
        /// </summary>
        private void RegisterWhenVanillaItemsAreAvailable()
        {
            Unsubscribe();
            // Any exception is turned into RegistrationFailed plus an error log. For example, if
            // the French JSON resource is missing, RegisterLanguageFiles throws before any item
            // exists, so Item stays null and the model and damage handlers are never attached.
            try
            {
                Register();
            }
            catch (Exception exception)
            {
                RegistrationFailed = true;
                logger.LogError($"Deferred item registration failed; Mjolnir gameplay remains disabled: {exception}");
            }
        }

        /// <summary>
        /// The order of steps matters. Texts and cache resets come first and apply whatever the
        /// enabled setting says. The item is then built, its prefab visual applied and its stats
        /// set, and only then is it passed to Jotunn. The setting handlers are attached last, so
        /// they attach only after Jotunn has accepted the item.
        /// </summary>
        private void Register()
        {
            // Runs before the enabled check, so every translation exists even when the item is
            // disabled. It also means that a missing language resource stops registration before
            // the item is created.
            RegisterLocalization();
            // Both caches are cleared at the start of registration so that no animation or
            // material borrowed by an earlier registration is reused for the new prefab.
            MjolnirBorrowedAnimation.ResetCache();
            MjolnirEffects.ResetBorrowedMaterial();
            // Attached whether or not the item is enabled. A later change to the overhead slam
            // donor setting always clears the borrowed animation cache.
            if (!animationDonorSubscribed)
            {
                config.OverheadSlamAnimationDonor.SettingChanged += ForgetBorrowedAnimation;
                animationDonorSubscribed = true;
            }
            // A disabled item stops here. Item stays null, no damage or model handlers are
            // attached, and RegistrationFailed stays false.
            if (!config.ItemEnabled.Value)
            {
                logger.LogInfo("Item registration is disabled by local configuration.");
                return;
            }

            // Name and Description use "$" tokens whose keys RegisterLocalization adds without the
            // "$". In the Jotunn RequirementConfig arguments (item, amount, amount per level,
            // recover), only Bronze, RoundLog and TrollHide have a crafting amount and are
            // refunded. The fifteen later entries have a crafting amount of zero and only
            // per-level amounts, and they are not refunded. FineWood appears twice, with different
            // per-level amounts.
            ItemConfig itemConfig = new ItemConfig
            {
                Name = "$item_jalledex_mjolnir",
                Description = "$item_jalledex_mjolnir_description",
                Enabled = true,
                CraftingStation = "forge",
                RepairStation = "forge",
                MinStationLevel = 1,
                StackSize = 1,
                Weight = 4f,
                Requirements = new[]
                {
                    new RequirementConfig("Bronze", 12, 0, true),
                    new RequirementConfig("RoundLog", 10, 0, true),
                    new RequirementConfig("TrollHide", 5, 0, true),
                    new RequirementConfig("Iron", 0, 250_025, false),
                    new RequirementConfig("ElderBark", 0, 250_010, false),
                    new RequirementConfig("Chain", 0, 250_005, false),
                    new RequirementConfig("Silver", 0, 350_025, false),
                    new RequirementConfig("FineWood", 0, 350_010, false),
                    new RequirementConfig("Obsidian", 0, 350_005, false),
                    new RequirementConfig("BlackMetal", 0, 450_025, false),
                    new RequirementConfig("FineWood", 0, 450_010, false),
                    new RequirementConfig("LoxPelt", 0, 450_005, false),
                    new RequirementConfig("Eitr", 0, 550_020, false),
                    new RequirementConfig("YggdrasilWood", 0, 550_010, false),
                    new RequirementConfig("ScaleHide", 0, 550_005, false),
                    new RequirementConfig("FlametalNew", 0, 650_025, false),
                    new RequirementConfig("Blackwood", 0, 650_010, false),
                    new RequirementConfig("CharredBone", 0, 650_005, false)
                }
            };

            // Only the Default icon may fall back to the package icon bundled with the mod. The
            // Ornate icon returns null when its own resource is missing, so one shared picture
            // never stands in for both models.
            currentModelIcon = TryLoadModelIcon(MjolnirModelSelection.Default, true);
            ornateModelIcon = TryLoadModelIcon(MjolnirModelSelection.Ornate, false);
            // The Legacy choice uses the donor item's own icon instead of an embedded image. The
            // null-conditional operator leaves the icon null when the prefab exists but has no
            // ItemDrop.
            GameObject legacyDonor = PrefabManager.Instance.GetPrefab("MaceSilver");
            legacyModelIcon = legacyDonor == null ? null : legacyDonor.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            // When all three cached icons are null, itemConfig.Icon is left unset, the item keeps
            // whatever icon it inherits from MaceSilver, and the reactive icon presenter is not
            // initialized.
            Sprite icon = SelectedIcon();
            if (icon != null)
            {
                itemConfig.Icon = icon;
                MjolnirReactiveIconPresenter.Initialize(
                    icon,
                    MjolnirModelCatalog.SupportsReactiveIcon(config.Model.Value));
            }

            // Jotunn builds the item from the MaceSilver prefab under the new name. Item must be
            // assigned before ApplySelectedModelToPrefab runs, because that method returns early
            // while Item is null.
            Item = new CustomItem("FIT_Mjolnir", "MaceSilver", itemConfig);
            ApplySelectedModelToPrefab();
            // The map marker falls back in three steps: the model-specific marker, then the
            // selected inventory icon, then whatever icon the cloned item data already carries.
            MjolnirEffects.MapIcon = SelectedMapIcon() ?? icon ?? Item.ItemDrop.m_itemData.GetIcon();
            MjolnirEffects.AddHammerEffectAnchor(Item.ItemDrop.gameObject, null);
            // With auto pickup off, a dropped hammer is not collected just by walking over it.
            Item.ItemDrop.m_autoPickup = false;

            // A reference to the prefab's shared data rather than a copy, so every assignment
            // below changes the registered prefab directly.
            ItemDrop.ItemData.SharedData shared = Item.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // Selects Valheim's one-handed held item without replacing our parent.
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_skillType = Skills.SkillType.Clubs;
            shared.m_movementModifier = 0.18f;
            // Read once at registration. This class attaches no handler to AllowTeleport, so a
            // later change to it does not reach the prefab here.
            shared.m_teleportable = config.AllowTeleport.Value;
            shared.m_useDurability = true;
            // Together with the per-level value below, this gives 250 durability at quality 1, and
            // each upgrade adds 50. At the maximum quality of 6 that is 250 + 5 × 50 = 500.
            shared.m_maxDurability = 250f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_useDurabilityDrain = 1f;
            shared.m_durabilityDrain = 0f;
            // The primary and secondary attacks are given the same stamina cost of 12.
            shared.m_attack.m_attackStamina = 12f;
            shared.m_secondaryAttack.m_attackStamina = 12f;
            // The prefab's own item data starts at 250, which equals the maximum durability at
            // quality 1.
            Item.ItemDrop.m_itemData.m_durability = 250f;
            // With this off, a hammer whose durability reaches zero is kept rather than destroyed.
            shared.m_destroyBroken = false;
            // A maximum quality of 6 allows five upgrades above the crafted level. The per-level
            // requirement entries above apply to those upgrades.
            shared.m_maxQuality = 6;
            // Iron melee damage baseline, independent of the scaled ranged outputs.
            MjolnirDamageScaling.GetMultiplier(config);
            // The object initializer sets only blunt and lightning. Every other damage type starts
            // at its default of zero, which replaces any damage inherited from MaceSilver.
            shared.m_damages = new HitData.DamageTypes
            {
                m_blunt = 31f,
                m_lightning = 12f
            };
            // The per-level damage is set to its default of all zeros, so upgrading adds no
            // damage. A quality 6 hammer still deals 31 blunt and 12 lightning.
            shared.m_damagesPerLevel = default;
            // Iron melee/block values only — no Blackmetal penetration anywhere.
            shared.m_attackForce = 85f;
            // Block power stays at 15 at every quality because the per-level block bonus is zero.
            shared.m_blockPower = 15f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 10f;
            shared.m_timedBlockBonus = 2f;

            // Drop the audible entries of the inherited equip effect.
            SilenceEquipEffect(shared);

            // A rejection is raised as an exception so that the catch in
            // RegisterWhenVanillaItemsAreAvailable marks RegistrationFailed. Item stays assigned
            // in that case, but the handlers below are never attached.
            if (!ItemManager.Instance.AddItem(Item))
            {
                throw new InvalidOperationException("Jotunn rejected item prefab FIT_Mjolnir.");
            }

            // Each companion registration has its own try block, so a failure in one is logged as
            // a warning and neither stops the others nor fails the hammer's registration. These
            // warnings go to Unity's log, not to the mod's logger.
            try
            {
                // Only this companion registration receives the hammer prefab object; the other
                // three take no arguments.
                StormForgeConversion.RegisterEarly(Item.ItemDrop.gameObject);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"Stormcaller early registration failed: {exception}");
            }

            try
            {
                StormGroot.RegisterEarly();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"Root Staff early registration failed: {exception}");
            }

            try
            {
                StormAxeHeadPart.RegisterEarly();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"Stormcaller axe head early registration failed: {exception}");
            }

            try
            {
                StormReforgeFoundation.RegisterEarly();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning($"Stormcaller cast early registration failed: {exception}");
            }

            // The melee values are applied once before the handler is attached, so they are
            // already current when the first setting change arrives.
            ApplyMeleeDamageScale();
            config.GameplayDamageScale.SettingChanged += UpdateMeleeDamageScale;
            damageScaleSubscribed = true;
            // The model handler is attached last, after Jotunn has accepted the item, so a model
            // change never refreshes an item that failed to register.
            config.Model.SettingChanged += OnModelChanged;
            modelSubscribed = true;
            logger.LogInfo($"Registered one-handed item FIT_Mjolnir with Frostner combat, the {DisplayName(config.Model.Value)}, and storm effects.");
        }

        /// <summary>
        /// Filters the equip effect list that was inherited from MaceSilver. An entry is dropped if
        /// its prefab, or any child of it, plays sound. Purely visual entries are kept in their
        /// original order.
        /// </summary>
        private void SilenceEquipEffect(ItemDrop.ItemData.SharedData shared)
        {
            EffectList equip = shared.m_equipEffect;
            if (equip == null)
            {
                return;
            }

            // A missing list or an empty array leaves the effect list exactly as it was.
            EffectList.EffectData[] list = equip.m_effectPrefabs;
            if (list == null || list.Length == 0)
            {
                return;
            }
            // Pre-sized to the original length, because the kept list can never be longer than the
            // input.
            System.Collections.Generic.List<EffectList.EffectData> kept =
                new System.Collections.Generic.List<EffectList.EffectData>(list.Length);
            int silenced = 0;
            foreach (EffectList.EffectData effect in list)
            {
                // A null entry, or one with a null prefab, is not copied to the kept list. It
                // therefore disappears only if the array is rebuilt, which happens only when at
                // least one audible entry was found.
                if (effect == null || effect.m_prefab == null)
                {
                    continue;
                }
                if (CarriesAudio(effect.m_prefab))
                {
                    silenced++;
                    continue;
                }
                kept.Add(effect);
            }

            // The array is replaced only when something audible was found. For example, with
            // entries [null, sound, sparks], silenced is 1, kept is [sparks], and the log reports
            // 1 removed and 1 kept. If every entry plays sound, the array becomes empty.
            if (silenced > 0)
            {
                equip.m_effectPrefabs = kept.ToArray();
                logger.LogInfo($"Removed {silenced} audible equip effect(s) from Mjolnir; " +
                    $"{kept.Count} silent effect(s) kept.");
            }
        }

        /// <summary>
        /// Looks for sound in two ways: a Unity AudioSource anywhere in the hierarchy, or the
        /// game's ZSFX component. Both searches include inactive children, so a disabled sound
        /// child still counts as audible.
        /// </summary>
        private static bool CarriesAudio(GameObject prefab)
        {
            if (prefab.GetComponentInChildren<AudioSource>(true) != null)
            {
                return true;
            }

            // Match ZSFX by type name.
            foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Compares the exact runtime type name, so a subclass with a different name would
                // not match.
                if (component != null && component.GetType().Name == "ZSFX")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each model choice tries its own icon first and then falls through the other cached
        /// icons. For example, if Legacy is chosen but MaceSilver gave no icon, the Default icon is
        /// returned, and then Ornate. The result is null only when all three are null.
        /// </summary>
        private Sprite SelectedIcon()
        {
            // The switch works on the normalized value. Any result other than Legacy or Ornate
            // uses the Default chain.
            return MjolnirModelCatalog.Normalize(config.Model.Value) switch
            {
                MjolnirModelSelection.Legacy => legacyModelIcon ?? currentModelIcon ?? ornateModelIcon,
                MjolnirModelSelection.Ornate => ornateModelIcon ?? currentModelIcon ?? legacyModelIcon,
                _ => currentModelIcon ?? ornateModelIcon ?? legacyModelIcon
            };
        }

        /// <summary>
        /// Only the Ornate model gets an outline generated from its icon. Every other choice uses
        /// the white SVG marker.
        /// </summary>
        private Sprite SelectedMapIcon()
        {
            // The white SVG sprite is created on every call, even when the Ornate outline then
            // succeeds and the fallback goes unused.
            Sprite reliableFallback = MjolnirMapIcon.CreateWhiteSvgSprite();
            if (MjolnirModelCatalog.Normalize(config.Model.Value) != MjolnirModelSelection.Ornate)
            {
                return reliableFallback;
            }

            // The outline is made from the cached Ornate inventory icon. Whenever this call
            // returns null, the white SVG marker is used instead.
            return MjolnirMapIcon.CreateWhiteModelOutline(
                ornateModelIcon,
                "Jalledex_Mjolnir_Ornate_MapMarker") ?? reliableFallback;
        }

        private static string DisplayName(MjolnirModelSelection selection) => MjolnirModelCatalog.DisplayName(selection);

        /// <summary>
        /// Attached to the Model setting. Any exception from the refresh is logged rather than
        /// passed back into the configuration event. Objects refreshed before the failing step keep
        /// their new look, and the rest keep the old one.
        /// </summary>
        private void OnModelChanged(object sender, EventArgs eventArgs)
        {
            try
            {
                RefreshLoadedRepresentations();
            }
            catch (Exception exception)
            {
                logger.LogError($"Could not switch to the {DisplayName(config.Model.Value)}: {exception}");
            }
        }

        /// <summary>
        /// The prefab is updated first. Every loaded object that is identified as this hammer is
        /// then brought in line with it: icons for item data, and visuals for drops and actors.
        /// Counts of each kind are collected for the closing log line.
        /// </summary>
        private void RefreshLoadedRepresentations()
        {
            // Does nothing when the item was disabled or failed before it was built, since there
            // is then no prefab to copy from.
            if (Item == null)
            {
                return;
            }

            // The prefab is rebuilt before the loops because each loop passes itemPrefab to its
            // refresh call as the source of the new look.
            ApplySelectedModelToPrefab();
            // This chain differs from the one in Register: it has no final fallback to the item
            // data's existing icon.
            MjolnirEffects.MapIcon = SelectedMapIcon() ?? SelectedIcon();
            GameObject itemPrefab = Item.ItemDrop.gameObject;

            // Resources.FindObjectsOfTypeAll reaches prefab assets, pickup drops, and spawned
            // objects.
            int itemDrops = 0;
            // The icon is looked up once for the whole pass. When it is null, every ApplyIcon call
            // below returns without doing anything, so the icons keep their old sprites while the
            // visuals are still refreshed.
            Sprite icon = SelectedIcon();
            foreach (ItemDrop itemDrop in Resources.FindObjectsOfTypeAll<ItemDrop>())
            {
                // The implicit bool test uses Unity's null check, which also catches destroyed
                // objects that a plain reference comparison would miss. The registered prefab is
                // skipped because ApplySelectedModelToPrefab has already updated it.
                if (itemDrop == null || !itemDrop || itemDrop.gameObject == itemPrefab ||
                    !MjolnirItemIdentity.IsMjolnir(itemDrop.m_itemData))
                {
                    continue;
                }

                ApplyIcon(itemDrop.m_itemData, icon);
                // Each drop receives the refreshed prefab visual, and then its collision is
                // ensured. The null logger passed here sets drops apart from the prefab call,
                // which passes the real logger.
                MjolnirHammerVisual.RefreshItemDrop(itemPrefab, itemDrop.gameObject);
                MjolnirDropCollision.Ensure(itemDrop.gameObject, null);
                itemDrops++;
            }

            int inventoryItems = 0;
            // FindObjectsOfTypeAll also returns prefab assets. Checking scene.IsValid keeps only
            // players that live in a loaded scene.
            foreach (Player player in Resources.FindObjectsOfTypeAll<Player>())
            {
                if (player == null || !player || !player.gameObject.scene.IsValid())
                {
                    continue;
                }

                // Inventory items only get their icon replaced. They have no world visual here, so
                // only the icon counter increases.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (!MjolnirItemIdentity.IsMjolnir(item))
                    {
                        continue;
                    }

                    ApplyIcon(item, icon);
                    inventoryItems++;
                }
            }

            // Containers go through the same scene filter. One without an inventory is skipped,
            // and the icons of hammers stored inside it are then updated.
            foreach (Container container in Resources.FindObjectsOfTypeAll<Container>())
            {
                if (container == null || !container || !container.gameObject.scene.IsValid())
                {
                    continue;
                }

                Inventory inventory = container.GetInventory();
                if (inventory == null)
                {
                    continue;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!MjolnirItemIdentity.IsMjolnir(item))
                    {
                        continue;
                    }

                    ApplyIcon(item, icon);
                    inventoryItems++;
                }
            }

            int localActors = 0;
            // Local world actors get both treatments: the icon is applied to the item data held in
            // their Token, and their visual is rebuilt from the prefab.
            foreach (MjolnirWorldActor actor in Resources.FindObjectsOfTypeAll<MjolnirWorldActor>())
            {
                if (actor == null || !actor || !actor.gameObject.scene.IsValid())
                {
                    continue;
                }

                ApplyIcon(actor.Token, icon);
                actor.RefreshVisual(itemPrefab);
                localActors++;
            }

            int remoteActors = 0;
            // Remote hammers only refresh their visual. No item data of theirs is touched here.
            foreach (Networking.MjolnirRemoteHammer remote in Resources.FindObjectsOfTypeAll<Networking.MjolnirRemoteHammer>())
            {
                if (remote == null || !remote || !remote.gameObject.scene.IsValid())
                {
                    continue;
                }

                remote.RefreshVisual(itemPrefab);
                remoteActors++;
            }

            // Equipped visuals are rebuilt by a separate helper, which returns how many it
            // refreshed for the log.
            int equippedVisuals = MjolnirEquipmentVisualRefresh.RefreshAll(logger);

            logger.LogInfo(
                $"Switched to the {DisplayName(config.Model.Value)} without replacing the item: " +
                $"refreshed {itemDrops} loaded item prefab/drop(s), {localActors} local actor(s), " +
                $"{remoteActors} remote actor(s), {equippedVisuals} equipped visual(s), and " +
                $"{inventoryItems} inventory icon(s).");
        }

        /// <summary>
        /// Rebuilds the registered prefab for the current model selection. It starts from
        /// MaceSilver's attach children. When the selection has a model definition, it then swaps
        /// in the vanilla Hammer's held attach and lays the custom mesh over it. It finishes by
        /// restoring the effect anchor and collision and updating the icon.
        /// </summary>
        private void ApplySelectedModelToPrefab()
        {
            if (Item == null)
            {
                return;
            }

            // Runs first on every call, so switching from a custom model to a selection without a
            // definition removes the previous mesh instead of leaving it in place.
            RestoreFrostnerVisuals();
            // When no definition exists for the selection, both steps are skipped and the prefab
            // keeps the MaceSilver attach that was just restored.
            if (MjolnirModelDefinitions.TryGet(config.Model.Value, out MjolnirModelDefinition definition))
            {
                // The custom mesh's scale/flip/rotation are calibrated relative to the
                // borrowed held pose; apply the custom mesh last so those calibrated settings
                // still describe its own local space.
                ApplyVanillaHammerHeldPose();
                ApplyCustomModel(definition);
            }

            // The effect anchor and drop collision are ensured again because the steps above
            // destroyed and rebuilt the attach children.
            MjolnirEffects.AddHammerEffectAnchor(Item.ItemDrop.gameObject, null);
            MjolnirDropCollision.Ensure(Item.ItemDrop.gameObject, logger);
            // The presenter is re-initialized with the new icon and with the reactive-icon support
            // flag of the newly selected model.
            Sprite icon = SelectedIcon();
            if (icon != null)
            {
                ApplyIcon(Item.ItemDrop.m_itemData, icon);
                MjolnirReactiveIconPresenter.Initialize(
                    icon,
                    MjolnirModelCatalog.SupportsReactiveIcon(config.Model.Value));
            }
        }

        /// <summary>
        /// Replaces every entry of the item's shared icon array with one sprite, so any icon index
        /// the game reads shows the selected model. A null icon, or item data with no shared data,
        /// leaves the array unchanged.
        /// </summary>
        private static void ApplyIcon(ItemDrop.ItemData item, Sprite icon)
        {
            if (item?.m_shared == null || icon == null)
            {
                return;
            }

            Sprite[] existing = item.m_shared.m_icons;
            // The new array keeps the old length but never drops below one entry. Three variant
            // icons become three copies of the sprite, and a null or empty array becomes a single
            // entry.
            Sprite[] replacement = new Sprite[Math.Max(1, existing?.Length ?? 0)];
            for (int index = 0; index < replacement.Length; index++)
            {
                replacement[index] = icon;
            }

            item.m_shared.m_icons = replacement;
        }

        /// <summary>
        /// Rebuilds the prefab's visual from MaceSilver. Every child whose name starts with
        /// "attach" is replaced with a copy of the donor's matching children, and the equip offset
        /// is copied across. The effect anchor is detached first and re-attached afterwards.
        /// </summary>
        private void RestoreFrostnerVisuals()
        {
            if (Item == null)
            {
                return;
            }

            // The donor is looked up on every call. When it is missing, the current attach
            // children are left in place and nothing is destroyed.
            GameObject donor = PrefabManager.Instance.GetPrefab("MaceSilver");
            if (donor == null)
            {
                logger.LogWarning("Frostner model donor was unavailable; keeping the existing Mjolnir visual.");
                return;
            }

            GameObject target = Item.ItemDrop.gameObject;
            // Detach the effect anchor so replacing the attach children does not destroy it.
            Transform preservedAnchor = MjolnirEffects.FindHammerEffectAnchor(target);
            // Detaching with worldPositionStays set to true keeps the anchor's world pose while it
            // sits outside the hierarchy.
            preservedAnchor?.SetParent(null, true);
            // The loop runs backwards because destroying a child shifts the indices of the
            // children after it. DestroyImmediate removes them at once, instead of at the end of
            // the frame, so the new copies added below are the only children left with these
            // names.
            for (int index = target.transform.childCount - 1; index >= 0; index--)
            {
                Transform child = target.transform.GetChild(index);
                if (child.name.StartsWith("attach", StringComparison.Ordinal))
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }

            for (int index = 0; index < donor.transform.childCount; index++)
            {
                Transform child = donor.transform.GetChild(index);
                if (child.name.StartsWith("attach", StringComparison.Ordinal))
                {
                    // Passing false for worldPositionStays keeps the donor child's local transform
                    // under the new parent. Renaming then removes the "(Clone)" suffix Unity adds,
                    // so later lookups by the exact name "attach" find the copy.
                    GameObject attachment = UnityEngine.Object.Instantiate(child.gameObject, target.transform, false);
                    attachment.name = child.name;
                }
            }

            CopyEquipOffset(donor, target);
            // The anchor is re-attached only if one was found. Otherwise
            // ApplySelectedModelToPrefab adds one afterwards.
            if (preservedAnchor != null)
            {
                MjolnirEffects.AddHammerEffectAnchor(target, preservedAnchor);
            }
        }

        /// <summary>
        /// Copies the donor's "equipoffset" child onto the target and creates the child if the
        /// target has none. Position and rotation are copied in world space and scale in local
        /// space. If the donor has no offset, the target is left untouched.
        /// </summary>
        private static void CopyEquipOffset(GameObject donor, GameObject target)
        {
            Transform donorOffset = donor.transform.Find("equipoffset");
            if (donorOffset == null)
            {
                return;
            }

            Transform targetOffset = target.transform.Find("equipoffset");
            if (targetOffset == null)
            {
                targetOffset = new GameObject("equipoffset").transform;
                targetOffset.SetParent(target.transform, false);
            }

            targetOffset.position = donorOffset.position;
            targetOffset.rotation = donorOffset.rotation;
            targetOffset.localScale = donorOffset.localScale;
        }

        /// <summary>
        /// Replaces the prefab's direct "attach" child with a copy of the one from the vanilla
        /// Hammer. The copy keeps the old attach's active state and its solid surface material. The
        /// Hammer's equip offset is also copied, replacing the one taken from MaceSilver earlier in
        /// the same rebuild.
        /// </summary>
        private void ApplyVanillaHammerHeldPose()
        {
            if (Item == null)
            {
                return;
            }

            GameObject donor = PrefabManager.Instance.GetPrefab(HeldPoseDonorPrefab);
            if (donor == null)
            {
                logger.LogWarning("Vanilla Hammer pose donor was unavailable; keeping Frostner's held pose.");
                return;
            }

            // Transform.Find with a plain name only searches direct children, and the name must
            // match exactly.
            Transform donorAttach = donor.transform.Find("attach");
            Transform target = Item.ItemDrop.transform;
            Transform currentAttach = target.Find("attach");
            // If either hierarchy is missing, the MaceSilver attach restored just before stays in
            // place.
            if (donorAttach == null || currentAttach == null)
            {
                logger.LogWarning("Vanilla Hammer or Mjölnir had no held attach hierarchy; keeping Frostner's held pose.");
                return;
            }

            // Copy the donor's complete local attach hierarchy, including nested scale,
            // instead of only the root's offset and rotation.
            Material heldSurface = FindHeldSurfaceMaterial(currentAttach);
            // Whether the old attach was active is remembered and applied to the new copy, so this
            // step never shows or hides the held model by itself.
            bool existingAttachActive = currentAttach.gameObject.activeSelf;
            // The old attach is destroyed immediately, before the new copy is created, so that a
            // later Find("attach") cannot return the old object. The copy is renamed to drop the
            // "(Clone)" suffix.
            UnityEngine.Object.DestroyImmediate(currentAttach.gameObject);
            GameObject attach = UnityEngine.Object.Instantiate(donorAttach.gameObject, target, false);
            attach.name = "attach";
            attach.SetActive(existingAttachActive);

            // Keep the previous surface material on every renderer of the borrowed
            // attach instead of the donor's own material array.
            if (heldSurface != null)
            {
                // The search includes inactive renderers, so parts that are currently hidden also
                // get the material.
                Renderer[] heldRenderers = attach.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in heldRenderers)
                {
                    // The whole material array of each renderer is replaced with a one-element
                    // array holding the saved material.
                    renderer.sharedMaterials = new[] { heldSurface };
                }
            }

            // The same copy that CopyEquipOffset performs, using the Hammer as the donor. It
            // replaces the offset copied from MaceSilver a moment earlier in
            // RestoreFrostnerVisuals.
            Transform donorOffset = donor.transform.Find("equipoffset");
            if (donorOffset != null)
            {
                Transform targetOffset = target.Find("equipoffset");
                if (targetOffset == null)
                {
                    targetOffset = new GameObject("equipoffset").transform;
                    targetOffset.SetParent(target, false);
                }

                targetOffset.position = donorOffset.position;
                targetOffset.rotation = donorOffset.rotation;
                targetOffset.localScale = donorOffset.localScale;
            }

            logger.LogInfo("Borrowed the vanilla Hammer held attachment and equip offset.");
        }

        /// <summary>
        /// Returns the first material that is neither missing nor particle-based. Only mesh and
        /// skinned mesh renderers are searched, inactive ones included. When nothing qualifies, it
        /// returns null and the borrowed attach keeps the donor's own materials.
        /// </summary>
        private static Material FindHeldSurfaceMaterial(Transform root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh renderers carry the hammer's solid surface.
                if (renderer is not MeshRenderer and not SkinnedMeshRenderer)
                {
                    continue;
                }

                Material material = renderer.sharedMaterial;
                // A material whose shader is missing counts as acceptable. Only shader names
                // beginning with "Particles/", in any letter case, are rejected.
                string shaderName = material != null && material.shader != null ? material.shader.name : null;
                if (material != null &&
                    (shaderName == null || !shaderName.StartsWith("Particles/", StringComparison.OrdinalIgnoreCase)))
                {
                    return material;
                }
            }

            return null;
        }

        /// <summary>
        /// Lays the selected custom mesh over the prefab using the scale, rotation and flip values
        /// from the configuration. Any exception is caught and logged as a warning, so the prefab
        /// keeps the held pose that was just applied.
        /// </summary>
        private void ApplyCustomModel(MjolnirModelDefinition definition)
        {
            if (Item == null)
            {
                return;
            }

            try
            {
                // Use the hidden calibrated settings for every model so a selection change
                // immediately applies to loaded prefabs and dropped instances.
                Vector3 rotation = new Vector3(
                    config.CustomModelRotationX.Value,
                    config.CustomModelRotationY.Value,
                    config.CustomModelRotationZ.Value);
                // The call returns how many renderers it updated. A result of zero is not logged.
                int updated = MjolnirModel.Apply(
                    Item.ItemDrop.gameObject,
                    definition,
                    logger,
                    config.CustomModelScale.Value,
                    rotation,
                    config.CustomModelFlip.Value);
                if (updated > 0)
                {
                    logger.LogInfo($"Applied the {definition.DisplayName} Mjolnir model to {updated} renderer(s).");
                }
            }
            catch (Exception exception)
            {
                logger.LogWarning($"Could not apply the {definition.DisplayName} Mjolnir model; " +
                    $"the hammer keeps its vanilla Hammer pose donor visual: {exception}");
            }
        }

        /// <summary>
        /// Static because it only clears the shared borrowed-animation cache and needs no instance
        /// state. The next lookup will use the newly selected donor.
        /// </summary>
        private static void ForgetBorrowedAnimation(object sender, EventArgs eventArgs)
        {
            MjolnirBorrowedAnimation.ResetCache();
        }

        private void UpdateMeleeDamageScale(object sender, EventArgs eventArgs)
        {
            ApplyMeleeDamageScale();
        }

        /// <summary>
        /// Does nothing before the item exists. After that, it rewrites only the blunt and
        /// lightning fields, so the values stay 31 and 12 whatever the damage scale is set to.
        /// Other damage types keep whatever they currently hold, which is zero as set during
        /// registration.
        /// </summary>
        private void ApplyMeleeDamageScale()
        {
            if (Item == null)
            {
                return;
            }

            // Keep the Iron melee baseline; the scaling only affects ranged outputs.
            MjolnirDamageScaling.GetMultiplier(config);
            ItemDrop.ItemData.SharedData shared = Item.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_blunt = 31f;
            shared.m_damages.m_lightning = 12f;
        }

        /// <summary>
        /// Adds every English text the mod shows, using keys without the "$" prefix. The JSON
        /// dictionaries for other languages are added at the very end, after the ability HUD texts.
        /// Strings containing {0} and {1} are format templates whose values are filled in by the
        /// code that shows them.
        /// </summary>
        private static void RegisterLocalization()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string itemName = "item_jalledex_mjolnir";
            localization.AddTranslation(ref itemName, "Mjölnir");
            string description = "item_jalledex_mjolnir_description";
            localization.AddTranslation(ref description, "A compact one-handed mythic hammer. Throw it beyond the horizon, recall it at will, and call area lightning upon your foes.");

            // Each raven message is added as a pair: a "_label" key for the title and a matching
            // key for the body text.
            string ravenSightedLabel = "jalledex_mjolnir_raven_sighted_label";
            localization.AddTranslation(ref ravenSightedLabel, "The Fallen Hammer");
            string ravenSighted = "jalledex_mjolnir_raven_sighted";
            localization.AddTranslation(ref ravenSighted, "I see it too. A hammer, lying where it fell. The Allfather has watched this place a long time.");
            string ravenRefusedLabel = "jalledex_mjolnir_raven_refused_label";
            localization.AddTranslation(ref ravenRefusedLabel, "It Will Not Move");
            string ravenRefused = "jalledex_mjolnir_raven_refused";
            localization.AddTranslation(ref ravenRefused, "It will not move for you. Mjölnir chooses its bearer. Do more, and come back.");
            string ravenLiftedLabel = "jalledex_mjolnir_raven_lifted_label";
            localization.AddTranslation(ref ravenLiftedLabel, "Mjölnir");
            string ravenLifted = "jalledex_mjolnir_raven_lifted";
            localization.AddTranslation(ref ravenLifted, "You lifted it. Few have. Odin will know of this before nightfall.");
            string ravenFlightLabel = "jalledex_mjolnir_raven_flight_label";
            localization.AddTranslation(ref ravenFlightLabel, "Skybreaker");
            string ravenFlight = "jalledex_mjolnir_raven_flight";
            localization.AddTranslation(ref ravenFlight, "The hammer flies and takes you with it. Keep your grip. It will not slow for you.");
            string ravenStormLabel = "jalledex_mjolnir_raven_storm_label";
            localization.AddTranslation(ref ravenStormLabel, "The Sky Answered");
            string ravenStorm = "jalledex_mjolnir_raven_storm";
            localization.AddTranslation(ref ravenStorm, "The sky darkened at your call. Even the Allfather does not ask that lightly.");
            string ravenWorthyLabel = "jalledex_mjolnir_raven_worthy_label";
            localization.AddTranslation(ref ravenWorthyLabel, "Nothing More Is Asked");
            string ravenWorthy = "jalledex_mjolnir_raven_worthy";
            localization.AddTranslation(ref ravenWorthy, "Mjölnir asks nothing more of you. Odin is watching. So am I.");

            // More raven message pairs, following the same label-and-body key pattern as the group
            // above.
            string ravenThrowLabel = "jalledex_mjolnir_raven_throw_label";
            localization.AddTranslation(ref ravenThrowLabel, "It Came Back to Your Hand");
            string ravenThrow = "jalledex_mjolnir_raven_throw";
            localization.AddTranslation(ref ravenThrow, "You threw it, and it came back to your hand. Mjölnir does not stay where it lands.");
            string ravenLeapLabel = "jalledex_mjolnir_raven_leap_label";
            localization.AddTranslation(ref ravenLeapLabel, "Where the Hammer Goes");
            string ravenLeap = "jalledex_mjolnir_raven_leap";
            localization.AddTranslation(ref ravenLeap, "The hammer went ahead and you followed it. Thor crossed rivers that way, and worse than rivers.");
            string ravenGodLabel = "jalledex_mjolnir_raven_godofthunder_label";
            localization.AddTranslation(ref ravenGodLabel, "God of Thunder");
            string ravenGod = "jalledex_mjolnir_raven_godofthunder";
            localization.AddTranslation(ref ravenGod, "The storm is in you now, not above you. It will not last. Nothing that bright does.");
            string ravenGuardianLabel = "jalledex_mjolnir_raven_guardian_label";
            localization.AddTranslation(ref ravenGuardianLabel, "A Forsaken One Falls");
            string ravenGuardian = "jalledex_mjolnir_raven_guardian";
            localization.AddTranslation(ref ravenGuardian, "A forsaken one is down, and the hammer struck the blow. The Allfather has been told. So have the others.");
            string ravenHelplessLabel = "jalledex_mjolnir_raven_helpless_label";
            localization.AddTranslation(ref ravenHelplessLabel, "The Blow It Did Not Want");
            string ravenHelpless = "jalledex_mjolnir_raven_helpless";
            localization.AddTranslation(ref ravenHelpless, "That one could not fight you. The hammer felt the blow land. It keeps such things.");
            string ravenHubrisLabel = "jalledex_mjolnir_raven_hubris_label";
            localization.AddTranslation(ref ravenHubrisLabel, "The Storm Outlived You");
            string ravenHubris = "jalledex_mjolnir_raven_hubris";
            localization.AddTranslation(ref ravenHubris, "You died with the storm still in your hands. The hammer does not mourn. It waits.");
            string ravenLostLabel = "jalledex_mjolnir_raven_lost_label";
            localization.AddTranslation(ref ravenLostLabel, "Heavier Than It Was");
            string ravenLost = "jalledex_mjolnir_raven_lost";
            localization.AddTranslation(ref ravenLost, "Mjölnir sits heavier than it did. It remembers what you have done. Give it something better to remember.");
            string ravenSummonLabel = "jalledex_mjolnir_raven_summon_label";
            localization.AddTranslation(ref ravenSummonLabel, "It Comes When Called");
            string ravenSummon = "jalledex_mjolnir_raven_summon";
            localization.AddTranslation(ref ravenSummon, "You left it lying and it came to you across the ground. No hand but yours could have called it.");
            string ravenSparedLabel = "jalledex_mjolnir_raven_spared_label";
            localization.AddTranslation(ref ravenSparedLabel, "The One You Let Run");
            string ravenSpared = "jalledex_mjolnir_raven_spared";
            localization.AddTranslation(ref ravenSpared, "It broke and ran, and you let it go. The hammer counted that as it counts a kill.");
            string ravenShieldedLabel = "jalledex_mjolnir_raven_shielded_label";
            localization.AddTranslation(ref ravenShieldedLabel, "The Blow You Took");
            string ravenShielded = "jalledex_mjolnir_raven_shielded";
            localization.AddTranslation(ref ravenShielded, "You stood in front of a blow meant for another. That is the old measure of a bearer, and Odin still uses it.");
            string ravenHeldlineLabel = "jalledex_mjolnir_raven_heldline_label";
            localization.AddTranslation(ref ravenHeldlineLabel, "The Edge of Death");
            string ravenHeldline = "jalledex_mjolnir_raven_heldline";
            localization.AddTranslation(ref ravenHeldline, "You should have fallen in that fight, and you stood. The Allfather keeps a list of such things.");
            string ravenStrongerLabel = "jalledex_mjolnir_raven_stronger_label";
            localization.AddTranslation(ref ravenStrongerLabel, "Above Your Weight");
            string ravenStronger = "jalledex_mjolnir_raven_stronger";
            localization.AddTranslation(ref ravenStronger, "That one was far above your weight, and it is down. Word of it will travel faster than you do.");
            string ravenDiedFightingLabel = "jalledex_mjolnir_raven_diedfighting_label";
            localization.AddTranslation(ref ravenDiedFightingLabel, "Dead on Your Feet");
            string ravenDiedFighting = "jalledex_mjolnir_raven_diedfighting";
            localization.AddTranslation(ref ravenDiedFighting, "You died on your feet with the fight joined. There are worse deaths. The hammer has seen them.");
            // The three sentry tier messages use the same label-and-body pattern under
            // "sentry_tierN" keys.
            string ravenTier1Label = "jalledex_mjolnir_raven_sentry_tier1_label";
            localization.AddTranslation(ref ravenTier1Label, "First Manifestations");
            string ravenTier1 = "jalledex_mjolnir_raven_sentry_tier1";
            localization.AddTranslation(ref ravenTier1, "Your worthiness commands it… but something else is giving shape to these manifestations. The All-Father has spent ages seeking the hidden laws beneath power such as this.");
            string ravenTier2Label = "jalledex_mjolnir_raven_sentry_tier2_label";
            localization.AddTranslation(ref ravenTier2Label, "Greater Manifestation");
            string ravenTier2 = "jalledex_mjolnir_raven_sentry_tier2";
            localization.AddTranslation(ref ravenTier2, "These manifestations answer you more readily now. Worthiness guides them, Eitr sustains them, and Mjölnir binds them to a single purpose. Odin would take great interest in this.");
            string ravenTier3Label = "jalledex_mjolnir_raven_sentry_tier3_label";
            localization.AddTranslation(ref ravenTier3Label, "Aspects of Mjölnir");
            string ravenTier3 = "jalledex_mjolnir_raven_sentry_tier3";
            localization.AddTranslation(ref ravenTier3, "These are no longer mere manifestations. Each has become an aspect of Mjölnir itself, bound to your will without diminishing the true hammer. The All-Father will want to know how far this bond can be taken.");
            // Names of abilities and settings, added under "jalledex_mjolnir_" keys.
            string ability1 = "jalledex_mjolnir_throw_recall";
            localization.AddTranslation(ref ability1, "Throw / Recall");
            string ability2 = "jalledex_mjolnir_lightning";
            localization.AddTranslation(ref ability2, "Lightning");
            string ability3 = "jalledex_mjolnir_flight";
            localization.AddTranslation(ref ability3, "Hammer Flight");
            string ability4 = "jalledex_mjolnir_settings";
            localization.AddTranslation(ref ability4, "Mjolnir Settings");
            string ability5 = "jalledex_mjolnir_cancel";
            localization.AddTranslation(ref ability5, "Cancel Mjolnir Ability");
            string crosshairControl = "jalledex_mjolnir_crosshair_control";
            localization.AddTranslation(ref crosshairControl, "Crosshair Control");
            string overheadSlam = "jalledex_mjolnir_overhead_slam";
            localization.AddTranslation(ref overheadSlam, "Overhead Slam");
            string groundedLightningRod = "jalledex_mjolnir_grounded_lightning_rod";
            localization.AddTranslation(ref groundedLightningRod, "Grounded Lightning Rod");
            string godBlast = "jalledex_mjolnir_god_blast";
            localization.AddTranslation(ref godBlast, "God Blast");
            string lightningStep = "jalledex_mjolnir_lightning_step";
            localization.AddTranslation(ref lightningStep, "Lightning Step");
            string mjolnirGuard = "jalledex_mjolnir_guard";
            localization.AddTranslation(ref mjolnirGuard, "Mjolnir Guard");
            string thunderGuard = "jalledex_mjolnir_sentry";
            localization.AddTranslation(ref thunderGuard, "Thunder Guard");
            // This HUD label reuses the text "Mjolnir Guard" under a separate "hud_" key.
            string guardHudLabel = "hud_mjolnir_power_guard";
            localization.AddTranslation(ref guardHudLabel, "Mjolnir Guard");
            string perfectGuard = "msg_mjolnir_perfect_guard";
            // A two-value template: the amount of lightning stored and the maximum.
            localization.AddTranslation(ref perfectGuard, "Perfect Guard: {0}/{1} lightning stored");
            string guardRelease = "msg_mjolnir_guard_release";
            localization.AddTranslation(ref guardRelease, "Mjolnir releases {0} stored lightning");
            string summonStorm = "jalledex_mjolnir_summon_storm";
            localization.AddTranslation(ref summonStorm, "Summon the Storm");

            // Feedback messages, all under the "msg_mjolnir_" prefix.
            string equipFirst = "msg_mjolnir_equip_first";
            localization.AddTranslation(ref equipFirst, "Equip Mjölnir first.");
            string throwFirst = "msg_mjolnir_throw_first";
            localization.AddTranslation(ref throwFirst, "Throw Mjölnir first — that power commands it from where it lands.");
            string pinArmed = "msg_mjolnir_pin_armed";
            localization.AddTranslation(ref pinArmed, "Mjölnir will pin the next enemy it strikes.");
            string quarantined = "msg_mjolnir_quarantined";
            localization.AddTranslation(ref quarantined, "This duplicate Mjölnir token is quarantined.");
            string stamina = "msg_mjolnir_stamina";
            localization.AddTranslation(ref stamina, "Not enough stamina to command Mjölnir.");
            string noTarget = "msg_mjolnir_no_target";
            localization.AddTranslation(ref noTarget, "No hostile target is close enough to the strike point.");
            string noBarrageTarget = "msg_mjolnir_no_barrage_target";
            localization.AddTranslation(ref noBarrageTarget, "No hostile is close enough to Mjölnir.");
            string noCharge = "msg_mjolnir_no_charge";
            localization.AddTranslation(ref noCharge, "Mjölnir has not stored enough lightning.");
            string unworthyPower = "msg_mjolnir_unworthy_power";
            localization.AddTranslation(ref unworthyPower, "Mjölnir does not yet trust you with that power.");
            string tierRequired = "msg_mjolnir_tier_required";
            // A two-value template: the required tier and the player's current tier.
            localization.AddTranslation(ref tierRequired, "Mjölnir requires {0}. You are {1}.");
            string noStorm = "msg_mjolnir_no_storm";
            localization.AddTranslation(ref noStorm, "The sky will not answer here.");
            string stormAlreadyHere = "msg_mjolnir_storm_already_here";
            localization.AddTranslation(ref stormAlreadyHere, "The storm is already here.");
            string stormLost = "msg_mjolnir_storm_lost";
            localization.AddTranslation(ref stormLost, "The summoned storm has passed.");
            string worldLocked = "msg_mjolnir_world_locked";
            localization.AddTranslation(ref worldLocked, "Recall Mjölnir before equipping or dropping it.");
            string notYours = "msg_mjolnir_not_yours";
            localization.AddTranslation(ref notYours, "This Mjölnir is not yours to wield.");
            string borrowed = "msg_mjolnir_borrowed";
            localization.AddTranslation(ref borrowed, "You lift another's Mjölnir. It is yours until its owner calls it back.");
            string reclaimed = "msg_mjolnir_reclaimed";
            localization.AddTranslation(ref reclaimed, "Mjölnir tears itself from your grip and answers its owner.");
            string callingHome = "msg_mjolnir_calling_home";
            localization.AddTranslation(ref callingHome, "You call for Mjölnir.");
            string unworthy = "msg_mjolnir_unworthy";
            localization.AddTranslation(ref unworthy, "This weapon belongs to another.");
            string busy = "msg_mjolnir_busy";
            localization.AddTranslation(ref busy, "You cannot command Mjölnir during that action.");
            string cooldown = "msg_mjolnir_cooldown";
            localization.AddTranslation(ref cooldown, "Mjölnir's lightning is still recharging.");
            string sentryBusy = "msg_mjolnir_sentry_busy";
            localization.AddTranslation(ref sentryBusy, "Mjölnir cannot stand sentry while a power is using it.");
            string sentryTooFar = "msg_mjolnir_sentry_too_far";
            localization.AddTranslation(ref sentryTooFar, "Mjölnir is too far away to stand sentry. Bring it within reach first.");
            string sentryMissing = "msg_mjolnir_sentry_required";
            localization.AddTranslation(ref sentryMissing, "Mjölnir must be hovering in sentry mode.");
            string sentryEitr = "msg_mjolnir_sentry_eitr_lacks";
            localization.AddTranslation(ref sentryEitr, "Mjölnir lacks the Eitr to divide.");
            string eitr = "msg_mjolnir_eitr";
            localization.AddTranslation(ref eitr, "Not enough Eitr to command Mjölnir.");
            string invalidGround = "msg_mjolnir_invalid_ground";
            localization.AddTranslation(ref invalidGround, "The lightning cannot find open ground there.");
            string needGround = "msg_mjolnir_need_ground";
            localization.AddTranslation(ref needGround, "Mjölnir needs solid ground beneath you for that.");
            string missing = "msg_mjolnir_missing";
            localization.AddTranslation(ref missing, "No Mjölnir is carried or close enough to summon.");
            string recovered = "msg_mjolnir_recovered";
            localization.AddTranslation(ref recovered, "Mjölnir recovered safely after an ability error.");
            string charging = "msg_mjolnir_charging_throw";
            localization.AddTranslation(ref charging, "Charging throw...");
            string fullCharge = "msg_mjolnir_full_charge";
            localization.AddTranslation(ref fullCharge, "Mjölnir is ready.");
            string throwing = "msg_mjolnir_throwing";
            localization.AddTranslation(ref throwing, "Throwing Mjölnir.");
            string thrown = "msg_mjolnir_thrown";
            localization.AddTranslation(ref thrown, "Mjölnir has been thrown.");
            string recalling = "msg_mjolnir_recalling";
            localization.AddTranslation(ref recalling, "Calling Mjölnir...");
            string longRecall = "msg_mjolnir_long_recall";
            localization.AddTranslation(ref longRecall, "Mjölnir is returning at great speed.");
            string arrival = "msg_mjolnir_arrival";
            localization.AddTranslation(ref arrival, "Mjölnir is coming.");
            string summoning = "msg_mjolnir_summoning";
            localization.AddTranslation(ref summoning, "Summoning Mjölnir...");
            string summoningLightning = "msg_mjolnir_summoning_lightning";
            localization.AddTranslation(ref summoningLightning, "Calling the lightning...");
            string incoming = "msg_mjolnir_incoming";
            localization.AddTranslation(ref incoming, "The hammer approaches.");
            string caught = "msg_mjolnir_caught";
            localization.AddTranslation(ref caught, "Mjölnir has returned.");
            string embedded = "msg_mjolnir_embedded";
            localization.AddTranslation(ref embedded, "Mjölnir is embedded.");
            string targetHit = "msg_mjolnir_target_hit";
            localization.AddTranslation(ref targetHit, "The hammer struck its target.");
            string structureHit = "msg_mjolnir_structure_hit";
            localization.AddTranslation(ref structureHit, "The structure buckled under the impact.");
            string structureDestroyed = "msg_mjolnir_structure_destroyed";
            localization.AddTranslation(ref structureDestroyed, "The structure shattered.");
            string recallFailed = "msg_mjolnir_recall_failed";
            localization.AddTranslation(ref recallFailed, "Mjölnir cannot answer.");
            string summonFailed = "msg_mjolnir_summon_failed";
            localization.AddTranslation(ref summonFailed, "The summon failed.");
            string flightStarted = "msg_mjolnir_flight_started";
            localization.AddTranslation(ref flightStarted, "Mjölnir pulls you skyward.");
            string slamReady = "msg_mjolnir_ground_slam_ready";
            localization.AddTranslation(ref slamReady, "Ground slam released.");
            string commanded = "msg_mjolnir_obeys";
            localization.AddTranslation(ref commanded, "Mjolnir obeys.");
            string unreachable = "msg_mjolnir_target_unreachable";
            localization.AddTranslation(ref unreachable, "Mjolnir cannot reach that target.");
            string recovering = "msg_mjolnir_recovering";
            localization.AddTranslation(ref recovering, "Mjolnir is recovering.");
            // HUD texts for charge tiers, recall modes and hammer states. The variable name
            // displayName holds the key for the "Quick" tier.
            string displayName = "hud_mjolnir_tier_quick";
            localization.AddTranslation(ref displayName, "Quick");
            string charged = "hud_mjolnir_tier_charged";
            localization.AddTranslation(ref charged, "Charged");
            string full = "hud_mjolnir_tier_full";
            localization.AddTranslation(ref full, "Full Power");
            string overcharged = "hud_mjolnir_tier_overcharged";
            localization.AddTranslation(ref overcharged, "Overcharged");
            string status = "hud_mjolnir_state";
            localization.AddTranslation(ref status, "State");
            string recallDistance = "hud_mjolnir_recall";
            localization.AddTranslation(ref recallDistance, "Recall");
            string normalRecall = "hud_mjolnir_recall_normal";
            localization.AddTranslation(ref normalRecall, "Normal");
            string fastRecall = "hud_mjolnir_recall_accelerated";
            localization.AddTranslation(ref fastRecall, "Accelerated");
            string summoned = "hud_mjolnir_recall_summon";
            localization.AddTranslation(ref summoned, "Summon");
            string outbound = "hud_mjolnir_state_outbound";
            localization.AddTranslation(ref outbound, "Outbound");
            // Status effect names use the "se_" key prefix.
            string status11 = "se_jalledex_mjolnir_godofthunder";
            localization.AddTranslation(ref status11, "God of Thunder");
            string status12 = "se_jalledex_mjolnir_storm";
            localization.AddTranslation(ref status12, "Storm Empowered");
            string status13 = "se_jalledex_mjolnir_summoned_storm";
            localization.AddTranslation(ref status13, "Summoned Storm");
            string status14Tooltip = "se_jalledex_mjolnir_empowered_tooltip";
            // The escaped \n puts the second sentence of the tooltip on its own line.
            localization.AddTranslation(ref status14Tooltip, "Mjolnir draws on the storm.\nDamage doubled, stamina and cooldowns halved, damage taken halved.");
            string embeddedState = "hud_mjolnir_state_embedded";
            localization.AddTranslation(ref embeddedState, "Embedded");
            string returning = "hud_mjolnir_state_returning";
            localization.AddTranslation(ref returning, "Returning");
            string recoveredState = "hud_mjolnir_state_recovered";
            localization.AddTranslation(ref recoveredState, "Recovered");
            // The HUD texts are added before the language files are loaded, so translations for
            // those keys are also loaded after their English text.
            RegisterAbilityHudLocalization(localization);
            RegisterLanguageFiles(localization);
        }

        /// <summary>
        /// Adds the English texts for the settings menu and its status messages. It then loads one
        /// embedded JSON dictionary for each listed language. A missing dictionary throws, which
        /// stops the whole registration.
        /// </summary>
        private static void RegisterLanguageFiles(CustomLocalization localization)
        {
            // Settings menu and feedback fallbacks (English). Non-English dictionaries may
            // override every key below.
            string modifier = "menu_mjolnir_modifier";
            localization.AddTranslation(ref modifier, "Ability Modifier");
            string close = "menu_mjolnir_close";
            localization.AddTranslation(ref close, "Close");
            string worthiness = "menu_mjolnir_worthiness";
            localization.AddTranslation(ref worthiness, "WORTHINESS");
            string bypassHint = "menu_mjolnir_bypass_hint";
            localization.AddTranslation(ref bypassHint, "Unlocks every power while your deeds keep changing worthiness.");
            string manualWorthiness = "menu_mjolnir_manual_worthiness";
            localization.AddTranslation(ref manualWorthiness, "Manual Worthiness");
            string apply = "menu_mjolnir_apply";
            localization.AddTranslation(ref apply, "Apply");
            string validRange = "menu_mjolnir_valid_range";
            localization.AddTranslation(ref validRange, "Valid range: 0 - 100");
            string resetBase = "menu_mjolnir_reset_base";
            localization.AddTranslation(ref resetBase, "Reset to Base");
            string gameplay = "menu_mjolnir_gameplay";
            localization.AddTranslation(ref gameplay, "GAMEPLAY");
            string baseDamage = "menu_mjolnir_base_damage";
            localization.AddTranslation(ref baseDamage, "Base Damage");
            string set = "menu_mjolnir_set";
            localization.AddTranslation(ref set, "Set");
            string presentation = "menu_mjolnir_presentation";
            localization.AddTranslation(ref presentation, "PRESENTATION");
            string savedImmediately = "menu_mjolnir_saved_immediately";
            localization.AddTranslation(ref savedImmediately, "Presentation changes are saved immediately.");
            string keyBindings = "menu_mjolnir_key_bindings";
            localization.AddTranslation(ref keyBindings, "KEY BINDINGS");
            string reset = "menu_mjolnir_reset";
            localization.AddTranslation(ref reset, "Reset");
            string bypass = "menu_mjolnir_bypass";
            localization.AddTranslation(ref bypass, "Bypass Worthiness Requirements");
            string noStamina = "menu_mjolnir_no_stamina";
            localization.AddTranslation(ref noStamina, "No Stamina Cost");
            string oneShot = "menu_mjolnir_one_shot";
            localization.AddTranslation(ref oneShot, "One-Shot Kill");
            string auxiliaryHud = "menu_mjolnir_aux_hud";
            localization.AddTranslation(ref auxiliaryHud, "Auxiliary HUD");
            string modelLabel = "menu_mjolnir_model";
            localization.AddTranslation(ref modelLabel, "Model");
            string holster = "menu_mjolnir_holster";
            localization.AddTranslation(ref holster, "Holster");
            string bolts = "menu_mjolnir_bolts";
            localization.AddTranslation(ref bolts, "Bolts");
            string distortion = "menu_mjolnir_distortion";
            localization.AddTranslation(ref distortion, "Distortion");
            string lightingSystem = "menu_mjolnir_lighting";
            localization.AddTranslation(ref lightingSystem, "Lighting System");
            string mapIcon = "menu_mjolnir_map_icon";
            localization.AddTranslation(ref mapIcon, "Map Icon");
            string pressKey = "menu_mjolnir_press_key";
            localization.AddTranslation(ref pressKey, "Press a key...");
            string on = "menu_mjolnir_on";
            localization.AddTranslation(ref on, "On");
            string off = "menu_mjolnir_off";
            localization.AddTranslation(ref off, "Off");
            string current = "menu_mjolnir_current";
            localization.AddTranslation(ref current, "Current");
            string bypassLivingOff = "menu_mjolnir_bypass_living_off";
            localization.AddTranslation(ref bypassLivingOff, "Worthiness requirements restored. Your current ledger now controls access.");
            string bypassSavedOff = "menu_mjolnir_bypass_saved_off";
            localization.AddTranslation(ref bypassSavedOff, "Worthiness requirements restored using the saved value.");
            string bypassLivingOn = "menu_mjolnir_bypass_living_on";
            localization.AddTranslation(ref bypassLivingOn, "Worthiness requirements bypassed: every power is unlocked and deeds still change your score.");
            string bypassSavedOn = "menu_mjolnir_bypass_saved_on";
            localization.AddTranslation(ref bypassSavedOn, "Worthiness requirements bypassed. Every power is unlocked.");
            string noStaminaOff = "menu_mjolnir_stamina_off_status";
            localization.AddTranslation(ref noStaminaOff, "Mjolnir attacks and abilities no longer consume stamina.");
            string noStaminaOn = "menu_mjolnir_stamina_on_status";
            localization.AddTranslation(ref noStaminaOn, "Mjolnir stamina costs restored.");
            string oneShotOn = "menu_mjolnir_one_shot_on_status";
            localization.AddTranslation(ref oneShotOn, "Mjolnir now defeats hostile creatures in one hit.");
            string oneShotOff = "menu_mjolnir_one_shot_off_status";
            localization.AddTranslation(ref oneShotOff, "Mjolnir one-shot damage disabled.");
            string hudShown = "menu_mjolnir_hud_shown";
            localization.AddTranslation(ref hudShown, "Mjolnir auxiliary HUD shown.");
            string hudHidden = "menu_mjolnir_hud_hidden";
            localization.AddTranslation(ref hudHidden, "Mjolnir auxiliary HUD hidden.");
            // A template that receives a model display name, such as one of the three model names
            // defined just below it.
            string modelStatus = "menu_mjolnir_model_status";
            localization.AddTranslation(ref modelStatus, "Mjolnir now uses the {0} model.");
            string ornate = "menu_mjolnir_model_ornate";
            localization.AddTranslation(ref ornate, "Ornate");
            string legacy = "menu_mjolnir_model_legacy";
            localization.AddTranslation(ref legacy, "Legacy");
            string defaultModel = "menu_mjolnir_model_default";
            localization.AddTranslation(ref defaultModel, "Default");
            string holsterWaist = "menu_mjolnir_holster_waist_status";
            localization.AddTranslation(ref holsterWaist, "Alternative waist holster selected.");
            string holsterBack = "menu_mjolnir_holster_back_status";
            localization.AddTranslation(ref holsterBack, "Normal back holster selected.");
            string waist = "menu_mjolnir_holster_waist";
            localization.AddTranslation(ref waist, "Waist");
            string normal = "menu_mjolnir_holster_normal";
            localization.AddTranslation(ref normal, "Normal");
            string mapOn = "menu_mjolnir_map_shown";
            localization.AddTranslation(ref mapOn, "Mjolnir map icon shown while the hammer is away.");
            string mapOff = "menu_mjolnir_map_hidden";
            localization.AddTranslation(ref mapOff, "Mjolnir map icon hidden.");
            string invalidWorthiness = "menu_mjolnir_invalid_worthiness";
            localization.AddTranslation(ref invalidWorthiness, "Enter a valid worthiness value from 0 to 100.");
            string worthinessRange = "menu_mjolnir_worthiness_range";
            localization.AddTranslation(ref worthinessRange, "Worthiness must be between 0 and 100.");
            string noPlayer = "menu_mjolnir_no_player";
            localization.AddTranslation(ref noPlayer, "Could not update worthiness because no local player is available.");
            string worthinessLiving = "menu_mjolnir_worthiness_set_living";
            localization.AddTranslation(ref worthinessLiving, "Worthiness set to {0}. Your deeds will keep raising or lowering it.");
            string worthinessSet = "menu_mjolnir_worthiness_set";
            localization.AddTranslation(ref worthinessSet, "Worthiness set to {0}.");
            string invalidCharge = "menu_mjolnir_invalid_charge";
            localization.AddTranslation(ref invalidCharge, "Enter a valid stored lightning value from 0 to {0}.");
            string chargeRange = "menu_mjolnir_charge_range";
            localization.AddTranslation(ref chargeRange, "Stored lightning must be between 0 and {0}.");
            string chargeSet = "menu_mjolnir_charge_set";
            localization.AddTranslation(ref chargeSet, "Stored lightning set to {0}.");
            string popupUnavailable = "menu_mjolnir_popup_unavailable";
            localization.AddTranslation(ref popupUnavailable, "The confirmation dialog is not ready. Try again shortly.");
            string resetTitle = "menu_mjolnir_reset_worthiness";
            localization.AddTranslation(ref resetTitle, "Reset Worthiness");
            string resetLiving = "menu_mjolnir_reset_living_prompt";
            localization.AddTranslation(ref resetLiving, "Start again? Every earned tier will be lost, and Mjolnir will grant nothing until you earn it back.");
            string resetSaved = "menu_mjolnir_reset_saved_prompt";
            localization.AddTranslation(ref resetSaved, "Reset worthiness to its starting value? Current progress will be lost.");
            string resetLivingStatus = "menu_mjolnir_reset_living_status";
            localization.AddTranslation(ref resetLivingStatus, "Worthiness reset to {0}. Your deeds are being judged again.");
            string resetSavedStatus = "menu_mjolnir_reset_saved_status";
            localization.AddTranslation(ref resetSavedStatus, "Worthiness reset to {0}.");
            string capture = "menu_mjolnir_capture_prompt";
            localization.AddTranslation(ref capture, "Press a key or mouse button. Escape cancels.");
            string bindingCancelled = "menu_mjolnir_binding_cancelled";
            localization.AddTranslation(ref bindingCancelled, "Key binding change cancelled.");
            string bindingTaken = "menu_mjolnir_binding_taken";
            localization.AddTranslation(ref bindingTaken, "{0} is already assigned to {1}.");
            string bindingConflict = "menu_mjolnir_binding_conflict";
            localization.AddTranslation(ref bindingConflict, "Binding conflict");
            string bindingConflictPrompt = "menu_mjolnir_binding_conflict_prompt";
            localization.AddTranslation(ref bindingConflictPrompt, "{0} is also assigned to {1}. Keep this conflict?");
            string bindingSet = "menu_mjolnir_binding_set";
            localization.AddTranslation(ref bindingSet, "{0} is now bound to {1}.");
            string bindingReset = "menu_mjolnir_binding_reset";
            localization.AddTranslation(ref bindingReset, "{0} reset to {1}.");
            // The "{0}x" templates receive a damage multiplier value.
            string damageOverride = "menu_mjolnir_damage_override_status";
            localization.AddTranslation(ref damageOverride, "Base damage saved at {0}x. One-Shot Kill currently overrides it.");
            string damageStatus = "menu_mjolnir_damage_status";
            localization.AddTranslation(ref damageStatus, "Base Mjolnir damage set to {0}x.");
            string damageOverridden = "menu_mjolnir_damage_overridden";
            localization.AddTranslation(ref damageOverridden, "{0}x (overridden)");
            string crowd = "menu_mjolnir_crowd_damage";
            // A three-value template: the multiplier, a second factor and a count of hammers.
            localization.AddTranslation(ref crowd, "{0}x (x{1} for {2} hammers in this world)");
            string unbound = "menu_mjolnir_unbound";
            localization.AddTranslation(ref unbound, "Unbound");
            // Progress templates for the Clone Storm ability: a current value and a maximum.
            string cloneMax = "msg_mjolnir_clone_storm_max";
            localization.AddTranslation(ref cloneMax, "Mjölnir Clone Storm: {0}/{1} hammers (max charge)");
            string cloneCharge = "msg_mjolnir_clone_storm_charge";
            localization.AddTranslation(ref cloneCharge, "Mjölnir Clone Storm: {0}/{1} hammers");
            string cloneOvercharged = "msg_mjolnir_clone_storm_overcharged";
            localization.AddTranslation(ref cloneOvercharged, "Mjölnir Clone Storm: Overcharged (+25 Eitr)");
            string distortionStrength = "menu_mjolnir_distortion_strength";
            localization.AddTranslation(ref distortionStrength, "Distortion Strength");
            string distortionLifetime = "menu_mjolnir_distortion_lifetime";
            localization.AddTranslation(ref distortionLifetime, "Distortion Lifetime");
            // Status texts and option names for the bolt, lighting and distortion presentation
            // settings.
            string boltSingleStatus = "menu_mjolnir_bolts_unified_status";
            localization.AddTranslation(ref boltSingleStatus, "New strikes use one unified procedural bolt; native primary lightning is suppressed.");
            string boltLayeredStatus = "menu_mjolnir_bolts_layered_status";
            localization.AddTranslation(ref boltLayeredStatus, "New strikes use the original layered procedural and native lightning.");
            string boltSingle = "menu_mjolnir_bolts_unified";
            localization.AddTranslation(ref boltSingle, "Unified");
            string boltLayered = "menu_mjolnir_bolts_layered";
            localization.AddTranslation(ref boltLayered, "Layered");
            string lightingBoneStatus = "menu_mjolnir_lighting_bone_status";
            localization.AddTranslation(ref lightingBoneStatus, "Bone-following lighting selected. Active hammer lights are migrating now.");
            string lightingLegacyStatus = "menu_mjolnir_lighting_legacy_status";
            localization.AddTranslation(ref lightingLegacyStatus, "Legacy lighting restored. Active hammer lights are migrating now.");
            string lightingBone = "menu_mjolnir_lighting_bone";
            localization.AddTranslation(ref lightingBone, "Bone Following (Experimental)");
            string lightingLegacy = "menu_mjolnir_lighting_legacy";
            localization.AddTranslation(ref lightingLegacy, "Legacy");
            string distortionOn = "menu_mjolnir_distortion_on_status";
            localization.AddTranslation(ref distortionOn, "New primary bolts use localized Ashlands heat distortion.");
            string distortionOff = "menu_mjolnir_distortion_off_status";
            localization.AddTranslation(ref distortionOff, "Lightning heat distortion disabled for new bolts.");
            string distortionStrengthStatus = "menu_mjolnir_distortion_strength_status";
            localization.AddTranslation(ref distortionStrengthStatus, "Distortion strength saved at {0}x for new primary bolts.");
            string distortionFollow = "menu_mjolnir_distortion_follow_status";
            localization.AddTranslation(ref distortionFollow, "Distortion lifetime follows each new primary bolt.");
            string distortionLifetimeStatus = "menu_mjolnir_distortion_lifetime_status";
            localization.AddTranslation(ref distortionLifetimeStatus, "Distortion lifetime saved at {0}s for new primary bolts.");
            string followBolt = "menu_mjolnir_follow_bolt";
            localization.AddTranslation(ref followBolt, "Follow bolt");

            // Resource names follow the pattern "ValheimMjolnir.Localization.<language>.json", so
            // "Chinese_Trad" looks for "ValheimMjolnir.Localization.Chinese_Trad.json". The
            // language names must match the game's language names exactly.
            Assembly assembly = typeof(MjolnirItemRegistry).Assembly;
            string[] languages =
            {
                "French", "German", "Italian", "Spanish", "Japanese", "Korean", "Russian",
                "Chinese_Trad", "Polish"
            };
            foreach (string language in languages)
            {
                using Stream stream = assembly.GetManifestResourceStream(
                    $"ValheimMjolnir.Localization.{language}.json");
                // A missing resource throws instead of being skipped. The exception passes through
                // RegisterLocalization and Register to the registration catch, which sets
                // RegistrationFailed before any item is built.
                if (stream == null)
                {
                    throw new InvalidOperationException($"Missing Mjölnir localization: {language}");
                }

                using StreamReader reader = new StreamReader(stream);
                // Each dictionary is read in full and added under its language name. The stream
                // and reader are disposed at the end of each pass through the loop.
                localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Adds the English names for HUD powers, hammer states, slam stages, worthiness tiers and
        /// deed messages, using the "hud_mjolnir_" and "msg_mjolnir_" key prefixes.
        /// </summary>
        private static void RegisterAbilityHudLocalization(CustomLocalization localization)
        {
            string power1 = "hud_mjolnir_power_throw";
            localization.AddTranslation(ref power1, "Throw");
            string power2 = "hud_mjolnir_power_lightning";
            localization.AddTranslation(ref power2, "Lightning");
            string power3 = "hud_mjolnir_power_flight";
            localization.AddTranslation(ref power3, "Flight");
            string power4 = "hud_mjolnir_power_groundslam";
            localization.AddTranslation(ref power4, "Ground Slam");
            string power5 = "hud_mjolnir_power_momentumslam";
            localization.AddTranslation(ref power5, "Momentum Slam");
            string power6 = "hud_mjolnir_power_crosshaircontrol";
            localization.AddTranslation(ref power6, "Hammer Control");
            string power7 = "hud_mjolnir_power_summon";
            localization.AddTranslation(ref power7, "Summon");
            string power8 = "hud_mjolnir_power_thunderclap";
            localization.AddTranslation(ref power8, "Thunder Clap");
            string power9 = "hud_mjolnir_power_stormline";
            localization.AddTranslation(ref power9, "Storm Line");
            string power10 = "hud_mjolnir_power_cyclone";
            localization.AddTranslation(ref power10, "Mjölnir Tempest");
            string power11 = "hud_mjolnir_power_chainlightning";
            localization.AddTranslation(ref power11, "Chain Lightning");
            string power12 = "hud_mjolnir_power_lightningpillar";
            localization.AddTranslation(ref power12, "Lightning Pillars");
            string power13 = "hud_mjolnir_power_assistedleap";
            localization.AddTranslation(ref power13, "Assisted Leap");
            string power14 = "hud_mjolnir_power_flightcharge";
            localization.AddTranslation(ref power14, "Flying Charge");
            string power15 = "hud_mjolnir_power_lightningstep";
            localization.AddTranslation(ref power15, "Lightning Step");
            string power16 = "hud_mjolnir_power_heavenfall";
            localization.AddTranslation(ref power16, "Heavenfall");
            string power17 = "hud_mjolnir_power_thunderspear";
            localization.AddTranslation(ref power17, "Thunder Spear");
            string power18 = "hud_mjolnir_power_godofthunder";
            localization.AddTranslation(ref power18, "God of Thunder");
            string power19 = "hud_mjolnir_power_overheadslam";
            localization.AddTranslation(ref power19, "Overhead Slam");
            string power20 = "hud_mjolnir_power_summonstorm";
            localization.AddTranslation(ref power20, "Summon the Storm");
            string power21 = "hud_mjolnir_power_multianglebarrage";
            localization.AddTranslation(ref power21, "Multi-Angle Barrage");
            string power22 = "hud_mjolnir_power_assault";
            localization.AddTranslation(ref power22, "Mjolnir Assault");
            string power23 = "hud_mjolnir_power_groundedlightningrod";
            localization.AddTranslation(ref power23, "Grounded Lightning Rod");
            string power24 = "hud_mjolnir_power_godblast";
            localization.AddTranslation(ref power24, "God Blast");
            string power25 = "hud_mjolnir_power_orbitinghammer";
            localization.AddTranslation(ref power25, "Orbiting Hammer");
            string power26 = "hud_mjolnir_power_thundergodorbit";
            localization.AddTranslation(ref power26, "Thunder God Orbit");
            string power27 = "hud_mjolnir_power_clonestorm";
            localization.AddTranslation(ref power27, "Clone Storm");
            // HUD texts for each place or state the hammer can be in, from stowed to unreachable.
            string hammer1 = "hud_mjolnir_hammer_stored";
            localization.AddTranslation(ref hammer1, "Mjölnir stowed");
            string hammer2 = "hud_mjolnir_hammer_held";
            localization.AddTranslation(ref hammer2, "Mjölnir in hand");
            string hammer3 = "hud_mjolnir_hammer_charging";
            localization.AddTranslation(ref hammer3, "Winding up");
            string hammer4 = "hud_mjolnir_hammer_outbound";
            localization.AddTranslation(ref hammer4, "Mjölnir in flight");
            string hammer5 = "hud_mjolnir_hammer_embedded";
            localization.AddTranslation(ref hammer5, "Mjölnir embedded");
            string hammer6 = "hud_mjolnir_hammer_embedded_enemy";
            localization.AddTranslation(ref hammer6, "Mjölnir pinned in enemy");
            string hammer7 = "hud_mjolnir_hammer_dropped";
            localization.AddTranslation(ref hammer7, "Mjölnir on the ground");
            string hammer8 = "hud_mjolnir_hammer_returning";
            localization.AddTranslation(ref hammer8, "Mjölnir returning");
            string hammer9 = "hud_mjolnir_hammer_controlled";
            localization.AddTranslation(ref hammer9, "Mjölnir commanded");
            string hammer10 = "hud_mjolnir_hammer_levitating";
            localization.AddTranslation(ref hammer10, "Mjölnir hovering");
            string hammer11 = "hud_mjolnir_hammer_planted";
            localization.AddTranslation(ref hammer11, "Mjölnir planted");
            string hammer12 = "hud_mjolnir_hammer_unavailable";
            localization.AddTranslation(ref hammer12, "Mjölnir unreachable");
            string storedCharge = "hud_mjolnir_stored_lightning";
            localization.AddTranslation(ref storedCharge, "Stored lightning");
            // Slam stage names, with a separate text used before any stage has been reached.
            string slamBraced = "hud_mjolnir_slam_stage_braced";
            localization.AddTranslation(ref slamBraced, "Braced");
            string slamCharged = "hud_mjolnir_slam_stage_charged";
            localization.AddTranslation(ref slamCharged, "Charged");
            string slamThunderous = "hud_mjolnir_slam_stage_thunderous";
            localization.AddTranslation(ref slamThunderous, "Thunderous");
            string slamNone = "hud_mjolnir_slam_stage_none";
            localization.AddTranslation(ref slamNone, "Not yet braced");
            // Worthiness tier names, in the order they appear in the source, from Dormant to Thor
            // Approved.
            string worthinessDormant = "hud_mjolnir_tier_dormant";
            localization.AddTranslation(ref worthinessDormant, "Dormant");
            string worthinessResponds = "hud_mjolnir_tier_responds";
            localization.AddTranslation(ref worthinessResponds, "Mjölnir Responds");
            string worthinessWielder = "hud_mjolnir_tier_wielder";
            localization.AddTranslation(ref worthinessWielder, "Thunder Wielder");
            string worthinessBearer = "hud_mjolnir_tier_stormbearer";
            localization.AddTranslation(ref worthinessBearer, "Storm Bearer");
            string worthinessApproved = "hud_mjolnir_tier_approved";
            localization.AddTranslation(ref worthinessApproved, "Thor Approved");
            string tierReached = "msg_mjolnir_tier_reached";
            localization.AddTranslation(ref tierReached, "Mjölnir accepts you further.");
            string powerUnlocked = "msg_mjolnir_power_unlocked";
            localization.AddTranslation(ref powerUnlocked, "Power unlocked:");
            string tierLost = "msg_mjolnir_tier_lost";
            localization.AddTranslation(ref tierLost, "Mjölnir withdraws from you.");
            string flightRefused = "msg_mjolnir_flight_refused";
            localization.AddTranslation(ref flightRefused, "Mjölnir no longer carries you.");
            // Short messages shown when a deed is recorded.
            string spared = "msg_mjolnir_deed_spared";
            localization.AddTranslation(ref spared, "You let a beaten foe go.");
            string struckFleeing = "msg_mjolnir_deed_struckfleeing";
            localization.AddTranslation(ref struckFleeing, "You struck down a fleeing foe.");
            string stronger = "msg_mjolnir_deed_stronger";
            localization.AddTranslation(ref stronger, "You felled something greater than yourself.");
            string helpless = "msg_mjolnir_deed_helpless";
            localization.AddTranslation(ref helpless, "You struck the defenceless.");
            string punchedDown = "msg_mjolnir_deed_puncheddown";
            localization.AddTranslation(ref punchedDown, "You killed something beneath you.");
            string heldLine = "msg_mjolnir_deed_heldtheline";
            localization.AddTranslation(ref heldLine, "You held the line to the last.");
            string shielded = "msg_mjolnir_deed_shielded";
            localization.AddTranslation(ref shielded, "You stood between the weak and the wolf.");
            string hubris = "msg_mjolnir_deed_hubris";
            localization.AddTranslation(ref hubris, "You fell from your own hubris.");
            string diedFighting = "msg_mjolnir_deed_diedfighting";
            localization.AddTranslation(ref diedFighting, "You fell in battle.");
            string guardian = "msg_mjolnir_deed_guardian";
            localization.AddTranslation(ref guardian, "You laid one of the forsaken low.");
        }

        /// <summary>
        /// Returns null when the selection has no model definition. Otherwise it loads that
        /// definition's embedded icon and names the texture
        /// "Jalledex_Mjolnir_&lt;DisplayName&gt;_Icon".
        /// </summary>
        private Sprite TryLoadModelIcon(MjolnirModelSelection selection, bool fallBackToPackageIcon)
        {
            if (!MjolnirModelDefinitions.TryGet(selection, out MjolnirModelDefinition definition))
            {
                return null;
            }

            return TryLoadEmbeddedIcon(
                definition.IconResource,
                "Jalledex_Mjolnir_" + definition.DisplayName + "_Icon",
                fallBackToPackageIcon);
        }

        /// <summary>
        /// Decodes an embedded PNG into a sprite. Every failure path returns null, leaving
        /// SelectedIcon to fall back on another model's icon. A missing resource is logged as a
        /// warning, and an exception while reading or decoding is logged with its message.
        /// </summary>
        private Sprite TryLoadEmbeddedIcon(
            string resourceName,
            string textureName,
            bool fallBackToPackageIcon)
        {
            // No textures can be created without a graphics device.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // Without a graphics device no texture can be created, so null is returned before
                // any resource is opened.
                return null;
            }

            try
            {
                Assembly assembly = typeof(MjolnirItemRegistry).Assembly;
                Stream stream = assembly.GetManifestResourceStream(resourceName);
                // The package icon is tried only when the model's own resource is missing and the
                // caller asked for the fallback. The non-short-circuit & evaluates both operands,
                // which gives the same result for two booleans.
                if (stream == null & fallBackToPackageIcon)
                {
                    stream = assembly.GetManifestResourceStream("ValheimMjolnir.Assets.icon.png");
                }

                // A using statement allows a null resource, in which case nothing is disposed. The
                // stream is therefore closed on every path, including the early return just below.
                using (stream)
                {
                    if (stream == null)
                    {
                        logger.LogWarning($"Embedded icon {resourceName} is unavailable; using another model's icon.");
                        return null;
                    }

                    // The resource is copied into memory first because the texture loader takes a
                    // byte array rather than a stream.
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);
                        Texture2D texture = Jotunn.Utils.AssetUtils.LoadImage(memoryStream.ToArray());
                        texture.name = textureName;
                        // The sprite covers the whole texture, is pivoted at its centre and uses
                        // 100 pixels per unit. For a 64 × 64 image, that is a rectangle from (0,
                        // 0) to (64, 64) with its pivot at (32, 32).
                        return Sprite.Create(
                            texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                    }
                }
            }
            catch (Exception exception)
            {
                // Only the exception's message is logged, not the stack trace. The null result
                // lets the icon fallback chain take over.
                logger.LogWarning($"Could not load embedded icon {resourceName}; using another model's icon: {exception.Message}");
                return null;
            }
        }
    }
}
