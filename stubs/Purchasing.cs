// Stand-in for Unity IAP and the app stores behind it (a billing service): it answers unpaid. Only a
// test's own call to Store makes the next purchase paid or cancelled, or an initialization fail.
// Purchases and their receipts are kept across scene loads; callbacks come on a later frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Extension
{
	public interface IPurchasingModule { }
}

namespace UnityEngine.Purchasing
{
	public enum ProductType { Consumable, NonConsumable, Subscription }

	public enum FakeStoreUIMode { Default, StandardUser, DeveloperUser }

	public enum PurchaseProcessingResult { Complete, Pending }

	public enum PurchaseFailureReason { PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid, UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown }

	public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

	public interface IStoreListener
	{
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);
		void OnInitializeFailed(InitializationFailureReason error);
		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
		void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
	}

	public interface IStoreController
	{
		ProductCollection products { get; }
		void InitiatePurchase(string productId);
		void InitiatePurchase(string productId, string developerPayload);
		void ConfirmPendingPurchase(Product product);
	}

	public interface IStoreExtension { }

	public interface IExtensionProvider
	{
		T GetExtension<T>() where T : IStoreExtension;
	}

	public interface IAppleExtensions : IStoreExtension
	{
		void RefreshAppReceipt(Action<string> successCallback, Action errorCallback);
		void RestoreTransactions(Action<bool> callback);
	}

	public class ProductDefinition
	{
		public string id { get; internal set; }
	}

	public class Product
	{
		public ProductDefinition definition { get; internal set; }
		public string receipt { get { return Store.purchases.TryGetValue(definition.id, out Store.Purchase p) ? p.receipt : null; } }
		public bool hasReceipt { get { return receipt != null; } }
		public override string ToString() { return definition.id; }
	}

	public class ProductCollection
	{
		public Product[] all { get; internal set; }
		public Product WithID(string id) { return all.FirstOrDefault(p => p.definition.id == id); }
	}

	public class PurchaseEventArgs
	{
		public Product purchasedProduct { get; internal set; }
	}

	public class StandardPurchasingModule : IPurchasingModule
	{
		/// <summary>
		/// Stored but never read, so no fake store UI appears.
		/// </summary>
		public FakeStoreUIMode useFakeStoreUIMode { get; set; }
		public static StandardPurchasingModule Instance() { return new StandardPurchasingModule(); }
	}

	public class IDs
	{
		/// <summary>
		/// Ignores its arguments; Unity maps the product to store-specific IDs.
		/// </summary>
		public void Add(string id, params string[] stores) { }
	}

	public class ConfigurationBuilder
	{
		internal readonly List<ProductDefinition> products = new List<ProductDefinition>();

		/// <summary>
		/// The modules are ignored and a new empty builder is returned.
		/// </summary>
		public static ConfigurationBuilder Instance(IPurchasingModule first, params IPurchasingModule[] rest) { return new ConfigurationBuilder(); }

		/// <summary>
		/// The product type is ignored, so consumables and non-consumables behave alike.
		/// </summary>
		public ConfigurationBuilder AddProduct(string id, ProductType type)
		{
			products.Add(new ProductDefinition { id = id });
			return this;
		}

		public ConfigurationBuilder AddProduct(string id, ProductType type, IDs storeIDs) { return AddProduct(id, type); }
	}

	[Serializable]
	public class StoreID
	{
		public string store;
		public string id;
	}

	[Serializable]
	public class ProductCatalogItem
	{
		public string id;
		public ProductType type;
		public List<StoreID> storeIDs = new List<StoreID>();
		public ICollection<StoreID> allStoreIDs { get { return storeIDs; } }
	}

	/// <summary>The catalog data file shipped with the game (Resources/IAPProductCatalog.json).</summary>
	public class ProductCatalog
	{
		public List<ProductCatalogItem> products = new List<ProductCatalogItem>();
		public ICollection<ProductCatalogItem> allProducts { get { return products; } }

		public static ProductCatalog LoadDefaultCatalog()
		{
			TextAsset asset = Resources.Load<TextAsset>("IAPProductCatalog");
			return asset == null ? new ProductCatalog() : JsonUtility.FromJson<ProductCatalog>(asset.text);
		}
	}

	public static class UnityPurchasing
	{
		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			new StoreController(listener, builder.products);
		}
	}

	/// <summary>The host's side of the store: its purchases, and what a test makes of the next one.</summary>
	public static class Store
	{
		internal class Purchase
		{
			public string transactionId;
			public string receipt;
			public bool pending;
		}

		enum Answer { Declined, Paid, Cancelled }

		internal static readonly Dictionary<string, Purchase> purchases = new Dictionary<string, Purchase>();
		static Answer next;
		static InitializationFailureReason? failure;

		public static void PayNext() { next = Answer.Paid; }
		public static void CancelNext() { next = Answer.Cancelled; }
		public static void FailNextInitialize(InitializationFailureReason reason) { failure = reason; }
		public static bool IsPending(string productId) { return purchases.TryGetValue(productId, out Purchase p) && p.pending; }

		public static void Clear()
		{
			purchases.Clear();
			next = Answer.Declined;
			failure = null;
		}

		/// <summary>The signature of purchase data, as the receipt server checks it.</summary>
		public static string Sign(string json)
		{
			return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
		}

		internal static InitializationFailureReason? TakeFailure()
		{
			InitializationFailureReason? reason = failure;
			failure = null;
			return reason;
		}

		internal static PurchaseFailureReason? Buy(Product product, string developerPayload)
		{
			Answer answer = next;
			next = Answer.Declined;
			if (answer == Answer.Cancelled)
				return PurchaseFailureReason.UserCancelled;
			if (product.hasReceipt)
				return PurchaseFailureReason.DuplicateTransaction;
			if (answer == Answer.Declined)
				return PurchaseFailureReason.PaymentDeclined;
			string id = product.definition.id;
			Purchase purchase = purchases[id] = new Purchase { transactionId = Guid.NewGuid().ToString("N"), pending = true };
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				purchase.receipt = Json(new { Store = "AppleAppStore", TransactionID = purchase.transactionId, Payload = AppReceipt() });
				return null;
			}
			string data = Json(new
			{
				orderId = "GPA." + purchase.transactionId,
				packageName = "com.example.game",
				productId = id,
				purchaseTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
				purchaseState = 0,
				developerPayload,
				purchaseToken = Guid.NewGuid().ToString("N"),
			});
			purchase.receipt = Json(new { Store = "GooglePlay", TransactionID = "GPA." + purchase.transactionId, Payload = Json(new { json = data, signature = Sign(data) }) });
			return null;
		}

		/// <summary>The app receipt of an iPhone: every purchase in the store, Base64.</summary>
		internal static string AppReceipt()
		{
			var inApp = purchases.Select(p => new { product_id = p.Key, transaction_id = p.Value.transactionId });
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(Json(new { in_app = inApp })));
		}

		static string Json(object value)
		{
			return JsonSerializer.Serialize(value, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
		}
	}

	class StoreController : IStoreController, IExtensionProvider, IAppleExtensions
	{
		readonly IStoreListener listener;

		public ProductCollection products { get; }

		internal StoreController(IStoreListener listener, IEnumerable<ProductDefinition> definitions)
		{
			this.listener = listener;
			products = new ProductCollection { all = definitions.Select(d => new Product { definition = d }).ToArray() };
			Engine.Later(() =>
			{
				if (Store.TakeFailure() is InitializationFailureReason reason)
				{
					listener.OnInitializeFailed(reason);
					return;
				}
				listener.OnInitialized(this, this);
				// Purchases not yet confirmed are handed over again.
				foreach (Product product in products.all.Where(p => Store.IsPending(p.definition.id)))
					Process(product);
			});
		}

		public void InitiatePurchase(string productId)
		{
			InitiatePurchase(productId, null);
		}

		public void InitiatePurchase(string productId, string developerPayload)
		{
			Product product = products.WithID(productId);
			Engine.Later(() =>
			{
				PurchaseFailureReason? failure = Store.Buy(product, developerPayload);
				Console.WriteLine("[Store] " + productId + ": " + (failure?.ToString() ?? "paid"));
				if (failure is PurchaseFailureReason reason)
					listener.OnPurchaseFailed(product, reason);
				else
					Process(product);
			});
		}

		void Process(Product product)
		{
			if (listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product }) == PurchaseProcessingResult.Complete)
				ConfirmPendingPurchase(product);
		}

		public void ConfirmPendingPurchase(Product product)
		{
			if (Store.IsPending(product.definition.id))
				Console.WriteLine("[Store] " + product.definition.id + ": confirmed");
			if (product.hasReceipt)
				Store.purchases[product.definition.id].pending = false;
		}

		public T GetExtension<T>() where T : IStoreExtension
		{
			return (T)(object)this;
		}

		public void RefreshAppReceipt(Action<string> successCallback, Action errorCallback)
		{
			Engine.Later(() =>
			{
				// Succeeds with a receipt built from the stored purchases when any exist and fails
				// otherwise; Unity asks the App Store for a fresh receipt.
				if (Store.purchases.Count > 0)
					successCallback(Store.AppReceipt());
				else
					errorCallback();
			});
		}

		public void RestoreTransactions(Action<bool> callback)
		{
			Engine.Later(() =>
			{
				// Every product with a receipt, consumable or not, goes to ProcessPurchase again,
				// and the callback always reports success. Apple restores only non-consumable and
				// subscription purchases.
				foreach (Product product in products.all.Where(p => p.hasReceipt))
					listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product });
				callback(true);
			});
		}
	}
}
