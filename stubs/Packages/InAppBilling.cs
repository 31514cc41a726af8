// Stands in for Plugin.InAppBilling: a store that sells nothing; only a test's own call can mark a product bought.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, Subscription }

    public enum PurchaseState { Purchased, Canceled, Pending }

    public enum PurchaseError { AppStoreUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed, UserCancelled }

    public class InAppBillingProduct
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string LocalizedPrice { get; set; }
        public string ProductId { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; set; }
        public string ProductId { get; set; }
        public string PurchaseToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public PurchaseState State { get; set; }
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error, string message) : base(message) => PurchaseError = error;
        public PurchaseError PurchaseError { get; }
    }

    public static class CrossInAppBilling
    {
        private static InAppBillingImplementation current;

        public static bool IsSupported => true;

        public static InAppBillingImplementation Current => current ?? (current = new InAppBillingImplementation());

        public static void Dispose() => current = null;
    }

    public class InAppBillingImplementation
    {
        private static readonly HashSet<string> bought = new HashSet<string>();

        /// <summary>Marks a product as bought on this store (in memory, for tests only).</summary>
        public static void MarkPurchasedByTest(string productId)
        {
            lock (bought) bought.Add(productId);
        }

        private static InAppBillingPurchase PurchaseOf(string productId) => new InAppBillingPurchase
        {
            Id = "order-" + productId,
            ProductId = productId,
            PurchaseToken = "token-" + productId,
            TransactionIdentifier = "order-" + productId,
            State = PurchaseState.Purchased
        };

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>
        /// Any product id gets a made-up product with a fixed euro price; no store is queried.
        /// </summary>
        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Select(id => new InAppBillingProduct
            {
                ProductId = id,
                Name = id,
                Description = "In-app purchase " + id,
                LocalizedPrice = "€2.99",
                CurrencyCode = "EUR"
            }).ToList());

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            lock (bought) return Task.FromResult<IEnumerable<InAppBillingPurchase>>(bought.Select(PurchaseOf).ToList());
        }

        /// <summary>
        /// No purchase flow is shown: a product not marked by MarkPurchasedByTest fails with
        /// AppStoreUnavailable, and a marked one returns at once as Purchased.
        /// </summary>
        public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
        {
            lock (bought)
                if (!bought.Contains(productId))
                    throw new InAppBillingPurchaseException(PurchaseError.AppStoreUnavailable, "The app store is not available.");
            return PurchaseOf(productId);
        }

        public Task<bool> FinalizePurchaseAsync(params string[] transactionIdentifiers) => Task.FromResult(true);
    }
}
