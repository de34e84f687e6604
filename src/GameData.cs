/*
 * Serializable record for one game: its name, two checksum strings, frame count, data length,
 * string-keyed parts, pallets and shelf slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class GameData {
	public string dataCheckSum;
	public string uiCheckSum;
	public string gameName;
	public int numFrames;
	public int dataLength;
	public Dictionary<string, Part> parts = new Dictionary<string, Part>();
	public List<Pallet> pallets = new List<Pallet>();
	public List<ShelfSlot> shelfSlots = new List<ShelfSlot>();
}
