using HarmonyLib;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Builds the search UI on first open and lays out the tabs for the opened container.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class InventoryGui_Show_Patch
    {
        static void Postfix(InventoryGui __instance, Container container)
        {
            if (!SortAndSearchPlugin.Enabled.Value) return;
            SearchUI.OnInventoryShow(__instance, container);
        }
    }
}
