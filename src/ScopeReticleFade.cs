using UnityEngine;
using UnityEngine.UI;

namespace ScopedBlowguns;

/// <summary>
/// Fades the game's reticle with the aim blend so that it does not sit on the scope overlay. It
/// keeps the original colour so Reset can put it back.
/// </summary>
internal sealed class ScopeReticleFade : System.IDisposable
{
    private Image? _reticle;
    private Color _originalColor;

    /// <summary>
    /// Subscribed for the object's whole lifetime and unsubscribed in Dispose, as
    /// ScopeChargeIndicator is: Plugin.cs never ticks it.
    /// </summary>
    public ScopeReticleFade() => Canvas.willRenderCanvases += BeforeCanvasRender;

    private void BeforeCanvasRender()
    {
        var controller = Plugin.ActiveController;
        var gui = GUIManager.instance;
        if (controller is null || !controller.CanAim || controller.AimBlend <= 0f || gui == null || gui.reticleDefaultImage == null)
        {
            Reset();
            return;
        }

        // A new reticle image restores the old one before its own colour is kept.
        if (_reticle != gui.reticleDefaultImage)
        {
            Reset();
            _reticle = gui.reticleDefaultImage;
            _originalColor = _reticle.color;
        }

        var color = _originalColor;
        color.a *= 1f - controller.AimBlend;
        _reticle.color = color;
    }

    public void Reset()
    {
        if (_reticle != null)
            _reticle.color = _originalColor;
        _reticle = null;
    }

    public void Dispose()
    {
        Canvas.willRenderCanvases -= BeforeCanvasRender;
        Reset();
    }
}
