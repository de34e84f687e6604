/*
 * Shows a smoothed frame rate, the quality tier (LD, HD or SD) and the screen size in a Text every
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;
using Rallavio;

public class FPS : MonoBehaviour {
    [SerializeField]
	private Text fpsText;
	private float smoothFPS;

	// Use this for initialization
	void Start () {
        smoothFPS = 1 / Time.deltaTime;
	}
	
	// Update is called once per frame
	void Update () {
        // Moves one tenth of the way toward this frame's rate each frame; for example, 60 with a
        // frame at 30 FPS becomes 57.
        smoothFPS += ((1 / Time.deltaTime) - smoothFPS) / 10;
		fpsText.text = string.Format("FPS: {0}, {1} ({2}, {3})", smoothFPS.ToString("00"), 
                                     BuildConfig.UseLD ? "LD" : (Settings.IsHD ? "HD" : "SD"), Screen.width, Screen.height);
	}
}
