/*
 * A test behaviour that loads an asset bundle file from persistent data, logs every asset name and
 * shows a random sprite from it on the Image. Start waits for the LoadAssetBundle coroutine to
 * finish before it reads the assetBundle field that the coroutine sets.
 */
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

public class DebugAssetBundle : MonoBehaviour
{
	public Image image;

	private AssetBundle assetBundle;
	private WWW gWWW;

	private IEnumerator LoadAssetBundle(string url)
	{
		gWWW = new WWW(url);

		yield return gWWW;

		if(!string.IsNullOrEmpty(gWWW.error))
		{
			Debug.Log("Failed : " + gWWW.error + " while downloading " + url);
		}
		else
		{
			assetBundle = gWWW.assetBundle;
		}

		gWWW = null;
	}

	private IEnumerator Start()
	{
		string filePath = Rallavio.FileUtils.PersistentDataPathFS + "10-004_SM" + Rallavio.FileUtils.UIFileSuffix;
		Debug.Log(filePath);

		yield return StartCoroutine(LoadAssetBundle(filePath));
		if(assetBundle == null)
		{
			yield break;
		}

		string[] allAsset = assetBundle.GetAllAssetNames();
		for(int i = 0; i < allAsset.Length; i++)
		{
			Debug.Log(allAsset[i]);
		}

		Sprite[] sprites = assetBundle.LoadAllAssets<Sprite>();
		Debug.Log(sprites.Length);
		// Random.Range with integer bounds excludes the maximum, so the value is non-negative and
		// the modulo gives an index inside the array when at least one sprite exists.
		image.sprite = sprites[Random.Range(0, int.MaxValue) % sprites.Length];
	}

	private void Update()
	{
	}
}
