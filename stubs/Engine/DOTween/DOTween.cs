// Stand-in for DOTween (DG.Tweening), the tweening library: real tweens on the engine clock.
// EngineHost.Step moves every live tween by Time.deltaTime once a frame, after the scripts'
// Update. A tween reads its start value when its delay is over, ends exactly on its end value and
// then calls OnComplete. As DOTween's safe mode does, a tween whose target was destroyed stops
// without callbacks; one whose getter, setter or callback throws is killed and the error logged.
// Only the members the game calls.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, InQuad, OutQuad, InOutQuad, InQuint, OutQuint, OutBack }

    public enum RotateMode { Fast }

    public abstract class Tween
    {
        internal object target;
        internal object id;
        internal float delay;
        internal float duration;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onStart;
        internal TweenCallback onUpdate;
        internal TweenCallback onComplete;
        internal bool active = true;
        internal bool started;
        float elapsed;

        /// <summary>Moves to pos seconds after creation (the delay included); true when done.</summary>
        internal abstract bool Goto(float pos);

        /// <summary>Jumps to the end; with callbacks, fires this tween's OnUpdate and OnComplete.</summary>
        internal abstract void Finish(bool callbacks);

        internal bool Advance(float dt)
        {
            elapsed += dt;
            return Goto(elapsed);
        }
    }

    public class Tweener : Tween
    {
        /// <summary>Reads the start value and gives back how to set the point t (0..1) of the way.</summary>
        internal Func<Action<float>> begin;
        Action<float> apply;

        internal override bool Goto(float pos)
        {
            if (target is UnityEngine.Object o && o == null) return true;
            if (pos < delay) return false;
            if (!started)
            {
                started = true;
                apply = begin();
                onStart?.Invoke();
            }
            float p = duration > 0f ? (pos - delay) / duration : 1f;
            if (p >= 1f)
            {
                Finish(true);
                return true;
            }
            apply(DOTween.Eval(ease, p));
            onUpdate?.Invoke();
            return false;
        }

        internal override void Finish(bool callbacks)
        {
            if (apply == null) apply = begin();
            apply(1f);
            if (!callbacks) return;
            onUpdate?.Invoke();
            onComplete?.Invoke();
        }
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween, TweenCallback callback)> items = new List<(float, Tween, TweenCallback)>();
        int next;

        /// <summary>
        /// SetEase still stores an ease on a sequence, but Goto never reads it, so the items run on
        /// plain elapsed time; DOTween instead eases a whole sequence as if it were one animated
        /// timeline.
        /// </summary>
        internal Sequence() { ease = Ease.Linear; }

        internal void Add(Tween t, TweenCallback callback, float length)
        {
            items.Add((duration, t, callback));
            duration += length;
        }

        internal override bool Goto(float pos)
        {
            if (pos < delay) return false;
            if (!started)
            {
                started = true;
                onStart?.Invoke();
            }
            pos -= delay;
            while (next < items.Count && items[next].at <= pos)
            {
                (float at, Tween t, TweenCallback callback) = items[next];
                if (callback != null)
                {
                    next++;
                    callback();
                    if (!active) return true;
                }
                else if (t == null || !t.active || t.Goto(pos - at)) next++;
                else break;
            }
            onUpdate?.Invoke();
            if (next < items.Count || pos < duration) return false;
            onComplete?.Invoke();
            return true;
        }

        /// <summary>Nested tweens jump to their ends; the callbacks inside are skipped, as in DOTween.</summary>
        internal override void Finish(bool callbacks)
        {
            for (; next < items.Count; next++)
            {
                Tween t = items[next].tween;
                if (t != null && t.active) t.Finish(false);
            }
            if (!callbacks) return;
            onUpdate?.Invoke();
            onComplete?.Invoke();
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> tweens = new List<Tween>();

        /// <summary>Called by EngineHost.Step once a frame.</summary>
        internal static void Tick()
        {
            foreach (Tween t in tweens.ToArray())
            {
                if (!t.active) continue;
                try
                {
                    if (t.Advance(Time.deltaTime)) t.active = false;
                }
                catch (Exception e)
                {
                    t.active = false;
                    Debug.LogException(e);
                }
            }
            tweens.RemoveAll(t => !t.active);
        }

        internal static T Make<T>(object target, float duration, Func<Action<float>> begin) where T : Tweener, new()
        {
            T t = new T { target = target, duration = duration, begin = begin };
            tweens.Add(t);
            return t;
        }

        internal static TweenerCore<T, T, TP> Make<T, TP>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp) where TP : struct
        {
            return Make<TweenerCore<T, T, TP>>(target, duration, () =>
            {
                T start = getter();
                return t => setter(lerp(start, endValue, t));
            });
        }

        internal static float L(float a, float b, float t) { return t == 1f ? b : a + (b - a) * t; }
        internal static Vector2 L(Vector2 a, Vector2 b, float t) { return new Vector2(L(a.x, b.x, t), L(a.y, b.y, t)); }
        internal static Vector3 L(Vector3 a, Vector3 b, float t) { return new Vector3(L(a.x, b.x, t), L(a.y, b.y, t), L(a.z, b.z, t)); }
        internal static Color L(Color a, Color b, float t) { return new Color(L(a.r, b.r, t), L(a.g, b.g, t), L(a.b, b.b, t), L(a.a, b.a, t)); }

        internal static float Eval(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return t * (2f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: t -= 1f; return t * t * t * t * t + 1f;
                default: t -= 1f; return t * t * (2.70158f * t + 1.70158f) + 1f;
            }
        }

        public static Sequence Sequence()
        {
            Sequence s = new Sequence();
            tweens.Add(s);
            return s;
        }

        public static TweenerCore<int, int, NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
        {
            return Make<TweenerCore<int, int, NoOptions>>(null, duration, () =>
            {
                int start = getter();
                return t => setter((int)Math.Round(L(start, endValue, t)));
            });
        }

        public static TweenerCore<float, float, FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Make<float, FloatOptions>(null, getter, setter, endValue, duration, L);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
        {
            return Make<Vector2, VectorOptions>(null, getter, setter, endValue, duration, L);
        }

        public static TweenerCore<Color, Color, ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return Make<Color, ColorOptions>(null, getter, setter, endValue, duration, L);
        }

        /// <summary>Tweens the alpha alone; the colour's other channels stay as they are.</summary>
        public static TweenerCore<Color, Color, ColorOptions> ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            return ToAlpha(null, getter, setter, endValue, duration);
        }

        internal static TweenerCore<Color, Color, ColorOptions> ToAlpha(object target, DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
        {
            return Make<TweenerCore<Color, Color, ColorOptions>>(target, duration, () =>
            {
                float start = getter().a;
                return t =>
                {
                    Color c = getter();
                    c.a = L(start, endValue, t);
                    setter(c);
                };
            });
        }

        public static int KillAll(bool complete = false)
        {
            int n = 0;
            foreach (Tween t in tweens.ToArray())
            {
                if (!t.active) continue;
                t.Kill(complete);
                n++;
            }
            tweens.RemoveAll(t => !t.active);
            return n;
        }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active) return;
            t.active = false;
            if (complete) t.Finish(true);
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetId<T>(this T t, object objectId) where T : Tween { t.id = objectId; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }

        /// <summary>The tween leaves the running list: the sequence moves it from now on.</summary>
        public static Sequence Append(this Sequence s, Tween t)
        {
            DOTween.tweens.Remove(t);
            s.Add(t, null, t.delay + t.duration);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            s.Add(null, null, interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            s.Add(null, callback, 0f);
            return s;
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct { }
}

namespace DG.Tweening.Core.Enums
{
    /// <summary>Unused here; the game names the namespace in using lines, and a namespace needs a type.</summary>
    public enum SafeModeLogBehaviour { None, Normal, Warning, Error }
}

namespace DG.Tweening.Plugins.Options
{
    public struct NoOptions { }
    public struct FloatOptions { }
    public struct VectorOptions { }
    public struct ColorOptions { }
    public struct QuaternionOptions { }
}
