/*
 * A plain XML-serializable record for one selectable shelf slot: tags, image, palette mode and
 * start, locks, frame, position adjustments, intro image rule and model code.
 */
using UnityEngine;

/// <summary>
/// Describes an individual slot on the shelf that can be selected.
/// 
/// For XMLSerialization
/// </summary>
public class ShelfSlot
{
	public int orientation;
	public string nameTag;
	public string tag;
	public bool autoFrame;
	public string modelImage;
	public int palletMode;
	public bool advancedSettingsLock;
	public int palletStart;
	public int tabLocks;
	public int frameID;
	public float scaleAdjust;
	public float xAdjust;
	public float yAdjust;
	public string introImage;
	public int introImageRule;
	public int modelCode;
}
