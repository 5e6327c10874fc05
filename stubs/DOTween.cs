// Stand-in for DOTween Pro's DOTweenAnimation component (DG.Tweening): no tween engine, it keeps the play state only.
using UnityEngine;

namespace DG.Tweening
{
    public class DOTweenAnimation : MonoBehaviour
    {
        public bool isPlaying { get; private set; }

        public void DOPlay() => isPlaying = true;
        public void DOPause() => isPlaying = false;
    }
}
