// Stand-in for DOTween's shortcuts (ShortcutExtensions and the UI module DOTweenModuleUI): the
// DO* calls the game makes, each a tween whose target is the component it was called on, and
// DOKill. Punch and shake are plain waves (no randomness) that end back on the start value.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return DOTween.Make<Vector3, VectorOptions>(target, () => target.localScale, v => target.localScale = v, endValue, duration, DOTween.L);
        }

        /// <summary>
        /// The snapping argument is ignored here, as it is in DOLocalMoveX, DOAnchorPos,
        /// DOAnchorPosX, DOAnchorPosY and DOSizeDelta. When it is true, DOTween rounds the tweened
        /// values to whole numbers; this stub never rounds them.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return DOTween.Make<Vector3, VectorOptions>(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, DOTween.L);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return DOTween.Make<TweenerCore<Vector3, Vector3, VectorOptions>>(target, duration, () =>
            {
                float start = target.localPosition.x;
                return t =>
                {
                    Vector3 p = target.localPosition;
                    p.x = DOTween.L(start, endValue, t);
                    target.localPosition = p;
                };
            });
        }

        /// <summary>Fast mode: each Euler angle turns the short way.</summary>
        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return DOTween.Make<TweenerCore<Quaternion, Vector3, QuaternionOptions>>(target, duration, () =>
            {
                Vector3 start = target.rotation.eulerAngles;
                Vector3 d = endValue - start;
                d = new Vector3(Wrap(d.x), Wrap(d.y), Wrap(d.z));
                return t => target.rotation = t == 1f ? Quaternion.Euler(endValue) : Quaternion.Euler(start + d * t);
            });
        }

        static float Wrap(float angle)
        {
            angle %= 360f;
            return angle > 180f ? angle - 360f : angle < -180f ? angle + 360f : angle;
        }

        /// <summary>
        /// The elasticity argument is ignored, so each swing of the wave comes back past the start
        /// by the full decaying punch. DOTween uses elasticity (0 to 1) to set how far the scale
        /// goes beyond the start when it bounces back.
        /// </summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1)
        {
            return DOTween.Make<Tweener>(target, duration, () =>
            {
                Vector3 start = target.localScale;
                return t => target.localScale = t == 1f ? start : start + punch * (Mathf.Sin(t * Mathf.PI * vibrato) * (1f - t));
            });
        }

        /// <summary>
        /// The snapping argument is ignored. When it is true, DOTween rounds the shaken position to
        /// whole numbers; this stub never does.
        /// </summary>
        public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90, bool snapping = false, bool fadeOut = true)
        {
            return DOTween.Make<Tweener>(target, duration, () =>
            {
                Vector3 start = target.localPosition;
                return t =>
                {
                    float a = t * Mathf.PI * 2f * vibrato;
                    float k = t == 1f ? 0f : fadeOut ? 1f - t : 1f;
                    target.localPosition = start + new Vector3(strength.x * Mathf.Sin(a), strength.y * (float)Math.Cos(a), strength.z * Mathf.Sin(a)) * k;
                };
            });
        }

        /// <summary>Kills the running tweens whose target or id is this component.</summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            int n = 0;
            foreach (Tween t in DOTween.tweens.ToArray())
            {
                if (!t.active || !(ReferenceEquals(t.target, target) || ReferenceEquals(t.id, target))) continue;
                t.Kill(complete);
                n++;
            }
            return n;
        }
    }

    public static class DOTweenModuleUI
    {
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
        {
            return DOTween.Make<Color, ColorOptions>(target, () => target.color, c => target.color = c, endValue, duration, DOTween.L);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
        {
            return DOTween.ToAlpha(target, () => target.color, c => target.color = c, endValue, duration);
        }

        public static TweenerCore<float, float, FloatOptions> DOFillAmount(this Image target, float endValue, float duration)
        {
            return DOTween.Make<float, FloatOptions>(target, () => target.fillAmount, f => target.fillAmount = f, endValue, duration, DOTween.L);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return DOTween.Make<Vector2, VectorOptions>(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, DOTween.L);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return AnchorAxis(target, 0, endValue, duration);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return AnchorAxis(target, 1, endValue, duration);
        }

        static TweenerCore<Vector2, Vector2, VectorOptions> AnchorAxis(RectTransform target, int axis, float endValue, float duration)
        {
            return DOTween.Make<TweenerCore<Vector2, Vector2, VectorOptions>>(target, duration, () =>
            {
                float start = axis == 0 ? target.anchoredPosition.x : target.anchoredPosition.y;
                return t =>
                {
                    Vector2 p = target.anchoredPosition;
                    if (axis == 0) p.x = DOTween.L(start, endValue, t); else p.y = DOTween.L(start, endValue, t);
                    target.anchoredPosition = p;
                };
            });
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return DOTween.Make<Vector2, VectorOptions>(target, () => target.sizeDelta, v => target.sizeDelta = v, endValue, duration, DOTween.L);
        }
    }
}
