// Stand-in for the game's own classes: only what src/, the example and the tests use, written from
// those callers, plus a stand-in-only Scene that builds the camera, the HUD and the local character.
// Methods that a patch targets are NoInlining, so that .NET keeps them patchable.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's character, item, camera and HUD classes that the scope patches touch, plus a
/// Scene helper that builds one camera, one HUD canvas holding a reticle and two progress rings,
/// and one local character. Each frame, Character.Update samples input and then starts, continues
/// or cancels the held item's primary use; ContinueUsePrimary calls FinishCastPrimary once
/// castProgress reaches 1. MainCameraMovement.LateUpdate calls CharacterCam, which sets a fixed
/// field of view of 70, only while the local character is missing or not fully passed out.
/// Scene.Build must run before Hold, because Hold parents the item under the hand transform that
/// Build creates.
/// </summary>
public enum ItemState
{
    Ground,
    Held,
}

public sealed class CharacterData
{
    public bool fullyConscious = true;
    public bool fullyPassedOut;
    public Item? currentItem;
}

public sealed class CharacterInput
{
    public static InputAction action_look = new();
    public Vector2 lookInput;
    public float scrollInput;
    public bool scrollForwardWasPressed, scrollBackwardWasPressed, scrollForwardIsPressed, scrollBackwardIsPressed;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased, useSecondaryWasReleased;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        var mouse = Mouse.current;
        var stick = Gamepad.current.rightStick;
        if (mouse.delta != Vector2.zero)
            action_look.activeControl = mouse;
        else if (stick != Vector2.zero)
            action_look.activeControl = Gamepad.current;
        lookInput = mouse.delta + stick;
        scrollInput = mouse.scroll;
        scrollForwardWasPressed = scrollForwardIsPressed = selectSlotForwardWasPressed = mouse.scroll > 0f;
        scrollBackwardWasPressed = scrollBackwardIsPressed = selectSlotBackwardWasPressed = mouse.scroll < 0f;
        usePrimaryWasPressed = mouse.leftButton.wasPressedThisFrame;
        usePrimaryIsPressed = mouse.leftButton.isPressed;
        usePrimaryWasReleased = mouse.leftButton.wasReleasedThisFrame;
        useSecondaryWasReleased = mouse.rightButton.wasReleasedThisFrame;
    }
}

public class Character : MonoBehaviour
{
    public static Character? localCharacter;
    public CharacterData data = new();
    public CharacterInput input = new();

    private void Update()
    {
        input.Sample(true);
        var item = data.currentItem;
        if (item == null)
            return;
        if (input.usePrimaryWasPressed)
            item.StartUsePrimary();
        else if (input.usePrimaryIsPressed && item.isUsingPrimary)
            item.ContinueUsePrimary();
        if (item.isUsingPrimary && (input.usePrimaryWasReleased || input.useSecondaryWasReleased))
            item.CancelUsePrimary();
    }
}

public class Item : MonoBehaviour
{
    public sealed class ItemUIData
    {
        public string itemName = "";
        public bool hasSecondInteract;
    }

    public ItemUIData UIData = new();
    public ItemState itemState;
    public Character? holderCharacter;
    public bool isUsingPrimary, isUsingSecondary, canUseOnFriend;
    public float castProgress;
    public float usingTimePrimary = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUsePrimary()
    {
        isUsingPrimary = true;
        castProgress = 0f;
    }

