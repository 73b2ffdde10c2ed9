/*
 * A cheat console command that takes exactly one numeric argument, parses it with the invariant
 * culture, and asks the current worthiness service to set the local player's level. It then prints
 * the applied value and whether deed progression or an override is in effect.
 */
using System.Collections.Generic;
using System.Globalization;
using ValheimMjolnir.Worthiness;
using Jotunn.Entities;

namespace ValheimMjolnir.Gameplay;

internal sealed class WorthinessConsoleCommand : ConsoleCommand
{
    public override string Name => "fit_worthiness";

    public override string Help => "Sets your character's worthiness level. Usage: fit_worthiness <level>";

    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        if (args.Length != 1)
        {
            context.AddString("Usage: fit_worthiness <level>");
            return;
        }

        Player localPlayer = Player.m_localPlayer;
        MjolnirWorthinessService? service = MjolnirWorthinessService.Current;
        // The Unity null check also rejects a destroyed player object.
        if (localPlayer == null || !localPlayer || service == null)
        {
            context.AddString("No local player is available.");
            return;
        }

        // A parse failure and a level the service refuses both fall through to the same format
        // message.
        if (float.TryParse(args[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float requested)
            && service.TrySetWorthiness(localPlayer, requested, out float applied))
        {
            // Reports the value the service applied, which may differ from the one requested.
            context.AddString(service.IsLiving
                ? $"Mjolnir worthiness set to {applied:0.##}. Deed progression is active."
                : $"Mjolnir worthiness overridden to {applied:0.##} for your character.");
        }
        else
        {
            context.AddString("Invalid level format. Please provide a number.");
        }
    }

    /// <summary>
    /// No argument completions are offered.
    /// </summary>
    public override List<string> CommandOptionList()
    {
        return new List<string>();
    }
}
