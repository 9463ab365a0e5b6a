/*
 * Drives the base search feature through a scripted Host from World.Example. Do takes
 * newline-separated commands, runs them in order and returns text, so each command sees the state
 * left by earlier ones, on the same call or a previous one. The example world starts with a crate
 * open and the search tab selected. Tests change settings, chests, keys or the query, then read
 * back the ui, results, status, bag, chest or ping text. Expected strings are matched exactly or
 * by prefix, so the host's output format is part of what is checked.
 */
using System.Linq;
using SortAndSearchExample;
using Xunit;

namespace SortAndSearch.Tests
{
    public class SearchTests
    {
        [Fact]
        public void SearchTabOpensOnTheCrateTogglesOnItsKeyAndEscapeOnlyUnfocuses()
        {
            Host host = World.Example();
            // The first ui line lists the tabs, then the header after the bar; on the example
            // crate both Craft and Search carry the asterisk and the header names the crate.
            Assert.Equal("tabs: Craft* Upgrade Search* | header: Cybercrate Search", host.Do("show ui").Split('\n')[0]);
            // The selected craft tab takes its click through the overlay and leaves search.
            Assert.Equal("tabs: Craft* Upgrade Search | header: Crafting", host.Do("click Craft\nframe\nshow ui").Split('\n')[0]);

            // F6 brings the search tab back with an empty, focused box, expected as [|].
            Assert.Contains("search: [|]", host.Do("key F6\nshow ui"));
            host.Do("type BaseSearchInput wood\nkey Escape");
            // The first Escape only unfocuses, so the typed query survives and the inventory stays
            // open.
            Assert.Contains("search: [wood]", host.Do("show ui"));
            // A second Escape, two frames later, closes the inventory.
            Assert.Equal("inventory closed", host.Do("frame 2\nkey Escape\nshow ui"));
        }

        /// <summary>
        /// Each row gives the expected tab text for a crate, a storage chest and the bare
        /// inventory, where an empty string means no Search tab.
        /// </summary>
        [Theory]
        [InlineData("Always", "Search", "Search", "Search")]
        [InlineData("CrateOnly", "Search", "", "")]
        [InlineData("AllChestsOnly", "Search", "Search", "")]
        [InlineData("InventoryOnly", "", "", "Search")]
        public void AvailabilityDecidesWhereTheTabShows(string mode, string onCrate, string onChest, string inInventory)
        {
            // Closes the example crate first so that each open in the loop starts from a closed
            // inventory.
            Host host = World.Example($"close\nset BaseSearch.SearchAvailability {mode}");
            foreach ((string open, string expected) in new[] { ("open crate", onCrate), ("open storage", onChest), ("open", inInventory) })
            {
                // Only the tab list before the bar is checked, because the header itself can
                // contain the word Search.
                string tabs = host.Do(open + "\nshow ui\nclose").Split('\n')[0].Split('|')[0];
                Assert.Equal(expected, tabs.Contains("Search") ? "Search" : "");
            }
            // BaseSearchEnabled false hides the tab whatever the availability mode.
            host.Do("set BaseSearch.BaseSearchEnabled false\nopen crate");
            Assert.DoesNotContain("Search", host.Do("show ui"));
        }

        [Fact]
        public void AnyChestAutoOpensWithTheBaseSearchHeader()
        {
            Host host = World.Example("close\nopen storage");
            // By default a plain chest offers the Search tab but leaves Craft selected.
            Assert.StartsWith("tabs: Craft* Upgrade Search |", host.Do("show ui"));
            host.Do("close\nset BaseSearch.AutoOpenOnAnyChest true\nopen storage");
            Assert.StartsWith("tabs: Craft* Upgrade Search* | header: Base Search", host.Do("show ui"));
        }

