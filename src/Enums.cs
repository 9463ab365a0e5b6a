namespace RenlaBex.SortAndSearch
{
    internal enum FoodArchetype { None, Health, Stamina, Eitr, Balanced, MeadOrPotion }

    /// <summary>Values run 0..N-1 with no gaps; RecipeSorter.CycleSortMode wraps on that.</summary>
    public enum RecipeSortMode { Smart, Name, Health, Stamina, Eitr, Vanilla }

    internal enum SearchCategoryTab { All, Food, Gear, Materials, Ammo }

    internal enum PullAmountMode { OneStack, SingleItem, AllAvailable }

    public enum SearchAvailabilityMode { CrateOnly, AllChestsOnly, InventoryOnly, Always }
}
