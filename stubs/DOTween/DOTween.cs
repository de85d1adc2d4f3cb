// Stand-in for DOTween (DG.Tweening): linear tweens of a Transform's scale and an AudioSource's
// volume, moved on in the engine's frames by a hidden component on a GameObject of their own.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tweener
    {
        internal readonly Component target;
        private readonly float duration;
        private readonly Action<float> apply;
        private float elapsed;
        private TweenCallback onComplete;

        internal Tweener(Component target, float duration, Action<float> apply)
        {
            this.target = target;
            this.duration = duration;
            this.apply = apply;
        }

        public Tweener OnComplete(TweenCallback action)
        {
            onComplete = action;
            return this;
        }

        /// <summary>Moves the tween on; true once it has reached its end and called OnComplete.</summary>
        internal bool Advance(float delta)
        {
            elapsed += delta;
            if (elapsed < duration)
            {
                // Progress is applied linearly here, while DOTween eases tweens by default
                // (OutQuad) unless another ease is set.
                apply(elapsed / duration);
                return false;
            }
            apply(1f);
            onComplete?.Invoke();
            return true;
        }
    }

    internal class TweenRunner : MonoBehaviour
    {
        private static TweenRunner runner;
        private readonly List<Tweener> tweens = new List<Tweener>();

        internal static Tweener Add(Tweener tween)
        {
            if (runner == null || runner.destroyed)
                runner = new GameObject("[DOTween]").AddComponent<TweenRunner>();
            runner.tweens.Add(tween);
            return tween;
        }

        internal static int Kill(Component target, bool complete)
        {
            if (runner == null)
                return 0;
            List<Tweener> killed = runner.tweens.FindAll(t => t.target == target);
            runner.tweens.RemoveAll(killed.Contains);
            if (complete)
                killed.ForEach(t => t.Advance(float.MaxValue));
            return killed.Count;
        }

        private void Update()
        {
            foreach (Tweener tween in tweens.ToArray())
                if (tweens.Contains(tween) && tween.Advance(Time.deltaTime))
                    tweens.Remove(tween);
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 from = target.localScale;
            return TweenRunner.Add(new Tweener(target, duration, t => target.localScale = from + (endValue - from) * t));
        }

        public static Tweener DOFade(this AudioSource target, float endValue, float duration)
        {
            float from = target.volume;
            return TweenRunner.Add(new Tweener(target, duration, t => target.volume = from + (endValue - from) * t));
        }

        /// <summary>Stops the target's tweens, at their end when complete is true.</summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            return TweenRunner.Kill(target, complete);
        }
    }
}
