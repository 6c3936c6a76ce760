// Stand-in for the one member that the loader's fork of Harmony adds to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
