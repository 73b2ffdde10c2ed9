/*
 * Finds, marks and places the hammer at a deterministic point per world, and raises Hugin's
 * remarks through the raven narrator. The point is the start location's icon position plus an
 * offset that HammerSiteLocator derives from the world UID. Tick, RevealSite (through
 * TryResolveSite) and TryResetAndRespawn each rebuild that cached state when the world UID
 * changes, and each waits until the start location is known. Placement is recorded in global keys:
 * a shared key, plus one key per player ID in a shared world, so each player gets a separately
 * seated copy. Reset clears the cache and the static Current.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Owns this world's single resting site: the deterministic point, its coordinate pin,
    /// the one-time world placement of the visible hammer, and the approaches with which
    /// Hugin notices (or omits) the place.
    /// </summary>
    internal sealed class MjolnirRestingSite
    {
        /// <summary>
        /// Set on every placement, and it is also the whole placement key outside a shared world;
        /// TryPlace reads its presence to mean a crater has already been dug here.
        /// </summary>
        private const string PlacedKey = "jalledex_mjolnir_site_placed";

        /// <summary>
        /// Read here but never set; outside a shared world it counts as placed, and in TryPlace it
        /// counts as a crater already struck.
        /// </summary>
        private const string LegacyGrantKey = "jalledex_mjolnir_spawned_start";
        /// <summary>
        /// Planar distance in metres within which Tick attempts a pending placement, and the figure
        /// quoted in Describe.
        /// </summary>
        private const float PlacementRange = 160f;
        /// <summary>
        /// Planar distance within which Tick raises the SpottedRestingSite cue once the hammer
        /// counts as placed.
        /// </summary>
        private const float SightingRange = 24f;
        /// <summary>
        /// Radius for Minimap.RemovePin, so a repeated reveal replaces the earlier pin at the site
        /// instead of stacking another one.
        /// </summary>
        private const float PinReplaceRadius = 5f;
        /// <summary>
        /// Radius and depth passed to SlamCraterPolicy.Build for the crater dug at the first
        /// placement in a world.
        /// </summary>
        private const float CraterRadius = 4.5f;
        private const float CraterDepth = 0.7f;
        /// <summary>
        /// Height above the resolved ground at which the hammer is dropped, both in TryPlace and in
        /// a reset.
        /// </summary>
        private const float SeatHeight = 0.25f;
        /// <summary>
        /// Radius of the circle on which SeatOffset spreads the per-player copies in a shared
        /// world.
        /// </summary>
        private const float SeatRing = 2.0249999f;

        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly MjolnirRavenNarrator raven;
        /// <summary>
        /// Time.time before which Tick returns early; each check pushes it 0.5 s further.
        /// </summary>
        private float nextCheckTime;
        /// <summary>
        /// World UID that the cached site and start point belong to; 0 means none, because
        /// ReadWorldUid returning 0 is treated as unresolved.
        /// </summary>
        private long knownWorldUid;
        /// <summary>
        /// Remembers a placement seen or made in this world, so later checks short-circuit the
        /// global key lookups.
        /// </summary>
        private bool placedThisWorld;
        /// <summary>
        /// Current candidate; TryNextCandidate can move it past the world's primary candidate.
        /// </summary>
        private HammerSite site;
        private bool siteKnown;
        /// <summary>
        /// Position of the start location's icon; SiteWorldPoint adds the site's X and Z offsets to
        /// it.
        /// </summary>
        private Vector3 startPoint;
        private bool startPointKnown;

        internal MjolnirRestingSite(MjolnirConfig config, ManualLogSource logger, MjolnirRavenNarrator raven)
        {
            this.config = config;
            this.logger = logger;
            this.raven = raven;
            // Each new instance replaces any earlier one as Current.
            Current = this;
        }

        /// <summary>The most recently constructed site, for menus and hot game hooks that cannot carry a reference.</summary>
        internal static MjolnirRestingSite Current { get; private set; }

        /// <summary>
        /// Returns the cached site without resolving anything. It is false until a method has read
        /// a non-zero world UID, and false again after Reset.
        /// </summary>
        internal bool TryGetSite(out HammerSite resolved)
        {
            resolved = site;
            return siteKnown;
        }

        /// <summary>Marks the resting site on the player's map as a coordinate pin and returns
        /// the Hugin-voiced line that tells it to them. The pin is the truth — it can be
        /// removed like any other pin; the line is colour.</summary>
        internal string RevealSite()
        {
            Vector3 point;
            bool placed;
            string failure;
            // On failure the out string is already the message meant for the player, so it is
            // returned unchanged.
            if (!TryResolveSite(out point, out placed, out failure))
            {
                return failure;
            }

            string description = Describe(point, placed);
            Minimap map = Minimap.instance;
            if (map == null || !map)
            {
                return description + "\n  The map is not available, so no pin was placed.";
            }

            try
            {
                // Any pin within 5 m is removed first, so pressing reveal again does not leave two
                // pins on the site.
                map.RemovePin(point, PinReplaceRadius);
                // The pin is saved and unchecked, and it is named with the localized item name, or
                // plain "Mjolnir" when Localization is not up.
                Minimap.PinData pin = map.AddPin(point, Minimap.PinType.Icon4,
                    Localization.instance != null ? Localization.instance.Localize("$item_jalledex_mjolnir") : "Mjolnir",
                    save: true, isChecked: false);
                // When no custom map icon is available, the pin keeps whatever the Icon4 type
                // gives it.
                Sprite icon = MjolnirEffects.MapIcon;
                if (icon != null)
                {
                    pin.m_icon = icon;
                    if (pin.m_iconElement != null)
                    {
                        // Created icon-less; the sprite has to be applied to the live element too.
                        pin.m_iconElement.sprite = icon;
                    }
                }

                return description + "\n  Marked on your map. Remove the pin as you would any other.";
            }
            catch (Exception error)
            {
                // Any exception from the map calls is logged. The description is still returned,
                // because the coordinates do not depend on the pin.
                logger.LogWarning($"Mjolnir could not pin the resting site: {error}");
                return description + "\n  The pin could not be placed; the coordinates above still stand.";
            }
        }

        /// <summary>
        /// Works like Tick's world-change and start-point handling but never places anything. It
        /// only reports the point and whether the hammer counts as placed for the local player.
        /// </summary>
        private bool TryResolveSite(out Vector3 point, out bool placed, out string failure)
        {
            point = Vector3.zero;
            placed = false;
            if (!config.WorldPlacedHammer.Value)
            {
                failure = "Mjolnir's world placement is off (Item.WorldPlacedHammer); there is no resting site.";
                return false;
            }

            ZoneSystem zones = ZoneSystem.instance;
            ZNet network = ZNet.instance;
            if (zones == null || network == null)
            {
                failure = "Mjolnir resting site: no world is loaded.";
                return false;
            }

            long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
            if (worldUid == 0L)
            {
                failure = "Mjolnir resting site: the world UID is not resolved yet.";
                return false;
            }

            // A new world UID invalidates every per-world value, so the primary candidate is
            // recomputed and placement must be read again.
            if (worldUid != knownWorldUid)
            {
                knownWorldUid = worldUid;
                site = HammerSiteLocator.Primary(worldUid);
                siteKnown = true;
                placedThisWorld = false;
                startPointKnown = false;
                startPoint = Vector3.zero;
            }

            if (!startPointKnown)
            {
                if (!TryResolveStartPoint(out startPoint))
                {
                    failure = "Mjolnir resting site: the world's start location has not generated yet; try again shortly.";
                    return false;
                }
                startPointKnown = true;
            }

            point = SiteWorldPoint();
            Player player = Player.m_localPlayer;
            // The per-player key needs a live local player. Without one, only the cached flag and,
            // outside a shared world, the shared keys can mark the site as placed.
            bool placedNow = placedThisWorld
                             || (player != null && player && zones.GetGlobalKey(PlacementKey(network, player)));

            // Outside a shared world the shared keys count on their own. In a shared world another
            // player's placement must not mark this player's copy as placed.
            if (!placedNow && !IsSharedWorld(network))
            {
                placedNow = zones.GetGlobalKey(PlacedKey) || zones.GetGlobalKey(LegacyGrantKey);
            }

            placed = placedNow;
            failure = string.Empty;
            return true;
        }

        /// <summary>
        /// True for a client, or for a server with at least one connected peer. Example: a host
        /// alone gets false and uses PlacedKey; once a peer joins, the host switches to its
        /// per-player key.
        /// </summary>
        private static bool IsSharedWorld(ZNet network)
        {
            return !network.IsServer() || network.GetPeers().Count > 0;
        }

        private static string PlacementKey(ZNet network, Player player)
        {
            // Example: player ID 12345 gives "jalledex_mjolnir_site_placed_12345". The invariant
            // culture keeps the key the same across locales.
            return IsSharedWorld(network)
                ? PlacedKey + "_" + player.GetPlayerID().ToString(CultureInfo.InvariantCulture)
                : PlacedKey;
        }

        /// <summary>
        /// True when the inventory holds a Mjolnir that has no owner or is owned by this player's
        /// identity; copies owned by others are ignored. A missing inventory counts as not carrying
        /// one.
        /// </summary>
        private static bool AlreadyCarriesHammer(Player player)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            string identity = MjolnirItemIdentity.PlayerIdentity(player);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (MjolnirItemIdentity.IsMjolnir(item))
                {
                    string owner = MjolnirItemIdentity.GetHammerOwner(item);
                    if (owner == null || string.Equals(owner, identity, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Deterministically separates each player's personal fallback hammer.</summary>
        private static Vector3 SeatOffset(Player player)
        {
            // Takes the low 32 bits of the player ID and multiplies them by a fixed odd constant
            // with wrap-around. The result modulo 3600 gives tenths of a degree, which are
            // converted to radians, so each ID gets a fixed angle on the SeatRing circle. Example:
            // a remainder of 900 gives 90 degrees and an offset of (0, 0, SeatRing).
            float angle = unchecked((uint)player.GetPlayerID() * 2654435761u % 3600u) * 0.1f * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle) * SeatRing, 0f, Mathf.Sin(angle) * SeatRing);
        }

        /// <summary>
        /// Builds the text RevealSite shows: the X and Z coordinates and the distance from start,
        /// both in whole metres, and the placement state. With a local player it adds their planar
        /// distance and compass bearing.
        /// </summary>
        private string Describe(Vector3 point, bool placed)
        {
            ZNet network = ZNet.instance;
            bool sharedWorld = network != null && IsSharedWorld(network);
            // The non-shared wording names the host because outside a shared world only the server
            // places the hammer.
            string state = placed
                ? "placed"
                : sharedWorld
                    ? $"not placed yet — come within {PlacementRange:0} m of it and your hammer is spawned"
                    : "not placed yet — the host must come within " +
                      $"{PlacementRange:0} m of it for the hammer to be spawned";
            Player player = Player.m_localPlayer;
            if (player == null || !player)
            {
                return $"Mjolnir rests at ({point.x:0}, {point.z:0}), " +
                       $"{site.DistanceFromStart:0} m from the start temple; {state}.";
            }

            Vector3 position = player.transform.position;
            float distance = PlanarDistance(position, point);
            return $"Mjolnir rests at ({point.x:0}, {point.z:0}), " +
                   $"{site.DistanceFromStart:0} m from the start temple; {state}.\n" +
                   $"  You are {distance:0} m away, bearing {Bearing(position, point)}. " +
                   $"Hugin remarks on it within {SightingRange:0} m.";
        }

        /// <summary>
        /// Gives the compass direction in the XZ plane, with +Z as north and +X as east; for points
        /// under 1 m apart it answers "here".
        /// </summary>
        private static string Bearing(Vector3 from, Vector3 to)
        {
            float dx = to.x - from.x;
            float dz = to.z - from.z;
            if (dx * dx + dz * dz < 1f)
            {
                return "here";
            }

            // Atan2(dx, dz) measures clockwise from +Z, and Repeat folds the angle into [0, 360).
            // Rounding to the nearest 45-degree sector modulo 8 sends angles near 360 back to
            // north. Example: dx = 10, dz = -10 gives 135 degrees, index 3, south-east.
            float degrees = Mathf.Repeat(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, 360f);
            string[] points = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return points[Mathf.RoundToInt(degrees / 45f) % 8];
        }

        /// <summary>Called from the player update hook. Checks at 2 Hz.</summary>
        internal void Tick(Player player)
        {
            // A disabled feature or a missing or destroyed player returns before the timer is
            // touched, so the next valid call checks at once.
            if (!config.WorldPlacedHammer.Value || player == null || !player)
            {
                return;
            }

            if (Time.time < nextCheckTime)
            {
                return;
            }

            // The timer advances even if the world turns out not to be ready below, so such checks
            // also happen at most twice a second.
            nextCheckTime = Time.time + 0.5f;

            ZoneSystem zones = ZoneSystem.instance;
            ZNet network = ZNet.instance;
            if (zones == null || network == null)
            {
                return;
            }

            long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
            if (worldUid == 0L)
            {
                return;
            }

            // A new world UID resets all per-world state exactly as in TryResolveSite.
            if (worldUid != knownWorldUid)
            {
                knownWorldUid = worldUid;
                site = HammerSiteLocator.Primary(worldUid);
                siteKnown = true;
                placedThisWorld = false;
                startPointKnown = false;
                startPoint = Vector3.zero;
            }

            if (!startPointKnown)
            {
                if (!TryResolveStartPoint(out startPoint))
                {
                    return; // The world has not generated its locations yet; wait, do not guess.
                }

                startPointKnown = true;
                // Logged each time the start point first resolves for a world.
                logger.LogInfo($"Mjolnir rests in this world at {site}; start point " +
                               $"({startPoint.x:0.0}, {startPoint.z:0.0}), resting site " +
                               $"({SiteWorldPoint().x:0.0}, {SiteWorldPoint().z:0.0}).");
            }

            bool sharedWorld = IsSharedWorld(network);
            string placementKey = PlacementKey(network, player);
            // placementKey is per player in a shared world and is PlacedKey otherwise.
            bool placed = placedThisWorld || zones.GetGlobalKey(placementKey);
            if (!placed && !sharedWorld)
            {
                // Keep compatibility with the singleplayer key introduced before per-player keys.
                placed = zones.GetGlobalKey(LegacyGrantKey);
            }

            if (!placed && sharedWorld && AlreadyCarriesHammer(player))
            {
                // Mark old personal fallback hammers as already spawned, so upgrading
                // never adds a surprise copy to a player who is already carrying one.
                zones.SetGlobalKey(placementKey);
                placedThisWorld = true;
                placed = true;
            }

            Vector3 position = player.transform.position;
            // Only X and Z count, so height differences at the site do not affect the range
            // checks.
            float distance = PlanarDistance(position, SiteWorldPoint());

            if (!placed)
            {
                // In a shared world each player gets their own copy, seated apart from the others.
                if ((sharedWorld || network.IsServer()) && distance <= PlacementRange)
                {
                    // TryPlace may do nothing on this check, for example when the item is not
                    // registered or the ground is not ready. No key is set then, so a later check
                    // tries again.
                    TryPlace(zones, placementKey, sharedWorld ? SeatOffset(player) : Vector3.zero);
                }

                return;
            }

            // Reached only once the hammer counts as placed; from here on the cached flag skips
            // the key lookups.
            placedThisWorld = true;

            // The cue is raised on every half-second check while the player is within range.
            if (distance <= SightingRange)
            {
                // Spotting the resting place is something Hugin remarks on.
                raven.Cue(MjolnirRavenCue.SpottedRestingSite);
            }
        }

        /// <summary>A stranger reached for the hammer. Returns whether Hugin said anything.</summary>
        internal bool NotifyRefused()
        {
            return raven.Cue(MjolnirRavenCue.HammerRefused);
        }

        /// <summary>Hugin calling the stranger off, where a thrall would only laugh.</summary>
        internal bool NotifyLifted()
        {
            return raven.Cue(MjolnirRavenCue.HammerLifted);
        }

        /// <summary>Re-seats this player's deterministic resting place after manual ground changes.</summary>
        internal bool TryResetAndRespawn(System.Func<int> resetHammer, out string message)
        {
            // Host-only. It needs a loaded world, a local character and placement enabled before
            // anything is changed.
            Player player = Player.m_localPlayer;
            ZoneSystem zones = ZoneSystem.instance;
            ZNet network = ZNet.instance;
            if (player == null || !player || zones == null || network == null)
            {
                message = "Mjolnir reset requires a loaded world and local character.";
                return false;
            }

            if (!config.WorldPlacedHammer.Value)
            {
                message = "Mjolnir reset requires Item.WorldPlacedHammer to be enabled.";
                return false;
            }

            if (!network.IsServer())
            {
                message = "Mjolnir reset must be run by the world host.";
                return false;
            }

            long worldUid = ValheimWorldIdentityProvider.ReadWorldUid(network);
            if (worldUid == 0L)
            {
                message = "Mjolnir reset could not resolve the current world.";
                return false;
            }

            // Same per-world reset as in Tick, so a reset in a freshly loaded world uses that
            // world's site.
            if (worldUid != knownWorldUid)
            {
                knownWorldUid = worldUid;
                site = HammerSiteLocator.Primary(worldUid);
                siteKnown = true;
                placedThisWorld = false;
                startPointKnown = false;
                startPoint = Vector3.zero;
            }

            if (!startPointKnown)
            {
                if (!TryResolveStartPoint(out startPoint))
                {
                    message = "Mjolnir reset is waiting for the world's start location to load.";
                    return false;
                }

                startPointKnown = true;
            }

            // The prefab is resolved before anything is cleared, so a missing registration fails
            // without removing the old hammer.
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Jalledex_Mjolnir_Item");
            ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (prefabDrop == null)
            {
                message = "Mjolnir reset could not resolve the registered hammer prefab.";
                return false;
            }

            // Candidates are tried in order until one has ground above sea level. If they run out,
            // the site goes back to the one in use when the reset began.
            HammerSite originalSite = site;
            Vector3 groundPoint;
            // Unlike TryPlace, this loop does not check whether the zone is loaded, so a point
            // whose ground cannot be read also advances to the next candidate.
            while (!TryResolveGround(out groundPoint))
            {
                if (!TryNextCandidate())
                {
                    site = originalSite;
                    message = "Mjolnir reset could not find solid ground for the resting site.";
                    return false;
                }
            }

            int removed;
            try
            {
                // The caller's delegate runs only after the ground is found. An exception from it
                // aborts before anything is spawned, and its return value is reported as the
                // number of copies removed.
                removed = resetHammer();
            }
            catch (Exception error)
            {
                logger.LogError($"Mjolnir reset failed before world placement: {error}");
                message = "Mjolnir reset failed while clearing the previous hammer; see the log.";
                return false;
            }

            try
            {
                // No seat offset and no crater here: the copy is dropped straight onto the
                // resolved ground, and only this player's placement key is set.
                Vector3 spawnPoint = groundPoint + Vector3.up * SeatHeight;
                SpawnUndiscovered(prefabDrop, spawnPoint);
                zones.SetGlobalKey(PlacementKey(network, player));
                placedThisWorld = true;
                logger.LogWarning($"Reset Mjolnir at ({spawnPoint.x:0.0}, {spawnPoint.y:0.0}, {spawnPoint.z:0.0}); " +
                                  $"removed {removed} local inventory token(s).");
                message = $"Mjolnir reset at ({spawnPoint.x:0.0}, {spawnPoint.z:0.0}); " +
                          $"removed {removed} inventory cop{(removed == 1 ? "y" : "ies")}.";
                return true;
            }
            catch (Exception error)
            {
                // This point comes after the delegate has run, so the message tells the player the
                // old hammer is already gone.
                logger.LogError($"Mjolnir reset could not spawn the replacement hammer: {error}");
                message = "The old hammer was cleared, but the replacement could not spawn; see the log.";
                return false;
            }
        }

        /// <summary>
        /// Clears the per-world cache so the next call rebuilds it from the world UID; the site
        /// value stays but is hidden by siteKnown. Current is cleared only if it still points here,
        /// so resetting an older instance does not unregister a newer one.
        /// </summary>
        internal void Reset()
        {
            knownWorldUid = 0L;
            placedThisWorld = false;
            siteKnown = false;
            startPointKnown = false;
            startPoint = Vector3.zero;
            if (ReferenceEquals(Current, this))
            {
                Current = null;
            }
        }

        /// <summary>
        /// Each of these wrappers raises one raven cue and returns the result of Cue.
        /// </summary>
        internal bool NotifyFirstFlight() => raven.Cue(MjolnirRavenCue.FirstFlight);
        internal bool NotifyFirstStorm() => raven.Cue(MjolnirRavenCue.FirstStorm);
        internal bool NotifyFullyWorthy() => raven.Cue(MjolnirRavenCue.FullyWorthy);
        internal bool NotifyFirstThrow() => raven.Cue(MjolnirRavenCue.FirstThrow);
        internal bool NotifyFirstLeap() => raven.Cue(MjolnirRavenCue.FirstLeap);
        internal bool NotifyFirstSummon() => raven.Cue(MjolnirRavenCue.FirstSummon);
        internal bool NotifyGodOfThunder() => raven.Cue(MjolnirRavenCue.GodOfThunder);

        internal bool Notify(MjolnirRavenCue cue) => raven.Cue(cue);
        internal bool NotifyWorthinessLost() => raven.Cue(MjolnirRavenCue.LostWorthiness);

        /// <summary>
        /// Called by Tick only while the hammer is unplaced and the player is within range. It
        /// either spawns the hammer and sets both keys, or returns with nothing set so a later
        /// check retries.
        /// </summary>
        private void TryPlace(ZoneSystem zones, string placementKey, Vector3 seat)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Jalledex_Mjolnir_Item");
            ItemDrop prefabDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (prefabDrop == null)
            {
                return; // The item is not registered yet; try again on the next check.
            }

            Vector3 groundPoint;
            if (!TryResolveGround(out groundPoint))
            {
                // While the site's zone is still loading, wait and try again on a later check.
                // Once it is loaded and still has no solid ground, move on to the next candidate.
                if (zones.IsZoneLoaded(SiteWorldPoint()))
                {
                    // The new candidate's ground is not read until the next check, which uses its
                    // point.
                    TryNextCandidate();
                }
                return;
            }

            // PlacedKey is set by any earlier placement in this world, so only the first copy digs
            // a crater; later per-player copies skip digging.
            bool struck = zones.GetGlobalKey(PlacedKey) || zones.GetGlobalKey(LegacyGrantKey);
            bool dug = false;
            if (!struck)
            {
                // Dig the crater first so the hammer rests in its centre.
                dug = MjolnirTerrainCrater.TryCreate(groundPoint,
                    SlamCraterPolicy.Build(CraterRadius, CraterDepth, 1f));
            }

            // If this second read fails, the height from before the dig is kept.
            if (TryResolveGround(out Vector3 dugGround))
            {
                // Re-read the ground after the crater has lowered it.
                groundPoint = dugGround;
            }

            // Example: ground at y = 45 with a zero seat drops the hammer at y = 45.25.
            Vector3 spawnPoint = groundPoint + seat + Vector3.up * SeatHeight;
            SpawnUndiscovered(prefabDrop, spawnPoint);
            // Setting PlacedKey as well as the per-player key marks the crater as struck for every
            // later placement.
            zones.SetGlobalKey(PlacedKey);
            zones.SetGlobalKey(placementKey);
            placedThisWorld = true;
            logger.LogInfo($"Placed Mjolnir at its resting site {site}, " +
                           $"{site.DistanceFromStart:0} m from the start point" +
                           (dug ? ", in a crater." : struck ? ", in the crater already struck there." : "; the crater could not be dug there."));
        }

        /// <summary>Creates the one visible undiscovered pickup and saves its marked item data
        /// to the network object when this client owns it.</summary>
        private static void SpawnUndiscovered(ItemDrop prefabDrop, Vector3 spawnPoint)
        {
            // One item is dropped at the point with no rotation; a null or destroyed drop ends the
            // method silently.
            ItemDrop droppedHammer = ItemDrop.DropItem(prefabDrop.m_itemData, 1, spawnPoint, Quaternion.identity);
            if (droppedHammer == null || !droppedHammer)
            {
                return;
            }

            MjolnirItemIdentity.MarkUndiscovered(droppedHammer.m_itemData);
            ZNetView view = droppedHammer.GetComponent<ZNetView>();
            // Only the owner of the network object writes the marked data into its ZDO; without
            // ownership the mark is not saved here.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ItemDrop.SaveToZDO(droppedHammer.m_itemData, view.GetZDO(), -1);
            }
        }

        /// <summary>Abandons a point resolved against ground that does not exist (a loaded zone's
        /// sector, for instance) in favour of the world's next deterministic candidate.</summary>
        private bool TryNextCandidate()
        {
            // Candidates are numbered by attempt. The next one is derived from the cached world
            // UID, and HasCandidate limits how far the numbering can go.
            int nextAttempt = site.Attempt + 1;
            if (!HammerSiteLocator.HasCandidate(nextAttempt))
            {
                logger.LogWarning("No usable resting site was found for Mjolnir in this world; it will not be placed. Set Item.WorldPlacedHammer to false to restore the previous behaviour.");
                return false;
            }

            // On success, every later SiteWorldPoint call uses this candidate's offsets.
            site = HammerSiteLocator.Candidate(knownWorldUid, nextAttempt);
            return true;
        }

        /// <summary>Resolves the ground under the site. Returns false where no ground is found
        /// above sea level.</summary>
        private bool TryResolveGround(out Vector3 groundPoint)
        {
            groundPoint = Vector3.zero;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
            {
                return false;
            }

            // The point's Y is 0; only the sampled height sets the Y of the result.
            Vector3 point = SiteWorldPoint();
            if (!zones.GetGroundHeight(point, out float groundHeight))
            {
                return false;
            }

            // Ground at or just above sea level (30.0) is water, or a sector that has not generated yet.
            if (groundHeight <= 30.5f)
            {
                return false;
            }

            groundPoint = new Vector3(point.x, groundHeight, point.z);
            return true;
        }

        /// <summary>
        /// Distance in the XZ plane only. Example: (0, 100, 0) to (3, 0, 4) gives 5.
        /// </summary>
        private static float PlanarDistance(Vector3 position, Vector3 target)
        {
            float dx = position.x - target.x;
            float dz = position.z - target.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private Vector3 SiteWorldPoint()
        {
            // Meaningful only once startPoint and site are resolved for the current world. Y is
            // left at 0 for the callers to fill in from the ground height.
            return new Vector3(startPoint.x + site.X, 0f, startPoint.z + site.Z);
        }

        /// <summary>
        /// Reads the map icon position of the game's start location. It returns false while
        /// ZoneSystem or Game is missing, while the location name is empty, or while that icon is
        /// not known yet.
        /// </summary>
        private static bool TryResolveStartPoint(out Vector3 resolved)
        {
            resolved = Vector3.zero;
            ZoneSystem zones = ZoneSystem.instance;
            Game game = Game.instance;
            if (zones == null || game == null || string.IsNullOrEmpty(game.m_StartLocation))
            {
                return false;
            }

            if (!zones.GetLocationIcon(game.m_StartLocation, out Vector3 icon))
            {
                return false;
            }

            resolved = icon;
            return true;
        }
    }
}
