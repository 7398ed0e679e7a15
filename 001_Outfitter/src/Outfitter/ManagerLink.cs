using System;
using System.Runtime.CompilerServices;
using BepInEx;

namespace Outfitter
{
    // <summary>
    // Jotunn's ConfigManagerUtils, named only inside methods that aren't
    // inlined, so a Jotunn without them fails inside a try here rather than
    // where this class is used.
    // </summary>
    internal static class ManagerLink
    {
        private static bool broken;

        // <summary>The manager's re-list, as a method group.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Action RebuildFromJotunn()
        {
            return Jotunn.Utils.ConfigManagerUtils.BuildSettingList;
        }

        // <summary>Null when Jotunn's <c>ConfigManagerUtils</c> can't be reached.</summary>
        internal static Action Rebuild()
        {
            try
            {
                return RebuildFromJotunn();
            }
            catch (Exception)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static BaseUnityPlugin PluginFromJotunn()
        {
            return Jotunn.Utils.ConfigManagerUtils.Plugin;
        }

        // <summary>
        // ConfigurationManager's plugin as Jotunn finds it; null, and not asked
        // again, once reaching it has failed.
        // </summary>
        internal static BaseUnityPlugin Plugin()
        {
            if (broken) return null;
            try
            {
                return PluginFromJotunn();
            }
            catch (Exception)
            {
                broken = true;
                return null;
            }
        }
    }
}
