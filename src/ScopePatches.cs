using HarmonyLib;

namespace ScopedBlowguns;

/// <summary>
/// Joins ScopeController to the game. Each patch does nothing while Plugin.ActiveController is
/// null, so a disabled or texture-less plugin leaves the game as it is.
/// </summary>
[HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
internal static class CameraFramePatch
{
    private static void Prefix() => Plugin.ActiveController?.BeginCameraFrame();

    private static void Postfix() => Plugin.ActiveController?.EndCameraFrame();
}

/// <summary>
/// CharacterCam runs only when the game's own character camera sets the view, so the scope aims
/// only in frames where it runs.
/// </summary>
[HarmonyPatch(typeof(MainCameraMovement), "CharacterCam")]
internal static class CharacterCamPatch
{
    private static void Postfix(MainCameraMovement __instance)
    {
        var controller = Plugin.ActiveController;
        if (controller is null || __instance.cam == null)
            return;

        var camera = __instance.cam.cam;
        camera.fieldOfView = controller.ApplyScopeFov(camera, camera.fieldOfView);
    }
}

/// <summary>The zoom takes the wheel before the look is scaled, both right after sampling.</summary>
[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
internal static class SampleInputPatch
{
    private static void Postfix(CharacterInput __instance)
    {
        var controller = Plugin.ActiveController;
        if (controller is null)
            return;

        controller.HandleZoomInput(__instance);
        controller.ScaleMouseLook(__instance);
    }
}

[HarmonyPatch(typeof(Item), nameof(Item.CancelUsePrimary))]
internal static class CancelUsePrimaryPatch
{
    private static bool Prefix(Item __instance) => Plugin.ActiveController?.ShouldPreservePrimaryCharge(__instance) != true;
}

[HarmonyPatch(typeof(Item), "FinishCastPrimary")]
internal static class FinishCastPrimaryPatch
{
    private static void Prefix(Item __instance) => Plugin.ActiveController?.RememberScopedShot(__instance);
}
