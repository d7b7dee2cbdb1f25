// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony
// lacks: UnpatchSelf, handed on to Lib.Harmony's UnpatchAll of the instance's own id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
