// Stand-ins for the two optional theme plug-ins that the theme studio reaches: one themes the
// crates, one the torches and hearths. Each binds its theme settings and nothing else; the real
// ones light the world with them.
using BepInEx;

namespace ThemeStandIns
{
    [BepInPlugin("RenlaBex.CrateTheme", "Crate Theme", "1.0.0")]
    public class CrateThemePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Theme", "Color", "Cyan", "Crate glow colour.");
            Config.Bind("Theme", "Effect", "Solid", "Solid, Pulse, Rainbow or Aurora.");
            Config.Bind("Theme", "Speed", 1f, "Effect speed.");
            Config.Bind("Theme", "GlowIntensity", 3f, "Crate glow strength, 0 to 10.");
        }
    }

    [BepInPlugin("RenlaBex.TorchTheme", "Torch Theme", "1.0.0")]
    public class TorchThemePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Theme", "Color", "Vanilla", "Torch flame colour; Vanilla keeps the game's.");
            Config.Bind("Theme", "Effect", "Solid", "Solid, Pulse, Rainbow or Aurora.");
            Config.Bind("Theme", "Speed", 1f, "Effect speed.");
            Config.Bind("Theme", "ColorHearths", false, "Also colour hearths and campfires.");
        }
    }
}
