/*
 * Creates the Mjolnir weapon with Jotunn once the game's vanilla prefabs exist. It clones the
 * MaceSilver prefab, overwrites its combat data, and registers the English strings plus embedded
 * language files. Subscribe hooks a one-shot registration: RegisterWhenVanillaItemsAreAvailable
 * detaches that hook and runs Register, recording any failure in RegistrationFailed instead of
 * throwing. Register then attaches config handlers that keep melee damage, the borrowed slam
 * animation cache and the chosen model in step with later setting changes. A model change rebuilds
 * the template prefab's child visuals, then pushes icons and visuals to loaded drops, inventories,
 * containers and hammer actors without replacing the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimMjolnir.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Items
{
    /// <summary>
    /// Holds the one CustomItem plus a flag for each event handler it can attach. Every handler
    /// reads the same config object given at construction, and Unsubscribe is the single place that
    /// detaches them all.
    /// </summary>
    internal sealed class MjolnirItemRegistry
    {
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        /// <summary>
        /// Each flag records whether the matching handler is attached right now. Unsubscribe
        /// detaches only handlers whose flag is set and then clears it, so a second call does
        /// nothing.
        /// </summary>
        private bool subscribed;
        private bool damageScaleSubscribed;
        private bool animationDonorSubscribed;
        private bool modelSubscribed;
        /// <summary>
        /// Icons for the three model selections, filled by Register. The first two are loaded from
        /// embedded resources and the legacy one is read from the MaceSilver prefab's item data.
        /// Any of them can stay null; SelectedIcon covers that with fallbacks to the others.
        /// </summary>
        private Sprite currentModelIcon;
        private Sprite ornateModelIcon;
        private Sprite legacyModelIcon;
        /// <summary>
        /// Prefab whose child named "attach" and whose equipoffset transform are cloned onto
        /// Mjolnir whenever the configured model has a definition.
        /// </summary>
        private const string HeldPoseDonorPrefab = "Hammer";

        internal MjolnirItemRegistry(MjolnirConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
        }

        /// <summary>
        /// Null until Register builds it, and it stays null when ItemEnabled is false. Every
        /// refresh and damage method checks for null first, so the config handlers do nothing when
        /// no item was built.
        /// </summary>
        internal CustomItem Item { get; private set; }
        /// <summary>
        /// Set only when Register throws during the deferred registration; no code here ever sets
        /// it back to false.
        /// </summary>
        internal bool RegistrationFailed { get; private set; }

        /// <summary>
        /// The flag makes repeated calls attach the prefab-available handler only once.
        /// Registration waits for that Jotunn event because the clone source MaceSilver and the
        /// Hammer donor are fetched with PrefabManager.GetPrefab.
        /// </summary>
        internal void Subscribe()
        {
            if (subscribed) return;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterWhenVanillaItemsAreAvailable;
            subscribed = true;
        }

        /// <summary>
        /// Detaches every handler this class may have attached, each behind its own flag. It can
        /// run before Register, after it, or more than once; handlers never attached are simply
        /// skipped.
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
        /// Runs at most once per Subscribe. Unsubscribe first removes this handler, and any config
        /// handlers from an earlier run, so another firing of the event cannot register again.
        /// Register then runs inside a try block, so a failure is logged and flagged instead of
        /// escaping into Jotunn's event invocation.
        /// </summary>
        private void RegisterWhenVanillaItemsAreAvailable()
        {
            Unsubscribe();
            try
            {
                Register();
            }
            catch (Exception exception)
            {
                RegistrationFailed = true;
                logger.LogError("Deferred item registration failed; Mjolnir gameplay remains disabled: " + exception);
            }
        }

        /// <summary>
        /// Step order matters here. Strings and cached borrowed assets are reset before the early
        /// return for a disabled item. The clone's prefab is reshaped before Jotunn's AddItem sees
        /// it. The damage and model handlers are attached only after AddItem succeeds, so a
        /// rejection throws before any handler is attached.
        /// </summary>
        private void Register()
        {
            // Runs first and throws if an embedded language resource is missing, which aborts the
            // whole registration before the item exists.
            RegisterLocalization();
            // Both caches are cleared on every registration, so nothing borrowed before this
            // registration is reused by the new item.
            Presentation.MjolnirBorrowedAnimation.ResetCache();
            Presentation.MjolnirEffects.ResetBorrowedMaterial();
            // This handler is attached even when the item is disabled below, so the animation
            // cache is still cleared whenever the donor setting changes.
            if (!animationDonorSubscribed)
            {
                config.OverheadSlamAnimationDonor.SettingChanged += ForgetBorrowedAnimation;
                animationDonorSubscribed = true;
            }

            // With the item disabled, Item stays null and only the localization and the
            // animation-donor handler are in place.
            if (!config.ItemEnabled.Value)
            {
                logger.LogInfo("Item registration is disabled by local configuration.");
                return;
            }

            // Recipe enablement, crafting and repair station, and minimum station level all come
            // from config. Each RequirementConfig lists the item name, amount, amount per level
            // and whether it is recovered. For example, Silver costs 20 with 5 per level, and all
            // four materials are recovered.
            ItemConfig itemConfig = new ItemConfig
            {
                Name = "$item_jalledex_mjolnir",
                Description = "$item_jalledex_mjolnir_description",
                Enabled = config.Craftable.Value,
                CraftingStation = config.CraftingStation.Value,
                RepairStation = config.CraftingStation.Value,
                MinStationLevel = config.MinimumStationLevel.Value,
                StackSize = 1,
                Weight = 4.0f,
                Requirements = new[]
                {
                    new RequirementConfig("HardAntler", 3, 0, true),
                    new RequirementConfig("Silver", 20, 5, true),
                    new RequirementConfig("YggdrasilWood", 10, 2, true),
                    new RequirementConfig("Thunderstone", 1, 1, true)
                }
            };

            // Only the Default selection may fall back to the package's generic icon resource. The
            // Ornate load returns null instead, leaving SelectedIcon to pick another model's icon.
            currentModelIcon = TryLoadModelIcon(MjolnirModelSelection.Default, true);
            ornateModelIcon = TryLoadModelIcon(MjolnirModelSelection.Ornate, false);
            // The legacy icon is read from MaceSilver's ItemDrop. A missing prefab or a missing
            // component leaves it null.
            GameObject silver = PrefabManager.Instance.GetPrefab("MaceSilver");
            legacyModelIcon = silver != null
                ? silver.GetComponent<ItemDrop>()?.m_itemData.GetIcon()
                : null;
            // The icon and the reactive presenter are set only when some icon is available;
            // otherwise the item keeps the icon it inherits from the cloned prefab.
            Sprite initialIcon = SelectedIcon();
            if (initialIcon != null)
            {
                itemConfig.Icon = initialIcon;
                Presentation.MjolnirReactiveIconPresenter.Initialize(
                    initialIcon,
                    MjolnirModelCatalog.SupportsReactiveIcon(config.Model.Value));
            }

            // Clones MaceSilver under the new prefab name. Every step up to AddItem edits this
            // clone before Jotunn registers it.
            Item = new CustomItem("Jalledex_Mjolnir_Item", "MaceSilver", itemConfig);
            // Swaps the clone's child visuals for the configured model. It also re-applies the
            // selected icon and re-initialises the reactive presenter, repeating the work done
            // just above.
            ApplySelectedModelToPrefab();
            // The map icon falls back in three steps: the generated marker, then the chosen
            // inventory icon, then whatever icon the clone's item data already had.
            Presentation.MjolnirEffects.MapIcon = SelectedMapIcon() ?? initialIcon
                ?? Item.ItemDrop.m_itemData.GetIcon();
            // The effect anchor is also added inside ApplySelectedModelToPrefab; it is passed the
            // same root object here.
            Presentation.MjolnirEffects.AddHammerEffectAnchor(Item.ItemDrop.gameObject);
            Item.ItemDrop.m_autoPickup = false;

            // Overwrites the combat and handling fields inherited from the cloned prefab. Teleport
            // permission and durability follow config, broken items are kept rather than
            // destroyed, and quality is capped at 1.
            ItemDrop.ItemData.SharedData shared = Item.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_skillType = Skills.SkillType.Clubs;
            shared.m_movementModifier = 0.25f;
            shared.m_teleportable = config.AllowTeleport.Value;
            shared.m_useDurability = config.UseDurability.Value;
            shared.m_destroyBroken = false;
            shared.m_maxQuality = 1;
            // Each base damage value from config is multiplied by the gameplay scale. For example,
            // a blunt setting of 100 with a multiplier of 1.5 stores 150 blunt.
            float damageScale = Gameplay.MjolnirDamageScaling.GetMultiplier(config);
            shared.m_damages = new HitData.DamageTypes
            {
                m_blunt = config.MeleeBluntDamage.Value * damageScale,
                m_lightning = config.MeleeLightningDamage.Value * damageScale
            };
            // default(DamageTypes) zeroes every per-level damage bonus.
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_attackForce = 85.0f;
            shared.m_blockPower = 52.0f;
            shared.m_blockPowerPerLevel = 5.0f;
            shared.m_deflectionForce = 55.0f;
            shared.m_timedBlockBonus = 2.0f;
            // Strips the audible entries from the equip effect list inherited from MaceSilver
            // before the item is registered.
            SilenceEquipEffect(shared);

            // A rejection throws, and RegisterWhenVanillaItemsAreAvailable turns that into
            // RegistrationFailed. The damage and model handlers below are then never attached.
            if (!ItemManager.Instance.AddItem(Item))
                throw new InvalidOperationException("Jotunn rejected item prefab Jalledex_Mjolnir_Item.");
            // Recomputes the scaled damage from config again, after registration, rather than
            // trusting the values set above.
            ApplyMeleeDamageScale();
            // Both flags are set right after attaching their handlers, so Unsubscribe can detach
            // them later.
            config.GameplayDamageScale.SettingChanged += UpdateMeleeDamageScale;
            damageScaleSubscribed = true;
            config.Model.SettingChanged += OnModelChanged;
            modelSubscribed = true;

            logger.LogInfo("Registered one-handed item Jalledex_Mjolnir_Item"
                + " with Frostner combat, the " + DisplayName(config.Model.Value)
                + ", and storm effects.");
        }

        /// <summary>
        /// Rebuilds the equip effect array without entries whose prefab carries audio. For example,
        /// the entries [audible, null, silent] become [silent], logged as 1 removed and 1 kept.
        /// Null entries, and entries with a null prefab, count as neither. They drop out only when
        /// at least one audible entry forces the rebuild; otherwise the original array is left
        /// exactly as it was.
        /// </summary>
        private void SilenceEquipEffect(ItemDrop.ItemData.SharedData shared)
        {
            EffectList equip = shared.m_equipEffect;
            EffectList.EffectData[] all = equip?.m_effectPrefabs;
            // Returns when there is no effect list or it is empty, leaving nothing to filter.
            if (equip == null || all == null || all.Length == 0)
                return;
            var kept = new List<EffectList.EffectData>(all.Length);
            int removed = 0;
            for (int index = 0; index < all.Length; index++)
            {
                EffectList.EffectData entry = all[index];
                if (entry == null || entry.m_prefab == null)
                    continue;
                if (CarriesAudio(entry.m_prefab))
                    removed++;
                else
                    kept.Add(entry);
            }

            if (removed == 0)
                return;
            // Assigns a new array to the existing EffectList, so the shared data keeps the same
            // list object.
            equip.m_effectPrefabs = kept.ToArray();
            logger.LogInfo("Removed " + removed + " audible equip effect(s) from Mjolnir; "
                + kept.Count + " silent effect(s) kept.");
        }

        /// <summary>
        /// Passing true includes inactive children, so a disabled AudioSource still counts as
        /// audio. Scripts are matched by their runtime type name ZSFX, so the check needs no
        /// compile-time reference to that type.
        /// </summary>
        private static bool CarriesAudio(GameObject prefab)
        {
            if (prefab.GetComponentInChildren<AudioSource>(true) != null)
                return true;

            // Reached only when no AudioSource was found. Every MonoBehaviour under the prefab,
            // active or not, is inspected.
            MonoBehaviour[] scripts = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < scripts.Length; index++)
            {
                MonoBehaviour script = scripts[index];
                if (script != null && script.GetType().Name == "ZSFX")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Each selection tries its own icon first, then the other two in a fixed order. For
        /// example, Ornate with a failed ornate load returns the default-model icon; if that also
        /// failed, it returns MaceSilver's icon. The result is null only when all three fields are
        /// null.
        /// </summary>
        private Sprite SelectedIcon()
        {
            MjolnirModelSelection selection = MjolnirModelCatalog.Normalize(config.Model.Value);
            switch (selection)
            {
                case MjolnirModelSelection.Legacy:
                    return legacyModelIcon ?? currentModelIcon ?? ornateModelIcon;
                case MjolnirModelSelection.Ornate:
                    return ornateModelIcon ?? currentModelIcon ?? legacyModelIcon;
                default:
                    return currentModelIcon ?? ornateModelIcon ?? legacyModelIcon;
            }
        }

        /// <summary>
        /// The white SVG sprite is always built first, even when the ornate outline ends up being
        /// used. Only the Ornate selection tries an outline traced from the ornate icon, and it
        /// falls back to the SVG sprite when that outline comes back null.
        /// </summary>
        private Sprite SelectedMapIcon()
        {
            Sprite fallback = Presentation.MjolnirMapIcon.CreateWhiteSvgSprite();
            if (MjolnirModelCatalog.Normalize(config.Model.Value)
                != MjolnirModelSelection.Ornate)
                return fallback;

            return Presentation.MjolnirMapIcon.CreateWhiteModelOutline(
                       ornateModelIcon,
                       "Jalledex_Mjolnir_Ornate_MapMarker") ?? fallback;
        }

        private static string DisplayName(MjolnirModelSelection selection)
        {
            return MjolnirModelCatalog.DisplayName(selection);
        }

        /// <summary>
        /// Handler for the model setting's SettingChanged event. Any exception is logged with the
        /// model's display name, so a failed switch never escapes into the config event.
        /// </summary>
        private void OnModelChanged(object sender, EventArgs eventArgs)
        {
            try
            {
                RefreshLoadedRepresentations();
            }
            catch (Exception exception)
            {
                logger.LogError("Could not switch to the " + DisplayName(config.Model.Value)
                    + ": " + exception);
            }
        }

        /// <summary>
        /// Returns at once when no item was registered. Otherwise it rebuilds the template prefab
        /// first, then walks every loaded object of each relevant type, updating and counting it
        /// for the summary log.
        /// </summary>
        private void RefreshLoadedRepresentations()
        {
            if (Item == null)
                return;

            ApplySelectedModelToPrefab();
            Presentation.MjolnirEffects.MapIcon = SelectedMapIcon() ?? SelectedIcon();
            // The rebuilt template is the source that every drop and actor refresh copies from.
            GameObject template = Item.ItemDrop.gameObject;
            int itemDrops = 0;
            // FindObjectsOfTypeAll also returns prefab assets and inactive objects. This loop
            // applies no scene filter, so it can update other loaded Mjolnir prefabs as well as
            // drops in the world. The template itself is skipped because it was just rebuilt.
            foreach (ItemDrop drop in Resources.FindObjectsOfTypeAll<ItemDrop>())
            {
                if (drop != null && drop && drop.gameObject != template
                    && MjolnirItemIdentity.IsMjolnir(drop.m_itemData))
                {
                    ApplyIcon(drop.m_itemData, SelectedIcon());
                    Presentation.MjolnirHammerVisual.RefreshItemDrop(
                        template,
                        drop.gameObject);
                    // Collision is re-ensured after the visual refresh because the drop's child
                    // visuals may have changed.
                    MjolnirDropCollision.Ensure(drop.gameObject);
                    itemDrops++;
                }
            }

            int inventories = 0;
            // Resolved once for the inventory and actor loops; the drop loop above resolves it
            // again for each drop.
            Sprite selectedIcon = SelectedIcon();
            foreach (Player player in Resources.FindObjectsOfTypeAll<Player>())
            {
                if (player == null || !player)
                    continue;
                // Objects from FindObjectsOfTypeAll that are assets rather than scene objects have
                // an invalid scene, so they are skipped here.
                UnityEngine.SceneManagement.Scene activeScene = player.gameObject.scene;
                if (!activeScene.IsValid())
                    continue;
                // Only the icon array of inventory items is updated. Player and container hits are
                // added together into one inventories count.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (!MjolnirItemIdentity.IsMjolnir(item))
                        continue;
                    ApplyIcon(item, selectedIcon);
                    inventories++;
                }
            }

            foreach (Container container in Resources.FindObjectsOfTypeAll<Container>())
            {
                if (container == null || !container)
                    continue;
                UnityEngine.SceneManagement.Scene activeScene = container.gameObject.scene;
                if (!activeScene.IsValid())
                    continue;
                // A container without an inventory is skipped before iterating over it.
                Inventory inventory = container.GetInventory();
                if (inventory == null)
                    continue;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!MjolnirItemIdentity.IsMjolnir(item))
                        continue;
                    ApplyIcon(item, selectedIcon);
                    inventories++;
                }
            }

            int locals = 0;
            foreach (Gameplay.MjolnirWorldActor actor in Resources.FindObjectsOfTypeAll<Gameplay.MjolnirWorldActor>())
            {
                // A null actor yields a default Scene, which fails IsValid, so the condition below
                // rejects it either way.
                UnityEngine.SceneManagement.Scene activeScene = actor == null
                    ? default : actor.gameObject.scene;
                if (actor != null && actor && activeScene.IsValid())
                {
                    // World actors get both the new icon on their token and a visual rebuild from
                    // the template.
                    ApplyIcon(actor.Token, selectedIcon);
                    actor.RefreshVisual(template);
                    locals++;
                }
            }

            int remote = 0;
            foreach (Networking.MjolnirRemoteHammer visual in Resources.FindObjectsOfTypeAll<Networking.MjolnirRemoteHammer>())
            {
                UnityEngine.SceneManagement.Scene activeScene = visual == null
                    ? default : visual.gameObject.scene;
                if (visual != null && visual && activeScene.IsValid())
                {
                    // Remote hammers only rebuild their visual; they get no icon update here.
                    visual.RefreshVisual(template);
                    remote++;
                }
            }

            // Equipped hand and holster visuals are refreshed by a separate helper, which returns
            // its own count for the log.
            int equipped = Presentation.MjolnirEquipmentVisualRefresh.RefreshAll(logger);
            logger.LogInfo("Switched to the " + DisplayName(config.Model.Value) + " without replacing the item: "
                + $"refreshed {itemDrops} loaded item prefab/drop(s), {locals} local actor(s), "
                + $"{remote} remote actor(s), {equipped} equipped visual(s), and "
                + $"{inventories} inventory icon(s).");
        }

        /// <summary>
        /// Rebuilds the template prefab in a fixed order. First, MaceSilver's attach children and
        /// equip offset are restored. Then, only when the model has a definition, the held attach
        /// is replaced with the Hammer donor's and the custom model is laid over it. Without a
        /// definition, the restored MaceSilver visuals stay. The effect anchor and drop collision
        /// are re-ensured after the children change.
        /// </summary>
        private void ApplySelectedModelToPrefab()
        {
            if (Item == null)
                return;

            RestoreFrostnerVisuals();
            if (Presentation.MjolnirModelDefinitions.TryGet(config.Model.Value, out Presentation.MjolnirModelDefinition definition))
            {
                ApplyVanillaHammerHeldPose();
                ApplyCustomModel(definition);
            }

            Presentation.MjolnirEffects.AddHammerEffectAnchor(Item.ItemDrop.gameObject);
            MjolnirDropCollision.Ensure(Item.ItemDrop.gameObject, logger);
            Sprite icon = SelectedIcon();
            // With no icon available, the item keeps its current icons and the presenter is left
            // as it was.
            if (icon != null)
            {
                ApplyIcon(Item.ItemDrop.m_itemData, icon);
                Presentation.MjolnirReactiveIconPresenter.Initialize(
                    icon,
                    MjolnirModelCatalog.SupportsReactiveIcon(config.Model.Value));
            }
        }

        /// <summary>
        /// Replaces the icon array with a new one of the same length, at least 1, with every slot
        /// holding the same sprite. For example, 3 variant icons become 3 copies of the sprite, and
        /// a null or empty array becomes a single entry. Returns without change when the item, its
        /// shared data or the sprite is null.
        /// </summary>
        private static void ApplyIcon(ItemDrop.ItemData item, Sprite icon)
        {
            if (item?.m_shared == null || icon == null)
                return;
            Sprite[] icons = new Sprite[Math.Max(1, item.m_shared.m_icons?.Length ?? 0)];
            for (int index = 0; index < icons.Length; index++)
                icons[index] = icon;
            item.m_shared.m_icons = icons;
        }

        /// <summary>
        /// Resets the template's visuals to MaceSilver's by deleting every child whose name starts
        /// with "attach" and cloning the donor's matching children in their place. It then copies
        /// the equip offset and puts the effect anchor back. If the donor is missing, a warning is
        /// logged and the current visual is kept.
        /// </summary>
        private void RestoreFrostnerVisuals()
        {
            if (Item == null)
                return;
            GameObject donor = PrefabManager.Instance.GetPrefab("MaceSilver");
            if (donor == null)
            {
                logger.LogWarning("Frostner model donor was unavailable; keeping the existing Mjolnir visual.");
                return;
            }

            GameObject target = Item.ItemDrop.gameObject;
            Transform existingAnchor =
                Presentation.MjolnirEffects.FindHammerEffectAnchor(target);
            // The effect anchor is moved out to world space first, so it is not destroyed along
            // with any attach child it sits under. It is re-added after the new children exist.
            existingAnchor?.SetParent(null, true);

            // Remove prior Frostner and custom-model visual clones, while
            // preserving the Jalledex root, collision, and item components.
            for (int index = target.transform.childCount - 1; index >= 0; index--)
            {
                // Walking from the last child down keeps the indices valid while children are
                // removed. DestroyImmediate removes each child at once, so later Find("attach")
                // lookups cannot hit an old child that is still waiting to be destroyed.
                Transform child = target.transform.GetChild(index);
                if (child.name.StartsWith("attach", StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            for (int index = 0; index < donor.transform.childCount; index++)
            {
                Transform child = donor.transform.GetChild(index);
                // Only donor children whose names start with "attach" are copied; other donor
                // children are ignored.
                if (!child.name.StartsWith("attach", StringComparison.Ordinal))
                    continue;
                // Passing false for worldPositionStays keeps the donor child's local position,
                // rotation and scale relative to the new parent.
                GameObject instance = UnityEngine.Object.Instantiate(
                    child.gameObject,
                    target.transform,
                    false);
                // Renaming removes Unity's "(Clone)" suffix, so ApplyVanillaHammerHeldPose's exact
                // Find("attach") can locate the copy.
                instance.name = child.name;
            }

            CopyEquipOffset(donor, target);
            // The anchor is restored only if one existed before; a fresh anchor is added later by
            // ApplySelectedModelToPrefab.
            if (existingAnchor != null)
                Presentation.MjolnirEffects.AddHammerEffectAnchor(target, existingAnchor);
        }

        /// <summary>
        /// Creates an "equipoffset" child on the target when it has none. It then copies the
        /// donor's world position and rotation plus its local scale. When the donor has no
        /// equipoffset, nothing changes.
        /// </summary>
        private static void CopyEquipOffset(GameObject donor, GameObject target)
        {
            Transform donorOffset = donor.transform.Find("equipoffset");
            if (donorOffset == null)
                return;
            Transform targetOffset = target.transform.Find("equipoffset");
            if (targetOffset == null)
            {
                GameObject offset = new GameObject("equipoffset");
                targetOffset = offset.transform;
                targetOffset.SetParent(target.transform, false);
            }

            targetOffset.position = donorOffset.position;
            targetOffset.rotation = donorOffset.rotation;
            targetOffset.localScale = donorOffset.localScale;
        }

        /// <summary>
        /// Keeps the current attach's first surface material and its active state. It replaces that
        /// attach with a clone of the Hammer prefab's attach and paints every renderer in the clone
        /// with that single material. A missing donor, or a missing attach on either side, logs a
        /// warning and leaves the MaceSilver pose restored just before.
        /// </summary>
        private void ApplyVanillaHammerHeldPose()
        {
            if (Item == null)
                return;

            GameObject donor = PrefabManager.Instance.GetPrefab(HeldPoseDonorPrefab);
            if (donor == null)
            {
                logger.LogWarning("Vanilla Hammer pose donor was unavailable; keeping Frostner's held pose.");
                return;
            }

            // Find matches only a direct child named exactly "attach". This depends on
            // RestoreFrostnerVisuals renaming its clones back to the donor names.
            Transform donorAttach = donor.transform.Find("attach");
            Transform targetAttach = Item.ItemDrop.transform.Find("attach");
            if (donorAttach == null || targetAttach == null)
            {
                logger.LogWarning("Vanilla Hammer or Mjölnir had no held attach hierarchy; keeping Frostner's held pose.");
                return;
            }
            // Read before the old attach is destroyed, because that attach is the only source of
            // the original surface material. Null means the donor's own materials are kept.
            Material originalMaterial = FindHeldSurfaceMaterial(targetAttach);
            bool heldByDefault = targetAttach.gameObject.activeSelf;
            // DestroyImmediate frees the name before the clone is added, so exactly one child
            // named "attach" remains.
            UnityEngine.Object.DestroyImmediate(targetAttach.gameObject);
            GameObject attach = UnityEngine.Object.Instantiate(
                donorAttach.gameObject,
                Item.ItemDrop.transform,
                false);
            attach.name = "attach";
            // The new attach copies the previous active state rather than the donor's.
            attach.SetActive(heldByDefault);
            if (originalMaterial != null)
            {
                foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterials = new[] { originalMaterial };
            }

            // The same equipoffset copy as CopyEquipOffset, using the Hammer donor: world position
            // and rotation plus local scale.
            Transform donorOffset = donor.transform.Find("equipoffset");
            if (donorOffset != null)
            {
                Transform targetOffset = Item.ItemDrop.transform.Find("equipoffset");
                if (targetOffset == null)
                {
                    GameObject offset = new GameObject("equipoffset");
                    targetOffset = offset.transform;
                    targetOffset.SetParent(Item.ItemDrop.transform, false);
                }

                targetOffset.position = donorOffset.position;
                targetOffset.rotation = donorOffset.rotation;
                targetOffset.localScale = donorOffset.localScale;
            }

            logger.LogInfo("Borrowed the vanilla Hammer held attachment and equip offset.");
        }

        /// <summary>
        /// Returns the first shared material on a mesh or skinned-mesh renderer whose shader name
        /// does not start with "Particles/", ignoring case. Renderers of other kinds are skipped,
        /// and a material whose shader is null is still accepted. Returns null when no renderer
        /// qualifies.
        /// </summary>
        private static Material FindHeldSurfaceMaterial(Transform root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                    continue;
                Material material = renderer.sharedMaterial;
                string shaderName = material != null && material.shader != null
                    ? material.shader.name : null;
                if (material != null && (shaderName == null
                    || !shaderName.StartsWith("Particles/",
                        StringComparison.OrdinalIgnoreCase)))
                    return material;
            }

            return null;
        }

        /// <summary>
        /// Builds the rotation from three config angles and hands the model, scale, rotation and
        /// flip setting to MjolnirModel.Apply, which reports how many renderers it used. A success
        /// is logged only for a count above zero. Any exception becomes a warning, and the Hammer
        /// pose applied just before stays in place.
        /// </summary>
        private void ApplyCustomModel(Presentation.MjolnirModelDefinition definition)
        {
            if (Item == null)
                return;

            try
            {
                Vector3 rotation = new Vector3(
                    config.CustomModelRotationX.Value,
                    config.CustomModelRotationY.Value,
                    config.CustomModelRotationZ.Value);
                int renderers = Presentation.MjolnirModel.Apply(
                    Item.ItemDrop.gameObject,
                    definition,
                    logger,
                    config.CustomModelScale.Value,
                    rotation,
                    config.CustomModelFlip.Value);
                if (renderers > 0)
                    logger.LogInfo("Applied the " + definition.DisplayName + " Mjolnir model to "
                        + $"{renderers} renderer(s).");
            }
            catch (Exception exception)
            {
                logger.LogWarning("Could not apply the " + definition.DisplayName + " Mjolnir model; " +
                    $"the hammer keeps its vanilla Hammer pose donor visual: {exception}");
            }
        }

        /// <summary>
        /// Static because it only clears a shared cache; it is attached to the donor setting so a
        /// new donor gets loaded fresh.
        /// </summary>
        private static void ForgetBorrowedAnimation(
            object sender, EventArgs eventArgs)
        {
            Presentation.MjolnirBorrowedAnimation.ResetCache();
        }

        private void UpdateMeleeDamageScale(object sender, EventArgs eventArgs)
        {
            ApplyMeleeDamageScale();
        }

        /// <summary>
        /// Recomputes both values from the base config settings rather than from the current
        /// damage, so repeated changes do not compound. For example, blunt 100 at scale 1.5 gives
        /// 150; switching the scale to 2.0 then gives 200, not 300. Does nothing when no item
        /// exists.
        /// </summary>
        private void ApplyMeleeDamageScale()
        {
            if (Item == null)
                return;

            float scale = Gameplay.MjolnirDamageScaling.GetMultiplier(config);
            ItemDrop.ItemData.SharedData shared = Item.ItemDrop.m_itemData.m_shared;
            shared.m_damages.m_blunt = config.MeleeBluntDamage.Value * scale;
            shared.m_damages.m_lightning = config.MeleeLightningDamage.Value * scale;
        }

        /// <summary>
        /// Registers English text under each key through the ref overload. The $-prefixed Name and
        /// Description tokens in Register resolve through the first two keys. Placeholders such as
        /// {0} and {1} are left in the text for the code that formats each message. It ends by
        /// delegating to the HUD and language-file helpers.
        /// </summary>
        private static void RegisterLocalization()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string key = "item_jalledex_mjolnir";
            localization.AddTranslation(ref key, "Mjölnir");
            key = "item_jalledex_mjolnir_description";
            localization.AddTranslation(ref key, "A compact one-handed mythic hammer. Throw it beyond the horizon, recall it at will, and call area lightning upon your foes.");
            key = "jalledex_mjolnir_raven_sighted_label";
            localization.AddTranslation(ref key, "The Fallen Hammer");
            key = "jalledex_mjolnir_raven_sighted";
            localization.AddTranslation(ref key, "I see it too. A hammer, lying where it fell. The Allfather has watched this place a long time.");
            key = "jalledex_mjolnir_raven_refused_label";
            localization.AddTranslation(ref key, "It Will Not Move");
            key = "jalledex_mjolnir_raven_refused";
            localization.AddTranslation(ref key, "It will not move for you. Mjölnir chooses its bearer. Do more, and come back.");
            key = "jalledex_mjolnir_raven_lifted_label";
            localization.AddTranslation(ref key, "Mjölnir");
            key = "jalledex_mjolnir_raven_lifted";
            localization.AddTranslation(ref key, "You lifted it. Few have. Odin will know of this before nightfall.");
            key = "jalledex_mjolnir_raven_flight_label";
            localization.AddTranslation(ref key, "Skybreaker");
            key = "jalledex_mjolnir_raven_flight";
            localization.AddTranslation(ref key, "The hammer flies and takes you with it. Keep your grip. It will not slow for you.");
            key = "jalledex_mjolnir_raven_storm_label";
            localization.AddTranslation(ref key, "The Sky Answered");
            key = "jalledex_mjolnir_raven_storm";
            localization.AddTranslation(ref key, "The sky darkened at your call. Even the Allfather does not ask that lightly.");
            key = "jalledex_mjolnir_raven_worthy_label";
            localization.AddTranslation(ref key, "Nothing More Is Asked");
            key = "jalledex_mjolnir_raven_worthy";
            localization.AddTranslation(ref key, "Mjölnir asks nothing more of you. Odin is watching. So am I.");
            key = "jalledex_mjolnir_raven_throw_label";
            localization.AddTranslation(ref key, "It Came Back to Your Hand");
            key = "jalledex_mjolnir_raven_throw";
            localization.AddTranslation(ref key, "You threw it, and it came back to your hand. Mjölnir does not stay where it lands.");
            key = "jalledex_mjolnir_raven_leap_label";
            localization.AddTranslation(ref key, "Where the Hammer Goes");
            key = "jalledex_mjolnir_raven_leap";
            localization.AddTranslation(ref key, "The hammer went ahead and you followed it. Thor crossed rivers that way, and worse than rivers.");
            key = "jalledex_mjolnir_raven_godofthunder_label";
            localization.AddTranslation(ref key, "God of Thunder");
            key = "jalledex_mjolnir_raven_godofthunder";
            localization.AddTranslation(ref key, "The storm is in you now, not above you. It will not last. Nothing that bright does.");
            key = "jalledex_mjolnir_raven_guardian_label";
            localization.AddTranslation(ref key, "A Forsaken One Falls");
            key = "jalledex_mjolnir_raven_guardian";
            localization.AddTranslation(ref key, "A forsaken one is down, and the hammer struck the blow. The Allfather has been told. So have the others.");
            key = "jalledex_mjolnir_raven_helpless_label";
            localization.AddTranslation(ref key, "The Blow It Did Not Want");
            key = "jalledex_mjolnir_raven_helpless";
            localization.AddTranslation(ref key, "That one could not fight you. The hammer felt the blow land. It keeps such things.");
            key = "jalledex_mjolnir_raven_hubris_label";
            localization.AddTranslation(ref key, "The Storm Outlived You");
            key = "jalledex_mjolnir_raven_hubris";
            localization.AddTranslation(ref key, "You died with the storm still in your hands. The hammer does not mourn. It waits.");
            key = "jalledex_mjolnir_raven_lost_label";
            localization.AddTranslation(ref key, "Heavier Than It Was");
            key = "jalledex_mjolnir_raven_lost";
            localization.AddTranslation(ref key, "Mjölnir sits heavier than it did. It remembers what you have done. Give it something better to remember.");
            key = "jalledex_mjolnir_raven_summon_label";
            localization.AddTranslation(ref key, "It Comes When Called");
            key = "jalledex_mjolnir_raven_summon";
            localization.AddTranslation(ref key, "You left it lying and it came to you across the ground. No hand but yours could have called it.");
            key = "jalledex_mjolnir_raven_spared_label";
            localization.AddTranslation(ref key, "The One You Let Run");
            key = "jalledex_mjolnir_raven_spared";
            localization.AddTranslation(ref key, "It broke and ran, and you let it go. The hammer counted that as it counts a kill.");
            key = "jalledex_mjolnir_raven_shielded_label";
            localization.AddTranslation(ref key, "The Blow You Took");
            key = "jalledex_mjolnir_raven_shielded";
            localization.AddTranslation(ref key, "You stood in front of a blow meant for another. That is the old measure of a bearer, and Odin still uses it.");
            key = "jalledex_mjolnir_raven_heldline_label";
            localization.AddTranslation(ref key, "The Edge of Death");
            key = "jalledex_mjolnir_raven_heldline";
            localization.AddTranslation(ref key, "You should have fallen in that fight, and you stood. The Allfather keeps a list of such things.");
            key = "jalledex_mjolnir_raven_stronger_label";
            localization.AddTranslation(ref key, "Above Your Weight");
            key = "jalledex_mjolnir_raven_stronger";
            localization.AddTranslation(ref key, "That one was far above your weight, and it is down. Word of it will travel faster than you do.");
            key = "jalledex_mjolnir_raven_diedfighting_label";
            localization.AddTranslation(ref key, "Dead on Your Feet");
            key = "jalledex_mjolnir_raven_diedfighting";
            localization.AddTranslation(ref key, "You died on your feet with the fight joined. There are worse deaths. The hammer has seen them.");
            key = "jalledex_mjolnir_raven_sentry_tier1_label";
            localization.AddTranslation(ref key, "First Manifestations");
            key = "jalledex_mjolnir_raven_sentry_tier1";
            localization.AddTranslation(ref key, "Your worthiness commands it… but something else is giving shape to these manifestations. The All-Father has spent ages seeking the hidden laws beneath power such as this.");
            key = "jalledex_mjolnir_raven_sentry_tier2_label";
            localization.AddTranslation(ref key, "Greater Manifestation");
            key = "jalledex_mjolnir_raven_sentry_tier2";
            localization.AddTranslation(ref key, "These manifestations answer you more readily now. Worthiness guides them, Eitr sustains them, and Mjölnir binds them to a single purpose. Odin would take great interest in this.");
            key = "jalledex_mjolnir_raven_sentry_tier3_label";
            localization.AddTranslation(ref key, "Aspects of Mjölnir");
            key = "jalledex_mjolnir_raven_sentry_tier3";
            localization.AddTranslation(ref key, "These are no longer mere manifestations. Each has become an aspect of Mjölnir itself, bound to your will without diminishing the true hammer. The All-Father will want to know how far this bond can be taken.");
            key = "jalledex_mjolnir_throw_recall";
            localization.AddTranslation(ref key, "Throw / Recall");
            key = "jalledex_mjolnir_lightning";
            localization.AddTranslation(ref key, "Lightning");
            key = "jalledex_mjolnir_flight";
            localization.AddTranslation(ref key, "Hammer Flight");
            key = "jalledex_mjolnir_settings";
            localization.AddTranslation(ref key, "Mjolnir Settings");
            key = "jalledex_mjolnir_cancel";
            localization.AddTranslation(ref key, "Cancel Mjolnir Ability");
            key = "jalledex_mjolnir_crosshair_control";
            localization.AddTranslation(ref key, "Crosshair Control");
            key = "jalledex_mjolnir_overhead_slam";
            localization.AddTranslation(ref key, "Overhead Slam");
            key = "jalledex_mjolnir_grounded_lightning_rod";
            localization.AddTranslation(ref key, "Grounded Lightning Rod");
            key = "jalledex_mjolnir_god_blast";
            localization.AddTranslation(ref key, "God Blast");
            key = "jalledex_mjolnir_lightning_step";
            localization.AddTranslation(ref key, "Lightning Step");
            key = "jalledex_mjolnir_guard";
            localization.AddTranslation(ref key, "Mjolnir Guard");
            key = "jalledex_mjolnir_sentry";
            localization.AddTranslation(ref key, "Mjolnir Sentry");
            key = "hud_mjolnir_power_guard";
            localization.AddTranslation(ref key, "Mjolnir Guard");
            key = "msg_mjolnir_perfect_guard";
            localization.AddTranslation(ref key, "Perfect Guard: {0}/{1} lightning stored");
            key = "msg_mjolnir_guard_release";
            localization.AddTranslation(ref key, "Mjolnir releases {0} stored lightning");
            key = "jalledex_mjolnir_summon_storm";
            localization.AddTranslation(ref key, "Summon the Storm");
            key = "msg_mjolnir_equip_first";
            localization.AddTranslation(ref key, "Equip Mjölnir first.");
            key = "msg_mjolnir_throw_first";
            localization.AddTranslation(ref key, "Throw Mjölnir first — that power commands it from where it lands.");
            key = "msg_mjolnir_pin_armed";
            localization.AddTranslation(ref key, "Mjölnir will pin the next enemy it strikes.");
            key = "msg_mjolnir_quarantined";
            localization.AddTranslation(ref key, "This duplicate Mjölnir token is quarantined.");
            key = "msg_mjolnir_stamina";
            localization.AddTranslation(ref key, "Not enough stamina to command Mjölnir.");
            key = "msg_mjolnir_no_target";
            localization.AddTranslation(ref key, "No hostile target is close enough to the strike point.");
            key = "msg_mjolnir_no_barrage_target";
            localization.AddTranslation(ref key, "No hostile is close enough to Mjölnir.");
            key = "msg_mjolnir_no_charge";
            localization.AddTranslation(ref key, "Mjölnir has not stored enough lightning.");
            key = "msg_mjolnir_unworthy_power";
            localization.AddTranslation(ref key, "Mjölnir does not yet trust you with that power.");
            key = "msg_mjolnir_tier_required";
            localization.AddTranslation(ref key, "Mjölnir requires {0}. You are {1}.");
            key = "msg_mjolnir_no_storm";
            localization.AddTranslation(ref key, "The sky will not answer here.");
            key = "msg_mjolnir_storm_already_here";
            localization.AddTranslation(ref key, "The storm is already here.");
            key = "msg_mjolnir_storm_lost";
            localization.AddTranslation(ref key, "The summoned storm has passed.");
            key = "msg_mjolnir_world_locked";
            localization.AddTranslation(ref key, "Recall Mjölnir before equipping or dropping it.");
            key = "msg_mjolnir_not_yours";
            localization.AddTranslation(ref key, "This Mjölnir is not yours to wield.");
            key = "msg_mjolnir_borrowed";
            localization.AddTranslation(ref key, "You lift another's Mjölnir. It is yours until its owner calls it back.");
            key = "msg_mjolnir_reclaimed";
            localization.AddTranslation(ref key, "Mjölnir tears itself from your grip and answers its owner.");
            key = "msg_mjolnir_calling_home";
            localization.AddTranslation(ref key, "You call for Mjölnir.");
            key = "msg_mjolnir_unworthy";
            localization.AddTranslation(ref key, "Mjölnir refuses to move. This character is not worthy.");
            key = "msg_mjolnir_busy";
            localization.AddTranslation(ref key, "You cannot command Mjölnir during that action.");
            key = "msg_mjolnir_cooldown";
            localization.AddTranslation(ref key, "Mjölnir's lightning is still recharging.");
            key = "msg_mjolnir_sentry_busy";
            localization.AddTranslation(ref key, "Mjölnir cannot stand sentry while a power is using it.");
            key = "msg_mjolnir_sentry_too_far";
            localization.AddTranslation(ref key, "Mjölnir is too far away to stand sentry. Bring it within reach first.");
            key = "msg_mjolnir_sentry_required";
            localization.AddTranslation(ref key, "Mjölnir must be hovering in sentry mode.");
            key = "msg_mjolnir_sentry_eitr_lacks";
            localization.AddTranslation(ref key, "Mjölnir lacks the Eitr to divide.");
            key = "msg_mjolnir_eitr";
            localization.AddTranslation(ref key, "Not enough Eitr to command Mjölnir.");
            key = "msg_mjolnir_invalid_ground";
            localization.AddTranslation(ref key, "The lightning cannot find open ground there.");
            key = "msg_mjolnir_need_ground";
            localization.AddTranslation(ref key, "Mjölnir needs solid ground beneath you for that.");
            key = "msg_mjolnir_missing";
            localization.AddTranslation(ref key, "No Mjölnir is carried or close enough to summon.");
            key = "msg_mjolnir_recovered";
            localization.AddTranslation(ref key, "Mjölnir recovered safely after an ability error.");
            key = "msg_mjolnir_charging_throw";
            localization.AddTranslation(ref key, "Charging throw...");
            key = "msg_mjolnir_full_charge";
            localization.AddTranslation(ref key, "Mjölnir is ready.");
            key = "msg_mjolnir_throwing";
            localization.AddTranslation(ref key, "Throwing Mjölnir.");
            key = "msg_mjolnir_thrown";
            localization.AddTranslation(ref key, "Mjölnir has been thrown.");
            key = "msg_mjolnir_recalling";
            localization.AddTranslation(ref key, "Mjölnir returns to your hand.");
            key = "msg_mjolnir_long_recall";
            localization.AddTranslation(ref key, "Mjölnir is returning at great speed.");
            key = "msg_mjolnir_arrival";
            localization.AddTranslation(ref key, "Mjölnir is coming.");
            key = "msg_mjolnir_summoning";
            localization.AddTranslation(ref key, "Summoning Mjölnir...");
            key = "msg_mjolnir_summoning_lightning";
            localization.AddTranslation(ref key, "Calling the lightning...");
            key = "msg_mjolnir_incoming";
            localization.AddTranslation(ref key, "The hammer approaches.");
            key = "msg_mjolnir_caught";
            localization.AddTranslation(ref key, "Mjölnir has returned.");
            key = "msg_mjolnir_embedded";
            localization.AddTranslation(ref key, "Mjölnir is embedded.");
            key = "msg_mjolnir_target_hit";
            localization.AddTranslation(ref key, "The hammer struck its target.");
            key = "msg_mjolnir_structure_hit";
            localization.AddTranslation(ref key, "The structure buckled under the impact.");
            key = "msg_mjolnir_structure_destroyed";
            localization.AddTranslation(ref key, "The structure shattered.");
            key = "msg_mjolnir_recall_failed";
            localization.AddTranslation(ref key, "Mjölnir cannot answer.");
            key = "msg_mjolnir_summon_failed";
            localization.AddTranslation(ref key, "The summon failed.");
            key = "msg_mjolnir_flight_started";
            localization.AddTranslation(ref key, "Mjölnir pulls you skyward.");
            key = "msg_mjolnir_ground_slam_ready";
            localization.AddTranslation(ref key, "Ground slam released.");
            key = "msg_mjolnir_obeys";
            localization.AddTranslation(ref key, "Mjolnir obeys.");
            key = "msg_mjolnir_target_unreachable";
            localization.AddTranslation(ref key, "Mjolnir cannot reach that target.");
            key = "msg_mjolnir_recovering";
            localization.AddTranslation(ref key, "Mjolnir is recovering.");
            key = "hud_mjolnir_tier_quick";
            localization.AddTranslation(ref key, "Quick");
            key = "hud_mjolnir_tier_charged";
            localization.AddTranslation(ref key, "Charged");
            key = "hud_mjolnir_tier_full";
            localization.AddTranslation(ref key, "Full Power");
            key = "hud_mjolnir_tier_overcharged";
            localization.AddTranslation(ref key, "Overcharged");
            key = "hud_mjolnir_state";
            localization.AddTranslation(ref key, "State");
            key = "hud_mjolnir_recall";
            localization.AddTranslation(ref key, "Recall");
            key = "hud_mjolnir_recall_normal";
            localization.AddTranslation(ref key, "Normal");
            key = "hud_mjolnir_recall_accelerated";
            localization.AddTranslation(ref key, "Accelerated");
            key = "hud_mjolnir_recall_summon";
            localization.AddTranslation(ref key, "Summon");
            key = "hud_mjolnir_state_outbound";
            localization.AddTranslation(ref key, "Outbound");
            key = "se_jalledex_mjolnir_godofthunder";
            localization.AddTranslation(ref key, "God of Thunder");
            key = "se_jalledex_mjolnir_storm";
            localization.AddTranslation(ref key, "Storm Empowered");
            key = "se_jalledex_mjolnir_summoned_storm";
            localization.AddTranslation(ref key, "Summoned Storm");
            key = "se_jalledex_mjolnir_empowered_tooltip";
            localization.AddTranslation(ref key, "Mjolnir draws on the storm.\n" +
                "Damage doubled, stamina and cooldowns halved, damage taken halved.");
            key = "hud_mjolnir_state_embedded";
            localization.AddTranslation(ref key, "Embedded");
            key = "hud_mjolnir_state_returning";
            localization.AddTranslation(ref key, "Returning");
            key = "hud_mjolnir_state_recovered";
            localization.AddTranslation(ref key, "Recovered");
            // The HUD strings are added before the language files, and both run inside
            // registration, so an exception here aborts Register.
            RegisterAbilityHudLocalization(localization);
            RegisterLanguageFiles(localization);
        }

        /// <summary>
        /// Adds the menu and status strings through the two-argument overload, then loads one
        /// embedded JSON translation file for each listed language.
        /// </summary>
        private static void RegisterLanguageFiles(CustomLocalization localization)
        {
            localization.AddTranslation("menu_mjolnir_modifier", "Ability Modifier");
            localization.AddTranslation("menu_mjolnir_close", "Close");
            localization.AddTranslation("menu_mjolnir_worthiness", "WORTHINESS");
            localization.AddTranslation("menu_mjolnir_bypass_hint",
                "Unlocks every power while your deeds keep changing worthiness.");
            localization.AddTranslation("menu_mjolnir_manual_worthiness", "Manual Worthiness");
            localization.AddTranslation("menu_mjolnir_apply", "Apply");
            localization.AddTranslation("menu_mjolnir_valid_range", "Valid range: 0 - 100");
            localization.AddTranslation("menu_mjolnir_reset_base", "Reset to Base");
            localization.AddTranslation("menu_mjolnir_gameplay", "GAMEPLAY");
            localization.AddTranslation("menu_mjolnir_base_damage", "Base Damage");
            localization.AddTranslation("menu_mjolnir_set", "Set");
            localization.AddTranslation("menu_mjolnir_presentation", "PRESENTATION");
            localization.AddTranslation("menu_mjolnir_saved_immediately", "Presentation changes are saved immediately.");
            localization.AddTranslation("menu_mjolnir_key_bindings", "KEY BINDINGS");
            localization.AddTranslation("menu_mjolnir_reset", "Reset");
            localization.AddTranslation("menu_mjolnir_bypass", "Bypass Worthiness Requirements");
            localization.AddTranslation("menu_mjolnir_no_stamina", "No Stamina Cost");
            localization.AddTranslation("menu_mjolnir_one_shot", "One-Shot Kill");
            localization.AddTranslation("menu_mjolnir_aux_hud", "Auxiliary HUD");
            localization.AddTranslation("menu_mjolnir_model", "Model");
            localization.AddTranslation("menu_mjolnir_holster", "Holster");
            localization.AddTranslation("menu_mjolnir_bolts", "Bolts");
            localization.AddTranslation("menu_mjolnir_distortion", "Distortion");
            localization.AddTranslation("menu_mjolnir_lighting", "Lighting System");
            localization.AddTranslation("menu_mjolnir_map_icon", "Map Icon");
            localization.AddTranslation("menu_mjolnir_press_key", "Press a key...");
            localization.AddTranslation("menu_mjolnir_on", "On");
            localization.AddTranslation("menu_mjolnir_off", "Off");
            localization.AddTranslation("menu_mjolnir_current", "Current");
            localization.AddTranslation("menu_mjolnir_bypass_living_off",
                "Worthiness requirements restored. Your current ledger now controls access.");
            localization.AddTranslation("menu_mjolnir_bypass_saved_off",
                "Worthiness requirements restored using the saved value.");
            localization.AddTranslation("menu_mjolnir_bypass_living_on",
                "Worthiness requirements bypassed: every power is unlocked and deeds still change your score.");
            localization.AddTranslation("menu_mjolnir_bypass_saved_on",
                "Worthiness requirements bypassed. Every power is unlocked.");
            localization.AddTranslation("menu_mjolnir_stamina_off_status", "Mjolnir attacks and abilities no longer consume stamina.");
            localization.AddTranslation("menu_mjolnir_stamina_on_status", "Mjolnir stamina costs restored.");
            localization.AddTranslation("menu_mjolnir_one_shot_on_status", "Mjolnir now defeats hostile creatures in one hit.");
            localization.AddTranslation("menu_mjolnir_one_shot_off_status", "Mjolnir one-shot damage disabled.");
            localization.AddTranslation("menu_mjolnir_hud_shown", "Mjolnir auxiliary HUD shown.");
            localization.AddTranslation("menu_mjolnir_hud_hidden", "Mjolnir auxiliary HUD hidden.");
            localization.AddTranslation("menu_mjolnir_model_status", "Mjolnir now uses the {0} model.");
            localization.AddTranslation("menu_mjolnir_model_ornate", "Ornate");
            localization.AddTranslation("menu_mjolnir_model_legacy", "Legacy");
            localization.AddTranslation("menu_mjolnir_model_default", "Default");
            localization.AddTranslation("menu_mjolnir_holster_waist_status", "Alternative waist holster selected.");
            localization.AddTranslation("menu_mjolnir_holster_back_status", "Normal back holster selected.");
            localization.AddTranslation("menu_mjolnir_holster_waist", "Waist");
            localization.AddTranslation("menu_mjolnir_holster_normal", "Normal");
            localization.AddTranslation("menu_mjolnir_map_shown", "Mjolnir map icon shown while the hammer is away.");
            localization.AddTranslation("menu_mjolnir_map_hidden", "Mjolnir map icon hidden.");
            localization.AddTranslation("menu_mjolnir_invalid_worthiness", "Enter a valid worthiness value from 0 to 100.");
            localization.AddTranslation("menu_mjolnir_worthiness_range", "Worthiness must be between 0 and 100.");
            localization.AddTranslation("menu_mjolnir_no_player", "Could not update worthiness because no local player is available.");
            localization.AddTranslation("menu_mjolnir_worthiness_set_living",
                "Worthiness set to {0}. Your deeds will keep raising or lowering it.");
            localization.AddTranslation("menu_mjolnir_worthiness_set", "Worthiness set to {0}.");
            localization.AddTranslation("menu_mjolnir_invalid_charge",
                "Enter a valid stored lightning value from 0 to {0}.");
            localization.AddTranslation("menu_mjolnir_charge_range",
                "Stored lightning must be between 0 and {0}.");
            localization.AddTranslation("menu_mjolnir_charge_set", "Stored lightning set to {0}.");
            localization.AddTranslation("menu_mjolnir_popup_unavailable",
                "The confirmation dialog is not ready. Try again shortly.");
            localization.AddTranslation("menu_mjolnir_reset_worthiness", "Reset Worthiness");
            localization.AddTranslation("menu_mjolnir_reset_living_prompt",
                "Start again? Every earned tier will be lost, and Mjolnir will grant nothing until you earn it back.");
            localization.AddTranslation("menu_mjolnir_reset_saved_prompt", "Reset worthiness to its starting value? Current progress will be lost.");
            localization.AddTranslation("menu_mjolnir_reset_living_status", "Worthiness reset to {0}. Your deeds are being judged again.");
            localization.AddTranslation("menu_mjolnir_reset_saved_status", "Worthiness reset to {0}.");
            localization.AddTranslation("menu_mjolnir_capture_prompt", "Press a key or mouse button. Escape cancels.");
            localization.AddTranslation("menu_mjolnir_binding_cancelled", "Key binding change cancelled.");
            localization.AddTranslation("menu_mjolnir_binding_taken", "{0} is already assigned to {1}.");
            localization.AddTranslation("menu_mjolnir_binding_conflict", "Binding conflict");
            localization.AddTranslation("menu_mjolnir_binding_conflict_prompt",
                "{0} is also assigned to {1}. Keep this conflict?");
            localization.AddTranslation("menu_mjolnir_binding_set", "{0} is now bound to {1}.");
            localization.AddTranslation("menu_mjolnir_binding_reset", "{0} reset to {1}.");
            localization.AddTranslation("menu_mjolnir_damage_override_status",
                "Base damage saved at {0}x. One-Shot Kill currently overrides it.");
            localization.AddTranslation("menu_mjolnir_damage_status", "Base Mjolnir damage set to {0}x.");
            localization.AddTranslation("menu_mjolnir_damage_overridden", "{0}x (overridden)");
            localization.AddTranslation(
                "menu_mjolnir_crowd_damage",
                "{0}x (x{1} for {2} hammers in this world)");
            localization.AddTranslation("menu_mjolnir_unbound", "Unbound");
            localization.AddTranslation("msg_mjolnir_clone_storm_max",
                "Mjölnir Clone Storm: {0}/{1} hammers (max charge)");
            localization.AddTranslation("msg_mjolnir_clone_storm_charge",
                "Mjölnir Clone Storm: {0}/{1} hammers");
            localization.AddTranslation("msg_mjolnir_clone_storm_overcharged",
                "Mjölnir Clone Storm: Overcharged (+25 Eitr)");
            localization.AddTranslation("menu_mjolnir_distortion_strength", "Distortion Strength");
            localization.AddTranslation("menu_mjolnir_distortion_lifetime", "Distortion Lifetime");
            localization.AddTranslation("menu_mjolnir_bolts_unified_status",
                "New strikes use one unified procedural bolt; native primary lightning is suppressed.");
            localization.AddTranslation("menu_mjolnir_bolts_layered_status",
                "New strikes use the original layered procedural and native lightning.");
            localization.AddTranslation("menu_mjolnir_bolts_unified", "Unified");
            localization.AddTranslation("menu_mjolnir_bolts_layered", "Layered");
            localization.AddTranslation("menu_mjolnir_lighting_bone_status",
                "Bone-following lighting selected. Active hammer lights are migrating now.");
            localization.AddTranslation("menu_mjolnir_lighting_legacy_status",
                "Legacy lighting restored. Active hammer lights are migrating now.");
            localization.AddTranslation("menu_mjolnir_lighting_bone", "Bone Following (Experimental)");
            localization.AddTranslation("menu_mjolnir_lighting_legacy", "Legacy");
            localization.AddTranslation("menu_mjolnir_distortion_on_status",
                "New primary bolts use localized Ashlands heat distortion.");
            localization.AddTranslation("menu_mjolnir_distortion_off_status",
                "Lightning heat distortion disabled for new bolts.");
            localization.AddTranslation("menu_mjolnir_distortion_strength_status",
                "Distortion strength saved at {0}x for new primary bolts.");
            localization.AddTranslation("menu_mjolnir_distortion_follow_status",
                "Distortion lifetime follows each new primary bolt.");
            localization.AddTranslation("menu_mjolnir_distortion_lifetime_status",
                "Distortion lifetime saved at {0}s for new primary bolts.");
            localization.AddTranslation("menu_mjolnir_follow_bolt", "Follow bolt");
            // Resource names follow the pattern ValheimMjolnir.Localization.<language>.json. A
            // missing resource throws, and the exception propagates through RegisterLocalization
            // and Register until it ends as RegistrationFailed.
            Assembly assembly = typeof(MjolnirItemRegistry).Assembly;
            string[] languages =
            {
                "French", "German", "Italian", "Spanish", "Japanese",
                "Korean", "Russian", "Chinese_Trad", "Polish"
            };
            foreach (string language in languages)
            {
                // The using blocks dispose the reader and the stream after each file, even when
                // AddJsonFile throws.
                using (Stream stream = assembly.GetManifestResourceStream(
                    "ValheimMjolnir.Localization." + language + ".json"))
                {
                    if (stream == null)
                        throw new InvalidOperationException("Missing Mjölnir localization: " + language);
                    // Each file's full text is passed to AddJsonFile under the language name taken
                    // from the list.
                    using (StreamReader reader = new StreamReader(stream))
                        localization.AddJsonFile(language, reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Adds the HUD power names, hammer states, slam stages, worthiness tiers and deed messages
        /// through the two-argument AddTranslation overload.
        /// </summary>
        private static void RegisterAbilityHudLocalization(CustomLocalization localization)
        {
            // Ability HUD — string resources for the ability-grid display.
            localization.AddTranslation("hud_mjolnir_power_throw", "Throw");
            localization.AddTranslation("hud_mjolnir_power_lightning", "Lightning");
            localization.AddTranslation("hud_mjolnir_power_flight", "Flight");
            localization.AddTranslation("hud_mjolnir_power_groundslam", "Ground Slam");
            localization.AddTranslation("hud_mjolnir_power_momentumslam", "Momentum Slam");
            localization.AddTranslation("hud_mjolnir_power_crosshaircontrol", "Hammer Control");
            localization.AddTranslation("hud_mjolnir_power_summon", "Summon");
            localization.AddTranslation("hud_mjolnir_power_thunderclap", "Thunder Clap");
            localization.AddTranslation("hud_mjolnir_power_stormline", "Storm Line");
            localization.AddTranslation("hud_mjolnir_power_cyclone", "Mjölnir Tempest");
            localization.AddTranslation("hud_mjolnir_power_chainlightning", "Chain Lightning");
            localization.AddTranslation("hud_mjolnir_power_lightningpillar", "Lightning Pillars");
            localization.AddTranslation("hud_mjolnir_power_assistedleap", "Assisted Leap");
            localization.AddTranslation("hud_mjolnir_power_flightcharge", "Flying Charge");
            localization.AddTranslation("hud_mjolnir_power_lightningstep", "Lightning Step");
            localization.AddTranslation("hud_mjolnir_power_heavenfall", "Heavenfall");
            localization.AddTranslation("hud_mjolnir_power_thunderspear", "Thunder Spear");
            localization.AddTranslation("hud_mjolnir_power_godofthunder", "God of Thunder");
            localization.AddTranslation("hud_mjolnir_power_overheadslam", "Overhead Slam");
            localization.AddTranslation("hud_mjolnir_power_summonstorm", "Summon the Storm");
            localization.AddTranslation("hud_mjolnir_power_multianglebarrage", "Multi-Angle Barrage");
            localization.AddTranslation("hud_mjolnir_power_assault", "Mjolnir Assault");
            localization.AddTranslation("hud_mjolnir_power_groundedlightningrod", "Grounded Lightning Rod");
            localization.AddTranslation("hud_mjolnir_power_godblast", "God Blast");
            localization.AddTranslation("hud_mjolnir_power_orbitinghammer", "Orbiting Hammer");
            localization.AddTranslation("hud_mjolnir_power_thundergodorbit", "Thunder God Orbit");
            localization.AddTranslation("hud_mjolnir_power_clonestorm", "Clone Storm");
            localization.AddTranslation("hud_mjolnir_hammer_stored", "Mjölnir stowed");
            localization.AddTranslation("hud_mjolnir_hammer_held", "Mjölnir in hand");
            localization.AddTranslation("hud_mjolnir_hammer_charging", "Winding up");
            localization.AddTranslation("hud_mjolnir_hammer_outbound", "Mjölnir in flight");
            localization.AddTranslation("hud_mjolnir_hammer_embedded", "Mjölnir embedded");
            localization.AddTranslation("hud_mjolnir_hammer_embedded_enemy", "Mjölnir pinned in enemy");
            localization.AddTranslation("hud_mjolnir_hammer_dropped", "Mjölnir on the ground");
            localization.AddTranslation("hud_mjolnir_hammer_returning", "Mjölnir returning");
            localization.AddTranslation("hud_mjolnir_hammer_controlled", "Mjölnir commanded");
            localization.AddTranslation("hud_mjolnir_hammer_levitating", "Mjölnir hovering");
            localization.AddTranslation("hud_mjolnir_hammer_planted", "Mjölnir planted");
            localization.AddTranslation("hud_mjolnir_hammer_unavailable", "Mjölnir unreachable");
            localization.AddTranslation("hud_mjolnir_stored_lightning", "Stored lightning");
            localization.AddTranslation("hud_mjolnir_slam_stage_braced", "Braced");
            localization.AddTranslation("hud_mjolnir_slam_stage_charged", "Charged");
            localization.AddTranslation("hud_mjolnir_slam_stage_thunderous", "Thunderous");
            localization.AddTranslation("hud_mjolnir_slam_stage_none", "Not yet braced");
            localization.AddTranslation("hud_mjolnir_tier_dormant", "Dormant");
            localization.AddTranslation("hud_mjolnir_tier_responds", "Mjölnir Responds");
            localization.AddTranslation("hud_mjolnir_tier_wielder", "Thunder Wielder");
            localization.AddTranslation("hud_mjolnir_tier_stormbearer", "Storm Bearer");
            localization.AddTranslation("hud_mjolnir_tier_approved", "Thor Approved");
            localization.AddTranslation("msg_mjolnir_tier_reached", "Mjölnir accepts you further.");
            localization.AddTranslation("msg_mjolnir_power_unlocked", "Power unlocked:");
            localization.AddTranslation("msg_mjolnir_tier_lost", "Mjölnir withdraws from you.");
            localization.AddTranslation("msg_mjolnir_flight_refused", "Mjölnir no longer carries you.");
            localization.AddTranslation("msg_mjolnir_deed_spared", "You let a beaten foe go.");
            localization.AddTranslation("msg_mjolnir_deed_struckfleeing", "You struck down a fleeing foe.");
            localization.AddTranslation("msg_mjolnir_deed_stronger", "You felled something greater than yourself.");
            localization.AddTranslation("msg_mjolnir_deed_helpless", "You struck the defenceless.");
            localization.AddTranslation("msg_mjolnir_deed_puncheddown", "You killed something beneath you.");
            localization.AddTranslation("msg_mjolnir_deed_heldtheline", "You held the line to the last.");
            localization.AddTranslation("msg_mjolnir_deed_shielded", "You stood between the weak and the wolf.");
            localization.AddTranslation("msg_mjolnir_deed_hubris", "You fell from your own hubris.");
            localization.AddTranslation("msg_mjolnir_deed_diedfighting", "You fell in battle.");
            localization.AddTranslation("msg_mjolnir_deed_guardian", "You laid one of the forsaken low.");
        }

        /// <summary>
        /// Returns null when the selection has no model definition. Otherwise it loads the
        /// definition's icon resource under a texture name built from its display name, such as
        /// "Jalledex_Mjolnir_" + DisplayName + "_Icon".
        /// </summary>
        private Sprite TryLoadModelIcon(MjolnirModelSelection selection, bool fallBackToPackageIcon)
        {
            if (!Presentation.MjolnirModelDefinitions.TryGet(
                    selection,
                    out Presentation.MjolnirModelDefinition definition))
                return null;

            return TryLoadEmbeddedIcon(
                definition.IconResource,
                "Jalledex_Mjolnir_" + definition.DisplayName + "_Icon",
                fallBackToPackageIcon);
        }

        /// <summary>
        /// Turns an embedded PNG resource into a sprite. It returns null when there is no graphics
        /// device, when neither the resource nor the allowed fallback exists, or when loading
        /// throws. Callers rely on that null to pick another icon.
        /// </summary>
        private Sprite TryLoadEmbeddedIcon(
            string resourceName,
            string textureName,
            bool fallBackToPackageIcon)
        {
            // With no graphics device, Unity cannot build a usable texture, so icon loading is
            // skipped entirely.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                return null;

            try
            {
                // The generic package icon is tried only when the named resource is absent and the
                // caller allowed the fallback.
                Assembly assembly = typeof(MjolnirItemRegistry).Assembly;
                using Stream stream = assembly.GetManifestResourceStream(resourceName)
                    ?? (fallBackToPackageIcon
                        ? assembly.GetManifestResourceStream("ValheimMjolnir.Assets.icon.png")
                        : null);
                if (stream == null)
                {
                    logger.LogWarning("Embedded icon " + resourceName
                        + " is unavailable; using another model's icon.");
                    return null;
                }
                using MemoryStream memoryStream = new MemoryStream();
                // The stream is copied into memory because AssetUtils.LoadImage takes a byte
                // array.
                stream.CopyTo(memoryStream);
                Texture2D icon = AssetUtils.LoadImage(memoryStream.ToArray());
                // Naming the texture after the model makes it identifiable among loaded textures.
                icon.name = textureName;
                // The sprite covers the whole texture, is pivoted at its centre and uses 100
                // pixels per unit.
                return Sprite.Create(
                    icon,
                    new Rect(0.0f, 0.0f, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f),
                    100.0f);
            }
            catch (Exception exception)
            {
                // Only the exception message is logged, and null is returned so SelectedIcon falls
                // through to another model's icon.
                logger.LogWarning("Could not load embedded icon " + resourceName
                    + "; using another model's icon: " + exception.Message);
                return null;
            }
        }
    }
}
