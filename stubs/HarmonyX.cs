// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks: removes every patch made under
// this instance's id, by handing on to Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
