/*
 * Moves the game's use-item progress ring near the screen centre while a scope is aimed and puts
 * it back when aiming stops. The work runs in a Canvas.willRenderCanvases handler that the
 * constructor registers, so it happens just before each UI render. The handler starts from the
 * saved original position and scale every time rather than adding offsets. Reset restores the
 * saved transform and the ring's empty image, and Dispose unregisters the handler.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace ScopedBlowguns;

internal sealed class ScopeChargeIndicator : System.IDisposable
{
    private const float ChargeCircleSizeMultiplier = 1f;

    private GUIManager? _gui;
    private UI_UseItemProgress? _indicator;
    private RectTransform? _root;
    private Vector3 _originalPosition;
    private Vector3 _originalScale;
    private bool _applied;
    private bool _wasCharging;
    private readonly Vector3[] _corners = new Vector3[4];

    public ScopeChargeIndicator() => Canvas.willRenderCanvases += BeforeCanvasRender;

    private void BeforeCanvasRender()
    {
        var controller = Plugin.ActiveController;
        if (controller is null || !controller.CanAim || !controller.WantsAim)
        {
            Reset();
            return;
        }

        var gui = GUIManager.instance;
        if (gui == null || gui.hudCanvas == null)
        {
            Reset();
            return;
        }

        // A different GUIManager means the cached indicator belongs to an older HUD, so the old
        // state is restored and the lookup starts again.
        if (_gui != gui)
        {
            Reset();
            _gui = gui;
            _indicator = null;
            _root = null;
        }

        if (_indicator == null)
        {
            _indicator = gui.hudCanvas.GetComponentInChildren<UI_UseItemProgress>(true);
            if (_indicator == null)
                return;
            _root = _indicator.transform as RectTransform;
        }

        if (_root == null || _indicator.fill == null || _indicator.empty == null)
        {
            Reset();
            return;
        }

        var canvas = _indicator.empty.canvas;
        if (canvas == null)
        {
            Reset();
            return;
        }
        canvas = canvas.rootCanvas;
        // Overlay canvases convert screen points with a null camera; other render modes need their
        // world camera, and without one nothing can be placed.
        Camera? uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        if (canvas.renderMode != RenderMode.ScreenSpaceOverlay && uiCamera == null)
        {
            Reset();
            return;
        }

        var charging = _indicator.fill.enabled;
        // Completing DOTween animations on the root on the first applied frame, or when charging
        // begins, keeps them from overwriting the position set below.
        if (!_applied || (charging && !_wasCharging))
            _root.DOKill(true);

        if (!_applied)
        {
            _originalPosition = _root.anchoredPosition3D;
            _originalScale = _root.localScale;
            _applied = true;
        }

        _root.anchoredPosition3D = _originalPosition;
        _root.localScale = _originalScale;

        var source = _indicator.empty.rectTransform;
        if (GetScreenDiameter(source, uiCamera!) <= 0.001f)
        {
            Reset();
            return;
        }

        var desiredDiameter = Mathf.Min(Screen.width, Screen.height) * 0.95f;
        _root.localScale = _originalScale * ChargeCircleSizeMultiplier;
        // halfSide is 15% of the target diameter. On a 1920x1080 screen the diameter is 1026, so
        // the target lies about 154 pixels left of and below the screen middle.
        var halfSide = desiredDiameter * 0.15f;
        var desiredCenter = new Vector2(Screen.width * 0.5f - halfSide, Screen.height * 0.5f - halfSide);
        if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(_root, desiredCenter, uiCamera!, out var targetCenter))
        {
            Reset();
            return;
        }

        var sourceCenter = source.TransformPoint(source.rect.center);
        // The whole indicator shifts by the gap between the empty ring's world centre and the
        // target point, which centres that ring on the target.
        _root.position += targetCenter - sourceCenter;
        // The empty ring shows only while the fill is active, so the idle ring stays hidden during
        // aiming.
        _indicator.empty.enabled = charging;
        _wasCharging = charging;
    }

    private float GetScreenDiameter(RectTransform rect, Camera uiCamera)
    {
        rect.GetWorldCorners(_corners);
        var min = RectTransformUtility.WorldToScreenPoint(uiCamera, _corners[0]);
        var max = min;
        for (var i = 1; i < _corners.Length; i++)
        {
            var point = RectTransformUtility.WorldToScreenPoint(uiCamera, _corners[i]);
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }

        var size = max - min;
        return Mathf.Max(size.x, size.y);
    }

    public void Reset()
    {
        if (_applied)
        {
            if (_root != null)
            {
                _root.anchoredPosition3D = _originalPosition;
                _root.localScale = _originalScale;
            }
            if (_indicator != null && _indicator.empty != null)
                _indicator.empty.enabled = _indicator.fill != null && _indicator.fill.enabled;
        }

        _applied = false;
        _wasCharging = false;
    }

    public void Dispose()
    {
        Canvas.willRenderCanvases -= BeforeCanvasRender;
        Reset();
        _gui = null;
        _indicator = null;
        _root = null;
    }
}
