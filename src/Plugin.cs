/*
 * Builds the scope feature's parts once in Awake and then drives them from Unity's frame
 * callbacks. Update ticks the controller with which overlay families loaded, LateUpdate ticks item
 * hiding, and OnGUI draws the chosen overlay at the controller's aim blend. Other classes reach
 * the controller only through ActiveController, which reads a static instance set in Awake and
 * cleared in OnDestroy. This assembly's Harmony patches are installed after every part exists and
 * removed on destroy.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ScopedBlowguns;

[DefaultExecutionOrder(1000)]
[BepInPlugin(Id, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "Solvatec.ScopedBlowguns";
    public const string Name = "ScopedBlowguns";
    public const string Version = "1.3.0";

    private static Plugin? _instance;

    private ModConfig? _settings;
    private ScopeOverlay? _overlay;
    private ScopeController? _controller;
    private ScopeReticleFade? _reticleFade;
    private ScopePlayerFade? _playerFade;
    private ScopeItemVisibility? _itemVisibility;
    private ScopeChargeIndicator? _chargeIndicator;
    private Harmony? _harmony;

    internal static ScopeController? ActiveController
    {
        get
        {
            var plugin = _instance;
            // Null is returned while the plugin is disabled or no scope texture has loaded, and
            // callers such as the charge indicator and item hiding treat that as not aiming and
            // restore their changes.
            if (plugin == null || !plugin.isActiveAndEnabled || plugin._overlay is null || plugin._overlay.LoadedCount == 0)
                return null;
            return plugin._controller;
        }
    }

    private void Awake()
    {
        _settings = new ModConfig(Config);
        var preset = ScopePreset.FromId(_settings.BlowgunPreset.Value);
        Logger.LogMessage($"Plugin {Name} {Version} is loaded!");
        Logger.LogInfo($"Selected blowgun preset: {preset.Id} - {preset.DisplayName}");

        var pluginDirectory = System.IO.Path.GetDirectoryName(Info.Location);
        // Returning here creates nothing, so _instance stays null and every later callback stops
        // at its null check.
        if (pluginDirectory is null)
        {
            Logger.LogError("Could not determine the plugin directory.");
            return;
        }

        _overlay = new ScopeOverlay(pluginDirectory, Logger);
        _controller = new ScopeController(_settings);
        _reticleFade = new ScopeReticleFade();
        _itemVisibility = new ScopeItemVisibility();
        _playerFade = new ScopePlayerFade(Logger);
        _chargeIndicator = new ScopeChargeIndicator();
        // This is set only after all parts are constructed, so ActiveController cannot see a
        // plugin whose parts are still null.
        _instance = this;
        _harmony = new Harmony(Id);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Harmony patches installed.");
        // The total is five blowgun overlays plus five rescue claw overlays.
        Logger.LogInfo($"Loaded {_overlay.LoadedCount}/{ScopePreset.All.Length} scope textures.");
    }

    private void Update()
    {
        if (_controller is null)
            return;

        _controller.Tick(_overlay?.HasBlowgunScopes == true, _overlay?.HasRescueClawScopes == true);
    }

    private void LateUpdate() => _itemVisibility?.Tick();

    private void OnGUI()
    {
        if (_settings is null || _overlay is null || _controller is null || !_controller.CanAim)
            return;

        var presetId = _settings.BlowgunPreset.Value;
        if (_controller.IsRescueClawScope)
            presetId = ScopePreset.RescueClawScopeOne.Id + (_settings.RescueClawPreset.Value - 1);
        _overlay.Draw(presetId, _controller.AimBlend);
    }

    private void OnDisable()
    {
        // Each part undoes its changes while the plugin stays loaded, and ActiveController also
        // returns null from now on because isActiveAndEnabled is false.
        _controller?.Reset();
        _reticleFade?.Reset();
        _itemVisibility?.Reset();
        _playerFade?.Reset();
        _chargeIndicator?.Reset();
    }

    private void OnDestroy()
    {
        _instance = null;
        _chargeIndicator?.Dispose();
        _chargeIndicator = null;
        _playerFade?.Dispose();
        _playerFade = null;
        _itemVisibility?.Dispose();
        _itemVisibility = null;
        _reticleFade?.Dispose();
        _reticleFade = null;
        _controller?.Reset();
        _harmony?.UnpatchSelf();
        _harmony = null;
        _controller = null;
        _overlay?.DestroyTextures();
        _overlay = null;
    }
}
