using HarmonyLib;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// While searching, the station header shows the search title instead of the station.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class InventoryGui_UpdateRecipe_Patch
    {
        static void Postfix(InventoryGui __instance)
        {
            if (!SortAndSearchPlugin.Enabled.Value) return;
            SearchUI.OnUpdateRecipe(__instance);
        }
    }
}
