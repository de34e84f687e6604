/*
 * Plays a white flash on a gem image, followed by a repeating shine in which a stripe sweeps
 * upward every few seconds. Play starts the flash after a delay and can hand over to
 * LoopShineAnimation, which reschedules itself until StopLooping clears the looping flag.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gems
{
    public class GemFlashAnimation : MonoBehaviour
    {
        [SerializeField] private Image imgFlash;
        [SerializeField] private RectTransform rtStripes;
        [SerializeField] private Image mask;

        void Start()
        {

        }

        private void ResetStripePosition()
        {
            // The stripes start 60 units below their anchor, and each shine sweeps them to 100
            // above it.
            rtStripes.anchoredPosition = Vector2.down * 60;
            mask.SetLayoutDirty();
        }

        private Sequence loopingSequence;

        private bool looping;

        private void LoopShineAnimation()
        {
            if (looping)
            {
                ResetStripePosition();

                loopingSequence = DOTween.Sequence();
                // Each cycle waits a random 1 to 2.5 seconds, sweeps for 0.5 s, pauses 0.2 s and
                // then calls itself again.
                loopingSequence.AppendInterval(Random.Range(1.0f, 2.5f));
                loopingSequence.Append(rtStripes.DOAnchorPos(Vector2.up * 100, 0.5f));
                loopingSequence.AppendInterval(0.2f);
                loopingSequence.AppendCallback(LoopShineAnimation);
            }
        }

        public void StopLooping()
        {
            // The flag is cleared before the kill, so completing the sequence cannot start a new
            // cycle. Play's own sequence is not stored, and the cleared flag also keeps it from
            // starting the loop.
            looping = false;

            if (loopingSequence != null) loopingSequence.Kill(true);

            ResetStripePosition();
        }

        public void Play(float delay, bool loopFlash = true)
        {
            looping = true;

            Sequence sequence = DOTween.Sequence();

            sequence.AppendInterval(delay);
            sequence.AppendCallback(SetStartValues);
            sequence.AppendInterval(0.1f);
            sequence.Append(imgFlash.DOFade(0, 0.2f));
            if (loopFlash) sequence.AppendCallback(LoopShineAnimation);
        }

        private void SetStartValues()
        {
            ResetStripePosition();
            imgFlash.color = Color.white;
        }


        internal void WhiteFlash()
        {
            imgFlash.color = Color.white;
            imgFlash.DOFade(0, 0.2f).SetEase(Ease.OutQuad);
        }
    }
}
