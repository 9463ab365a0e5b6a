using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System;

namespace RenlaBex.SortAndSearch
{
    /// <summary>
    /// Reads and writes the three theme targets for the theme studio. The search UI's values are
    /// this plug-in's own theme settings. The crate's and the torches' belong to two optional
    /// plug-ins (keys F7 and F8), found by GUID among the loaded plug-ins; while one is absent its
    /// getters give the defaults and its setter does nothing.
    /// </summary>
    internal static class ThemeBridge
    {
        internal const string CrateGuid = "RenlaBex.CrateTheme";
        internal const string TorchGuid = "RenlaBex.TorchTheme";
        private const string Section = "Theme";

        internal static bool HasCrate => Entry<string>(CrateGuid, "Color") != null;
        internal static bool HasTorches => Entry<string>(TorchGuid, "Color") != null;

        private static ConfigEntry<T> Entry<T>(string guid, string key)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null) return null;
            return info.Instance.Config.TryGetEntry(Section, key, out ConfigEntry<T> entry) ? entry : null;
        }

        private static T Get<T>(string guid, string key, T fallback)
        {
            ConfigEntry<T> entry = Entry<T>(guid, key);
            return entry != null ? entry.Value : fallback;
        }

        private static void Set<T>(string guid, string key, T value)
        {
            ConfigEntry<T> entry = Entry<T>(guid, key);
            if (entry != null) entry.Value = value;
        }

        internal static string GetCrateColor() => Get(CrateGuid, "Color", "Cyan");
        internal static string GetCrateEffect() => Get(CrateGuid, "Effect", "Solid");
        internal static float GetCrateSpeed() => Get(CrateGuid, "Speed", 1f);
        internal static float GetCrateIntensity() => Get(CrateGuid, "GlowIntensity", 3f);

        internal static void SetCrate(string color, string effect, float speed, float intensity)
        {
            Set(CrateGuid, "Color", color);
            Set(CrateGuid, "Effect", effect);
            Set(CrateGuid, "Speed", speed);
            Set(CrateGuid, "GlowIntensity", intensity);
        }

        internal static string GetTorchColor() => Get(TorchGuid, "Color", "Vanilla");
        internal static string GetTorchEffect() => Get(TorchGuid, "Effect", "Solid");
        internal static float GetTorchSpeed() => Get(TorchGuid, "Speed", 1f);
        internal static bool GetTorchWoodFires() => Get(TorchGuid, "ColorHearths", false);

        internal static void SetTorches(string color, string effect, float speed, bool woodFires)
        {
            Set(TorchGuid, "Color", color);
            Set(TorchGuid, "Effect", effect);
            Set(TorchGuid, "Speed", speed);
            Set(TorchGuid, "ColorHearths", woodFires);
        }

        internal static string GetUiColor() => SortAndSearchPlugin.UiThemeColor.Value;
        internal static string GetUiEffect() => SortAndSearchPlugin.UiThemeEffect.Value;
        internal static float GetUiSpeed() => SortAndSearchPlugin.UiThemeSpeed.Value;

        internal static void SetUi(string color, string effect, float speed)
        {
            SortAndSearchPlugin.UiThemeColor.Value = color;
            SortAndSearchPlugin.UiThemeEffect.Value = effect;
            SortAndSearchPlugin.UiThemeSpeed.Value = speed;
        }

        /// <summary>
        /// Sets every present target. The crate and the search UI never take Vanilla: the crate gets
        /// Cyan and the UI Cyan with Pulse; the torches take Vanilla as given.
        /// </summary>
        internal static void SyncAll(string color, string effect, float speed)
        {
            bool vanilla = string.Equals(color, "Vanilla", StringComparison.OrdinalIgnoreCase);
            SetUi(vanilla ? "Cyan" : color, vanilla ? "Pulse" : effect, speed);
            if (HasCrate) SetCrate(vanilla ? "Cyan" : color, effect, speed, GetCrateIntensity());
            if (HasTorches) SetTorches(color, effect, speed, GetTorchWoodFires());
        }

        /// <summary>"Rainbow" or "Aurora" alone, else the colour with a non-Solid effect: "Cyan Pulse".</summary>
        internal static string FormatShortState(string color, string effect)
        {
            if (effect == "Rainbow" || effect == "Aurora") return effect;
            return effect == "Solid" ? color : color + " " + effect;
        }
    }
}
