/*
 * Tests the theme studio opened by ColorToggle, which sets colour, effect and speed for each
 * target chosen with Target_n and sums them up in show theme. The crate and torches flags on
 * World.Example make those targets available; without them only the Search UI is offered. The ui
 * accent colour follows the Search UI target.
 */
using SortAndSearchExample;
using Xunit;

namespace SortAndSearch.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void StudioChangesEachTargetAndTheAccentFollows()
        {
            // Target_0 selects All, which counts the three targets it covers.
            Host host = World.Example("click ColorToggle\nclick Target_0", crate: true, torches: true);
            Assert.Equal("ThemeTargetRow: All 3* Crate Torches Search UI", host.Do("show theme").Split('\n')[0]);
            host.Do("click Target_1\nclick Color_Gold\nclick Effect_Pulse\nclick CrateGlowPlus\nclick CrateGlowPlus");
            host.Do("click Target_2\nclick Color_Red\nclick Speed_Fast\nclick WoodFiresToggle");
            host.Do("click Target_3\nclick Color_Green\nclick Effect_Solid");
            string theme = host.Do("show theme");
            // Target_3 is selected last and its speed was never changed, so Med stays marked.
            Assert.Contains("SpeedRow: Slow Med* Fast", theme);
            Assert.Contains("OptRow: - + [✓] Color Hearths*", theme);
            Assert.Contains("Crate Glow: 5", theme);
            Assert.Contains("Crate: Gold Pulse   ·   Torches: Red   ·   UI: Green | Keys: F7 Crate · F8 Torches · F6 Search", theme);
            // The accent follows the green UI target.
            Assert.Contains("accent: #59FF73", host.Do("show ui"));

            Assert.Contains("UI: Rainbow", host.Do("click Target_0\nclick Effect_Rainbow\nshow theme"));
            // Returning to search shows the empty query, the keep toggle and a Theme entry.
            Assert.Contains("search: [] [✓] Keep 1 Theme\n", host.Do("click BackToSearchBtn\nshow ui"));
            // Setting the UI theme values directly also updates the accent.
            Assert.Contains("accent: #FFC740", host.Do("set Theme.UiThemeEffect Solid\nset Theme.UiThemeColor Gold\nshow ui"));
        }

        [Fact]
        public void WithoutThePluginsOnlyTheSearchUiIsOffered()
        {
            string theme = World.Example("click ColorToggle\nclick Target_0").Do("show theme");
            // Without the crate and torches plugins, All covers only the Search UI.
            Assert.StartsWith("ThemeTargetRow: All 3* Search UI\n", theme);
            Assert.DoesNotContain("OptRow", theme);
            // The default UI theme is Cyan Pulse, and the key hints are listed either way.
            Assert.EndsWith("UI: Cyan Pulse | Keys: F7 Crate · F8 Torches · F6 Search", theme);
        }

        [Fact]
        public void VanillaReachesOnlyTheTorchesAndAColourEndsAnAnimatedEffect()
        {
            Host host = World.Example("click ColorToggle\nclick Target_0\nclick Effect_Aurora", crate: true, torches: true);
            Assert.Contains("Crate: Aurora   ·   Torches: Aurora   ·   UI: Aurora", host.Do("show theme"));
            // Choosing a colour replaces the animated effect with that solid colour on every
            // target.
            Assert.Contains("Crate: Blue   ·   Torches: Blue   ·   UI: Blue |", host.Do("click Color_Blue\nshow theme"));
            // Vanilla applies only to the torches; the crate and UI fall back to Cyan and Cyan
            // Pulse.
            Assert.Contains("Crate: Cyan   ·   Torches: Vanilla   ·   UI: Cyan Pulse |", host.Do("click Color_Vanilla\nshow theme"));

            // Vanilla chosen on the crate or UI target alone leaves them unchanged.
            host.Do("click Target_1\nclick Effect_Rainbow\nclick Color_Vanilla\nclick Target_3\nclick Color_Vanilla");
            Assert.Contains("Crate: Cyan   ·   Torches: Vanilla   ·   UI: Cyan Pulse |", host.Do("show theme"));
            // Sync All pushes the selected target's values, by the same rules.
            host.Do("click Target_2\nclick Effect_Pulse\nclick Color_Purple\nclick SyncAllBtn");
            Assert.Contains("Crate: Purple Pulse   ·   Torches: Purple Pulse   ·   UI: Purple Pulse |", host.Do("show theme"));
        }
    }
}
