using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace ScopedBlowguns;

/// <summary>
/// Loads each preset's texture from the plugin folder and paints the selected one over the whole
/// screen. A texture that does not load is skipped, so the others still work.
/// </summary>
internal sealed class ScopeOverlay
{
    private readonly Dictionary<ScopePreset, Texture2D> _textures = new();

    public ScopeOverlay(string pluginDirectory, ManualLogSource logger)
    {
        foreach (var preset in ScopePreset.All)
        {
            var path = Path.Combine(pluginDirectory, preset.DisplayName + ".png");
            var texture = new Texture2D(2, 2) { name = preset.DisplayName };
            if (File.Exists(path) && texture.LoadImage(File.ReadAllBytes(path)))
            {
                _textures.Add(preset, texture);
                continue;
            }

            Object.Destroy(texture);
            logger.LogWarning($"Could not load scope texture {path}.");
        }

        HasBlowgunScopes = _textures.Keys.Any(preset => !preset.IsRescueClaw);
        HasRescueClawScopes = _textures.Keys.Any(preset => preset.IsRescueClaw);
    }

    public int LoadedCount => _textures.Count;
    public bool HasBlowgunScopes { get; }
    public bool HasRescueClawScopes { get; }

    /// <summary>
    /// A preset whose texture did not load falls back to a loaded one of the same kind, so a
    /// rescue claw never shows a blowgun overlay.
    /// </summary>
    public void Draw(int presetId, float alpha)
    {
        var preset = ScopePreset.FromId(presetId);
        if (!_textures.TryGetValue(preset, out var texture))
            texture = _textures.Where(pair => pair.Key.IsRescueClaw == preset.IsRescueClaw)
                .Select(pair => pair.Value).FirstOrDefault();
        if (texture == null || alpha <= 0f)
            return;

        var previousColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), texture);
        GUI.color = previousColor;
    }

    public void DestroyTextures()
    {
        foreach (var texture in _textures.Values)
            Object.Destroy(texture);
        _textures.Clear();
    }
}
