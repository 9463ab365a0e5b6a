using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// A click on a vanilla tab, or on the overlay over the selected one, leaves search before the
    /// game selects that tab.
    /// </summary>
    [HarmonyPatch]
    internal static class InventoryGui_OnTabPressed_Patch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), "OnTabCraftPressed");
            yield return AccessTools.Method(typeof(InventoryGui), "OnTabUpgradePressed");
        }

        static void Prefix(InventoryGui __instance)
        {
            if (!SortAndSearchPlugin.Enabled.Value) return;
            SearchUI.SetSearchTabActive(__instance, false, false);
        }
    }
}
