/*
 * Keeps a per-world resting site for a placed hammer, stored as an offset (site.X, site.Z) from
 * the start temple's map location, and talks to the player about it. RevealSite resolves the site,
 * builds a text report with the distance and a compass bearing, and replaces nearby pins with one
 * saved map pin. TryPlace carves a crater at the ground point, re-reads the ground, and drops an
 * undiscovered hammer item there. It then sets global keys that remember the placement, and when
 * the ground is unusable it advances through HammerSiteLocator candidates instead. The Notify
 * methods forward raven cues, and Reset forgets the world state and releases the static Current.
 */
using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using Jotunn.Managers;
using ValheimMjolnir.Presentation;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// The fixed resting place of the world-placed hammer: an offset from the
/// start temple, resolved wherever this world's temple happens to have been put.
/// </summary>
internal sealed class MjolnirRestingSite
{
    /// <summary>
    /// Global key set on placement. A world with only the host checks it alone; shared worlds
    /// append the player id (see PlacementKey).
    /// </summary>
    private const string PlacedKey = "jalledex_mjolnir_site_placed";
    /// <summary>
    /// Read by TryPlace alongside PlacedKey: if either key is set, no new crater is dug.
    /// </summary>
    private const string LegacyGrantKey = "jalledex_mjolnir_spawned_start";
    private const float PlacementRange = 160f;
    private const float SightingRange = 24f;
    private const float PinReplaceRadius = 5f;

    /// <summary>
    /// The hammer sits at 45% of this radius (2.025 units from the centre), SeatHeight above the
    /// re-read ground.
    /// </summary>
    private const float CraterRadius = 4.5f;
    private const float CraterDepth = 0.7f;
    private const float SeatHeight = 0.25f;

    private readonly MjolnirConfig config;
    private readonly ManualLogSource logger;
    private readonly MjolnirRavenNarrator raven;
    private float nextCheckTime;
    private long knownWorldUid;
    private bool placedThisWorld;
    /// <summary>
    /// The current candidate offset. Its Attempt field is where TryNextCandidate advances from.
    /// </summary>
    private HammerSite site;
    private bool siteKnown;
    /// <summary>
    /// The start point the site was computed from.
    /// </summary>
    private Vector3 startPoint;
    private bool startPointKnown;

    /// <summary>
    /// The most recently constructed instance; Reset clears it only while it still points here.
    /// </summary>
    internal static MjolnirRestingSite? Current { get; private set; }

    internal MjolnirRestingSite(MjolnirConfig config, ManualLogSource logger, MjolnirRavenNarrator raven)
    {
        this.config = config;
        this.logger = logger;
        this.raven = raven;
        MjolnirRestingSite.Current = this;
    }

    /// <summary>
    /// Hands back the stored site even when it is unknown, so callers must check the returned flag.
    /// </summary>
    internal bool TryGetSite(out HammerSite resolved)
    {
        resolved = this.site;
        return this.siteKnown;
    }

    /// <summary>
    /// Reports the resting place and how far it is from the temple, and adds
    /// a map pin that stays until its owner removes it, exactly as a pin placed
    /// by hand would.
    /// </summary>
    internal string RevealSite()
    {
        if (!this.TryResolveSite(out Vector3 point, out bool placed, out string failure)) {
            return failure;
        }

        string report = this.Describe(point, placed);

        // The Unity bool check covers a destroyed minimap behind a live reference.
        Minimap map = Minimap.instance!;
        if (map == null || !map) {
            return report + "\n  The map is not available, so no pin was placed.";
        }

        try {
            // Replace, never stack: repeated reveals would otherwise leave
            // identical pins on the same spot.
            map.RemovePin(point, PinReplaceRadius);

            // Falls back to a plain name when localisation is not loaded.
            string name = Localization.instance != null
                ? Localization.instance.Localize("$item_jalledex_mjolnir")
                : "Mjolnir";
            Minimap.PinData pin = map.AddPin(
                point,
                Minimap.PinType.Icon4,
                name,
                save: true,
                isChecked: false);
            // The custom icon overrides the Icon4 default when it is available. The on-screen
            // element, if it already exists, gets the same sprite.
            Sprite icon = MjolnirEffects.MapIcon;
            if (icon != null) {
                pin.m_icon = icon;
                if (pin.m_iconElement != null) {
                    pin.m_iconElement.sprite = icon;
                }
            }

            return report + "\n  Marked on your map. Remove the pin as you would any other.";
        }
        catch (Exception ex) {
            this.logger.LogWarning($"Mjolnir could not pin the resting site: {ex}");
            return report + "\n  The pin could not be placed; the coordinates above still stand.";
        }
    }

