using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ScopedBlowguns;

/// <summary>
/// Hides the local character's own renderers while the scope view is up, so the body does not
/// cover it. Each renderer gets back its own earlier forceRenderingOff value.
/// </summary>
internal sealed class ScopePlayerFade : System.IDisposable
{
    private readonly ManualLogSource _logger;
    private readonly List<Renderer> _renderers = new();
    private readonly Dictionary<Renderer, bool> _savedStates = new();
    private bool _warnedNoRenderers;

    /// <summary>
    /// Subscribed for the object's whole lifetime and unsubscribed in Dispose. The handler runs
    /// just before the camera renders, after the game has placed the character.
    /// </summary>
    public ScopePlayerFade(ManualLogSource logger)
    {
        _logger = logger;
        Application.onBeforeRender += BeforeRender;
    }

    private void BeforeRender()
    {
        var controller = Plugin.ActiveController;
        var character = Character.localCharacter;
        if (controller is null || !controller.CanAim || controller.AimBlend <= 0f || character == null)
        {
            Reset();
            return;
        }

        var hidden = false;
        character.GetComponentsInChildren(true, _renderers);
        foreach (var renderer in _renderers)
        {
            // Renderers under an Item belong to that item, which ScopeItemVisibility handles.
            if (renderer == null || renderer.GetComponentInParent<Item>() != null)
                continue;

            // The state is saved only on first sight, so the value restored is the one from before
            // hiding.
            if (!_savedStates.ContainsKey(renderer))
                _savedStates.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
            hidden = true;
        }

        if (!hidden && !_warnedNoRenderers)
        {
            _warnedNoRenderers = true;
            _logger.LogWarning("The local character has no renderer to hide.");
        }
    }

    public void Reset()
    {
        foreach (var pair in _savedStates)
        {
            if (pair.Key != null)
                pair.Key.forceRenderingOff = pair.Value;
        }

        _savedStates.Clear();
        _renderers.Clear();
    }

    public void Dispose()
    {
        Application.onBeforeRender -= BeforeRender;
        Reset();
    }
}
