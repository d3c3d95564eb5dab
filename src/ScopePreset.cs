using System.Linq;

namespace ScopedBlowguns;

/// <summary>
/// The ten overlays. Ids 1 to 5 are the blowgun overlays and ids 6 to 10 the rescue claw ones, so
/// a rescue claw setting n is RescueClawScopeOne + n - 1. DisplayName is also the texture's file
/// name without .png.
/// </summary>
internal sealed class ScopePreset
{
    public static readonly ScopePreset RescueClawScopeOne = new(6, "scope-rescueclaw-1");

    public static readonly ScopePreset[] All = Enumerable.Range(1, 10)
        .Select(id => id == RescueClawScopeOne.Id ? RescueClawScopeOne
            : new ScopePreset(id, id < RescueClawScopeOne.Id ? $"scope-{id}" : $"scope-rescueclaw-{id - 5}"))
        .ToArray();

    public int Id { get; }
    public string DisplayName { get; }
    public bool IsRescueClaw => Id >= RescueClawScopeOne.Id;

    private ScopePreset(int id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public static ScopePreset FromId(int id) => All[id - 1];
}
