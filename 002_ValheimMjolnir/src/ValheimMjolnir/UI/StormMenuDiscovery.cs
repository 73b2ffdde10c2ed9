/*
 * Detects when a craft raises the quality of the local player's bound storm weapon or root staff,
 * and the first time each new level is reached shows a centred message naming the unlocked ability
 * and the settings key. A caller takes a Snapshot before crafting and passes it to AfterCraft
 * afterwards, which compares the two arrays element by element. The shown-once flags live in
 * PlayerPrefs, so they are kept per machine and per player ID.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.UI
{
    internal static class StormMenuDiscovery
    {
        /// <summary>
        /// Only the local player with a non-zero ID and an inventory qualifies; for anyone else
        /// Snapshot returns null and AfterCraft does nothing.
        /// </summary>
        private static bool Local(Player p) => p != null && p == Player.m_localPlayer && p.GetPlayerID() != 0L && p.GetInventory() != null;
        internal static string KeyName()
        {
            var c = StormSpecialFeedback.Config;
            // Falls back to F4 while the config is not loaded.
            return c == null ? "F4" : c.OpenSettingsMenuKey.Value.ToString();
        }
        internal static string Reminder(string tooltip)
        {
            string t = tooltip ?? "";
            // Skips tooltips that already carry the hint, so repeated calls never stack it.
            if (t.Contains("to view abilities and controls.")) return t;
            return t + "\n<color=#BFC5CA>Press [" + KeyName() + "] to view abilities and controls.</color>";
        }
        internal static int[] Snapshot(Player p)
        {
            if (!Local(p)) return null;
            var items = p.GetInventory().GetAllItems();
            // Index 0 holds the best quality among storm weapons bound to this player and index 1
            // the best root staff quality; DefaultIfEmpty(0) yields 0 when none is held, where Max
            // would throw on an empty sequence.
            int storm = items.Where(i => StormTierDescription.IsWeapon(i) && MjolnirItemIdentity.IsBoundTo(i, p)).Select(i => i.m_quality).DefaultIfEmpty(0).Max();
            int ix = items.Where(StormGroot.Is).Select(i => i.m_quality).DefaultIfEmpty(0).Max();
            return new int[] { storm, ix };
        }
        private static bool Mark(Player p, string id)
        {
            // Once this key holds 1, Mark keeps returning false, so each message appears at most
            // once per player ID on this machine.
            string key = "Stormbreaker.MenuDiscovery.v1." + p.GetPlayerID() + "." + id;
            if (PlayerPrefs.GetInt(key, 0) == 1) return false;
            PlayerPrefs.SetInt(key, 1); PlayerPrefs.Save(); return true;
        }
        internal static void AfterCraft(Player p, int[] before)
        {
            if (before == null || !Local(p)) return;
            try
            {
                int[] after = Snapshot(p);
                if (after == null) return;
                string msg = null;
                if (after[0] > before[0])
                {
                    // The clamp keeps the index into names valid; for example, quality 10 becomes
                    // level 8 and shows names[7].
                    int level = Mathf.Clamp(after[0], 1, 8);
                    string[] names = { "Throw / Recall and Charged Throw", "Hammer Flight", "Hammer Control and Enhanced Block", "Thunder Quake", "Lightning Strike", "Thunder Guard", "Storm Cleaver, Bring the Thunder and Summon the Bifrost", "Party Bifrost" };
                    if (Mark(p, "weapon." + level))
                        msg = level == 1 ? "A Greater Power Awaits — " + names[level - 1] : "New Ability Unlocked: " + names[level - 1];
                }
                // The staff is announced only when it reaches exactly quality 1. If both values
                // rise in one craft, this message replaces the weapon message, although the weapon
                // flag has already been stored.
                if (after[1] > before[1] && after[1] == 1 && Mark(p, "groot.1")) msg = "A Greater Power Awaits — Root Staff";
                if (msg != null)
                {
                    p.Message(MessageHud.MessageType.Center, msg + "\nPress [" + KeyName() + "] to view abilities and controls.");
                    UnityEngine.Debug.Log("[PROGRESSION][MENU DISCOVERY] " + msg);
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[PROGRESSION][MENU DISCOVERY] " + e.Message); }
        }
    }
}
