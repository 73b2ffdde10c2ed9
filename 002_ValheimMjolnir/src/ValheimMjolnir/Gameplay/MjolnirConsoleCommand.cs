/*
 * The fit_mjolnir console command. Each subcommand hands the work to the part that owns it: status
 * to the ability controller's report and the authority gateway's ledger, where to the resting
 * site's reveal, spawn to the sky arrival (with cheats on, like the console spawn it stands in
 * for), recover to the controller's forced recovery, reset to the resting site's re-seat with the
 * controller's token sweep, and unbind to the controller's binding reset. A missing or unknown
 * subcommand prints the usage. Disable drops the three references when the plugin shuts down; the
 * registered command then only reports that gameplay is off.
 */
using Jotunn.Entities;

namespace ValheimMjolnir.Gameplay;

internal sealed class MjolnirConsoleCommand : ConsoleCommand
{
    private const string Usage = "Usage: fit_mjolnir <status|where|spawn|recover|reset|unbind>";

    private MjolnirAbilityController? abilities;
    private MjolnirAuthorityGateway? authority;
    private MjolnirRestingSite? restingSite;

    internal MjolnirConsoleCommand(
        MjolnirAbilityController abilities,
        MjolnirAuthorityGateway authority,
        MjolnirRestingSite restingSite)
    {
        this.abilities = abilities;
        this.authority = authority;
        this.restingSite = restingSite;
    }

    public override string Name => "fit_mjolnir";

    public override string Help => "Mjolnir status and recovery. " + Usage;

    public override void Run(string[] args, Terminal context)
    {
        MjolnirAbilityController? controller = abilities;
        MjolnirAuthorityGateway? gateway = authority;
        MjolnirRestingSite? site = restingSite;
        if (controller == null || gateway == null || site == null)
        {
            context.AddString("Mjolnir gameplay is disabled.");
            return;
        }

        switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
        {
            case "status":
                context.AddString(controller.DescribeStatus());
                context.AddString(DescribeAuthority(gateway.GetStatus()));
                break;
            case "where":
                context.AddString(site.RevealSite());
                break;
            case "spawn":
                if (!context.IsCheatsEnabled())
                {
                    context.AddString("Calling Mjolnir from the sky needs cheats enabled.");
                    break;
                }
                // The message is printed whether or not the arrival began.
                MjolnirArrival.TryBegin(Player.m_localPlayer, out string arrival);
                context.AddString(arrival);
                break;
            case "recover":
                context.AddString(controller.ForceRecoverToHand()
                    ? "Mjolnir recovered to your hand."
                    : "Mjolnir could not be recovered to your hand.");
                break;
            case "reset":
                site.TryResetAndRespawn(controller.ResetForWorldRespawn, out string reset);
                context.AddString(reset);
                break;
            case "unbind":
                context.AddString(controller.ResetLocalBinding()
                    ? "Mjolnir's owner binding was cleared."
                    : "Your Mjolnir carries no owner binding.");
                break;
            default:
                context.AddString(Usage);
                break;
        }
    }

    /// <summary>
    /// Called once at shutdown; the command stays registered with the console but does nothing.
    /// </summary>
    internal void Disable()
    {
        abilities = null;
        authority = null;
        restingSite = null;
    }

    private static string DescribeAuthority(MjolnirAuthorityStatus status)
    {
        if (status.Shadow == null)
        {
            return status.WorldKnown
                ? $"  Authority: world {status.WorldUid}, not observed."
                : "  Authority: no world loaded.";
        }

        return $"  Authority: world {status.WorldUid}, {status.Shadow.UniqueMismatchCount} mismatch(es), " +
            $"{status.Shadow.CandidateConflictCount} conflict(s), {status.Shadow.PendingPreviewCount} pending preview(s)" +
            (string.IsNullOrEmpty(status.Shadow.LastMismatch) ? "." : $"; last: {status.Shadow.LastMismatch}.");
    }
}