    /// <summary>
    /// The point the reveal is cast over, and whether a hammer has been placed
    /// there.
    /// </summary>
    private bool TryResolveSite(out Vector3 point, out bool placed, out string failure)
    {
        point = Vector3.zero;
        placed = false;
        if (!this.config.WorldPlacedHammer.Value) {
            failure = "Mjolnir's world placement is off (Item.WorldPlacedHammer); there is no resting site.";
            return false;
        }

        ZoneSystem zones = ZoneSystem.instance!;
        ZNet network = ZNet.instance!;
        if (zones == null || network == null) {
            failure = "Mjolnir resting site: no world is loaded.";
            return false;
        }

        long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
        if (worldUid == 0L) {
            failure = "Mjolnir resting site: the world UID is not resolved yet.";
            return false;
        }

        this.EnterWorld(worldUid);
        // A failure leaves startPointKnown false, so the next call tries again.
        if (!this.startPointKnown) {
            if (!MjolnirRestingSite.TryResolveStartPoint(out this.startPoint)) {
                failure = "Mjolnir resting site: the world's start location has not generated yet; try again shortly.";
                return false;
            }

            this.startPointKnown = true;
        }

        point = this.SiteWorldPoint();
        Player player = Player.m_localPlayer!;
        placed = this.placedThisWorld
            || (player != null && player && zones.GetGlobalKey(MjolnirRestingSite.PlacementKey(network, player)));
        // In a host-only world the per-player key equals PlacedKey; the legacy key counts there too.
        if (!placed && !MjolnirRestingSite.IsSharedWorld(network)) {
            placed = zones.GetGlobalKey(MjolnirRestingSite.PlacedKey) || zones.GetGlobalKey(MjolnirRestingSite.LegacyGrantKey);
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// A new world discards everything cached, including any candidate TryNextCandidate advanced
    /// to, and restarts from the primary site.
    /// </summary>
    private void EnterWorld(long worldUid)
    {
        if (worldUid == this.knownWorldUid) {
            return;
        }

        this.knownWorldUid = worldUid;
        this.site = HammerSiteLocator.Primary(worldUid);
        this.siteKnown = true;
        this.placedThisWorld = false;
        this.startPointKnown = false;
        this.startPoint = Vector3.zero;
    }

    private static bool IsSharedWorld(ZNet network)
    {
        // The world is shared when this instance is a client, or a server with at least one
        // connected peer. Only a server with no peers counts as host-only.
        return !network.IsServer() || network.GetPeers().Count > 0;
    }

    /// <summary>
    /// A world with nobody but the host keeps the one global key; shared
    /// worlds keep one key per player.
    /// </summary>
    private static string PlacementKey(ZNet network, Player player)
    {
        if (!MjolnirRestingSite.IsSharedWorld(network)) {
            return MjolnirRestingSite.PlacedKey;
        }

        // For example, player id 42 gives PlacedKey followed by _42. The invariant culture keeps
        // the digits the same in every locale.
        return MjolnirRestingSite.PlacedKey + "_"
            + player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool AlreadyCarriesHammer(Player player)
    {
        // A null inventory counts as not carrying a hammer.
        Inventory? inventory = player!.GetInventory();
        if (inventory == null) {
            return false;
        }

        // Another player's hammer does not count as this player's own.
        string owner = MjolnirItemIdentity.PlayerIdentity(player);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
            if (!MjolnirItemIdentity.IsMjolnir(item)) {
                continue;
            }

            string? held = MjolnirItemIdentity.GetHammerOwner(item);
            // An unowned hammer (null owner) counts as this player's own. Only hammers owned by a
            // different identity, compared ordinally, are passed over.
            if (held == null || string.Equals(held, owner, StringComparison.Ordinal)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Where on the ring around the crater this player's hammer sits, spread
    /// by player id.
    /// </summary>
    private static Vector3 SeatOffset(Player player)
    {
        // The id is truncated to 32 bits and multiplied by a fixed constant with wraparound. The
        // remainder mod 3600, scaled by 0.1, gives an angle in tenth-degree steps from 0 to
        // 359.9°. For example, a remainder of 900 gives 90°.
        float angle = (float)(unchecked((uint)player.GetPlayerID() * 2654435761u) % 3600u) * 0.1f * Mathf.Deg2Rad;
        // Radius 4.5 × 0.45 = 2.025 on the horizontal plane. At 90° the cosine is 0 and the sine
        // is 1, so the seat lands at (0, 0, 2.025).
        return new Vector3(Mathf.Cos(angle) * (CraterRadius * 0.45f), 0f, Mathf.Sin(angle) * (CraterRadius * 0.45f));
    }

    private string Describe(Vector3 point, bool placed)
    {
        ZNet network = ZNet.instance!;
        bool shareable = network != null && MjolnirRestingSite.IsSharedWorld(network);
        // The status text depends first on placed, then on whether the world is shared.
        string status = placed
            ? "placed"
            : shareable
                ? $"not placed yet — come within {PlacementRange:0} m of it and your hammer is spawned"
                : "not placed yet — the host must come within " + $"{PlacementRange:0} m of it for the hammer to be spawned";

        Player player = Player.m_localPlayer!;
        if (player == null || !player) {
            // Without a local player the report leaves out the player's distance and bearing.
            return $"Mjolnir rests at ({point.x:0}, {point.z:0}), " + $"{this.site.DistanceFromStart:0} m from the start temple; {status}.";
        }

        Vector3 position = player!.transform.position;
        float distance = MjolnirRestingSite.PlanarDistance(position, point);
        return $"Mjolnir rests at ({point.x:0}, {point.z:0}), " + $"{this.site.DistanceFromStart:0} m from the start temple; {status}.\n"
            + $"  You are {distance:0} m away, bearing {Bearing(position, point)}. " + $"Hugin remarks on it within {SightingRange:0} m.";
    }

    private static string Bearing(Vector3 from, Vector3 to)
    {
        float east = to.x - from.x;
        float north = to.z - from.z;
        // Within 1 unit horizontally the bearing is reported as here, instead of an angle that
        // would mean nothing.
        if (east * east + north * north < 1f) {
            return "here";
        }

        // Valheim's world X is east-positive, Z north-positive.
        float heading = Mathf.Repeat(Mathf.Atan2(east, north) * Mathf.Rad2Deg, 360f);
        string[] names = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        return names[Mathf.RoundToInt(heading / 45f) % 8];
    }

    /// <summary>
    /// Called every frame with the local player; checks at 2 Hz, and places the hammer once the
    /// player comes within PlacementRange of an unplaced site.
    /// </summary>
    internal void Tick(Player player)
    {
        if (!this.config.WorldPlacedHammer.Value || player == null || !player) {
            return;
        }

        // The next check time is set before the later early returns, so failures retry every 0.5 s.
        if (Time.time < this.nextCheckTime) {
            return;
        }

        this.nextCheckTime = Time.time + 0.5f;
        ZoneSystem zones = ZoneSystem.instance!;
        ZNet network = ZNet.instance!;
        if (zones == null || network == null) {
            return;
        }

        long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
        if (worldUid == 0L) {
            return;
        }

        this.EnterWorld(worldUid);
        if (!this.startPointKnown) {
            // The world has not generated its locations yet; wait, do not guess.
            if (!MjolnirRestingSite.TryResolveStartPoint(out this.startPoint)) {
                return;
            }

            this.startPointKnown = true;
            this.logger.LogInfo($"Mjolnir rests in this world at {this.site}; start point " +
                $"({this.startPoint.x:0.0}, {this.startPoint.z:0.0}), resting site " +
                $"({this.SiteWorldPoint().x:0.0}, {this.SiteWorldPoint().z:0.0}).");
        }

        bool shared = MjolnirRestingSite.IsSharedWorld(network);
        string placementKey = MjolnirRestingSite.PlacementKey(network, player);
        bool placed = this.placedThisWorld || zones.GetGlobalKey(placementKey);
        if (!placed && !shared) {
            placed = zones.GetGlobalKey(MjolnirRestingSite.LegacyGrantKey);
        }

        // A player already carrying a hammer in a shared world is marked as placed, so no second
        // copy is added for them.
        if (!placed && shared && MjolnirRestingSite.AlreadyCarriesHammer(player)) {
            zones.SetGlobalKey(placementKey);
            this.placedThisWorld = true;
            placed = true;
        }

        float distance = MjolnirRestingSite.PlanarDistance(player.transform.position, this.SiteWorldPoint());
        if (!placed) {
            // In a shared world each player gets their own copy, seated apart from the others.
            if ((shared || network.IsServer()) && distance <= MjolnirRestingSite.PlacementRange) {
                this.TryPlace(zones, placementKey, shared ? MjolnirRestingSite.SeatOffset(player) : Vector3.zero);
            }

            return;
        }

        this.placedThisWorld = true;
        if (distance <= MjolnirRestingSite.SightingRange) {
            this.raven.Cue(MjolnirRavenCue.SightedHammer);
        }
    }

    /// <summary>
    /// The raven's line for being turned away from the hammer as not yet worthy.
    /// </summary>
    internal bool NotifyRefused()
    {
        return this.raven.Cue(MjolnirRavenCue.RefusedByHammer);
    }

    internal bool NotifyLifted()
    {
        return this.raven.Cue(MjolnirRavenCue.LiftedHammer);
    }

    /// <summary>
    /// Resets the world-placed hammer and spawns a fresh one; refused without
    /// a loaded world and local character, or while world placement is off.
    /// </summary>
    internal bool TryResetAndRespawn(Func<int> resetHammer, out string message)
    {
        Player player = Player.m_localPlayer!;
        ZoneSystem zones = ZoneSystem.instance!;
        ZNet network = ZNet.instance!;
        if (player == null || !player || zones == null || network == null) {
            message = "Mjolnir reset requires a loaded world and local character.";
            return false;
        }

        if (!this.config.WorldPlacedHammer.Value) {
            message = "Mjolnir reset requires Item.WorldPlacedHammer to be enabled.";
            return false;
        }

        if (!network.IsServer()) {
            message = "Mjolnir reset must be run by the world host.";
            return false;
        }

        long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
        if (worldUid == 0L) {
            message = "Mjolnir reset could not resolve the current world.";
            return false;
        }

        this.EnterWorld(worldUid);
        if (!this.startPointKnown) {
            if (!MjolnirRestingSite.TryResolveStartPoint(out this.startPoint)) {
                message = "Mjolnir reset is waiting for the world's start location to load.";
                return false;
            }

            this.startPointKnown = true;
        }

        GameObject? prefab = PrefabManager.Instance.GetPrefab("FIT_Mjolnir");
        ItemDrop? prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (prefabDrop == null) {
            message = "Mjolnir reset could not resolve the registered hammer prefab.";
            return false;
        }

        // Everything that can fail runs before resetHammer, so a failed reset leaves the old
        // hammer alone. Without usable ground the original site is restored.
        HammerSite originalSite = this.site;
        Vector3 ground;
        while (!this.TryResolveGround(out ground)) {
            if (!this.TryNextCandidate()) {
                this.site = originalSite;
                message = "Mjolnir reset could not find solid ground for the resting site.";
                return false;
            }
        }

        int removed;
        try {
            // resetHammer returns how many inventory copies it removed.
            removed = resetHammer();
        }
        catch (Exception ex) {
            this.logger.LogError($"Mjolnir reset failed before world placement: {ex}");
            message = "Mjolnir reset failed while clearing the previous hammer; see the log.";
            return false;
        }

        try {
            Vector3 spawnPoint = ground + Vector3.up * MjolnirRestingSite.SeatHeight;
            SpawnUndiscovered(prefabDrop, spawnPoint);
            zones.SetGlobalKey(MjolnirRestingSite.PlacementKey(network, player));
            this.placedThisWorld = true;
            this.logger.LogWarning($"Reset Mjolnir at ({spawnPoint.x:0.0}, {spawnPoint.y:0.0}, {spawnPoint.z:0.0}); " +
                $"removed {removed} local inventory token(s).");
            message = $"Mjolnir reset at ({spawnPoint.x:0.0}, {spawnPoint.z:0.0}); " +
                $"removed {removed} inventory cop{(removed == 1 ? "y" : "ies")}.";
            return true;
        }
        catch (Exception ex) {
            this.logger.LogError($"Mjolnir reset could not spawn the replacement hammer: {ex}");
            message = "The old hammer was cleared, but the replacement could not spawn; see the log.";
            return false;
        }
    }

    /// <summary>
    /// Forgets this world's site so the next world starts clean.
    /// </summary>
    internal void Reset()
    {
        // Clears the per-world state so the next world resolves its site and start point afresh.
        // The config and the raven are kept.
        this.knownWorldUid = 0;
        this.placedThisWorld = false;
        this.siteKnown = false;
        this.startPointKnown = false;
        this.startPoint = Vector3.zero;
        if (ReferenceEquals(MjolnirRestingSite.Current, this)) {
            MjolnirRestingSite.Current = null;
        }
    }

    internal bool NotifyFirstFlight() => this.raven.Cue(MjolnirRavenCue.FirstFlight);

    internal bool NotifyFirstStorm() => this.raven.Cue(MjolnirRavenCue.FirstStorm);

    internal bool NotifyFullyWorthy() => this.raven.Cue(MjolnirRavenCue.FullyWorthy);

    internal bool NotifyFirstThrow() => this.raven.Cue(MjolnirRavenCue.FirstThrow);

    internal bool NotifyFirstLeap() => this.raven.Cue(MjolnirRavenCue.FirstLeap);

    internal bool NotifyFirstSummon() => this.raven.Cue(MjolnirRavenCue.FirstSummon);

    internal bool NotifyGodOfThunder() => this.raven.Cue(MjolnirRavenCue.GodOfThunder);

    /// <summary>Speaks any cue directly.</summary>
    internal bool Notify(MjolnirRavenCue cue) => this.raven.Cue(cue);


    internal bool NotifyWorthinessLost() => this.raven.Cue(MjolnirRavenCue.WorthinessLost);

    /// <summary>
    /// One placement attempt at the current candidate: dig the crater, then
    /// drop the hammer on the re-read ground. Without ground in a loaded zone, moves on to the
    /// next candidate.
    /// </summary>
    private void TryPlace(ZoneSystem zones, string placementKey, Vector3 seat)
    {
        // Nothing happens if the hammer prefab is not registered with Jotunn's PrefabManager.
        GameObject? prefab = PrefabManager.Instance.GetPrefab("FIT_Mjolnir");
        ItemDrop? prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (prefabDrop == null) {
            return;
        }

        // Ground that cannot be read, or that lies at or below the waterline, advances to the next
        // candidate without placing anything this call, once the site's zone has loaded.
        if (!this.TryResolveGround(out Vector3 ground)) {
            if (zones.IsZoneLoaded(this.SiteWorldPoint())) {
                this.TryNextCandidate();
            }

            return;
        }

        // The crater comes first, so the hammer is not left inside terrain.
        bool graced = zones.GetGlobalKey(MjolnirRestingSite.PlacedKey) || zones.GetGlobalKey(MjolnirRestingSite.LegacyGrantKey);
        bool craterCarved = false;
        if (!graced) {
            // The crater profile comes from SlamCraterPolicy with radius 4.5 and depth 0.7.
            // TryCreate may refuse, for example inside a ward, which leaves craterCarved false.
            craterCarved = MjolnirTerrainCrater.TryCreate(
                ground,
                SlamCraterPolicy.Build(MjolnirRestingSite.CraterRadius, MjolnirRestingSite.CraterDepth, 1f));
        }

        // The seat sits on the surface as re-read after the crater.
        Vector3 rest;
        // If the re-read fails, the pre-crater ground height is kept.
        if (this.TryResolveGround(out Vector3 settled)) {
            ground = settled;
        }

        rest = ground + seat + Vector3.up * MjolnirRestingSite.SeatHeight;
        SpawnUndiscovered(prefabDrop, rest);

        // Sets both the shared key and the per-player key; in a host-only world these are the same
        // key.
        zones.SetGlobalKey(MjolnirRestingSite.PlacedKey);
        zones.SetGlobalKey(placementKey);
        this.placedThisWorld = true;
        this.logger.LogInfo(
            $"Placed Mjolnir at its resting site {this.site}, " +
            $"{this.site.DistanceFromStart:0} m from the start point" +
            (craterCarved ? ", in a crater." : graced ? ", in the crater already struck there."
                : "; the crater could not be dug there."));
    }

    /// <summary>
    /// Drops the hammer as a world item, marks it undiscovered with its beacon and saves it
    /// when this client owns the dropped object.
    /// </summary>
    private void SpawnUndiscovered(ItemDrop prefabDrop, Vector3 spawnPoint)
    {
        // Drops a single copy of the prefab's item data.
        ItemDrop dropped = ItemDrop.DropItem(prefabDrop.m_itemData!, 1, spawnPoint, Quaternion.identity);
        if (dropped == null || !dropped) {
            return;
        }

        // Marked undiscovered before saving, so the saved data carries that state. Only the owning
        // client writes the item to its networked object.
        MjolnirItemIdentity.MarkUndiscovered(dropped.m_itemData!);
        MjolnirRestingBeacon.Ensure(dropped, this.config);
        ZNetView? view = dropped.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner()) {
            ItemDrop.SaveToZDO(dropped.m_itemData!, view.GetZDO());
        }
    }

    /// <summary>
    /// Advances to the next candidate site after the current one was found
    /// unusable; warns and gives up once no candidate is left.
    /// </summary>
    private bool TryNextCandidate()
    {
        // The candidate index after the current one; HammerSiteLocator decides whether it exists.
        int attempt = this.site.Attempt + 1;
        if (!HammerSiteLocator.HasCandidate(attempt)) {
            this.logger.LogWarning(
                "No usable resting site was found for Mjolnir in this world; " +
                "it will not be placed. Set Item.WorldPlacedHammer to false to restore the previous behaviour.");
            return false;
        }

        // Each candidate is derived from the world uid and the attempt number.
        this.site = HammerSiteLocator.Candidate(this.knownWorldUid, attempt);
        return true;
    }

    /// <summary>
    /// The surface height at the site, rejected at or below the waterline.
    /// </summary>
    private bool TryResolveGround(out Vector3 groundPoint)
    {
        groundPoint = Vector3.zero;
        ZoneSystem zones = ZoneSystem.instance!;
        if (zones == null) {
            return false;
        }

        // The site point has y 0; only x and z matter for the ground query.
        Vector3 point = this.SiteWorldPoint();
        if (!zones.GetGroundHeight(point, out float height)) {
            return false;
        }

        // At the waterline a hammer would be lost.
        if (height <= 30.5f) {
            return false;
        }

        groundPoint = new Vector3(point.x, height, point.z);
        return true;
    }

    /// <summary>Planar ground distance, ignoring height.</summary>
    private static float PlanarDistance(Vector3 position, Vector3 target)
    {
        float dx = position.x - target.x;
        float dz = position.z - target.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private Vector3 SiteWorldPoint()
    {
        // The offset is added on the horizontal plane. For example, a temple at x 100, z -50 and a
        // site of (30, 40) give (130, 0, -10).
        return new Vector3(
            this.startPoint.x + this.site.X,
            0f,
            this.startPoint.z + this.site.Z);
    }

    private static bool TryResolveStartPoint(out Vector3 resolved)
    {
        resolved = Vector3.zero;
        ZoneSystem zones = ZoneSystem.instance!;
        Game game = Game.instance!;
        // Needs a loaded zone system and a named start location; the temple position is that
        // location's map icon.
        if (zones == null || game == null || string.IsNullOrEmpty(game.m_StartLocation)) {
            return false;
        }

        if (!zones.GetLocationIcon(game.m_StartLocation, out Vector3 temple)) {
            return false;
        }

        resolved = temple;
        return true;
    }
}
