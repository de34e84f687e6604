// Not Unity: the online gallery under the store: GalleryView with its item prefabs, category
// scroll, full-screen view, slot selector, sorting, paging, ranking and user lists.
using Rallavio.UI.Gallery;
using Rallavio.UI.Gallery.Paging;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Gallery.Users;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        public GalleryView Gallery { get; private set; }

        partial void BuildGallery()
        {
            Gallery = Script<GalleryView>("GalleryView", Store.transform, false);
            Store.galleryView = Gallery;
            GalleryViewItem item = Script<GalleryViewItem>("GalleryItem", Gallery.transform, false);
            item.gameObject.AddComponent<Button>().onClick.AddPersistentListener(item.OnClick);
            Gallery.Set("itemPrefab", item)
                .Set("emptySlotPrefab", Script<GalleryEmptyItem>("EmptyItem", Gallery.transform, false))
                .Set("categoryScroll", CategoryScroll(Gallery.transform))
                .Set("sotringPanel", Store.topSortingPanel)
                .Set("usersListHeader", Script<UsersListHeaderView>("UsersListHeader", Gallery.transform))
                .Set("userRankingList", Script<UserRankingList>("UserRankingList", Gallery.transform));
            Store.topSortingPanel.Set("galleryView", Gallery);

            GalleryViewFullScreen full = Script<GalleryViewFullScreen>("FullScreen", Gallery.transform);
            Gallery.Set("viewFullScreen", full);
            Gallery.userInfo = Script<UserInfoView>("UserInfo", Gallery.transform);

            SlotSelector selector = SceneKit.Add<ScrollRect>("SlotSelector", Gallery.transform).gameObject.AddComponent<SlotSelector>().Fill();
            selector.GetComponent<ScrollRect>().content = SceneKit.Add<GridLayoutGroup>("Content", selector.transform).GetComponent<RectTransform>();
            Gallery.Set("slotSelector", selector);

            PagingManager paging = Script<PagingManager>("Paging", Gallery.transform);
            ((RectTransform)paging.Get("rtSelection")).gameObject.AddComponent<Image>();
            paging.Set("galleryView", Gallery);
            Gallery.Set("pagingManager", paging);
        }
    }
}
