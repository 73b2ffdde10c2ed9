/*
 * Builds the Obdator developer console commands on top of Jotunn's CommandManager. Register runs
 * once. It pulls the existing fit_mjolnir and fit_worthiness commands out of Jotunn's private
 * command list by reflection, then re-adds them inside wrapper commands under the vll_ names, and
 * adds a separate ring command. The wrappers hold references to the removed commands and forward
 * selected arguments to their Run methods. The ring command parses an element and a quality, hands
 * them to ObdatorRings.TryGive and prints the outcome to the terminal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CalvoDex
{
    /// <summary>
    /// Replaces the registered "fit_mjolnir" and "fit_worthiness" commands with vll_-prefixed wrappers, and
    /// adds vll_ring.
    /// </summary>
    internal static class ObdatorConsoleCommands
    {
        /// <summary>
        /// Names the three commands are registered under; each wrapper's Name property returns one
        /// of these.
        /// </summary>
        internal const string MjolnirName = "vll_mjolnir";
        internal const string WorthinessName = "vll_worthiness";
        internal const string RingName = "vll_ring";

        /// <summary>
        /// Set before any registration work starts, so a call after a failed attempt returns at
        /// once without retrying.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            // The Mjolnir commands are handled before the ring command. An exception in the first
            // step skips the second, and either failure ends in the single error log below.
            try
            {
                RegisterMjolnir();
                RegisterRing();
                CalvoDexPlugin.Log.LogInfo("Obdator console commands: vll_mjolnir, vll_worthiness, vll_ring.");
            }
            catch (Exception e)
            {
                CalvoDexPlugin.Log.LogError("Obdator console command registration failed: " + e);
            }
        }

        private static void RegisterMjolnir()
        {
            // Null when Jotunn's private field is missing or is not a command list; in that case
            // nothing is removed and neither wrapper is added.
            List<ConsoleCommand> commands = GetCustomCommands();
            if (commands == null)
            {
                CalvoDexPlugin.Log.LogWarning("Jotunn console command list was not found; Mjolnir commands are unchanged.");
                return;
            }

            // Both originals are taken out before either null check. A missing fit_mjolnir
            // therefore still removes fit_worthiness from the list, which comes back only as
            // vll_worthiness.
            ConsoleCommand mjolnirCommand = Take(commands, "fit_mjolnir");
            ConsoleCommand worthinessCommand = Take(commands, "fit_worthiness");
            if (mjolnirCommand == null)
            {
                CalvoDexPlugin.Log.LogWarning("Mjolnir console command was not found; vll_mjolnir is unavailable.");
                if (worthinessCommand != null)
                {
                    CommandManager.Instance.AddConsoleCommand(new WorthinessDevCommand(worthinessCommand));
                }
                return;
            }

            // The Mjolnir wrapper also gets the worthiness command, which may be null, so its
            // worthiness sub-action can forward to it.
            var mjolnirDev = new MjolnirDevCommand(mjolnirCommand, worthinessCommand);
            CommandManager.Instance.AddConsoleCommand(mjolnirDev);
            if (worthinessCommand != null)
            {
                CommandManager.Instance.AddConsoleCommand(new WorthinessDevCommand(worthinessCommand));
            }
        }

        private static void RegisterRing()
        {
            CommandManager.Instance.AddConsoleCommand(new RingDevCommand());
        }

        private static List<ConsoleCommand> GetCustomCommands()
        {
            // The field is non-public, so it is read through reflection. The object returned is
            // the manager's own list, so removals in Take change what Jotunn holds.
            FieldInfo field = typeof(CommandManager).GetField("_customCommands", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(CommandManager.Instance) as List<ConsoleCommand>;
        }

        /// <summary>
        /// Searches from the end and removes only the first match it meets, which is the most
        /// recently added command with that name, compared case-insensitively. Earlier duplicates
        /// stay in the list. Returns null when nothing matches.
        /// </summary>
        private static ConsoleCommand Take(List<ConsoleCommand> commands, string name)
        {
            for (int i = commands.Count - 1; i >= 0; i--)
            {
                ConsoleCommand command = commands[i];
                if (command != null && string.Equals(command.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    commands.RemoveAt(i);
                    return command;
                }
            }
            return null;
        }

        /// <summary>
        /// Trims and lower-cases the word before matching, so " Feu " becomes "feu" and yields
        /// Fire. Each element has several aliases and a one-letter shortcut. On no match it returns
        /// false and sets element to Lightning; the caller here ignores element when the result is
        /// false.
        /// </summary>
        private static bool TryParseElement(string value, out Element element)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "lightning":
                case "light":
                case "foudre":
                case "l":
                    element = Element.Lightning;
                    return true;
                case "roche":
                case "rock":
                case "r":
                    element = Element.Rock;
                    return true;
                case "fire":
                case "feu":
                case "f":
                    element = Element.Fire;
                    return true;
                case "poison":
                case "p":
                    element = Element.Poison;
                    return true;
                case "frost":
                case "glace":
                case "ice":
                case "i":
                    element = Element.Ice;
                    return true;
                default:
                    element = Element.Lightning;
                    return false;
            }
        }

        /// <summary>
        /// Wraps the removed fit_mjolnir command. It handles help and a worthiness sub-action
        /// itself and passes everything else through.
        /// </summary>
        private sealed class MjolnirDevCommand : ConsoleCommand
        {
            private readonly ConsoleCommand _mjolnir;
            private readonly ConsoleCommand _worthiness;

            internal MjolnirDevCommand(ConsoleCommand mjolnir, ConsoleCommand worthiness)
            {
                this._mjolnir = mjolnir;
                this._worthiness = worthiness;
            }

            public override string Name
            {
                get
                {
                    return ObdatorConsoleCommands.MjolnirName;
                }
            }

            public override string Help
            {
                get
                {
                    return "Obdator Mjolnir tools: vll_mjolnir status | where | spawn | recover | reset | unbind | worthiness <level>";
                }
            }

            public override bool IsCheat
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// A null args array is treated as empty. That skips the local actions and forwards an
            /// empty array to the wrapped command.
            /// </summary>
            public override void Run(string[] args, Terminal context)
            {
                args = args ?? Array.Empty<string>();
                if (args.Length > 0)
                {
                    // Only the copy used for matching is lower-cased; the args passed on to the
                    // wrapped command keep their original case.
                    string action = args[0].ToLowerInvariant();
                    if (action == "help" || action == "?")
                    {
                        context.AddString(Help);
                        return;
                    }
                    // w, worth and worthiness all forward only the second argument, as a
                    // one-element array. For example, "vll_mjolnir w 3 x" runs the worthiness
                    // command with ["3"] and drops "x".
                    if (action == "worthiness" || action == "worth" || action == "w")
                    {
                        if (this._worthiness == null)
                        {
                            context.AddString("Worthiness command is unavailable.");
                            return;
                        }
                        if (args.Length < 2)
                        {
                            context.AddString("Usage: vll_mjolnir worthiness <level>");
                            return;
                        }
                        this._worthiness.Run(new string[] { args[1] }, context);
                        return;
                    }
                }

                // The wrapped command gets the user's arguments as they are: "vll_mjolnir spawn"
                // runs it with ["spawn"].
                _mjolnir.Run(args, context);
            }

            public override List<string> CommandOptionList()
            {
                // The wrapped command's options are copied into a new list before "worthiness" is
                // appended, so its own list is not changed. A null list becomes empty, which gives
                // just ["worthiness"].
                List<string> options = _mjolnir.CommandOptionList();
                List<string> result = options == null ? new List<string>() : new List<string>(options);
                result.Add("worthiness");
                return result;
            }
        }

        /// <summary>
        /// Exposes the removed fit_worthiness command as vll_worthiness and prints its own usage
        /// line when no argument is given.
        /// </summary>
        private sealed class WorthinessDevCommand : ConsoleCommand
        {
            private readonly ConsoleCommand _worthiness;

            internal WorthinessDevCommand(ConsoleCommand worthiness)
            {
                this._worthiness = worthiness;
            }

            public override string Name
            {
                get
                {
                    return ObdatorConsoleCommands.WorthinessName;
                }
            }

            public override string Help
            {
                get
                {
                    return "Sets Mjolnir worthiness. Usage: vll_worthiness <level>";
                }
            }

            public override bool IsCheat
            {
                get
                {
                    return true;
                }
            }

            public override void Run(string[] args, Terminal context)
            {
                if (args == null || args.Length < 1)
                {
                    context.AddString("Usage: vll_worthiness <level>");
                    return;
                }
                // Arguments after the first are dropped, so the wrapped command receives exactly
                // one.
                this._worthiness.Run(new string[] { args[0] }, context);
            }

            public override List<string> CommandOptionList()
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Console command that lists the ring elements and gives rings at a chosen quality.
        /// </summary>
        private sealed class RingDevCommand : ConsoleCommand
        {
            public override string Name
            {
                get
                {
                    return ObdatorConsoleCommands.RingName;
                }
            }

            public override string Help
            {
                get
                {
                    return "Obdator ring tools: vll_ring list | give <lightning|rock|fire|poison|ice|all> [quality 1-4]";
                }
            }

            public override bool IsCheat
            {
                get
                {
                    return true;
                }
            }

            public override void Run(string[] args, Terminal context)
            {
                args = args ?? Array.Empty<string>();
                // This help check is case-sensitive, but an upper-case "HELP" still reaches
                // PrintHelp through the default branch below.
                if (args.Length == 0 || args[0] == "help" || args[0] == "?")
                {
                    PrintHelp(context);
                    return;
                }
                switch (args[0].ToLowerInvariant())
                {
                    case "list":
                        PrintList(context);
                        break;
                    case "give":
                        Give(args, context);
                        break;
                    default:
                        PrintHelp(context);
                        break;
                }
            }

            /// <summary>
            /// The completion words mix the sub-actions, the element names and some aliases.
            /// Shortcuts such as l or p are accepted by TryParseElement but are not offered here.
            /// </summary>
            public override List<string> CommandOptionList()
            {
                return new List<string>
                {
                    "list",
                    "give",
                    "all",
                    "lightning",
                    "foudre",
                    "rock",
                    "roche",
                    "fire",
                    "feu",
                    "poison",
                    "ice",
                    "glace"
                };
            }

            private static void PrintHelp(Terminal context)
            {
                context.AddString("Usage: vll_ring list");
                context.AddString("       vll_ring give <lightning|rock|fire|poison|ice|all> [quality 1-4]");
                context.AddString("Examples: vll_ring give lightning 4 | vll_ring give all 4");
            }

            private static void PrintList(Terminal context)
            {
                context.AddString("Obdator rings: lightning, rock, fire, poison, ice.");
                context.AddString("Quality range: 1-" + ObdatorRings.MaxQuality + ".");
            }

            /// <summary>
            /// Quality defaults to 1 when omitted. A third argument that is not an integer stops
            /// with a message; otherwise the number is clamped into 1..ObdatorRings.MaxQuality. So
            /// "give fire 0" gives quality 1, and a number above the maximum gives the maximum.
            /// </summary>
            private static void Give(string[] args, Terminal context)
            {
                if (args.Length < 2)
                {
                    PrintHelp(context);
                    return;
                }

                int quality = 1;
                if (args.Length >= 3 && !int.TryParse(args[2], out quality))
                {
                    context.AddString("Invalid quality; use a number from 1 to " + ObdatorRings.MaxQuality + ".");
                    return;
                }
                quality = Mathf.Clamp(quality, 1, ObdatorRings.MaxQuality);

                // "all" is matched case-insensitively before element parsing. It walks
                // ElementRegistry.All by id, counts the successes, prints each failure's message
                // and ends with one summary line.
                if (string.Equals(args[1], "all", StringComparison.OrdinalIgnoreCase))
                {
                    int given = 0;
                    foreach (ElementDef def in ElementRegistry.All)
                    {
                        string message;
                        if (ObdatorRings.TryGive(def.Id, quality, out message))
                        {
                            given++;
                        }
                        else
                        {
                            context.AddString(message);
                        }
                    }
                    context.AddString("Gave " + given + " Obdator rings at quality " + quality + ".");
                    return;
                }

                Element element;
                if (!TryParseElement(args[1], out element))
                {
                    context.AddString("Unknown element. Use lightning, rock, fire, poison, ice, or all.");
                    return;
                }

                // For a single element the TryGive result is not checked. Its message is printed
                // either way, so success and failure text both reach the terminal.
                string result;
                ObdatorRings.TryGive(element, quality, out result);
                context.AddString(result);
            }
        }
    }
}
