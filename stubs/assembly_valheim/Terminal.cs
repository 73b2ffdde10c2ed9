// Stand-in for the game's console (assembly_valheim), written from the add-ons' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A console: splits a typed line into a command and its arguments and runs the command registered
/// under that name (the game's own, and those mods register through the public table). Cheat commands
/// run only while dev commands are on. Output lines are kept and raised through OutputLine.
/// </summary>
public partial class Terminal : MonoBehaviour
{
    /// <summary>A registered command; Action gets the arguments after the command's name.</summary>
    public sealed class Command
    {
        public string Name;
        public string Description;
        public bool IsCheat;
        public Action<string[], Terminal> Action;
    }

    /// <summary>Every command by name (any case).</summary>
    public static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Dev commands on (the "devcommands" command toggles it).</summary>
    public static bool m_cheat;

    /// <summary>Raised for every line any console prints.</summary>
    public static event Action<string> OutputLine;

    public List<string> m_chatBuffer = new List<string>();

    /// <summary>Sets up the console's own commands when a console starts; mods add theirs after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        AddCommand("help", "List the commands", false, (args, t) =>
        {
            foreach (Command c in commands.Values.OrderBy(c => c.Name, StringComparer.Ordinal))
                if (!c.IsCheat || t.IsCheatsEnabled()) t.AddString(c.Name + " - " + c.Description);
        });
        AddCommand("devcommands", "Toggle the cheat commands", false, (args, t) =>
        {
            m_cheat = !m_cheat;
            t.AddString("Dev commands: " + m_cheat);
        });
        AddCommand("spawn", "spawn <prefab> [amount] [level] - put objects in front of you", true, Spawn);
        AddCommand("pos", "pos - print your position", true, (args, t) =>
            t.AddString(Player.m_localPlayer != null ? "Player position (X,Y,Z): " + Player.m_localPlayer.transform.position.ToString("F1") : "No local player"));
        AddCommand("dungeon", "dungeon - place a dungeon above you and step into it", true, (args, t) => t.AddString(DungeonGenerator.PlaceAbove(Player.m_localPlayer)));
    }

    public static void AddCommand(string name, string description, bool isCheat, Action<string[], Terminal> action)
        => commands[name] = new Command { Name = name, Description = description, IsCheat = isCheat, Action = action };

    public static bool RemoveCommand(string name) => commands.Remove(name);

    public bool IsCheatsEnabled() => m_cheat;

    /// <summary>Runs one typed line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] parts = (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        if (!commands.TryGetValue(parts[0], out Command command))
        {
            if (!silentFail) AddString("Unknown command " + parts[0]);
            return;
        }
        if (command.IsCheat && !skipAllowedCheck && !IsCheatsEnabled())
        {
            AddString("Cheats not enabled");
            return;
        }
        command.Action(parts.Skip(1).ToArray(), this);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        OutputLine?.Invoke(text);
    }

    static void Spawn(string[] args, Terminal t)
    {
        if (args.Length < 1) { t.AddString("Usage: spawn <prefab> [amount] [level]"); return; }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[0]) : null;
        if (prefab == null) { t.AddString("Missing object " + args[0]); return; }
        Player player = Player.m_localPlayer;
        if (player == null) { t.AddString("No local player"); return; }
        int amount = args.Length > 1 && int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? Math.Max(1, n) : 1;
        int level = args.Length > 2 && int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int l) ? Math.Max(1, l) : 1;
        Transform body = player.transform;
        for (int i = 0; i < amount; i++)
        {
            Vector3 position = body.position + body.forward * (2f + i * 0.5f) + Vector3.up;
            GameObject go = Instantiate(prefab, position, Quaternion.identity);
            if (!go.activeSelf) go.SetActive(true);
            Character character = go.GetComponent<Character>();
            if (character != null && level > 1) character.SetLevel(level);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop != null && level > 1)
            {
                drop.m_itemData.m_quality = level;
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) ItemDrop.SaveToZDO(drop.m_itemData, view.GetZDO());
            }
        }
        t.AddString("Spawning object " + args[0]);
    }
}

/// <summary>The in-game console window (its visible flag and the one instance).</summary>
public partial class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    void Awake()
    {
        instance = this;
        InitTerminal();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
}
