// Stand-in for the game's string extension (assembly_valheim), written from the add-on's calls; not the game's code.

/// <summary>A hash of a name that is the same in every process and run (prefab, item and status-effect names are keyed by it).</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str ?? "") hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
