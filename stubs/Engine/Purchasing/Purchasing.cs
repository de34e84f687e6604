// Stand-in for Unity IAP (UnityEngine.Purchasing): the billing stand-in. No store is reachable,
// so nothing is ever paid: Initialize answers OnInitialized on the next frame with the products
// the game added, all available to purchase, none with a receipt, priced by a plain rule (see
// Price); every purchase answers OnPurchaseFailed(product, PaymentDeclined) on the next frame and
// a restore answers false. StandInBilling.Paid switches purchases to paid for tests alone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// The stand-in's one switch. Only test code may set Paid: then purchases succeed through
    /// ProcessPurchase with a receipt. EngineHost.Reset sets it back to false.
    /// </summary>
    public static class StandInBilling
    {
        public static bool Paid { get; set; }
    }

    public enum ProductType { Consumable, NonConsumable, Subscription }

    public enum FakeStoreUIMode { StandardUser }

    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public enum PurchaseFailureReason { PaymentDeclined }

    public enum PurchaseProcessingResult { Complete }

    public interface IPurchasingModule { }

    public interface IStoreListener
    {
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>();
    }

    public interface IAppleExtensions
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IMicrosoftConfiguration
    {
        bool useMockBillingSystem { get; set; }
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public FakeStoreUIMode useFakeStoreUIMode { get; set; }

        public static StandardPurchasingModule Instance() { return new StandardPurchasingModule(); }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> definitions = new List<ProductDefinition>();
        readonly MicrosoftConfiguration microsoft = new MicrosoftConfiguration();

        class MicrosoftConfiguration : IMicrosoftConfiguration
        {
            public bool useMockBillingSystem { get; set; }
        }

        public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest) { return new ConfigurationBuilder(); }

        public T Configure<T>() { return (T)(object)microsoft; }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            if (!definitions.Any(d => d.id == id)) definitions.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public class ProductDefinition
    {
        internal ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            storeSpecificId = id;
            this.type = type;
        }

        public string id { get; private set; }
        public string storeSpecificId { get; private set; }
        public ProductType type { get; private set; }
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; internal set; }
        public string localizedTitle { get; internal set; }
        public string localizedDescription { get; internal set; }
        public string isoCurrencyCode { get; internal set; }
        public decimal localizedPrice { get; internal set; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition)
        {
            this.definition = definition;
            decimal price = Price(definition);
            // Unity IAP fills this metadata from the store, but this stub makes it up. The title
            // is the id with underscores turned to spaces, the description is empty, the currency
            // is always USD, and the price string is a dollar sign with two decimals, such as
            // "$2.99".
            metadata = new ProductMetadata
            {
                localizedPrice = price,
                localizedPriceString = "$" + price.ToString("0.00", CultureInfo.InvariantCulture),
                localizedTitle = definition.id.Replace('_', ' '),
                localizedDescription = "",
                isoCurrencyCode = "USD"
            };
            availableToPurchase = true;
        }

        /// <summary>
        /// US dollars: a consumable costs $0.99, or n dollars less a cent when its id ends in a
        /// single digit n (packs 1, 2, 3 cost more as they grow); others cost $2.99, subscriptions $4.99.
        /// </summary>
        static decimal Price(ProductDefinition d)
        {
            if (d.type == ProductType.Subscription) return 4.99m;
            if (d.type == ProductType.NonConsumable) return 2.99m;
            string id = d.id;
            // Prices here come from this fixed rule, whereas Unity IAP takes them from the store.
            // For example, "pack_3" ends in a single digit, so n is 3 and the price is 2.99.
            // "coins_12" ends in two digits, so n stays 1. "pack_0" gives 0, which Math.Max raises
            // to 1. Both therefore cost 0.99.
            int n = id.Length > 1 && char.IsDigit(id[id.Length - 1]) && !char.IsDigit(id[id.Length - 2]) ? id[id.Length - 1] - '0' : 1;
            return Math.Max(n, 1) - 0.01m;
        }

        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; internal set; }
        public bool availableToPurchase { get; internal set; }
        public string receipt { get; internal set; }
        public string transactionID { get; internal set; }
        public bool hasReceipt { get { return !string.IsNullOrEmpty(receipt); } }
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] all) { this.all = all; }

        public Product[] all { get; private set; }

        public Product WithID(string id) { return all.FirstOrDefault(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product product) { purchasedProduct = product; }

        public Product purchasedProduct { get; private set; }
    }

    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            Store store = new Store(listener, builder.definitions.Select(d => new Product(d)).ToArray());
            EngineHost.Post(() => listener.OnInitialized(store, store));
        }

        class Store : IStoreController, IExtensionProvider, IAppleExtensions
        {
            readonly IStoreListener listener;

            internal Store(IStoreListener listener, Product[] all)
            {
                this.listener = listener;
                products = new ProductCollection(all);
            }

            public ProductCollection products { get; private set; }

            public T GetExtension<T>() { return this is T t ? t : default(T); }

            public void InitiatePurchase(string productId)
            {
                Product product = products.WithID(productId);
                if (product == null) Debug.LogWarning("Unable to purchase unknown product with id: " + productId);
                else InitiatePurchase(product);
            }

            public void InitiatePurchase(Product product)
            {
                EngineHost.Post(() =>
                {
                    if (!StandInBilling.Paid)
                    {
                        listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                        return;
                    }
                    product.transactionID = Guid.NewGuid().ToString("N");
                    product.receipt = "{\"Store\":\"StandIn\",\"TransactionID\":\"" + product.transactionID + "\",\"Payload\":\"standin\"}";
                    listener.ProcessPurchase(new PurchaseEventArgs(product));
                });
            }

            /// <summary>
            /// This body is empty. In Unity IAP this call tells the store that a pending purchase
            /// is finished; this stub keeps no pending state, so the call changes nothing.
            /// </summary>
            public void ConfirmPendingPurchase(Product product) { }

            public void RestoreTransactions(Action<bool> callback) { EngineHost.Post(() => callback(false)); }
        }
    }
}
