/*
 * A test behaviour that downloads one JSON file over HTTP on start and logs either its text or the
 * error.
 */
using Rallavio;

using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class DebugRallavioS3 : MonoBehaviour
{
	private IEnumerator Start()
	{
		WWW www = new WWW("https://s3.amazonaws.com/example-bucket/10-004_SM.json");

		yield return www;

		if(string.IsNullOrEmpty(www.error))
		{
			Debug.Log(www.text);
		}
		else
		{
			Debug.Log(www.error);
		}
	}

	private void Update()
	{
	}
}
