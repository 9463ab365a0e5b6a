/*
 * Checks the sort-and-search recipe features end to end by driving an example host with
 * newline-separated text commands (key, type, click, set, close/open, frame) and asserting on its
 * text dumps of the UI, the recipe rows and the search results. Each test starts from a fresh host
 * built by World.Example with a start-up script, and Rows turns the recipe dump into trimmed row
 * strings. A row holds the name, an optional bracketed badge and a trailing missing-ingredients
 * note, which several tests strip before comparing. One theory calls RecipeSorter.ClassifyFood
 * directly instead of going through the host.
 */
using System.Linq;
using BepInEx.Bootstrap;
using RenlaBex.SortAndSearch;
using Xunit;

namespace SortAndSearch.Tests
{
    public class RecipeTests
    {
        /// <summary>
        /// Drops the dump's first line and trims each row, so index 0 is the first recipe and index
        /// 1 the second.
        /// </summary>
        private static string[] Rows(SortAndSearchExample.Host host) =>
            host.Do("show recipes").Split('\n').Skip(1).Select(r => r.Trim()).ToArray();

        [Fact]
        public void LoadingPatchesTheGameAndDestroyingThePluginUndoesIt()
        {
            SortAndSearchExample.Host host = World.Example("key F6");
            Assert.Contains("tabs: Craft* Upgrade Search", host.Do("show ui"));
            Assert.Equal("Meat Platter [BAL 80/75]", Rows(host)[1]);

            // The plugin's GameObject is found through its GUID in the chainloader table; the UI
            // only shows the undone patches after close and open rebuild it.
            UnityEngine.Object.Destroy(Chainloader.PluginInfos[SortAndSearchPlugin.PluginGuid].Instance.gameObject);
            host.Do("close\nopen");
            Assert.Equal("tabs: Craft* Upgrade | header: Crafting", host.Do("show ui"));
            // Unpatched, the game's own order and labels come back.
            Assert.Equal("Queens Jam  (missing ingredients)", Rows(host)[1]);
        }

        [Fact]
        public void FilterNarrowsByIngredientAndClearsOnButtonAndClose()
        {
            SortAndSearchExample.Host host = World.Example("key F6\ntype RecipeFilterInput honey");
            Assert.Equal(new[] { "Meat Platter [BAL 80/75]", "Queens Jam [ST 40]  (missing ingredients)",
                "Magically Stuffed Shroom [EI 71]  (missing ingredients)", "Minor Healing Mead [MEAD]  (missing ingredients)" }, Rows(host));
            host.Do("click RecipeFilterInput/ClearBtn");
            // Twelve rows is the whole recipe list in this example world, so clearing brings every
            // recipe back.
            Assert.Equal(12, Rows(host).Length);

            // Closing with text typed clears the filter, and the recipe bar then shows the sort
            // mode, the craftable mode and an empty bracketed filter.
            host.Do("type RecipeFilterInput bronze sword\nclose\nopen");
            Assert.Equal(12, Rows(host).Length);
            Assert.Contains("recipe bar: Smart Craft+ []", host.Do("show ui"));
            // Unloaded with a filter typed, the next UI starts with an empty box and the whole list.
            host.Do("type RecipeFilterInput bronze");
            Assert.Equal(12, Rows(World.Example("key F6")).Length);
        }

        [Fact]
        public void FilterPassesTheListUnchangedWhileSwitchedOff()
        {
            // The filter is typed before the settings change, and switching tabs rebuilds the list
            // under the new setting.
            SortAndSearchExample.Host host = World.Example("key F6\ntype RecipeFilterInput honey\nkey Escape\nframe 2");
            host.Do("set Recipes.RecipeSearchEnabled false\nclick Upgrade\nclick Craft");
            Assert.Equal(12, Rows(host).Length);
            // With General.Enabled off, the game's own order and unbadged labels return even
            // though search is switched back on.
            host.Do("set Recipes.RecipeSearchEnabled true\nset General.Enabled false\nclick Upgrade\nclick Craft");
            Assert.Equal("Queens Jam  (missing ingredients)", Rows(host)[1]);
        }

        [Fact]
        public void SortButtonCyclesTheModesAndCraftableToggle()
        {
            SortAndSearchExample.Host host = World.Example("key F6");
            // The sort mode is the third space-separated word on the UI dump's second line, and
            // one click moves it from the default Smart to Name.
            Assert.Equal("Name", host.Do("click SortModeBtn\nshow ui").Split('\n')[1].Split(' ')[2]);
            Assert.Equal(new[] { "Cooked Meat [HP 30]", "Meat Platter [BAL 80/75]", "Wood Arrow", "Bronze Arrow  (missing ingredients)" }, Rows(host).Take(4));
            // Switching to All lists the uncraftable Bronze Arrow first, because the Craft+ mode
            // had put craftable recipes ahead of it.
            host.Do("click CraftableBtn");
            Assert.Equal("Bronze Arrow  (missing ingredients)", Rows(host)[0]);
            Assert.Contains("recipe bar: Name All []", host.Do("show ui"));

            // Clicks three to five each step to a further mode and check one row, so with Smart
            // and Name the cycle has six modes before it wraps.
            Assert.Equal("Meat Platter [BAL 80/75]", host.Do("click SortModeBtn\nshow recipes").Split('\n')[1].Trim());
            Assert.Equal("Meat Platter [BAL 80/75]", host.Do("click SortModeBtn\nshow recipes").Split('\n')[1].Trim());
            Assert.Equal("Magically Stuffed Shroom [EI 71]  (missing ingredients)", host.Do("click SortModeBtn\nshow recipes").Split('\n')[1].Trim());
            // Vanilla keeps the game's order; the next click wraps to Smart.
            Assert.Equal("Queens Jam [ST 40]  (missing ingredients)", host.Do("click SortModeBtn\nshow recipes").Split('\n')[2].Trim());
            Assert.Contains("recipe bar: Smart All []", host.Do("click SortModeBtn\nshow ui"));
        }

