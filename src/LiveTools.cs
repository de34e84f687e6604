/*
 * In debug builds only, fills three input fields from the selected part's parallax and two
 * variables, then writes parsed field text back into the part and asks its image to rebuild
 * parallax. SetPart must be called first, since UpdateParallax returns early while no part is set.
 * The panel is shown only while the part's parallax is above zero.
 */
using UnityEngine;
using UnityEngine.UI;

public class LiveTools : MonoBehaviour
{
	public static LiveTools Instance {get;private set;}
	public GameObject liveParallaxContainer;
	public InputField inputParallax;
	public InputField inputPVar1;
	public InputField inputPVar2;

	private Part part;
	private PartImage partImage;

	void Start()
	{
		if (!Debug.isDebugBuild)
			gameObject.SetActive(false);
		liveParallaxContainer.gameObject.SetActive(false);
		// The first instance to start keeps the static reference, and later ones leave it
		// unchanged.
		if (Instance == null)
			Instance = this;
	}

	public void SetPart(Part part, PartImage partImage)
	{
		this.part = part;
		this.partImage = partImage;
		if (part != null)
		{
			ShowHideParallaxInput();
		}
		else
		{
			liveParallaxContainer.SetActive(false);
		}
	}

	public void UpdateParallax()
	{
		if (part == null)
			return;
		Debug.LogFormat("LiveTools :: UpdateParallax >> parallax: {0} >> pVar1: {1} >> pVar2: {2}", inputParallax.text, inputPVar1.text, inputPVar2.text);
		// Each field is parsed on its own, so an invalid entry logs a warning and keeps that value
		// while the others still apply.
		int i = 0;
		if (int.TryParse(inputParallax.text, out i))
		{
			part.parallax = i;
		}
		else
		{
			Debug.LogWarning("LiveTools Warning: Invalid <b>parallax</b> value");
		}
		// If the panel was hidden, for example when parallax goes from 0 to 5, the fields are
		// refilled from the part here, replacing any typed pVar text before it is parsed below.
		ShowHideParallaxInput();

		float pv1 = 0f;
		if (float.TryParse(inputPVar1.text, out pv1))
		{
			part.pVar1 = pv1;
		}
		else
		{
			Debug.LogWarning("LiveTools Warning: Invalid <b>pVar1</b> value");
		}
		float pv2 = 0f;
		if (float.TryParse(inputPVar2.text, out pv2))
		{
			part.pVar2 = pv2;
		}
		else
		{
			Debug.LogWarning("LiveTools Warning: Invalid <b>pVar2</b> value");
		}

		if (partImage != null)
		{
			partImage.SetupParallax();
		}
	}

	void ShowHideParallaxInput()
	{
		if (part != null)
		{
			// Refilling only while hidden keeps text being edited in a visible panel from being
			// overwritten.
			if (!liveParallaxContainer.activeSelf)
			{
				inputParallax.text = part.parallax.ToString();
				inputPVar1.text = part.pVar1.ToString();
				inputPVar2.text = part.pVar2.ToString();
			}
			if (part.parallax > 0)
			{
				liveParallaxContainer.SetActive(true);
			}
			else
			{
				liveParallaxContainer.SetActive(false);
			}
		}
	}
}
