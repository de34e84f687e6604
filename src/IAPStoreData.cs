/*
 * Holds the store catalogue, where each IAPItemData keeps raw string fields as they were
 * deserialized and typed properties interpret them on demand: flags, gem value, filter mode, file
 * paths, store IDs and release dates. Some of these results are cached after the first read. File
 * paths prefer a downloaded copy under persistent data and fall back to the copy in streaming
 * assets. IAPTable owns the item list and the device-wide render settings. Init has to run before
 * the static getters are used, because they read the shared Instance it sets.
 */
using System.Collections.Generic;
using System;
using System.Linq;

using Rallavio;

using UnityEngine;

[System.Serializable]
public class IAPItemData
{
	public string model;
	public string iconImage;
	public string name;
	public string artist;
	public string serialNo;
	public string screenshot;
	public string price;
	public string version;
	public string featured;
	public string isDefault;

	public string saveThumbs;
	public string size;
	public string size2;
	public string bundles;

	public string appleStoreID;
	public string available;
	public string isNew;
	public string onSale;
	public string gemsValue;
	public string overrideFilter;  // 1 => Point, 2 => Bilinear, 3 => Trilinear

	public string releaseDate;	// dd.mm.yyyy


	/// <summary>
	/// A value of zero or less means the date is not parsed yet. ReleaseDate stores the parsed
	/// ticks here, so each later call rebuilds the DateTime without splitting the string again.
	/// </summary>
	private long dateTimeTicks = -1;    // For caching

	/// <summary>
	/// Any non-empty value counts as true, including "0", unlike IsNew and IsOnSale, which need
	/// exactly "1".
	/// </summary>
	internal bool IsDefault { get { return !string.IsNullOrEmpty(isDefault); } }
	internal bool Featured { get { return !string.IsNullOrEmpty(featured); } }
	internal bool IsNew { get { return isNew == "1"; } }
	internal bool IsOnSale { get { return onSale == "1"; } }
	internal string Category { get; set; }

	internal FilterMode TextureFilterMode
	{
		get
		{
			// Starts from the model's default filter. The per-item override only applies when the
			// LD, preview and forced-SD flags are all off. Override values other than "1" to "3"
			// keep the default.
			FilterMode filter = FileUtils.GetRallavioFilterMode(model);
			if(!string.IsNullOrEmpty(overrideFilter))
			{
				if(!BuildConfig.UseLD && !Settings.IsPreview && !Settings.ForceSDSettings)
				{
					if(overrideFilter.Equals("1"))
						filter = FilterMode.Point;
					if(overrideFilter.Equals("2"))
						filter = FilterMode.Bilinear;
					if(overrideFilter.Equals("3"))
						filter = FilterMode.Trilinear;
				}
			}
			return filter;
		}
	}

	internal int GemsValue
	{
		get
		{
			// Parsed once and cached in _gemsValue. An empty or non-numeric string leaves
			// TryParse's result at 0, so such items are worth 0 gems.
			if(!_gemsValue.HasValue)
			{
				int result = 0;
				int.TryParse(gemsValue, out result);
				_gemsValue = result;
			}
			return _gemsValue.Value;
		}
	}

	internal string IconURL { get { return "http://models.example/IAPMenu/" + iconImage + ".png"; } }
	/// <summary>
	/// The existence check uses the persistent path, so a downloaded icon hides the bundled one.
	/// IconSavePath always gives the persistent location where a download would be written.
	/// </summary>
	internal string IconPathFS
	{
		get
		{
			string path = "IAPMenu/" + iconImage + ".png";
			if(System.IO.File.Exists(FileUtils.PersistentDataPathFS + path))
			{
				return FileUtils.PersistentDataPathFS + path;
			}
			else
			{
				return FileUtils.StreamingAssetsPathFS + path;
			}
		}
	}
	internal string IconSavePath { get { string path = "IAPMenu/" + iconImage + ".png"; return FileUtils.PersistentDataPathFS + path; } }
	/// <summary>
	/// Checks the file system path but returns the WWW-style prefix of the same location, for use
	/// as a loader URL.
	/// </summary>
	internal string IconPathWWW
	{
		get
		{
			string path = "IAPMenu/" + iconImage + ".png";
			if(System.IO.File.Exists(FileUtils.PersistentDataPathFS + path))
			{
				return FileUtils.PersistentDataPathWWW + path;
			}
			else
			{
				return FileUtils.StreamingAssetsPathWWW + path;
			}
		}
	}

