/*
 * Handles pan, pinch-zoom and horizontal swipe input on a preview panel, plus the fade of a
 * screenshot frame and name tag used in save mode. Update skips input while a popup, the help
 * tutorial, a screenshot animation or lockControls is active. Otherwise it eases zoom toward
 * targetZoom and reads touches, or in the editor with Z held, mouse drag and scroll. LateUpdate
 * applies zoom as the panel's scale and then clamps its position between the leftBottom and
 * rightTop markers. ZoomOut tweens back to zoom 1 at a fixed height, then fades the frame in or
 * out depending on save mode.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;
using Rallavio.UI.Popups;
using System.Collections.Generic;

public class PreviewPanel : MonoBehaviour {

    /// <summary>
    /// Range that pinch and scroll zoom are clamped to.
    /// </summary>
    const float MAX_ZOOM = 2.5f;
    const float MIN_ZOOM = 0.5f;

    //Setup
    public bool isEditBox;
    public bool isSaveMode { get; set; }
    public Rallavio.App app;
    public RectTransform rootPanel;
    public RectTransform leftBottom, rightTop;
    public List<Image> imgFrameScreenshot;
    public InputField inputSlotName;
    public Text textSlotName, textSlotNamePlaceholder;
    public HelpPanel helpPanel;

    // Gesture Validator
    public GestureValidator gestureValidator;

    //Name Tag
    public Sprite sptNameTag2d, sptNameTag3d;
    /// <summary>
    /// Text length at the previous OnEnterText call, used to tell typing from deleting.
    /// </summary>
    public int inputNameLenght = 0;

    public bool lockControls = false;

    #region Zoom Out
    bool zoomOut = false;
    const float zoomOutDampening = 0.05f;
    const float zoomOutTargetZoom = 1f;
    #endregion

    /// <summary>
    /// Each enable starts at zoom 1 with no easing.
    /// </summary>
    private void OnEnable() {
        targetZoom = 1;
        zoom = 1;
    }
    private void OnDisable() {
    }

    public void Initialize(string slotName) {
        ZoomOut(false);
        isEditBox = true;
        inputSlotName.text = slotName;

        if (Rallavio.Settings.IsPreview  && Rallavio.Settings.Use2DInterface) {
            inputSlotName.GetComponent<Image>().sprite = sptNameTag2d;
        }
        else {
            inputSlotName.GetComponent<Image>().sprite = sptNameTag3d;
        }
        // A zero duration applies the frame fade at once.
        FadeFrameScreenshot(0);

    }

    // Main UI variables
    float targetZoom = 1, zoom = 1;
    /// <summary>
    /// hasOneTouch and hasTwoTouches mark whether a gesture's start values have been recorded.
    /// hasTwoTouches is shared by the editor mouse drag and the two-finger gesture.
    /// </summary>
    bool hasOneTouch;
    bool hasTwoTouches;
    Vector2 panelStartPosition;
    Vector2 dragStartPosition;
    float startTouchX;
    float zoomStartValue;
    float zoomStartDist;

    private void Update() {
        if (Rallavio.UI.Popups.PopupManager.Instance.IsBusy) {
            return;
        }

        if (helpPanel.IsBusy) {
            return;
        }

        if (app.screenshotControl.generatingAnim) {
            return;
        }

        if (lockControls)
            return;

        //Zoom
        zoom = Mathf.Lerp(zoom, targetZoom, Time.deltaTime * 20);

        //Update Controls
        if (Application.isEditor && Input.GetKey(KeyCode.Z) && !isSaveMode) {
            UpdateEditorControls();
        }
        else {
            UpdateImageRotation();
            UpdateDrag();
        }
    }

    void LateUpdate() {
        if (enabled || zoomOut) {
            rootPanel.transform.localScale = Vector3.one * zoom;
            CheckBounds();
        }
    }

    public void FadeFrameScreenshot(float time = 0.5f) {
        // Fades to full alpha in save mode and to zero otherwise. Images are activated first so a
        // fade-in is visible, and OnFadeHideFrame deactivates the transparent ones afterwards.
        float target = (isSaveMode) ? 1 : 0;

        for(int i = 0; i < imgFrameScreenshot.Count; i++) {
            Image img = imgFrameScreenshot[i];
            img.gameObject.SetActive(true);
            DOTween.ToAlpha(()=> img.color, x => img.color = x, target, time);
        }
        DOTween.ToAlpha(() => textSlotNamePlaceholder.color, x => textSlotNamePlaceholder.color = x, target, time);
        DOTween.ToAlpha(() => textSlotName.color, x =>  textSlotName.color = x, target, time).OnComplete(OnFadeHideFrame);
        inputSlotName.transform.SetAsLastSibling();

    }

    void OnFadeHideFrame() {
        Image img = null;
        for (int i = 0; i < imgFrameScreenshot.Count; i++) {
            img = imgFrameScreenshot[i];
            img.gameObject.SetActive((img.color.a > 0));
        }

        // Only the last frame image decides. If it stayed visible, the save mode buttons on the
        // App component of this object are shown.
        if(img != null) {
            if (img.gameObject.activeSelf) {
                GetComponent<Rallavio.App>().ShowSaveModeButtons();
            }
        }
    }

    // Save Panel
    void UpdateEditorControls() {
        if (Rallavio.Settings.IsPreview) {
            return;
        }

        // In the editor, a mouse drag stands in for a two-finger drag. Scrolling by one notch with
        // a positive y delta lowers targetZoom by 0.1.
        if (Input.GetMouseButton(0) && gestureValidator.ValidTouch) {
            if (!hasTwoTouches) {
                hasTwoTouches = true;
                panelStartPosition = rootPanel.anchoredPosition;
                dragStartPosition = GetTouchesCenter();
            }
            UpdateImageDragging();
        }
        else {
            hasTwoTouches = false;
        }

        if (Input.mouseScrollDelta.magnitude > 0) {
            float newZoom = targetZoom - Input.mouseScrollDelta.y * 0.1f;
            newZoom = Mathf.Clamp(newZoom, MIN_ZOOM, MAX_ZOOM);
            targetZoom = newZoom;
            CheckBounds();
        }
    }

    public void ZoomOut(bool isSaveMode = false) {
        this.isSaveMode = isSaveMode;
        float time = 0.3f;
        DOTween.To(()=>targetZoom, x => targetZoom = x, zoomOutTargetZoom, time);
        // The panel's y target is 374 in save mode and 218 otherwise. The completion handler sets
        // the same values directly, so the end state is exact.
        Vector3 vPos = Vector3.up * ((isSaveMode) ? 374 : 218);
        rootPanel.DOAnchorPos(vPos, time).OnComplete(ZoomOutComplete);
    }

    void ZoomOutComplete() {
        Vector3 vPos = Vector3.up * ((isSaveMode) ? 374 : 218);

        targetZoom = zoomOutTargetZoom;
        rootPanel.transform.GetComponent<RectTransform>().anchoredPosition = vPos;
        zoomOut = false;
        FadeFrameScreenshot(0.5f);
    }

    void UpdateImageRotation() {
        if (Input.touchCount == 1 || (Input.GetMouseButton(0) && Input.touchCount == 0)) {
            //If the touch is valid
            if (gestureValidator.ValidTouch) {
                float touchX = (Input.touchCount == 1) ? Input.GetTouch(0).position.x : Input.mousePosition.x;

                if (!hasOneTouch) {
                    hasOneTouch = true;
                    startTouchX = touchX;
                }

                // Integer division: on a 1080-pixel-wide screen the step is 36 pixels.
                float gap = Screen.width / 30;

                float diff = (touchX - startTouchX);
                if(Mathf.Abs(diff) >= gap) {

                    if (Rallavio.Settings.IsPreview) {
                        app.ShowPopupBuyModel();
                    }
                    else {
                        // Dragging right moves to the previous frame and dragging left to the
                        // next. Resetting startTouchX lets one long drag step through several
                        // frames.
                        app.ModelSlideLeftRight(app.currentFrame + ((diff > 0) ? -1 : 1));
                    }
                    startTouchX = touchX;
                }
            }
            else {
                hasOneTouch = false;
            }
        }
        else {
            hasOneTouch = false;
        }
    }

    void UpdatePanelZoom() {
        if (Rallavio.Settings.IsPreview) {
            return;
        }

        // Zoom changes with finger spread relative to screen height. Starting at 1, spreading 540
        // more pixels on a 1080-pixel-tall screen gives 1.5, clamped to 0.5 through 2.5.
        float val = zoomStartValue + (GetTouchesDistance() - zoomStartDist) / Screen.height;
        val = Mathf.Clamp(val, MIN_ZOOM, MAX_ZOOM);
        targetZoom = val ;
        CheckBounds();
    }

    void UpdateDrag() {
        if (Rallavio.Settings.IsPreview) {
            return;
        }
        if (Input.touchCount >= 2 && !isSaveMode && gestureValidator.ValidTouch) {
            // Baselines for distance, zoom, panel position and touch center are taken on the first
            // frame of a two-finger gesture. Later frames are measured against them.
            if (!hasTwoTouches) {
                hasTwoTouches = true;
                zoomStartDist = GetTouchesDistance();
                zoomStartValue = zoom;
                panelStartPosition = rootPanel.anchoredPosition;
                dragStartPosition = GetTouchesCenter();

            }
            UpdateImageDragging();
            UpdatePanelZoom();
        }
        else {
            hasTwoTouches = false;
        }
    }

    void UpdateImageDragging() {
        Vector2 dragPos = GetTouchesCenter();
        Vector2 move = dragPos - dragStartPosition;
        // The panel follows the touch center's pixel movement since the gesture began.
        rootPanel.anchoredPosition = panelStartPosition + move;
        CheckBounds();
    }

    Vector2 GetTouchesCenter() {
        // In the editor the mouse stands in. On devices two touches must exist, which the calling
        // code checks first.
        if (Application.isEditor) {
            return Input.mousePosition;
        }
        return (Input.GetTouch(0).position + Input.GetTouch(1).position) * 0.5f;
    }

    void CheckBounds() {
        // The upper vertical bound rises 500 units per zoom step above 1, so at targetZoom 1.5 it
        // moves up 250. At zoom 1 or below there is no extra room.
        var vZoom = Mathf.Min(0, 1 - targetZoom);

        Vector2 vCenter = rootPanel.position;
        float restrainThreshold = rightTop.position.y; restrainThreshold += (vZoom * -500);
        float restrainThresholdDown = leftBottom.position.y;
        vCenter.y = Mathf.Clamp(vCenter.y, restrainThresholdDown, restrainThreshold);

        //Horizontal
        float thresholdBounds = rightTop.position.x;
        float thresholdBoundsLeft = leftBottom.position.x;

        vCenter.x = Mathf.Clamp(vCenter.x, thresholdBoundsLeft, thresholdBounds);


        rootPanel.position = vCenter;
    }

    float GetTouchesDistance() {
        return Vector2.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
    }

    public void OnEnterText() {
        if(inputSlotName.text.Length > 0) {
            // The sound plays only when the text grew and save mode is on, so deleting is silent.
            if(inputSlotName.text.Length > inputNameLenght) {
                if (isSaveMode) {
                    SoundManager.EnterTextEvent();
                }
            }
        }

        inputNameLenght = inputSlotName.text.Length;
    }

}
