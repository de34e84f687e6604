/*
 * Offers public methods that set the screen orientation and then load a named scene, one portrait
 * or landscape layout each. The orientation is set before the load.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Loader : MonoBehaviour {
    public void LoadPortrait()
    {
        Screen.orientation = ScreenOrientation.Portrait;
        SceneManager.LoadScene("UI Ref Portrait");
    }
    public void LoadPortrait2()
    {
        Screen.orientation = ScreenOrientation.Portrait;
        SceneManager.LoadScene("UI Ref Portrait2");
    }
    public void LoadPortrait3()
    {
        Screen.orientation = ScreenOrientation.Portrait;
        SceneManager.LoadScene("UI Ref Portrait3");
    }
    public void LoadLandscape()
    {
        Screen.orientation = ScreenOrientation.LandscapeLeft;
        SceneManager.LoadScene("UI Ref");
    }
    void Start () {
		
	}
	
	void Update () {
		
	}
}
