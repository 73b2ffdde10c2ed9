// Stand-in for Jotunn's ConsoleCommand (Jotunn.Entities), written from the add-ons' calls.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    /// <summary>A command typed into the game's console: Run gets the words after the name.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>A cheat runs only while the game's cheats are on.</summary>
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args, Terminal context);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
