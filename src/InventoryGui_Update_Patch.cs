using HarmonyLib;
using UnityEngine;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// While a search field has focus, or in the grace frames after it lost focus, the game skips
    /// the frames in which a key goes down, so typing or the Escape that leaves a field never
    /// closes the inventory.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_Patch
    {
        static bool Prefix()
        {
            return !SortAndSearchPlugin.Enabled.Value || !Input.anyKeyDown ||
                   !(SearchUI.IsTextInputFocused || SortAndSearchPlugin.FocusGraceFrames > 0);
        }
    }
}
