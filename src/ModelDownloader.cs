/*
 * Downloads a store item's model archive, unpacks it into persistent storage and reports the
 * outcome. StartDownload ignores a model whose name is already in the list and starts a coroutine
 * for any other. The coroutine polls the request every 0.1 s for progress, writes the bytes to a
 * temp file and unzips them inside a loading popup's action. It then calls the item's completion
 * callback and the caller's callback, and only then releases the model name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

public class ModelDownloader : MonoBehaviour
{
	public static ModelDownloader Instance { get; private set; }

	public const string dataUrl = "https://models.example/";

	[SerializeField]
	private List<string> downloads;

	internal void Start()
	{
		this.downloads = new List<string>();
        Instance = this;
	}

	public void StartDownload(StoreItem storeItem, Action<bool, IAPItemData> callback)
	{
		if (!this.downloads.Contains(storeItem.iapItemData.model))
		{
			this.downloads.Add(storeItem.iapItemData.model);
			// start download process
			base.StartCoroutine(NewDownloadCoroutine(storeItem, callback));
		}
	}

    private IEnumerator NewDownloadCoroutine(StoreItem storeItem, Action<bool, IAPItemData> callback)
	{
		// Quality picks the extension, and the HD setting is checked last, so it wins over the LD
		// build flag.
		string ext = ".SDimage";
		if (Rallavio.BuildConfig.UseLD)
		{
			ext = ".LDimage";
		}
		if (Rallavio.Settings.IsHD)
		{
			ext = ".HDimage";
		}
		string fileName = storeItem.modelSerial + ext;
		// Example: serial "car1" in HD gives dataUrl followed by "000/car1.HDimage".
		string url = string.Format("{0}000/{1}", dataUrl, fileName);
		UnityWebRequest webRequest = UnityWebRequest.Get(url);
		if (Application.platform != RuntimePlatform.IPhonePlayer)
		{
			webRequest.SetRequestHeader("Accept", "*/*");
			webRequest.SetRequestHeader("Accept-Encoding", "gzip, deflate");
			webRequest.SetRequestHeader("User-Agent", "runscope/0.1");
		}
		Debug.LogFormat("<b>### DOWNLOAD MODEL --> START</b> {0}", url);
		webRequest.SendWebRequest();
		// The loop also stops on a reported error, and progress is forced to 1 afterwards even on
		// failure.
		while (!webRequest.isDone && string.IsNullOrEmpty(webRequest.error))
		{
			storeItem?.CallbackDownloadProgress?.Invoke(webRequest.downloadProgress);
			yield return new WaitForSeconds(0.1f);
		}
		storeItem.CallbackDownloadProgress?.Invoke(1f);
		yield return new WaitForEndOfFrame();
		// Success needs no error, completion and HTTP status 200, so a 404 counts as failure.
		bool success = string.IsNullOrEmpty(webRequest.error) && webRequest.isDone && webRequest.responseCode.Equals(200L);
		Debug.LogFormat("<b>### DOWNLOAD MODEL --> FINISHED</b> IsDone: {0} --> handler.isDone: {1} --> @@@@: {2}", webRequest.isDone, webRequest.downloadHandler.isDone, webRequest.responseCode);
		if (success)
		{
			string tempDirectory = string.Format("{0}/temp/", Rallavio.FileUtils.PersistentDataPathFS);
			if (!Directory.Exists(tempDirectory))
			{
				Directory.CreateDirectory(tempDirectory);
			}
			yield return new WaitForSeconds(0.05f);
			bool ready = false;
			// ready is set on both the success and the exception path, and an exception also turns
			// success to false.
			System.Action saveModel = delegate
			{
				try
				{
					string path = tempDirectory + fileName;
					File.WriteAllBytes(path, webRequest.downloadHandler.data);
					ZipUtil.Unzip(path, Rallavio.FileUtils.PersistentDataPathFS);
					File.Delete(path);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					success = false;
				}
				ready = true;
			};
            Rallavio.UI.Popups.PopupLoading popup = Rallavio.UI.Popups.PopupManager.Instance.ShowPopupLoading(saveModel);
			while (!ready)
			{
				yield return new WaitForSeconds(0.1f);
			}
			popup.ClickClose();
			popup = null;
		}
		webRequest.Dispose();
		Debug.LogFormat("<b>### DOWNLOAD MODEL --> DOWNLOAD FINISHED</b> {0}", success);
		storeItem.CallbackDownloadComplete?.Invoke(success);
        callback(success, storeItem.iapItemData);
        // Removing the name last lets a later StartDownload of the same model try again.
        downloads.Remove(storeItem.iapItemData.model);
	}
}
