/*
 * Binds the mod's five user settings under one section of the BepInEx config file. Two of them
 * pick an overlay preset and accept only the integers 1 through 5. The other three are zoom fields
 * of view in degrees, each limited to 15 to 60. The entries are kept as live ConfigEntry objects,
 * so readers see edited values through Value without binding again.
 */
using BepInEx.Configuration;

namespace ScopedBlowguns;

internal sealed class ModConfig
{
    public ConfigEntry<int> BlowgunPreset { get; }
    public ConfigEntry<int> RescueClawPreset { get; }
    /// <summary>
    /// The three levels do not have to be in order, because ScopeController sorts them into widest,
    /// middle and strongest each time it reads them.
    /// </summary>
    public ConfigEntry<float> ZoomLevelOneFov { get; }
    public ConfigEntry<float> ZoomLevelTwoFov { get; }
    public ConfigEntry<float> ZoomLevelThreeFov { get; }

    public ModConfig(ConfigFile config)
    {
        BlowgunPreset = config.Bind(
            "Settings",
            "Blowguns Preset",
            1,
            new ConfigDescription(
                "Scope overlay: 1 = scope-1, 2 = scope-2, 3 = scope-3, 4 = scope-4, 5 = scope-5.",
                new AcceptableValueList<int>(1, 2, 3, 4, 5)));

        RescueClawPreset = config.Bind(
            "Settings",
            "Rescue Claws Preset",
            1,
            new ConfigDescription(
                "Scope overlay: 1 = scope-rescueclaw-1, 2 = scope-rescueclaw-2, 3 = scope-rescueclaw-3, 4 = scope-rescueclaw-4, 5 = scope-rescueclaw-5.",
                new AcceptableValueList<int>(1, 2, 3, 4, 5)));

        // All three zoom levels share these bounds; the defaults of 40, 25 and 15 fall inside
        // them, and 15 is both the third default and the minimum.
        const float fovMinimum = 15f;
        const float fovMaximum = 60f;
        ZoomLevelOneFov = config.Bind(
            "Settings",
            "ZoomLevel One FOV",
            40f,
            new ConfigDescription(
                "Field of view in degrees. Smaller values mean stronger zoom.",
                new AcceptableValueRange<float>(fovMinimum, fovMaximum)));

        ZoomLevelTwoFov = config.Bind(
            "Settings",
            "ZoomLevel Two FOV",
            25f,
            new ConfigDescription(
                "Field of view in degrees. Smaller values mean stronger zoom.",
                new AcceptableValueRange<float>(fovMinimum, fovMaximum)));

        ZoomLevelThreeFov = config.Bind(
            "Settings",
            "ZoomLevel Three FOV",
            15f,
            new ConfigDescription(
                "Field of view in degrees. Smaller values mean stronger zoom.",
                new AcceptableValueRange<float>(fovMinimum, fovMaximum)));
    }
}
