/*
 * Presents a sliding panel of save slots for a model and lets the user pick one to store the
 * current model and its picture in. SaveItem loads the model's slot list from disk, marks each
 * slot as free or taken and slides the panel in. Clicking a slot runs SaveDataCoroutine, which
 * rewrites the slot list and writes a resized image; Close then slides the panel out and reports
 * whether a save happened. Horizontal paging snaps the scroll content to whole pages of four
 * slots, driven by drag callbacks and per-frame mouse tracking. Initialize must run before the
 * object is enabled, because OnEnable reads the grid that Initialize finds.
 */
using DG.Tweening;
using Rallavio.Communication.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery
{
    public class SlotSelector : MonoBehaviour
    {
        /// <summary>
        /// Slot columns per page; it sets the page width and the width of the saved preview image.
        /// </summary>
        const int LINE_ITEMS_PER_PAGE = 4;
        /// <summary>
        /// Lowest allowed page index. Pages run from this negative value up to 0 because the
        /// content moves left to show later pages.
        /// </summary>
        [SerializeField] private float numPages = -1;

        private float startPage;
        private float currentPage;
        private float contentTargetPos;
        private float lastMousePosX;
        private float smoothMouseSpeed;

        [SerializeField] private float pageWidth;
        [SerializeField] private float curPage;

        [SerializeField] private Sprite sptAvailable;
        [SerializeField] private Sprite sptOccupied;
        [SerializeField] private Image imgLock;

        [SerializeField] private RectTransform rtContainer;

        private List<SlotSelectorItem> items;
        private ScrollRect scroll;
        private GridLayoutGroup grid;

        private List<SlotSaveData> listSaveData;
        private UploadData uploadData;
        private Action onCloseCallback;
        private Action<bool> onActionCallback;

        /// <summary>
        /// Passed to the action callback on close; it becomes true only after SaveDataCoroutine has
        /// finished.
        /// </summary>
        private bool savedModel;

        /// <summary>
        /// Temporary JPG of the sprite, written by SaveItem and read when the slot image is
        /// resized.
        /// </summary>
        private string imagePathFS;

        public void Initialize()
        {
            scroll = GetComponent<ScrollRect>();
            grid = scroll.content.GetComponent<GridLayoutGroup>();

            startPage = currentPage = 0;

            // Includes inactive children and is sorted by sibling order, so each item's index
            // matches its entry in the slot list on disk.
            items = new List<SlotSelectorItem>(scroll.content.GetComponentsInChildren<SlotSelectorItem>(true));
            items.Sort(SortItems);

            for (int i = 0; i < items.Count; i++)
            {
                items[i].Initialize(this, i);
            }

            // Starts hidden, placed off-screen and deactivated without animation.
            MotionAnimation(false, null, false);
        }

        private void OnEnable()
        {
            numPages = -Settings.NumPagesShelfScreen;
            // Width of one page of four cells with the trailing spacing dropped; cells 200 wide
            // with spacing 20 give 220 * 4 - 20 = 860.
            pageWidth = (grid.cellSize.x + grid.spacing.x) * LINE_ITEMS_PER_PAGE - grid.spacing.x;
        }

        private int SortItems(SlotSelectorItem x, SlotSelectorItem y)
        {
            return x.transform.GetSiblingIndex().CompareTo(y.transform.GetSiblingIndex());
        }

        public void OnBeginDrag()
        {
            startPage = Mathf.Round(scroll.content.anchoredPosition.x / pageWidth);
        }

        public void OnEndDrag()
        {
            SnapToPosition();
        }

        private void Update()
        {
            // Horizontal pointer speed in inches per second (pixels moved this frame, divided by
            // frame time and screen DPI); SnapToPosition reads the last value when the drag ends.
            float deltaSpeed = (Input.mousePosition.x - lastMousePosX) / Time.deltaTime / Screen.dpi;
            smoothMouseSpeed = deltaSpeed;
            lastMousePosX = Input.mousePosition.x;
        }

        private void SnapToPosition()
        {
            Ease ease;
            float snapDur;
            // A release faster than 3 inches per second flips one page in the swipe direction;
            // otherwise the page nearest the current offset is chosen. Page indices are negative,
            // so a rightward swipe (positive speed) moves toward page 0.
            if (Mathf.Abs(smoothMouseSpeed) > 3f)
            {
                currentPage += smoothMouseSpeed > 0 ? 1 : -1;
                ease = Ease.OutQuad;
                snapDur = .3f;
            }
            else
            {
                currentPage = Mathf.Round(scroll.content.anchoredPosition.x / pageWidth);
                ease = Ease.InOutQuad;
                snapDur = .6f;
                Debug.LogFormat("Snap by container position: {0}", currentPage);
            }

            // Keeps the target between the last page (numPages) and the first page (0); with 3
            // shelf pages, a fling from page -3 toward -4 stays at -3.
            currentPage = Mathf.Clamp(currentPage, numPages, 0);
            contentTargetPos = currentPage * pageWidth;

            // The scroll's own velocity and inertia are stopped so they do not fight the tween.
            scroll.velocity = Vector2.zero;
            scroll.inertia = false;
            scroll.content.DOAnchorPosX(contentTargetPos, snapDur).SetEase(ease);
            smoothMouseSpeed = 0;
        }

        internal void LateUpdate()
        {
            curPage = scroll.content.anchoredPosition.x / pageWidth;

            // If the content has been dragged farther from the origin than the page count allows,
            // it is pinned at the last page position and its velocity is cleared.
            if (Mathf.Abs(curPage) > Math.Abs(numPages))
            {
                scroll.content.anchoredPosition = Vector2.right * (numPages * pageWidth);
                scroll.velocity = Vector2.zero;
            }
        }

        internal void SaveItem(UploadData uData, Sprite spt, Action callbackClose, Action<bool> callbackAction)
        {
            uploadData = uData;

            string pathFS = FileUtils.SaveFilePathFS(uploadData.ModelId);

            // Without a save file for the model the selector never opens, and the caller gets
            // false at once.
            if (!File.Exists(pathFS))
            {
                callbackAction(false);
                return;
            }

            onCloseCallback = callbackClose;
            onActionCallback = callbackAction;

            savedModel = false;

            FileUtils.CheckGalleryDirectory();

            imagePathFS = FileUtils.GalleryPathFS + "/downloaded_img.jpg";
            // The sprite's whole texture is encoded, replacing the previous temporary image.
            if (File.Exists(imagePathFS)) File.Delete(imagePathFS);
            File.WriteAllBytes(imagePathFS, spt.texture.EncodeToJPG());

            listSaveData = JsonHelper.Deserialize<List<SlotSaveData>>(File.ReadAllText(pathFS));

            for (int i = 0; i < listSaveData.Count; i++)
            {
                SlotSaveData saveData = listSaveData[i];

                bool isEmpty = string.IsNullOrEmpty(saveData.image);

                // Slots with a saved image show the occupied sprite; save entries beyond the
                // number of slot items are ignored.
                if (items.Count > i) items[i].image.sprite = isEmpty ? sptAvailable : sptOccupied;
            }

            MotionAnimation(true, null);
        }

        internal void OnClickItem(int index)
        {
            // The slot is marked occupied at once, before the save finishes.
            items[index].image.sprite = sptOccupied;

            StartCoroutine(SaveDataCoroutine(index));
        }

        private IEnumerator SaveDataCoroutine(int index)
        {
            // The image path is keyed by model id and slot index; slot 2 of model 15 becomes
            // .../15/2.jpg.
            string finalImage = $"{FileUtils.PersistentDataPathFS}/{uploadData.ModelId}/{index}.jpg";

            // The new slot entry is built from the upload's model JSON, with its upload data
            // cleared and its image pointed at the slot path.
            SlotSaveData newSaveData = JsonHelper.Deserialize<SlotSaveData>(uploadData.ModelData);

            newSaveData.ClearUploadData();
            newSaveData.image = finalImage;

            yield return new WaitForEndOfFrame();

            if (listSaveData != null && listSaveData.Count > index && newSaveData != null)
            {
                listSaveData[index] = newSaveData;
            }

            listSaveData[index] = newSaveData;

            // The whole slot list is rewritten, so the other slots keep their entries.
            File.WriteAllText(FileUtils.SaveFilePathFS(uploadData.ModelId), JsonHelper.Serialize(listSaveData));

            yield return new WaitForEndOfFrame();

            // The preview is resized to a quarter of the screen width, the width of one slot
            // column.
            ImageHelper.ResizeImage(imagePathFS, Screen.width / LINE_ITEMS_PER_PAGE, finalImage);

            yield return new WaitForSeconds(0.2f);

            savedModel = true;

            Close();
        }

        public void OnClickCancel()
        {
            Close();
        }

        private void Close()
        {
            listSaveData = null;
            uploadData = null;

            // onCloseCallback is copied because the field is cleared below, before the hide
            // animation ends; onActionCallback and savedModel are read only when the animation
            // completes.
            Action onClose = onCloseCallback;
            Action closeCallback = () =>
            {
                if (onClose != null) onClose();
                if (onActionCallback != null) onActionCallback(savedModel);
            };

            MotionAnimation(false, closeCallback);

            onCloseCallback = null;
        }

        private void MotionAnimation(bool show, Action callback = null, bool animate = true)
        {
            // An animated change first jumps to the opposite state, so the slide always runs the
            // full distance between hidden and shown.
            if (animate)
            {
                MotionAnimation(!show, null, false);
            }

            float lockFade = show ? .7f : .4f;
            float alpha = show ? .7f : 0;
            // Hidden means the container sits one container height up from its shown position and
            // the lock overlay is transparent.
            float yTarget = show ? 0 : rtContainer.sizeDelta.y;
            // The object stays active during the transition; the completion callback leaves it
            // active only when shown.
            gameObject.SetActive(true);

            TweenCallback onAnimComplete = () =>
            {
                if(callback != null) callback();

                gameObject.SetActive(show);
            };

            // Running tweens are completed and killed so that a new show or hide does not overlap
            // an old one.
            rtContainer.DOKill(true);
            imgLock.DOKill(true);

            if (animate)
            {
                var ease = Ease.InOutQuad;
                imgLock.DOFade(alpha, lockFade).SetEase(ease);
                rtContainer.DOAnchorPosY(yTarget, lockFade).SetEase(ease).OnComplete(onAnimComplete);
            }
            else
            {
                var col = imgLock.color;
                col.a = alpha;
                imgLock.color = col;

                var pos = rtContainer.anchoredPosition;
                pos.y = yTarget;
                rtContainer.anchoredPosition = pos;

                onAnimComplete();
            }
        }
    }
}
