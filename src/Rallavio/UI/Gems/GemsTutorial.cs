/*
 * Gem tutorial overlay that fades a list of graphics in and out with DOTween. When shown, it
 * restarts the gem counter at 0 and counts up to the real balance after 1.5 s.
 */
using DG.Tweening;
using Rallavio.UI.Gallery;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gems
{
    public class GemsTutorial : MonoBehaviour
    {
        public bool Visible { get; private set; }
        public bool Busy { get; private set; }

        [SerializeField] List<MaskableGraphic> mgList;

        /// <summary>
        /// Makes all graphics fully transparent so the first Show fades in from nothing.
        /// </summary>
        internal void Init()
        {
            HideAll();
            gameObject.SetActive(false);
        }

        internal void Show()
        {
            Visible = true;
            gameObject.SetActive(true);
            DoShow(true, null);
            GemsManager.Instance.ShowTextValue(0);
            GemsManager.Instance.AnimateGemsValue(1.5f);
        }

        internal void Close()
        {
            DoShow(false, () =>
            {
                gameObject.SetActive(false);
                Visible = false;
            });
        }

        /// <summary>
        /// The callback is attached to every graphic's fade, so it runs once per graphic in mgList.
        /// </summary>
        private void DoShow(bool show, TweenCallback callback)
        {
            mgList.ForEach((mg) =>
            {
                mg.DOKill();
                mg.DOFade(show ? 1f : 0f, 0.5f).OnComplete(callback);
            });
        }

        private void HideAll()
        {
            mgList.ForEach((mg) =>
            {
                Color color = mg.color;
                color.a = 0f;
                mg.color = color;
            });
        }

        public void OnClickClose()
        {
            Close();
        }
        
    }
}
