/*
 * Drives the purchase panel and the connectivity-triggered setup of the store and ads. Start
 * checks connectivity after two seconds. Until a connection has been seen, Update waits for the
 * network to come back after an offline frame. It then shows a wait panel, initializes the store
 * and ads if they are not ready, and hides the panel ten seconds later, which also stops further
 * checks. Once the stored "IAP" flag is 1, AfterPurchase unlocks the features and closes the
 * panel.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

public class IAPMyScript : MonoBehaviour
{
	public GameObject myIAPPanel;
	public static IAPMyScript instance;
	public Text priceTxt;
	public bool IAPEnalbe;
	bool myCheck;
	public bool myBusy;

	public GameObject MyWaitPanel, TextVersion;
	bool onlineFlag;

	// Use this for initialization
	void Start()
	{
		instance = this;
		IAPEnalbe = false;
		myCheck = false;
		myBusy = false;
		

		Invoke("startCall", 2f);
	}

	void startCall()
	{
		if (Rallavio.Utils.HasInternetAccess)
		{
			onlineFlag = true;
		}
	}

	void IntializeDelay()
	{
		MyWaitPanel.SetActive(false);
		myBusy = false;
		onlineFlag = true;
		TextVersion.SetActive(false);
	}
	// Update is called once per frame
	void Update()
	{
		if (onlineFlag)
		{
			return;
		}

		// myCheck is set only on an offline frame, so setup runs only on a change from offline to
		// online. Clearing myCheck limits it to one run per change.
		if (Rallavio.Utils.HasInternetAccess && myCheck)
		{
			myBusy = true;
			MyWaitPanel.SetActive(true);
			
			if (!IAPManager.Initialized)
			{
				Rallavio.UI.IAP.IAPScreen.Instance.MYIntialize();
			}

			if (!AdinCube.Interstitial.IsReady())
			{
				Rallavio.Ads.AdsManager.Instance.Initialize();
			}


			Invoke("IntializeDelay", 10);
			myCheck = false;

		}
		else if (!Rallavio.Utils.HasInternetAccess)
		{
			myCheck = true;

		}
	}

	public void OpenPanel()
	{
		StartCoroutine(OpenPanelOn());
		Rallavio.UI.Popups.PopupManager.Instance.ShowProIAP();

		IAPEnalbe = true;


	}

	public void OpenPanelInstance()
	{

		priceTxt.text = IAPManager.Instance.GetProductPrice("08_010_giving");



		myIAPPanel.SetActive(true);
		Rallavio.UI.Popups.PopupManager.Instance.ShowProIAP();
		IAPEnalbe = true;

	}

	/// <summary>
	/// Waits two seconds before reading the price, while OpenPanelInstance reads it at once.
	/// </summary>
	IEnumerator OpenPanelOn()
	{
		yield return new WaitForSeconds(2);
		priceTxt.text = IAPManager.Instance.GetProductPrice("08_010_giving");
		myIAPPanel.SetActive(true);

	}

	public void ClosePanel()
	{
		if (UIManager.Instance.myflag)
		{
			UIManager.Instance.OnClosePopupIapSlots();
			
			
		}
		Rallavio.UI.Popups.PopupManager.Instance.CloseProIAP();
		myIAPPanel.SetActive(false);
		IAPEnalbe = false;

	}

	public void PurchaseClick()
	{
		IAPManager.Instance.controller.InitiatePurchase("08_010_giving");

	}

	public void AfterPurchase()
	{
		

		if (PlayerPrefs.GetInt("IAP") == 1)
		{
			FeaturesScript.instance.unlockAll();

			ClosePanel();
		}
	}

	public void RestoreButtonClick()
	{
		UnityIAP.Instance.RestorePurchases();
	}

}
