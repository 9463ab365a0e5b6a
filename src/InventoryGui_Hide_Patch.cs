using HarmonyLib;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Leaves search, unfocuses the fields and clears the recipe filter when the inventory closes.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class InventoryGui_Hide_Patch
    {
        static void Postfix()
        {
            if (!SortAndSearchPlugin.Enabled.Value) return;
            SearchUI.OnInventoryHide();
        }
    }
}
