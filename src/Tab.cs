/*
 * A tab pairs two image descriptions, one for the part and one for its button. Both are created up
 * front, so neither is null after construction, and ToString prints both.
 */
using System;

using UnityEngine;

/// <summary>
/// Describes a Tab and its images.
/// 
/// For XMLSerialization
/// </summary>
[Serializable]
public class Tab
{
	public ImageData image = new ImageData();
	public ImageData button = new ImageData();

	/// <summary>
	/// Converts this instance to a string representation.
	/// </summary>
	/// <returns>The <see cref="System.String"/> that represents the current <see cref="Tab"/>.</returns>
	public override string ToString()
	{
		return string.Format("[Tab] :{0}\n{1}", image.ToString(), button.ToString ());
	}
}
