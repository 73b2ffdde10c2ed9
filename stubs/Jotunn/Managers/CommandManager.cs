// Stand-in for Jotunn's CommandManager (Jotunn.Managers), written from the add-ons' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Registers console commands with the game's Terminal. A typed command runs the last command
    /// of that name still in the list; a name no longer in the list leaves the Terminal again.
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
            string name = cmd.Name;
            Terminal.AddCommand(name, cmd.Help, cmd.IsCheat, (args, terminal) => Run(name, args, terminal));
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
