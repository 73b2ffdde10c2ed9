/*
 * Two kinds of keybind conflict; Duplicate is the zero default value.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum KeybindConflictKind
    {
        Duplicate,
        Shadowed
    }
}
