// The start: a console program doing what the game and BepInEx do for the plugins, and no more. It points
// BepInEx and the engine at a data folder, runs the Chainloader over the plugin assemblies, starts the game
// stand-in (prefabs, a world, the local player), raises the game-ready events, then runs frames and reads
// typed lines: `key`, `wait`, `click`, `screen`; anything else goes to the game's console.
using System;
using System.IO;

namespace ValheimHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new Host(System.Console.Out);
            host.Start(args);
            host.Run(System.Console.In);
            host.Stop();
            return 0;
        }
    }
}
