/*
 * Plug-in entry point. Awake binds every setting into a static entry that other code reads, hooks
 * the entries' change events to repaint or rescan the search UI, and then patches the game. Update
 * counts down the focus grace, ticks the UI and moves the ping beams; OnGUI draws the ping labels;
 * OnDestroy tears both down and removes the patches. The theme helpers turn the UiTheme settings
 * into an accent colour and pulse factor on every call. They use unscaled time, so the effects
 * keep moving while the game's time scale is 0.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// The plug-in BepInEx loads. It binds the config, applies the Harmony patches and drives the
    /// search UI and ping beams each frame. The search UI's own theme lives here too.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class SortAndSearchPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "RenlaBex.SortAndSearch";
        public const string PluginName = "SortAndSearch";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Null until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>Every container that woke up; ScanBase drops the destroyed ones.</summary>
        internal static readonly List<Container> Containers = new List<Container>();

        /// <summary>Frames after a field lost focus in which Escape still only unfocuses.</summary>
        internal static int FocusGraceFrames;

        /// <summary>
        /// The entries are static and stay null until Awake binds them, so nothing may read them
        /// before the plug-in wakes.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> DebugLog;
        public static ConfigEntry<bool> RecipeSearchEnabled;
        public static ConfigEntry<bool> RecipeSortEnabled;
        public static ConfigEntry<RecipeSortMode> ActiveRecipeSortMode;
        public static ConfigEntry<bool> CraftableFirst;
        public static ConfigEntry<bool> ShowFoodBadges;
        public static ConfigEntry<bool> BaseSearchEnabled;
        public static ConfigEntry<SearchAvailabilityMode> SearchAvailability;
        public static ConfigEntry<float> SearchRadius;
        public static ConfigEntry<int> KeepInChest;
        public static ConfigEntry<bool> AutoOpenOnCybercrate;
        public static ConfigEntry<bool> AutoOpenOnAnyChest;
        public static ConfigEntry<bool> ShowPingBeams;
        public static ConfigEntry<KeyboardShortcut> ToggleSearchKey;
        public static ConfigEntry<float> CyberGlowIntensity;
        public static ConfigEntry<string> UiThemeColor;
        public static ConfigEntry<string> UiThemeEffect;
        public static ConfigEntry<float> UiThemeSpeed;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Master switch: with it off the recipe list and inventory pass unchanged.");
            DebugLog = Config.Bind("General", "DebugLog", false, "Log UI set-up, pulls and swallowed errors.");
            RecipeSearchEnabled = Config.Bind("Recipes", "RecipeSearchEnabled", true, "Show the filter box above the recipe list.");
            RecipeSortEnabled = Config.Bind("Recipes", "RecipeSortEnabled", true, "Sort, lay out and badge the recipe list.");
            ActiveRecipeSortMode = Config.Bind("Recipes", "ActiveRecipeSortMode", RecipeSortMode.Smart, "Smart, Name, Health, Stamina, Eitr or Vanilla (the game's order).");
            CraftableFirst = Config.Bind("Recipes", "CraftableFirst", true, "List craftable recipes first.");
            ShowFoodBadges = Config.Bind("Recipes", "ShowFoodBadges", true, "Badge food rows with their archetype and stats.");
            BaseSearchEnabled = Config.Bind("BaseSearch", "BaseSearchEnabled", true, "Offer the Search tab.");
            SearchAvailability = Config.Bind("BaseSearch", "SearchAvailability", SearchAvailabilityMode.Always, "CrateOnly, AllChestsOnly, InventoryOnly or Always.");
            SearchRadius = Config.Bind("BaseSearch", "SearchRadius", 30f, "Chests within this many metres of the open crate, or of the player, are searched.");
            KeepInChest = Config.Bind("BaseSearch", "KeepInChest", 1, "Items the Keep toggle leaves in each chest; 0 starts with the toggle off.");
            AutoOpenOnCybercrate = Config.Bind("BaseSearch", "AutoOpenOnCybercrate", true, "Open the Search tab when a Robotic Inbox crate is opened.");
            AutoOpenOnAnyChest = Config.Bind("BaseSearch", "AutoOpenOnAnyChest", false, "Open the Search tab when any chest is opened.");
            ShowPingBeams = Config.Bind("BaseSearch", "ShowPingBeams", true, "Offer Ping, which marks the chests holding an item.");
            ToggleSearchKey = Config.Bind("BaseSearch", "ToggleSearchKey", new KeyboardShortcut(KeyCode.F6), "Opens and closes the Search tab.");
            // The range clamps later values into 0–2, so a setting of 5 becomes 2.
            CyberGlowIntensity = Config.Bind("Theme", "CyberGlowIntensity", 1f, new ConfigDescription("Glow strength of the search UI.", new AcceptableValueRange<float>(0f, 2f)));
            UiThemeColor = Config.Bind("Theme", "UiThemeColor", "Cyan", "Accent colour: Cyan, Gold, Green, Purple, Red, Blue, Orange, Pink or White.");
            UiThemeEffect = Config.Bind("Theme", "UiThemeEffect", "Pulse", "Solid, Pulse, Rainbow or Aurora.");
            // Any float is accepted; the listed values are only suggestions.
            UiThemeSpeed = Config.Bind("Theme", "UiThemeSpeed", 1f, "Effect speed: 0.5, 1 or 2.");

            // A theme or glow change repaints the search UI; a change that alters scan results rescans,
            // and a new keep count also relabels the Keep toggle.
            CyberGlowIntensity.SettingChanged += (_, __) => SearchUI.RefreshAccentColor();
            UiThemeColor.SettingChanged += (_, __) => SearchUI.RefreshAccentColor();
            UiThemeEffect.SettingChanged += (_, __) => SearchUI.RefreshAccentColor();
            UiThemeSpeed.SettingChanged += (_, __) => SearchUI.RefreshAccentColor();
            // A radius change only marks results dirty; no rescan runs inside the event.
            SearchRadius.SettingChanged += (_, __) => SearchUI.MarkResultsDirty();
            KeepInChest.SettingChanged += (_, __) => { SearchUI.MarkResultsDirty(); SearchUI.UpdateKeepOneVisual(); };
            ShowFoodBadges.SettingChanged += (_, __) => SearchUI.MarkResultsDirty();
            ShowPingBeams.SettingChanged += (_, __) => SearchUI.MarkResultsDirty();

            // Patching comes after every entry is bound, so patched methods that read settings
            // find them set.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(SortAndSearchPlugin).Assembly);
            RecipeSorter.ValidateReflection();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void Update()
        {
            // Counts down one per frame and stops at 0.
            if (FocusGraceFrames > 0) FocusGraceFrames--;
            SearchUI.Tick();
            BaseSearchEngine.TickPings(Time.deltaTime);
        }

        /// <summary>
        /// Unity can call OnGUI several times a frame, and the labels are drawn on each call.
        /// </summary>
        private void OnGUI() => BaseSearchEngine.DrawPingLabels();

        private void OnDestroy()
        {
            SearchUI.DestroyUI();
            BaseSearchEngine.ClearPings();
            // The null check covers an Awake that failed before Harmony was created; only patches
            // under this plug-in's id are removed.
            _harmony?.UnpatchAll(PluginGuid);
        }

        /// <summary>Vanilla and unknown names read as the game's gold and Cyan.</summary>
        internal static Color ParseStaticColor(string name)
        {
            // Null, padding and case do not matter: " GOLD " reads as gold.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "gold": return new Color(1f, 0.78f, 0.25f, 1f);
                case "green": return new Color(0.35f, 1f, 0.45f, 1f);
                case "purple": return new Color(0.72f, 0.45f, 1f, 1f);
                case "red": return new Color(1f, 0.32f, 0.3f, 1f);
                case "blue": return new Color(0.3f, 0.55f, 1f, 1f);
                case "orange": return new Color(1f, 0.58f, 0.2f, 1f);
                case "pink": return new Color(1f, 0.45f, 0.8f, 1f);
                case "white": return new Color(0.95f, 0.95f, 0.95f, 1f);
                case "vanilla": return SearchUI.ValheimGold;
                default: return new Color(0.43f, 0.96f, 1f, 1f);
            }
        }

        /// <summary>
        /// Effect names are compared case-insensitively, and an unknown effect behaves as Solid: no
        /// pulse and the static colour.
        /// </summary>
        private static bool IsEffect(string effect) => string.Equals(UiThemeEffect.Value, effect, StringComparison.OrdinalIgnoreCase);

        internal static bool IsAnimatedColorMode() => IsEffect("Rainbow") || IsEffect("Aurora");

        /// <summary>Pulse swings around 1 at the theme speed; every other effect holds 1.</summary>
        internal static float GetPulseFactor() =>
            IsEffect("Pulse") ? 1f + 0.35f * Mathf.Sin(Time.unscaledTime * 3f * UiThemeSpeed.Value) : 1f;

        /// <summary>Solid and Pulse keep the chosen colour; Rainbow and Aurora move it over time.</summary>
        internal static Color GetAccentColor()
        {
            float t = Time.unscaledTime * UiThemeSpeed.Value;
            if (IsEffect("Rainbow"))
            {
                // h runs over [0, 6) and goes round every 1/0.15 ≈ 6.7 s at speed 1. At h = 0 the
                // hue is red (1, 0, 0), and at h = 2 it is green. Blending 0.65 of the way from
                // white softens red to (1, 0.35, 0.35).
                float h = t * 0.15f % 1f * 6f;
                Color hue = new Color(Mathf.Clamp01(Mathf.Abs(h - 3f) - 1f), Mathf.Clamp01(2f - Mathf.Abs(h - 2f)), Mathf.Clamp01(2f - Mathf.Abs(h - 4f)), 1f);
                return Color.Lerp(Color.white, hue, 0.65f);
            }
            if (IsEffect("Aurora"))
                return Color.Lerp(ParseStaticColor("Green"), ParseStaticColor("Purple"), 0.5f + 0.5f * Mathf.Sin(t * 0.8f));
            return ParseStaticColor(UiThemeColor.Value);
        }
    }
}
