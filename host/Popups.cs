// Not Unity: the scene's popups. The PopupManager under the canvas holds a prefab of every popup
// it shows: an inactive child with the popup's panel, its texts (static ones translated by
// AutoTranslate from the object's name), the UI its fields name, and buttons wired to its handlers.
using System.Collections.Generic;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.Popups;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Host
{
    public partial class MainScene
    {
        /// <summary>
        /// Assigned once in BuildPopups.
        /// </summary>
        public PopupManager PopupManager { get; private set; }

        /// <summary>
        /// Creates the PopupManager with its click-blocking image, builds each popup as an inactive
        /// prefab through Popup, and then fills every popup once all their buttons exist.
        /// </summary>
        partial void BuildPopups()
        {
            PopupManager = SceneKit.Add<PopupManager>("PopupManager", Canvas);
            // lockClick is Set before the manager's Fill runs.
            PopupManager.Set("lockClick", SceneKit.Add<Image>("LockClick", PopupManager.transform)).Fill();

            // No title keys are passed, so the tip gets no translated labels from Popup. Its three
            // pages come from contentList.
            TipWelcome tip = Popup<TipWelcome>("welcomeTipPrefab");
            tip.contentList = new List<Sprite> { Blank("tip_0"), Blank("tip_1"), Blank("tip_2") };
            tip.Set("spriteToggleON", Blank("toggle_on")).Set("spriteToggleOFF", Blank("toggle_off"));
            // The previous and next buttons start inactive. Their GameObjects, not the Buttons,
            // are stored in the tip.
            tip.Set("btnPrev", Btn(tip, "BtnPrev", tip.ClickPrev, false).gameObject);
            tip.Set("btnNext", Btn(tip, "BtnNext", tip.ClickNext, false).gameObject);
            // The toggle runs the manager's ToggleWelcomeTips, not a handler on the tip. Its Image
            // goes to imgToggle, and it holds a translated label.
            Button toggle = Btn(tip, "Toggle", PopupManager.ToggleWelcomeTips, false);
            tip.Set("imgToggle", toggle.gameObject.AddComponent<Image>());
            Label(toggle, "tip_dont_show_again");
            Btn(tip, "BtnClose", tip.ClickClose);

            // The first string is the PopupManager field name, spelled as that field is, such as
            // poupRatePrefab. Any remaining strings are label keys.
            PopupRate rate = Popup<PopupRate>("poupRatePrefab", "popup_rate_title");
            Btn(rate, "BtnConfirm", rate.ClickRate);
            Btn(rate, "BtnClose", rate.ClickClose);

            PopupCapture capture = Popup<PopupCapture>("poupCapturePrefab", "popup_capture_title");
            Btn(capture, "BtnFullSize", capture.ClickFullSize);
            Btn(capture, "BtnHalfSize", capture.ClickHalfSize);
            Btn(capture, "BtnTransparent", capture.ClickTransparent);
            Btn(capture, "BtnGIF", capture.ClickGIF);
            Btn(capture, "BtnClose", capture.ClickClose);

            PopupReset reset = Popup<PopupReset>("poupResetPrefab", "popup_reset_title");
            Btn(reset, "BtnConfirm", reset.ClickConfirm);
            Btn(reset, "BtnClose", reset.ClickClose);

            PopupDiscardChanges discard = Popup<PopupDiscardChanges>("poupDiscardPrefab", "popup_discard_title");
            Btn(discard, "BtnConfirm", discard.ClickConfirm);
            Btn(discard, "BtnClose", discard.ClickClose);

            PopupDeleteFiles delete = Popup<PopupDeleteFiles>("poupDeleteFilesPrefab", "popup_delete_files_title");
            Btn(delete, "BtnConfirm", delete.ClickConfirm);
            Btn(delete, "BtnClose", delete.ClickClose);

            // No buttons are wired for this popup.
            Popup<PopupDownload>("popupDownloadPrefab", "popup_download_title");

            PopupParentalGate gate = Popup<PopupParentalGate>("popupParentalGatePrefab", "parental_gate_title");
            Btn(gate, "BtnConfirm", gate.ClickConfirm);
            Btn(gate, "BtnClose", gate.ClickClose);

            PopupUnlockModel unlock = Popup<PopupUnlockModel>("popupUnlockModelPrefab", "popup_unlock_model_title");
            Btn(unlock, "BtnConfirm", unlock.ClickConfirm);
            Btn(unlock, "BtnClose", unlock.ClickClose);

            PopupBuyModel buyModel = Popup<PopupBuyModel>("popupBuyModelPrefab");
            Btn(buyModel, "BtnConfirm", buyModel.ConfirmClick);
            Btn(buyModel, "BtnClose", buyModel.CancelClick);

            PopupModelBought bought = Popup<PopupModelBought>("popupModelBoughtPrefab", "popup_model_bought_title");
            Btn(bought, "BtnClose", bought.ClickClose);

            // Two separate PopupLoading objects of the same type, each stored in its own manager
            // field with its own label.
            Popup<PopupLoading>("popupLoadingPrefab", "popup_loading");
            Popup<PopupLoading>("popupWaitPrefab", "popup_wait");

            // Two keys give this popup two translated labels, presumably a title and a
            // description.
            PopupIAPPallets pallets = Popup<PopupIAPPallets>("popupIapPalletsPrefab", "popup_iap_pallet_title", "popup_iap_pallet_desc");
            Btn(pallets, "BtnConfirm", pallets.ClickConfirm);
            Btn(pallets, "BtnClose", pallets.ClickClose);

            PopupIAPShelfSlots shelfSlots = Popup<PopupIAPShelfSlots>("popupIapShelfSlotsPrefab", "popup_iap_shelf_title", "popup_iap_shelf_desc");
            Btn(shelfSlots, "BtnClose", shelfSlots.ClickClose);

            PopupRewardVideo video = Popup<PopupRewardVideo>("popupRewardVideoPrefab", "popup_reward_video_title");
            Btn(video, "BtnConfirm", video.ClickConfirm);
            Btn(video, "BtnClose", video.ClickClose);

            PopupRewardGems gems = Popup<PopupRewardGems>("popupRewardGemsPrefab", "popup_reward_gems_title");
            Btn(gems, "BtnClose", gems.ClickClose);

            PopupGemsTutorial gemsTutorial = Popup<PopupGemsTutorial>("popupGemsTutorialPrefab", "popup_gems_tutorial_message");
            Btn(gemsTutorial, "BtnClose", gemsTutorial.ClickClose);

            PopupShareInGallery share = Popup<PopupShareInGallery>("popupShareInGalleryPrefab", "popup_share_gallery_title");
            Btn(share, "BtnConfirm", share.ClickConfirm);
            Btn(share, "BtnClose", share.ClickClose);

            // This yes/no message and the OK-only one below share the PopupMessage type. The
            // OK-only one has just a confirm button.
            PopupMessage yesNo = Popup<PopupMessage>("popupMessageYesNoPrefab");
            Btn(yesNo, "BtnConfirm", yesNo.ClickYesOk);
            Btn(yesNo, "BtnClose", yesNo.ClickClose);

            PopupMessage ok = Popup<PopupMessage>("popupMessageOkPrefab");
            Btn(ok, "BtnConfirm", ok.ClickYesOk);

            PopupOverrideUserData overrideUser = Popup<PopupOverrideUserData>("popupOverrideUserDataPrefab", "popup_override_user_title", "popup_override_user_message");
            // The override popup's UserInfoView is added and filled directly, without the Script
            // helper.
            overrideUser.Set("userInfoView", SceneKit.Add<UserInfoView>("UserInfoView", overrideUser.transform).Fill());
            Btn(overrideUser, "BtnConfirm", overrideUser.ClickConfirm);
            Btn(overrideUser, "BtnClose", overrideUser.ClickClose);

            PopupBuyPortifolioSlot buySlot = Popup<PopupBuyPortifolioSlot>("popupBuyPortifolioSlotPrefab", "popup_buy_slot_title");
            Btn(buySlot, "BtnGems", buySlot.OnClickBuyWithGems);
            Btn(buySlot, "BtnIAP", buySlot.OnClickBuyWithIAP);
            Btn(buySlot, "BtnClose", buySlot.OnClickCancel);

            PopupBuyFeatures buyFeature = Popup<PopupBuyFeatures>("popupBuyFeaturesPrefab");
            Btn(buyFeature, "BtnConfirm", buyFeature.OnClickBuy);
            Btn(buyFeature, "BtnClose", buyFeature.ClickClose);

            // Passing true is needed because every popup was added inactive. Fill runs only after
            // each popup's children have been created.
            foreach (PopupBase popup in PopupManager.GetComponentsInChildren<PopupBase>(true))
            {
                popup.Fill();
            }
        }

        /// <summary>An inactive popup prefab under the PopupManager: the panel image PopupBase fades and its static texts.</summary>
        T Popup<T>(string field, params string[] texts) where T : PopupBase
        {
            // The field name doubles as the object name. The popup is added inactive, gets the
            // panel Image, and gets one AutoTranslate label per key, in the order given.
            T popup = SceneKit.Add<T>(field, PopupManager.transform, false);
            popup.gameObject.AddComponent<Image>();
            foreach (string key in texts)
            {
                Label(popup, key);
            }
            PopupManager.Set(field, popup);
            return popup;
        }
    }
}
