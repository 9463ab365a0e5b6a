/*
 * Filters, ranks and decorates the crafting panel's recipe rows, working on InventoryGui's
 * non-public members through reflection handles resolved once at type load. The UpdateRecipeList
 * prefix stores the filter counts here and drops recipes failing MatchesFilter; the game then
 * builds its entry list, and the postfix calls ApplySortingAndBadges. That method snapshots each
 * entry into an EntryWrapper, sorts the snapshots under the active mode, writes the order back,
 * resizes the list root, moves each row and appends food badges. RefreshCraftingList and
 * CycleSortMode re-invoke UpdateCraftingPanel so the whole chain runs again after a setting
 * changes.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Static state shared with the UpdateRecipeList patch; every member runs on whatever thread
    /// calls the game UI, and nothing here locks.
    /// </summary>
    internal static class RecipeSorter
    {
        /// <summary>
        /// Raw query read by the UpdateRecipeList prefix; empty or whitespace disables filtering
        /// there.
        /// </summary>
        internal static string RecipeFilterText = "";

        /// <summary>
        /// Written by the UpdateRecipeList prefix: the filtered count, or the full count when no
        /// filter applies.
        /// </summary>
        internal static int LastMatchedCount;

        /// <summary>
        /// Written by the UpdateRecipeList prefix before filtering, so it always holds the
        /// unfiltered recipe count.
        /// </summary>
        internal static int LastTotalCount;

        // Private reflection cache --- InventoryGui's recipe list members are not public, and
        // the RecipeDataPair type is one of its nested classes, so we resolve them once
        // and reuse the resulting accessors on every open.
        private static readonly FieldInfo AvailableRecipesField =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

        /// <summary>
        /// May be null; ApplySortingAndBadges then treats the base list height as 0.
        /// </summary>
        private static readonly FieldInfo RecipeListBaseSizeField =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");

        /// <summary>
        /// Invoked by RefreshCraftingList to rebuild the panel; null makes that method a no-op.
        /// </summary>
        private static readonly MethodInfo UpdateCraftingPanelMethod =
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

        /// <summary>
        /// AccessTools yields null when the nested type is absent, and each Pair property below is
        /// then null too.
        /// </summary>
        private static readonly Type RecipeDataPairType =
            AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair");

        /// <summary>
        /// Required: ApplySortingAndBadges returns without doing anything when this is null.
        /// </summary>
        private static readonly PropertyInfo PairRecipeProp =
            RecipeDataPairType != null ? AccessTools.Property(RecipeDataPairType, "Recipe") : null;

        /// <summary>
        /// Optional: when null, entries carry no ItemData and the quality tie-break treats every
        /// quality as 0.
        /// </summary>
        private static readonly PropertyInfo PairItemDataProp =
            RecipeDataPairType != null ? AccessTools.Property(RecipeDataPairType, "ItemData") : null;

        /// <summary>
        /// Optional: when null, no row is moved or badged, but sorting still happens.
        /// </summary>
        private static readonly PropertyInfo PairElementProp =
            RecipeDataPairType != null ? AccessTools.Property(RecipeDataPairType, "InterfaceElement") : null;

        /// <summary>
        /// Optional: when null, every entry counts as not craftable, so the craftable-first
        /// comparison never separates two entries.
        /// </summary>
        private static readonly PropertyInfo PairCanCraftProp =
            RecipeDataPairType != null ? AccessTools.Property(RecipeDataPairType, "CanCraft") : null;

        /// <summary>
        /// Logs one warning and changes nothing; only the members that degrade the feature most are
        /// checked.
        /// </summary>
        internal static void ValidateReflection()
        {
            // The ItemData and CanCraft properties are left out because ApplySortingAndBadges
            // handles them being null.
            if (AvailableRecipesField == null ||
                UpdateCraftingPanelMethod == null ||
                RecipeDataPairType == null ||
                PairRecipeProp == null ||
                PairElementProp == null)
            {
                SortAndSearchPlugin.Log.LogWarning(
                    "SortAndSearch: one or more InventoryGui reflection targets were not found; " +
                    "recipe sorting may be degraded.");
            }
        }

        /// <summary>
        /// Rebuilds the open crafting list so a changed filter, sort mode or badge setting takes
        /// effect at once.
        /// </summary>
        internal static void RefreshCraftingList()
        {
            InventoryGui gui = InventoryGui.instance;
            // Nothing happens while the inventory is hidden; the next open runs the patched
            // rebuild anyway.
            if (gui == null || !InventoryGui.IsVisible() || UpdateCraftingPanelMethod == null)
            {
                return;
            }

            try
            {
                // Rebuilding the crafting panel re-runs the patched UpdateRecipeList, which
                // re-applies filtering, sorting and badge decoration.
                UpdateCraftingPanelMethod.Invoke(gui, new object[] { false });
                // After the rebuild, the list's scroll value is set to 1 so the reordered list is
                // shown from one fixed position.
                if (gui.m_recipeListScroll != null)
                {
                    gui.m_recipeListScroll.value = 1f;
                }
            }
            catch (Exception e)
            {
                // Reflection failures are swallowed, and are only logged when debug logging is on.
                if (SortAndSearchPlugin.DebugLog.Value)
                {
                    SortAndSearchPlugin.Log.LogWarning($"SortAndSearch: RefreshCraftingList error: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Advances the persisted sort mode by one and refreshes the visible list.
        /// </summary>
        internal static void CycleSortMode()
        {
            // Wraps from the last value back to 0; the arithmetic relies on RecipeSortMode values
            // running 0 to count−1. With five modes, mode 4 becomes (4+1) % 5 = 0.
            int next = ((int)SortAndSearchPlugin.ActiveRecipeSortMode.Value + 1)
                       % Enum.GetValues(typeof(RecipeSortMode)).Length;
            // Writing the config entry persists the new mode before the refresh reads it back in
            // ApplySortingAndBadges.
            SortAndSearchPlugin.ActiveRecipeSortMode.Value = (RecipeSortMode)next;
            RefreshCraftingList();
        }

        // ------------------------------------------------------------------
        // Food archetype classification.
        //
        // Valheim has no "food type" enum -- every food item is just ItemType.Consumable with
        // m_food (health), m_foodStamina and m_foodEitr (magic, DLC) populated. We bucket them
        // here so both the smart sorter and the food badge UI share one source of truth.
        // ------------------------------------------------------------------

        internal static FoodArchetype ClassifyFood(ItemDrop.ItemData.SharedData shared)
        {
            // Non-consumables, including null data, are never food, which also keeps the filter's
            // food keywords from matching them.
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                return FoodArchetype.None;
            }

            float health = shared.m_food;
            float stamina = shared.m_foodStamina;
            float eitr = shared.m_foodEitr;

            // All three stats must be non-positive; a single positive stat is enough to count as
            // food.
            if (health <= 0f && stamina <= 0f && eitr <= 0f)
            {
                // Consumable but no food stats (e.g. Meads, potions, healing items).
                return FoodArchetype.MeadOrPotion;
            }

            // Eitr wins ties: eitr 30, health 30, stamina 10 gives Eitr, because both comparisons
            // use >=.
            if (eitr > 0f && eitr >= health && eitr >= stamina)
            {
                return FoodArchetype.Eitr;
            }

            // Health and stamina only; eitr was handled above, and any eitr left over here is
            // below one of them.
            float dominant = Mathf.Max(health, stamina);
            float recessive = Mathf.Min(health, stamina);
            const float balanceThreshold = 0.15f;
            // Balanced when the gap is at most 15% of the larger stat. Health 50 and stamina 45
            // give a gap of 5 ≤ 7.5, so Balanced; 50 and 40 give a gap of 10 > 7.5, so Health.
            if (health > 0f && stamina > 0f && dominant - recessive <= dominant * balanceThreshold)
            {
                return FoodArchetype.Balanced;
            }

            // Equal health and stamina can only reach here when one of them is 0 or less, and ties
            // go to Health.
            return health >= stamina ? FoodArchetype.Health : FoodArchetype.Stamina;
        }

        /// <summary>
        /// Builds the short label for a food entry; with richText the label is colored and starts
        /// with a space so it can be appended straight to a row's name.
        /// </summary>
        internal static string GetFoodBadgeText(ItemDrop.ItemData.SharedData shared, bool richText)
        {
            FoodArchetype archetype = ClassifyFood(shared);
            switch (archetype)
            {
                // Stats are rounded to the nearest integer for display, so a health value of 49.6
                // shows as HP 50.
                case FoodArchetype.Health:
                    return richText
                        ? $" <color=#ff8a8a>[HP {Mathf.RoundToInt(shared.m_food)}]</color>"
                        : $"[HP {Mathf.RoundToInt(shared.m_food)}]";
                case FoodArchetype.Stamina:
                    return richText
                        ? $" <color=#ffe066>[ST {Mathf.RoundToInt(shared.m_foodStamina)}]</color>"
                        : $"[ST {Mathf.RoundToInt(shared.m_foodStamina)}]";
                case FoodArchetype.Eitr:
                    return richText
                        ? $" <color=#c59bff>[EI {Mathf.RoundToInt(shared.m_foodEitr)}]</color>"
                        : $"[EI {Mathf.RoundToInt(shared.m_foodEitr)}]";
                // Balanced shows health and stamina only, in that order, even when eitr is
                // present.
                case FoodArchetype.Balanced:
                    return richText
                        ? $" <color=#9be59b>[BAL {Mathf.RoundToInt(shared.m_food)}/{Mathf.RoundToInt(shared.m_foodStamina)}]</color>"
                        : $"[BAL {Mathf.RoundToInt(shared.m_food)}/{Mathf.RoundToInt(shared.m_foodStamina)}]";
                case FoodArchetype.MeadOrPotion:
                    return richText ? " <color=#7de0ff>[MEAD]</color>" : "[MEAD]";
                // None, which means a non-consumable or null data, gives an empty string, and
                // callers skip the badge on that.
                default:
                    return "";
            }
        }

        // ------------------------------------------------------------------
        // Filter: token-based AND search.
        //
        // The query is split on whitespace into tokens; all tokens must match (AND). Each token
        // can match the item's localized name, its prefab GameObject name, any of its required
        // ingredients' names, OR a food/weapon/ammo keyword when the token spells one out.
        // ------------------------------------------------------------------
        internal static bool MatchesFilter(Recipe recipe, string rawQuery)
        {
            // An empty query matches everything, mirroring the prefix's own guard.
            if (string.IsNullOrWhiteSpace(rawQuery))
            {
                return true;
            }

            // A recipe with no item is filtered out rather than shown.
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null)
            {
                return false;
            }

            ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
            // Localized names are compared, so a query matches what the player reads; the prefab
            // name lets internal names match as well.
            string name = LocalizeSafe(shared.m_name);
            string prefabName = recipe.m_item.gameObject != null ? recipe.m_item.gameObject.name : "";
            FoodArchetype archetype = ClassifyFood(shared);

            // Only spaces split tokens; "iron food" requires both tokens to match, each through
            // any of the routes below.
            string[] tokens = rawQuery.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                bool matched = false;

                // Substring match, so the token "bron" matches an item whose name contains
                // "Bronze".
                if (ContainsIgnoreCase(name, token) || ContainsIgnoreCase(prefabName, token))
                {
                    matched = true;
                }

                // Food archetype keywords: "food", "health", "stamina", "eitr", "magic", "balanced", "mead", "potion".
                if (!matched && archetype != FoodArchetype.None)
                {
                    // Keyword tests run the other way round: the token must be a substring of the
                    // keyword, so "fo" counts as "food". The "food" keyword leaves out meads and
                    // potions.
                    if (ContainsIgnoreCase("food", token) && archetype != FoodArchetype.MeadOrPotion)
                    {
                        matched = true;
                    }
                    else if ((ContainsIgnoreCase("health", token) || token.Equals("hp", StringComparison.OrdinalIgnoreCase))
                             && archetype == FoodArchetype.Health)
                    {
                        matched = true;
                    }
                    else if ((ContainsIgnoreCase("stamina", token) || token.Equals("stam", StringComparison.OrdinalIgnoreCase) || token.Equals("st", StringComparison.OrdinalIgnoreCase))
                             && archetype == FoodArchetype.Stamina)
                    {
                        matched = true;
                    }
                    else if ((ContainsIgnoreCase("eitr", token) || token.Equals("magic", StringComparison.OrdinalIgnoreCase))
                             && archetype == FoodArchetype.Eitr)
                    {
                        matched = true;
                    }
                    else if (ContainsIgnoreCase("balanced", token) && archetype == FoodArchetype.Balanced)
                    {
                        matched = true;
                    }
                    else if ((ContainsIgnoreCase("mead", token) || ContainsIgnoreCase("potion", token))
                             && archetype == FoodArchetype.MeadOrPotion)
                    {
                        matched = true;
                    }
                }

                // Item-type keywords: "weapon", "armor", "shield", "ammo|arrow|bolt", "tool".
                if (!matched && MatchesItemTypeKeyword(shared.m_itemType, token))
                {
                    matched = true;
                }

                // Ingredient match: lets users search "recipes that use Iron" and similar.
                if (!matched && recipe.m_resources != null)
                {
                    for (int i = 0; i < recipe.m_resources.Length; i++)
                    {
                        Piece.Requirement req = recipe.m_resources[i];
                        // Requirements with missing items are skipped instead of failing the whole
                        // recipe.
                        ItemDrop.ItemData.SharedData resShared = req?.m_resItem?.m_itemData?.m_shared;
                        if (resShared == null)
                        {
                            continue;
                        }

                        string resName = LocalizeSafe(resShared.m_name);
                        string resPrefab = req.m_resItem.gameObject != null ? req.m_resItem.gameObject.name : "";
                        if (ContainsIgnoreCase(resName, token) || ContainsIgnoreCase(resPrefab, token))
                        {
                            matched = true;
                            // One matching ingredient is enough for this token.
                            break;
                        }
                    }
                }

                // AND semantics: the first token that matches nothing rejects the recipe without
                // testing the rest.
                if (!matched)
                {
                    return false;
                }
            }

            // Reached only when every token matched through at least one route.
            return true;
        }

        /// <summary>
        /// Each keyword matches when the token is a part of it, so "ar" matches both "armor" and
        /// "arrow" and passes for either kind of item.
        /// </summary>
        private static bool MatchesItemTypeKeyword(ItemDrop.ItemData.ItemType t, string token)
        {
            if (ContainsIgnoreCase("weapon", token) && IsWeapon(t)) return true;
            if (ContainsIgnoreCase("armor", token) && IsArmor(t)) return true;
            if (ContainsIgnoreCase("shield", token) && t == ItemDrop.ItemData.ItemType.Shield) return true;
            // Ammo and AmmoNonEquipable are treated alike for all three keywords.
            if ((ContainsIgnoreCase("ammo", token) || ContainsIgnoreCase("arrow", token) || ContainsIgnoreCase("bolt", token))
                && (t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable))
            {
                return true;
            }

            if (ContainsIgnoreCase("tool", token) && t == ItemDrop.ItemData.ItemType.Tool) return true;
            return false;
        }

        /// <summary>
        /// Torch and Attach_Atgeir count as weapons here, for both the "weapon" keyword and the
        /// Smart weapon group.
        /// </summary>
        private static bool IsWeapon(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.Attach_Atgeir
                || t == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// These five slots make up the armor set; both the "armor" keyword and the Smart armor
        /// block use it.
        /// </summary>
        private static bool IsArmor(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder
                || t == ItemDrop.ItemData.ItemType.Hands;
        }

        // ------------------------------------------------------------------
        // Sort logic. Returns an int rank for each entry so foods can be grouped into their own
        // section, while keeping the underlying ItemDrop.ItemData.ItemType values arranged in a
        // gameplay-friendly, player-priority order:
        //
        //     [Food sub-ranks]  <- food first, since foods are most consumable during a session
        //          Health, Stamina, Eitr, Balanced, MeadOrPotion
        //     [100 + skillType] <- weapons, grouped by the skill that governs them
        //     200               <- Shield
        //     [300 + slot]      <- armor: helmet, chest, legs, shoulder, then the rest
        //     400               <- ammo
        //     500               <- tools / utility items / trinkets
        //     600               <- materials
        //     [700 + type]      <- anything else, by raw enum value
        //     999               <- not initialized, sort to the bottom
        // ------------------------------------------------------------------
        private static int GetSmartGroupRank(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                // Null data gets the largest fixed rank so such entries gather at the end in Smart
                // mode.
                return 999;
            }

            // Every consumable takes a food rank, even one ClassifyFood puts in MeadOrPotion.
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                // Food section is sorted by archetype priority regardless of skill/type rank,
                // so health beats stamina beats eitr beats balanced beats meads/potions.
                FoodArchetype f = ClassifyFood(shared);
                switch (f)
                {
                    case FoodArchetype.Health:      return 10;
                    case FoodArchetype.Stamina:     return 20;
                    case FoodArchetype.Eitr:        return 30;
                    case FoodArchetype.Balanced:    return 40;
                    // Ranks 10 to 40 are the real foods; the Smart comparer's food tie-break tests
                    // SmartGroup <= 40, so meads at 50 fall straight to name order.
                    default:                        return 50; // Meads, potions, anything else consumable.
                }
            }

            if (IsWeapon(shared.m_itemType))
            {
                // A bow's skill value is added to 100, so weapons sharing a skill sit together,
                // ordered by the skill enum's integer value.
                return 100 + (int)shared.m_skillType;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return 200;

            if (IsArmor(shared.m_itemType))
            {
                switch (shared.m_itemType)
                {
                    // The Smart comparer folds every armor rank into one 300 group and only uses
                    // these values as a slot tie-break after tier.
                    case ItemDrop.ItemData.ItemType.Helmet:   return 300;
                    case ItemDrop.ItemData.ItemType.Chest:    return 301;
                    case ItemDrop.ItemData.ItemType.Legs:     return 302;
                    case ItemDrop.ItemData.ItemType.Shoulder: return 303;
                    // Only Hands reaches the default branch, since IsArmor admits just these five
                    // types.
                    default:                                  return 304;
                }
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            {
                return 400;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Utility ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)
            {
                return 500;
            }

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return 600;

            // Leftover types get 700 plus their enum value, keeping each type in its own block in
            // enum order.
            return 700 + (int)shared.m_itemType;
        }

        // Within a group, give a "primary" score so the most-filling item of each archetype
        // surfaces near the top of its block.
        private static float GetFoodPrimaryScore(ItemDrop.ItemData.SharedData shared)
        {
            // Null data scores 0 and so ties with every non-food in the food tie-break.
            if (shared == null)
            {
                return 0f;
            }

            switch (ClassifyFood(shared))
            {
                // The archetype's own stat dominates through the ×100 weight. Health 50 with
                // stamina 20 scores 5020, and stamina 60 with health 40 scores 6040.
                case FoodArchetype.Health:   return shared.m_food * 100f + shared.m_foodStamina;
                case FoodArchetype.Stamina:  return shared.m_foodStamina * 100f + shared.m_food;
                // Eitr food: eitr 40, health 15, stamina 15 scores 4000 + 15 + 15 = 4030.
                case FoodArchetype.Eitr:     return shared.m_foodEitr * 100f + shared.m_food + shared.m_foodStamina;
                // Balanced weights all stats alike: 45 + 40 + 0 gives 8500.
                case FoodArchetype.Balanced: return (shared.m_food + shared.m_foodStamina + shared.m_foodEitr) * 100f;
                // Non-foods and meads score 0.
                default:                     return 0f;
            }
        }

        // Tier hint: walks the recipe's ingredients and returns the "highest" tier it can detect.
        // This is what groups Bronze before Iron before BlackMetal etc. within armor sub-blocks.
        private static int GetMaterialTierHint(Recipe recipe)
        {
            // A recipe with no requirements has tier 0, the same as one whose ingredients match no
            // pattern.
            if (recipe?.m_resources == null)
            {
                return 0;
            }

            int best = 0;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                // Prefab names are matched, not localized names, so the result doesn't change with
                // the game language.
                string n = req?.m_resItem?.gameObject?.name;
                if (string.IsNullOrEmpty(n))
                {
                    continue;
                }

                int score = 0;
                // The chain runs from highest to lowest, so a name matching several patterns takes
                // the first, highest score.
                if (n.IndexOf("Flametal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("AskHide", StringComparison.OrdinalIgnoreCase) >= 0) score = 80;
                else if (n.IndexOf("Carapace", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("Eitr", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("ScaleHide", StringComparison.OrdinalIgnoreCase) >= 0) score = 70;
                else if (n.IndexOf("BlackMetal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("LinenThread", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("LoxPelt", StringComparison.OrdinalIgnoreCase) >= 0) score = 60;
                else if (n.IndexOf("Silver", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("WolfPelt", StringComparison.OrdinalIgnoreCase) >= 0) score = 50;
                else if (n.IndexOf("Iron", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("Root", StringComparison.OrdinalIgnoreCase) >= 0) score = 40;
                else if (n.IndexOf("Bronze", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("TrollHide", StringComparison.OrdinalIgnoreCase) >= 0) score = 30;
                else if (n.IndexOf("Copper", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("Tin", StringComparison.OrdinalIgnoreCase) >= 0) score = 25;
                else if (n.IndexOf("Flint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("DeerHide", StringComparison.OrdinalIgnoreCase) >= 0) score = 20;
                else if (n.IndexOf("LeatherScraps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         n.IndexOf("Wood", StringComparison.OrdinalIgnoreCase) >= 0) score = 10;

                // The best ingredient sets the tier: Bronze (30) plus Wood (10) gives 30.
                if (score > best)
                {
                    best = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Called from the UpdateRecipeList postfix after the game has filled the available-recipes
        /// list, whose entries are the nested pair objects read through the reflected properties.
        /// </summary>
        internal static void ApplySortingAndBadges(InventoryGui gui)
        {
            if (gui == null || AvailableRecipesField == null || PairRecipeProp == null)
            {
                return;
            }

            RecipeSortMode mode = SortAndSearchPlugin.ActiveRecipeSortMode.Value;
            // With sorting off this returns before rows are moved, the list root is resized or
            // badges are added, so only the prefix's filtering takes effect.
            if (!SortAndSearchPlugin.RecipeSortEnabled.Value)
            {
                return; // Filter pass already ran in the prefix; nothing else to do.
            }

            // The field's value is cast to the non-generic IList so that entries of the nested
            // pair type can be read and written back without naming it.
            IList list = AvailableRecipesField.GetValue(gui) as IList;
            if (list == null || list.Count == 0)
            {
                return;
            }

            // Materialize the entries up-front so we can sort by their resolved data without
            // paying the reflection cost inside IComparer.Compare (which gets called the most).
            List<EntryWrapper> wrapped = new List<EntryWrapper>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                object raw = list[i];
                Recipe recipe = PairRecipeProp.GetValue(raw) as Recipe;
                ItemDrop.ItemData itemData = PairItemDataProp?.GetValue(raw) as ItemDrop.ItemData;
                GameObject element = PairElementProp?.GetValue(raw) as GameObject;
                // The cast to bool assumes the property yields a boolean; when the property is
                // missing, the entry is treated as not craftable.
                bool canCraft = PairCanCraftProp != null && (bool)PairCanCraftProp.GetValue(raw);

                ItemDrop.ItemData.SharedData shared = recipe?.m_item?.m_itemData?.m_shared;
                string name = shared != null ? LocalizeSafe(shared.m_name) : "";

                wrapped.Add(new EntryWrapper
                {
                    RawPair = raw,
                    Recipe = recipe,
                    ItemData = itemData,
                    Element = element,
                    CanCraft = canCraft,
                    Shared = shared,
                    LocalizedName = name,
                    SmartGroup = GetSmartGroupRank(shared),
                    TierHint = GetMaterialTierHint(recipe),
                    FoodPrimary = GetFoodPrimaryScore(shared)
                });
            }

            bool craftableFirst = SortAndSearchPlugin.CraftableFirst.Value;

            // Sort the wrapped list. Comparator is deterministic; ties fall back to name and quality.
            if (mode != RecipeSortMode.Vanilla)
            {
                // Comparison order: craftable first when enabled, then the mode's key, then a name
                // and quality tail shared by every mode.
                wrapped.Sort((a, b) =>
                {
                    if (craftableFirst)
                    {
                        // Reversed operands put craftable entries first: a craftable and b not
                        // gives false.CompareTo(true) = -1.
                        int byCraft = b.CanCraft.CompareTo(a.CanCraft);
                        if (byCraft != 0) return byCraft;
                    }

                    switch (mode)
                    {
                        case RecipeSortMode.Smart:
                        {
                            bool aArmor = a.Shared != null && IsArmor(a.Shared.m_itemType);
                            bool bArmor = b.Shared != null && IsArmor(b.Shared.m_itemType);
                            // All armor shares group 300 here, so an Iron chest (tier 40) sorts
                            // before a Bronze helmet (tier 30) even though the helmet's slot rank is
                            // lower.
                            int aGroup = aArmor ? 300 : a.SmartGroup;
                            int bGroup = bArmor ? 300 : b.SmartGroup;
                            int byGroup = aGroup.CompareTo(bGroup);
                            // From here on both entries share a group, so the tests below only
                            // need to look at a.
                            if (byGroup != 0) return byGroup;

                            // Both entries are armor here, because 300 is the only group an armor
                            // entry can have and only armor has it.
                            if (aArmor && bArmor)
                            {
                                // Armor: higher tier first, then slot order.
                                int byTier = b.TierHint.CompareTo(a.TierHint);
                                if (byTier != 0) return byTier;
                                int bySlot = a.SmartGroup.CompareTo(b.SmartGroup);
                                if (bySlot != 0) return bySlot;
                            }
                            else if (a.SmartGroup <= 40)
                            {
                                // Foods: archetype primary score (health/stamina/eitr dominance),
                                // then fall through to name + quality so within-archetype ordering
                                // is stable and predictable.
                                int byPrimary = b.FoodPrimary.CompareTo(a.FoodPrimary);
                                if (byPrimary != 0) return byPrimary;
                            }
                            else if (a.SmartGroup >= 100 && a.SmartGroup < 200)
                            {
                                // Weapons: higher tier first within the same skill type.
                                int byTier = b.TierHint.CompareTo(a.TierHint);
                                if (byTier != 0) return byTier;
                            }

                            // Entries with equal keys, and every other group, go on to the shared
                            // name and quality tail.
                            goto default;
                        }
                        case RecipeSortMode.Health:
                        {
                            // Non-foods read 0 health and sort after every food, descending; items
                            // tied at 0 are then ordered by name.
                            float h = a.Shared != null ? a.Shared.m_food : 0f;
                            float hb = b.Shared != null ? b.Shared.m_food : 0f;
                            int byF = hb.CompareTo(h);
                            if (byF != 0) return byF;
                            goto default;
                        }
                        case RecipeSortMode.Stamina:
                        {
                            float s = a.Shared != null ? a.Shared.m_foodStamina : 0f;
                            float sb = b.Shared != null ? b.Shared.m_foodStamina : 0f;
                            int byF = sb.CompareTo(s);
                            if (byF != 0) return byF;
                            goto default;
                        }
                        case RecipeSortMode.Eitr:
                        {
                            float e = a.Shared != null ? a.Shared.m_foodEitr : 0f;
                            float eb = b.Shared != null ? b.Shared.m_foodEitr : 0f;
                            int byF = eb.CompareTo(e);
                            if (byF != 0) return byF;
                            goto default;
                        }
                        default: // Name (and Smart fall-through shared tail)
                        {
                            // Name comparison uses the current culture and ignores case; entries
                            // with equal names then go by quality, highest first.
                            int byName = string.Compare(a.LocalizedName, b.LocalizedName, StringComparison.CurrentCultureIgnoreCase);
                            if (byName != 0) return byName;
                            int qa = a.ItemData != null ? a.ItemData.m_quality : 0;
                            int qb = b.ItemData != null ? b.ItemData.m_quality : 0;
                            return qb.CompareTo(qa);
                        }
                    }
                });

                // Write the sorted order back into the source IList so the game iterates in this order.
                list.Clear();
                // Skipped in Vanilla mode, where the list keeps the game's order but is still
                // repositioned and badged below.
                for (int i = 0; i < wrapped.Count; i++)
                {
                    list.Add(wrapped[i].RawPair);
                }
            }

            // Always (re)apply item badges, even if no sort mode is active --- the badges are
            // pure UX information and follow the filtered/sorted visible list.
            bool showBadges = SortAndSearchPlugin.ShowFoodBadges.Value;

            // Recipe element positions are laid out top-down using m_recipeListSpace.
            // Since the list may have fewer items now (due to filtering), we also resize the
            // recipe root's vertical size to fit the visible rows so the scrollbar behaves.
            float baseHeight = RecipeListBaseSizeField != null ? (float)RecipeListBaseSizeField.GetValue(gui) : 0f;
            // The root is never shorter than the game's base size: 10 rows × 30 = 300 against a
            // base of 400 gives 400.
            float targetHeight = Mathf.Max(baseHeight, wrapped.Count * gui.m_recipeListSpace);
            if (gui.m_recipeListRoot != null)
            {
                gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
            }

            // Every row is moved, not just the ones that changed position, because the list order
            // may differ from the order the game laid the rows out in.
            for (int i = 0; i < wrapped.Count; i++)
            {
                GameObject element = wrapped[i].Element;
                if (element == null)
                {
                    continue;
                }

                RectTransform rt = element.transform as RectTransform;
                if (rt != null)
                {
                    // Rows stack downward from the top: row 0 sits at y 0 and row 3 at y −3 ×
                    // spacing.
                    rt.anchoredPosition = new Vector2(0f, i * -gui.m_recipeListSpace);
                }

                // Only consumables get badges; non-consumables and null data skip them even when
                // badges are on.
                if (!showBadges || wrapped[i].Shared == null || wrapped[i].Shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                {
                    continue;
                }

                string badge = GetFoodBadgeText(wrapped[i].Shared, richText: true);
                if (string.IsNullOrEmpty(badge))
                {
                    continue;
                }

                // The label is looked up as a direct child named "name"; rows without one get no
                // badge.
                Transform childTransform = element.transform.Find("name");
                TMP_Text textMesh = childTransform != null ? childTransform.GetComponent<TMP_Text>() : null;
                // The "[" test keeps a repeated pass from appending a second badge to text that
                // already has one, and it also skips any name that already contains that
                // character.
                if (textMesh != null && !textMesh.text.Contains("["))
                {
                    textMesh.text = textMesh.text + badge;
                }
            }
        }

        /// <summary>
        /// When the localization system is not yet available, the raw token is returned unchanged
        /// instead of throwing.
        /// </summary>
        internal static string LocalizeSafe(string token)
        {
            // Null or empty tokens become "", so callers never receive null.
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }

            if (Localization.instance == null)
            {
                return token;
            }

            return Localization.instance.Localize(token);
        }

        internal static bool ContainsIgnoreCase(string haystack, string needle)
        {
            // An empty needle is false here, although IndexOf would report a match; as a result,
            // empty names and tokens never match anything.
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle))
            {
                return false;
            }
            // Ordinal comparison ignoring case: culture rules play no part, only character casing.
            return haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// One snapshot per list entry, built once per pass so the comparer reads plain fields
        /// instead of calling reflection on every comparison.
        /// </summary>
        private struct EntryWrapper
        {
            /// <summary>
            /// The original list element, put back into the game's list once sorting is done.
            /// </summary>
            public object RawPair;
            public Recipe Recipe;
            public ItemDrop.ItemData ItemData;
            public GameObject Element;
            public bool CanCraft;
            public ItemDrop.ItemData.SharedData Shared;
            public string LocalizedName;
            /// <summary>
            /// The rank from GetSmartGroupRank; the Smart comparer also uses it to tell food,
            /// weapon and armor apart.
            /// </summary>
            public int SmartGroup;
            /// <summary>
            /// Highest ingredient tier from GetMaterialTierHint; the comparer only uses it for
            /// armor and same-skill weapons.
            /// </summary>
            public int TierHint;
            /// <summary>
            /// Only consulted for foods in groups 10 to 40; it is 0 for everything else.
            /// </summary>
            public float FoodPrimary;
        }
    }
}
