/*
 * Stores one slot's customization. Per-part tab, colour, slider and button choices sit in
 * dictionaries keyed by part name, next to background, palette, filter and bloom settings. The
 * dictionaries stay sparse: setters remove an entry that equals its default, and getters return
 * that default when a key is missing. Clone copies every field into fresh dictionaries, so edits
 * to the copy's maps leave the original alone.
 */
using Rallavio;

using System.Collections.Generic;

using UnityEngine;

public class SlotSaveData
{
	public string image;
	public string bgImg;
	public int bgImgOrientation;
	public string slotName;

	public Dictionary<string, int> activeTabs = new Dictionary<string, int>();
	public Dictionary<string, PColor> partColors = new Dictionary<string, PColor>();
	public Dictionary<string, float> sliderValues = new Dictionary<string, float>();
	public Dictionary<string, int> buttonsIndex = new Dictionary<string, int>();

	public BloomSettingsData bloomData;

	public string filterName;
	public float filterIntensity;
	public int backgroundIndex;

	/// <summary>
	/// Public so the value serializes. The internal palletMode property only wraps it.
	/// </summary>
	public int _palletMode;
	internal int palletMode { get { return _palletMode; } set { _palletMode = value; } }
	public int palletIndex;

	public bool showMaster = true;

	/// <summary>
	/// A slider with no stored entry reads as 4.0, and storing exactly 4.0 deletes the entry.
	/// </summary>
	private const float DEFAULT_SLIDER = 4.0f;
	private const int DEFAULT_BUTTON = 0;
	private const int DEFAULT_TAB = 0;
	private const int DEFAULT_BACKGROUND = 0;

	[System.Serializable]
	public class PColor
	{
		public float r = 1.0f;
		public float g = 1.0f;
		public float b = 1.0f;

		public PColor(float r = 1.0f, float g = 1.0f, float b = 1.0f)
		{
			this.r = r;
			this.g = g;
			this.b = b;
		}

		public Color GetColor()
		{
			return new Color(r, g, b, 1.0f);
		}
	}

	[System.Serializable]
	public struct BloomSettingsData
	{
		public AppBloomControl.Mode mode;
		public float bloomIntensity;
		public float bloomThreshold;
		public float lensDirt;
		public float lensStartburst;
		public float lensFlare;
		public float glareIntensity;
		public float glareScale;
		public AmplifyBloom.GlareLibType glareType;

		/// <summary>
		/// Every field is a value, so this copy equals a plain struct assignment.
		/// </summary>
		public BloomSettingsData Clone()
		{
			return new BloomSettingsData
			{
				mode = mode,
				bloomIntensity = bloomIntensity,
				bloomThreshold = bloomThreshold,
				lensDirt = lensDirt,
				lensStartburst = lensStartburst,
				lensFlare = lensFlare,
				glareIntensity = glareIntensity,
				glareScale = glareScale,
				glareType = glareType,
			};
		}
	}

	public SlotSaveData () {
		SetupDefaultBackground();
	}

	/// <summary>
	/// Writes the "Background" tab entry as 0 explicitly. SetTabIndex would drop a 0, so a new slot
	/// starts with this one entry.
	/// </summary>
	public void SetupDefaultBackground()
	{
		var key = "Background";
		backgroundIndex = DEFAULT_BACKGROUND;
		if(this.activeTabs == null)
			activeTabs = new Dictionary<string, int>();
		if(activeTabs.ContainsKey(key))
			activeTabs[key] = DEFAULT_BACKGROUND;
		else
			activeTabs.Add(key, DEFAULT_BACKGROUND);
	}

	/// <summary>
	/// Sets backgroundIndex to 1 rather than the constructor's 0. It leaves activeTabs, bgImg,
	/// bloom and filter settings as they are.
	/// </summary>
	public void Reset ()
	{
		image = string.Empty;
		slotName = string.Empty;
		palletIndex = 0;
		backgroundIndex = 1;
		partColors.Clear();
		sliderValues.Clear();
		buttonsIndex.Clear();
	}

	/// <summary>
	/// A part with no stored colour reads as white, which matches SetColor dropping white entries.
	/// </summary>
	public Color GetColor (string partName)
	{
		if (partColors.ContainsKey (partName)) {
			return partColors [partName].GetColor ();
		} 

		return Color.white;
	}

