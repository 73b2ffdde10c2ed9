// Stand-in for BepInEx's KeyboardShortcut (BepInEx.Configuration), written from the add-ons' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A main key and the modifier keys held with it; written as "MainKey + Modifier + ...".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None).Distinct().ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && UnityEngine.Input.GetKeyDown(MainKey) && Modifiers.All(UnityEngine.Input.GetKey);

        public string Serialize() => string.Join(" + ", _keys ?? Array.Empty<KeyCode>());

        /// <summary>Reads "H + LeftAlt" text (main key first); text naming an unknown key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = new List<KeyCode>();
            foreach (var part in (str ?? string.Empty).Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Serialize().GetHashCode();
    }
}
