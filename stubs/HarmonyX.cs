// Stand-in for the one member of HarmonyX (the Harmony fork that BepInEx ships) that the plug-in
// uses beyond Lib.Harmony: Harmony.UnpatchSelf, which removes this instance's own patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