	internal string ScreenshotURL { get { return "http://models.example/IAPMenu/" + screenshot + ".png"; } }
	/// <summary>
	/// Screenshot paths follow the same persistent-then-streaming-assets rule as the icon paths
	/// above.
	/// </summary>
	internal string ScreenshotPathFS
	{
		get
		{
			string path = "IAPMenu/" + screenshot + ".png";
			if(System.IO.File.Exists(FileUtils.PersistentDataPathFS + path))
			{
				return FileUtils.PersistentDataPathFS + path;
			}
			else
			{
				return FileUtils.StreamingAssetsPathFS + path;
			}
		}
	}
	internal string ScreenshotSavePath { get { string path = "IAPMenu/" + screenshot + ".png"; return FileUtils.PersistentDataPathFS + path; } }
	internal string ScreenshotPathWWW
	{
		get
		{
			string path = "IAPMenu/" + screenshot + ".png";
			if(System.IO.File.Exists(FileUtils.PersistentDataPathFS + path))
			{
				return FileUtils.PersistentDataPathWWW + path;
			}
			else
			{
				return FileUtils.StreamingAssetsPathWWW + path;
			}
		}
	}

	/// <summary>
	/// A plain string comparison, so "2" and "02" count as different versions.
	/// </summary>
	internal bool IAPFilesUpToDate { get { return FileUtils.GetIAPItemVersion(model) == version; } }

	/// <summary>
	/// Only an exact "0" hides an item, so null or empty means available.
	/// </summary>
	internal bool Available { get { return available != "0"; } }

	internal string StoreID
	{
		get
		{
			// Amazon builds that are not test apps use the appleStoreID field. Every other build
			// derives the ID from the model, for example "AB-1" becomes "ab_1".
			if(BuildConfig.Instance.isAmazon && !Settings.IsTestApp)
			{
				return appleStoreID;
			}
			else
			{
				return model.ToLower().Replace("-", "_");
			}
		}
	}

	internal bool ModelFilesUpToDate
	{
		get
		{
			// The editor always reports models as current. Elsewhere a non-numeric server version
			// parses to 0, which any local version meets. Preview builds compare against the "-2d"
			// model file. For example, server "3" with local 2 gives false.
			if(Application.isEditor) return true;

			int serverVersion = 0;
			int.TryParse(version, out serverVersion);
			int fileVersion = FileUtils.GetModelVersion(model + (Settings.IsPreview ? "-2d" : string.Empty));
			return fileVersion >= serverVersion;
		}
	}

	/// <summary>
	/// Filled lazily by BelongsToAPurchasedBundle and never rebuilt, so later changes to bundles
	/// are not picked up.
	/// </summary>
	internal List<string> bundleList { get; private set; }

	public override string ToString()
	{
		return string.Format("model: {0}, iconImage: {1}, name: {2}, artist: {3}, serialNo: {4}, screenshot: {5}, price: {6}, version: {7}, featured: {8}, isDefault: {9}",
								model, iconImage, name, artist, serialNo, screenshot, price, version, featured, IsDefault);
	}

