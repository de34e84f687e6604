/*
 * Sets the shared screenshot capture mode to small or large and swaps the sharing box for the
 * social box; Close hides the whole panel and restores the sharing box for the next time it opens.
 */
using UnityEngine;

public class SocialPanel : MonoBehaviour {

    [SerializeField] GameObject sharingBox;
    [SerializeField] GameObject socialBox;

    public void Small() {

        Rallavio.AppScreenshotControl.screenshotMode = Rallavio.AppScreenshotControl.CaptureMode.SMALL; 

        sharingBox.SetActive(false);
        socialBox.SetActive(true);

    }

    public void Large() {

        Rallavio.AppScreenshotControl.screenshotMode = Rallavio.AppScreenshotControl.CaptureMode.LARGE;

		sharingBox.SetActive(false);
        socialBox.SetActive(true);
    }

    public void Close() {

        gameObject.SetActive(false);

        CloseSocial();
    }

    public void CloseSocial() {

        sharingBox.SetActive(true);
        socialBox.SetActive(false);
    }

    // Use this for initialization
    void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
