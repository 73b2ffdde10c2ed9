/*
 * Each test starts the host as its own process with a typed script and checks what it printed,
 * sometimes also the saved character file. A test that needs state across runs passes one data
 * folder to several HostProcess.Run calls: each run saves the profile when its input ends, and the
 * next run loads it. Assertions rely on the order of log lines, compared through IndexOf
 * positions, and on 32-hex-digit hammer ids pulled from log lines with regular expressions. The
 * only state the tests share is the read-only LiftArrivingHammer script.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The hammer's identity and owner, the world lock, the worthiness gate, the shadow ledger, recovery and retired copies.</summary>
public class IdentityTests
{
    /// <summary>Calls the hammer out of the sky, walks to it and lifts it (the game equips a weapon picked up with empty hands).</summary>
    private static readonly string[] LiftArrivingHammer = { "devcommands", "spawn FIT_Mjolnir", "wait 3", "key W 1", "key E", "wait 1" };

    /// <summary>
    /// Regex.Match returns only the first match, so the id comes from the first hammer-sync line
    /// printed.
    /// </summary>
    private static string PlayerId(string output) => Regex.Match(output, @"\[FIT\]\[HAMMER SYNC\] player=(\d+)").Groups[1].Value;

    /// <summary>
    /// The whole binary profile is decoded as UTF-8 so the ASCII keys and hex ids stored in it can
    /// be found with regular expressions; the other bytes don't matter to those patterns.
    /// </summary>
    private static string Profile(string data) => Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(data, "characters", "Player.fch")));

    [Fact]
    public void TheLiftedHammerCarriesItsIdentityAndOwnerAndASecondOneLeavesASingleHammer()
    {
        string data = HostProcess.NewDataFolder();
        // With the first hammer already held, vll_mjolnir spawn calls a second one, which is
        // walked to and lifted the same way.
        string output = HostProcess.Run(data, LiftArrivingHammer.Concat(new[] { "wait 1", "vll_mjolnir spawn", "wait 3", "key W 1.2", "key E", "wait 1" }).ToArray());

        // The first lift logs a direct-add with its token; the second lift logs that it superseded
        // that hammer with a new token.
        string first = Regex.Match(output, @"\[InventoryIdentity\] direct-add id=([0-9a-f]{32})").Groups[1].Value;
        string second = Regex.Match(output, @"Superseded the existing Mjolnir with a new inventory token ([0-9a-f]{32})").Groups[1].Value;
        Assert.NotEmpty(first);
        Assert.NotEmpty(second);
        Assert.NotEqual(first, second);
        string profile = Profile(data);
        // Exactly one id key in the saved profile means only one hammer token was kept. The
        // unescaped dot before the hex digits matches any one separator.
        Assert.Single(Regex.Matches(profile, @"com\.jalledex\.valheimmjolnir\.id.[0-9a-f]{32}"));
        Assert.Contains(second, profile);
        Assert.DoesNotContain(first, profile);
        // The owner key must be followed by the id of this run's player. That id is only digits,
        // so it can go into the pattern as it is.
        Assert.Matches("com\\.jalledex\\.valheimmjolnir\\.hammer_owner." + PlayerId(output), profile);
    }

    [Fact]
    public void WhileTheHammerIsThrownItCannotBeTakenBackInHand()
    {
        // key H 0.5 throws the hammer; Alpha1 then tries to take it from hotbar slot 1 while it
        // flies, and Mouse0 swings with whatever is in hand.
        string output = HostProcess.Run(null, LiftArrivingHammer.Concat(new[] { "key H 0.5", "wait 1", "spawn Greyling", "key Alpha1", "key Mouse0", "wait 1" }).ToArray());

        Assert.Contains("Stormcaller throw:", output);
        // The swing is bare-handed: the Greyling (20 health) outlives it, where the hammer fells it at once.
        var hit = Regex.Match(output, @"\[damage\] \$enemy_greyling -[\d.]+ \(([\d.]+)/20\)");
        Assert.True(hit.Success);
        // The log writes '.' as the decimal separator, so parsing uses the invariant culture.
        // Health left above 0 shows the blow was not the hammer's.
        Assert.True(float.Parse(hit.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0f);
    }

    [Fact]
    public void AThrownOrPlantedHammerCannotBeDroppedAndAHeldOneKeepsItsIdThroughADrop()
    {
        // Script: H 1.2 throws, a drop is tried in flight and again after 2 seconds where the
        // hammer struck, H recalls it, a drop after the catch succeeds, and E lifts it again.
        string output = HostProcess.Run(null, LiftArrivingHammer.Concat(new[]
        {
            "wait 0.5", "key H 1.2", "wait 0.3", "key Tab", "drop Mjölnir", "wait 2", "drop Mjölnir", "key Tab",
            "key H", "wait 3", "key Tab", "drop Mjölnir", "key Tab", "wait 2", "key E", "wait 1",
        }).ToArray());

        // Refused in flight and again where it struck; taken back in hand, it drops and is lifted with its id.
        Assert.Equal(2, Regex.Matches(output, @"\[center\] Recall Mjölnir before equipping or dropping it\.").Count);
        // One direct-add comes from the first lift and one from lifting it after the drop; equal
        // ids show the id survived the drop.
        var ids = Regex.Matches(output, @"\[InventoryIdentity\] direct-add id=([0-9a-f]{32})").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, ids.Count);
        Assert.Equal(ids[0], ids[1]);
        Assert.Equal(2, Regex.Matches(output, @"\[topleft\] Added Mjölnir").Count);
    }

    [Fact]
    public void AnUnworthyPlayerCannotLiftOrSwingTheHammer()
    {
        // Worthiness 5 is refused, 50 lifts the hammer, and 5 again makes the swing fail.
        string output = HostProcess.Run(null, "devcommands", "vll_worthiness 5", "spawn FIT_Mjolnir", "wait 3", "key W 1", "key E", "wait 1",
            "vll_worthiness 50", "key E", "wait 1", "vll_worthiness 5", "key Mouse0", "wait 0.5");

        int worthy = output.IndexOf("worthiness set to 50", StringComparison.Ordinal);
        // The trailing period keeps "set to 50" from matching, and LastIndexOf finds the second
        // lowering to 5, not the first.
        int unworthy = output.LastIndexOf("worthiness set to 5.", StringComparison.Ordinal);
        int refused = output.IndexOf("[raven] It Will Not Move:", StringComparison.Ordinal);
        int added = output.IndexOf("[topleft] Added Mjölnir", StringComparison.Ordinal);
        Assert.True(refused >= 0 && refused < worthy);
        Assert.True(added > worthy);
        // The search starts at the last lowering, so only a refusal printed after it counts; if
        // none is found IndexOf gives -1 and the assertion fails.
        Assert.True(output.IndexOf("[center] This weapon belongs to another.", unworthy, StringComparison.Ordinal) > unworthy);
    }

    [Fact]
    public void TheShadowLedgerFollowsAThrowAndRecallWithoutAMismatch()
    {
        // H 0.5 throws, the second H recalls, and the status is read once the hammer is back in
        // hand.
        string output = HostProcess.Run(null, LiftArrivingHammer.Concat(new[] { "wait 1.5", "key H 0.5", "wait 1", "key H", "wait 3", "vll_mjolnir status" }).ToArray());

        // The world id from the start line is checked again in the status line, so the ledger
        // reports on the same world.
        string world = Regex.Match(output, @"Mjolnir shadow authority started for world (\d+)\.").Groups[1].Value;
        Assert.NotEmpty(world);
        Assert.Contains("Stormcaller throw:", output);
        Assert.Contains("[console] Mjolnir: state=Held, actor=none", output);
        Assert.Contains($"Authority: world {world}, 0 mismatch(es), 0 conflict(s), 0 pending preview(s).", output);
    }

    [Fact]
    public void RecallLostWeaponRestoresTheHammerButNeverASecondCopy()
    {
        // The first recall runs while the hammer is carried. Then FIT_Mjolnir is spawned as a
        // world hammer, and the second recall drops the local token and restores the hammer.
        string output = HostProcess.Run(null, LiftArrivingHammer.Concat(new[]
        {
            "key Tab", "click Recall Lost Weapon", "key Tab", "spawn FIT_Mjolnir", "wait 1",
            "key Tab", "click Recall Lost Weapon", "wait 3", "key Tab", "screen",
        }).ToArray());

        int carried = output.IndexOf("[center] Weapon already in inventory", StringComparison.Ordinal);
        int lost = output.IndexOf("Manual world-hammer reset removed 1 local inventory token(s).", StringComparison.Ordinal);
        int restored = output.IndexOf("[center] Weapon restored", StringComparison.Ordinal);
        Assert.True(carried >= 0 && carried < lost && lost < restored);
        Assert.Matches(@"\[Stormcaller\]\[RECALL\] restored id=[0-9a-f]{32} retired=[0-9a-f]{32}", output);
        Assert.Contains("[hud] Mjölnir in hand", output.Substring(restored));
    }

    [Fact]
    public void ARolledBackCharacterLosesTheCopyItsRecallRetired()
    {
        string data = HostProcess.NewDataFolder();
        // The first run lifts the hammer and saves it in the profile; those bytes are copied
        // before the recall run retires that id.
        HostProcess.Run(data, LiftArrivingHammer);
        string profile = Path.Combine(data, "characters", "Player.fch");
        byte[] before = File.ReadAllBytes(profile);
        string restore = HostProcess.Run(data, "devcommands", "spawn FIT_Mjolnir", "wait 1", "key Tab", "click Recall Lost Weapon", "wait 3");
        string retired = Regex.Match(restore, @"retired=([0-9a-f]{32})").Groups[1].Value;
        Assert.NotEmpty(retired);

        // Writing the old bytes back returns the character to holding the retired id. The next run
        // must find and remove it on load.
        File.WriteAllBytes(profile, before);
        string output = HostProcess.Run(data, "devcommands", "wait 2", "vll_mjolnir status");

        Assert.Contains($"[FIT][RETIRED] removed inventory owner={PlayerId(output)} id={retired}", output);
        Assert.Contains("[console] Mjolnir: no local inventory token.", output);
    }
}
