/*
 * Keeps ability cooldowns as absolute UTC tick deadlines keyed by character id and ability, so
 * time keeps running down while the game is closed. When StormPowerTest.Enabled is set, reads and
 * writes use an in-memory test dictionary that is wiped whenever StormPowerTest.Epoch changes.
 * Otherwise they go through a cache backed by PlayerPrefs. Callers Start, Reserve, Finish or
 * EndReservation a cooldown, and Remaining and Duration are worked out from the stored deadline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
internal static class StormCooldownPersistence {
    /// <summary>
    /// Id 0 means no player, and Valid rejects it, so for a null player every read gives zero and
    /// every write does nothing.
    /// </summary>
    internal static long CharacterId(Player p) { return p != null ? p.GetPlayerID() : 0L; }
    private static string Key(long character, string ability) { return "Stormbreaker.Cooldown.UTC.v1." + character.ToString(Inv) + "." + ability; }
    private static bool Valid(long character, string ability) { return character != 0L && !string.IsNullOrEmpty(ability); }
    private static long Now { get { return DateTime.UtcNow.Ticks; } }
    /// <summary>
    /// A tick is 100 ns, so there are 10,000,000 per second. For example, Until 25,000,000 ticks
    /// after now gives 2.5 s, and a deadline already passed clamps to 0.
    /// </summary>
    private static float Left(Record r, long now) { return (float)Math.Max(0D, (r.Until - now) / (double)TimeSpan.TicksPerSecond); }
    private static readonly Dictionary<string, Record> test = new Dictionary<string, Record>();
    private static readonly Dictionary<string, Record> cache = new Dictionary<string, Record>();
    private static int testEpoch = -1;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// A changed epoch clears the test records, so each test run starts with no cooldowns.
    /// </summary>
    private static void SyncTest() { if (testEpoch != StormPowerTest.Epoch) { test.Clear(); testEpoch = StormPowerTest.Epoch; } }
    private static Record Read(long character, string ability) {
        if (!Valid(character, ability)) return default(Record);
        string k = Key(character, ability);
        if (StormPowerTest.Enabled) { SyncTest(); Record t; return test.TryGetValue(k, out t) ? t : default(Record); }
        Record c;
        // A cache hit skips PlayerPrefs, and default records are cached too, so a missing or bad
        // entry is parsed only once.
        if (cache.TryGetValue(k, out c)) return c;
        string[] p = PlayerPrefs.GetString(k).Split('|');
        long until; float duration;
        // The stored form is "until|duration" in invariant culture. A malformed entry, an
        // out-of-range deadline, or a non-positive, NaN or infinite duration leaves the default
        // record, which reads as expired.
        if (p.Length == 2 && long.TryParse(p[0], NumberStyles.Integer, Inv, out until) && until >= 0L && until <= DateTime.MaxValue.Ticks &&
            float.TryParse(p[1], NumberStyles.Float, Inv, out duration) && duration > 0f && !float.IsInfinity(duration)) {
            c = new Record { Until = until, Duration = duration };
        }
        cache[k] = c;
        if (Left(c, Now) > 0f) Debug.Log("[COOLDOWN][RESTORE] character=" + character + " ability=" + ability + " remaining=" + Left(c, Now).ToString("F1", Inv) + "s");
        return c;
    }
    private static void Write(long character, string ability, float duration, long until, string action) {
        if (!Valid(character, ability) || duration <= 0f || float.IsNaN(duration) || float.IsInfinity(duration)) return;
        Record r = new Record { Until = until, Duration = duration }; string k = Key(character, ability);
        if (StormPowerTest.Enabled) { SyncTest(); test[k] = r; return; }
        // The "R" format lets the duration parse back exactly, and every write is flushed to disk
        // at once.
        cache[k] = r; PlayerPrefs.SetString(k, until.ToString(Inv) + "|" + duration.ToString("R", Inv)); PlayerPrefs.Save();
        Debug.Log("[COOLDOWN][" + action + "] character=" + character + " ability=" + ability + " remaining=" + Left(r, Now).ToString("F1", Inv) + "s expiresUtc=" + new DateTime(until, DateTimeKind.Utc).ToString("O", Inv));
    }
    /// <summary>
    /// Negative seconds clamp to zero, so a deadline is never earlier than now.
    /// </summary>
    private static long Deadline(long now, float seconds) { return now + (long)(Math.Max(0D, seconds) * TimeSpan.TicksPerSecond); }
    internal static float Remaining(long character, string ability) { return Left(Read(character, ability), Now); }
    /// <summary>
    /// The duration is reported only while the cooldown is running, so an expired record gives 0.
    /// </summary>
    internal static float Duration(long character, string ability) { Record r = Read(character, ability); return Left(r, Now) > 0f ? r.Duration : 0f; }
    internal static void Start(long character, string ability, float seconds) {
        if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
        long deadline = Deadline(Now, seconds);
        // Start never shortens a later deadline: with 30 s remaining, Start(10) keeps the 30.
        if (Read(character, ability).Until >= deadline) return;
        Write(character, ability, seconds, deadline, "START");
    }
    /// <summary>
    /// The deadline covers the active phase plus the cooldown: cooldown 60 with active 10 gives
    /// now+70 s, while the recorded duration stays 60.
    /// </summary>
    internal static void Reserve(long character, string ability, float cooldown, float activeSeconds) { Write(character, ability, cooldown, Deadline(Now, cooldown + activeSeconds), "RESERVE"); }
    internal static void Finish(long character, string ability, float cooldown) { Write(character, ability, cooldown, Deadline(Now, cooldown), "FINISH"); }
    internal static void EndReservation(long character, string ability, float cooldown, bool activeOwner) {
        Record current = Read(character, ability); long intended = Deadline(Now, cooldown);
        // The owner always resets the deadline to now+cooldown. Anyone else only pulls a later
        // deadline back to it, so a shorter stored deadline is left as it is.
        if (activeOwner || current.Until > intended) Write(character, ability, cooldown, intended, "FINISH");
    }
    private struct Record { internal long Until; internal float Duration; }
}
