using System;
using Xunit;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The program's start: both add-ons load in the chainloader's order and their services run.</summary>
public class StartTests
{
    [Fact]
    public void TheHostStartsBothAddOnsAndTheirConsoleCommands()
    {
        string output = HostProcess.Run(null, "wait 2", "devcommands", "help");

        Assert.Contains("Forged in Thunder local gameplay initialized.", output);
        Assert.DoesNotContain("shutting down all Mjolnir gameplay services", output);
        Assert.DoesNotContain("Foundation initialization failed", output);
        Assert.DoesNotContain("[exception]", output);
        int hammer = output.IndexOf("Loading [Forged in Thunder", StringComparison.Ordinal);
        Assert.True(hammer >= 0 && hammer < output.IndexOf("Loading [CalvoDex", StringComparison.Ordinal));
        Assert.Contains("[Info   :  CalvoDex] CalvoDex loaded", output);
        Assert.Contains("Mjolnir config path redirected", output);
        foreach (var command in new[] { "fit_power_10", "fit_power_reset", "fit_reforge_audit", "vll_mjolnir", "vll_worthiness", "vll_ring" })
            Assert.Contains("[console] " + command + " - ", output);
        // 003 took these two out of Jotunn's list before the console started; they no longer answer.
        foreach (var command in new[] { "fit_mjolnir", "fit_worthiness" })
            Assert.DoesNotContain("[console] " + command + " - ", output);
    }
}