    /// <summary>Advances the cast; a full cast fires the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueUsePrimary()
    {
        castProgress += Time.deltaTime / usingTimePrimary;
        if (castProgress < 1f)
            return;
        isUsingPrimary = false;
        castProgress = 0f;
        FinishCastPrimary();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelUsePrimary()
    {
        isUsingPrimary = false;
        castProgress = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void FinishCastPrimary()
    {
    }
}

public sealed class Action_RaycastDart : MonoBehaviour { }

public sealed class RescueHook : MonoBehaviour { }

public sealed class GUIManager : MonoBehaviour
{
    public static GUIManager? instance;
    public static bool InPauseMenu;
    public bool windowBlockingInput, windowShowingCursor, wheelActive;
    public Canvas hudCanvas = null!;
    public Image reticleDefaultImage = null!;
}

public sealed class UI_UseItemProgress : MonoBehaviour
{
    public Image fill = null!, empty = null!;

    /// <summary>Both rings show while the held item is casting.</summary>
    private void Update()
    {
        var item = Character.localCharacter == null ? null : Character.localCharacter.data.currentItem;
        fill.enabled = empty.enabled = item != null && item.isUsingPrimary;
    }
}

public sealed class MainCamera : MonoBehaviour
{
    public Camera cam = null!;
}

[DefaultExecutionOrder(500)]
public sealed class MainCameraMovement : MonoBehaviour
{
    public MainCamera cam = null!;

    /// <summary>A fully passed-out character spectates, and the character camera does not run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var character = Character.localCharacter;
        if (character == null || !character.data.fullyPassedOut)
            CharacterCam();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CharacterCam() => cam.cam.fieldOfView = 70f;
}

/// <summary>Stand-in-only: the scene that the example and the tests play in.</summary>
public static class Scene
{
    public static Camera camera = null!;
    public static UI_UseItemProgress progress = null!;
    public static Renderer body = null!;
    private static Transform _hand = null!;

    /// <summary>Destroys the previous scene and resets the engine's and the game's statics.</summary>
    public static void Build()
    {
        foreach (var root in new Object?[] { camera?.gameObject, GUIManager.instance?.gameObject, Character.localCharacter?.gameObject })
            Object.Destroy(root);
        Mouse.current = new Mouse();
        Gamepad.current = new Gamepad();
        CharacterInput.action_look = new InputAction();
        Application.isFocused = true;
        GUIManager.InPauseMenu = false;

        camera = new GameObject("MainCamera").AddComponent<Camera>();
        var mainCamera = camera.gameObject.AddComponent<MainCamera>();
        mainCamera.cam = camera;
        camera.gameObject.AddComponent<MainCameraMovement>().cam = mainCamera;

        GUIManager.instance = new GameObject("GUIManager").AddComponent<GUIManager>();
        var hud = Make("HUD", GUIManager.instance.transform).AddComponent<Canvas>();
        GUIManager.instance.hudCanvas = hud;
        GUIManager.instance.reticleDefaultImage = Make("Reticle", hud.transform).AddComponent<Image>();
        progress = Make("UseItemProgress", hud.transform).AddComponent<UI_UseItemProgress>();
        progress.transform.localPosition = new Vector3(960f, 540f, 0f);
        progress.fill = Ring("Fill");
        progress.empty = Ring("Empty");

        Character.localCharacter = new GameObject("Character").AddComponent<Character>();
        body = Make("Body", Character.localCharacter.transform).AddComponent<SkinnedMeshRenderer>();
        _hand = Make("Hand", Character.localCharacter.transform).transform;
    }

    private static GameObject Make(string name, Transform parent)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent);
        return gameObject;
    }

    private static Image Ring(string name)
    {
        var ring = Make(name, progress.transform).AddComponent<Image>();
        ring.rectTransform.sizeDelta = new Vector2(120f, 120f);
        ring.transform.localPosition = new Vector3(10f, -6f, 0f);
        ring.enabled = false;
        return ring;
    }

    /// <summary>Puts a new item of that name in the local character's hand, or empties it for "none".</summary>
    public static void Hold(string itemName)
    {
        var data = Character.localCharacter!.data;
        Object.Destroy(data.currentItem?.gameObject);
        data.currentItem = null;
        if (itemName == "none")
            return;
        var item = Make(itemName, _hand).AddComponent<Item>();
        item.UIData.itemName = itemName;
        item.itemState = ItemState.Held;
        item.holderCharacter = Character.localCharacter;
        item.gameObject.AddComponent<MeshRenderer>();
        if (itemName == "Blowgun")
            Make("Dart", item.transform).AddComponent<Action_RaycastDart>();
        if (itemName == "Rescue Claw")
            item.gameObject.AddComponent<RescueHook>();
        data.currentItem = item;
    }
}
