/*
 * Shows three feature images plain when the stored "IAP" preference is 1, and otherwise under a
 * shared locking material. While the features are still locked, clicks open the purchase panel.
 * The static instance lets the purchase flow unlock the images later.
 */
using UnityEngine;
using UnityEngine.UI;


public class FeaturesScript : MonoBehaviour
{
	public Image One;
	public Image Two;
	public Image Three;
	public Material material;
	

	public static FeaturesScript instance;



	// Use this for initialization
	void Start () {

		instance = this;

		if (PlayerPrefs.GetInt("IAP") == 1)
		{
			unlockAll();

		}
		else
		{
			LockAll();
		}
		
		One.gameObject.SetActive(true);
		Two.gameObject.SetActive(true);
		Three.gameObject.SetActive(true);




	}

	// Update is called once per frame
	void Update()
	{



	}

	public void ClickFeatures()
	{
		// GetInt returns 0 for a missing key, so only an unset or zero preference opens the panel.
		if (PlayerPrefs.GetInt("IAP") == 0)
		{
			IAPMyScript.instance.OpenPanelInstance();

		}
	}

	public void unlockAll()
	{
		One.material = null;
		Two.material = null;
		Three.material = null;
		One.color = Color.white;
		Two.color = Color.white;
		Three.color = Color.white;

	}


	public void LockAll()
	{
		One.material = material;
		Two.material = material;
		Three.material = material;
		One.color = Color.white;
		Two.color = Color.white;
		Three.color = Color.white;
	}




}
