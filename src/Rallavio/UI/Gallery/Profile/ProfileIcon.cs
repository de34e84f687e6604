/*
 * Shows one selectable sprite; on click it plays the button sound and passes the sprite's name to
 * ProfileManager.OnClickPicture.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Rallavio.UI.Gallery.Profile
{
    public class ProfileIcon : MonoBehaviour
    {
		[SerializeField] private Image image;
		[SerializeField] private ProfileManager manager;
        [SerializeField] internal Sprite sprite;
        
        internal void Initialize(Sprite sprite)
        {
            gameObject.SetActive(true);
            // Names the GameObject after the sprite, so a null sprite throws here.
            name = sprite.name;
            this.sprite = sprite;
			image.sprite = sprite;
        }

        public void OnClick()
        {
            if(sprite != null)
            {
                SoundManager.SfxButton();
                manager.OnClickPicture(sprite.name);
            }
        }
    }
}
