/*
 * Checks the sentry, Thunder Guard and the Stormcaller's powers by running long scripted command
 * lists through the host and searching its output. Play, After, Lift and AtQualitySix come from
 * PowerTests through the static import. The Stormcaller array holds the whole reforge chain as one
 * reusable script. The array is spread in front of the Bifrost test's own commands, so every step
 * of crafting, cooling and joining runs before the power keys are pressed.
 */
using System.Linq;
using Xunit;
using static ValheimMjolnir.Tests.Host.PowerTests;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Jobs 27-30: the sentry and its powers, Thunder Guard, and the Stormcaller's Bring the Thunder and Bifrost.</summary>
public class SentryBifrostTests
{
    [Fact]
    public void TheSentryZapsFoesAndLaunchesOrbitAndCloneStorm()
    {
        // The L key and its LeftAlt variant are pressed in turns, with Greylings spawned in
        // between, so there is a foe for the sentry and each launch message can appear.
        string output = Play("spawn Greyling", "key L", "wait 3", "key LeftAlt+L", "wait 4", "key L", "wait 2", "spawn Greyling 2",
            "key L", "wait 2", "key LeftAlt+L 3", "wait 3", "key L", "wait 3", "screen");

        Assert.Contains("Mjolnir sentry launched.", output);
        // Damage is looked for only in the text After returns for the sentry key, so any hit
        // logged before it cannot satisfy the check.
        Assert.Contains("[damage] $enemy_greyling", After(output, "> key L"));
        Assert.Contains("Thunder God Orbit launched", output);
        Assert.Contains("Mjolnir Clone Storm launched", output);
        // Once every power has finished, the final screen must show the hammer back in hand.
        Assert.Contains("[hud] Mjölnir in hand", After(output, "> screen"));
    }

    [Fact]
    public void ThunderGuardOrbitsAQualitySixHammerAndStrikesTheNearestFoe()
    {
        // The commands run on top of the AtQualitySix script, so Thunder Guard has a quality-6
        // hammer to orbit.
        string output = HostProcess.Run(null, AtQualitySix("spawn Greyling", "key L", "wait 3", "screen"));

        Assert.Contains("[center] Thunder Guard active.", output);
        Assert.Contains("Thunder Guard zap: 100", output);
        Assert.Contains("[hud] Active ", output);
    }

    /// <summary>
    /// The reforge trial: the quality-6 hammer, a mould and gold become a Cast at the blackforge, the Frost Foundry
    /// cools it into an Axe Head, and the Galdr table joins it with a level 5 Root Staff into the Stormcaller.
    /// </summary>
    private static readonly string[] Stormcaller =
    [
        .. Lift, "spawn FIT_Stormcaller_Mould", "wait 0.5", "key E", "spawn Gold 15", "wait 0.5", "key W 2", "wait 1",
        "spawn blackforge", .. Enumerable.Range(1, 10).Select(i => "spawn blackforge_ext" + i), "key E",
        .. Enumerable.Range(2, 5).SelectMany(q => new[] { "click Mjölnir " + q, "click Upgrade" }),
        "click Stormcaller Cast", "click Craft", "key Escape", "key S 2", "spawn FrozenFuel 10", "wait 0.5", "key W 2", "key S 3",
        "spawn piece_FrostFoundry", "wait 0.5", "key E", .. Enumerable.Repeat("key Alpha2", 10), "wait 105", "key E",
        "key S 3", "spawn FIT_Root_Staff 1 5", "wait 0.5", "key E", "key S 3", "spawn piece_magetable", "wait 0.5",
        .. Enumerable.Range(1, 4).Select(i => "spawn piece_magetable_ext" + i), "key E", "click Stormcaller", "click Craft",
        "key Escape", "key S 2", "vll_mjolnir recover", "wait 1",
    ];

    [Fact]
    public void TheStormcallerBringsTheThunderAndCrossesTheBifrost()
    {
        // The test's own commands are appended after the full Stormcaller script, so the powers
        // are only tried once that weapon has been crafted.
        string output = HostProcess.Run(null,
        [
            .. Stormcaller, "spawn Greyling 2", "key LeftAlt+Alpha2", "wait 8",
            "key M", "key F8", "key M", "key LeftControl+F8", "wait 6", "key LeftShift+F8", "wait 10", "screen",
        ]);

        Assert.Contains("ability=mjolnir.godblast remaining=900", output);
        // Greyling damage is checked only after the Bring the Thunder key, so the hit belongs to
        // that power.
        Assert.Contains("[damage] $enemy_greyling -", After(output, "> key LeftAlt+Alpha2"));
        Assert.Contains("[center] Bifrost destination selected.", output);
        Assert.Contains("[center] Bifrost ready (solo).", output);
        Assert.Contains("[center] Bifrost departing in 5 seconds.", output);
        // The run ends with a verified arrival and a screen that still lists the Bifrost power in
        // the HUD.
        Assert.Contains("[BIFROST] arrival verified", output);
        Assert.Contains("[hud] Summon the Bifrost", output);
    }
}
