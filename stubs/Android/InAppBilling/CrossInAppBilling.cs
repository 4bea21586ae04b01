// Stand-in for Plugin.InAppBilling (Google Play Billing) on a phone whose store account has paid
// for nothing: it connects, finds no purchases, lists the products it is asked for at a
// placeholder price, and every purchase ends unpaid (the payment is declined).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public enum ItemType
	{
		InAppPurchase,
		Subscription,
	}

	public enum PurchaseState
	{
		Purchased,
		Purchasing,
		Restored,
		FreeTrial,
		PaymentPending,
	}

	public enum PurchaseError
	{
		BillingUnavailable,
		GeneralError,
		UserCancelled,
		AppStoreUnavailable,
		PaymentNotAllowed,
		PaymentInvalid,
		ServiceUnavailable,
		ServiceDisconnected,
		ServiceTimeout,
	}

	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string LocalizedPrice { get; set; }
	}

	public class InAppBillingPurchase
	{
		public string Id { get; set; }
		public DateTime TransactionDateUtc { get; set; }
		public string ProductId { get; set; }
		public PurchaseState State { get; set; }
		public string PurchaseToken { get; set; }
		public string OriginalJson { get; set; }
	}

	public class InAppBillingPurchaseException : Exception
	{
		public InAppBillingPurchaseException(PurchaseError error, string message) : base(message)
		{
			PurchaseError = error;
		}

		public PurchaseError PurchaseError { get; }
	}

	public interface IInAppBilling
	{
		Task<bool> ConnectAsync(bool enablePendingPurchases = true);
		Task DisconnectAsync();
		Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
		Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
		Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
		Task<bool> AcknowledgePurchaseAsync(string purchaseToken);
	}

	public static class CrossInAppBilling
	{
		public static IInAppBilling Current { get; } = new UnpaidStore();
	}

	/// <summary>
	/// The store's answers. Each call returns to its caller asynchronously, as a store round trip
	/// would, on the caller's context.
	/// </summary>
	sealed class UnpaidStore : IInAppBilling
	{
		const string Tag = "InAppBilling";
		const string PlaceholderPrice = "$0.99";
		bool connected;

		public async Task<bool> ConnectAsync(bool enablePendingPurchases = true)
		{
			await Task.Yield();
			connected = true;
			Android.Util.Log.Info(Tag, "connected");
			return true;
		}

		public async Task DisconnectAsync()
		{
			await Task.Yield();
			connected = false;
		}

		void CheckConnected()
		{
			if (!connected)
				throw new InAppBillingPurchaseException(PurchaseError.ServiceDisconnected, "Billing service is not connected");
		}

		public async Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			await Task.Yield();
			CheckConnected();
			Android.Util.Log.Info(Tag, $"no purchases of {itemType}");
			return Array.Empty<InAppBillingPurchase>();
		}

		public async Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds)
		{
			await Task.Yield();
			CheckConnected();
			return productIds.Select(id => new InAppBillingProduct { ProductId = id, LocalizedPrice = PlaceholderPrice }).ToArray();
		}

		public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
		{
			await Task.Yield();
			CheckConnected();
			Android.Util.Log.Info(Tag, $"purchase of {productId} declined");
			throw new InAppBillingPurchaseException(PurchaseError.GeneralError, "The payment was declined");
		}

		public async Task<bool> AcknowledgePurchaseAsync(string purchaseToken)
		{
			await Task.Yield();
			CheckConnected();
			// No purchase was made, so there is nothing to acknowledge.
			return false;
		}
	}
}