        [Fact]
        public void ScanFindsReadableChestsInRangeByQueryAndCategory()
        {
            Host host = World.Example("type BaseSearchInput wood");
            // The query matches by substring, so wood finds both Wood and Wood Arrow; the summary
            // counts the chests read and the radius.
            Assert.Equal("5 chests · 30m | 2 items\n" +
                         "  Wood | 103 total · 4 chests · 6m | [Bag] [Crate] [Ping]\n" +
                         "  Wood Arrow | 80 total · 1 chest · 10m | [Bag] [Crate] [Ping]", host.Do("show results"));
            // The Ammo category narrows the same query to Wood Arrow, which becomes the first row
            // after the summary.
            Assert.Equal("  Wood Arrow | 80 total · 1 chest · 10m | [Bag] [Crate] [Ping]", host.Do("click Cat_Ammo\nshow results").Split('\n')[1]);
            // With nothing matching, the summary still prints, followed by the empty-result
            // message.
            Assert.Equal("5 chests · 30m | 0 items\n  No matching items in nearby accessible chests.", host.Do("type BaseSearchInput zzz\nshow results"));

            // Tombstones and chests under another's guard stone are never read; new chests show at
            // the next rescan.
            host.Do("click Cat_All\ntype BaseSearchInput resin\nchest grave piece_chest_wood 3 3 tomb Resin:5\nchest warded piece_chest_wood -20 20 guarded Resin:6");
            // After the rescan the tomb and guarded chests add nothing, so the count stays at 5
            // and no Resin row appears.
            Assert.Equal("5 chests · 30m | 0 items", host.Do("wait 1\nshow results").Split('\n')[0]);
            // A plain chest added afterwards is picked up at the next rescan with its 7 Resin.
            Assert.StartsWith("  Resin | 7 total", host.Do("chest box piece_chest_wood 5 5 Resin:7\nwait 1\nshow results").Split('\n')[1]);
        }

        [Fact]
        public void RadiusIsMeasuredFromTheOpenCrateElseFromThePlayer()
        {
            // At radius 6 measured from the open crate, only one chest holding 40 Wood is in
            // reach.
            Host host = World.Example("set BaseSearch.SearchRadius 6\ntype BaseSearchInput wood");
            Assert.Contains("Wood | 40 total · 1 chest · 6m", host.Do("show results"));
            // With only the bare inventory open, the radius is measured from the player, so a
            // different chest with 3 Wood is found.
            host.Do("close\nopen\nkey F6\ntype BaseSearchInput wood");
            Assert.Contains("Wood | 3 total · 1 chest · 6m", host.Do("show results"));
        }

        [Fact]
        public void PullMovesAStackOneOrAllAndLeavesTheKeepInEachChest()
        {
            Host host = World.Example("type BaseSearchInput wood\nclick SearchRow_$item_wood/BagBtn");
            Assert.Equal("Pulled 41x Wood -> Bag", host.Do("show status"));
            Assert.Equal("Wood x51, Raw Meat x3, Honey x2", host.Do("show bag"));
            // Keep 1 is on by default, so every source chest is left with one Wood.
            Assert.StartsWith("Wood x1,", host.Do("show chest storage"));
            Assert.EndsWith("Wood x1", host.Do("show chest pantry"));

            // Shift with the destination button moves a single item into the open crate instead of
            // the bag.
            host.Do("type BaseSearchInput stone\nhold LeftShift\nclick SearchRow_$item_stone/DestinationBtn\nrelease");
            Assert.Equal("Pulled 1x Stone -> crate (grab before closing crate)", host.Do("show status"));
            // Control moves everything but the keep, here 19 Raspberries.
            host.Do("type BaseSearchInput rasp\nhold LeftControl\nclick SearchRow_$item_raspberry/BagBtn");
            Assert.Equal("Pulled 19x Raspberries -> Bag", host.Do("show status"));
            // Control is still held; with Keep turned off, the last Raspberry left in storage is
            // taken as well.
            host.Do("click KeepOneToggle\nclick SearchRow_$item_raspberry/BagBtn\nrelease");
            Assert.Equal("Pulled 1x Raspberries -> Bag", host.Do("show status"));
            Assert.DoesNotContain("Raspberries", host.Do("show chest storage"));
        }

