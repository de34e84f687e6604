/*
 * On start, waits for unused assets to unload, forces a garbage collection, pauses two seconds,
 * and then loads the "Portrait" scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;

public class UnLoadAssets : MonoBehaviour
{

    IEnumerator Start()
    {
        yield return Resources.UnloadUnusedAssets();
        System.GC.Collect();
        yield return new WaitForSeconds(2);
        SceneManager.LoadScene("Portrait");
    }

    void Update()
    {

    }
}
