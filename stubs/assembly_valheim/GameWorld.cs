// Stand-in door for the host program (the real game has no such class): starts the game (the vanilla prefabs in
// ObjectDB and ZNetScene, the world through WorldSession, the screens, the local player with its saved profile),
// saves the profile under the data folder, stops the game, and raises what the player would see as messages.
using System;
using System.IO;
using UnityEngine;

namespace ValheimStandIn
{
    public static class GameWorld
    {
        const int ProfileVersion = 1;

        static GameObject s_main;

        /// <summary>What the player would see: (channel, text), channel being center, topleft, chat, console, raven or popup.</summary>
        public static event Action<string, string> Message;

        public static string DataFolder { get; private set; }
        public static string PlayerName { get; private set; }
        public static bool Running => s_main != null;

        public static void Show(string channel, string text) => Message?.Invoke(channel, text);

        static void OnConsoleLine(string line) => Show("console", line);

        /// <summary>
        /// Starts the game as a single-player server (the world saved under the data folder, ObjectDB and ZNetScene
        /// with the vanilla prefabs, the screens) with the local player in it. Returns the player.
        /// </summary>
        public static Player Start(string dataFolder, string playerName = "Player", string worldName = "World")
        {
            StartWorld(dataFolder, worldName);
            return SpawnPlayer(playerName);
        }

        /// <summary>The game without its player yet: prefabs, ObjectDB, the world and the screens (plug-ins' patches on them can come before).</summary>
        public static void StartWorld(string dataFolder, string worldName = "World")
        {
            if (Running) Stop();
            DataFolder = dataFolder;
            Terminal.OutputLine += OnConsoleLine;
            VanillaPrefabs.Create();
            s_main = new GameObject("_GameMain");
            s_main.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_main);
            var db = s_main.AddComponent<ObjectDB>();
            db.m_items.AddRange(VanillaPrefabs.Items);
            db.m_recipes.AddRange(VanillaPrefabs.Recipes);
            db.m_StatusEffects.AddRange(VanillaPrefabs.StatusEffects);
            s_main.SetActive(true);
            WorldSession.Start(dataFolder, worldName, VanillaPrefabs.All());
            GameUI.Build();
        }

        static string ProfilePath => Path.Combine(DataFolder, "characters", PlayerName + ".fch");

        /// <summary>The local player at its saved place (or the world's centre), with its saved profile.</summary>
        public static Player SpawnPlayer(string playerName = "Player")
        {
            PlayerName = playerName;
            long id = 0;
            Vector3 position = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f);
            BinaryReader reader = null;
            if (File.Exists(ProfilePath))
            {
                reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(ProfilePath)));
                if (reader.ReadInt32() != ProfileVersion) reader = null;
                else
                {
                    id = reader.ReadInt64();
                    reader.ReadString();
                    position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
            }
            if (id == 0) id = new System.Random().Next(1, int.MaxValue) * 4096L + new System.Random().Next(1, 4096);
            var player = UnityEngine.Object.Instantiate(VanillaPrefabs.Player, position, Quaternion.identity).GetComponent<Player>();
            player.SetPlayerID(id, PlayerName);
            player.SetLocalPlayer();
            if (reader != null) player.Load(reader);
            player.OnSpawned();
            return player;
        }

        /// <summary>Writes the local player's profile (id, place, and what it carries and knows).</summary>
        public static void SavePlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null || DataFolder == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(ProfileVersion);
                writer.Write(player.GetPlayerID());
                writer.Write(PlayerName);
                var p = player.transform.position;
                writer.Write(p.x); writer.Write(p.y); writer.Write(p.z);
                player.Save(writer);
            }
            File.WriteAllBytes(ProfilePath, stream.ToArray());
        }

        /// <summary>Saves the player's profile and the world.</summary>
        public static void Save()
        {
            SavePlayer();
            WorldSession.Save();
        }

        /// <summary>Saves, then takes the player, the screens, the world and the prefabs down.</summary>
        public static void Stop()
        {
            if (!Running) return;
            Save();
            if (Player.m_localPlayer != null) UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
            GameUI.Destroy();
            WorldSession.Stop();
            UnityEngine.Object.DestroyImmediate(s_main);
            s_main = null;
            VanillaPrefabs.Destroy();
            Terminal.OutputLine -= OnConsoleLine;
        }
    }
}
