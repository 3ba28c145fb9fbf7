// Stand-in for DOTween (DG.Tweening), a tween library that no registry serves: a float of a material moves to its end value as the host advances time.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public class Tweener(Material target, int propertyID, float endValue, float duration)
    {
        private readonly float startValue = target.GetFloat(propertyID);
        private float elapsed;

        /// <summary>Moves on by deltaTime; true once the end value is reached.</summary>
        internal bool Advance(float deltaTime)
        {
            elapsed += deltaTime;
            float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            target.SetFloat(propertyID, startValue + (endValue - startValue) * t);
            return t >= 1f;
        }
    }

    public static class DOTween
    {
        private static readonly List<Tweener> running = [];

        internal static Tweener Start(Tweener tweener)
        {
            running.Add(tweener);
            return tweener;
        }

        /// <summary>The host advances every running tween by the elapsed time.</summary>
        public static void ManualUpdate(float deltaTime) => running.RemoveAll(tweener => tweener.Advance(deltaTime));
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOFloat(this Material target, float endValue, int propertyID, float duration) =>
            DOTween.Start(new Tweener(target, propertyID, endValue, duration));
    }
}
