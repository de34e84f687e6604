/*
 * Fills one shelf slot with a saved image and handles its fading. The Init coroutine rewrites the
 * saved image path under the model serial and loads the file from persistent data, falling back to
 * streaming assets or a random default texture. It then crops the image to the frame, picks the 2D
 * or 3D sprites and shows the slot name tag, setting IsReady only at the end. Two alpha values,
 * one for the frame and tag and one for the image, are kept apart so the image can fade
 * separately, but the image is never left brighter than the frame.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class UIShelfSlot : MonoBehaviour
{
    public Action<UIShelfSlot> onClick;

    [SerializeField]
    private Sprite[] backgrounds;

    public int id;
    public RawImage image;
    public Image imageBG;
    public Image tagBG;
    public Text tagText;

    public bool IsReady { get; private set; }

    private Texture2D texture;
    public SlotSaveData userSave;

    public ShelfSlotButton ssButon;

    public Sprite sptBackground2d;
    public Sprite sptBackground3d; 
    public Sprite sptTag2d;
    public Sprite sptTag3d;

	public float alphaImage = 1;
	public float alpha = 1;

    public void Start()
    {
        // Slots start invisible and appear through FadeIn or Show(true).
        this.Show(false);
    }

    public System.Collections.IEnumerator Init(
        string modelSerial,
        SlotSaveData userSave,
        Texture[] defaultTex)
    {
        this.IsReady = false;

        this.ssButon.Reset();
        this.image.color = new Color(1, 1, 1, 0);

        // Keeps only the file name and puts it under the model serial: "a/b/pic.png" with serial
        // "M1" becomes "M1/pic.png". A path with no slash is kept whole, since LastIndexOf returns
        // -1.
        if (!string.IsNullOrEmpty(userSave.image))
        {
            var name = userSave.image.Substring(
                userSave.image.LastIndexOf("/") + 1);
            userSave.image = $"{modelSerial}/{name}";
        }

        yield return new WaitForEndOfFrame();

        string pdImagePath = Rallavio.FileUtils.PersistentDataPathWWW + userSave.image;
        string saImagePath = Rallavio.FileUtils.StreamingAssetsPathWWW + userSave.image;

        // The file-system paths are checked for existence while the WWW paths are used for
        // loading; the persistent-data copy is preferred.
        bool pdImageExists = File.Exists(Rallavio.FileUtils.PersistentDataPathFS + userSave.image);
        bool saImageExists = File.Exists(Rallavio.FileUtils.StreamingAssetsPathFS + userSave.image);

        if (pdImageExists || saImageExists)
        {
            if (this.texture == null)
            {
                // Created once at size 0x0 and reused on later Inits; LoadImage resizes it to the
                // decoded image.
                this.texture = new Texture2D(0, 0, Rallavio.FileUtils.GetRallavioTextureFormat(), false);
            }

            string imagePath = pdImageExists ? pdImagePath : saImagePath;
            var webRequest = UnityWebRequestTexture.GetTexture(imagePath);
            // A plain buffer handler replaces the texture handler, so the raw bytes are decoded by
            // LoadImage below.
            var requestHandler = new DownloadHandlerBuffer();
            webRequest.downloadHandler = requestHandler;
            webRequest.disposeDownloadHandlerOnDispose = true;
            yield return webRequest.SendWebRequest();

            texture.LoadImage(requestHandler.data);
            texture.filterMode = FilterMode.Trilinear;
            this.image.texture = texture;
            this.texture.name = userSave.image;

            webRequest.Dispose();

        }
        else if (defaultTex.Length > 0)
        {
            int index = UnityEngine.Random.Range(0, defaultTex.Length);
            this.image.texture = defaultTex[index];
            this.image.texture.filterMode = FilterMode.Trilinear;
        }

        this.CheckImageDimensions();

        if (Rallavio.Settings.IsPreview && Rallavio.Settings.Use2DInterface)
        {
            this.imageBG.sprite = sptBackground2d;
            this.tagBG.sprite = sptTag2d;
        }
        else
        {
            this.imageBG.sprite = sptBackground3d;
            this.tagBG.sprite = sptTag3d;
        }

        this.UpdateTag();

        this.IsReady = true;
    }

    private void CheckImageDimensions()
    {
        var tex = this.image.texture;
        if (tex == null)
        {
            return;
        }

        // Crops the image to the 3:4 frame through its UV rectangle. For 800x800, aspect is 1,
        // change is 1.333 and the rect becomes (0, -0.167, 1, 1.333), centred vertically; for
        // 600x800 change is 1 and the rect is the whole texture.
        var ogAspectRatio = 0.75f;
        var aspectRatio = (float)tex.width / tex.height;
        var change = aspectRatio / ogAspectRatio;

        this.image.uvRect = new Rect(0, (1 - change) / 2f, 1, change);
    }

    private void UpdateTag()
    {
        // Reads the userSave field, not the value passed to Init.
        if (!string.IsNullOrEmpty(this.userSave.slotName))
        {
            this.tagBG.gameObject.SetActive(true);
            this.tagText.text = this.userSave.slotName;
        }
        else
        {
            this.tagBG.gameObject.SetActive(false);
            this.tagText.text = string.Empty;
        }
    }

    public void OnShelfClick()
    {
        if (this.onClick != null)
        {
            this.onClick(this);

            UIManager.Instance.myFlagFalse();
        }
    }

    public void Show(bool visible)
    {
        // Sets both alphas at once without animating.
        this.alpha = this.alphaImage = visible ? 1f : 0f;

        this.UpdateAlpha();
        this.UpdateAlphaImage();
    }

	public void FadeIn(float delay = 0f, bool animate = true)
	{
        this.Show(false);
        
		if (animate)
		{
			var duration = 0.5f;
            // Starts from fully hidden, then tweens the frame alpha to 1 over 0.5 s after the
            // delay; UpdateFadeIn copies it to the image each step.
            DOTween.To(() => this.alpha, x => this.alpha = x, 1, duration)
                   .OnUpdate(this.UpdateFadeIn)
                   .SetDelay(delay);
		}
        else
        {
            this.Show(true);
        }
	}

    private void UpdateFadeIn()
    {
        this.alphaImage = this.alpha;

        this.UpdateAlpha();
        this.UpdateAlphaImage();
    }

	/// <summary>
	/// Fades the frame and tag; UpdateAlpha pulls the image alpha down with it. Returns the
	/// duration so callers can wait for the end.
	/// </summary>
	public float FadeOut()
	{
		var duration = 0.5f;
        DOTween.To(() => this.alpha, x => this.alpha = x, 0, duration)
            .OnUpdate(this.UpdateAlpha);

        return duration;
	}

	public void UpdateAlpha()
	{
        // Frame and tag are tinted white with the alpha; the text keeps its own colour and only
        // its alpha changes.
        Color imageBgColor = Color.white;
        imageBgColor.a = this.alpha;
        this.imageBG.color = imageBgColor;
        this.tagBG.color = imageBgColor;

        Color textColor = this.tagText.color;
        textColor.a = alpha;
        this.tagText.color = textColor;

        // Keeps the image from staying visible once the frame fades below it.
        if (this.alphaImage > this.alpha)
        {
            this.alphaImage = this.alpha;
            this.UpdateAlphaImage();
        }
	}

    /// <summary>
    /// Fades only the image, leaving frame and tag as they are; yielding on this waits for the fade
    /// to end.
    /// </summary>
    public IEnumerator FadeOutImage()
    {
        var duration = 0.3f;
        DOTween.To(() => this.alphaImage, x => this.alphaImage = x, 0, duration)
               .OnUpdate(this.UpdateAlphaImage);

        yield return new WaitForSeconds(duration);
    }

    public void UpdateAlphaImage()
    {
        var imageColor = this.image.color;
        imageColor.a = this.alphaImage;
        this.image.color = imageColor;
    }

    public void Unload()
    {
        if (this.texture != null)
        {
            // Shrinks the texture to 0x0 to release its pixels while keeping the object for reuse
            // by the next Init.
            this.texture.Resize(0, 0);
            this.texture.Apply();
        }
    }
}
