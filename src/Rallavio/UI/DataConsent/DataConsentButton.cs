/*
 * One answer button on the consent panel: it shows its selected state by fading its image and
 * tinting its labels, and sends clicks back to the owning DataConsentPanel.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections.Generic;

namespace Rallavio.UI.DataConsent
{
	public class DataConsentButton : MonoBehaviour
	{
		[SerializeField] private Image imgSprite;
		[SerializeField] private Text txtLabel;

		public bool visible = false;

		private bool adjustSize = false;
		private DataConsentPanel dataConsent;

		internal void Setup(DataConsentPanel panel, bool adjustImageSize=false)
		{
			dataConsent = panel;
			adjustSize = adjustImageSize;
			Show(false, false);
		}

		/// <summary>
		/// Moves the button vertically to line up with its label's world y, and when requested
		/// widens the image to the label width plus 60.
		/// </summary>
		internal void AdjustPosition()
		{
			if(txtLabel != null)
			{
				RectTransform rt = transform as RectTransform;
				Vector3 newPos = rt.position;
				newPos.y = txtLabel.rectTransform.position.y;
				rt.position = newPos;

				if(adjustSize) imgSprite.rectTransform.SetWidth(txtLabel.rectTransform.GetWidth() + 60.0f);
			}
		}

		public void OnClick()
		{
			dataConsent.OnClickButton(this);
		}

		public void Show(bool show, bool animate=true)
		{
			AdjustPosition();
			visible = show;
			float alpha = show ? 1.0f : 0.0f;
			Color targetColor = show ? Color.white : Color.gray;

			List<Text> txtLabels = null;
			if(txtLabel != null) txtLabels = new List<Text>(txtLabel.GetComponentsInChildren<Text>());

			// Tweens only when active in the hierarchy; otherwise the final alpha and colour are
			// set at once.
			if(animate && gameObject.activeInHierarchy)
			{
				// Img
				if(imgSprite != null) imgSprite.DOFade(alpha, 0.2f);

				// Txt
				if(txtLabels != null) txtLabels.ForEach(txt => {
					txt.DOColor(targetColor, 0.2f);
				});
			}
			else
			{
				// Img
				if(imgSprite != null)
				{
					Color c = imgSprite.color;
					c.a = alpha;
					imgSprite.color = c;
				}

				// Txt
				if(txtLabels != null) txtLabels.ForEach(txt => {
					txt.color = targetColor;
				});
			}
		}
	}
}
