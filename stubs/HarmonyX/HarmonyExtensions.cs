// Stand-in for the two members that the Harmony build shipped with BepInEx has beyond Lib.Harmony
// 2.4.3 (the real package the add-ons patch with); written from the add-ons' calls.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the patches declared by one patch class.</summary>
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
