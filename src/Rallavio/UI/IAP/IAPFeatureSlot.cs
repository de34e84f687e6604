/*
 * A shop slot for a feature item that fades its image in and out with tweens and records whether
 * the feature is unlocked. Setup ignores the store item and only fades in, while FadeOut ends by
 * deactivating the object. SetUnlocked hides the image and passes the flag to EnableColor2.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.IAP
{
	public class IAPFeatureSlot : IAPSlot
	{
		public string ItemID { get; private set; }

		public bool Unlocked { get; private set; }

		internal override void Setup(StoreItem si, float delay = 0f)
		{
			if (image == null)
			{
				image = this.GetComponent<Image>();
			}
			image.DOFade(1f, FADE_IN_TIME).SetDelay(delay).OnUpdate(UpdateImageAlpha).SetEase(Ease.OutQuad);
		}

		protected override void FadeSprites(float alpha, float time)
		{
		}

		public void FadeOut(float delay = 0f)
		{
			image.DOFade(0f, FADE_OUT_TIME).SetDelay(delay).OnUpdate(UpdateImageAlpha).OnComplete(Disable);
		}

		internal override void UpdateDisplay()
		{
		}

		public override void OnClick()
		{
			SetUnlocked(Settings.HasExtraShelfSlots32);
			SetUnlocked(Settings.HasExtraShelfSlots16);
			// Each call overwrites Unlocked, so the last one, designer mode, decides the final
			// state.
			SetUnlocked(Settings.HasDesignerMode);
		}

		internal void SetFeatureId(string itemID)
		{
			ItemID = itemID;
		}

		protected void Disable()
		{
			this.gameObject.SetActive(value: false);
		}

		internal void SetUnlocked(bool unlocked)
		{
			Unlocked = unlocked;
			image.gameObject.SetActive(value: false);
			EnableColor2(unlocked);
		}
    }
}
