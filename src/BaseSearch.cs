/*
 * Finds items in nearby containers and moves them to the player or to an open crate. ScanBase
 * walks the shared container registry within the configured radius, keeps chests the local player
 * may read, and sums each chest's stacks by shared item name into entries filtered by category tab
 * and query. PullItem then walks one entry's chests nearest first and moves items only from chests
 * the player owns, that nobody has open and whose loaded revision is current;
 * ExecuteTransferFromChest counts what actually landed. PingChests creates timed beams; TickPings
 * must run each frame and DrawPingLabels inside an OnGUI pass, and ClearPings destroys them. The
 * scanned chest count, the active pings and the status text are static state shared across calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// One chest's holding of one item, recorded by ScanBase. Count is the sum of every stack of
    /// that shared name in the chest. The two flags are scan-time snapshots; PullItem rechecks live
    /// state instead of reading them.
    /// </summary>
    internal sealed class ChestStock
    {
        public Container Container;
        /// <summary>
        /// Straight-line distance from the scan origin, which is the excluded container if one was
        /// given and otherwise the player.
        /// </summary>
        public float Distance;
        public int Count;
        public bool IsOwnedLocally;
        /// <summary>
        /// Copied from IsContainerInUseByAnyone, so it is also true when the local player has the
        /// chest open or its network view is invalid.
        /// </summary>
        public bool IsInUseRemote;
    }

    /// <summary>
    /// Totals for one shared item name across every scanned chest that passed the tab and query
    /// filters.
    /// </summary>
    internal sealed class BaseSearchEntry
    {
        /// <summary>
        /// Unlocalized shared name: the grouping key, and the name ExecuteTransferFromChest matches
        /// stacks against.
        /// </summary>
        public string SharedName;
        public string LocalizedName;
        public string PrefabName;
        public Sprite Icon;
        /// <summary>
        /// First stack seen in the chest that created the entry; used for the icon and the
        /// food-value sort.
        /// </summary>
        public ItemData SampleItem;
        /// <summary>
        /// Includes chests that are in use, unlike AvailableToPull.
        /// </summary>
        public int TotalCount;
        /// <summary>Items that may be pulled this round after keeping N in each chest (for Cybercrate dust).</summary>
        public int AvailableToPull;
        /// <summary>
        /// Clamped to at least 1 because PullItem uses it as the default pull amount.
        /// </summary>
        public int MaxStackSize;
        public float NearestDistance;
        /// <summary>
        /// Sorted nearest first at the end of ScanBase; PullItem and PingChests depend on that
        /// order.
        /// </summary>
        public List<ChestStock> Chests = new List<ChestStock>();
    }

    internal static class BaseSearchEngine
    {
        /// <summary>Matches Robotic Inbox crate prefab name; used to warn about "dust" when crate closes.</summary>
        internal const string CybercratePrefabPrefix = "RoboticInbox";

        /// <summary>How many chests were inspected on the last ScanBase (for empty-state UI).</summary>
        internal static int LastScannedChestCount;

        /// <summary>
        /// Reflection accessors to private members of the game types, each resolved once when the
        /// class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        /// <summary>
        /// Revision the container last loaded into its local inventory; CanWrite compares it with
        /// the ZDO's DataRevision to tell whether the local inventory is current.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, uint> ContainerLastRevision =
            AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");

        private static readonly Func<Container, long, bool> ContainerCheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess"));

        private static readonly AccessTools.FieldRef<InventoryGui, Container> GuiCurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Returns null when no inventory GUI exists; otherwise whatever container the panel has
        /// open, which can itself be null.
        /// </summary>
        internal static Container GetCurrentOpenContainer()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return null;
            return GuiCurrentContainer(gui);
        }

        /// <summary>
        /// Matches a prefab name that begins with the prefix in any letter case, and falls back to
        /// a display name containing "Robotic Inbox" anywhere.
        /// </summary>
        internal static bool IsCybercrate(Container c)
        {
            if (c == null) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            if (!string.IsNullOrEmpty(prefab) &&
                prefab.StartsWith(CybercratePrefabPrefix, StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrEmpty(c.m_name) &&
                   c.m_name.IndexOf("Robotic Inbox", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Read check: valid network view, not a tombstone, access granted
        /// and guard-stone permission. Does NOT gate on whether the chest is in use.
        /// </summary>
        internal static bool CanRead(Container c, long playerId)
        {
            if (c == null) return false;
            Inventory inv = c.GetInventory();
            if (inv == null) return false;
            ZNetView m_nview = ContainerNView(c);
            if (m_nview == null || !m_nview.IsValid()) return false;
            // Containers under a tombstone are rejected, so grave contents never show up in search
            // results.
            if (c.GetComponentInParent<TombStone>() != null) return false;
            if (!ContainerCheckAccess(c, playerId)) return false;
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                return false;
            return true;
        }

        /// <summary>True if anyone (including self) has this container open via ZDO.</summary>
        internal static bool IsContainerInUseByAnyone(Container c)
        {
            // Null containers and invalid network views count as in use, so callers treat them as
            // unavailable rather than writable.
            if (c == null) return true;
            // The local IsInUse check covers a chest the local player has open; the ZDO flag below
            // covers other players.
            if (c.IsInUse()) return true;
            ZNetView m_nview = ContainerNView(c);
            if (m_nview == null || !m_nview.IsValid()) return true;
            ZDO zdo = m_nview.GetZDO();
            // With a valid view but no ZDO, this returns false (not in use).
            return zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) != 0;
        }

        /// <summary>
        /// RemoveItem gate: must own/have write access AND ZDO must report the chest closed.
        /// </summary>
        internal static bool CanWrite(Container c, long playerId)
        {
            // CanRead, then ownership, then closed, then revision. All four must pass.
            if (!CanRead(c, playerId)) return false;
            // Only the ZDO owner may change the inventory; PullItem counts chests that fail here
            // as skippedRemote.
            if (!c.IsOwner()) return false;
            if (IsContainerInUseByAnyone(c)) return false;
            // Still defer if Valheim's local m_lastRevision hasn't caught up
            ZNetView m_nview = ContainerNView(c);
            return m_nview != null && m_nview.IsValid()
                && ContainerLastRevision(c) == m_nview.GetZDO().DataRevision;
        }

        /// <summary>
        /// Same as CanWrite except it does not require the container to be closed, because the
        /// destination is usually the crate the player currently has open.
        /// </summary>
        internal static bool CanWriteDestination(Container c, long playerId)
        {
            if (!CanRead(c, playerId)) return false;
            if (!c.IsOwner()) return false;
            ZNetView m_nview = ContainerNView(c);
            return m_nview != null && m_nview.IsValid()
                && ContainerLastRevision(c) == m_nview.GetZDO().DataRevision;
        }

        /// <summary>
        /// Returns one entry per matching shared name, with chests sorted nearest first.
        /// LastScannedChestCount counts every chest within range that passes CanRead, including
        /// empty chests and chests with no match. An empty list comes back with a zero count when
        /// there is no local player.
        /// </summary>
        internal static List<BaseSearchEntry> ScanBase(string query, SearchCategoryTab tab,
            int keepInChest, Container excludeContainer)
        {
            List<BaseSearchEntry> results = new List<BaseSearchEntry>();
            LastScannedChestCount = 0;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return results;

            // Destroyed containers compare equal to null in Unity, so they are pruned from the
            // shared registry before iterating.
            SortAndSearchPlugin.Containers.RemoveAll(c => c == null);

            long playerId = localPlayer.GetPlayerID();
            // For example, with radius 20 the squared limit is 400, and a chest 15 away (225) is
            // kept. The square root is only taken for chests that are kept.
            Vector3 origin = excludeContainer != null ? excludeContainer.transform.position : localPlayer.transform.position;
            float r = SortAndSearchPlugin.SearchRadius.Value;
            float radiusSq = r * r;

            Dictionary<string, BaseSearchEntry> byName = new Dictionary<string, BaseSearchEntry>(StringComparer.Ordinal);

            foreach (Container chest in SortAndSearchPlugin.Containers)
            {
                if (chest == null) continue;
                if (chest == excludeContainer) continue;
                float distSq = (chest.transform.position - origin).sqrMagnitude;
                if (distSq > radiusSq) continue;
                if (!CanRead(chest, playerId)) continue;

                LastScannedChestCount++;

                float dist = Mathf.Sqrt(distSq);
                bool local = chest.IsOwner();
                bool remoteInUse = IsContainerInUseByAnyone(chest);

                List<ItemData> items = chest.GetInventory().GetAllItems();
                // An empty chest has already been counted above, even though it adds no entries.
                if (items == null || items.Count == 0) continue;

                // Two passes: sum stacks per name inside this chest, then merge into the
                // cross-chest entries. Stacks of 50 and 30 wood in one chest become a single
                // ChestStock with Count 80, and the first stack becomes the sample.
                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
                Dictionary<string, ItemData> samples = new Dictionary<string, ItemData>(StringComparer.Ordinal);
                for (int i = 0; i < items.Count; i++)
                {
                    ItemData item = items[i];
                    if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                    string n = item.m_shared.m_name;
                    int old;
                    if (!counts.TryGetValue(n, out old))
                    {
                        counts[n] = item.m_stack;
                        samples[n] = item;
                    }
                    else
                        counts[n] = old + item.m_stack;
                }

                foreach (KeyValuePair<string, int> pair in counts)
                {
                    ItemData sample = samples[pair.Key];
                    ItemData.SharedData shared = sample.m_shared;
                    if (!MatchesCategoryTab(shared, tab)) continue;

                    string locName = RecipeSorter.LocalizeSafe(shared.m_name);
                    // An empty prefab name when there is no drop prefab, so the query can still
                    // match on the localized name.
                    string prefab = sample.m_dropPrefab != null ? sample.m_dropPrefab.name : "";
                    if (!MatchesSearchQuery(locName, prefab, shared, query)) continue;

                    BaseSearchEntry entry;
                    // The first chest to yield this name creates the entry and seeds
                    // NearestDistance with its distance.
                    if (!byName.TryGetValue(pair.Key, out entry))
                    {
                        entry = new BaseSearchEntry
                        {
                            SharedName = pair.Key,
                            LocalizedName = locName,
                            PrefabName = prefab,
                            Icon = sample.GetIcon(),
                            SampleItem = sample,
                            MaxStackSize = Mathf.Max(1, shared.m_maxStackSize),
                            NearestDistance = dist,
                        };
                        byName[pair.Key] = entry;
                    }

                    entry.TotalCount += pair.Value;
                    // The keep amount applies per chest per item. With keep 1, a chest holding 80
                    // adds 79 and a chest holding 1 adds 0. Chests in use add to TotalCount only.
                    if (!remoteInUse)
                    {
                        int withdrawable = Math.Max(0, pair.Value - keepInChest);
                        entry.AvailableToPull += withdrawable;
                    }
                    if (dist < entry.NearestDistance) entry.NearestDistance = dist;
                    entry.Chests.Add(new ChestStock
                    {
                        Container = chest,
                        Distance = dist,
                        Count = pair.Value,
                        IsOwnedLocally = local,
                        IsInUseRemote = remoteInUse,
                    });
                }
            }

            foreach (BaseSearchEntry e in byName.Values)
            {
                e.Chests.Sort((a, b) => a.Distance.CompareTo(b.Distance));
                results.Add(e);
            }

            string qTrim = (query ?? "").Trim();
            // Order: names starting with the whole trimmed query come first. On the Food tab, a
            // higher health plus stamina plus eitr sum comes next. Ties fall back to
            // case-insensitive current-culture order. The prefix test uses the full trimmed
            // string, spaces included, while matching uses separate words.
            results.Sort((a, b) =>
            {
                if (qTrim.Length > 0)
                {
                    bool aStarts = a.LocalizedName.StartsWith(qTrim, StringComparison.OrdinalIgnoreCase);
                    bool bStarts = b.LocalizedName.StartsWith(qTrim, StringComparison.OrdinalIgnoreCase);
                    if (aStarts != bStarts) return aStarts ? -1 : 1;
                }
                if (tab == SearchCategoryTab.Food)
                {
                    float aq = a.SampleItem?.m_shared != null
                        ? a.SampleItem.m_shared.m_food + a.SampleItem.m_shared.m_foodStamina + a.SampleItem.m_shared.m_foodEitr
                        : 0f;
                    float bq = b.SampleItem?.m_shared != null
                        ? b.SampleItem.m_shared.m_food + b.SampleItem.m_shared.m_foodStamina + b.SampleItem.m_shared.m_foodEitr
                        : 0f;
                    int cmp = bq.CompareTo(aq);
                    if (cmp != 0) return cmp;
                }
                return String.Compare(a.LocalizedName, b.LocalizedName, StringComparison.CurrentCultureIgnoreCase);
            });
            return results;
        }

        /// <summary>
        /// Any tab not listed passes every item, like All. The Food tab admits only the Consumable
        /// type.
        /// </summary>
        private static bool MatchesCategoryTab(ItemData.SharedData shared, SearchCategoryTab tab)
        {
            if (tab == SearchCategoryTab.All) return true;
            ItemData.ItemType t = shared.m_itemType;
            switch (tab)
            {
                case SearchCategoryTab.Food:
                    return t == ItemData.ItemType.Consumable;
                case SearchCategoryTab.Gear:
                    return t == ItemData.ItemType.OneHandedWeapon || t == ItemData.ItemType.TwoHandedWeapon ||
                           t == ItemData.ItemType.TwoHandedWeaponLeft ||
                           t == ItemData.ItemType.Bow || t == ItemData.ItemType.Shield || t == ItemData.ItemType.Torch ||
                           t == ItemData.ItemType.Helmet || t == ItemData.ItemType.Chest || t == ItemData.ItemType.Legs ||
                           t == ItemData.ItemType.Shoulder || t == ItemData.ItemType.Utility || t == ItemData.ItemType.Tool ||
                           t == ItemData.ItemType.Trinket || t == ItemData.ItemType.Hands || t == ItemData.ItemType.Attach_Atgeir;
                case SearchCategoryTab.Materials:
                    return t == ItemData.ItemType.Material || t == ItemData.ItemType.Trophy || t == ItemData.ItemType.Misc ||
                           t == ItemData.ItemType.Fish;
                case SearchCategoryTab.Ammo:
                    return t == ItemData.ItemType.Ammo || t == ItemData.ItemType.AmmoNonEquipable;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The query is split on spaces and every word must match, so "raw meat" needs both words.
        /// A word matches when the localized or prefab name contains it. For items ClassifyFood
        /// places in an archetype, it can also match a keyword, tested in the same call shape as
        /// the names. "hp" and "stam" must equal the word exactly, and "food" covers every
        /// archetype except MeadOrPotion.
        /// </summary>
        private static bool MatchesSearchQuery(string locName, string prefabName, ItemData.SharedData shared, string rawQuery)
        {
            if (string.IsNullOrWhiteSpace(rawQuery)) return true;
            FoodArchetype arch = RecipeSorter.ClassifyFood(shared);
            string[] parts = rawQuery.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int p = 0; p < parts.Length; p++)
            {
                string t = parts[p];
                bool ok = RecipeSorter.ContainsIgnoreCase(locName, t) ||
                          RecipeSorter.ContainsIgnoreCase(prefabName, t);
                if (!ok && arch != FoodArchetype.None)
                {
                    if (RecipeSorter.ContainsIgnoreCase("food", t) && arch != FoodArchetype.MeadOrPotion)
                        ok = true;
                    else if ((RecipeSorter.ContainsIgnoreCase("health", t) || t.Equals("hp", StringComparison.OrdinalIgnoreCase))
                             && arch == FoodArchetype.Health)
                        ok = true;
                    else if ((RecipeSorter.ContainsIgnoreCase("stamina", t) || t.Equals("stam", StringComparison.OrdinalIgnoreCase))
                             && arch == FoodArchetype.Stamina)
                        ok = true;
                    else if (RecipeSorter.ContainsIgnoreCase("eitr", t) && arch == FoodArchetype.Eitr) ok = true;
                    else if (RecipeSorter.ContainsIgnoreCase("mead", t) && arch == FoodArchetype.MeadOrPotion) ok = true;
                }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Moves up to the amount chosen by mode into the open container if one is given, otherwise
        /// into the player's inventory, then reports one status message. A null player or entry
        /// returns without a message.
        /// </summary>
        internal static void PullItem(BaseSearchEntry entry, Container destContainer, PullAmountMode mode, int keepInChest)
        {
            Player local = Player.m_localPlayer;
            if (local == null || entry == null) return;
            long playerId = local.GetPlayerID();

            Inventory destInv;
            string destLabel;
            if (destContainer != null)
            {
                // The destination only needs ownership and a current revision, not to be closed.
                if (!CanWriteDestination(destContainer, playerId))
                {
                    SetStatus("Cannot write to open crate right now (syncing).");
                    return;
                }
                destInv = destContainer.GetInventory();
                destLabel = RecipeSorter.LocalizeSafe(destContainer.m_name);
            }
            else
            {
                destInv = local.GetInventory();
                destLabel = "Bag";
            }
            if (destInv == null) return;

            // SingleItem takes 1. AllAvailable uses int.MaxValue as a sentinel that is never
            // decremented. Any other mode takes one full stack, for example 50.
            int pullTotal;
            switch (mode)
            {
                case PullAmountMode.SingleItem:
                    pullTotal = 1;
                    break;
                case PullAmountMode.AllAvailable:
                    pullTotal = int.MaxValue;
                    break;
                default:
                    pullTotal = Mathf.Max(1, entry.MaxStackSize);
                    break;
            }

            int moved = 0;
            int skippedRemote = 0;
            int skippedInUse = 0;

            foreach (ChestStock stock in entry.Chests)
            {
                if (pullTotal <= 0) break;
                Container src = stock.Container;
                // The destination itself is skipped, since an entry can be used after the open
                // crate changed.
                if (src == null || src == destContainer) continue;

                // Only pull from chests nobody else has open right now.
                if (IsContainerInUseByAnyone(src)) { skippedInUse++; continue; }
                // A chest whose read access vanished since the scan is skipped silently, without
                // counting.
                if (!CanRead(src, playerId)) continue;
                if (!CanWrite(src, playerId)) { skippedRemote++; continue; }

                int n = ExecuteTransferFromChest(src, destInv, entry.SharedName, pullTotal, keepInChest);
                moved += n;
                // With the sentinel, pullTotal stays at int.MaxValue, so every remaining chest is
                // tried.
                if (pullTotal != int.MaxValue) pullTotal -= n;
            }

            // Message precedence: any items moved, then chests owned by others, then everything
            // held back by the keep amount, then the generic no-room text. The keep case uses
            // AvailableToPull from scan time, not live counts.
            if (moved > 0)
            {
                if (InventoryGui.instance != null)
                    InventoryGui.instance.m_moveItemEffects.Create(local.transform.position, Quaternion.identity);
                // The warning is appended only when the destination is a Cybercrate.
                string warn = destContainer != null && IsCybercrate(destContainer)
                    ? " (grab before closing crate)" : "";
                string msg = "Pulled " + moved + "x " + entry.LocalizedName + " -> " + destLabel + warn;
                SetStatus(msg);
                if (SortAndSearchPlugin.DebugLog.Value)
                    SortAndSearchPlugin.Log.LogInfo("SortAndSearch: " + msg);
            }
            else if (skippedRemote > 0)
                SetStatus(entry.LocalizedName + " is in a chest owned by another player right now (use Ping to locate it).");
            else if (entry.TotalCount > 0 && keepInChest > 0 && entry.AvailableToPull == 0 && skippedInUse == 0)
                SetStatus("Keeping " + keepInChest + " in chest for Cybercrate (uncheck 'Keep " + keepInChest + "' to take last).");
            else
                SetStatus("No room in " + destLabel + " (or chest in use) for " + entry.LocalizedName + ".");
        }

        /// <summary>
        /// Returns how many items actually left the source. The cap is min(maxToTake, count minus
        /// keep): asking 50 from 30 with keep 1 gives 29, and a count at or below the keep amount
        /// returns 0.
        /// </summary>
        private static int ExecuteTransferFromChest(Container src, Inventory destInv, string sharedName, int maxToTake, int keepInChest)
        {
            if (src == null || destInv == null || maxToTake <= 0) return 0;
            Inventory srcInv = src.GetInventory();
            if (srcInv == null) return 0;

            int avail = srcInv.CountItems(sharedName);
            int cap = System.Math.Min(maxToTake, avail - keepInChest);
            if (cap <= 0) return 0;

            int total = 0;
            // Copies the list because RemoveItem changes the inventory's own list while this loop
            // walks it.
            List<ItemData> all = new List<ItemData>(srcInv.GetAllItems());
            for (int i = 0; i < all.Count && cap > 0; i++)
            {
                ItemData item = all[i];
                if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName || item.m_stack <= 0)
                    continue;
                int take = System.Math.Min(cap, item.m_stack);
                // When the whole amount won't fit, free room in matching stacks of the same world
                // level is tried. If 20 are wanted and only 12 fit, 12 are taken; with no room,
                // this stack is skipped and the next one is tried.
                if (!destInv.CanAddItem(item, take))
                {
                    int room = destInv.FindFreeStackSpace(sharedName, item.m_worldLevel);
                    if (room <= 0) continue;
                    take = System.Math.Min(take, room);
                }
                if (take <= 0) continue;
                // Strict conservation: only count what ACTUALLY moved.
                // Snapshot count before/after — never trust the `take` request alone,
                // and never blindly decrement src beyond what landed in dest.
                int before = destInv.CountItems(sharedName);
                // A clone sized to take is added, so the source stack object stays in the source
                // until RemoveItem succeeds.
                ItemData clone = item.Clone();
                clone.m_stack = take;
                destInv.AddItem(clone);
                int after = destInv.CountItems(sharedName);
                int landed = after - before;
                if (landed <= 0) continue; // nothing landed — don't touch src

                // Removes the landed amount from this specific source stack.
                if (srcInv.RemoveItem(item, landed))
                {
                    total += landed;
                    cap -= landed;
                }
                else
                {
                    // Source removal failed despite dest gaining items.
                    // Roll back dest to match the actual source delta.
                    destInv.RemoveItem(sharedName, landed, item.m_quality, false);
                    break;
                }
            }
            return total;
        }

        /// <summary>
        /// Replaces any existing pings with beams over up to 6 of the nearest chests, each lasting
        /// 8 seconds. When beams are disabled in config, it returns without clearing the current
        /// pings.
        /// </summary>
        internal static void PingChests(BaseSearchEntry entry)
        {
            if (entry == null || !SortAndSearchPlugin.ShowPingBeams.Value) return;
            ClearPings();
            int created = 0;
            for (int i = 0; i < entry.Chests.Count && created < 6; i++)
            {
                ChestStock stock = entry.Chests[i];
                if (stock.Container == null) continue;
                GameObject beam = CreatePingBeam(stock.Container.transform.position, out Material mat);
                ActivePings.Add(new PingMarker
                {
                    Target = stock.Container,
                    BeamObject = beam,
                    BeamMaterial = mat,
                    RemainingSeconds = 8f,
                    Label = entry.LocalizedName + " x" + stock.Count + " (" + Mathf.RoundToInt(stock.Distance) + "m)",
                });
                created++;
            }
            if (created > 0)
                SetStatus("Pinged " + created + " chest" + (created == 1 ? "" : "s") + " with " + entry.LocalizedName + " (8s).");
        }

        /// <summary>
        /// Unity's cylinder primitive is 2 units tall, so a y scale of 2.2 makes it 4.4 tall.
        /// Centered 2.2 above the chest, it runs from the chest up to 4.4 above it. The collider is
        /// removed so the beam has no physical collision.
        /// </summary>
        private static GameObject CreatePingBeam(Vector3 chestPos, out Material createdMat)
        {
            createdMat = null;
            GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            beam.name = "SortAndSearch_PingBeam";
            Collider col = beam.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            beam.transform.position = chestPos + Vector3.up * 2.2f;
            beam.transform.localScale = new Vector3(0.22f, 2.2f, 0.22f);
            Renderer r = beam.GetComponent<Renderer>();
            if (r != null)
            {
                // Tries shaders in order. If none is found, createdMat stays null and the beam
                // keeps its default material.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
                if (sh != null)
                {
                    // The material is handed back through out because a material created with new
                    // is not freed with the GameObject; TickPings and ClearPings destroy it
                    // separately.
                    createdMat = new Material(sh);
                    Color accent = SortAndSearchPlugin.GetAccentColor();
                    createdMat.color = new Color(accent.r, accent.g, accent.b, 0.55f);
                    r.material = createdMat;
                }
            }
            return beam;
        }

        /// <summary>
        /// Counts down each ping by dt and destroys it when the time runs out or its chest is gone.
        /// It iterates backward so RemoveAt does not skip the next marker.
        /// </summary>
        internal static void TickPings(float dt)
        {
            for (int i = ActivePings.Count - 1; i >= 0; i--)
            {
                PingMarker m = ActivePings[i];
                m.RemainingSeconds -= dt;
                if (m.RemainingSeconds <= 0f || m.Target == null)
                {
                    if (m.BeamObject != null) UnityEngine.Object.Destroy(m.BeamObject);
                    if (m.BeamMaterial != null) UnityEngine.Object.Destroy(m.BeamMaterial);
                    ActivePings.RemoveAt(i);
                    continue;
                }
                if (m.BeamObject != null)
                {
                    // Width pulses between 0.11 and 0.25, about once per 1.05 seconds (2π/6),
                    // while the height stays 2.2.
                    float pulse = 0.18f + 0.07f * Mathf.Sin(Time.time * 6f);
                    m.BeamObject.transform.localScale = new Vector3(pulse, 2.2f, pulse);
                    if (m.BeamMaterial != null)
                    {
                        // The accent color is reapplied every tick, so a color change in config
                        // shows on beams that already exist.
                        Color accent = SortAndSearchPlugin.GetAccentColor();
                        m.BeamMaterial.color = new Color(accent.r, accent.g, accent.b, 0.55f);
                    }
                }
            }
        }

        /// <summary>
        /// Uses GUI.Label, so it only works when called during an OnGUI pass. Markers whose chest
        /// was destroyed but not yet removed by TickPings are skipped.
        /// </summary>
        internal static void DrawPingLabels()
        {
            if (ActivePings.Count == 0 || Camera.main == null) return;
            for (int i = 0; i < ActivePings.Count; i++)
            {
                PingMarker m = ActivePings[i];
                if (m.Target == null) continue;
                Vector3 world = m.Target.transform.position + Vector3.up * 1.4f;
                Vector3 screen = Camera.main.WorldToScreenPoint(world);
                // Points behind the camera have non-positive z and are not drawn.
                if (screen.z <= 0f) continue;
                float x = screen.x;
                // GUI coordinates start at the top of the screen, while WorldToScreenPoint starts
                // at the bottom, so y is flipped. The 220 by 24 box is centered horizontally on
                // the point.
                float y = Screen.height - screen.y;
                Rect r = new Rect(x - 110f, y - 14f, 220f, 24f);
                Color old = GUI.color;
                Color accent = SortAndSearchPlugin.GetAccentColor();
                SearchUI.PingLabelStyle.normal.textColor = accent;
                GUI.color = accent;
                GUI.Label(r, m.Label, SearchUI.PingLabelStyle);
                // Restores the caller's GUI color after tinting the label.
                GUI.color = old;
            }
        }

        /// <summary>
        /// Destroys each beam and its separately created material, then empties the list.
        /// </summary>
        internal static void ClearPings()
        {
            for (int i = 0; i < ActivePings.Count; i++)
            {
                if (ActivePings[i].BeamObject != null) UnityEngine.Object.Destroy(ActivePings[i].BeamObject);
                if (ActivePings[i].BeamMaterial != null) UnityEngine.Object.Destroy(ActivePings[i].BeamMaterial);
            }
            ActivePings.Clear();
        }

        private sealed class PingMarker
        {
            public Container Target;
            public GameObject BeamObject;
            public Material BeamMaterial;
            public float RemainingSeconds;
            public string Label;
        }

        /// <summary>
        /// Shared by PingChests, TickPings, DrawPingLabels and ClearPings.
        /// </summary>
        private static readonly List<PingMarker> ActivePings = new List<PingMarker>();
        internal static string LastStatusMessage = "";
        /// <summary>
        /// Starts far in the past, before any SetStatus call.
        /// </summary>
        internal static float LastStatusTime = -999f;

        /// <summary>
        /// Stamps with unscaled time, so time-scale changes do not affect the message's age.
        /// </summary>
        internal static void SetStatus(string msg)
        {
            LastStatusMessage = msg;
            LastStatusTime = Time.unscaledTime;
        }
    }
}
