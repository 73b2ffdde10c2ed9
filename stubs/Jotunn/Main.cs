// Stand-in for Jotunn (namespace Jotunn), written from the add-ons' calls: the Jotunn plugin itself and the host's door to the game-ready events.
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    /// <summary>The Jotunn plugin: other plugins hold a hard dependency on its GUID.</summary>
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        public static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource(ModName);

        private void Awake() => CommandManager.Instance.Init();

        /// <summary>
        /// Host door, called once the game's ObjectDB and ZNetScene hold the vanilla prefabs (after
        /// the Chainloader ran): raises OnVanillaPrefabsAvailable, adds the custom items and their
        /// recipes to ObjectDB and ZNetScene and the translations to the game's Localization, then
        /// raises OnItemsRegistered.
        /// </summary>
        public static void RaiseGameReady()
        {
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.RegisterCustomItems();
            LocalizationManager.Instance.ApplyToGame();
            ItemManager.Instance.RaiseItemsRegistered();
        }

        /// <summary>Calls each handler on its own, so one failing add-on does not stop the others.</summary>
        public static void SafeInvoke(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception exception) { Log.LogError($"Exception in {name} handler {handler.Method.DeclaringType}.{handler.Method.Name}: {exception}"); }
            }
        }
    }

    /// <summary>Jotunn's log, for plugins that write through it.</summary>
    public static class Logger
    {
        public static void LogInfo(object data) => Main.Log.LogInfo(data);
    }
}
