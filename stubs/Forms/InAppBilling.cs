// Stand-in for Plugin.InAppBilling: a store that always answers unpaid (the asked products for sale, no purchases, purchases fail).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.InAppBilling.Abstractions;

namespace Plugin.InAppBilling
{
    public class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new UnpaidStore();

        private class UnpaidStore : IInAppBilling
        {
            /// <summary>
            /// Connects at once with no store behind it.
            /// </summary>
            public Task<bool> ConnectAsync() => Task.FromResult(true);

            public Task DisconnectAsync() => Task.CompletedTask;

            /// <summary>
            /// Each asked id gets a product with the same fixed price and no ProductId, whereas the
            /// plugin returns what the store lists for those ids.
            /// </summary>
            public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
                Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Select(x => new InAppBillingProduct { LocalizedPrice = "$0.99" }).ToList());

            public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType) =>
                Task.FromResult<IEnumerable<InAppBillingPurchase>>(new List<InAppBillingPurchase>());

            public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload) => Unavailable();

            public Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken) => Unavailable();

            private static Task<InAppBillingPurchase> Unavailable() =>
                Task.FromException<InAppBillingPurchase>(new InAppBillingPurchaseException(PurchaseError.ItemUnavailable));
        }
    }
}

namespace Plugin.InAppBilling.Abstractions
{
    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();

        Task DisconnectAsync();

        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);

        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);

        Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string payload);

        Task<InAppBillingPurchase> ConsumePurchaseAsync(string productId, string purchaseToken);
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
    }

    public class InAppBillingProduct
    {
        public string LocalizedPrice { get; set; }
    }

    public enum ItemType
    {
        InAppPurchase,
    }

    public enum PurchaseError
    {
        ItemUnavailable,
    }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(PurchaseError error) : base("Purchase error: " + error)
        {
            PurchaseError = error;
        }

        public PurchaseError PurchaseError { get; }
    }
}
