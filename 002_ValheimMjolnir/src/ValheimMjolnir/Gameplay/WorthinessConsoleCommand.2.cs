/*
 * Registers the cheat console command "worthiness", which parses exactly one number and asks the
 * worthiness service to apply it to the local player. It reports the clamped value the service
 * accepted, with wording that depends on the service's IsLiving flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using UnityEngine;
using ValheimMjolnir.Worthiness;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Console command that sets the local player's worthiness level.
/// </summary>
internal sealed class WorthinessConsoleCommand : ConsoleCommand
{
    public override string Name => "worthiness";
    public override string Help => "Sets your character's worthiness level. Usage: worthiness <level>";
    public override bool IsCheat => true;

    public override void Run(string[] args, Terminal context)
    {
        if (args.Length != 1)
        {
            context.AddString("Usage: worthiness <level>");
            return;
        }

        Player player = Player.m_localPlayer;
        MjolnirWorthinessService service = MjolnirWorthinessService.Current;
        if (player == null || !player || service == null)
        {
            context.AddString("No local player is available.");
            return;
        }

        // Invariant culture means "1.5" is read with a dot decimal separator in every locale. A
        // parse failure and a refusal from TrySetWorthiness both produce the same invalid-format
        // message.
        if (float.TryParse(args[0], NumberStyles.Any, CultureInfo.InvariantCulture, out float value)
            && service.TrySetWorthiness(player, value, out float clamped))
        {
            context.AddString(service.IsLiving
                ? $"Mjolnir worthiness set to {clamped:0.##}. Deed progression is active."
                : $"Mjolnir worthiness overridden to {clamped:0.##} for your character.");
        }
        else
        {
            context.AddString("Invalid level format. Please provide a number.");
        }
    }

    /// <summary>
    /// The command offers no autocomplete options.
    /// </summary>
    public override List<string> CommandOptionList() => new();
}
