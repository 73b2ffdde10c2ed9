using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay;

/// <summary>One configurable action's chord. The action is a caller-supplied
/// display name; the main key is blank or Unbound when the action is
/// deliberately unbound.</summary>
public readonly struct KeybindDescriptor
{
    public KeybindDescriptor(string action, string mainKey, IReadOnlyList<string> modifiers)
    {
        Action = action;
        MainKey = mainKey;
        // A null modifier list becomes empty, so it is treated as a bare key.
        Modifiers = modifiers ?? Array.Empty<string>();
    }

    public string Action { get; }
    public string MainKey { get; }
    public IReadOnlyList<string> Modifiers { get; }
}

/// <summary>Two colliding ability keybinds: either the same chord, or a bare
/// main key that also fires a chord on that key.</summary>
public readonly struct KeybindConflict
{
    public KeybindConflict(KeybindConflictKind kind, string first, string second, string chord)
    {
        Kind = kind;
        First = first;
        Second = second;
        Chord = chord;
    }

    public KeybindConflictKind Kind { get; }
    public string First { get; }
    public string Second { get; }
    public string Chord { get; }

    /// <summary>One human-readable line describing the conflict.</summary>
    public string Describe()
    {
        if (Kind == KeybindConflictKind.Duplicate)
            return "'" + First + "' and '" + Second + "' are both bound to " + Chord +
                "; pressing it triggers whichever the tick reaches first.";
        // First is the bare-key action and Second owns the chord, whatever their order in the
        // list.
        return "'" + Second + "' is bound to " + Chord + ", but '" + First +
            "' is bound to its main key alone, so " + Chord + " triggers both.";
    }
}

/// <summary>
/// Pure scan over the configured ability bindings for duplicate chords and
/// bare main keys that shadow a chord on the same key.
/// </summary>
public static class KeybindConflictPolicy
{
    /// <summary>Authored property value meaning unbound</summary>
    public const string Unbound = "None";

    /// <summary>
    /// One pairwise pass over every pair of bound actions.
    /// </summary>
    public static IReadOnlyList<KeybindConflict> Find(IReadOnlyList<KeybindDescriptor> bindings)
    {
        var found = new List<KeybindConflict>();
        if (bindings == null) return found;
        // Each unordered pair is checked once. Three actions on one chord give three Duplicate
        // reports.
        for (int i = 0; i < bindings.Count; i++)
        {
            KeybindDescriptor first = bindings[i];
            if (IsUnbound(first)) continue;
            for (int j = i + 1; j < bindings.Count; j++)
            {
                KeybindDescriptor second = bindings[j];
                if (IsUnbound(second)) continue;
                // The comparison is ordinal and case-sensitive, so "f" and "F" never conflict.
                if (!string.Equals(first.MainKey, second.MainKey, StringComparison.Ordinal))
                    continue;
                // Modifier order matters, so Ctrl+Shift and Shift+Ctrl differ. Neither is bare, so
                // such a pair gets no report at all.
                if (SameModifiers(first, second))
                {
                    found.Add(new KeybindConflict(
                        KeybindConflictKind.Duplicate, first.Action, second.Action, Chord(first)));
                    continue;
                }
                // Only a bare key against a chord is reported. Two chords on one key with
                // different non-empty modifiers are never reported.
                if (first.Modifiers.Count == 0)
                {
                    found.Add(new KeybindConflict(
                        KeybindConflictKind.Shadowed, first.Action, second.Action, Chord(second)));
                }
                else if (second.Modifiers.Count == 0)
                {
                    // The order is swapped so the bare-key action is always First.
                    found.Add(new KeybindConflict(
                        KeybindConflictKind.Shadowed, second.Action, first.Action, Chord(first)));
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Modifiers first, then the main key, joined with '+'.
    /// </summary>
    public static string Chord(KeybindDescriptor binding)
    {
        // A bare key returns MainKey unchanged, with no separator.
        if (binding.Modifiers.Count == 0) return binding.MainKey;
        var parts = new string[binding.Modifiers.Count + 1];
        for (int i = 0; i < binding.Modifiers.Count; i++) parts[i] = binding.Modifiers[i];
        parts[parts.Length - 1] = binding.MainKey;
        return string.Join("+", parts);
    }

    /// <summary>
    /// Null, empty or exactly "None" counts as unbound. The match is case-sensitive, so "none"
    /// counts as bound.
    /// </summary>
    private static bool IsUnbound(KeybindDescriptor binding) =>
        string.IsNullOrEmpty(binding.MainKey) ||
        string.Equals(binding.MainKey, Unbound, StringComparison.Ordinal);

    /// <summary>Ordinal, order-sensitive comparison of the modifier lists.</summary>
    private static bool SameModifiers(KeybindDescriptor left, KeybindDescriptor right)
    {
        if (left.Modifiers.Count != right.Modifiers.Count) return false;
        for (int i = 0; i < left.Modifiers.Count; i++)
            if (!string.Equals(left.Modifiers[i], right.Modifiers[i], StringComparison.Ordinal))
                return false;
        return true;
    }
}
