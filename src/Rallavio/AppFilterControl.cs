/*
 * Builds a row of filter buttons from every texture under Resources/filters, plus a leading
 * no-filter button, and applies the chosen texture as the LUT of an Amplify Color effect.
 * SetFilter turns a name into a loaded texture, stores the name in App.CurrentSaveData, marks the
 * matching button and starts BlendFilter, which fades the old LUT out and the new one in. The
 * intensity slider maps to BlendAmount as 1 - intensity and is saved on every change.
 */
using System.Collections;
using System.Collections.Generic;
using AmplifyColor;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio
{
    public class AppFilterControl : MonoBehaviour
    {
        public App app;
        public UIFilterButton filterButtonPrefab;
        public List<UIFilterButton> filterButtons;
        public ScrollRect filterButtonScroll;
        public GameObject filterButtonsParent;

        [SerializeField] private List<Texture> lutFilters;
        [SerializeField] private AmplifyColorEffect amplifyColor;
        [SerializeField] private Text txtFilterName;
        [SerializeField] private Slider filterIntensitySlider;
        internal bool isFilterMode;
        internal bool filtersReady;

        internal void Setup()
        {
            if (BuildConfig.UseLD) return;

            lutFilters.Clear();
            Object[] objects = Resources.LoadAll("filters");

            // This first button carries a null texture and serves as the no-filter choice. Each
            // button's index is filterButtons.Count at the moment it is created.
            UIFilterButton filterButton = Instantiate(filterButtonPrefab);
            SetupFilterButton(filterButton, null);

            for (int i = 0; i < objects.Length; i++)
            {
                // Assets in the folder that are not textures are skipped and get no button.
                if (objects[i] is Texture)
                {
                    lutFilters.Add(objects[i] as Texture);

                    filterButton = Instantiate(filterButtonPrefab);
                    SetupFilterButton(filterButton, objects[i] as Texture);
                }
            }

            // The prefab is deactivated only after all copies exist, so the copies stay active.
            filterButtonPrefab.gameObject.SetActive(false);
            filtersReady = true;
        }

        public void SetFilterIntensity(float intensity)
        {
            if (BuildConfig.UseLD) return;

            filterIntensitySlider.value = intensity;
            UpdateFilterIntensity();
        }

        public void UpdateFilterIntensity()
        {
            if (BuildConfig.UseLD) return;

            float intensity = filterIntensitySlider.value;
            // Saved on every slider move. For example, intensity 0.25 gives BlendAmount 0.75, and
            // full intensity 1 gives 0.
            App.CurrentSaveData.SetFilterIntensity(intensity);
            amplifyColor.BlendAmount = (1.0f - intensity);
        }

        private void SetupFilterButton(UIFilterButton btn, Texture filter)
        {
            if (BuildConfig.UseLD) return;

            int btnIndex = filterButtons.Count;

            btn.transform.SetParent(filterButtonsParent.transform);
            btn.transform.localScale = Vector3.one;
            btn.Setup(this, filterButtonScroll, filter, btnIndex);
            filterButtons.Add(btn);
        }

        public void SetFilter(string filterName, bool resetIntensity = false, bool saveData = true)
        {
            if (BuildConfig.UseLD) return;

            amplifyColor.enabled = true;

            // An unknown name gives a null texture and an empty name, and that empty name is what
            // gets saved and shown.
            var filter = GetFilterByName(filterName);

            if (filter != null)
            {
                filterName = filter.name;
            }
            else
            {
                filterName = string.Empty;
            }

            if (saveData)
            {
                App.CurrentSaveData.SetFilter(filterName);
            }

            // Each button receives the resolved name and decides for itself whether it is
            // selected.
            for (int i = 0; i < filterButtons.Count; i++)
            {
                filterButtons[i].SetSelection(filterName);
            }

            txtFilterName.text = filterName;
            StartCoroutine(BlendFilter(filter));
        }

        private IEnumerator BlendFilter(Texture filter)
        {
            amplifyColor.enabled = true;
            yield return new WaitForEndOfFrame();

            float fadeOut = 0.2f;

            // The fade-out runs only when a LUT is already set; the first filter goes straight to
            // the fade-in.
            if (amplifyColor.LutTexture != null)
            {
                DOTween.To(() => amplifyColor.BlendAmount, x => amplifyColor.BlendAmount = x, 1.0f, fadeOut);
                yield return new WaitForSeconds(fadeOut);
            }

            float fadeIn = 0.5f;
            // Set to 1 before the swap so the new LUT starts invisible.
            amplifyColor.BlendAmount = 1.0f;
            amplifyColor.LutTexture = filter;
            // Fades to the saved intensity; for example, intensity 0.8 ends at BlendAmount 0.2.
            DOTween.To(() => amplifyColor.BlendAmount, x => amplifyColor.BlendAmount = x, (1.0f - App.CurrentSaveData.filterIntensity), fadeIn);
            yield return new WaitForSeconds(fadeIn);
            // The enabled state follows the saved filterName rather than the filter argument.
            amplifyColor.enabled = (App.CurrentSaveData.filterName != string.Empty);
        }

        /// <summary>
        /// Linear search on the exact, case-sensitive texture name; the first match wins.
        /// </summary>
        private Texture GetFilterByName(string filterName)
        {
            for (int i = 0; i < lutFilters.Count; i++)
            {
                Texture filter = lutFilters[i];
                if (filter.name.Equals(filterName))
                {
                    return filter;
                }
            }
            return null;
        }
    }
}
