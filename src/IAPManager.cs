/*
 * Wraps Unity IAP purchasing for several app variants, mapping each store product id to app
 * settings, profile feature receipts and StoreItem objects used by the UI. Initialize must run
 * first: it builds the StoreItem list from IAPItemData, loads saved receipts from disk and applies
 * them, registers products with a ConfigurationBuilder, then starts UnityPurchasing only when the
 * device has internet access. Once the store answers, OnInitialized or OnInitializeFailed runs and
 * fires the init callback. Purchases started through PurchaseProduct or BuyPortifolioSlot come
 * back through ProcessPurchase or OnPurchaseFailed and reach callers through shared callback
 * fields. Non-consumable ownership is kept in a receipts dictionary that is mirrored to a JSON
 * file after each change.
 */
using Rallavio;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using Rallavio.UI.Gallery.Profile;
using Rallavio.UI.IAP;
using UnityEngine.UI;

/// <summary>
/// Unity component that is also the store listener handed to UnityPurchasing, so the purchasing
/// system calls its OnInitialized, ProcessPurchase and failure methods.
/// </summary>
public class IAPManager : MonoBehaviour, IStoreListener
{
    #region Properties
    /// <summary>
    /// True only after OnInitialized; set back to false by OnInitializeFailed, including the
    /// no-internet path in Initialize.
    /// </summary>
    static public bool Initialized { get; private set; }
    /// <summary>
    /// Model serials of bundle items that have a receipt, filled by DeliverManagedProduct; it is
    /// recreated empty on each Initialize.
    /// </summary>
    public static List<string> purchasedBundles;
    /// <summary>
    /// Assigned in OnInitialized; purchase methods check it for null to tell whether the store is
    /// ready.
    /// </summary>
    public IStoreController controller;
    private IExtensionProvider extensions;
    /// <summary>
    /// The item data passed to Initialize, kept so PurchaseWithModelSerial and AddDefaultItems can
    /// scan it later.
    /// </summary>
    private List<IAPItemData> iapModelsData;
    /// <summary>
    /// StoreItems built from non-default item data first, with default items appended after them.
    /// </summary>
    private List<StoreItem> storeModelsList;
    /// <summary>
    /// Copy of the controller's product list, assigned only in OnInitialized, so the price and name
    /// getters need initialization to have happened.
    /// </summary>
    private List<Product> products;
    /// <summary>
    /// One pending purchase callback shared by every purchase call; a newer PurchaseProduct call
    /// overwrites it.
    /// </summary>
    private Action<bool, StoreItem> callbackPurchase;
    /// <summary>
    /// Fallback for managed purchase results when no pending callback is set; set only in
    /// Initialize.
    /// </summary>
    private Action<bool, StoreItem> defaultCallbackPurchase;
    private Action callbackInitOK;
    /// <summary>
    /// Store product id to receipt text for owned non-consumables; created by LoadPurchases, so
    /// AddReceipt and RemoveReceipt need Initialize to have run.
    /// </summary>
    private Dictionary<string, string> receipts;

    private static IAPManager _instance;
    #endregion

    #region Pids
    /// <summary>
    /// Chooses the store product id for the extra portfolio slot from platform and app flags; the
    /// other id getters below follow the same pattern with different base names.
    /// </summary>
    public static string EXTRA_PORTIFOLIO_SLOT_PID
    {
        get
        {
            // Android without the isAmazon flag always gets the unprefixed id, whatever the app
            // flags say.
            if( Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "extra_portifolio_slot";
            }
            // On an isAmazon Android build or on any non-Android platform the app flags pick a
            // prefix, e.g. IsCollectionApp gives "m_extra_portifolio_slot" and IsDressDollFreeApp
            // gives "ddf_extra_portifolio_slot"; flags are checked in order, so the first true one
            // wins.
            if(Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if( Settings.IsDressDollPaidApp )
                {
                    return "dd_extra_portifolio_slot";
                }
                if( Settings.IsDressDollFreeApp )
                {
                    return "ddf_extra_portifolio_slot";
                }
                if( Settings.IsCollectionApp )
                {
                    return "m_extra_portifolio_slot";
                }
                if( Settings.IsEmojiApp )
                {
                    return "e_extra_portifolio_slot";
                }
                if ( Settings.IsKidsApp )
                {
                    return "extra_portifolio_slot";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_portifolio_slot";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_portifolio_slot";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_portifolio_slot";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_portifolio_slot";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_portifolio_slot";
                }
            }

            // Reached when no app flag matches, falling back to the unprefixed id.
            return "extra_portifolio_slot";
        }
    }

