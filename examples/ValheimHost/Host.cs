// The host's part of the game: start-up in the game's order, the frame loop and the typed lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimStandIn;

namespace ValheimHost
{
    public sealed class Host
    {
        /// <summary>One frame of the loop: the engine's fixed step is 0.02 s.</summary>
        public const float FrameSeconds = 0.02f;
        static readonly string[] PluginAssemblies = { "Jotunn", "MT", "ValheimMjolnir", "CalvoDex" };

        readonly TextWriter output;
        int reportedExceptions;

        public Host(TextWriter output) => this.output = output;

        public string DataFolder { get; private set; } = "data";

        /// <summary>Starts the game in its order: paths, plugins, world, game-ready events, network, player.</summary>
        public void Start(params string[] args)
        {
            string player = "Player", world = "World", connect = null;
            int listen = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--data": DataFolder = args[i + 1]; break;
                    case "--player": player = args[i + 1]; break;
                    case "--world": world = args[i + 1]; break;
                    case "--listen": listen = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                    case "--connect": connect = args[i + 1]; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            DataFolder = Path.GetFullPath(DataFolder);
            Directory.CreateDirectory(DataFolder);
            EngineLoop.PersistentDataPath = DataFolder;
            Paths.SetGameRootPath(DataFolder);
            GameWorld.Message += (channel, text) => output.WriteLine($"[{channel}] {text}");

            Chainloader.Start(PluginAssemblies.Select(name => Assembly.Load(name)).ToArray());
            GameWorld.StartWorld(DataFolder, world);
            Jotunn.Main.RaiseGameReady();
            if (listen > 0) ValheimStandIn.Network.Listen(listen);
            if (connect != null)
            {
                int colon = connect.LastIndexOf(':');
                ValheimStandIn.Network.Connect(connect.Substring(0, colon), int.Parse(connect.Substring(colon + 1), CultureInfo.InvariantCulture), player);
            }
            GameWorld.SpawnPlayer(player);
            Frames(5);
        }

        /// <summary>Reads typed lines until the input ends.</summary>
        public void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                output.WriteLine("> " + line);
                Execute(line);
            }
        }

        /// <summary>Runs one typed line.</summary>
        public void Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { Frames(1); return; }
            List<KeyCode> Keys() => words[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToList();
            switch (words[0])
            {
                case "key":
                    var keys = Keys();
                    float hold = words.Length > 2 ? float.Parse(words[2], CultureInfo.InvariantCulture) : FrameSeconds;
                    foreach (var key in keys) EngineLoop.SetKey(key, true);
                    Wait(hold);
                    // Released as a player lets go of a chord: the last key first, a frame apart.
                    for (int i = keys.Count - 1; i >= 0; i--) { EngineLoop.SetKey(keys[i], false); Frames(1); }
                    break;
                case "press":
                    foreach (var key in Keys()) EngineLoop.SetKey(key, true);
                    Frames(1);
                    break;
                case "release":
                    var held = Keys();
                    for (int i = held.Count - 1; i >= 0; i--) { EngineLoop.SetKey(held[i], false); Frames(1); }
                    break;
                case "mouse":
                    // A move of dx, dy pixels (right, up): the pointer follows it within the screen, and for one frame
                    // the engine's mouse axes carry it, at 0.1 a pixel (the engine's default sensitivity).
                    float dx = float.Parse(words[1], CultureInfo.InvariantCulture), dy = float.Parse(words[2], CultureInfo.InvariantCulture);
                    Vector3 pointer = EngineLoop.MousePosition;
                    EngineLoop.MousePosition = new Vector3(Mathf.Clamp(pointer.x + dx, 0f, UnityEngine.Screen.width), Mathf.Clamp(pointer.y + dy, 0f, UnityEngine.Screen.height), 0f);
                    EngineLoop.SetAxis("Mouse X", dx * 0.1f);
                    EngineLoop.SetAxis("Mouse Y", dy * 0.1f);
                    Frames(1);
                    EngineLoop.SetAxis("Mouse X", 0f);
                    EngineLoop.SetAxis("Mouse Y", 0f);
                    break;
                case "wait":
                    Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "click":
                    Click(line.Trim().Substring(5).Trim());
                    break;
                case "drop":
                    GameUI.DragOut(line.Trim().Substring(4).Trim());
                    Frames(2);
                    break;
                case "screen":
                    Screen(words.Length > 1 && words[1] == "at");
                    break;
                default:
                    global::Console.instance.TryRunCommand(line.Trim());
                    Frames(1);
                    break;
            }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public void Wait(float seconds) => Frames(Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds)));

        void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(FrameSeconds);
                ReportExceptions();
            }
        }

        void ReportExceptions()
        {
            var exceptions = EngineLoop.Exceptions;
            for (; reportedExceptions < exceptions.Count; reportedExceptions++)
                output.WriteLine("[exception] " + exceptions[reportedExceptions]);
        }

        /// <summary>Clicks the open UI button with that label (a label over several lines typed on one), or the IMGUI button drawn with it.</summary>
        void Click(string label)
        {
            var button = UnityEngine.Object.FindObjectsOfType<Button>()
                .FirstOrDefault(b => b.isActiveAndEnabled && b.interactable && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label || string.Join(" ", t.text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) == label));
            if (button != null) button.onClick.Invoke();
            else EngineLoop.ClickGui(label);
            Frames(2);
        }

        /// <summary>Prints the texts of the open UI and of the HUD drawn in the last frame (with "at", where each HUD text was drawn, from the top left).</summary>
        void Screen(bool at = false)
        {
            foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
                if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text)) output.WriteLine("[ui] " + text.text);
            for (int i = 0; i < EngineLoop.GuiText.Count; i++)
                if (!string.IsNullOrEmpty(EngineLoop.GuiText[i])) output.WriteLine("[hud] " + EngineLoop.GuiText[i] + (at ? $"  @{EngineLoop.GuiRects[i].x:0},{EngineLoop.GuiRects[i].y:0}" : ""));
        }

        /// <summary>Saves and stops the game, then lets every object (and plugin) go.</summary>
        public void Stop()
        {
            GameWorld.Stop();
            ValheimStandIn.Network.Close();
            EngineLoop.Reset();
        }
    }
}
