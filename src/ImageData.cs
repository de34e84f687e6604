/*
 * Describes one image for XML serialization: base and gloss image names, gloss alpha, and public
 * integer lists of widths, heights and data-file start and end positions. The internal lists
 * startRam, endRam and zipBuffers are runtime-only, because XmlSerializer writes only public
 * members. ToString reports only the sizes of the two data-file lists.
 */
using System.Collections.Generic;

/// <summary>
/// Describes an image.
/// 
/// For XMLSerialization
/// </summary>
[System.Serializable]
public class ImageData
{
	public string partBaseImage;
	public string partGlossImage;

	public float glossAlpha;

	public List<int> width = new List<int>();
	public List<int> height = new List<int>();

	public List<int> startDataFile = new List<int>();
	public List<int> endDataFile = new List<int>();

	internal List<int> startRam = new List<int>();
	internal List<int> endRam = new List<int>();
	internal List<byte[]> zipBuffers = new List<byte[]>();
	/// <summary>
	/// Converts this instance to a string representation.
	/// </summary>
	/// <returns>The <see cref="System.String"/> that represents the current <see cref="ImageData"/>.</returns>
	public override string ToString()
	{
		return string.Format("ImageData :: partBaseImage: {0}  >>>  partGlossImage: {1}  >>>  glossAlpha: {2}  >>>  startDataFile.Count: {3}  >>>  endDataFile.Count: {4}", 
			partBaseImage, 
			partGlossImage, 
			glossAlpha, 
			startDataFile.Count, 
			endDataFile.Count);
	}
}
