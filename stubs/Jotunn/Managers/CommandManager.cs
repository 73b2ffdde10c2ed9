// Stand-in for Jotunn's CommandManager (Jotunn.Managers), written from the add-ons' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Keeps the plugins' console commands and hands them to the game's Terminal when a console
    /// starts (after every plugin has loaded). A typed command runs the last command of that name
    /// still in the list; a name no longer in the list leaves the Terminal again.
    /// </summary>
    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        private readonly List<ConsoleCommand> _customCommands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (string.IsNullOrEmpty(cmd?.Name))
            {
                Main.Log.LogWarning("A console command needs a name");
                return;
            }
            _customCommands.Add(cmd);
        }

        /// <summary>Jotunn's start: the list goes to the console each time one starts.</summary>
        internal void Init() =>
            new Harmony(Main.ModGuid).Patch(AccessTools.Method(typeof(Terminal), nameof(Terminal.InitTerminal)),
                postfix: new HarmonyMethod(typeof(CommandManager), nameof(AddToTerminal)));

        private static void AddToTerminal()
        {
            foreach (ConsoleCommand cmd in Instance._customCommands)
            {
                string name = cmd.Name;
                Terminal.AddCommand(name, cmd.Help, cmd.IsCheat, (args, terminal) => Instance.Run(name, args, terminal));
            }
        }

        private void Run(string name, string[] args, Terminal terminal)
        {
            ConsoleCommand cmd = _customCommands.LastOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (cmd != null)
            {
                cmd.Run(args, terminal);
                return;
            }
            Terminal.RemoveCommand(name);
            terminal.TryRunCommand(string.Join(" ", new[] { name }.Concat(args)));
        }
    }
}
