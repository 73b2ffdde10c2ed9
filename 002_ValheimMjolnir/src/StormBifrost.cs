/*
 * Implements a map-targeted teleport: the player marks a destination on the minimap, arms a ring
 * where they stand with a bound weapon, charges for a few seconds, and then hands the move to the
 * game's own teleport. Each frame, Tick drives selection, arming, charging and departure. Each
 * frame, WatchTravel follows the teleport in progress, redirects or returns the player if the
 * landing check fails, and runs the guest side of party travel. All state lives in static fields,
 * so there is only one caster journey, one arrival watch and one guest invitation at a time.
 * Clear, ClearDestination and GuestClear each reset their own slice of that state. Resolve finds
 * flat, dry landing ground near the waypoint. Beam and GroundMark build the procedural column and
 * scorch effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

/// <summary>
/// A static holder for every stage of the ability, so the caster path, the arrival watch and the
/// guest path all read and write the same fields.
/// </summary>
internal static class StormBifrost
{
    /// <summary>
    /// The caster and the exact item instance that armed the ring; TickInternal cancels the ring as
    /// soon as the equipped right-hand item is no longer this same reference.
    /// </summary>
    private static Player owner;
    private static Player arrival;
    private static ItemDrop.ItemData token;
    private static Vector3 target;
    /// <summary>
    /// The ring centre, captured when the ring is armed; every InRing test, ring broadcast and
    /// party offset on the caster side is measured from here.
    /// </summary>
    private static Vector3 origin;
    /// <summary>
    /// Arrival-watch state filled by TrackArrival: where the player should land, and where and how
    /// to send them back if that fails.
    /// </summary>
    private static Vector3 arrivalTarget;
    private static Vector3 departurePoint;
    private static Quaternion departureRotation;
    /// <summary>
    /// Becomes true once the watch has switched to sending the player back to departurePoint; this
    /// stops the landing check and the damage beam from running for a return trip.
    /// </summary>
    private static bool returning;
    private static bool recoveryWarned;
    private static bool arrivalCanDamage;
    /// <summary>
    /// Counts landing corrections on the current journey; WatchTravel allows at most two before
    /// falling back to the departure point.
    /// </summary>
    private static int landingAttempts;
    private static float protectionUntil;
    private static float nextTravelLog;
    /// <summary>
    /// Unscaled time after which a player who is still teleporting is redirected to the departure
    /// point; each new leg resets it to 45 seconds ahead.
    /// </summary>
    private static float arrivalDeadline;
    /// <summary>
    /// Reflection handles to private game members; each one is null when the member cannot be
    /// found, and callers test for that before use (MapPoint in TickInternal, Water through
    /// MapValid, the three teleport fields in WatchTravel).
    /// </summary>
    private static readonly MethodInfo MapPoint = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) });
    private static readonly MethodInfo Explored = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
    private static readonly FieldInfo Water = AccessTools.Field(typeof(ZoneSystem), "m_waterLevel");
    private static readonly FieldInfo TeleportTarget = AccessTools.Field(typeof(Player), "m_teleportTargetPos");
    private static readonly FieldInfo TeleportRotation = AccessTools.Field(typeof(Player), "m_teleportTargetRot");
    private static readonly FieldInfo TeleportTimer = AccessTools.Field(typeof(Player), "m_teleportTimer");
    /// <summary>
    /// Durability serves two purposes: it is the durability an item must have and then loses per
    /// journey, and it is the number of seconds Protect stays true after TrackArrival.
    /// </summary>
    internal const float ChargeSeconds = 5f;
    internal const float CooldownSeconds = 1200f;
    internal const float Stamina = 50f;
    internal const float Durability = 100f;
    internal const string Id = "stormbreaker.bifrost";
    /// <summary>
    /// A negative value means the charge has not started; otherwise it holds the Time.time at which
    /// the depart key began the charge.
    /// </summary>
    private static float start = -1f;
    /// <summary>
    /// A destination stays valid only for the character id and scene instance that chose it;
    /// TickInternal clears it when either changes.
    /// </summary>
    private static bool selected;
    /// <summary>
    /// True from a successful arming until Clear; while it is true, key presses cancel or depart
    /// instead of arming again.
    /// </summary>
    private static bool armed;
    private static long selectedCharacter;
    private static ZNetScene selectedScene;
    /// <summary>
    /// The ring is a cylinder with this horizontal radius and a half-height of 2.5 m (see InRing);
    /// MakeRing draws its boundary at the same radius.
    /// </summary>
    private const float RingRadius = 5f;
    private const float RingLifetime = 60f;
    /// <summary>
    /// The RPC names are shared by the sender (SendRing, SendParty) and the receiver
    /// (RegisterParty), so both sides must use these exact constants.
    /// </summary>
    private const string RingRpc = "StormBifrostRing41D";
    private const string DepartRpc = "StormBifrostDepart41D";
    private static UnityEngine.GameObject readyRing;
    /// <summary>
    /// A random non-zero id for the current ring; zero means no ring, and both SendRing and
    /// SendParty send nothing while it is zero.
    /// </summary>
    private static int ringNonce;
    private static float ringExpires;
    /// <summary>
    /// SendRing is repeated once per second while the ring is armed, which keeps each guest's
    /// 3-second invitation window open.
    /// </summary>
    private static float nextRingPulse;
    /// <summary>
    /// Receiving-side state for an invitation from another player's ring; it is owned by the local
    /// player and reset as a whole by GuestClear.
    /// </summary>
    private static Player guestPlayer;
    private static long guestSender;
    private static int guestNonce;
    private static UnityEngine.Vector3 guestOrigin;
    private static float guestExpires;
    private static bool guestInside;
    private static bool guestJoined;
    private static UnityEngine.GameObject guestRing;
    private static UnityEngine.GameObject chargeBeam;
    /// <summary>
    /// Materials are built once on first use and reused by every later beam, ring and mark.
    /// </summary>
    private static UnityEngine.Material beamMaterial;
    private static UnityEngine.Material markMaterial;
    private static UnityEngine.Material emberMaterial;
    private static readonly FieldInfo MapPins = AccessTools.Field(typeof(Minimap), "m_pins");
    private static readonly FieldInfo PinUpdate = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");
    private static Minimap pinMap;
    private static Minimap.PinData destinationPin;
    private static Sprite destinationIcon;
    /// <summary>
    /// The raw map point the player clicked; it is resolved again to a landing point both when
    /// arming and at the moment of departure.
    /// </summary>
    private static Vector3 waypoint;
    /// <summary>
    /// True only for the player currently under the arrival watch, and only until protectionUntil;
    /// with Durability at 100 that is 100 unscaled seconds after TrackArrival.
    /// </summary>
    internal static bool Protect(Player p) => p != null && p == arrival && Time.unscaledTime < protectionUntil;
    /// <summary>
    /// Removes the pin only from the minimap it was added to, then forgets both references in every
    /// case, so a later EnsureMarker always adds a fresh pin.
    /// </summary>
    private static void RemoveMarker()
    {
        if (destinationPin != null && pinMap != null)
        {
            pinMap.RemovePin(destinationPin);
        }
        destinationPin = null;
        pinMap = null;
    }
    /// <summary>
    /// Builds the 48x48 pin sprite once and caches it. Each pixel is coloured, in priority order,
    /// as bolt, then outer band (radius 19 to 22 from the centre 23.5), then filled disc (radius 19
    /// or less), otherwise transparent.
    /// </summary>
    private static Sprite DestinationIcon()
    {
        if (destinationIcon != null) { return destinationIcon; }
        var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 48; y++)
        {
            for (int x = 0; x < 48; x++)
            {
                // The centre is 23.5 so that distances are measured to pixel centres. For example,
                // pixel (44,23) has r ≈ 20.5 and lands in the band, while (47,23) has r ≈ 23.5 and
                // stays clear.
                float dxRaw = x - 23.5f, dyRaw = y - 23.5f;
                float r = Mathf.Sqrt(dxRaw * dxRaw + dyRaw * dyRaw);
                bool bolt = InBolt(x, y);
                var color = bolt
                    ? new Color(0.83f, 0.97f, 1f, 1f)
                    : r > 19f && r < 22f
                        ? new Color(0.27f, 0.72f, 1f, 1f)
                        : r <= 19f
                            ? new Color(0.04f, 0.19f, 0.42f, 0.9f)
                            : Color.clear;
                tex.SetPixel(x, y, color);
            }
        }
        tex.Apply();
        destinationIcon = Sprite.Create(tex, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f));
        return destinationIcon;
    }
    /// <summary>
    /// An even-odd point-in-polygon test over a six-vertex outline. Each edge whose y-range spans
    /// the point and whose crossing lies to the right of x toggles inside, and j trails i so the
    /// closing edge from the last vertex to the first is included.
    /// </summary>
    private static bool InBolt(float x, float y)
    {
        float[] px = { 27f, 13f, 23f, 18f, 35f, 25f };
        float[] py = { 40f, 21f, 21f, 7f, 28f, 28f };
        bool inside = false;
        for (int i = 0, j = 5; i < 6; j = i++)
            if ((py[i] > y) != (py[j] > y) && x < (px[j] - px[i]) * (y - py[i]) / (py[j] - py[i]) + px[i])
                inside = !inside;
        return inside;
    }
    /// <summary>
    /// Called on every tick while a destination is selected, so it must be idempotent. It only
    /// refreshes the icon while the pin still sits in the current minimap's list, and otherwise
    /// adds a new one. This covers a minimap that was recreated or a pin the game removed.
    /// </summary>
    private static void EnsureMarker()
    {
        if (!selected || Minimap.instance == null) { return; }
        if (pinMap == Minimap.instance && destinationPin != null)
        {
            // When the pin list cannot be read through reflection, the pin is assumed to still be
            // present, and only the icon is checked.
            if (!(MapPins?.GetValue(pinMap) is IList pins) || pins.Contains(destinationPin))
            {
                if (destinationPin.m_icon != DestinationIcon())
                {
                    destinationPin.m_icon = DestinationIcon();
                    if (destinationPin.m_iconElement != null) { destinationPin.m_iconElement.sprite = destinationIcon; }
                    // Raising the pin-update flag makes the minimap pick up the changed sprite.
                    PinUpdate?.SetValue(pinMap, true);
                }
                return;
            }
        }
        RemoveMarker();
        pinMap = Minimap.instance;
        // The pin starts with a stock icon type, which is replaced with the procedural sprite
        // right below.
        destinationPin = pinMap.AddPin(waypoint, Minimap.PinType.Icon4, "Bifrost destination", false, false, 0L, default);
        if (destinationPin != null)
        {
            destinationPin.m_icon = DestinationIcon();
            destinationPin.m_doubleSize = false;
            if (destinationPin.m_iconElement != null) { destinationPin.m_iconElement.sprite = destinationPin.m_icon; }
            PinUpdate?.SetValue(pinMap, true);
        }
    }
    /// <summary>
    /// Forgets the destination and its character and scene binding; it does not touch the armed
    /// ring, so callers pair it with Clear when both must go.
    /// </summary>
    private static void ClearDestination()
    {
        RemoveMarker();
        selected = false;
        selectedCharacter = 0;
        selectedScene = null;
        waypoint = Vector3.zero;
    }
    /// <summary>
    /// Looks at the whole inventory, not just the equipped item, so a destination can be picked
    /// while the weapon is only being carried.
    /// </summary>
    private static bool OwnsTravelWeapon(Player p) =>
        p != null && p.GetInventory() != null &&
        p.GetInventory().GetAllItems().Any(i => ValidWeapon(p, i));
    /// <summary>
    /// Without a config every key falls back to F8, so a Ctrl+F8 or Shift+F8 press also reads as
    /// select; TickInternal therefore requires that neither modified press is down before treating
    /// F8 as select.
    /// </summary>
    private static bool SelectPressed()
    {
        ValheimMjolnir.Configuration.MjolnirConfig config = StormSpecialFeedback.Config;
        if (config == null) { return Input.GetKeyDown(KeyCode.F8); }
        return config.BifrostSelectKey.Value.IsDown();
    }
    private static bool ActivatePressed()
    {
        ValheimMjolnir.Configuration.MjolnirConfig config = StormSpecialFeedback.Config;
        if (config == null)
        {
            return Input.GetKeyDown(KeyCode.F8) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
        }
        return config.BifrostActivateKey.Value.IsDown();
    }
    private static bool DepartPressed()
    {
        ValheimMjolnir.Configuration.MjolnirConfig config = StormSpecialFeedback.Config;
        if (config == null) { return Input.GetKeyDown(KeyCode.F8) && Input.GetKey(KeyCode.LeftShift); }
        return config.BifrostDepartKey.Value.IsDown();
    }
    /// <summary>
    /// Role 0 is select, 1 is activate and 2 is depart; the fallback labels match the fallback
    /// bindings in the three Pressed methods.
    /// </summary>
    private static string KeyName(int role)
    {
        ValheimMjolnir.Configuration.MjolnirConfig config = StormSpecialFeedback.Config;
        if (config == null) { return role == 2 ? "Shift+F8" : role == 1 ? "Ctrl+F8" : "F8"; }
        return role == 1
            ? config.BifrostActivateKey.Value.ToString()
            : role == 0 ? config.BifrostSelectKey.Value.ToString() : config.BifrostDepartKey.Value.ToString();
    }
    /// <summary>
    /// Measures distance on the ground plane only. For example, points (0,0,0) and (3,50,4) are 5 m
    /// apart here.
    /// </summary>
    private static float Horizontal(Vector3 a, Vector3 b) => Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
    /// <summary>
    /// A point 4 m out but 3 m above the centre is outside the ring, because the height test allows
    /// only 2.5 m.
    /// </summary>
    private static bool InRing(Vector3 p, Vector3 center) => Horizontal(p, center) <= RingRadius && Mathf.Abs(p.y - center.y) <= 2.5f;
    private static ZNetView View(Player p) => p == null ? null : p.GetComponent<ZNetView>();
    /// <summary>
    /// Two distinct living players count as friendly unless both have PvP switched on.
    /// </summary>
    private static bool Friendly(Player a, Player b) => a != null && b != null && a != b && !a.IsDead() && !b.IsDead() &&
        (!a.IsPVPEnabled() || !b.IsPVPEnabled());
    /// <summary>
    /// Accepts a ring message only if a friendly player stands within 7 m horizontally and 3 m
    /// vertically of the claimed centre, and that player's network object is owned by the RPC
    /// sender. The 7 m reach is looser than the 5 m ring, so a caster near its edge still matches.
    /// </summary>
    private static Player NearbySender(Player local, long sender, Vector3 center) =>
        Character.GetAllCharacters().OfType<Player>().FirstOrDefault(x => Friendly(local, x) &&
        Horizontal(x.transform.position, center) <= 7f && Mathf.Abs(x.transform.position.y - center.y) <= 3f &&
        View(x) != null && View(x).IsValid() && View(x).GetZDO().GetOwner() == sender);

    /// <summary>
    /// Destroys the guest ring visual and zeroes every guest field; it is called before a new
    /// invitation is accepted and before a guest departs.
    /// </summary>
    private static void GuestClear()
    {
        if (guestRing != null) { UnityEngine.Object.Destroy(guestRing); }
        guestRing = null; guestPlayer = null; guestNonce = 0; guestSender = 0; guestExpires = 0f;
        guestInside = false; guestJoined = false;
    }
    private static void GuestMessage(Player p, string text)
    {
        if (p != null) { p.Message(MessageHud.MessageType.Center, text); }
        UnityEngine.Debug.Log("[BIFROST][PARTY] " + text);
    }

    /// <summary>
    /// Draws two concentric loops, the boundary at RingRadius and an inner one at 4.75 m, slightly
    /// above the ground. Each loop has 97 points over 96 segments, so the last point repeats the
    /// first and closes the loop.
    /// </summary>
    private static UnityEngine.GameObject MakeRing(Vector3 pos)
    {
        // BeamMaterial must run before CreateLine, because CreateLine reads the cached
        // beamMaterial field directly; when no shader is found, no ring is drawn.
        if (BeamMaterial() == null) { return null; }
        var ring = new UnityEngine.GameObject("BifrostLocalReadyRing");
        ring.transform.position = pos;
        // Positions are local to the ring object because CreateLine sets useWorldSpace to false,
        // so moving the root moves the whole ring.
        UnityEngine.LineRenderer line = CreateLine(ring, "BifrostReadyBoundary", new UnityEngine.Color(0.72f, 0.32f, 1f, 0.95f), 0.16f, 97);
        for (int i = 0; i < 97; i++)
        {
            float a = i * Mathf.PI * 2f / 96;
            line.SetPosition(i, new UnityEngine.Vector3(Mathf.Cos(a) * RingRadius, 0.18f, Mathf.Sin(a) * RingRadius));
        }
        UnityEngine.LineRenderer inner = CreateLine(ring, "BifrostReadyInner", new UnityEngine.Color(0.85f, 0.65f, 1f, 0.75f), 0.06f, 97);
        for (int i = 0; i < 97; i++)
        {
            float a = i * Mathf.PI * 2f / 96;
            inner.SetPosition(i, new UnityEngine.Vector3(Mathf.Cos(a) * 4.75f, 0.2f, Mathf.Sin(a) * 4.75f));
        }
        return ring;
    }
    /// <summary>
    /// Invitations are sent only for quality-8 tokens that have a live nonce. The caster sends them
    /// to friendly players within 30 m horizontally and 8 m vertically of the ring centre; each
    /// receiver then applies its own 35 m and NearbySender checks.
    /// </summary>
    private static void SendRing(Player caster)
    {
        if (token == null || token.m_quality != 8 || ringNonce == 0) { return; }
        foreach (Player ally in Character.GetAllCharacters().OfType<Player>())
        {
            if (!Friendly(caster, ally) || Horizontal(ally.transform.position, origin) > 30f ||
                Mathf.Abs(ally.transform.position.y - origin.y) > 8f) { continue; }
            ZNetView view = View(ally);
            // Objects owned by this client are skipped, so the caster never invites itself.
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.InvokeRPC(view.GetZDO().GetOwner(), RingRpc, ringNonce, origin);
            }
        }
    }
    /// <summary>
    /// Sends the departure request only to friendly players standing inside the ring. The caster
    /// does not wait for answers: each receiving client repeats its own checks and chooses its own
    /// landing point.
    /// </summary>
    private static void SendParty(Player caster, int nonce, Vector3 center, Vector3 destination)
    {
        if (nonce == 0) { return; }
        int sent = 0;
        foreach (Player ally in Character.GetAllCharacters().OfType<Player>())
        {
            if (!Friendly(caster, ally) || !InRing(ally.transform.position, center)) { continue; }
            ZNetView view = View(ally);
            if (view == null || !view.IsValid() || view.IsOwner()) { continue; }
            view.InvokeRPC(view.GetZDO().GetOwner(), DepartRpc, nonce, destination);
            sent++;
        }
        UnityEngine.Debug.Log("[BIFROST][PARTY] departure requests=" + sent + " (each recipient validates consent and safety)");
    }
    /// <summary>
    /// Registers both party handlers on the player's network view. Each handler acts only when that
    /// player is the local player and the view is owned here, so on every other client it returns
    /// early.
    /// </summary>
    internal static void RegisterParty(Player p)
    {
        ZNetView view = View(p);
        if (view == null) { return; }
        view.Register<int, Vector3>(RingRpc, (long sender, int nonce, Vector3 center) =>
        {
            // Rejects the invitation if it has no nonce, has a non-finite centre, is more than 35
            // m away, or has no matching friendly sender standing at the claimed centre.
            if (p != Player.m_localPlayer || !view.IsValid() || !view.IsOwner() || nonce == 0 ||
                !Finite(center.x) || !Finite(center.y) || !Finite(center.z) ||
                Horizontal(p.transform.position, center) > 35f ||
                NearbySender(p, sender, center) == null) { return; }
            // A repeated pulse from the same ring only extends the window. With pulses sent every
            // second, the guest state lapses about 3 seconds after the caster stops sending.
            if (guestPlayer == p && guestNonce == nonce && guestSender == sender)
            { guestExpires = Time.unscaledTime + 3f; return; }
            // A different invitation is ignored while the current one is still live, so the first
            // ring heard keeps the guest.
            if (guestPlayer == p && guestExpires > Time.unscaledTime) { return; }
            GuestClear();
            guestPlayer = p; guestSender = sender; guestNonce = nonce; guestOrigin = center;
            guestExpires = Time.unscaledTime + 3f; guestInside = InRing(p.transform.position, center);
            // guestJoined starts from the guest's current position, so GuestTick reports a join or
            // leave only when that position actually changes.
            guestJoined = guestInside;
            guestRing = MakeRing(center);
            GuestMessage(p, "Bifrost ring open. Step inside to join; step out to leave.");
        });
        view.Register<int, Vector3>(DepartRpc, (long sender, int nonce, Vector3 destination) =>
        {
            // Departure requires the same sender and nonce as the accepted invitation, a window
            // that has not expired, and the guest still standing inside the ring.
            if (p != Player.m_localPlayer || !view.IsValid() || !view.IsOwner() || guestPlayer != p ||
                guestSender != sender || guestNonce != nonce || Time.unscaledTime > guestExpires ||
                !InRing(p.transform.position, guestOrigin)) { return; }
            // The guest keeps their ground offset from the ring centre. For example, a guest 3 m
            // east of the centre first tries to land 3 m east of the destination, and Resolve
            // falls back to the bare destination if that offset finds no ground.
            Vector3 relative = p.transform.position - guestOrigin; relative.y = 0f;
            Vector3 oldPoint = p.transform.position; Quaternion oldRot = p.transform.rotation;
            // Clearing first removes the ring visual and makes any duplicate departure request
            // fail the guestPlayer test.
            GuestClear();
            // The arrival watch holds only one player, so a guest cannot leave while their own
            // watch is still running.
            if (!SafeSource(p) || arrival != null) { GuestMessage(p, "Bifrost passenger unable to travel: unsafe state."); return; }
            Vector3 point;
            if (!Resolve(destination + relative, out point) && !Resolve(destination, out point))
            { GuestMessage(p, "Bifrost passenger: no safe landing found."); return; }
            if (!p.TeleportTo(point, oldRot, true))
            { GuestMessage(p, "Bifrost passenger: native teleport rejected."); return; }
            // The guest's watch is started with damage disabled, so the guest's arrival beam never
            // carries a damage component.
            TrackArrival(p, point, oldPoint, oldRot, false);
            Beam(oldPoint, 4f, false); GroundMark(oldPoint);
            StormMotionAudio.Bifrost(oldPoint, false);
            UnityEngine.Debug.Log("[BIFROST][PARTY] passenger native teleport accepted to=" + point);
        });
    }
    /// <summary>
    /// Runs every frame through WatchTravel. It drops the invitation on death, on teleport, on
    /// expiry, or if the local player has changed, and otherwise sends a message only when the
    /// guest crosses the ring edge.
    /// </summary>
    private static void GuestTick(Player p)
    {
        if (guestPlayer == null) { return; }
        if (guestPlayer != p || p.IsDead() || p.IsTeleporting() || Time.unscaledTime > guestExpires)
        { GuestClear(); return; }
        bool inside = InRing(p.transform.position, guestOrigin);
        if (!inside && guestJoined)
        {
            guestJoined = false;
            GuestMessage(p, "Left the Bifrost party.");
        }
        if (inside && !guestJoined)
        {
            guestJoined = true;
            GuestMessage(p, "Joined Bifrost party. Stay inside the ring until departure.");
        }
        guestInside = inside;
    }

    /// <summary>
    /// An 8x64 texture whose alpha fades from the middle rows to both edges, following (1 - d²)³.
    /// For example, row 31 gives d ≈ 0.016 and alpha ≈ 1, while row 0 gives d ≈ 0.98 and alpha ≈
    /// 0.00003.
    /// </summary>
    private static UnityEngine.Texture2D SoftTexture()
    {
        var tex = new UnityEngine.Texture2D(8, 64, UnityEngine.TextureFormat.RGBA32, false);
        tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
        tex.filterMode = UnityEngine.FilterMode.Bilinear;
        for (int y = 0; y < 64; y++)
        {
            float d = Mathf.Abs((y + 0.5f) / 32f - 1f);
            float a = Mathf.Pow(Mathf.Clamp01(1f - d * d), 3f);
            for (int x = 0; x < 8; x++)
            {
                tex.SetPixel(x, y, new UnityEngine.Color(1f, 1f, 1f, a));
            }
        }
        tex.Apply();
        return tex;
    }
    /// <summary>
    /// Built lazily and cached. It tries the additive particle shader first and then the default
    /// sprite shader, and returns null when neither exists, which callers treat as "draw nothing".
    /// </summary>
    private static UnityEngine.Material BeamMaterial()
    {
        if (beamMaterial != null)
        {
            return beamMaterial;
        }
        UnityEngine.Shader shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive")
            ?? UnityEngine.Shader.Find("Sprites/Default");
        if (shader == null)
        {
            return null;
        }
        beamMaterial = new UnityEngine.Material(shader);
        beamMaterial.mainTexture = SoftTexture();
        beamMaterial.color = UnityEngine.Color.white;
        // Only legacy particle shaders expose _TintColor; setting it to white keeps the tint from
        // darkening the additive beam.
        if (beamMaterial.HasProperty("_TintColor"))
        {
            beamMaterial.SetColor("_TintColor", UnityEngine.Color.white);
        }
        UnityEngine.Debug.Log("[BIFROST][FX] beam shader=" + shader.name);
        return beamMaterial;
    }
    /// <summary>
    /// The first call builds two 512x512 textures, a scorch pattern and an ember glow, that every
    /// later mark shares. Each call then builds a 12x12 m mesh that follows the terrain around pos,
    /// with the embers drawn on a second layer just above it.
    /// </summary>
    private static void GroundMark(Vector3 pos)
    {
        try
        {
            if (markMaterial == null)
            {
                var markShader = UnityEngine.Shader.Find("Sprites/Default");
                if (markShader == null) { return; }
                const int res = 512;
                var tex = new UnityEngine.Texture2D(res, res, UnityEngine.TextureFormat.RGBA32, false);
                tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                tex.filterMode = UnityEngine.FilterMode.Bilinear;
                var emberTex = new UnityEngine.Texture2D(res, res, UnityEngine.TextureFormat.RGBA32, false);
                emberTex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                emberTex.filterMode = UnityEngine.FilterMode.Bilinear;
                var pixels = new UnityEngine.Color[res * res];
                var embers = new UnityEngine.Color[res * res];
                float[] radii = { 0.12f, 0.19f, 0.28f, 0.34f, 0.39f, 0.57f, 0.75f, 0.79f, 0.94f, 0.97f };
                for (int py = 0; py < res; py++)
                {
                    for (int px = 0; px < res; px++)
                    {
                        // Maps each pixel to pattern space, about -1.02 to 1.02 across
                        // (255.5/250), so the pattern radii below fit inside the texture.
                        float x = (px - (res - 1) / 2f) / 250f, y = (py - (res - 1) / 2f) / 250f;
                        float rr = Mathf.Sqrt(x * x + y * y), ang = Mathf.Atan2(y, x);
                        // d ends up as the distance from the pixel to the nearest line of the
                        // pattern: fixed circles, wavy bands, a diamond, a sawtooth band and an
                        // inner wave, each limited to its own radius range.
                        float d = 10f;
                        foreach (float rv in radii) { d = Mathf.Min(d, Mathf.Abs(rr - rv)); }
                        if (rr > 0.34f && rr < 0.8f)
                        {
                            d = Mathf.Min(d, Mathf.Abs(rr - (0.56f + 0.18f * Mathf.Sin(ang * 6f))));
                            d = Mathf.Min(d, Mathf.Abs(rr - (0.56f - 0.18f * Mathf.Sin(ang * 6f))));
                        }
                        if (rr > 0.8f && rr < 0.94f)
                            d = Mathf.Min(d, Mathf.Abs(Mathf.Sin(ang * 16f)) * 0.1f);
                        if (rr < 0.34f)
                            d = Mathf.Min(d, Mathf.Abs(Mathf.Abs(x) + Mathf.Abs(y) - 0.26f));
                        if (rr > 0.39f && rr < 0.75f)
                            d = Mathf.Min(d, Mathf.Abs(rr - (0.57f + 0.13f * Mathf.Cos(ang * 12f))));
                        if (rr > 0.8f && rr < 0.94f)
                        {
                            float tooth = Mathf.Repeat(ang * 24f / (Mathf.PI * 2f) + 0.5f, 1f) - 0.5f;
                            d = Mathf.Min(d, Mathf.Abs(Mathf.Abs(tooth) * 0.22f + Mathf.Abs(rr - 0.87f) - 0.065f));
                        }
                        if (rr > 0.19f && rr < 0.34f)
                            d = Mathf.Min(d, Mathf.Abs(rr - (0.26f + 0.055f * Mathf.Cos(ang * 8f))));
                        float n = Mathf.PerlinNoise(px * 0.29f + 17f, py * 0.29f + 41f);
                        float field = Mathf.PerlinNoise(px * 0.072f + 7f, py * 0.072f + 23f);
                        // Perlin jitter of at most ±0.003 roughens the line edges.
                        float jd = d + (n - 0.5f) * 0.006f;
                        // The solid line is fully opaque when jd is 0.0043 or less and fades to
                        // nothing at 0.011. For example, jd = 0.005 gives 0.006 × 150 = 0.9.
                        float body = Mathf.Clamp01((0.011f - jd) * 150f);
                        // The scorch halo reaches out to about 0.03 to 0.04 depending on the
                        // low-frequency field, and its strength varies between 0.35 and 0.70 of
                        // full.
                        float scorch = Mathf.Clamp01((0.03f + field * 0.01f - jd) * 38f) * (0.35f + 0.35f * field);
                        // Everything outside radius 0.99 is cut to transparent, so the mark ends
                        // as a round disc.
                        float disc = rr < 0.99f ? 1f : 0f;
                        float coverage = Mathf.Max(body * 0.94f, scorch) * disc;
                        Color ash = Color.Lerp(new Color(0.150f, 0.074f, 0.031f), new Color(0.065f, 0.032f, 0.017f), n);
                        Color center = Color.Lerp(new Color(0.025f, 0.016f, 0.011f), new Color(0.072f, 0.036f, 0.018f), n);
                        Color c = Color.Lerp(ash, center, body);
                        c.a = coverage;
                        pixels[py * res + px] = c;
                        // Embers appear only where a second noise value rises above 0.64 and the
                        // field rises above 0.42. Within those patches they sit on the line
                        // centres, peaking near jd = 0.004.
                        float emberField = Mathf.Clamp01((Mathf.PerlinNoise(px * 0.23f + 77f, py * 0.23f + 13f) - 0.64f) * 9f) *
                            Mathf.Clamp01((field - 0.42f) * 5f);
                        float core = Mathf.Clamp01((0.008f - Mathf.Abs(jd - 0.004f)) * 160f) * emberField * disc;
                        embers[py * res + px] = new Color(1f, 0.22f + 0.29f * n, 0.035f, core * 0.95f);
                    }
                }
                tex.SetPixels(pixels);
                tex.Apply();
                emberTex.SetPixels(embers);
                emberTex.Apply();
                markMaterial = new UnityEngine.Material(markShader);
                markMaterial.mainTexture = tex;
                markMaterial.color = UnityEngine.Color.white;
                emberMaterial = new UnityEngine.Material(markShader);
                emberMaterial.mainTexture = emberTex;
                emberMaterial.color = UnityEngine.Color.white;
            }
            var mark = new UnityEngine.GameObject("BifrostTemporaryGroundMark");
            mark.transform.position = pos;
            var filter = mark.AddComponent<UnityEngine.MeshFilter>();
            var renderer = mark.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = markMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            const int cells = 96;
            var verts = new UnityEngine.Vector3[(cells + 1) * (cells + 1)];
            var uvs = new UnityEngine.Vector2[verts.Length];
            var valid = new bool[verts.Length];
            var tris = new System.Collections.Generic.List<int>(cells * cells * 6);
            // Height comes from a raycast on the terrain layer when that layer exists; when it
            // does not, ZoneSystem's ground height is used instead. Vertices with no usable height
            // are marked invalid.
            int ground = UnityEngine.LayerMask.GetMask("terrain");
            for (int row = 0; row <= cells; row++)
            {
                for (int col = 0; col <= cells; col++)
                {
                    int index = row * (cells + 1) + col;
                    // A 97x97 grid from -6 to +6 m, spaced 0.125 m apart, centred on pos.
                    float x = (col / (float)cells - 0.5f) * 12f;
                    float z = (row / (float)cells - 0.5f) * 12f;
                    var probe = new UnityEngine.Vector3(pos.x + x, pos.y, pos.z + z);
                    float h = 0f;
                    if (ground != 0 && UnityEngine.Physics.Raycast(probe + UnityEngine.Vector3.up * 256f,
                        UnityEngine.Vector3.down, out UnityEngine.RaycastHit hit, 512f, ground,
                        UnityEngine.QueryTriggerInteraction.Ignore))
                    { h = hit.point.y; valid[index] = Finite(h); }
                    else if (ground == 0 && ZoneSystem.instance != null &&
                        ZoneSystem.instance.GetGroundHeight(probe + UnityEngine.Vector3.up * 256f, out h))
                    { valid[index] = Finite(h); }
                    // Vertices sit just above the sampled ground, relative to pos.y; invalid
                    // vertices get a placeholder height and are left out of every triangle.
                    verts[index] = new UnityEngine.Vector3(x, valid[index] ? h - pos.y + 0.045f : 0f, z);
                    uvs[index] = new UnityEngine.Vector2(col / (float)cells, row / (float)cells);
                }
            }
            for (int row = 0; row < cells; row++)
            {
                for (int col = 0; col < cells; col++)
                {
                    // Each cell is split into two triangles; a is the cell's lower-left vertex and
                    // b is the vertex one row up.
                    int a = row * (cells + 1) + col, b = a + cells + 1;
                    AddMarkTriangle(tris, verts, valid, a, b, a + 1);
                    AddMarkTriangle(tris, verts, valid, a + 1, b, b + 1);
                }
            }
            // When every triangle was dropped, the empty object is destroyed and no mark is left.
            if (tris.Count == 0) { UnityEngine.Object.Destroy(mark); return; }
            var mesh = new UnityEngine.Mesh();
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            filter.sharedMesh = mesh;
            // The ember layer reuses the same mesh, raised 0.012 m, so it follows the terrain
            // exactly.
            var emberSurface = new UnityEngine.GameObject("BifrostScorchEmbers");
            emberSurface.transform.SetParent(mark.transform, false);
            emberSurface.transform.localPosition = UnityEngine.Vector3.up * 0.012f;
            emberSurface.AddComponent<UnityEngine.MeshFilter>().sharedMesh = mesh;
            var emberRenderer = emberSurface.AddComponent<UnityEngine.MeshRenderer>();
            emberRenderer.sharedMaterial = emberMaterial;
            emberRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            emberRenderer.receiveShadows = false;
            // The scorch renderer, the mesh and the ember renderer are handed to
            // StormBifrostMarkFade.
            var fade = mark.AddComponent<StormBifrostMarkFade>();
            fade.Init(renderer, mesh, emberRenderer);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[BIFROST][MARK] " + e.Message);
        }
    }
    /// <summary>
    /// Drops any triangle that touches an invalid sample or whose corners differ in height by more
    /// than 1.5 m. For example, corners at 0.1, 0.4 and 2.0 differ by 1.9 and are skipped, which
    /// keeps the mark from stretching down cliffs.
    /// </summary>
    private static void AddMarkTriangle(System.Collections.Generic.List<int> tris,
        UnityEngine.Vector3[] verts, bool[] valid, int a, int b, int c)
    {
        if (!valid[a] || !valid[b] || !valid[c]) { return; }
        if (Mathf.Max(verts[a].y, Mathf.Max(verts[b].y, verts[c].y)) - Mathf.Min(verts[a].y, Mathf.Min(verts[b].y, verts[c].y)) > 1.5f)
        { return; }
        tris.Add(a); tris.Add(b); tris.Add(c);
    }
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    /// <summary>
    /// Shows the text on screen only when the context has a player, but always writes it to the
    /// log.
    /// </summary>
    private static void Tell(ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityContext c, string s)
    {
        if (c.Player != null)
        {
            c.Messages.Show(c.Player, s, 0L, 0f);
        }
        UnityEngine.Debug.Log("[BIFROST] " + s);
    }
    /// <summary>
    /// Tears down the armed ring and any charge. If a charge had started, it first sends code 5
    /// through StormMultiplayerVisual at the ring centre. The destination and the arrival watch are
    /// kept.
    /// </summary>
    private static void Clear()
    {
        if (start >= 0f && owner != null)
        {
            StormMultiplayerVisual.Send(5, origin, UnityEngine.Vector3.zero, default);
        }
        if (chargeBeam != null)
        {
            UnityEngine.Object.Destroy(chargeBeam);
        }
        if (readyRing != null) { UnityEngine.Object.Destroy(readyRing); }
        readyRing = null;
        chargeBeam = null;
        armed = false;
        ringNonce = 0;
        start = -1f;
        owner = null;
        token = null;
    }
    /// <summary>
    /// A full reset: arming, destination, guest invitation and arrival watch.
    /// </summary>
    internal static void Reset()
    {
        Clear();
        ClearDestination();
        GuestClear();
        arrival = null;
        arrivalDeadline = 0f;
        returning = false;
        recoveryWarned = false;
    }
    /// <summary>
    /// The item must have quality 7 or 8, pass IsStormbreaker, be bound to this player, and carry
    /// no quarantine entry in its custom data.
    /// </summary>
    private static bool ValidWeapon(Player p, ItemDrop.ItemData i)
    {
        return p != null && i != null && (i.m_quality == 7 || i.m_quality == 8) &&
            StormRecallMemory.IsStormbreaker(i) &&
            ValheimMjolnir.Items.MjolnirItemIdentity.IsBoundTo(i, p) &&
            !i.m_customData.ContainsKey("com.jalledex.valheimmjolnir.quarantine");
    }
    /// <summary>
    /// allowAttack lets the caster arm and charge in the middle of a swing; the guest path uses the
    /// default, so a guest who is attacking cannot travel.
    /// </summary>
    private static bool SafeSource(Player p, bool allowAttack = false)
    {
        return p != null && !p.IsDead() && !p.IsTeleporting() && !p.InInterior() &&
            p.transform.position.y < 3000f && p.IsOnGround() && !p.IsAttached() &&
            !p.IsSwimming() && (allowAttack || !p.InAttack()) && !p.IsStaggering();
    }
    /// <summary>
    /// Checks only the horizontal coordinates (finite, and within 10000 m of the world centre) plus
    /// the presence of the world systems and the water-level field; the clicked height is never
    /// used.
    /// </summary>
    private static bool MapValid(Vector3 raw)
    {
        return Finite(raw.x) && Finite(raw.z) && new Vector2(raw.x, raw.z).magnitude < 10000f &&
            WorldGenerator.instance != null && ZoneSystem.instance != null && Water != null;
    }
    /// <summary>
    /// Uses the generator's height first, then the loaded heightmap's real ground height when a
    /// heightmap exists here. It rejects ground below water level plus 2 m, above 1000 m, or on
    /// lava. For example, with water at w, ground at w + 1.5 is rejected.
    /// </summary>
    private static bool DrySample(Vector3 raw, out float y)
    {
        y = 0f;
        if (!MapValid(raw)) { return false; }
        float water = (float)Water.GetValue(ZoneSystem.instance);
        y = WorldGenerator.instance.GetHeight(raw.x, raw.z);
        if (!Finite(y) || y > 1000f) { return false; }
        var probe = new Vector3(raw.x, y, raw.z);
        Heightmap heightmap = Heightmap.FindHeightmap(probe);
        if (heightmap != null && ZoneSystem.instance.GetGroundHeight(probe, out float actual) && Finite(actual))
        { y = actual; }
        probe.y = y;
        if (y < water + 2f || y > 1000f) { return false; }
        if (ZoneSystem.IsLavaPreHeightmap(probe, 0.1f) || ZoneSystem.instance.IsLava(probe, false) ||
            heightmap != null && heightmap.GetLava(probe) > 0.1f) { return false; }
        return true;
    }
    /// <summary>
    /// Accepts a point only if it and 32 neighbours, on rings at 2.5 m and 5 m, are all dry and
    /// within 2.5 m of the centre's height, and a player-sized capsule at the spot hits nothing.
    /// For example, a centre at 40 m with one neighbour at 43 m fails.
    /// </summary>
    private static bool TryGround(Vector3 raw, out Vector3 point)
    {
        point = raw;
        if (!DrySample(raw, out float center)) { return false; }
        foreach (float distance in new[] { 2.5f, 5f })
        {
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI * 2f / 16f;
                if (!DrySample(raw + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance), out float h) ||
                    Mathf.Abs(h - center) > 2.5f) { return false; }
            }
        }
        Vector3 arrival = new Vector3(raw.x, center + 0.65f, raw.z);
        int mask = UnityEngine.LayerMask.GetMask("piece", "static_solid", "Default");
        // The capsule starts 0.4 m above the test point, which is itself 0.65 m above the ground,
        // and rises 1.2 m from there. Trigger colliders are ignored, and any piece, solid static
        // object or default-layer collider blocks the landing.
        if (mask != 0 && UnityEngine.Physics.CheckCapsule(arrival + Vector3.up * 0.4f, arrival + Vector3.up * 1.6f, 0.35f,
            mask, UnityEngine.QueryTriggerInteraction.Ignore)) { return false; }
        // The returned point is 1.5 m above the ground.
        point = new Vector3(raw.x, center + 1.5f, raw.z);
        return true;
    }
    /// <summary>
    /// Tries the exact point first. Otherwise it searches outward ring by ring and stops at the
    /// first ring that holds any valid point, then spends six shrinking passes pulling that point
    /// back toward the requested spot.
    /// </summary>
    private static bool Resolve(Vector3 raw, out Vector3 point)
    {
        point = raw;
        if (!MapValid(raw)) { return false; }
        if (TryGround(raw, out point)) { return true; }
        Vector3 best = raw; float bestDistance = float.MaxValue;
        // The rings widen as they go: every 8 m up to 64 m, every 32 m up to 256 m, every 96 m up
        // to 1024 m, then every 256 m up to 4096 m. Rings up to 64 m take 24 samples; wider rings
        // take 48.
        for (float distance = 8f; distance <= 4096f;
            distance = distance < 64f ? distance + 8f : distance < 256f ? distance + 32f : distance < 1024f ? distance + 96f : distance + 256f)
        {
            int count = distance <= 64f ? 24 : 48;
            for (int i = 0; i < count; i++)
            {
                float angle = Mathf.PI * 2f * i / count;
                if (TryGround(raw + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance), out Vector3 candidate))
                {
                    // The first hit on a ring, in angle order, is taken, so the starting point is
                    // not necessarily the closest spot on that ring.
                    best = candidate; bestDistance = Horizontal(raw, candidate); break;
                }
            }
            if (bestDistance < float.MaxValue) { break; }
        }
        // No valid ground within 4096 m means no landing at all.
        if (bestDistance == float.MaxValue) { return false; }
        // Steps of 64, 32, 16, 8, 4 and 2 m around the current best; a candidate replaces it only
        // if it is closer to the request and passes TryGround. For example, a point in a lake
        // first found at 96 m can creep toward the nearer shore.
        for (float step = 64f; step >= 2f; step *= 0.5f)
        {
            Vector3 center = best;
            for (int i = 0; i < 16; i++)
            {
                float angle = Mathf.PI * 2f * i / 16f;
                Vector3 candidate = center + new Vector3(Mathf.Cos(angle) * step, 0f, Mathf.Sin(angle) * step);
                float distance = Horizontal(raw, candidate);
                if (distance < bestDistance && TryGround(candidate, out Vector3 refined))
                {
                    best = refined; bestDistance = distance;
                }
            }
        }
        point = best;
        UnityEngine.Debug.Log("[BIFROST][LANDING] requested=" + raw + " resolved=" + point + " adjusted=" + bestDistance.ToString("F1") + "m");
        return true;
    }
    /// <summary>
    /// Creates a child line in local space that reads the cached beamMaterial field, so
    /// BeamMaterial must already have succeeded, as it has in MakeRing and Beam.
    /// </summary>
    private static UnityEngine.LineRenderer CreateLine(UnityEngine.GameObject root, string name, UnityEngine.Color tint,
        float width, int points)
    {
        var child = new UnityEngine.GameObject(name);
        child.transform.SetParent(root.transform, false);
        var line = child.AddComponent<UnityEngine.LineRenderer>();
        line.sharedMaterial = beamMaterial;
        line.useWorldSpace = false;
        line.positionCount = points;
        line.startWidth = width;
        line.endWidth = width;
        line.numCapVertices = 4;
        line.numCornerVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.startColor = tint;
        line.endColor = tint;
        return line;
    }
    /// <summary>
    /// Seven tints; BuildColumn uses Colors[0..6] for the spokes and one curtain and ribbon per
    /// entry.
    /// </summary>
    private static readonly UnityEngine.Color[] Colors = new UnityEngine.Color[]{
        new UnityEngine.Color(0.570f,0.22f,1f),new UnityEngine.Color(0.80f,0.44f,1f),
        new UnityEngine.Color(0.38f,0.48f,1f),new UnityEngine.Color(0.92f,0.62f,1f),
        new UnityEngine.Color(0.40f,0.87f,1f),new UnityEngine.Color(1f,0.84f,0.54f),
        new UnityEngine.Color(0.93f,0.86f,1f)};
    /// <summary>
    /// The halo and core are straight 110 m verticals set here. The spokes, curtains, ribbons and
    /// ground rings get only their point counts here; Beam calls motion.Refresh(0f) right after.
    /// </summary>
    private static void BuildColumn(UnityEngine.GameObject root, StormBifrostVisual motion)
    {
        var halo = CreateLine(root, "BifrostOuterHalo", new UnityEngine.Color(0.65f, 0.75f, 1f, 0.16f), 7f, 2);
        halo.SetPosition(0, UnityEngine.Vector3.up * 0.05f);
        halo.SetPosition(1, UnityEngine.Vector3.up * 110f);
        var core = CreateLine(root, "BifrostWhiteCore", new UnityEngine.Color(1f, 0.98f, 0.91f, 0.94f), 1.4f, 2);
        core.SetPosition(0, UnityEngine.Vector3.up * 0.05f);
        core.SetPosition(1, UnityEngine.Vector3.up * 110f);
        motion.Halo = halo; motion.Core = core;
        // Fills motion.Spokes, Stripes and Ribbons at indexes 0 to 6 and motion.Rings at 0 to 2.
        for (int i = 0; i < 7; i++)
        {
            var spoke = CreateLine(root, "BifrostGroundSpoke" + i, Colors[i], 0.4f, 3);
            motion.Spokes[i] = spoke;
        }
        for (int i = 0; i < Colors.Length; i++)
        {
            UnityEngine.Color tint = Colors[i]; tint.a = 0.95f;
            var ribbon = CreateLine(root, "BifrostCurtain" + i, tint, 1.5f, 3);
            var fold = CreateLine(root, "BifrostRibbon" + i, tint, 0.32f, 25);
            motion.Stripes[i] = ribbon; motion.Ribbons[i] = fold;
        }
        for (int i = 0; i < 3; i++)
        {
            var ring = CreateLine(root, "BifrostGroundRing" + i, new UnityEngine.Color(0.95f, 0.97f, 1f, 0.85f), 0.13f, 65);
            motion.Rings[i] = ring;
        }
        var glowChild = new UnityEngine.GameObject("BifrostImpactLight");
        glowChild.transform.SetParent(root.transform, false);
        glowChild.transform.localPosition = UnityEngine.Vector3.up * 2f;
        var glow = glowChild.AddComponent<UnityEngine.Light>();
        glow.type = UnityEngine.LightType.Point;
        glow.color = new UnityEngine.Color(0.70f, 0.42f, 1f);
        glow.range = 14f;
        glow.intensity = 2f;
        glow.shadows = UnityEngine.LightShadows.None;
        motion.Glow = glow;
    }
    /// <summary>
    /// Entry points for effects triggered from other clients; RemoteBeam never passes a damage
    /// owner, so remote beams never get a damage component.
    /// </summary>
    internal static UnityEngine.GameObject RemoteBeam(UnityEngine.Vector3 pos, float seconds, bool charging)
    {
        return Beam(pos, seconds, charging);
    }
    internal static void RemoteMark(UnityEngine.Vector3 pos)
    {
        GroundMark(pos);
    }
    /// <summary>
    /// Builds one beam column and destroys it after the given number of seconds. A damage component
    /// is added only when damageOwner is the local player; it lasts 5 s for a charging beam and the
    /// full duration otherwise.
    /// </summary>
    private static UnityEngine.GameObject Beam(UnityEngine.Vector3 pos, float seconds, bool charging, Player damageOwner = null)
    {
        UnityEngine.GameObject root = null;
        try
        {
            if (BeamMaterial() == null)
            {
                return null;
            }
            root = new UnityEngine.GameObject("StormBifrostViolet");
            root.transform.position = pos;
            var motion = root.AddComponent<StormBifrostVisual>();
            motion.Charging = charging; motion.Duration = seconds; motion.Began = Time.unscaledTime;
            BuildColumn(root, motion); motion.Refresh(0f);
            if (damageOwner != null && damageOwner == Player.m_localPlayer)
                root.AddComponent<StormBifrostBeamDamage>().Init(damageOwner, charging ? 5f : seconds, RingRadius);
            UnityEngine.Object.Destroy(root, seconds);
            return root;
        }
        catch (Exception e)
        {
            // When building fails, the partly built root is destroyed and the caller gets null;
            // Clear and WatchTravel can handle a null chargeBeam or result.
            if (root != null) { UnityEngine.Object.Destroy(root); }
            UnityEngine.Debug.LogWarning("[BIFROST] visual: " + e.Message);
            return null;
        }
    }
    /// <summary>
    /// Shows "Traveling" while the player is under the arrival watch. For an armed caster it shows
    /// the depart key, then the countdown, then "Finish attack" once the charge is done but a swing
    /// is still running, which is the same wait TickInternal applies.
    /// </summary>
    internal static string Hud(Player p, float remaining)
    {
        if (arrival == p) { return "Traveling"; }
        if (armed && owner == p)
        {
            if (start < 0f) { return KeyName(2) + ": depart"; }
            if (Time.time - start < ChargeSeconds || !p.InAttack()) { return "Charge " + StormLegacyHud.TimeLeft(ChargeSeconds - (Time.time - start)); }
            return "Finish attack";
        }
        return StormLegacyHud.Cooldown(remaining);
    }
    /// <summary>
    /// Any exception tears down the armed ring and reports the tick as unhandled; the destination
    /// and arrival watch stay as they are.
    /// </summary>
    internal static bool Tick(ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityContext c, bool busy)
    {
        try { return TickInternal(c, busy); }
        catch (Exception e) { Clear(); UnityEngine.Debug.LogWarning("[BIFROST] trial rejected: " + e); return false; }
    }

    /// <summary>
    /// Starts the arrival watch for one player: protection for Durability seconds, a 45-second
    /// deadline to finish teleporting, and the first progress log after 5 seconds.
    /// </summary>
    private static void TrackArrival(Player p, Vector3 destination, Vector3 departure, Quaternion rotation, bool canDamage)
    {
        arrivalCanDamage = canDamage;
        arrival = p; landingAttempts = 0; protectionUntil = Time.unscaledTime + Durability;
        arrivalTarget = destination; departurePoint = departure; departureRotation = rotation;
        returning = false; recoveryWarned = false;
        arrivalDeadline = Time.unscaledTime + 45f; nextTravelLog = Time.unscaledTime + 5f;
    }
    /// <summary>
    /// Only the local player is handled. Guest upkeep runs first, then the arrival watch, which has
    /// three phases: still teleporting, landed on a checked destination, and landed after a return.
    /// </summary>
    internal static void WatchTravel(Player p)
    {
        if (p != Player.m_localPlayer) { return; }
        GuestTick(p);
        if (arrival == null || p != arrival) { return; }
        if (p.IsDead()) { arrival = null; returning = false; return; }
        // While the teleport is still running, progress is logged every 10 seconds, and the
        // deadline is checked.
        if (p.IsTeleporting())
        {
            float now = Time.unscaledTime;
            if (now >= nextTravelLog)
            {
                nextTravelLog = now + 10f;
                UnityEngine.Debug.Log("[BIFROST][TRAVEL] pos=" + p.transform.position + " target=" + arrivalTarget +
                    " nativeTimer=" + TeleportTimer?.GetValue(p) + " returning=" + returning);
            }
            if (now >= arrivalDeadline)
            {
                // A return trip that also times out is only logged, once; the native teleport is
                // left to finish on its own.
                if (returning)
                {
                    if (!recoveryWarned)
                    {
                        recoveryWarned = true;
                        UnityEngine.Debug.LogWarning("[BIFROST] departure area also has not loaded; native transition retained. Relog may be necessary.");
                    }
                }
                else if (TeleportTarget == null || TeleportRotation == null || TeleportTimer == null)
                {
                    if (!recoveryWarned)
                    {
                        recoveryWarned = true;
                        UnityEngine.Debug.LogWarning("[BIFROST] recovery fields unavailable; native transition retained.");
                    }
                    return;
                }
                else
                {
                    // Points the player's pending teleport at the departure point by writing its
                    // private target and rotation fields, zeroes its timer, and allows another 45
                    // seconds.
                    TeleportTarget.SetValue(p, departurePoint);
                    TeleportRotation.SetValue(p, departureRotation);
                    TeleportTimer.SetValue(p, 0f);
                    arrivalTarget = departurePoint; returning = true;
                    arrivalDeadline = now + 45f;
                    UnityEngine.Debug.LogWarning("[BIFROST] destination timed out after 45s; attempting native return to " + departurePoint);
                }
            }
            return;
        }

        // Return trips skip the landing check; a forward landing must not be in lava and must pass
        // TryGround at the player's actual position.
        if (!returning)
        {
            if (p.InLava() || !TryGround(p.transform.position, out Vector3 accepted))
            {
                UnityEngine.Debug.LogWarning("[BIFROST][LANDING] actual landing failed safety check at " + p.transform.position);
                // At most two corrections (landingAttempts 0 and 1), each only when Resolve finds
                // a point more than 2 m away and the teleport is accepted; otherwise the player is
                // sent back to the departure point.
                if (landingAttempts++ < 2 && Resolve(p.transform.position, out Vector3 corrected) &&
                    Horizontal(p.transform.position, corrected) > 2f &&
                    p.TeleportTo(corrected, departureRotation, true))
                {
                    arrivalTarget = corrected; arrivalDeadline = Time.unscaledTime + 45f; nextTravelLog = Time.unscaledTime + 5f;
                    UnityEngine.Debug.Log("[BIFROST][LANDING] redirecting to " + corrected);
                    return;
                }
                if (p.TeleportTo(departurePoint, departureRotation, true))
                {
                    returning = true; arrivalTarget = departurePoint;
                    arrivalDeadline = Time.unscaledTime + 45f;
                    UnityEngine.Debug.LogWarning("[BIFROST][LANDING] returning to departure after unsafe arrival.");
                }
                else
                {
                    // When even the return teleport is refused, the watch ends with a warning, and
                    // the player stays where they landed.
                    GuestMessage(p, "Bifrost could not verify a safe landing!");
                    arrival = null; returning = false;
                }
                return;
            }
        }

        // Landing within 15 m horizontally counts as arrival: it plays the landing beam, mark and
        // sound. The beam carries damage only for a caster's own forward trip.
        float delta = Horizontal(p.transform.position, arrivalTarget);
        if (delta < 15f)
        {
            StormMultiplayerVisual.Send(4, p.transform.position, UnityEngine.Vector3.zero, default);
            Beam(p.transform.position, ChargeSeconds, false, arrivalCanDamage && !returning ? p : null);
            GroundMark(p.transform.position);
            StormMotionAudio.Bifrost(p.transform.position, false);
            UnityEngine.Debug.Log("[BIFROST] " + (returning ? "return to departure verified" : "arrival verified") + " pos=" + p.transform.position + " distance=" + delta);
        }
        else UnityEngine.Debug.LogWarning("[BIFROST] native transition ended away from requested target distance=" + delta);
        // The watch ends whether or not the landing was near the target.
        arrival = null;
        returning = false;
    }
    /// <summary>
    /// Returns true when this tick was used by the ability (a message, an arming, a charge or a
    /// departure). While teleporting it returns whether this player is under the arrival watch, and
    /// while gameplay input is blocked it returns the armed state.
    /// </summary>
    private static bool TickInternal(ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityContext c, bool busy)
    {
        Player p = c.Player;
        // A watch left over from another player is dropped, so the static watch never follows the
        // wrong character.
        if (arrival != null && arrival != p) { arrival = null; returning = false; }
        if (p != null && p.IsTeleporting()) { return arrival == p; }
        if (p == null || p.IsDead()) { Clear(); return false; }
        if (selected && (selectedCharacter != p.GetPlayerID() || selectedScene != ZNetScene.instance))
        { Clear(); ClearDestination(); }
        if (selected) { EnsureMarker(); }
        // Arming is cancelled if the owner changed, the armed item was unequipped or swapped, or
        // it no longer passes ValidWeapon; the destination is kept.
        if (armed && (owner != p || p.RightItem != token || !ValidWeapon(p, token)))
        { Clear(); Tell(c, "Bifrost ring canceled; destination retained."); return false; }
        bool mapOpen = Minimap.IsOpen();
        // Selection needs the map open and a plain select press; the extra key checks keep a
        // fallback Ctrl+F8 or Shift+F8 press from also counting as select.
        if (mapOpen && SelectPressed() && !ActivatePressed() && !DepartPressed() &&
            ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.CanAcceptGameplayInput(p))
        {
            if (!OwnsTravelWeapon(p)) { Tell(c, "Carry your own Stormcaller to select a destination."); return true; }
            if (MapPoint == null || Minimap.instance == null) { Tell(c, "Bifrost map API unavailable."); return true; }
            // The mouse position is turned into a world point through the minimap's private
            // ScreenToWorldPoint.
            Vector3 clicked = (Vector3)MapPoint.Invoke(Minimap.instance, new object[] { UnityEngine.Input.mousePosition });
            // An invalid click also discards the previous destination, so the player is never left
            // with a stale target after a failed pick.
            if (!MapValid(clicked))
            { Clear(); ClearDestination(); Tell(c, "Invalid point; previous destination cleared. Choose another point."); return true; }
            Clear(); ClearDestination();
            waypoint = clicked; selected = true; selectedCharacter = p.GetPlayerID(); selectedScene = ZNetScene.instance; EnsureMarker();
            Tell(c, "Bifrost destination selected. Saved until logout.");
            UnityEngine.Debug.Log("[BIFROST][WAYPOINT] selected=" + waypoint);
            return true;
        }
        // Opening the map cancels an armed ring but keeps the destination.
        if (mapOpen) { if (armed) { Clear(); Tell(c, "Bifrost ring canceled; destination retained."); } return false; }
        if (!ValheimMjolnir.Gameplay.Abilities.MjolnirAbilityCommon.CanAcceptGameplayInput(p)) { return armed; }
        // While armed, the cancel input or a second activate press cancels the ring.
        if (armed && (c.Input.IsDown(c.Input.CancelAbility) || ActivatePressed()))
        { Clear(); Tell(c, "Bifrost ring canceled; destination retained."); return true; }
        if (!armed)
        {
            // ring means the activate key and solo means the depart key. Quality-8 tokens must use
            // activate, which opens a party ring; quality-7 tokens open a solo ring with activate,
            // or start charging at once with depart.
            bool ring = ActivatePressed();
            bool solo = DepartPressed();
            if (!ring && !solo) { return false; }
            if (!OwnsTravelWeapon(p)) { return false; }
            if (!selected) { Tell(c, "Select a Bifrost destination on the map first."); return true; }
            if (!ValidWeapon(p, p.RightItem)) { Tell(c, "Equip your own Stormcaller first."); return true; }
            if (p.RightItem.m_quality == 8 && solo && !ring) { Tell(c, "Summon the Bifrost ring first."); return true; }
            if (busy || !SafeSource(p, true)) { Tell(c, "Bifrost requires solid ground outdoors."); return true; }
            // owner and token are set before the resource checks, so the failure branch calls
            // Clear to drop them again.
            token = p.RightItem; owner = p;
            // The item must have at least Durability left, because a journey then takes that much
            // away.
            if (!c.Cooldowns.IsReady(Id) || token.m_durability < Durability || !c.Stamina.CanPay(p, Stamina))
            { Clear(); Tell(c, "Bifrost unavailable: cooldown, stamina or durability."); return true; }
            Vector3 destination;
            // The landing point is resolved now, so the player learns at arming time whether any
            // ground exists; a landing closer than 10 m horizontally is refused.
            if (!Resolve(waypoint, out destination) || Horizontal(p.transform.position, destination) < 10f)
            { Clear(); Tell(c, "No safe landing found, or destination too close. Select another point."); return true; }
            // For example, a waypoint that resolves 37.4 m away reports "Landing moved 37m".
            if (Horizontal(waypoint, destination) > 1f)
            { Tell(c, "Landing moved " + Mathf.RoundToInt(Horizontal(waypoint, destination)) + "m to safer ground."); }
            target = destination; origin = p.transform.position; armed = true;
            // Random.Range with int bounds excludes the upper bound, so the nonce falls between 1
            // and int.MaxValue - 1 and is never the zero that means "no ring".
            ringNonce = UnityEngine.Random.Range(1, int.MaxValue);
            ringExpires = Time.unscaledTime + RingLifetime; nextRingPulse = 0f;
            readyRing = MakeRing(origin);
            // A party ring broadcasts its invitation at once and then waits for the depart key.
            if (token.m_quality == 8)
            {
                SendRing(p); nextRingPulse = Time.unscaledTime + 1f;
                Tell(c, "Bifrost ring open. Gather your party, then " + KeyName(2) + " to depart.");
                return true;
            }
            // A solo ring opened with activate waits for the depart key like a party ring, but
            // sends no invitations.
            if (!solo) { Tell(c, "Bifrost ready (solo). Press " + KeyName(2) + " to depart."); return true; }
            start = Time.time;
            StormMultiplayerVisual.Send(2, origin, UnityEngine.Vector3.zero, default);
            chargeBeam = Beam(origin, ChargeSeconds + 0.2f, true, p);
            StormMotionAudio.Bifrost(origin, true);
            return true;
        }
        // An armed ring is cancelled when the player is busy, fails SafeSource, leaves the ring,
        // or has left an uncharged ring waiting longer than RingLifetime (60 s).
        if (busy || !SafeSource(p, true) || !InRing(p.transform.position, origin) ||
            (start < 0f && Time.unscaledTime > ringExpires))
        {
            UnityEngine.Debug.Log("[BIFROST][CANCEL] busy=" + busy + " safe=" + SafeSource(p, true) +
                " attack=" + p.InAttack() + " inside=" + InRing(p.transform.position, origin) +
                " charging=" + (start >= 0f));
            Clear(); Tell(c, "Bifrost ring canceled."); return false;
        }
        // Re-sending once per second keeps each guest's 3-second window refreshed for as long as
        // the ring exists.
        if (token.m_quality == 8 && Time.unscaledTime >= nextRingPulse) { SendRing(p); nextRingPulse = Time.unscaledTime + 1f; }
        if (start < 0f)
        {
            if (!DepartPressed()) { return true; }
            start = Time.time;
            StormMultiplayerVisual.Send(2, origin, UnityEngine.Vector3.zero, default);
            chargeBeam = Beam(origin, ChargeSeconds + 0.2f, true, p);
            StormMotionAudio.Bifrost(origin, true);
            Tell(c, "Bifrost departing in " + Mathf.RoundToInt(ChargeSeconds) + " seconds. Stay inside the ring!");
            return true;
        }
        // The charge counts ChargeSeconds of Time.time; after that, departure still waits until
        // any running attack ends.
        if (Time.time - start < ChargeSeconds) { return true; }
        if (p.InAttack()) { return true; }
        Vector3 point;
        // Every condition is checked again at the moment of departure, and the waypoint is
        // resolved again, because ground, resources and cooldown may have changed during the wait.
        if (token.m_durability < Durability || !c.Stamina.CanPay(p, Stamina) ||
            !c.Cooldowns.IsReady(Id) || !selected || !Resolve(waypoint, out point) ||
            Horizontal(p.transform.position, point) < 10f)
        { Clear(); Tell(c, "Bifrost canceled: destination or resources no longer valid."); return true; }
        // Values still needed are copied first, because Clear nulls token and zeroes ringNonce.
        ItemDrop.ItemData traveling = token;
        Vector3 oldPoint = p.transform.position;
        Quaternion oldRot = p.transform.rotation;
        Vector3 party = origin;
        int nonce = ringNonce;
        bool multiplayer = traveling.m_quality == 8;
        Clear();
        // When the native teleport refuses, nothing is spent: no cooldown, no stamina and no
        // durability.
        if (!p.TeleportTo(point, oldRot, true))
        { Tell(c, "The native teleport system rejected this journey."); return true; }
        // Costs are applied only after the teleport has been accepted.
        c.Cooldowns.Start(Id, CooldownSeconds);
        TrackArrival(p, point, oldPoint, oldRot, true);
        c.Stamina.Pay(p, Stamina);
        // Durability drops by Durability and is clamped at zero; arming required at least that
        // much, so a full cost is always taken.
        traveling.m_durability = Mathf.Max(0f, traveling.m_durability - Durability);
        try { StormRecallMemory.Save(p, traveling); }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[BIFROST] durability snapshot: " + e.Message); }
        // The party is asked to leave only after the caster's own teleport is accepted, and it is
        // sent the caster's resolved point, from which each guest adds their own offset.
        if (multiplayer) { SendParty(p, nonce, party, point); }
        StormMultiplayerVisual.Send(3, oldPoint, UnityEngine.Vector3.zero, default);
        Beam(oldPoint, 4f, false, p);
        GroundMark(oldPoint);
        StormMotionAudio.Bifrost(oldPoint, false);
        // The logged stamina and cooldown are scaled by StormDamage.CostFactor for the item's
        // quality, while the Pay and Start calls above pass the base constants.
        UnityEngine.Debug.Log("[BIFROST] native teleport accepted from=" + oldPoint + " to=" + point +
            " stamina=" + (Stamina * StormDamage.CostFactor(traveling.m_quality)) +
            " durability=" + Durability + " cooldown=" + (CooldownSeconds * StormDamage.CostFactor(traveling.m_quality)));
        return true;
    }
}
