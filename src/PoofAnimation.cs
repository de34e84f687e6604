using UnityEngine;
using UnityEngine.UI;


public class PoofAnimation : MonoBehaviour {

    [SerializeField] private Animator anim;

    // Use this for initialization
    void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void Play(Color color) {
        anim.gameObject.SetActive(true);
        anim.SetBool("Poof", true);
        anim.GetComponent<Image>().color = color;
        Destroy(this.gameObject, 1.3f);
    }
}