    /// <summary>
    /// Store id for the first gem pack, chosen the same way, e.g. non-Android with IsEmojiApp gives
    /// "e_gem_pack1"; registered as a consumable in Initialize.
    /// </summary>
    public static string GEM_PACK1_PID
    {
        get
        {
            if (Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "gem_pack1";
            }
            if (Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_gem_pack1";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_gem_pack1";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_gem_pack1";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_gem_pack1";
                }
                if (Settings.IsKidsApp)
                {
                    return "gem_pack1";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_gem_pack1";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_gem_pack1";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_gem_pack1";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_gem_pack1";
                }
                if (Settings.IsKidsApp)
                {
                    return "gem_pack1";
                }
            }

            return "gem_pack1";
        }
    }

    /// <summary>
    /// Store id for the second gem pack: "gem_pack2" with the same prefix rules, registered as a
    /// consumable.
    /// </summary>
    public static string GEM_PACK2_PID
    {
        get
        {
            if (Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "gem_pack2";
            }
            if (Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_gem_pack2";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_gem_pack2";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_gem_pack2";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_gem_pack2";
                }
                if (Settings.IsKidsApp)
                {
                    return "gem_pack2";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_gem_pack2";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_gem_pack2";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_gem_pack2";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_gem_pack2";
                }
                if (Settings.IsKidsApp)
                {
                    return "gem_pack2";
                }
            }

            return "gem_pack2";
        }
    }

    /// <summary>
    /// Store id for the third gem pack: "gem_pack3" with the same prefix rules, registered as a
    /// consumable.
    /// </summary>
    public static string GEM_PACK3_PID
    {
        get
        {
            if (Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "gem_pack3";
            }
            if (Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_gem_pack3";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_gem_pack3";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_gem_pack3";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_gem_pack3";
                }
                if (Settings.IsKidsApp)
                {
                    return "gem_pack3";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_gem_pack3";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_gem_pack3";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_gem_pack3";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_gem_pack3";
                }
                if (Settings.IsKidsApp)
                {
                    return "gem_pack3";
                }
            }

            return "gem_pack3";
        }
    }

    /// <summary>
    /// Store id for the 16 shelf slot feature, base "extra_shelf_slots_16"; registered as a
    /// non-consumable and matched in DeliverManagedProduct.
    /// </summary>
    public static string SELF_SLOTS_16_PID
    {
        get
        {
            if (Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "extra_shelf_slots_16";
            }
            if (Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_shelf_slots_16";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_shelf_slots_16";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_shelf_slots_16";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_shelf_slots_16";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_shelf_slots_16";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_shelf_slots_16";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_shelf_slots_16";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_shelf_slots_16";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_shelf_slots_16";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_shelf_slots_16";
                }
            }

            return "extra_shelf_slots_16";
        }
    }

    /// <summary>
    /// Store id for the 32 shelf slot feature; its base name "extra_shelf_slots" has no number
    /// suffix, unlike the 16 slot id.
    /// </summary>
    public static string SELF_SLOTS_32_PID
    {
        get
        {
            if (Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "extra_shelf_slots";
            }
            if (Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_shelf_slots";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_shelf_slots";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_shelf_slots";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_shelf_slots";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_shelf_slots";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_shelf_slots";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_shelf_slots";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_shelf_slots";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_shelf_slots";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_shelf_slots";
                }
            }

            return "extra_shelf_slots";
        }
    }

    /// <summary>
    /// Store id for designer mode, whose base name is "extra_pallets"; DeliverManagedProduct uses
    /// it to set Settings.HasDesignerMode.
    /// </summary>
    public static string DESIGNER_MODE_PID
    {
        get
        {
            if (Settings.IsAndroid && !BuildConfig.Instance.isAmazon)
            {
                return "extra_pallets";
            }
            if (Settings.IsAndroid && BuildConfig.Instance.isAmazon)
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_pallets";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_pallets";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_pallets";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_pallets";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_pallets";
                }
            }
            else
            {
                if (Settings.IsDressDollPaidApp)
                {
                    return "dd_extra_pallets";
                }
                if (Settings.IsDressDollFreeApp)
                {
                    return "ddf_extra_pallets";
                }
                if (Settings.IsCollectionApp)
                {
                    return "m_extra_pallets";
                }
                if (Settings.IsEmojiApp)
                {
                    return "e_extra_pallets";
                }
                if (Settings.IsKidsApp)
                {
                    return "extra_pallets";
                }
            }

            return "extra_pallets";
        }
    }

    #endregion

    #region INITIALIZE
    /// <summary>
    /// Finds the scene component on first access and caches it; returns null if no IAPManager
    /// exists in the scene.
    /// </summary>
    public static IAPManager Instance
    {
        get
        {
            if (_instance == null) _instance = FindObjectOfType<IAPManager>();
            return _instance;
        }
    }
    /// <summary>
    /// Returns the live dictionary once LoadPurchases has run; before that it returns a new empty
    /// dictionary each call, so writes to it are not kept.
    /// </summary>
    internal Dictionary<string, string> Receipts
    {
        get
        {
            if (receipts != null)
            {
                return receipts;
            }
            return new Dictionary<string, string>();
        }
    }
    /// <summary>
    /// Entry point; the order matters because LoadPurchases needs the StoreItems to exist before it
    /// delivers saved receipts, and callbackItems receives the list before any store data arrives.
    /// </summary>
    public void Initialize(List<IAPItemData> iapItemsData, Action<List<StoreItem>> callbackItems, Action callbackInitOK, Action<bool, StoreItem> callbackPurchase)
    {
        LoadingLogo.SetState("init_requesting_store_data");

        purchasedBundles = new List<string>();
        this.callbackInitOK = callbackInitOK;
        iapModelsData = iapItemsData;
        defaultCallbackPurchase = callbackPurchase;
        storeModelsList = new List<StoreItem>();

        List<string> productIDs = new List<string>();

        // Duplicate StoreIDs are skipped, so only the first item data for a given id gets a
        // StoreItem and a product registration.
        iapItemsData.ForEach(iapItemData =>
        {
            if (!iapItemData.IsDefault && !productIDs.Contains(iapItemData.StoreID))
            {
                productIDs.Add(iapItemData.StoreID);

                StoreItem storeItem = new StoreItem();
                storeItem.Init(iapItemData);
                storeModelsList.Add(storeItem);
            }
        });
        // Default items are added after the loop and are never registered with the store.
        AddDefaultItems();
        // Bundle counts need the full item list, so this runs after all StoreItems, defaults
        // included, are created.
        CheckBundles();
        // Creates the receipts dictionary and applies saved receipts, so ownership shows before
        // the store replies or when it never does.
        LoadPurchases();
        // Called before the three feature ids are appended, so the callback sees only StoreItems,
        // not those ids.
        callbackItems(storeModelsList);

        // The feature ids join the list after StoreItems are built; they have no StoreItem and are
        // handled by name in DeliverManagedProduct.
        productIDs.Add(DESIGNER_MODE_PID);
        productIDs.Add(SELF_SLOTS_16_PID);
        productIDs.Add(SELF_SLOTS_32_PID);

        StandardPurchasingModule module = StandardPurchasingModule.Instance();

        // Sets the fake store to standard-user mode; this affects only the Unity fake store used
        // when no real store is active.
        module.useFakeStoreUIMode = FakeStoreUIMode.StandardUser;

        var builder = ConfigurationBuilder.Instance(module);

        // Turns on the mock billing system for the Microsoft store configuration.
        builder.Configure<IMicrosoftConfiguration>().useMockBillingSystem = true;

        // Any id containing "subscription" is registered as a subscription; every other listed id,
        // including the three feature ids, is non-consumable.
        productIDs.ForEach( pid => {
          if ( pid.Contains("subscription")) {
            builder.AddProduct(pid, ProductType.Subscription);
          } else {
            builder.AddProduct(pid, ProductType.NonConsumable);
          }
        });
        // The portfolio slot and gem packs are registered as consumables, separately from the
        // list, so the emptiness check below does not count them.
        builder.AddProduct(EXTRA_PORTIFOLIO_SLOT_PID, ProductType.Consumable);
        builder.AddProduct(GEM_PACK1_PID, ProductType.Consumable);
        builder.AddProduct(GEM_PACK2_PID, ProductType.Consumable);
        builder.AddProduct(GEM_PACK3_PID, ProductType.Consumable);
        Debug.LogFormat("IAPManager:: Initialize() >> Internet: {0}", Utils.HasInternetAccess);
        // The list always holds at least the three feature ids at this point, so in practice
        // internet access decides which branch runs.
        if (productIDs.Count > 0 && Utils.HasInternetAccess)
        {
            UnityPurchasing.Initialize(this, builder);
        }
        else
        {
            // The offline path reports PurchasingUnavailable, which still fires callbackInitOK so
            // startup can go on.
            OnInitializeFailed(InitializationFailureReason.PurchasingUnavailable);
        }
    }

    /// <summary>
    /// Sets BundleCount on each bundle item to how many store items list its model serial in their
    /// bundles; e.g. if two items list bundle serial "B", the bundle with serial "B" gets 2.
    /// Non-bundle items get 0.
    /// </summary>
    private void CheckBundles()
    {
        storeModelsList.ForEach(si =>
        {
            if (si.IsBundle)
            {
                si.BundleCount = storeModelsList.FindAll(s => s.iapItemData.bundles.Contains(si.modelSerial)).Count;
            }
            else
            {
                si.BundleCount = 0;
            }
        });
    }

    /// <summary>
    /// Store callback on success: records the controller, syncs every product that can be bought or
    /// is owned, saves receipts, then notifies listeners.
    /// </summary>
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
      Initialized = true;
        this.controller = controller;
        this.extensions = extensions;

        // Copied into a list so GetProductPrice and GetProductName can search it with Find.
        products = new List<Product>(controller.products.all);
        products.ForEach(product =>
        {
          // Products that are neither available nor owned are skipped, so their StoreItems and
          // settings keep the values LoadPurchases gave them.
          if( product.availableToPurchase || product.hasReceipt) {
            ProcessProduct(product);
            Debug.Log( " Jordan : " + product.definition.storeSpecificId );
          }
        });

        // Writes the file once more after all products are processed, though ProcessProduct
        // already saves after each non-consumable.
        SaveReceipts();

        if (callbackInitOK != null)
        {
            callbackInitOK();
        }

        // Requires a PurchaseGemsPanel instance to exist when initialization succeeds.
        PurchaseGemsPanel.Instance.SetupIAP();
    }

    /// <summary>
    /// Applies one product's state: consumables go to the purchase callbacks and are confirmed,
    /// non-consumables update the receipts file and then settings or the matching StoreItem.
    /// </summary>
    void ProcessProduct(Product product)
    {

        ProductType type = product.definition.type;
        string pid = product.definition.storeSpecificId;
        string price = product.metadata.localizedPriceString;
        bool hasReceipt = product.hasReceipt;

        // For a consumable, hasReceipt is passed as the success flag, so a pending gem or slot
        // purchase is reported at startup too.
        if (product.definition.type == ProductType.Consumable)
        {
            PurchaseCallbackConsumable(pid, hasReceipt, product.receipt);
            // Confirming lets the store close a pending consumable transaction, so it is not
            // handed back again on the next launch.
            controller.ConfirmPendingPurchase(product);
        }
        else
        {
            // A non-consumable without a receipt is removed from the saved receipts, so the
            // store's state replaces whatever was on disk.
            if (hasReceipt)
            {
                AddReceipt(pid, product.receipt);
            }
            else
            {
                RemoveReceipt(pid);
            }
            SaveReceipts();

            // The localized price string is passed as strData here, while LoadPurchases passes the
            // saved receipt text instead.
            DeliverManagedProduct(pid, hasReceipt, price, product);
        }
    }

    /// <summary>
    /// Applies ownership for one product id: the three feature ids set Settings flags and prices
    /// and record a feature receipt on the local profile, and any other id updates the matching
    /// StoreItem.
    /// </summary>
    void DeliverManagedProduct(string productId, bool hasReceipt, string strData, Product product = null)
    {
        if (productId.Equals(DESIGNER_MODE_PID))
        {
            Settings.HasDesignerMode = hasReceipt;
            Settings.DesignerModePrice = strData;
            ProfileManager.LocalUser.Extra.AddFeatureReceipt(SELF_SLOTS_32_PID, strData);
        }
        else if (productId.Equals(SELF_SLOTS_16_PID))
        {
            Settings.HasExtraShelfSlots16 = hasReceipt;
            Settings.ExtraShelfSlots16Price = strData;

            ProfileManager.LocalUser.Extra.AddFeatureReceipt(SELF_SLOTS_16_PID, strData);
        }
        else if (productId.Equals(SELF_SLOTS_32_PID))
        {
            Settings.HasExtraShelfSlots32 = hasReceipt;
            Settings.ExtraShelfSlots32Price = strData;

            ProfileManager.LocalUser.Extra.AddFeatureReceipt(SELF_SLOTS_32_PID, strData);

        }
        else
        {
            // Ids with no StoreItem, such as consumables or items missing from the data, are
            // ignored here.
            StoreItem si = GetStoreItem(productId);
            if (si != null)
            {
                si.receipt = strData;
                si.hasReceipt = hasReceipt;
                si.SetProduct(product);
                // Bundles with a receipt are recorded by model serial so HasPurchasedBundle can
                // answer without a store query.
                if (si.IsBundle && si.HasReceipt)
                {
                    purchasedBundles.Add(si.modelSerial);
                }
            }
            else
            {
                return;
            }
        }
    }

    /// <summary>
    /// Store callback on failure, also called directly by Initialize when offline.
    /// </summary>
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Initialized = false;
        Debug.Log("#IAP - Billing failed to initialize!");

        switch (error)
        {
            case InitializationFailureReason.AppNotKnown:
                Debug.LogError("Is your App correctly uploaded on the relevant publisher console?");
                break;
            case InitializationFailureReason.PurchasingUnavailable:
                // Ask the user if billing is disabled in device settings.
                Debug.Log("Billing disabled!");
                break;
            case InitializationFailureReason.NoProductsAvailable:
                // Developer configuration error; check product metadata.
                Debug.Log("No products available for purchase!");
                break;
        }

        // The init callback fires on failure as well, so callers are told that initialization
        // ended, not that it succeeded.
        if (callbackInitOK != null)
        {
            callbackInitOK();
        }

    }
    #endregion

    #region PURCHASING

    /// <summary>
    /// Starts a purchase for each item data whose model equals the serial, using its StoreID; when
    /// a callback is given it is also invoked with false and null after the loop.
    /// </summary>
    public void PurchaseWithModelSerial(string modelSerial, Action<bool, StoreItem> customPurchaseCallback = null)
    {
        Debug.LogFormat("#IAP - Purchase With Model Serial: {0}", modelSerial);
        iapModelsData.ForEach(iid =>
        {
            if (iid.model.Equals(modelSerial))
            {
                Debug.LogFormat("PURCHASE {0}", iid.name);
                PurchaseProduct(iid.StoreID, customPurchaseCallback);
            }
        });

        // NOTValid
        if (customPurchaseCallback != null)
        {
            customPurchaseCallback(false, null);
        }
    }

    /// <summary>
    /// Stores the callback in the shared field and starts the purchase; the result comes later
    /// through ProcessPurchase or OnPurchaseFailed.
    /// </summary>
    public void PurchaseProduct(string productID, Action<bool, StoreItem> customPurchaseCallback = null)
    {
      if (controller != null)
      {
          Debug.LogFormat("#IAP - PURCHASE PRODUCT >> {0}", productID);
          callbackPurchase = customPurchaseCallback;
          controller.InitiatePurchase(productID);
      }
      else
      {
          Debug.LogFormat("#IAP - PURCHASE ERROR : No Controller >> {0}", productID);
        if (customPurchaseCallback != null)
        {
            // Without a controller the caller is told at once that the purchase failed, with the
            // StoreItem for that id or null.
            customPurchaseCallback(false, GetStoreItem(productID));
        }
      }
    }
    /// <summary>
    /// Starts a purchase without setting a callback, so a managed result goes to whatever callback
    /// is pending or to the default one.
    /// </summary>
    public void myPurchase(string productID)
    {
       if (controller != null)
      {
          Debug.LogFormat("#IAP - PURCHASE PRODUCT >> {0}", productID);
          controller.InitiatePurchase(productID);
      }
      else
      {
          Debug.LogFormat("#IAP - PURCHASE ERROR : No Controller >> {0}", productID);
      }
    }
    #region Executing callbacks
    /// <summary>
    /// Routes a consumable result: a portfolio slot purchase goes to the slot callback once, which
    /// is then cleared; other consumables go to the shared callback, which is kept.
    /// </summary>
    private void PurchaseCallbackConsumable(string productId, bool success, string strReceipt = "")
    {
        if (productId == EXTRA_PORTIFOLIO_SLOT_PID && callbackPurchaseSlot != null)
        {
            callbackPurchaseSlot(success, strReceipt);
            callbackPurchaseSlot = null;
        }
        else if( callbackPurchase != null ) {
          callbackPurchase(success, GetStoreItem(productId));
        }
    }
    /// <summary>
    /// Routes a non-consumable result to the pending callback and clears it so it fires only once;
    /// otherwise to the default callback set in Initialize.
    /// </summary>
    private void PurchaseCallbackManaged(bool success, string pid)
    {
        Debug.LogFormat("#IAP - PurchaseCallbackManaged >> Success: {0}, ProductID: {1}", success, pid);
        if (callbackPurchase != null)
        {
            Debug.Log("a");
            callbackPurchase(success, GetStoreItem(pid));
            callbackPurchase = null;
        }
        else
        {
            Debug.Log("b");
            defaultCallbackPurchase(success, GetStoreItem(pid));
        }
    }

    /// <summary>
    /// Store callback for each completed purchase, including ones delivered again at startup;
    /// always returns Complete, so the store treats every purchase as finished.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Product product = e.purchasedProduct;
        ProductType type = product.definition.type;
        string pid = product.definition.storeSpecificId;
        string strReceipt = product.receipt;
        // ValidateReceipt returns true for any input, so the invalid branch below is not reached
        // as the code stands.
        bool receiptIsValid = ValidateReceipt(strReceipt);

        #region IAP Purchase 08_010_giving

        // These checks compare the product's definition id, not the store-specific id used
        // elsewhere; each of the three matches stores 1 under both "IAP" and "EXTRA_PALLETS" in
        // PlayerPrefs and calls IAPMyScript.instance.AfterPurchase.
        if (string.Equals(e.purchasedProduct.definition.id, "08_010_giving", StringComparison.Ordinal))
        {
            Debug.Log(" Ads Remove : ");

            PlayerPrefs.SetInt("IAP", 1);
            PlayerPrefs.SetInt("EXTRA_PALLETS", PlayerPrefs.GetInt("IAP"));
            IAPMyScript.instance.AfterPurchase();
        }
        else if (string.Equals(e.purchasedProduct.definition.id, "EXTRA_PALLETS", StringComparison.Ordinal))
        {
            Debug.Log(" Ads Remove : ");

            PlayerPrefs.SetInt("IAP", 1);
            PlayerPrefs.SetInt("EXTRA_PALLETS", PlayerPrefs.GetInt("IAP"));
            IAPMyScript.instance.AfterPurchase();
        }
        else if (string.Equals(e.purchasedProduct.definition.id, "EXTRA_SHELF_SLOTS_16", StringComparison.Ordinal))
        {
            Debug.Log(" Ads Remove : ");

            PlayerPrefs.SetInt("IAP", 1);
            PlayerPrefs.SetInt("EXTRA_PALLETS", PlayerPrefs.GetInt("IAP"));
            IAPMyScript.instance.AfterPurchase();
        }

        #endregion

        Debug.LogFormat("#IAP - PurchaseProcessingResult - Purchased Product: <b>{0}</b> >> Valid:<b>{1}</b> >> Type:<b>{2}</b>", pid, receiptIsValid, type);

        // Consumables get their callback inside ProcessProduct, so only non-consumables are
        // reported here.
        if(receiptIsValid) { 
          ProcessProduct(product);
          
          if( type != ProductType.Consumable ) {
            PurchaseCallbackManaged(true, pid);
          }
        } else {
          if( type != ProductType.Consumable ) {
            PurchaseCallbackManaged(false, pid);
          }  
        }

        return PurchaseProcessingResult.Complete;
    }

    /// <summary>
    /// Inserts or replaces the receipt for a product id; the dictionary must already exist, which
    /// LoadPurchases ensures.
    /// </summary>
    void AddReceipt(string pid, string receipt)
    {
        Debug.LogFormat("<b>#IAP - AddReceipt - {0}</b>", pid);
        if (receipts.ContainsKey(pid))
        {
            receipts[pid] = receipt;
        }
        else
        {
            receipts.Add(pid, receipt);
        }
    }

    /// <summary>
    /// Removing an id that is not present does nothing.
    /// </summary>
    void RemoveReceipt(string pid)
    {
        if (receipts.ContainsKey(pid))
        {
            Debug.LogFormat("<b>#IAP - RemoveReceipt - {0}</b>", pid);
            receipts.Remove(pid);
        }
    }

    /// <summary>
    /// Reports every receipt as valid, whatever its content; HasPurchased, LoadPurchases and
    /// ProcessPurchase all depend on its result.
    /// </summary>
    bool ValidateReceipt(string receipt)
    {
        return true;
    }

    /// <summary>
    /// Store callback when a purchase fails; sends a false result down the consumable or managed
    /// route according to product type.
    /// </summary>
    public void OnPurchaseFailed(Product item, PurchaseFailureReason r)
    {
        Debug.LogFormat("#IAP - OnInitializeFailed - item: {0}, r: {1}", item, r);

        if ( item.definition.type == ProductType.Consumable )
        {
            PurchaseCallbackConsumable(item.definition.storeSpecificId, false, string.Empty);
        }
        else
        {
            PurchaseCallbackManaged(false, item.definition.storeSpecificId );
        }
    }
    /// <summary>
    /// Handles a deferred purchase the same way as a failure, reporting false to the waiting
    /// callback.
    /// </summary>
    void OnDeferred(Product item)
    {
        Debug.Log("#IAP - Purchase deferred: " + item.definition.id);
        if ( item.definition.type == ProductType.Consumable )
        {
            PurchaseCallbackConsumable(item.definition.storeSpecificId, false, string.Empty);
        }
        else
        {
            PurchaseCallbackManaged( false, item.definition.storeSpecificId );
        }
    }
    #endregion
    #endregion

    #region RECEIPTS
    /// <summary>
    /// Joined by plain string concatenation, so any path separator must come from
    /// FileUtils.PersistentDataPathFS.
    /// </summary>
    string receiptsPath
    {
        get
        {
            return FileUtils.PersistentDataPathFS + "receipts.json";
        }
    }
    private void SaveReceipts()
    {
        DebugReceipts();
        var json = JsonHelper.Serialize(receipts);
        // Replaces the whole file each time with the current dictionary.
        System.IO.File.WriteAllText(receiptsPath, json);
    }
    /// <summary>
    /// Loads saved receipts or creates an empty file, then applies each saved receipt as ownership
    /// before the store is contacted.
    /// </summary>
    private void LoadPurchases()
    {

        // On first launch the file is missing, so an empty dictionary is created and written at
        // once.
        bool fileExists = System.IO.File.Exists(receiptsPath);

        if ( fileExists )
        {
            var json = System.IO.File.ReadAllText(receiptsPath);
            receipts = JsonHelper.Deserialize<Dictionary<string, string>>(json);
            DebugReceipts();
        }
        else
        {
            receipts = new Dictionary<string, string>();
            SaveReceipts();
        }

        // if there are purchases in a live build
        if (receipts.Count > 0 && BuildConfig.CurrentBuildMode == BuildConfig.BuildMode.LIVE)
        {
            Settings.ParentalGateEnabled = false;
            Settings.ParentalGateValidated = false;
        }

        // Each saved id is delivered with the receipt text as strData, so a StoreItem's receipt
        // field holds the receipt here but the localized price after ProcessProduct.
        foreach (var key in receipts.Keys)
        {
            DeliverManagedProduct(key, ValidateReceipt(receipts[key]), receipts[key]);
        }
    }

    void DebugReceipts()
    {
    }

    /// <summary>
    /// True only when a receipt is stored for the id and passes ValidateReceipt; consumables never
    /// get receipts stored, so they return false.
    /// </summary>
    public bool HasPurchased(string storeId)
    {
        if (receipts.ContainsKey(storeId))
        {
            return ValidateReceipt(receipts[storeId]);
        }
        return false;
    }
    #endregion

    #region GETTERS
    /// <summary>
    /// Returns the first store item whose item data model equals the serial, or null with a
    /// warning.
    /// </summary>
    public StoreItem GetStoreItemByModelSerial(string modelSerial)
    {
        var model = storeModelsList.Find(si => si.iapItemData.model.Equals(modelSerial));
        if (model == null)
        {
            Debug.LogWarningFormat("Couldn't find StoreItem: ModelSerial: {0}", modelSerial);
        }
        return model;
    }
    /// <summary>
    /// Returns the first store item whose item data StoreID equals the id, or null with a warning;
    /// feature and consumable ids have no StoreItem.
    /// </summary>
    public StoreItem GetStoreItem(string storeItemID)
    {
        var model = storeModelsList.Find(si => si.iapItemData.StoreID.Equals(storeItemID));
        if (model == null)
        {
            Debug.LogWarningFormat("Couldn't find StoreItem: StoreItemID: {0}", storeItemID);
        }
        return model;
    }
    /// <summary>
    /// Looks up the localized price from the store's product list; products is set only in
    /// OnInitialized.
    /// </summary>
    public string GetProductPrice(string productId)
    {
        var product = products.Find(p => productId.Equals(p.definition.storeSpecificId));
        if (product != null)
            return product.metadata.localizedPriceString;

        // Placeholder shown when the id is not among the store's products.
        return "$#.##";
    }
    /// <summary>
    /// Returns the localized title; an unknown id yields the same placeholder text as the price
    /// getter.
    /// </summary>
    internal string GetProductName(string productId)
        {
            var product = products.Find(p => productId.Equals(p.definition.storeSpecificId));
            if (product != null)
                return product.metadata.localizedTitle;

            return "$#.##";
        }

    #endregion

    #region DEFAULT ITEMS
    /// <summary>
    /// Appends a StoreItem for each default item data; these are not deduplicated by StoreID like
    /// the non-default ones.
    /// </summary>
    void AddDefaultItems()
    {
        iapModelsData.ForEach(imd =>
        {
            if (imd.IsDefault)
            {
                storeModelsList.Add(new StoreItem().Init(imd));
            }
        });
    }
    #endregion

    #region BONUSES
    /// <summary>
    /// Starts the designer mode purchase through the shared callback path.
    /// </summary>
    public void PurchasePallets(Action<bool, StoreItem> callback)
    {
        PurchaseProduct(DESIGNER_MODE_PID, callback);
    }
    public void PurchaseExtraShelfSlots16(Action<bool, StoreItem> callback)
    {
        PurchaseProduct(SELF_SLOTS_16_PID, callback);
    }
    public void PurchaseExtraShelfSlots32(Action<bool, StoreItem> callback)
    {
        PurchaseProduct(SELF_SLOTS_32_PID, callback);
    }
    /// <summary>
    /// Callback for the portfolio slot consumable, kept separately from the shared purchase
    /// callback and cleared after it fires.
    /// </summary>
    Action<bool, string> callbackPurchaseSlot;
    /// <summary>
    /// Does nothing when the store is not initialized, so the given callback is never called in
    /// that case.
    /// </summary>
    public void BuyPortifolioSlot(Action<bool, string> callbackPurchaseSlot)
    {
        if (controller != null)
        {
            this.callbackPurchaseSlot = callbackPurchaseSlot;
            controller.InitiatePurchase(EXTRA_PORTIFOLIO_SLOT_PID);
        }
    }
    #endregion
    #region BUNDLESTUFF
    /// <summary>
    /// Static so callers can query without the instance; false before Initialize creates the list.
    /// </summary>
    public static bool HasPurchasedBundle(string bundleID)
    {
        if (purchasedBundles != null)
        {
            return purchasedBundles.Contains(bundleID);
        }
        return false;
    }
    /// <summary>
    /// True when at least one store item lists the bundle id in its bundles and has no receipt yet;
    /// e.g. two items in bundle "B", one owned, gives true; both owned gives false.
    /// </summary>
    public bool BundleWillEnableModels(string bundleID)
    {
        List<string> models = new List<string>();
        foreach (var si in storeModelsList)
        {
            if (si.iapItemData.bundles.Contains(bundleID) && !si.HasReceipt)
            {
                models.Add(si.modelSerial);
            }
        }
        return models.Count > 0;
    }
    #endregion
    #region RESTORE

    /// <summary>
    /// Flag cleared by OnRestoreTransactions.
    /// </summary>
    bool restoring;
    public void RestorePurchases()
    {
    }
    /// <summary>
    /// Logs the restore result and clears the restoring flag; a true result means only that the
    /// restore process succeeded, not that any purchase came back.
    /// </summary>
    void OnRestoreTransactions(bool result)
    {
        Debug.LogWarningFormat("IAPManager:: OnRestoreTransactions() >> result: {0}", result);
        if (result)
        {
            // This does not mean anything was restored,
            // merely that the restoration process succeeded.
        }
        else
        {
            // Restoration failed.
        }
        restoring = false;
    }
    #endregion
}
