/*
 * Declares a MonoBehaviour whose Start and Update are empty, so attaching it adds no behavior.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopMenuBar : MonoBehaviour {

    void Start () {
	
	}
	
	void Update () {
	
	}
}
