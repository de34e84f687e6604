/*
 * A test behaviour whose Start launches a coroutine that downloads a JSON file. On error it logs
 * the failure. Otherwise it deserializes the text into GameData through JsonHelper and logs
 * gameName.
 */
using Rallavio;

using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

public class DebugJsonData : MonoBehaviour
{
	private IEnumerator ReadJsonData()
	{
		string filePath = "http://assets.example/AssetBundle/10-004_SM.json";

		WWW www = new WWW(filePath);

		yield return www;

		if(!string.IsNullOrEmpty(www.error))
		{
			Debug.Log("Failed : " + www.error + " while downloading " + filePath);
		}
		else
		{
			GameData gameData = JsonHelper.Deserialize<GameData>(www.text);

			Debug.Log(gameData.gameName);
		}

		www.Dispose();
	}

	private void Start()
	{
		StartCoroutine(ReadJsonData());
	}

	private void Update()
	{
	}
}
