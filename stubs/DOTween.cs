// Stand-in for DOTween (DG.Tweening): nothing tweens here, so DOKill finds no tweens and kills none.
namespace DG.Tweening;

public static class ShortcutExtensions
{
    public static int DOKill(this UnityEngine.Component target, bool complete = false) => 0;
}
