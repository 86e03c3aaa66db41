// Stand-in for DOTween (DG.Tweening, not the real package): tweens run on the frame loop over simulated time, end on the final value, then call OnComplete.
using System;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Linear,
        OutQuad,
        OutQuart
    }

    public abstract class Tween
    {
        private readonly UnityEngine.Object _target;
        private readonly float _duration;
        private readonly Func<bool, Action<float>> _begin;
        private Action<float> _apply;
        private float _elapsed;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;

        /// <summary>`begin(from)` reads the start value and returns the setter for progress 0..1.</summary>
        internal Tween(UnityEngine.Object target, float duration, Func<bool, Action<float>> begin)
        {
            _target = target;
            _duration = duration;
            _begin = begin;
            StandInRunner.Current.Add(Step);
        }

        internal void StartFrom()
        {
            _apply = _begin(true);
            _apply(0f);
        }

        private bool Step()
        {
            if (_target == null)
            {
                return true;
            }

            _apply ??= _begin(false);
            _elapsed += Time.deltaTime;
            float p = _duration <= 0f ? 1f : Math.Min(1f, _elapsed / _duration);
            _apply(ease == Ease.Linear ? p : 1f - MathF.Pow(1f - p, ease == Ease.OutQuart ? 4f : 2f));
            if (p < 1f)
            {
                return false;
            }

            onComplete?.Invoke();
            return true;
        }
    }

    public class Tweener : Tween
    {
        internal Tweener(UnityEngine.Object target, float duration, Func<bool, Action<float>> begin)
            : base(target, duration, begin)
        {
        }

        internal static Tweener Float(UnityEngine.Object target, float duration, Func<float> get, Action<float> set, float end, bool snapping = false)
        {
            return new Tweener(target, duration, from =>
            {
                float a = from ? end : get();
                float b = from ? get() : end;
                return p => set(snapping ? MathF.Round(a + (b - a) * p) : a + (b - a) * p);
            });
        }

        internal static Tweener Vector(UnityEngine.Object target, float duration, Func<Vector3> get, Action<Vector3> set, Func<Vector3, float, Vector3> at)
        {
            return new Tweener(target, duration, from =>
            {
                Vector3 start = get();
                return p => set(at(start, p));
            });
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        /// <summary>Plays the tween backwards: jumps to the given value now and goes to the current one.</summary>
        public static T From<T>(this T t) where T : Tweener
        {
            t.StartFrom();
            return t;
        }
    }

    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return Tweener.Float(target, duration, () => target.alpha, v => target.alpha = v, endValue);
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return Tweener.Float(target, duration, () => target.anchoredPosition.y,
                v => target.anchoredPosition = new Vector2(target.anchoredPosition.x, v), endValue, snapping);
        }
    }

    public static class ShortcutExtensions
    {
        private static readonly System.Random Shake = new System.Random();

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Tweener.Float(target, duration, () => target.localPosition.x, v =>
            {
                Vector3 p = target.localPosition;
                target.localPosition = new Vector3(v, p.y, p.z);
            }, endValue, snapping);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Vector(target, duration, () => target.localScale, v => target.localScale = v,
                (s, p) => new Vector3(s.x + (endValue.x - s.x) * p, s.y + (endValue.y - s.y) * p, s.z + (endValue.z - s.z) * p));
        }

        /// <summary>Swings the scale out by `punch` and back, ending on the start scale.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            // elasticity is ignored in this stub; DOTween uses it for how far the scale swings
            // past the start in the opposite direction.
            Tweener tween = Tweener.Vector(target, duration, () => target.localScale, v => target.localScale = v, (s, p) =>
            {
                float k = p >= 1f ? 0f : MathF.Sin(p * MathF.PI * Math.Max(1, vibrato)) * (1f - p);
                return new Vector3(s.x + punch.x * k, s.y + punch.y * k, s.z + punch.z * k);
            });
            tween.ease = Ease.Linear;
            return tween;
        }

        /// <summary>Moves the local position randomly by up to `strength`, ending on the start position.</summary>
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1, int vibrato = 10, float randomness = 90, bool snapping = false, bool fadeOut = true)
        {
            // vibrato, randomness and snapping are ignored here, and each frame takes a fresh
            // random offset. DOTween uses vibrato for the number of shakes, randomness for their
            // angle spread and snapping to round to whole numbers.
            Tweener tween = Tweener.Vector(target, duration, () => target.localPosition, v => target.localPosition = v, (s, p) =>
            {
                float k = p >= 1f ? 0f : strength * (fadeOut ? 1f - p : 1f);
                return new Vector3(s.x + k * (float)(Shake.NextDouble() * 2 - 1), s.y + k * (float)(Shake.NextDouble() * 2 - 1), s.z);
            });
            tween.ease = Ease.Linear;
            return tween;
        }
    }
}
