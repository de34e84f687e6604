/*
 * A plain serializable record of how one store slot is shown: orientation, tag, font style, price,
 * images, serial, scale and offset adjustments, and active shelf.
 */
using System;

using UnityEngine;

[Serializable]
public class IapSlotData
{
	public int orientation;
	public string tag;
	public int fontStyle;
	public int iapSlot;
	public float iapPrice;
	public string modelImage;
	public string salePoster;
	public string modelSerial;
	public float scaleAdjust;
	public float xAdjust;
	public float yAdjust;
	public int activeShelf;
}
