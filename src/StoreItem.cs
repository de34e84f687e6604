/*
 * Holds one store entry: its item data and model serial, product details copied from a purchasing
 * Product, and the progress and completion callbacks that ModelDownloader invokes. Init seeds the
 * title and description with the model name until SetProduct replaces them with store metadata.
 * Ownership and file checks are worked out on demand from the serial and the item data.
 */
using System;
using UnityEngine;
using UnityEngine.Purchasing;

[Serializable]
public class StoreItem
{
	internal Action<float> CallbackDownloadProgress;

	internal Action<bool> CallbackDownloadComplete;

    public IAPItemData iapItemData;

	[NonSerialized]
	public string productID;

	public string modelSerial;

	public bool availableToPurchase;

	public bool hasReceipt;

	public decimal localizedPrice;

	[NonSerialized]
	public int orignalIndex = -1;

	public string transactionID = string.Empty;

	public string receipt = string.Empty;

	public string localizedTitle = string.Empty;

	public string localizedDescription = string.Empty;

	public string isoCurrencyCode = string.Empty;

	public string localizedPriceString = string.Empty;

	public string id = string.Empty;

	public string storeSpecificId = string.Empty;

	internal string category = string.Empty;

	internal bool HasReceipt
	{
		get
		{
			// Ownership is checked in order: cached flag, then a purchased bundle, then the
			// store's record. A positive store answer is cached so later reads skip the lookup.
			if (this.hasReceipt || this.iapItemData.BelongsToAPurchasedBundle)
			{
				return true;
			}
			else if (this.iapItemData != null && IAPManager.Instance.HasPurchased(this.iapItemData.StoreID))
			{
				this.hasReceipt = true;
				return true;
			}
			else
			{
				return false;
			}
		}
		set
		{
			this.hasReceipt = value;
		}
	}

	internal bool Is2D
	{
		get
		{
			// Substring test: "car-2d" counts as 2D, and "winter-bundle" as a bundle.
			return this.modelSerial.Contains("-2d");
		}
	}

	internal bool IsBundle
	{
		get
		{
			return this.modelSerial.Contains("bundle") || this.modelSerial.Contains("subscription");
		}
	}

	internal bool HasPreviewFiles
	{
		get
		{
			// Preview files are looked up under the serial with "-2d" appended.
			return Rallavio.FileUtils.HasBasicFiles(this.modelSerial + "-2d");
		}
	}

	internal bool HasFiles
	{
		get
		{
			return Rallavio.FileUtils.HasBasicFiles(this.modelSerial);
		}
	}

	internal bool HasFilesOnPdFolder
	{
		get
		{
			return Rallavio.FileUtils.HasBasicFilesOnPdFolder(this.modelSerial);
		}
	}

	internal int BundleCount { get; set; }

	public bool PlayableWithAds
	{
		get
		{
			// Any positive gem value makes the item playable with ads.
			return this.iapItemData.GemsValue > 0;
		}
	}

	public StoreItem Init(IAPItemData itemData)
    {
        this.iapItemData = itemData;
        this.modelSerial = itemData.model;
        this.localizedTitle = itemData.model;
        this.localizedDescription = itemData.model;

        return this;
    }

	public override string ToString()
	{
		return string.Format("[StoreItem: {0}]", this.modelSerial);
	}

	internal void SetProduct(Product product)
	{
		if (product != null)
		{
			this.productID = product.definition.id;
			this.availableToPurchase = product.availableToPurchase;
			this.transactionID = product.transactionID;
			// The setter only stores the flag, so a false here replaces a cached true.
			this.HasReceipt = product.hasReceipt;
			this.receipt = product.receipt;
			string title = product.metadata.localizedTitle;
			if (!string.IsNullOrEmpty(title))
			{
				title = title.Replace(" (Rallavio Test)", string.Empty);
			}
			this.localizedTitle = title;
			this.localizedDescription = product.metadata.localizedDescription;
			this.localizedPrice = product.metadata.localizedPrice;
			this.isoCurrencyCode = product.metadata.isoCurrencyCode;
			this.localizedPriceString = product.metadata.localizedPriceString;
			this.id = product.definition.id;
			this.storeSpecificId = product.definition.storeSpecificId;
		}
	}

	/// <summary>
	/// Returns false instead of throwing when the item data or its bundle list is null.
	/// </summary>
	internal bool BelongsToBundle(string bundleID)
	{
		if (this.iapItemData != null && this.iapItemData.bundles != null)
		{
			return this.iapItemData.bundles.Contains(bundleID);
		}
		return false;
	}
}
