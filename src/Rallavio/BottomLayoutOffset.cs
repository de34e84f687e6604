/*
 * Resizes a list of panels so their bottom edge clears a banner ad, or returns them to full size
 * when the banner goes away, tweening over about one second. The banner height comes from the
 * screen dpi and is turned into canvas units through Settings.PixelsToCanvas.
 */
using UnityEngine;
using UnityEngine.UI;
using Rallavio.Ads;
using System.Collections.Generic;
using DG.Tweening;

namespace Rallavio
{
    public class BottomLayoutOffset : MonoBehaviour
    {
        private static BottomLayoutOffset _instance;
        [SerializeField]
        private List<RectTransform> panels;
        [SerializeField]
        private CanvasScaler canvasScaler;

        [SerializeField] private bool doAnim = false;
        [SerializeField] private bool state = false;

        public static BottomLayoutOffset Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<BottomLayoutOffset>();
                }

                return _instance;
            }
        }

        /// <summary>
        /// In play mode, ticking doAnim in the inspector applies the current state once and flips
        /// it for the next tick.
        /// </summary>
        internal void OnValidate()
        {
            if (Application.isPlaying)
            {
                if (doAnim)
                {
                    doAnim = false;
                    SetBottomOffset(state);
                    state = !state;
                }
            }
        }

        public void SetBottomOffset(bool showBanner)
        {
            // phisical Height in pixels
            float height = 0;  
            if (showBanner)
            {
                height = GetBannerHeight();
            }

            // The panel shrinks by the full height while its centre rises by half, so with a
            // centred pivot the top stays put and the bottom lifts. Example: 100 px with factor 1
            // gives sizeDelta (0,-100) and position (0,50).
            var sizeDelta = Vector2.down * height * Settings.PixelsToCanvas;
            var anchoredPos = Vector2.up * (height * Settings.PixelsToCanvas / 2f);
            Debug.LogFormat("SetBottomOffset :: Phisical Height: {0} || Correction: {1} || SizeDelta: {2} || AnchoredPos:{3}", 
                height, height * Settings.PixelsToCanvas, sizeDelta, anchoredPos);
            for (int i = 0; i < panels.Count; i++)
            {
                var panel = panels[i];
                panel.DOSizeDelta(sizeDelta, 1.01f);
                panel.DOAnchorPos(anchoredPos, 1.01f);
            }
        }

        private float GetBannerHeight()
        {
            // Inches times dots per inch: at 320 dpi this is 100 px, or 220 px on non-Android
            // tablets; a Screen.dpi of 0 gives 0.
            var height = 0.3125f * Screen.dpi;

            if (Settings.IsTablet)
            {
                if (Application.platform != RuntimePlatform.Android)
                {
                    height = 0.6875f * Screen.dpi;
                }
            }
            return height;
        }
    }
}
