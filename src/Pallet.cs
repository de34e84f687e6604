/*
 * A palette is an ordered list of RGB colours kept in plain public fields for XML serialization.
 * Each entry converts to a Unity colour through ToUnityColor.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// Describes a pallet.
/// 
/// For XMLSerialization
/// </summary>
public class Pallet
{
	public List<Color> colors = new List<Color>( );

	/// <summary>
	/// For XMLSerialization
	/// </summary>
	public class Color
	{
		public float r;
		public float g;
		public float b;

		/// <summary>
		/// Converts the color represented by this instance to a string representation.
		/// </summary>
		/// <returns>The <see cref="System.String"/> that represents the current <see cref="Pallet.Color"/>.</returns>
		public override string ToString()
		{
			return string.Format("[Color] (r: {0}, g: {1}, b: {2})", r, g, b);
		}

		/// <summary>
		/// Converts this custom color to a UnityEngine.Color object
		/// </summary>
		/// <returns>The unity color.</returns>
		public UnityEngine.Color ToUnityColor()
		{
			// The three-argument constructor sets alpha to 1, so palette colours are always
			// opaque.
			return new UnityEngine.Color(r, g, b);
		}
	}
}