	public void SetColor (string partName, Color vColor)
	{
		// The entry is written first and then removed when the incoming colour equals Color.white,
		// alpha included.
		partColors [partName] = new PColor (vColor.r, vColor.g, vColor.b);

		// We do not want pure white since the shader's property can be changed on the material too
		// This check is here to let the shader property override pure white
		if (vColor == Color.white)
			partColors.Remove(partName);
	}

	public int GetTabID (string partName)
	{
		var value = DEFAULT_TAB;
		if (activeTabs.ContainsKey (partName))
			value = activeTabs [partName];

		return value;
	}

	internal void ClearUploadData()
	{
		bgImg = string.Empty;
		bgImgOrientation = 0;
		image = string.Empty;
		slotName = string.Empty;
	}

	/// <summary>
	/// Adds or overwrites the entry, then deletes it when the index is 0. For example,
	/// SetTabIndex("Hair", 0) leaves no "Hair" key, and GetTabID still returns 0.
	/// </summary>
	public void SetTabIndex (string partName, int index)
	{
		if(activeTabs.ContainsKey (partName))
			activeTabs [partName] = index;
		else
			activeTabs.Add(partName, index);

		if(index == DEFAULT_TAB)
			activeTabs.Remove(partName);
	}

	/// <summary>
	/// A negative stored value is clamped to 0, and the clamp is written back into the dictionary.
	/// </summary>
	public int GetButtonIndex (string partName)
	{
		var value = DEFAULT_BUTTON;

		if (buttonsIndex.ContainsKey (partName))
		{
			value = buttonsIndex[partName];
			if(value < 0)
			{
				buttonsIndex[partName] = 0;
				value = 0;
			}
		}

		return value;
	}

	/// <summary>
	/// Negative indices are ignored and the stored value is kept. An index of 0 clears the entry.
	/// </summary>
	public void SetButtonIndex (string partName, int index)
	{
		if (index < 0) return;
		
		if(buttonsIndex.ContainsKey (partName))
			buttonsIndex[partName] = index;
		else
			buttonsIndex.Add(partName, index);
		
		if(index < 0) Debug.LogError("INVALID BUTTON INDEX");

		if(index == DEFAULT_BUTTON)
			buttonsIndex.Remove(partName);
	}

	public void SetFilter (string filterName)
	{
		this.filterName = filterName;
	}

	public void SetFilterIntensity (float intensity)
	{
		filterIntensity = intensity;
	}

	public float GetSliderValue (string partName)
	{
		var value = DEFAULT_SLIDER;

		if (sliderValues.ContainsKey (partName))
			value = sliderValues[partName];

		return value;
	}

	/// <summary>
	/// Stores the value, then removes it again when it equals the default.
	/// </summary>
	public void SetSliderValue (string partName, float value)
	{
		sliderValues [partName] = value;
		if (value == DEFAULT_SLIDER)
			sliderValues.Remove(partName);
	}

	/// <summary>
	/// The new instance comes from the constructor, which seeds "Background", but activeTabs is
	/// then replaced by a full copy. The PColor objects are shared with the original, and SetColor
	/// always replaces them rather than changing them.
	/// </summary>
	internal SlotSaveData Clone()
	{
		var newData = new SlotSaveData();

		newData.image = image;
		newData.bgImg = bgImg;
		newData.bgImgOrientation = bgImgOrientation;
		newData.slotName = slotName;
		newData.palletMode = palletMode;
		newData.palletIndex = palletIndex;
		newData.backgroundIndex = backgroundIndex;
		newData.showMaster = showMaster;
		newData.filterName = filterName;
		newData.filterIntensity = filterIntensity;
		newData.bloomData = bloomData.Clone();

		newData.activeTabs = new Dictionary<string, int>();
		foreach(string key in activeTabs.Keys)
		{
			newData.activeTabs.Add(key, activeTabs[key]);
		}

		newData.partColors = new Dictionary<string, PColor>();
		foreach(string key in partColors.Keys)
		{
			newData.partColors.Add(key, partColors[key]);
		}

		newData.sliderValues = new Dictionary<string, float>();
		foreach(string key in sliderValues.Keys)
		{
			newData.sliderValues.Add(key, sliderValues[key]);
		}

		newData.buttonsIndex = new Dictionary<string, int>();
		foreach(string key in buttonsIndex.Keys)
		{
			newData.buttonsIndex.Add(key, buttonsIndex[key]);
		}

		return newData;
	}
}
