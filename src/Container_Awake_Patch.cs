using HarmonyLib;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Registers every container that wakes up, for ScanBase to search.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_Patch
    {
        static void Postfix(Container __instance)
        {
            if (!SortAndSearchPlugin.Enabled.Value) return;
            SortAndSearchPlugin.Containers.Add(__instance);
        }
    }
}
