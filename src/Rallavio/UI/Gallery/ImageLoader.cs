/*
 * Loads gallery images as sprites through UnityWebRequest, keeps downloaded files on disk with an
 * index stored in gallery_cache.json, and reuses textures from a pool. LoadImageCoroutine takes a
 * pooled or new texture and swaps in the cached local copy when that file still exists. It then
 * downloads, writes http results into a cache folder, records them in the index, and crops the
 * result to a 3:4 portrait frame. The Cache property loads the index lazily and prunes old entries
 * on first load. Only SaveCache writes the index back, so new entries persist only once it is
 * called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Rallavio.Communication;
using UnityEngine;
using UnityEngine.Networking;

namespace Rallavio.UI.Gallery
{
	[Serializable]
	public class ImageLoaderCacheData
    {
		public string imagePath;
		public string cachedPath;
		public long lastAccess;
		public string model;

		public ImageLoaderCacheData(string imagePath, string cachedPath, string modelSerial = "")
		{
			this.imagePath = imagePath;
			this.cachedPath = cachedPath;
			this.lastAccess = DateTime.Now.Ticks;
			this.model = modelSerial;
		}

        /// <summary>
        /// Reading the path refreshes lastAccess, so entries that are in use escape pruning.
        /// </summary>
        internal string CachedImagePath
        {
            get
            {
				lastAccess = DateTime.Now.Ticks;
                return cachedPath;
            }
        }
    }

	public class ImageLoader : MonoBehaviour
	{
		protected static ImageLoader _instance;

		/// <summary>
		/// Found once with FindObjectOfType and then kept. It is null when no ImageLoader exists in
		/// the scene.
		/// </summary>
		static public ImageLoader Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<ImageLoader>();
				}
				return _instance;
			}
		}

	    /// <summary>
	    /// Textures waiting to be reused; LoadImage overwrites their contents on the next load.
	    /// </summary>
	    [SerializeField] List<Texture2D> texturePool = new List<Texture2D>();
	    /// <summary>
	    /// Rebuilt as a copy of the entries on every Cache read, giving the Inspector a list view,
	    /// since Unity does not serialize dictionaries.
	    /// </summary>
	    [SerializeField] List<ImageLoaderCacheData> dt;
        Dictionary<string, ImageLoaderCacheData> _cache;
        /// <summary>
        /// On first access, reads the JSON index if the file exists and prunes old entries;
        /// otherwise it starts empty.
        /// </summary>
        Dictionary<string, ImageLoaderCacheData> Cache
        {
            get
            {
                if (_cache == null)
                {
                    if (File.Exists(GetCachePath()))
                    {
                        _cache = JsonHelper.Deserialize<
                            Dictionary<string, ImageLoaderCacheData>
                        >(File.ReadAllText(GetCachePath()));
						CheckOldFilesOnCache();
                    }
                    else
                    {
                        _cache = new Dictionary<string, ImageLoaderCacheData>();
                    }
                }
                
				dt = new List<ImageLoaderCacheData>(_cache.Values);
                return _cache;
            }
        }

		string GetCachePath()
        {
			return $"{FileUtils.PersistentDataPathFS}/gallery_cache.json";
        }

		internal void SaveCache()
        {
            File.WriteAllText(GetCachePath(), JsonHelper.Serialize(Cache));
        }

		int texCount = 0;
	    
	    public IEnumerator LoadImageCoroutine(string imgPath, Action<Sprite> callbackSprite = null, Action<byte[]> callbackData = null)
		{
            // Waiting one frame means no work is done in the frame that starts the coroutine.
            yield return null;
            var url = imgPath;

		    Texture2D tex;
		    if (texturePool.Count > 0)
		    {
		        tex = texturePool[0];
		        texturePool.Remove(tex);
            }
            else
		    {
		        tex = new Texture2D(0,0);
                tex.name = $"PooledTexture {texCount:00}";
                texCount++;
            }

			byte[] data = null;

			if (Cache.ContainsKey(imgPath))
			{
				url = Cache[imgPath].CachedImagePath;
				// If the cached file has been deleted, falls back to the original path, which
				// downloads the image and caches it again.
				if (!File.Exists(url.Replace("file://", string.Empty))) url = imgPath;
			}

            var request = UnityWebRequestTexture.GetTexture(url);
            request.SetRequestHeader("Accept", "*/*");
            request.SetRequestHeader("accept-encoding", "deflate, gzip");
            request.SetRequestHeader("user-agent", "runscope/0.1");

            var handler = request.downloadHandler as DownloadHandlerTexture;

		    request.SendWebRequest();
		    while (!(request.isDone || request.isHttpError || request.isNetworkError))
		    {
		        yield return new WaitForEndOfFrame();
		    }

			var success = !request.isHttpError && !request.isNetworkError;			

			if (success)
			{
				data = handler.data;
				tex.LoadImage(data, false);
		
				// Only http(s) downloads are cached. The file name is the text after the last '/',
				// so ".../img/abc.png" becomes cache/abc.png, and two URLs with the same last
				// segment share one file.
				if (url.StartsWith("http"))
				{
					var fileName = url.Substring(url.LastIndexOf("/") + 1);

					var filePathFS = string.Format("{0}/cache/{1}", 
						FileUtils.PersistentDataPathFS,
						fileName);
					
					var filePathWWW = string.Format("{0}/cache/{1}", 
						FileUtils.PersistentDataPathWWW,
						fileName);
					
					// The folder is found by removing the file name from the full path.
					var folder = filePathFS.Replace(fileName, string.Empty);
					if (!Directory.Exists(folder))
					{
						Directory.CreateDirectory(folder);
					}
					
					File.WriteAllBytes(filePathFS, data);

					if (Cache.ContainsKey(url))
                    {
						// Replacing the entry also resets its lastAccess.
						Cache[url] = new ImageLoaderCacheData(url, filePathWWW);
                    }
                    else
					{
						Cache.Add(url, new ImageLoaderCacheData(url, filePathWWW));
                    }
                }
            }
            else
            {
                Debug.LogErrorFormat("OnDownloadImageError() =>\nImage: {0}\nCache: {1}", imgPath, url);
                // The texture that was taken goes back to the pool and a new empty texture is
                // used, so the sprite callback still runs while callbackData receives null.
                texturePool.Add(tex);
                tex = new Texture2D(0,0);
            }

            request.disposeDownloadHandlerOnDispose = true;
            request.Dispose();

			if (callbackData != null)
			{
				callbackData(data);
			}

            if (tex != null && callbackSprite != null)
            {
                // Crops to a frame whose height is 4/3 of the width, centred vertically. A
                // 600x1000 image gives frameHeight 800, frameY 100 and rect (0,100,600,800). A
                // 600x600 image gives frameY 0 and a height limited to 600.
                var frameHeight = Mathf.Round((tex.width / 3f) * 4f);
                var frameY = Mathf.Max(0, Mathf.Round((tex.height - frameHeight) / 2)); 
                var texFrame = new Rect(0, frameY, tex.width, Mathf.Min(tex.height,frameHeight));

                var spt = Sprite.Create(tex, texFrame, Vector2.zero);
                callbackSprite(spt);
            }
            else
            {
                // With no sprite callback, the texture goes straight back to the pool.
                texturePool.Add(tex);
            }
		}

		/// <summary>
		/// Returns the texture to the pool and destroys only the sprite, so a later load can reuse
		/// the texture.
		/// </summary>
		public void UnloadImage(Sprite spt)
		{
            if (spt != null)
            {
                texturePool.Add(spt.texture);
                Destroy(spt);
            }
				
		}

		/// <summary>
		/// Copies the keys first so that entries can be removed during the loop. Age is counted in
		/// whole days: with a limit of 7, an entry last used exactly 7 days ago is removed along
		/// with its file.
		/// </summary>
		internal void CheckOldFilesOnCache()
		{
			var size = Cache.Count;
			var keys = new string[size];
			Cache.Keys.CopyTo(keys, 0);

			for (int i = 0; i < size; i++)
			{
				var key = keys[i];
				var cachedata = Cache[key];
				var diff = DateTime.Now - new DateTime(cachedata.lastAccess);
				if (diff.Days >= BuildConfig.GalleryDaysInCache)
				{
					var cachedFile = cachedata.CachedImagePath.Replace("file://", string.Empty);
					if (File.Exists(cachedFile))
                    {
						File.Delete(cachedFile);
                    }

					Cache.Remove(key);
				}
			}
		}
	}
}
