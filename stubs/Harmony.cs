// The loader's own Harmony build offers UnpatchSelf, which Lib.Harmony 2.4.3 lacks: it removes
// every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
