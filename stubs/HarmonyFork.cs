// Stand-in for the one member of the loader's own Harmony fork that the plug-ins call, as an
// extension over the real Harmony package.
namespace HarmonyLib
{
    public static class HarmonyFork
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
