using HarmonyLib;
using System;
using System.Collections.Generic;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// The prefix narrows the recipes the game builds rows for. The postfix reorders, lays out and
    /// badges the rows that were built.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class InventoryGui_UpdateRecipeList_Patch
    {
        // Prefix: hand the vanilla method a filtered copy of the recipe list before it enumerates it.
        // Passing by ref means we can both drop entries and rely on the game's own UpdateRecipeList
        // to materialize RecipeDataPair entries from the now-shorter list.
        static void Prefix(ref List<Recipe> recipes)
        {
            // While the add-on is disabled, the recipe list passes through unchanged and the
            // counters are not updated.
            if (!SortAndSearchPlugin.Enabled.Value || recipes == null)
            {
                return;
            }

            // Recorded before filtering, so the total counts every recipe offered.
            RecipeSorter.LastTotalCount = recipes.Count;

            if (!SortAndSearchPlugin.RecipeSearchEnabled.Value || string.IsNullOrWhiteSpace(RecipeSorter.RecipeFilterText))
            {
                RecipeSorter.LastMatchedCount = recipes.Count;
                return;
            }

            List<Recipe> filtered = new List<Recipe>(recipes.Count);
            for (int i = 0; i < recipes.Count; i++)
            {
                if (RecipeSorter.MatchesFilter(recipes[i], RecipeSorter.RecipeFilterText))
                {
                    filtered.Add(recipes[i]);
                }
            }

            RecipeSorter.LastMatchedCount = filtered.Count;
            // The argument now refers to a new list, so the caller's original List object keeps
            // all its recipes.
            recipes = filtered;
        }

        // Postfix: apply ordering + badges after Valheim has built m_availableRecipes from the
        // (possibly filtered) recipe list. We read back the RecipeDataPair roster, reorder it,
        // decorate food entries with archetype badges, and reposition each entry's GameObject
        // to match the new order.
        static void Postfix(InventoryGui __instance)
        {
            if (!SortAndSearchPlugin.Enabled.Value)
            {
                return;
            }

            // Exceptions are contained here, so a sorting failure never propagates out of the
            // game's UpdateRecipeList.
            try
            {
                RecipeSorter.ApplySortingAndBadges(__instance);
            }
            catch (Exception e)
            {
                if (SortAndSearchPlugin.DebugLog.Value)
                {
                    SortAndSearchPlugin.Log.LogError($"SortAndSearch: Recipe sort error: {e}");
                }
            }
        }
    }
}
