/*
 * Runs a looping help tutorial. Opening it dims a background, moves the help button under a
 * tutorial parent and starts a coroutine. That coroutine shows one text image at a time and lifts
 * the matching container into the tutorial container for three seconds each. Closing puts the
 * button and each container back from ContainerConfig layout snapshots. While the tutorial is open
 * the lock object is active, which IsBusy reports. On a first edit the tutorial cannot be closed
 * until one full loop has played; it then highlights the help button and closes itself.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// HelpPanel: Behaviour of the help tutorial
/// </summary>
public class HelpPanel : MonoBehaviour {


    public GameObject content;

    [SerializeField] private Transform btnHelp;
    [SerializeField] private Image imgBtnHelp;
    /// <summary>
    /// Snapshot of a RectTransform's parent, sibling order, position, scale, anchors and offsets.
    /// Restore writes all of them back, so a container can be reparented freely and then returned
    /// exactly. The transform passed in must be a RectTransform.
    /// </summary>
    [Serializable]
    public struct ContainerConfig {
        public RectTransform rt;
        public Transform parent;
        public int siblingIndex;
        public Vector2 anchoredPosition;
        public Vector3 localScale;
        public Vector2 anchorMax;
        public Vector2 anchorMin;
        public Vector2 offsetMax;
        public Vector2 offsetMin;
        public ContainerConfig(Transform t) {
            parent = t.parent;
            siblingIndex = t.GetSiblingIndex();
            rt = t as RectTransform;
            anchoredPosition = rt.anchoredPosition;
            localScale = rt.localScale;
            anchorMax = rt.anchorMax;
            anchorMin = rt.anchorMin;
            offsetMax = rt.offsetMax;
            offsetMin = rt.offsetMin;
        }
        public void Restore() {
            rt.SetParent(parent);
            rt.SetSiblingIndex(siblingIndex);
            rt.anchoredPosition = anchoredPosition;
            rt.localScale = localScale;
            rt.anchorMax = anchorMax;
            rt.anchorMin = anchorMin;
            rt.offsetMax = offsetMax;
            rt.offsetMin = offsetMin;
        }
    }
    /// <summary>
    /// Captured on the first open. A default struct has a null parent, which marks the snapshot as
    /// not yet taken.
    /// </summary>
    private ContainerConfig btnHelpConfig;
    [SerializeField] private Transform btnHelpParentTutorial;

    [SerializeField] private Transform[] textImages;
    [SerializeField] private GameObject[] containers;
    [SerializeField] private List<ContainerConfig> configs;
    [SerializeField] private GameObject tutorialLock;
    [SerializeField] private RectTransform tutorialContainer;
    private bool isShowing;
    private int index;
    /// <summary>
    /// Identifies the running Show session. Each open picks a new random non-negative id and
    /// closing sets -1, so a coroutine from an earlier session leaves its loop when it next wakes.
    /// </summary>
    private int showID = -1;
    public bool loopCompleted;
    public bool IsBusy { get { return tutorialLock.activeSelf; } }

    internal void Start() {
        foreach(var t in textImages) {
            t.gameObject.SetActive(false);
        }
        tutorialLock.SetActive(false);
        content.SetActive(false);
        imgBtnHelp = btnHelp.GetComponent<Image>();
    }

    public void ShowHideHelp() {

        // On a first edit, opening hides the button fill, and a close request is ignored until a
        // full loop has played.
        if (Rallavio.Settings.FirstEdit) {
            if(!isShowing) {
                loopCompleted = false;
                HideButton();
            }else if(isShowing && !loopCompleted) {
                return;
            }
        }

        SoundManager.EditHelpClick();
        //Retrieves configurations to configs list
        if (configs == null || configs.Count == 0) {
            // Built lazily, and only if the serialized list is empty. textImages, containers and
            // configs are indexed in parallel, so they need equal lengths.
            configs = new List<ContainerConfig>();
            for(int i = 0; i < containers.Length; i++) {
                configs.Add(new ContainerConfig(containers[i].transform));
            }
        }

        if (btnHelpConfig.parent == null) {
            btnHelpConfig = new ContainerConfig(btnHelp);
        }

        if (!isShowing) {
            btnHelp.SetParent(btnHelpParentTutorial);
            isShowing = true;
            index = 0;
            showID = UnityEngine.Random.Range(0, int.MaxValue);
            FadeBackground(true);
            StartCoroutine(Show(showID));
        }
        else {
            isShowing = false;
            btnHelpConfig.Restore();
            for(int i = 0; i < textImages.Length; i++) {
                textImages[i].gameObject.SetActive(false);
                configs[i].Restore();
            }
            showID = -1;
            FadeBackground(false);
            StopCoroutine("Show");
        }
    }

    void FadeBackground(bool show) {
        tutorialLock.SetActive(show);
        content.gameObject.SetActive(true);
        Image bg = content.GetComponent<Image>();

        Color col = bg.color;
        // The starting alpha is set explicitly so the 0.3-second tween runs from 0 to 0.75 when
        // opening and from 0.75 to 0 when closing.
        col.a = (show)? 0 : 0.75f;
        bg.color = col;

        bg.DOFade((show) ? 0.75f : 0, 0.3f).OnComplete(DisableLock);
    }
    void DisableLock() {
        Image bg = content.GetComponent<Image>();
        // Runs after each fade. Content is hidden only once it is fully transparent, so it stays
        // visible after opening.
        if (bg.color.a <= 0) {
            content.SetActive(false);
        }
    }


    System.Collections.IEnumerator Show(int id) {
        // Waits out the 0.3-second background fade.
        yield return new WaitForSeconds(0.3f);

        while(isShowing && showID == id) {
            for(int i = 0; i < textImages.Length; i++) {
                textImages[i].gameObject.SetActive((index == i));
                containers[i].transform.SetParent((index == i) ? tutorialContainer : configs[i].parent );
            }
                // With three images, the coroutine shows 0, 1 and 2. After showing 2 the index
                // wraps to 0, so loopCompleted is set after the third three-second wait.
                index++;
                index %= textImages.Length;
            SoundManager.EditHelpSwitchState();
            yield return new WaitForSeconds(3);

            //Tutorial Loop
            if(index == 0) {
                loopCompleted = true;
                if (Rallavio.Settings.FirstEdit) {
                    Rallavio.Settings.FirstEdit = false;
                    HighlightButton();
                }
            }

        }
    }

    void HideButton() {
        imgBtnHelp.fillAmount = 0;
    }
    
    void HighlightButton() {
        float time = 0.5f;

        // Fills the button over 0.5 s, then punches its scale. When the punch ends, CloseTutorial
        // calls ShowHideHelp two seconds later, and it now closes because FirstEdit was cleared.
        imgBtnHelp.DOFillAmount(1, time);
        RectTransform rt = imgBtnHelp.transform as RectTransform;
        rt.DOPunchScale(Vector3.one * 2, 0.5f, 1).SetEase(Ease.OutQuad).SetDelay(time).OnComplete(CloseTutorial);
    }
    void CloseTutorial() {
        Invoke("ShowHideHelp", 2);
        Debug.Log("Close Tutorial");
    }
}
