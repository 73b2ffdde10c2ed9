/*
 * Shares root staff effects with other players and draws the ability status panel. Every half
 * second the local player's Tick broadcasts its remaining shield time and scans nearby non-player
 * characters for a root expiry that their owner wrote into the ZDO through PublishRoots. StartShot
 * and EndShot send numbered shot messages, and ReceiveShot turns them into GrootRemoteShot objects
 * that fly on the receiving client. Observer shields are kept per sender and dropped once their
 * updates stop. StormLegacyHud keeps its panel settings in PlayerPrefs and takes storm ability
 * states through Update; Draw lays out the storm rows, the root staff rows and a lone shield line
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
    internal static class GrootRemoteVisual
    {
        /// <summary>
        /// The ZDO field holds the root expiry as a string of UTC ticks.
        /// </summary>
        private const string RootField = "FIT.Root Staff.RootVisualExpiry";
        /// <summary>
        /// Seen is measured in unscaled time and is used to detect stale updates, while Until is
        /// measured in scaled time and marks when the shield expires.
        /// </summary>
        private sealed class Shell { internal Player Target; internal GameObject Object; internal float Seen, Until; }
        /// <summary>
        /// Keyed by sender, so each sender has at most one observer shield.
        /// </summary>
        private static readonly Dictionary<long, Shell> shells = new Dictionary<long, Shell>();
        /// <summary>
        /// Remembers the last expiry string already spawned for each character, so one published
        /// value spawns its effect only once.
        /// </summary>
        private static readonly Dictionary<Character, string> rootStamps = new Dictionary<Character, string>();
        /// <summary>
        /// Live remote shot objects, keyed by "sender:id" from Key.
        /// </summary>
        private static readonly Dictionary<string, GameObject> shots = new Dictionary<string, GameObject>();
        private static float next; private static int shotId;
        private static string Key(long sender, int id) => sender + ":" + id;
        private static ZNetView View(Character c) => c == null ? null : c.GetComponent<ZNetView>();
        /// <summary>
        /// Only the owner of the character's ZNetView writes the field, setting an expiry 5 seconds
        /// ahead; the invariant culture lets long.TryParse read it on other clients.
        /// </summary>
        internal static void PublishRoots(Character c)
        {
            try
            {
                ZNetView v = View(c);
                if (v != null && v.IsValid() && v.IsOwner())
                    v.GetZDO().Set(RootField, DateTime.UtcNow.AddSeconds(5.0).Ticks.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[ROOT STAFF][NET] root publish: " + ex.Message); }
        }
        internal static void Shield(long sender, Player remote, float remaining)
        {
            // A remaining time of zero or less, or a missing or dead player, removes any shield
            // from this sender.
            if (remaining <= 0f || remote == null || remote.IsDead()) { ClearShield(sender); return; }
            // A new shell is built when none exists, when it belongs to a different player, or
            // when its object has been destroyed. It is parented to the remote player one unit
            // above the origin.
            Shell shell; if (!shells.TryGetValue(sender, out shell) || shell.Target != remote || shell.Object == null)
            {
                ClearShield(sender); GameObject g = new GameObject("Root Staff remote protection");
                g.transform.SetParent(remote.transform, false); g.transform.localPosition = Vector3.up;
                // If Build throws, the partly built object is destroyed and the exception is
                // rethrown, so shells never holds a half-built shell.
                try { GrootProtectionShell.Build(g); } catch { UnityEngine.Object.Destroy(g); throw; }
                shell = new Shell { Target = remote, Object = g }; shells[sender] = shell;
                UnityEngine.Debug.Log("[ROOT STAFF][NET] observer shield created");
            }
            // Every call refreshes Seen and resets Until, capped at 300 seconds; for example,
            // remaining 12 gives Until = Time.time + 12.
            shell.Seen = Time.unscaledTime; shell.Until = Time.time + Mathf.Clamp(remaining, 0f, 300f);
        }
        private static void ClearShield(long sender)
        {
            Shell s; if (shells.TryGetValue(sender, out s) && s.Object != null) UnityEngine.Object.Destroy(s.Object);
            shells.Remove(sender);
        }
        /// <summary>
        /// The id cycles through 1..1,000,000, matching the range ReceiveShot accepts; 1,000,000
        /// wraps to 1. It travels as extra.x, which a float holds exactly at this size, with
        /// gravity in extra.y.
        /// </summary>
        internal static int StartShot(Vector3 pos, Vector3 velocity, float gravity)
        { shotId = unchecked(shotId % 1_000_000) + 1; StormMultiplayerVisual.Send(202, pos, velocity, new Vector3(shotId, gravity, 0f)); return shotId; }
        /// <summary>
        /// An id of 0 sends nothing. A hit sends kind 203 and a miss sends 204.
        /// </summary>
        internal static void EndShot(int id, Vector3 pos, bool hit)
        { if (id != 0) StormMultiplayerVisual.Send(hit ? 203 : 204, pos, Vector3.zero, new Vector3(id, 0f, 0f)); }
        internal static void ReceiveShot(long sender, int kind, Vector3 a, Vector3 b, Vector3 extra)
        {
            // The id is recovered from its float form by rounding; values outside the sent range
            // are ignored.
            int id = Mathf.RoundToInt(extra.x); if (id < 1 || id > 1_000_000) return;
            // Any existing visual under this key is destroyed first, so an end message, or a
            // repeated start, replaces the shot in flight.
            string k = Key(sender, id); GameObject old; if (shots.TryGetValue(k, out old) && old != null) UnityEngine.Object.Destroy(old); shots.Remove(k);
            // Kind 203 plays the impact at the end position; kind 204 only removes the shot.
            if (kind == 203) { GrootShotFeedback.Impact(a); return; }
            // A start message is accepted only when its speed lies between 1 and 50 (squared, 1 to
            // 2500).
            if (kind != 202 || b.sqrMagnitude < 1f || b.sqrMagnitude > 2500f) return;
            GameObject root = new GameObject("Root Staff remote root shot"); root.transform.position = a;
            // Aligns the object's up axis with the direction of flight.
            root.transform.rotation = Quaternion.FromToRotation(Vector3.up, b.normalized);
            try
            {
                GameObject roots = new GameObject("Root Staff remote tumbling roots"); roots.transform.SetParent(root.transform, false);
                StormModel.BuildRootShot(roots);
                // Gravity is clamped to 0..1 and acts as a multiplier on 9.81 in GrootRemoteShot.
                GrootRemoteShot s = root.AddComponent<GrootRemoteShot>(); s.Visual = roots.transform; s.Velocity = b; s.Gravity = Mathf.Clamp(extra.y, 0f, 1f);
                GrootShotFeedback.LaunchVisual(root, a, b.normalized); GrootShotFeedback.Sound(a, false);
                shots[k] = root;
            }
            catch (Exception ex) { UnityEngine.Object.Destroy(root); UnityEngine.Debug.LogWarning("[ROOT STAFF][NET] root shot visual: " + ex.Message); }
        }
        /// <summary>
        /// Runs at most twice per second in unscaled time, whatever the caller's frame rate.
        /// </summary>
        internal static void Tick(Player local)
        {
            if (Time.unscaledTime < next) return; next = Time.unscaledTime + .5f;
            try
            {
                float remaining = local.IsDead() ? 0f : GrootPowers.ProtectionLeft(local);
                // Kind 200 carries the remaining shield time in velocity.x. A dead player sends 0,
                // which makes observers clear the shield.
                StormMultiplayerVisual.Send(200, local.transform.position, new Vector3(remaining, 0f, 0f), default(Vector3));
                foreach (long sender in shells.Keys.ToArray())
                {
                    Shell s = shells[sender];
                    // A shield is dropped when its target is gone or dead, its object is
                    // destroyed, no update has arrived for 3 seconds, or its time has run out.
                    if (s.Target == null || s.Target.IsDead() || s.Object == null || Time.unscaledTime - s.Seen > 3f || Time.time >= s.Until)
                        ClearShield(sender);
                }
                // Shots that destroyed themselves compare equal to null under Unity's rules and
                // are pruned here.
                foreach (string k in shots.Keys.ToArray()) if (shots[k] == null) shots.Remove(k);
                foreach (Character c in rootStamps.Keys.ToArray())
                {
                    // Stamps are removed once the character is gone or dead or the expiry has
                    // passed, so a later publish can spawn again.
                    long old; if (c == null || c.IsDead() || !long.TryParse(rootStamps[c], out old) || old < DateTime.UtcNow.Ticks) rootStamps.Remove(c);
                }
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Only living non-player characters within 100 m are checked.
                    if (c == null || c.IsPlayer() || c.IsDead() || Vector3.Distance(local.transform.position, c.transform.position) > 100f) continue;
                    // Characters this client owns are skipped.
                    ZNetView v = View(c); if (v == null || !v.IsValid() || v.IsOwner()) continue;
                    string rawExpiry = v.GetZDO().GetString(RootField, ""); long ticks;
                    if (!long.TryParse(rawExpiry, out ticks)) continue;
                    // A tick is 100 ns, so 10,000,000 ticks make a second; an expiry published 5 s
                    // ahead gives 50,000,000 / 10,000,000 = 5.0.
                    double remainingRoots = (ticks - DateTime.UtcNow.Ticks) / 10000000.0;
                    // Expiries already past or more than 7 seconds ahead are ignored, and so is an
                    // unchanged string that was already spawned.
                    string old; if (remainingRoots <= 0 || remainingRoots > 7 || (rootStamps.TryGetValue(c, out old) && old == rawExpiry)) continue;
                    rootStamps[c] = rawExpiry;
                    GrootEntangleVisual.RemoteSpawn(c, (float)remainingRoots);
                }
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[ROOT STAFF][NET] tick: " + ex.Message); }
        }
    }

    internal sealed class GrootRemoteShot : MonoBehaviour
    {
        /// <summary>
        /// Velocity and Gravity are set by ReceiveShot right after AddComponent; age counts seconds
        /// since the first frame.
        /// </summary>
        internal Transform Visual; internal Vector3 Velocity; internal float Gravity; private float age;
        private void Update()
        {
            float dt = Time.deltaTime; age += dt;
            // The shot destroys itself after about 7.86 seconds, even if no end message arrives.
            if (age > 7.857143f) { Destroy(gameObject); return; }
            // Velocity is updated before position, so each frame's gravity already affects that
            // frame's movement.
            Velocity += Vector3.down * 9.81f * Gravity * dt;
            transform.position += Velocity * dt;
            // Orientation is left unchanged when the shot has almost stopped, which avoids
            // normalising a near-zero vector.
            if (Velocity.sqrMagnitude > .001f) transform.rotation = Quaternion.FromToRotation(Vector3.up, Velocity.normalized);
            // Tumbles the child visual at fixed rates per axis, independent of the parent's flight
            // orientation.
            if (Visual != null) Visual.localRotation = Quaternion.Euler(age * 470f, age * 760f, age * 290f);
        }
    }

    internal static class StormLegacyHud
    {
        /// <summary>
        /// Names indexes 0..7 line up with the states passed to Update; GrootNames indexes 0..5
        /// line up with the root staff states built in Draw.
        /// </summary>
        internal static readonly string[] Names = { "Throw / Recall", "Flight", "Enhanced Block", "Thunder Quake", "Lightning Strike", "Thunder Guard", "Bring the Thunder", "Summon the Bifrost" };
        internal static readonly string[] GrootNames = { "Root Shot", "Entangling Roots", "Healing Bloom", "Root Guardian", "Living Wood", "Durability" };
        private const string Prefix = "Stormbreaker.HUD.";
        /// <summary>
        /// Snapshot from the last Update. Draw ignores it for any other player or once it is more
        /// than 2 seconds old.
        /// </summary>
        private static Player owner; private static int tier; private static string[] states; private static float lastUpdate;
        private static Player blockOwner; private static float blockFlashUntil;
        private static GUIStyle style; private static int fontSize;
        /// <summary>
        /// Booleans are stored as int 1 or 0, and every setter saves PlayerPrefs at once.
        /// </summary>
        private static bool Get(string key, bool fallback) { return PlayerPrefs.GetInt(Prefix + key, fallback ? 1 : 0) != 0; }
        private static void Set(string key, bool value) { PlayerPrefs.SetInt(Prefix + key, value ? 1 : 0); PlayerPrefs.Save(); }
        private static float GetFloat(string key, float fallback) { return PlayerPrefs.GetFloat(Prefix + key, fallback); }
        private static void SetFloat(string key, float value) { PlayerPrefs.SetFloat(Prefix + key, value); PlayerPrefs.Save(); }
        internal static bool Enabled { get { return Get("Enabled", true); } set { Set("Enabled", value); } }
        internal static bool GrootEnabled { get { return Get("GrootEnabled", true); } set { Set("GrootEnabled", value); } }
        internal static bool GrootHeader { get { return Get("GrootHeader", true); } set { Set("GrootHeader", value); } }
        internal static bool GrootHideReady { get { return Get("GrootHideReady", false); } set { Set("GrootHideReady", value); } }
        internal static bool GrootVisible(int row) { return Get("GrootRow" + row, true); }
        internal static void SetGrootVisible(int row, bool value) { Set("GrootRow" + row, value); }
        internal static bool Header { get { return Get("Header", true); } set { Set("Header", value); } }
        internal static bool HideLocked { get { return Get("HideLocked", true); } set { Set("HideLocked", value); } }
        internal static bool HideReady { get { return Get("HideReady", false); } set { Set("HideReady", value); } }
        internal static bool Visible(int row) { return Get("Row" + row, true); }
        internal static void SetVisible(int row, bool value) { Set("Row" + row, value); }
        internal static float Scale { get { return GetFloat("Scale", 1f); } set { SetFloat("Scale", value); } }
        internal static float Opacity { get { return GetFloat("Opacity", .85f); } set { SetFloat("Opacity", value); } }
        /// <summary>
        /// Clamped to 0.1..1 on both read and write.
        /// </summary>
        internal static float MenuOpacity { get { return Mathf.Clamp(GetFloat("MenuOpacity", .88f), .1f, 1f); } set { SetFloat("MenuOpacity", Mathf.Clamp(value, .1f, 1f)); } }
        internal static float X { get { return GetFloat("X", 0f); } set { SetFloat("X", value); } }
        internal static float Y { get { return GetFloat("Y", 0f); } set { SetFloat("Y", value); } }
        /// <summary>
        /// Deleting the keys makes every getter return its default again. MenuOpacity is not in
        /// this list.
        /// </summary>
        internal static void Reset()
        {
            foreach (string k in new[] { "Enabled", "GrootEnabled", "GrootHeader", "GrootHideReady", "Header", "HideLocked", "HideReady", "Scale", "Opacity", "X", "Y" }) PlayerPrefs.DeleteKey(Prefix + k);
            for (int i = 0; i < 8; i++) PlayerPrefs.DeleteKey("Stormbreaker.HUD.Row" + i);
            for (int i = 0; i < 6; i++) PlayerPrefs.DeleteKey("Stormbreaker.HUD.GrootRow" + i);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// The block flash lasts 1.75 seconds and shows only while the flashed player is the
        /// panel's owner.
        /// </summary>
        internal static void FlashBlock(Player p) { blockOwner = p; blockFlashUntil = Time.unscaledTime + 1.75f; }
        private static bool BlockFlashing { get { return owner == blockOwner && Time.unscaledTime < blockFlashUntil; } }
        internal static void Update(Player p, int q, string[] values) { owner = p; tier = q; states = values; lastUpdate = Time.unscaledTime; }
        /// <summary>
        /// Rounds up to whole seconds: 0.2 gives "1s", 59.5 gives "1:00", and 125 gives "2:05".
        /// </summary>
        internal static string TimeLeft(float seconds)
        {
            int wholeSeconds = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            if (wholeSeconds < 60) return wholeSeconds + "s";
            return (wholeSeconds / 60) + ":" + (wholeSeconds % 60).ToString("00");
        }

        internal static string Cooldown(float seconds)
        {
            if (seconds <= 0f) return "Ready";
            return TimeLeft(seconds);
        }
        /// <summary>
        /// Row j unlocks at tier j + 1, with Min capping the requirement at 7, so row 7 unlocks
        /// together with row 6. HideReady hides only unlocked rows that read "Ready". For example,
        /// at tier 3 row 3 needs tier 4 and is hidden while HideLocked is set.
        /// </summary>
        private static bool ShowRow(int j)
        { return Visible(j) && (!HideLocked || tier >= Mathf.Min(j + 1, 7)) && (!HideReady || tier < Mathf.Min(j + 1, 7) || states[j] != "Ready"); }
        internal static void Draw(float right, float top)
        {
            // Draws nothing while the player is dead, or while the inventory is open unless the
            // settings menu is showing.
            Player p = Player.m_localPlayer; if (p == null || p.IsDead() || (InventoryGui.IsVisible() && !ValheimMjolnir.UI.MjolnirSettingsMenu.IsVisible)) return;
            bool storm = Enabled && p == owner && states != null && tier != 0 && Time.unscaledTime - lastUpdate <= 2f;
            // Scale is clamped to 0.6..1.5; at 1 the panel is 225 px wide with 26 px rows.
            float scale = Mathf.Clamp(Scale, .6f, 1.5f), width = 225f * scale, row = 26f * scale;
            int rows = storm && Header ? 1 : 0;
            if (storm) for (int i = 0; i < 8; i++) if (ShowRow(i)) rows++;
            // The staff in the right hand wins; otherwise the first staff in the inventory is
            // used.
            ItemDrop.ItemData item = GrootEnabled ? (StormGroot.Is(p.GetRightItem()) ? p.GetRightItem() : p.GetInventory().GetAllItems().FirstOrDefault(i => StormGroot.Is(i))) : null;
            string[] grootStates = null; bool[] grootRows = new bool[6]; int grootRowCount = 0;
            if (item != null)
            {
                // q indexes StormGroot's chance and durability tables, and luck is added to every
                // percentage. stowed is true when the staff is the right-hand item, which makes
                // the fifth row read "Stowed only".
                int q = StormGroot.Ix(item.m_quality); int luck = GrootPowers.Bonus(p); bool stowed = p.GetRightItem() == item;
                // While the shield is up, the guardian row shows capacity out of 50 and the time
                // left; otherwise it shows the cooldown, or the chance once the cooldown is over.
                grootStates = new[] { Cooldown(GrootPowers.ShotLeft), (StormGroot.RootChance[q] + luck) + "%",
                    GrootPowers.HealLeft > 0f ? TimeLeft(GrootPowers.HealLeft) : (StormGroot.HealChance[q] + luck) + "%",
                    GrootPowers.ProtectionLeft(p) > 0f ? Mathf.CeilToInt(GrootPowers.ShieldCapacity(p)) + " / 50 " + TimeLeft(GrootPowers.ProtectionLeft(p)) : GrootPowers.ProtectLeft > 0f ? TimeLeft(GrootPowers.ProtectLeft) : (StormGroot.ProtectChance[q] + luck) + "%",
                    stowed ? "Stowed only" : item.m_durability >= StormGroot.Dur[q] ? "Full" : "Restoring",
                    Mathf.CeilToInt(item.m_durability) + " / " + StormGroot.Dur[q] };
                grootRowCount = GrootHeader ? 1 : 0;
                // Only row 0 can read "Ready", because it is the only row built with Cooldown, so
                // GrootHideReady only affects that row.
                for (int i = 0; i < 6; i++) { grootRows[i] = GrootVisible(i) && (!GrootHideReady || grootStates[i] != "Ready"); if (grootRows[i]) grootRowCount++; }
            }
            // The single shield line appears only when no staff was found but the shield is still
            // active.
            bool auraFlash = item == null && GrootPowers.ProtectionLeft(p) > 0f;
            int auraRows = auraFlash ? 1 : 0;
            if (rows + grootRowCount + auraRows == 0) return;
            // The X and Y offsets move the panel from its anchor, and the clamps keep it on
            // screen; the height includes the 8 × scale gap between the two sections.
            float x = Mathf.Clamp(right - width + X, 0f, Mathf.Max(0f, Screen.width - width));
            float y = Mathf.Clamp(top + Y, 0f, Mathf.Max(0f, Screen.height - (rows + grootRowCount + auraRows) * row - (rows > 0 && grootRowCount > 0 ? 8f * scale : 0f)));
            int size = Mathf.RoundToInt(12 * scale);
            // The style is built lazily and rebuilt only when the scaled font size changes.
            if (style == null || fontSize != size) { fontSize = size; style = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = TextAnchor.MiddleLeft }; style.normal.textColor = Color.white; }
            // GUI.color is restored in finally, even if drawing throws.
            Color old = GUI.color;
            try
            {
                if (rows > 0)
                {
                    GUI.color = new Color(.08f, .12f, .18f, Mathf.Clamp01(Opacity));
                    GUI.DrawTexture(new Rect(x, y, width, rows * row), Texture2D.whiteTexture);
                    if (Header)
                    {
                        // Tier 8 reads "Stormcaller Lv. 2", tier 7 reads "Stormcaller", and other
                        // tiers read "Mjolnir" followed by the tier.
                        GUI.color = new Color(1f, .8f, .4f); GUI.Label(new Rect(x + 5f * scale, y, width - 10f * scale, row), tier == 8 ? "Stormcaller Lv. 2" : tier == 7 ? "Stormcaller" : "Mjolnir " + tier, style); y += row;
                    }
                    for (int i = 0; i < 8; i++) if (ShowRow(i))
                        {
                            bool unlocked = tier >= Mathf.Min(i + 1, 7);
                            string v = unlocked ? states[i] : "Locked";
                            // From tier 7, row 3 is relabelled while StormWeaponMode.Slash is set.
                            string name = i == 3 && tier >= 7 && StormWeaponMode.Slash ? "Storm Cleaver" : Names[i];
                            bool flash = unlocked && i == 2 && BlockFlashing;
                            if (flash) v = "Enhanced!";
                            // A green band marks the block flash, or a full charge on rows 0 and
                            // 3.
                            if (flash || (unlocked && (i == 0 || i == 3) && v == "Charge 100%")) { GUI.color = new Color(.10f, .40f, .16f, .9f); GUI.DrawTexture(new Rect(x, y, width, row), Texture2D.whiteTexture); }
                            GUI.color = flash ? new Color(.55f, 1f, .55f) : Color.white; GUI.Label(new Rect(x + 5f * scale, y, width * .61f, row), name, style);
                            // Colour by value: grey for locked or passive, green for ready, yellow
                            // for charging or attacking, cyan for active, flying or throw states,
                            // and orange for anything else.
                            GUI.color = flash ? new Color(.55f, 1f, .55f) : !unlocked || v == "Passive" ? Color.gray : v == "Ready" ? new Color(.45f, 1f, .45f) : v.StartsWith("Charge") || v == "Attack" ? Color.yellow : v.StartsWith("Active") || v.StartsWith("Flying") || v == "Returning" || v == "Recall" || v == "Throwing" ? Color.cyan : new Color(1f, .65f, .25f);
                            GUI.Label(new Rect(x + width * .63f, y, width * .37f, row), v, style); y += row;
                        }
                }
                if (grootRowCount > 0)
                {
                    if (rows > 0) y += 8f * scale;
                    GUI.color = new Color(.08f, .12f, .18f, Mathf.Clamp01(Opacity));
                    GUI.DrawTexture(new Rect(x, y, width, grootRowCount * row), Texture2D.whiteTexture);
                    if (GrootHeader) { GUI.color = new Color(1f, .8f, .4f); GUI.Label(new Rect(x + 5f * scale, y, width - 10f * scale, row), "Root Staff " + item.m_quality, style); y += row; }
                    for (int i = 0; i < GrootNames.Length; i++) if (grootRows[i])
                        {
                            string v = grootStates[i];
                            // GrootPowers.Flash(i) picks the highlighted rows; rows 1 and 2 then
                            // read "Activated!".
                            bool ready = GrootPowers.Flash(i);
                            if (ready)
                            {
                                GUI.color = new Color(.10f, .40f, .16f, .9f); GUI.DrawTexture(new Rect(x, y, width, row), Texture2D.whiteTexture);
                                if (i == 1 || i == 2) v = "Activated!";
                            }
                            GUI.color = ready ? new Color(.55f, 1f, .55f) : Color.white; GUI.Label(new Rect(x + 5f * scale, y, width * .61f, row), GrootNames[i], style);
                            // Percentages are orange, active values cyan and "Stowed only" grey.
                            // Rows 0, 2 and 3 are green only when ready and orange while counting
                            // down; the other rows are green.
                            GUI.color = ready ? new Color(.55f, 1f, .55f) : v.EndsWith("%") ? new Color(1f, .65f, .25f) : v.StartsWith("Active") ? Color.cyan : v == "Stowed only" ? Color.gray : ((i != 0 && i != 2 && i != 3) || v == "Ready") ? new Color(.55f, 1f, .55f) : new Color(1f, .65f, .25f);
                            GUI.Label(new Rect(x + width * .63f, y, width * .37f, row), v, style); y += row;
                        }
                }
                if (auraFlash)
                {
                    // The 8 × scale gap is added only when storm rows sit above this line.
                    if (rows > 0) y += 8f * scale;
                    GUI.color = new Color(.08f, .12f, .18f, Mathf.Clamp01(Opacity));
                    GUI.DrawTexture(new Rect(x, y, width, row), Texture2D.whiteTexture);
                    GUI.color = new Color(.55f, 1f, .55f); GUI.Label(new Rect(x + 5f * scale, y, width * .55f, row), "Root Guardian", style);
                    GUI.Label(new Rect(x + width * .55f, y, width * .45f, row), Mathf.CeilToInt(GrootPowers.ShieldCapacity(p)) + "/50 " + TimeLeft(GrootPowers.ProtectionLeft(p)), style);
                }
            }
            finally { GUI.color = old; }
        }
    }
