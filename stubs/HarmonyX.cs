// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony lacks.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Unpatches everything patched under this instance's id.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
