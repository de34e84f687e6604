namespace Rallavio.UI.Gallery {

    public class GalleryEmptyItem : GalleryViewItem {


    
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
}