	internal bool BelongsToAPurchasedBundle
	{
		get
		{
			// A null bundles string becomes empty, so the split yields an empty list. Spaces are
			// stripped and empty entries dropped, for example "a, b,,c" gives a, b and c.
			if(string.IsNullOrEmpty(bundles)) bundles = string.Empty;

			if(bundleList == null) bundleList = new List<string>(bundles.Replace(" ", string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

			int bundleCount = bundleList.Count;
			for(int b = 0; b < bundleCount; b++)
			{
				if(IAPManager.HasPurchasedBundle(bundleList[b]))
				{
					return true;
				}
			}
			return false;
		}
	}

	internal System.DateTime ReleaseDate
	{
		get
		{
			// An item with no release date is treated as released now.
			if(string.IsNullOrEmpty(releaseDate))
			{
				return DateTime.Now; // Pretend released
			}
			else
			{
				try
				{
					if(dateTimeTicks <= 0)
					{
						// Expects day, month and year separated by dots. A missing part or a
						// non-numeric part throws and lands in the catch, which returns Now
						// without caching, so the parse is tried again on every call.
						var split = releaseDate.Split('.');

						Debug.LogFormat("Model: {0} >> Arr: [{1}] >> String: <b>*{2}*</b>", model, string.Join(", ", split), releaseDate);

						int day = int.Parse(split[0]);
						int month = int.Parse(split[1]);
						int year = int.Parse(split[2]);

						Debug.LogFormat("{0}/{1}/{2} >>>>>: {3}/{4}/{5}", day - 1, month - 1, year - 1, day.ToString("00"), month.ToString("00"), year.ToString("00"));
						var date = new DateTime(year, month, day);

						dateTimeTicks = date.Ticks;
						return date;
					}
					else
					{
						return new DateTime(dateTimeTicks);
					}
				}
				catch(System.Exception e)
				{
					Debug.LogErrorFormat("<b>{0}: Release Data: {1}</b> >> {2}\n{3}", model, releaseDate, e.Message, e.StackTrace);
					return DateTime.Now;
				}
			}
		}
	}

	/// <summary>
	/// An item with a missing or unparsable date returns Now, which is never later than the Now
	/// read after it, so such items count as released.
	/// </summary>
	internal bool Released => ReleaseDate.ToOADate() <= DateTime.Now.ToOADate();

	private int? _gemsValue;
}

[System.Serializable]
public class IAPTable
{
	public int antialiasing;
	public int textureFilter;
	public int memory;
	public List<IAPItemData> itemsData;
	internal static IAPTable Instance;

	public IAPTable() { }

	internal void Init()
	{
		Instance = this;
		Debug.LogFormat("##### IAP TABLE: Memory: {0} >> FilterMode: {1} >> AA: {2}\n" +
						"Info: TexSize: {3}, Supports TexArr: {4}, Graphics Shader Level: {5}", GetMemory(), GetFilterMode(), GetAntialiasing(),
			SystemInfo.maxTextureSize, SystemInfo.supports2DArrayTextures, SystemInfo.graphicsShaderLevel);
	}

	/// <summary>
	/// Maps the table-wide setting 1, 2 or 3 to Point, Bilinear or Trilinear. Any other value gives
	/// Point.
	/// </summary>
	internal static FilterMode GetFilterMode()
	{
		if(Instance.textureFilter == 1) return FilterMode.Point;
		if(Instance.textureFilter == 2) return FilterMode.Bilinear;
		if(Instance.textureFilter == 3) return FilterMode.Trilinear;
		return FilterMode.Point;
	}

	/// <summary>
	/// Only the MSAA sample counts 0, 2, 4 and 8 pass through. Anything else turns antialiasing
	/// off.
	/// </summary>
	internal static int GetAntialiasing()
	{
		if(Instance.antialiasing == 0 || Instance.antialiasing == 2 || Instance.antialiasing == 4 || Instance.antialiasing == 8) return Instance.antialiasing;
		return 0;
	}

	public static long GetMemory()
	{
		// The table stores megabytes and this returns bytes, for example 512 becomes 536870912.
		return Instance.memory * 1024L * 1024;
	}
}
