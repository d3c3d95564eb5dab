/*
 * Decides each frame whether the local player may aim a scope and how far aiming has blended in.
 * It turns that into a narrower field of view, slower mouse look and scroll-wheel zoom steps. Tick
 * refreshes the held item, CanAim and WantsAim, and smooths AimBlend and the zoom FOV; the other
 * public methods check the same conditions again before they touch input or the camera. Camera
 * work needs BeginCameraFrame, then ApplyScopeFov, then EndCameraFrame: the first restores last
 * frame's FOV, the second records that a FOV was evaluated, and the third allows scoping only if
 * it was. A remembered shot keeps the scope up after the fired item stops counting as held, until
 * the right button is released and the blend falls to zero.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ScopedBlowguns;

internal sealed class ScopeController
{
    private readonly ModConfig _settings;
    /// <summary>
    /// This is the post-shot state, set by RememberScopedShot and cleared as a group by
    /// ClearPostShotScope.
    /// </summary>
    private Character? _postShotCharacter;
    private Item? _postShotItem;
    private bool _postShotReleased;
    private const float AimInSmoothTime = 0.12f;
    private const float AimOutSmoothTime = 0.16f;
    private const float ZoomSwitchSmoothTime = 0.1f;
    private const float SettleTolerance = 0.001f;

    public Item? HeldScopeItem { get; private set; }
    public bool CanAim { get; private set; }
    public bool WantsAim { get; private set; }
    public bool IsRescueClawScope { get; private set; }
    public float AimBlend { get; private set; }

    private int _zoomIndex;
    private int _lastZoomInputFrame = -1;
    private float _smoothedZoomFov;
    private float _zoomVelocity;
    private float _mouseSensitivityMultiplier = 1f;
    private float _aimVelocity;
    private Camera? _ownedCamera;
    private float _lastNormalFov;
    private float _lastAppliedFov;
    private bool _ownsFov;
    /// <summary>
    /// ApplyScopeFov sets this and BeginCameraFrame clears it; EndCameraFrame copies it into
    /// _cameraAllowsScope, so scoping is allowed only in frames where ApplyScopeFov ran.
    /// </summary>
    private bool _normalFovEvaluatedThisFrame;
    private bool _cameraAllowsScope;

    public ScopeController(ModConfig settings)
    {
        _settings = settings;
        _smoothedZoomFov = GetSelectedZoomFov();
    }

    internal static bool IsArrowBlowgun(Item item) => item.UIData?.itemName == "ARROW_BLOWGUN";

    private static Item? FindHeldScopeItem()
    {
        var localCharacter = Character.localCharacter;
        if (localCharacter == null || localCharacter.data == null)
            return null;
        if (!localCharacter.data.fullyConscious)
            return null;

        var currentItem = localCharacter.data.currentItem;
        if (currentItem == null || !currentItem.gameObject.activeInHierarchy)
            return null;
        if (currentItem.itemState != ItemState.Held || currentItem.holderCharacter != localCharacter)
            return null;

        if (currentItem.UIData is null)
            return null;

        // A blowgun counts only when it has the dart raycast action. An arrow blowgun is matched
        // by name alone, and a rescue claw needs its RescueHook component.
        if (currentItem.UIData.itemName == "Blowgun" && currentItem.GetComponentInChildren<Action_RaycastDart>() != null)
            return currentItem;
        if (IsArrowBlowgun(currentItem))
            return currentItem;

        if (currentItem.UIData.itemName == "Rescue Claw" && currentItem.GetComponent<RescueHook>() != null)
            return currentItem;

        return null;
    }

    private static bool IsGameplayInputAllowed()
    {
        if (!Application.isFocused)
            return false;
        if (GUIManager.InPauseMenu)
            return false;

        var gui = GUIManager.instance;
        if (gui == null)
            return false;
        if (gui.windowBlockingInput || gui.windowShowingCursor || gui.wheelActive)
            return false;

        return true;
    }

    public void RememberScopedShot(Item item)
    {
        var mouse = Mouse.current;
        // A shot is remembered only when it comes from the held scope item while the player is
        // actively aiming with the right button down.
        if (!CanAim || !WantsAim || item == null || item != HeldScopeItem ||
            FindHeldScopeItem() != item || !IsGameplayInputAllowed() ||
            mouse is null || !mouse.rightButton.isPressed)
            return;

        _postShotCharacter = Character.localCharacter;
        _postShotItem = item;
        _postShotReleased = false;
    }

    private void ClearPostShotScope()
    {
        _postShotCharacter = null;
        _postShotItem = null;
        _postShotReleased = false;
    }

    private bool CanContinueAfterShot()
    {
        if (_postShotCharacter == null)
            return false;

        var currentCharacter = Character.localCharacter;
        if (currentCharacter == null || currentCharacter != _postShotCharacter ||
            currentCharacter.data == null || !currentCharacter.data.fullyConscious || !IsGameplayInputAllowed())
        {
            ClearPostShotScope();
            return false;
        }

        var currentItem = currentCharacter.data.currentItem;
        // A null current item keeps the continuation going; only switching to a different item
        // ends it.
        if (currentItem != null && currentItem != _postShotItem)
        {
            ClearPostShotScope();
            return false;
        }

        var mouse = Mouse.current;
        // Once the right button is up, the continuation lasts only until AimBlend has eased back
        // to zero.
        if (mouse is null || !mouse.rightButton.isPressed || mouse.rightButton.wasReleasedThisFrame)
            _postShotReleased = true;

        if (_postShotReleased && AimBlend <= 0f)
        {
            ClearPostShotScope();
            return false;
        }

        return true;
    }

    public bool HasValidAimSource() => (HeldScopeItem != null && FindHeldScopeItem() == HeldScopeItem) ||
                                       CanContinueAfterShot();

    public void Tick(bool hasBlowgunScopes, bool hasRescueClawScopes)
    {
        var previousHeldItem = HeldScopeItem;
        HeldScopeItem = FindHeldScopeItem();
        var postShotContinuation = CanContinueAfterShot();
        // When the item changes, the blend resets and the overlay family is chosen again, except
        // during a post-shot continuation, which keeps the last family and blend.
        if (HeldScopeItem != previousHeldItem && !postShotContinuation)
        {
            IsRescueClawScope = HeldScopeItem != null && HeldScopeItem.GetComponent<RescueHook>() != null;
            ResetBlend();
        }
        var hasScopes = IsRescueClawScope ? hasRescueClawScopes : hasBlowgunScopes;
        CanAim = hasScopes && _cameraAllowsScope && IsGameplayInputAllowed() &&
                 (HeldScopeItem != null || postShotContinuation);

        var mouse = Mouse.current;
        var rightMouseHeld = mouse is not null && mouse.rightButton.isPressed;
        // Because && binds tighter than ||, the post-shot path wants aim only until the button has
        // been released.
        WantsAim = CanAim && rightMouseHeld && (HeldScopeItem != null || postShotContinuation && !_postShotReleased);

        UpdateAimBlend(Time.unscaledDeltaTime);
        UpdateZoomFov(Time.unscaledDeltaTime);
        if (_postShotReleased && AimBlend <= 0f)
            ClearPostShotScope();
    }

    private void UpdateAimBlend(float deltaTime)
    {
        if (!CanAim)
        {
            ResetBlend();
            return;
        }

        // A zero or negative frame time leaves the blend and its velocity unchanged rather than
        // passing that time to SmoothDamp.
        if (deltaTime <= 0f)
            return;

        var target = WantsAim ? 1f : 0f;
        var smoothTime = WantsAim ? AimInSmoothTime : AimOutSmoothTime;
        AimBlend = Mathf.SmoothDamp(AimBlend, target, ref _aimVelocity, smoothTime, Mathf.Infinity, deltaTime);
        AimBlend = Mathf.Clamp01(AimBlend);

        // The value snaps once both the gap and the velocity fall below 0.001, so AimBlend reaches
        // exactly 0 or 1, which the <= 0f checks elsewhere depend on.
        if (Mathf.Abs(AimBlend - target) < SettleTolerance && Mathf.Abs(_aimVelocity) < SettleTolerance)
        {
            AimBlend = target;
            _aimVelocity = 0f;
        }
    }

    private float GetSelectedZoomFov()
    {
        var firstLevel = _settings.ZoomLevelOneFov.Value;
        var secondLevel = _settings.ZoomLevelTwoFov.Value;
        var thirdLevel = _settings.ZoomLevelThreeFov.Value;

        // Sorting when the values are read makes index 0 the widest view in any setting order. For
        // example, with 40, 15 and 25 the middle is 40 + 15 + 25 - 40 - 15 = 25.
        var widest = Mathf.Max(firstLevel, Mathf.Max(secondLevel, thirdLevel));
        var strongest = Mathf.Min(firstLevel, Mathf.Min(secondLevel, thirdLevel));
        var middle = firstLevel + secondLevel + thirdLevel - widest - strongest;

        return _zoomIndex switch
        {
            0 => widest,
            1 => middle,
            _ => strongest,
        };
    }

    private void UpdateZoomFov(float deltaTime)
    {
        var selectedFov = GetSelectedZoomFov();
        if (!CanAim || AimBlend <= 0f)
        {
            // While not scoped, the smoothed FOV jumps straight to the selection, so the next aim
            // starts at the chosen zoom with no leftover motion.
            _smoothedZoomFov = selectedFov;
            _zoomVelocity = 0f;
            return;
        }

        if (deltaTime <= 0f)
            return;

        _smoothedZoomFov = Mathf.SmoothDamp(
            _smoothedZoomFov,
            selectedFov,
            ref _zoomVelocity,
            ZoomSwitchSmoothTime,
            Mathf.Infinity,
            deltaTime);
    }

    public void HandleZoomInput(CharacterInput input)
    {
        var mouse = Mouse.current;
        if (!CanAim || !WantsAim || mouse is null || !mouse.rightButton.isPressed || !IsGameplayInputAllowed())
            return;

        var localCharacter = Character.localCharacter;
        if (localCharacter == null || localCharacter.input != input || !HasValidAimSource())
            return;

        var forward = input.scrollInput > 0f || input.scrollForwardWasPressed;
        var backward = input.scrollInput < 0f || input.scrollBackwardWasPressed;
        // A second call in the same frame takes no step, and forward and backward together cancel
        // out.
        if ((forward || backward) && _lastZoomInputFrame != Time.frameCount)
        {
            _lastZoomInputFrame = Time.frameCount;
            if (forward != backward)
            {
                var direction = forward ? 1 : -1;
                // Index 0 is the widest view and 2 is the strongest, so scrolling forward zooms in
                // and scrolling past either end does nothing.
                _zoomIndex = Mathf.Clamp(_zoomIndex + direction, 0, 2);
            }
        }

        // Scroll and slot-switch inputs are cleared whenever the aiming checks above pass, even on
        // frames where no zoom step was taken.
        input.scrollInput = 0f;
        input.scrollForwardWasPressed = false;
        input.scrollBackwardWasPressed = false;
        input.scrollForwardIsPressed = false;
        input.scrollBackwardIsPressed = false;
        input.selectSlotForwardWasPressed = false;
        input.selectSlotBackwardWasPressed = false;
    }

    public void ScaleMouseLook(CharacterInput input)
    {
        if (!CanAim || AimBlend <= 0f || !IsGameplayInputAllowed())
            return;
        var localCharacter = Character.localCharacter;
        if (localCharacter == null || localCharacter.input != input || !HasValidAimSource())
            return;
        // Only mouse look is scaled, and other look devices keep their speed.
        if (CharacterInput.action_look?.activeControl?.device is not Mouse)
            return;

        input.lookInput *= _mouseSensitivityMultiplier;
    }

    public bool ShouldPreservePrimaryCharge(Item item)
    {
        if (!_cameraAllowsScope || !IsGameplayInputAllowed())
            return false;
        if (item == null || FindHeldScopeItem() != item)
            return false;

        var localCharacter = Character.localCharacter;
        if (localCharacter == null || localCharacter.input == null || item.UIData is null)
            return false;

        // Only plain single-use items qualify: already using primary, not using secondary, with no
        // second interact and not usable on a friend.
        if (!item.isUsingPrimary || item.isUsingSecondary || item.UIData.hasSecondInteract || item.canUseOnFriend)
            return false;

        var mouse = Mouse.current;
        // This is true only in the frame the right button is released while the character's
        // secondary use also reports a release.
        return mouse is not null && mouse.rightButton.wasReleasedThisFrame && localCharacter.input.useSecondaryWasReleased;
    }

    public void BeginCameraFrame()
    {
        RestoreCamera();
        _normalFovEvaluatedThisFrame = false;
    }

    public float ApplyScopeFov(Camera camera, float normalFov)
    {
        _mouseSensitivityMultiplier = 1f;
        _normalFovEvaluatedThisFrame = true;
        if (camera == null)
        {
            Reset();
            return normalFov;
        }

        if (!CanAim || AimBlend <= 0f)
            return normalFov;

        if (!HasValidAimSource() || !IsGameplayInputAllowed())
        {
            Reset();
            return normalFov;
        }

        // The zoom never makes the view wider than the game's own FOV.
        var zoomFov = Mathf.Min(_smoothedZoomFov, normalFov);
        var appliedFov = Mathf.Lerp(normalFov, zoomFov, AimBlend);
        var normalHalf = Mathf.Clamp(normalFov, 1f, 179f) * Mathf.Deg2Rad * 0.5f;
        var appliedHalf = Mathf.Clamp(appliedFov, 1f, 179f) * Mathf.Deg2Rad * 0.5f;
        // The multiplier is the ratio of half-angle tangents, so look speed follows the on-screen
        // change. A normal FOV of 70 with an applied FOV of 25 gives tan(12.5°)/tan(35°) ≈
        // 0.222/0.700 ≈ 0.32.
        _mouseSensitivityMultiplier = Mathf.Clamp01(Mathf.Tan(appliedHalf) / Mathf.Tan(normalHalf));
        // The camera is recorded only when the result differs, so RestoreCamera writes back only
        // values this class changed.
        if (!Mathf.Approximately(appliedFov, normalFov))
        {
            _ownedCamera = camera;
            _lastNormalFov = normalFov;
            _lastAppliedFov = appliedFov;
            _ownsFov = true;
        }

        return appliedFov;
    }

    public void EndCameraFrame()
    {
        _cameraAllowsScope = _normalFovEvaluatedThisFrame;
        if (!_cameraAllowsScope)
            Reset();
    }

    private void RestoreCamera()
    {
        // The FOV is restored only if the camera still shows the last applied value, so a FOV the
        // game has set since then is left alone.
        if (_ownsFov && _ownedCamera != null && Mathf.Approximately(_ownedCamera.fieldOfView, _lastAppliedFov))
            _ownedCamera.fieldOfView = _lastNormalFov;

        _ownsFov = false;
        _ownedCamera = null;
    }

    private void ResetBlend()
    {
        RestoreCamera();
        AimBlend = 0f;
        _aimVelocity = 0f;
        _mouseSensitivityMultiplier = 1f;
    }

    public void Reset()
    {
        ClearPostShotScope();
        HeldScopeItem = null;
        IsRescueClawScope = false;
        CanAim = false;
        WantsAim = false;
        _cameraAllowsScope = false;
        ResetBlend();
    }
}
