/*
 * Renders one part on a UI Image through its own material, setting shader properties for size,
 * offsets, colour, visibility, texture and a horizontal parallax shift. Init binds a Part and
 * positions the RectTransform. ApplyFrame then passes each frame straight to the material, or for
 * sequence parts caches the first 15 and cycles them in a coroutine. Blinking, timed display and
 * toggle behaviours hook a delegate that Update runs each frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class PartImage : MonoBehaviour {
	public string partName;

	PartImage masterPartImage;
	Part part;
	public Image image;

	Color targetColor = Color.white;
	Color currentColor = Color.white;
	public float sliderValue = 4f;

	/// <summary>
	/// A negative value counts the applied frames left before RandomDisplay hides the part. Each
	/// ApplyFrame or sequence step adds one.
	/// </summary>
	int _Show = 1;
	int _ShowTimeDisplay = 0;

	int appliedFrames = 0;

	/// <summary>
	/// The cycle restarts at 1, so cached frame 0 is never shown by the loop.
	/// </summary>
	int sequenceFrame = 1;

	public List<PartImage> toggles = new List<PartImage>();
	bool showTimedPart = false;

	bool alive = true;

	CustomUpdate PartUpdate;
	public delegate void CustomUpdate();

	public event System.Action<Color> OnColorChange;
	public event System.Action<Color> OnColorUpdate;

	ColorButton colorButton;
	public ColorButton ColorButton
	{
		get
		{
			return this.colorButton;
		}
		set
		{
			this.colorButton = value;
		}
	}

	[SerializeField]
	List<Texture2D> sequenceTextures;

	[SerializeField]
	public Material mat;

	void Update() {
		if (PartUpdate != null) PartUpdate();
	}

	internal void Reset()
	{
		this.StopAllCoroutines();
		this.toggles.Clear();
		this.sequenceTextures.ForEach(tex => Destroy(tex));
		this.sequenceTextures.Clear();
		this.PartUpdate = null;
		this.OnColorChange = null;
		this.OnColorUpdate = null;
		this.mat.SetInt("_Show", 1);
		this.SetGlossAlpha(1f);
		this._Show = 1;
	}

	/// <summary>
	/// This overload always clones the current material, so repeated calls copy the previous copy.
	/// The second Part is not read.
	/// </summary>
	public void Init(Part p, Part q) {
		PartUpdate = null;
		Debug.Log("### INIT 2");
		part = p;
		partName = part.name;

		image = GetComponent<Image>();
		mat = Object.Instantiate(this.mat);
		image.material = mat;
		mat.SetInt("_Width", part.imageWidth);
		mat.SetInt("_Height", part.imageHeight);
		mat.SetInt("_Offset", part.qOffset);
		mat.SetInt("_ROffset", part.rOffset);
		SetupParallax();

		UpdateTransform();
	}

	/// <summary>
	/// An existing material copy is reused. Cached sequence textures are destroyed immediately so a
	/// new sequence fills from frame 0.
	/// </summary>
	public void Init(Part p) {
		PartUpdate = null;
		StopAllCoroutines();

		part = p;
		partName = part.name;

		if (this.sequenceTextures != null && this.sequenceTextures.Count > 0)
		{
			for (int i = 0; i < this.sequenceTextures.Count; i++)
			{
				Object.DestroyImmediate(this.sequenceTextures[i]);
			}
		}
		this.sequenceTextures = new List<Texture2D>();

		image = GetComponent<Image>();
		if (this.mat == null)
		{
			mat = Object.Instantiate(image.material);
			image.material = mat;
		}
		currentColor = mat.GetColor("_Color");
		mat.SetInt("_Width", part.imageWidth);
		mat.SetInt("_Height", part.imageHeight);
		mat.SetInt("_Offset", part.qOffset);
		mat.SetInt("_ROffset", part.rOffset);
		SetupParallax();

		UpdateTransform();
	}

	public void UpdateTransform() {
		// Example: posX 10, parallaxValue 4, xAdjust 2 and scaleAdjust 0.5 give x = (10 + 4 − 2) ×
		// 1 = 12. yAdjust is added after scaling, so it is not scaled.
		image.rectTransform.anchoredPosition = part.posX * Vector2.right + part.posY * Vector2.up;
		image.rectTransform.anchoredPosition += (parallaxValue - part.xAdjust) * Vector2.right;
		image.rectTransform.anchoredPosition *= part.scaleAdjust * 2f;
		image.rectTransform.anchoredPosition += -part.yAdjust * Vector2.up;

		image.rectTransform.sizeDelta = part.sizeX * Vector2.right + part.sizeY * Vector2.up;
		image.rectTransform.sizeDelta *= part.scaleAdjust * 2f;
	}

	/// <summary>
	/// After waiting one frame, the colour eases toward the target by deltaTime × 15 per frame, a
	/// quarter of the gap at 60 fps. It snaps once every RGB channel is within 0.05, and alpha is
	/// ignored.
	/// </summary>
	IEnumerator ESetColor(Color color) {
		yield return null;

		if (mat != null) {
			float epsilonColor = 0.05f;

			targetColor = color;
			Color diff = targetColor - currentColor;
			float blendSpeed = 15f;
			while (Mathf.Abs(diff.r) > epsilonColor || Mathf.Abs(diff.g) > epsilonColor || Mathf.Abs(diff.b) > epsilonColor) {

				currentColor = Color.Lerp(currentColor, targetColor, Time.deltaTime * blendSpeed);

				mat.SetColor("_Color", currentColor);
				yield return new WaitForEndOfFrame();
				diff = targetColor - currentColor;
			}

			currentColor = targetColor;
			mat.SetColor("_Color", currentColor);
		}
	}

	public void SetColor(Color color, ColorButton clrButton = null) {

		if (clrButton != null)
		{
			this.colorButton = clrButton;
		}

		// Activated first because a coroutine cannot start on an inactive GameObject.
		// OnColorChange reports the target before the blend ends.
		gameObject.SetActive(true);
		StartCoroutine(ESetColor(color));

		if (this.OnColorChange != null)
		{
			this.OnColorChange(color);
		}
	}

	public void UpdateColor()
	{
		if (this.ColorButton != null)
		{
			this.targetColor = this.ColorButton.GetColor();
			this.currentColor = this.targetColor;
			this.mat.SetColor("_Color", this.currentColor);

			if (this.OnColorUpdate != null)
			{
				this.OnColorUpdate(this.currentColor);
			}
		}
	}

	public void ResetColor()
	{
		this.colorButton = null;
		this.targetColor = Color.white;
		this.currentColor = this.targetColor;
		this.mat.SetColor("_Color", this.currentColor);
	}

	public void UpdateColorButton(bool isActivePart)
	{
		
		if (this.ColorButton != null)
		{
			this.ColorButton.ClickButtonColor(isActivePart);
		}
	}

	public Color GetColor() {
		return currentColor;
	}

	public Color GetTargetColor()
	{
		return this.targetColor;
	}

	public void SetGlossAlpha(float _GlossAlpha) {

		mat.SetFloat("_GlossAlpha", _GlossAlpha);
	}

	IEnumerator ApplySequenceFrame() {
		WaitForSeconds sequenceFPS = new WaitForSeconds(1.0f / part.sVar1);
		while (alive) {
			yield return sequenceFPS;
			mat.SetTexture("_TextureMap", this.sequenceTextures[sequenceFrame]);

			sequenceFrame++;
			if (sequenceFrame >= this.sequenceTextures.Count) sequenceFrame = 1;

			appliedFrames++;

			if (_Show < 0) _Show++;
		}
	}

	int currentFrame = 0;
	public void ApplyFrame(Texture2D texture, int currentFrame) {
		if (mat == null) return;
		this.currentFrame = currentFrame;

		if (part.sequence <= 0) {
			mat.SetTexture("_TextureMap", texture);
		} else {
			// A copy is kept only when its frame index equals the cache size, so frames must
			// arrive in order 0, 1, 2 and any others are destroyed. Once 15 are cached,
			// ApplySequenceFrame takes over and later incoming textures are ignored.
			if (sequenceTextures.Count < 15) {
				Texture2D tex = new Texture2D(texture.width, texture.height, TextureFormat.ARGB32, false, false);
				tex.filterMode = FilterMode.Point;
				Color32[] colors = texture.GetPixels32();
				tex.SetPixels32(colors);
				tex.Apply();
				if (currentFrame == sequenceTextures.Count) sequenceTextures.Add(tex);
				else Destroy(tex);
				Debug.LogFormat("ADD SEQ TEX {0} >> Frame: {1}", this.sequenceTextures.Count, currentFrame);

				if (sequenceTextures.Count == 15) {
					StartCoroutine(ApplySequenceFrame());
				} else {
					mat.SetTexture("_TextureMap", texture);
				}
			}
		}

		if (part.parallax > 0) Parallax();

		appliedFrames++;

		if (_Show < 0) _Show++;
	}

	public void InitRandomDisplay(PartImage master) {
		PartUpdate += RandomDisplay;
		master.OnColorChange += Master_OnColorChange;
		master.OnColorUpdate += Master_OnColorChange;
		SetGlossAlpha(0f);
		_Show = -(int)part.dVar2;
	}

	void Master_OnColorChange(Color color) {
		SetColor(color);
	}

	/// <summary>
	/// When _Show reaches 0 the part hides and _Show becomes 1. While hidden, at each multiple of
	/// 15 applied frames it shows with chance dVar2/10 × dVar1/100 and sets _Show to −2, a
	/// two-frame blink. For example, dVar2 5 and dVar1 40 give 20%.
	/// </summary>
	void RandomDisplay() {
		if (_Show == 0) {
			mat.SetInt("_Show", _Show);
			_Show = 1;
			appliedFrames = 0;

		} else {

			if (appliedFrames % 15 == 0 && _Show == 1) {
				int chance = Random.Range(0, 10);
				if (chance < (int)part.dVar2) {
					int rand = Random.Range(0, 100);
					if (rand < (int)part.dVar1) {
						mat.SetInt("_Show", _Show);
						_Show = -2;
						appliedFrames = 0;
					}
				}
			}
		}
	}

	public void InitTimedDisplay(PartImage master) {
		PartUpdate += TimedDisplay;
		master.OnColorChange += Master_OnColorChange;
		SetGlossAlpha(0f);
		_ShowTimeDisplay = 0;
		StartCoroutine(ETimedDisplay());
	}

	void TimedDisplay() {
		// The material is touched only when _ShowTimeDisplay disagrees with the phase, not every
		// frame.
		if ((showTimedPart && _ShowTimeDisplay == 0) || (!showTimedPart && _ShowTimeDisplay == 1)) {
			_ShowTimeDisplay = 1 - _ShowTimeDisplay;
			mat.SetInt("_Show", _ShowTimeDisplay);
			Debug.Log("SHOW TIMED DISPLAY");
		}
	}

	IEnumerator ETimedDisplay() {
		while (alive) {
			showTimedPart = true;
			yield return new WaitForSeconds(part.dVar1);

			showTimedPart = false;
			yield return new WaitForSeconds(part.dVar1);
		}
	}

	public void InitSequence(int numFrame, int fps) {
		PartUpdate += Sequence;

	}

	void Sequence() {
	}

	/// <summary>
	/// The master holds the whole toggle list, and each member starts hidden.
	/// </summary>
	public void InitToggle(PartImage master, List<PartImage> tgls) {
		masterPartImage = master;
		master.toggles = tgls;
		PartUpdate += Toggle;
		mat.SetInt("_Show", 0);
	}

	public void ShowPart() {
		if (mat.GetInt("_Show") == 1) return;
		mat.SetInt("_Show", 1);
		if (masterPartImage != null) masterPartImage.PartImage_OnShow();
	}

	public void HidePart() {
		if (masterPartImage == null && toggles.Count <= 0) return;
		if (mat.GetInt("_Show") == 0) {
			return;
		}
		mat.SetInt("_Show", 0);
	}

	/// <summary>
	/// Members shown here call back into this method, and the master's own _Show guard then
	/// returns, which stops the recursion.
	/// </summary>
	public void PartImage_OnShow() {
		if (mat.GetInt("_Show") == 0) return;
		mat.SetInt("_Show", 0);

		for (int i = 0; i < toggles.Count; i++) {
			toggles[i].ShowPart();
		}
	}

	void Master_OnShow() {
		mat.SetInt("_Show", 0);

		for (int i = 0; i < toggles.Count; i++) {
			toggles[i].ShowPart();
		}
	}

	void Toggle() {
	}

	float parallaxMode = -1;
	float parallaxValue = 0;
	float parallaxStart = 0;
	float parallaxRange = 0;
	public void SetupParallax() {
		// Mode 1 maps pVar1 to pVar2 over frames 0–14 in LateUpdate. A non-positive parallax
		// clears the shift and also drops every PartUpdate hook.
		if (part.parallax > 0) {
			parallaxMode = part.parallax;
			parallaxStart = part.pVar1;
			parallaxRange = part.pVar2 - part.pVar1;

			Parallax();
		} else {
			parallaxMode = -1;
			parallaxStart = 0;
			parallaxRange = 0;
			parallaxValue = 0;
			PartUpdate = null;
		}
	}

	bool needUpdateParallax;

	void Parallax() {
		needUpdateParallax = true;
	}

	internal void LateUpdate()
	{
		if (needUpdateParallax)
		{
			needUpdateParallax = false;
			if (parallaxMode == 1)
			{
				// Example: pVar1 0, pVar2 28 and frame 7 give 28 × 7 / 14 = 14 before scaling.
				this.parallaxValue = parallaxStart + parallaxRange * currentFrame / 14f;
				this.UpdateTransform();
			}
		}
	}
}
