/*
 * Describes one figure part with layout, ordering, link and option fields loaded by XML
 * serialization, plus its list of option tabs. The selected tab is not stored on the part. It is
 * read from and written to the current slot's save data, keyed by the part's name, so it follows
 * whichever slot is active. The internal byte arrays and needUpdates are runtime-only, because
 * XmlSerializer writes only public members.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

/// <summary>
/// Describes a part and its options.
/// 
/// For XMLSerialization
/// </summary>
public class Part
{
	public string name;															// The part name
	public int sortOrder;														// The sorting order
	public int uiOrder;															// The UI order
	public int sizeX;
	public int sizeY;
	public float posX;
	public float posY;
	public float scaleAdjust;													// The value to adjust scale
	public int xAdjust;															// The value to adjust X position
	public int yAdjust;                                                         // The value to adjust Y position
	public int numOptionTabs;
	public int palletSelection;
	public int partLink;
	public int tabLink;
	public int colorLink;
	public int dVar;
	public float dVar1;
	public float dVar2;
	public int sequence;
	public int sVar1;
	public int partToggle;
	public int parallax;
	public float pVar1;
	public float pVar2;
	public string[] tabImages = new string[20];
	public List<Tab> tabs = new List<Tab>();
	public string tMenu;
	public int qOffset;
	public int rOffset;
	public int imageWidth;
	public int imageHeight;
	public int activeTab;

	internal List<int> needUpdates = new List<int>();

	/// <summary>
	/// Goes through App.CurrentSaveData by name. A part with no stored entry reads 0, and assigning
	/// 0 removes the entry. Two parts with the same name would share one value.
	/// </summary>
	internal int activeTabIndex { get { return Rallavio.App.CurrentSaveData.GetTabID(name); } set { Rallavio.App.CurrentSaveData.SetTabIndex(name, value); } }
	/// <summary>
	/// A case-insensitive substring test, so a name such as "FarBackground" also counts.
	/// </summary>
	public bool IsBackground => name.ToLower().Contains("background");

	/// <summary>
	/// Converts this instance to a string representation.
	/// </summary>
	/// <returns>The <see cref="System.String"/> that represents the current <see cref="Part"/>.</returns>
	public override string ToString()
	{
		return "Part: " + name + "\nsortOrder: " + sortOrder + ", uiOrder: " + uiOrder + ", sizeX: " + sizeX + ", sizeY: " + sizeY +
			", posX: " + posX + ", posY: " + posY + ", scaleAdjust: " + scaleAdjust + ", xAdjust: " + xAdjust + ", yAdjust: " + yAdjust;
	}

	internal byte[] dbbzDataZero;
	internal byte[] dbbzData;
	internal byte[] dataToRead;
	/// <summary>
	/// The part named "Shadow" never reports a TMenu, even when tMenu is set.
	/// </summary>
	internal bool HasTMenu { get { return name != "Shadow" && !string.IsNullOrEmpty(tMenu); } }
}