        [Fact]
        public void PullRefusalsTellWhy()
        {
            // The extra chest is flagged remote; the helmet pull is refused because its only copy
            // would break the keep rule.
            Host host = World.Example("chest other piece_chest_wood 3 1 remote Resin:4\ntype BaseSearchInput helmet\nclick SearchRow_$item_helmetbronze/BagBtn");
            Assert.Equal("Keeping 1 in chest for Cybercrate (uncheck 'Keep 1' to take last).", host.Do("show status"));
            // The keep amount comes from KeepInChest, and the toggle label shows it.
            Assert.Contains("[✓] Keep 3", host.Do("set BaseSearch.KeepInChest 3\nshow ui"));
            host.Do("type BaseSearchInput resin\nclick SearchRow_$item_resin/BagBtn");
            // When the only Resin is in the remote chest, the refusal suggests Ping instead.
            Assert.Equal("Resin is in a chest owned by another player right now (use Ping to locate it).", host.Do("show status"));
            // With Keep on, a chest in use is the reason, not the keep.
            host.Do("chest busy piece_chest_wood 3 -1 inuse DeerHide:3\ntype BaseSearchInput deer\nclick SearchRow_$item_deerhide/BagBtn");
            Assert.Equal("No room in Bag (or chest in use) for Deer Hide.", host.Do("show status"));

            // A RoboticInbox chest flagged syncing is opened as the crate, and the deer query
            // still holds, so writing to it is refused.
            host.Do("close\nchest synced RoboticInbox 0 1 syncing\nopen synced\nclick SearchRow_$item_deerhide/DestinationBtn");
            Assert.Equal("Cannot write to open crate right now (syncing).", host.Do("show status"));
        }

        [Fact]
        public void TransferMovesOnlyWhatFitsAndTheSourceLosesExactlyThat()
        {
            // The target crate is nearly full, and Keep is turned off so that Control asks for
            // every Stone.
            Host host = World.Example("close\nchest full RoboticInbox 4 2 Wood:950 Stone:45\nopen full\nclick KeepOneToggle\n" +
                                      "type BaseSearchInput stone\nhold LeftControl\nclick SearchRow_$item_stone/DestinationBtn\nrelease");
            // Only 5 Stone fit, bringing the crate's stack to 50.
            Assert.Equal("Pulled 5x Stone -> full (grab before closing crate)", host.Do("show status"));
            // Storage keeps 25, so it lost exactly the 5 that moved and no more.
            Assert.Contains("Stone x25", host.Do("show chest storage"));
            Assert.Equal("Wood x950, Stone x50", host.Do("show chest full"));
        }

        [Fact]
        public void PingMarksUpToSixNearestChestsForEightSeconds()
        {
            // Seven chests along z 10, at x 3 to 9, hold 1 to 7 Resin, so r7 is the farthest.
            Host host = World.Example(string.Concat(Enumerable.Range(1, 7).Select(i => $"chest r{i} piece_chest_wood {2 + i} 10 Resin:{i}\n")) +
                                      "type BaseSearchInput resin\nclick SearchRow_$item_resin/PingBtn");
            string[] pings = host.Do("show pings").Split('\n');
            // Only six beams are drawn, capped to the nearest chests.
            Assert.Equal(6, pings.Count(p => p.StartsWith("beam")));
            Assert.Contains("label \"Resin x1 (10m)\" at (930, 702) RGBA(0.43, 0.96, 1, 1)", pings);
            Assert.DoesNotContain(pings, p => p.Contains("Resin x7"));
            Assert.Equal("Pinged 6 chests with Resin (8s).", host.Do("show status"));

            // Destroys r1 directly through Unity, outside the host's commands.
            UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectsOfType<Container>().First(c => c.m_name == "r1").gameObject);
            // One frame later the destroyed chest's beam is gone.
            Assert.Equal(5, host.Do("frame\nshow pings").Split('\n').Count(p => p.StartsWith("beam")));
            // After eight seconds every ping has cleared.
            Assert.Equal("no pings", host.Do("wait 8\nshow pings"));
        }
    }
}