        [Fact]
        public void SmartOrderPutsFoodsByArchetypeThenWeaponsAndArmorByTier()
        {
            SortAndSearchExample.Host host = World.Example("key F6\nclick CraftableBtn");
            // Foods come first, ordered health, stamina, eitr, balanced, then mead; weapons and
            // armour follow with Iron ahead of Bronze, and ammo comes last.
            Assert.Equal(new[] { "Cooked Meat [HP 30]", "Queens Jam [ST 40]", "Magically Stuffed Shroom [EI 71]", "Meat Platter [BAL 80/75]",
                "Minor Healing Mead [MEAD]", "Iron Sword", "Bronze Sword", "Bronze Axe", "Iron Armor", "Bronze Helmet", "Bronze Arrow", "Wood Arrow" },
                Rows(host).Select(r => r.Replace("  (missing ingredients)", "")));
        }

        [Fact]
        public void BadgesFollowTheSettingInRecipesAndResults()
        {
            SortAndSearchExample.Host host = World.Example("type BaseSearchInput cooked");
            // Result lines carry the same badge as recipe rows, followed by the total count.
            Assert.Contains("Cooked Meat [HP 30] | 5 total", host.Do("show results"));
            host.Do("set Recipes.ShowFoodBadges false");
            Assert.Contains("  Cooked Meat | 5 total", host.Do("show results"));
            // Turning the setting off also removes badges from the recipe list once a tab switch
            // rebuilds it.
            Assert.Equal("Cooked Meat", host.Do("key F6\nclick Upgrade\nclick Craft\nshow recipes").Split('\n')[1].Trim());
        }

        /// <summary>
        /// Eitr wins a tie with equal health; 45 stamina against 50 health counts as Balanced but
        /// 40 does not; all zeros give MeadOrPotion; any type other than Consumable gives None.
        /// </summary>
        [Theory]
        [InlineData(40f, 0f, 40f, "Eitr")]
        [InlineData(50f, 45f, 0f, "Balanced")]
        [InlineData(50f, 40f, 0f, "Health")]
        [InlineData(10f, 30f, 0f, "Stamina")]
        [InlineData(0f, 0f, 0f, "MeadOrPotion")]
        public void ClassifyFoodThresholdsAndTies(float health, float stamina, float eitr, string expected)
        {
            ItemDrop.ItemData.SharedData food = new ItemDrop.ItemData.SharedData
            {
                m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_food = health, m_foodStamina = stamina, m_foodEitr = eitr,
            };
            Assert.Equal(expected, RecipeSorter.ClassifyFood(food).ToString());
            food.m_itemType = ItemDrop.ItemData.ItemType.Material;
            Assert.Equal(FoodArchetype.None, RecipeSorter.ClassifyFood(food));
        }

        [Fact]
        public void FilterKeywordsMatchByArchetypeAndTypeWithEveryTokenRequired()
        {
            SortAndSearchExample.Host host = World.Example("key F6");
            // Replaces the box text, then returns the matching names without badge or note, sorted
            // so that list order doesn't matter.
            string Filter(string query)
            {
                host.Do("type RecipeFilterInput " + query);
                return string.Join(",", Rows(host).Select(r => r.Split(" [")[0].Replace("  (missing ingredients)", "")).OrderBy(r => r));
            }
            Assert.Equal("Cooked Meat,Magically Stuffed Shroom,Meat Platter,Queens Jam", Filter("food"));
            Assert.Equal("Cooked Meat", Filter("hp"));
            Assert.Equal("Minor Healing Mead", Filter("potion"));
            Assert.Equal("Queens Jam", Filter("stam"));
            Assert.Equal("Magically Stuffed Shroom", Filter("eit"));
            Assert.Equal("Bronze Arrow,Wood Arrow", Filter("ammo"));
            Assert.Equal("Bronze Helmet,Iron Armor", Filter("armor"));
            // Every token must match, and a prefix such as weap, stam or eit is enough.
            Assert.Equal("Bronze Axe,Bronze Sword", Filter("weap bronze"));
            // No recipe is both a weapon and an arrow, so the result is empty.
            Assert.Equal("", Filter("weapon arrow"));
        }
    }
}
