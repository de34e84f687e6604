// Not Unity: the online gallery under the store: GalleryView with its item prefabs in the items
// scroll, category scroll, full-screen view with its buttons, slot selector with a slot for each
// shelf slot, sorting buttons, page buttons, the ranking list and the user header.
using Rallavio;
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Paging;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gallery.Sorting;
using Rallavio.UI.Gallery.Users;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>
        /// Assigned once in BuildGallery.
        /// </summary>
        public GalleryView Gallery { get; private set; }

        /// <summary>
        /// Runs last in BuildAll. It needs Store and its topSortingPanel, ProfileManager from
        /// BuildCore, and SettingsPanel's userInfoView.
        /// </summary>
        partial void BuildGallery()
        {
            // The gallery starts inactive under the Store, and the Store is given a reference to
            // it.
            Gallery = Script<GalleryView>("GalleryView", Store.transform, false);
            Store.galleryView = Gallery;
            // The items container is the content of the itemsScroll that Fill created. Both the
            // item prefab and the empty-slot prefab are inactive children of it.
            Transform items = ((ScrollRect)Gallery.Get("itemsScroll")).content;
            GalleryViewItem item = Script<GalleryViewItem>("GalleryItem", items, false);
            item.gameObject.AddComponent<Button>().onClick.AddPersistentListener(item.OnClick);
            item.Set("sptLikeOn", Blank("like_on")).Set("sptLikeOff", Blank("like_off"))
                .Set("sptDownloadOn", Blank("download_on")).Set("sptDownloadOff", Blank("download_off"));
            // btnBuySlot is a Transform field, and the actual Button is a child created under it.
            Btn((Transform)Gallery.Get("btnBuySlot"), "BtnBuySlot", Gallery.OnClickBuySlot);
            // Each key must match a GalleryView field as spelled, including sotringPanel. The
            // userInfo view is given a null click, so it gets no Button.
            Gallery.Set("itemPrefab", item)
                .Set("emptySlotPrefab", Script<GalleryEmptyItem>("EmptyItem", items, false))
                .Set("categoryScroll", CategoryScroll(Gallery.transform))
                .Set("sotringPanel", Store.topSortingPanel)
                .Set("userInfo", UserInfo("MyProfile", Gallery.transform, null))
                .Set("usersListHeader", UsersHeader())
                .Set("userRankingList", RankingList());
            Btn((Component)Gallery.Get("userInfo"), "BtnEditProfile", Gallery.OnClickEditProfile);
            ((System.Collections.Generic.List<UserInfoView>)ProfileManager.Get("uivList")).AddRange(new[] { (UserInfoView)Gallery.Get("userInfo"), (UserInfoView)SettingsPanel.Get("userInfoView") });
            // The back button is a child of the title container that Fill left in
            // rtTitleContainer.
            Btn((Component)Gallery.Get("rtTitleContainer"), "BtnBack", Gallery.OnBackToCategoryClick);
            Gallery.Set("viewFullScreen", FullScreen());
            Gallery.Set("slotSelector", Selector());
            Gallery.Set("pagingManager", Paging());

            GallerySortingPanel sorting = Store.topSortingPanel.Set("galleryView", Gallery);
            ((Image)sorting.Get("btnShow")).gameObject.AddComponent<Button>().onClick.AddPersistentListener(sorting.OnClickShow);
            // A single Selection object is shared by every sort button through rtSelection.
            Transform selection = SceneKit.Obj("Selection", sorting.containerButtons).transform;
            // One button for each GalleryView.Sorting value, named "Sort_" plus that value's name.
            foreach (GalleryView.Sorting s in System.Enum.GetValues(typeof(GalleryView.Sorting)))
            {
                GallerySortingButton button = Script<GallerySortingButton>("Sort_" + s, sorting.containerButtons);
                button.Set("sorting", s).Set("panel", sorting).Set("rtSelection", selection);
                button.gameObject.AddComponent<Button>().onClick.AddPersistentListener(button.OnClick);
            }
        }

        /// <summary>A user's icon, name and position; a tap opens their uploads when the click is given.</summary>
        static UserInfoView UserInfo(string name, Transform parent, System.Func<UserInfoView, UnityEngine.Events.UnityAction> click, bool active = true)
        {
            // The click argument is a factory that receives the new view, so the handler can be
            // the view's own method, as in the ranking list's rows. A null factory means no Button
            // is added.
            UserInfoView view = Script<UserInfoView>(name, parent, active);
            if (click != null) view.gameObject.AddComponent<Button>().onClick.AddPersistentListener(click(view));
            return view;
        }

        GalleryViewFullScreen FullScreen()
        {
            // The author view's factory ignores the view and returns the full-screen view's own
            // OnClickUsersProfile.
            GalleryViewFullScreen full = Script<GalleryViewFullScreen>("FullScreen", Gallery.transform);
            full.Set("profileView", UserInfo("Author", full.transform, v => full.OnClickUsersProfile))
                .Set("sptShareOn", Blank("share_on")).Set("sptShareOff", Blank("share_off"));
            // Close, like and download go under buttonsContainer. Upload, enable and delete go
            // under a separate container that Fill provided.
            Component buttons = (Component)full.Get("buttonsContainer");
            Btn(buttons, "BtnClose", full.OnClickHide);
            Btn(buttons, "BtnLike", full.OnClickLike);
            Btn(buttons, "BtnDownload", full.OnClickDownload);
            Component portfolio = (Component)full.Get("buttonsPortifolioContainer");
            Btn(portfolio, "BtnUpload", full.OnClickUpload);
            Btn(portfolio, "BtnEnable", full.OnClickEnable);
            Btn(portfolio, "BtnDelete", full.OnClickDeletePortifolio);
            ((Button)full.Get("btnHighlight")).onClick.AddPersistentListener(full.OnHighlightClick);
            ((Button)full.Get("btnAdmDelete")).onClick.AddPersistentListener(full.OnClickAdmDelete);
            return full;
        }

        SlotSelector Selector()
        {
            // The SlotSelector sits on a ScrollRect whose content is the RectTransform of a new
            // GridLayoutGroup.
            SlotSelector selector = SceneKit.Add<ScrollRect>("SlotSelector", Gallery.transform).gameObject.AddComponent<SlotSelector>().Fill();
            selector.GetComponent<ScrollRect>().content = SceneKit.Add<GridLayoutGroup>("Content", selector.transform).GetComponent<RectTransform>();
            // Builds 16 times MAX_SHELF_PAGES slots; for example, 2 pages would give 32. The slot
            // components are not filled.
            for (int i = 0; i < FigurmoGlobalSettings.MAX_SHELF_PAGES * 16; i++)
            {
                SlotSelectorItem slot = SceneKit.Add<Image>("Slot" + i, selector.GetComponent<ScrollRect>().content).gameObject.AddComponent<SlotSelectorItem>();
                slot.gameObject.AddComponent<Button>().onClick.AddPersistentListener(slot.OnClick);
            }
            Btn(selector, "BtnCancel", selector.OnClickCancel);
            return selector;
        }

        PagingManager Paging()
        {
            // Fill provides rtSelection, which gets an Image here.
            PagingManager paging = Script<PagingManager>("Paging", Gallery.transform);
            ((RectTransform)paging.Get("rtSelection")).gameObject.AddComponent<Image>();
            Transform buttons = (Transform)paging.Get("rtButtonsContainer");
            // Makes one page button: a Text that also carries a PageButton and a Button whose
            // click runs that PageButton's OnClick.
            System.Func<string, Text> page = name =>
            {
                Text text = SceneKit.Add<Text>(name, buttons);
                PageButton button = text.gameObject.AddComponent<PageButton>();
                text.gameObject.AddComponent<Button>().onClick.AddPersistentListener(button.OnClick);
                return text;
            };
            // The buttons are made in this order under rtButtonsContainer: first, a spacer, three
            // centre buttons, a spacer, then last.
            paging.Set("firstPageButton", page("First"));
            paging.Set("firstPageSpacer", SceneKit.Add<Text>("FirstSpacer", buttons));
            // The three centre buttons are appended to the list Fill left in centerPageButtons.
            for (int i = 0; i < 3; i++) ((System.Collections.Generic.List<Text>)paging.Get("centerPageButtons")).Add(page("Center" + i));
            paging.Set("lastPageSpacer", SceneKit.Add<Text>("LastSpacer", buttons));
            paging.Set("lastPageButton", page("Last"));
            ((Button)paging.Get("btnNext")).onClick.AddPersistentListener(paging.OnClickNextPage);
            ((Button)paging.Get("btnPrev")).onClick.AddPersistentListener(paging.OnClickPrevPage);
            // Set returns the PagingManager, so this both sets galleryView and returns the
            // finished object.
            return paging.Set("galleryView", Gallery);
        }

        UsersListHeaderView UsersHeader()
        {
            UsersListHeaderView header = Script<UsersListHeaderView>("UsersListHeader", Gallery.transform);
            // The header's user view has no click handler. Only the like image gets a Button.
            header.Set("userInfoView", UserInfo("User", header.transform, null))
                .Set("sptLikeOn", Blank("like_on")).Set("sptLikeOff", Blank("like_off"));
            ((Image)header.Get("imgBtnLike")).gameObject.AddComponent<Button>().onClick.AddPersistentListener(header.OnClickLike);
            Btn(header, "BtnClose", header.OnClickClose);
            return header;
        }

        UserRankingList RankingList()
        {
            UserRankingList list = Script<UserRankingList>("UserRankingList", Gallery.transform);
            // The row prefab is built inactive inside rtContent. Each row's Button opens that
            // row's own portfolio through the factory.
            list.Set("userInfoPrefab", UserInfo("UserRow", (Transform)list.Get("rtContent"), v => v.OnClickShowPortifolio, false));
            Btn((Component)list.Get("btnBack"), "BtnBack", list.OnClickBack);
            ((Image)list.Get("imgBtnToggleRanking")).gameObject.AddComponent<Button>().onClick.AddPersistentListener(list.OnClickToggleRanking);
            return list;
        }
    }
}
