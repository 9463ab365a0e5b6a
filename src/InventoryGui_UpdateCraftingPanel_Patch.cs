using HarmonyLib;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Keeps the tabs and the recipe bar in step each time the game rebuilds the crafting panel.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    internal static class InventoryGui_UpdateCraftingPanel_Patch
    {
        static void Postfix(InventoryGui __instance)
        {
            if (!SortAndSearchPlugin.Enabled.Value) return;
            SearchUI.OnUpdateCraftingPanel(__instance);
        }
    }
}
