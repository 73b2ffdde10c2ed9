using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>Job 54: the presenters dress the hammer while it is lifted, stowed, taken, thrown, recalled and used.</summary>
public class PresentationTests
{
    [Fact]
    public void ThePresentersDressTheHammerWithoutFault()
    {
        string output = HostProcess.Run(null, "devcommands", "vll_worthiness 100", "spawn FIT_Mjolnir", "wait 8", "key W 1", "key E",
            "wait 1", "vll_mjolnir recover", "key Alpha1", "wait 1", "key Alpha1", "wait 1", "key H 1.2", "wait 1", "key H 0.1", "wait 3",
            "key LeftAlt+Alpha5", "wait 1", "screen");

        // The model, its blank textures and icon, and the crown are built at registration.
        Assert.Contains("Applied the Default Mjolnir model to 1 renderer(s).", output);
        Assert.Contains("[CROWN][MESH] baked Level 2 jewel and roots into weapon renderer", output);
        Assert.DoesNotContain("did not expose every expected texture slot", output);
        Assert.DoesNotContain("is unavailable; using another model's icon", output);
        // Stowed, the hammer hangs at the hips of the player's rig.
        Assert.Matches(@"\[FIT\]\[HAMMER HIP\] player=\d+ local waist quality=1 source=fallback bone=Hips ", output);
        Assert.Contains("[hud] Mjölnir in hand", output);
        Assert.DoesNotContain("[exception]", output);
        Assert.DoesNotContain("[Error", output);
    }
}
