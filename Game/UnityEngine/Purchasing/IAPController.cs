/*
 * Wraps Unity IAP for one product at a time. A nested singleton store listener loads the default
 * product catalog, registers each catalog product with any per-store IDs, and starts purchasing
 * initialization the first time the class is touched. A component calls Init to register itself as
 * the singleton's target and prepare a developer payload; Purchase then forwards to the store
 * controller. Store callbacks reach the component only when the product ID matches its productId,
 * and are relayed to the UnityEvents assigned in the inspector. VerifyReceipt posts receipt JSON
 * to a server endpoint as a coroutine.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Collections;
using System.Text;

using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing {

	public class IAPController : MonoBehaviour {

		public class IAPStoreManager: IStoreListener
		{
			/// <summary>
			/// Built by the static initializer, so the constructor, and with it
			/// UnityPurchasing.Initialize, runs once on first access to the class; all
			/// IAPController components share this instance.
			/// </summary>
			private static IAPStoreManager instance = new IAPStoreManager();

			private ProductCatalog catalog;
			/// <summary>
			/// Stays null until OnInitialized; GetProduct and InitiatePurchase check it, so calls
			/// made earlier return null or log an error.
			/// </summary>
			protected IStoreController controller;
			protected IExtensionProvider extensions;

			/// <summary>
			/// Holds a single component; each AddTarget call replaces the previous one, so
			/// callbacks go to whichever component called Init last.
			/// </summary>
			private IAPController iAPController;

			private IAPStoreManager() 
			{
				catalog = ProductCatalog.LoadDefaultCatalog();

				var module = StandardPurchasingModule.Instance();

				// The FakeStore supports: no-ui (always succeeding), basic ui (purchase pass/fail), and 
				// developer ui (initialization, purchase, failure code setting). These correspond to 
				// the FakeStoreUIMode Enum values passed into StandardPurchasingModule.useFakeStoreUIMode.
				module.useFakeStoreUIMode = FakeStoreUIMode.StandardUser;

				var builder = ConfigurationBuilder.Instance(module);
				foreach (var product in catalog.allProducts)
				{
					// Products with store-specific IDs register a map from each ID to its store
					// name; others register under the catalog ID alone.
					if (product.allStoreIDs.Count > 0)
					{
						var ids = new IDs();
						foreach (var storeID in product.allStoreIDs)
						{
							ids.Add(storeID.id, storeID.store);
						}
						builder.AddProduct(product.id, product.type, ids);
					}
					else 
					{
						builder.AddProduct(product.id, product.type);
					}
				}
				// Initialization is asynchronous: the outcome arrives later through OnInitialized
				// or OnInitializeFailed on this listener.
				UnityPurchasing.Initialize(this, builder);
			}

			public static IAPStoreManager Instance {
				get {
					return instance;
				}
			}

			public IStoreController StoreController {
				get {
					return controller;
				}
			}

			public IExtensionProvider ExtensionProvider {
				get {
					return extensions;
				}
			}

			public bool HasProductInCatalog(string productID)
			{
				// Scans only the loaded catalog, so it answers correctly even before the store
				// controller exists.
				foreach (ProductCatalogItem item in catalog.allProducts)
				{
					if (item.id == productID)
						return true;
				}
				return false;
			}

			public Product GetProduct(string productID)
			{
				if (controller != null)
				{
					return controller.products.WithID(productID);
				}
				return null;
			}

			public void AddTarget(IAPController iAPC){
				iAPController = iAPC;
			}

			public void InitiatePurchase(string productID, string developerPayload)
			{
				if (controller == null)
				{
					Debug.LogError("Purchase failed because Purchasing was not initialized correctly");
					return;
				}
				controller.InitiatePurchase(productID, developerPayload);
			}

			// IStoreListener implementations
			public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
			{
				this.controller = controller;
				this.extensions = extensions;

				Debug.Log("Purchase Initialized");

				// Each receipt is parsed in two layers: the outer JSON carries Payload as a
				// string, which is parsed again for its signature. If several products have
				// receipts, the signature of the last one checked is kept.
				foreach(var item in controller.products.all)
				{
					if(item.hasReceipt) {
						Debug.Log("This User has Restorable Receipt.");
						Debug.Log("Product ID:" + item.definition.id);

						JSON Json = JsonUtility.FromJson<JSON>(item.receipt);
						Payload payload = JsonUtility.FromJson<Payload>(Json.Payload);
						iAPController.signature = payload.signature;

						Debug.Log("Signature:" + payload.signature);
					} 
					else {
						Debug.Log("No receipt.");
					}
				}
			}

			// called when Unity IAP encounters an unrecoverable initialization error.
			//
			// Note that this will not be called if Internet is unavailable; Unity IAP
			// will attempt initialization until it becomes available.
			public void OnInitializeFailed(InitializationFailureReason error)
			{
				Debug.LogError(string.Format("Purchasing failed to initialize. Reason: {0}", error.ToString()));

			}

			// called when a purchase completes.
			//
			// May be called at any time after OnInitialized().
			public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
			{
				// Purchases of other product IDs return Pending, which leaves the transaction
				// unconfirmed with the store.
				if(iAPController.productId == e.purchasedProduct.definition.id){
					Debug.Log("Product ID is Correct!");

					return iAPController.ProcessPurchase(e);
				}

				return PurchaseProcessingResult.Pending;
			}


			// called when a purchase fails.
			//
			// May be called at any time after OnInitialized().
			public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
			{
				// Failures for product IDs other than the component's productId produce no
				// notification.
				if(iAPController.productId == product.definition.id){
					iAPController.OnPurchaseFailed(product,reason);
				}
			}




		}


		[System.Serializable] public class OnPurchaseCompletedEvent : UnityEvent<Product> {}
		[System.Serializable] public class OnPurchaseFailedEvent: UnityEvent<Product, PurchaseFailureReason> {}

		/// <summary>
		/// Must be set before Awake runs; an empty value only logs an error and does not stop the
		/// component.
		/// </summary>
		[HideInInspector]public string productId;
		[HideInInspector]public bool consumePurchase;
		public OnPurchaseCompletedEvent onPurchaseComplete;
		public OnPurchaseFailedEvent onPurchaseFailed;

		private ILogger logger;

		private string developerPayload;

		/// <summary>
		/// Stays empty until OnInitialized finds a receipt; hasReceipt returns this value.
		/// </summary>
		[HideInInspector]public string signature = string.Empty;

		[HideInInspector]
		public class JSON {
			public string Store;
			public string TransactionID;
			public string Payload;
		}

		[HideInInspector]
		public class Payload {
			public string json;
			public string signature;
		}



		void Awake()
		{
			if(string.IsNullOrEmpty(productId))
			{
				Debug.LogError("IAPController productId is empty");
			}
			logger = Debug.logger;
		}

		public void Init()
		{
			if(!IAPStoreManager.Instance.HasProductInCatalog(productId))
			{
				logger.LogWarning("Init", "The product catalog has no product with the ID \"" + productId + "\"");   
			}
			string uuid = PlayerPrefs.GetString("ShinchanID");
			// An empty stored value gives a null payload; otherwise the stored string is passed
			// through Util.Decrypt before use.
			developerPayload = (string.IsNullOrEmpty(uuid)) ? null : Util.Decrypt(uuid);
			// Registration has to happen here, because purchase callbacks are routed only to the
			// registered component.
			IAPStoreManager.Instance.AddTarget(this);
			IAPStoreManager.Instance.GetProduct(productId);
		}

		public void Purchase()
		{
			Debug.Log("IAPController.Purchase() with product ID: " + productId);
			// If the store has not initialized, this only logs an error and onPurchaseFailed is
			// not raised.
			IAPStoreManager.Instance.InitiatePurchase(productId, developerPayload);
		}

		public void Restore()
		{
			// Restoring runs only on iOS, and the result callback only logs the transaction ID
			// from each product's receipt.
			if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				IAPStoreManager.Instance.ExtensionProvider.GetExtension<IAppleExtensions>().RestoreTransactions(result => {
					if (result) {
						foreach (var product in IAPStoreManager.Instance.StoreController.products.all) {
							JSON Json = JsonUtility.FromJson<JSON>(product.receipt);
							Debug.Log("Restore:" + Json.TransactionID);
						}
					} else {
						Debug.Log("Restore:Failed.");
					}
				});
			}
			else
			{
				Debug.Log("Restore iOS Only");
			}
		}

		/// <summary>
		/// Returns the stored signature, or an empty string when none was found.
		/// </summary>
		public string hasReceipt(){
			//成功した署名があれば
			string _stringData = string.Empty;
			if(signature != string.Empty){
				_stringData = signature;
			}
			Debug.Log("hasReceipt: "+_stringData);
			return _stringData;
		}

		/// <summary>
		/// 購入完了
		/// </summary>
		public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
		{
			Debug.Log(string.Format("IAPController.ProcessPurchase(PurchaseEventArgs {0} - {1})", e, e.purchasedProduct.definition.id));

			string _receipt = e.purchasedProduct.receipt;
			Debug.Log(_receipt);
			// The completed event fires for each matching purchase, but returning Pending leaves
			// the transaction unconfirmed with the store.
			onPurchaseComplete.Invoke(e.purchasedProduct);
            return PurchaseProcessingResult.Pending;
		}


		public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
		{
			Debug.Log(string.Format("IAPController.OnPurchaseFailed(Product {0}, PurchaseFailureReason {1})", product, reason));
			onPurchaseFailed.Invoke (product, reason);
		}

		/// <summary>
		/// Yields the VerifyReceipt enumerator, so when started as a coroutine it waits until the
		/// request finishes.
		/// </summary>
		IEnumerator checkReceipt(string json){
				yield return VerifyReceipt(json);
		}
		public IEnumerator VerifyReceipt(string json){
			byte[] bodyRaw = Encoding.UTF8.GetBytes(json);

			UnityWebRequest request = new UnityWebRequest();
			GameController game = SingletonMonoBehaviour<GameController>.Instance;
			// The base URL comes from a table keyed by the name of the game's current Target, and
			// the verify path is appended to it.
			request.url = game.ApiURL.GetTable()[game.Target.ToString()] + "/v2/api/verifyReceipt";
			request.uploadHandler = new UploadHandlerRaw(bodyRaw);
			request.downloadHandler = new DownloadHandlerBuffer();

			request.SetRequestHeader("x-kids-shinchan-session-token", string.Empty);

			request.SetRequestHeader("Content-Type", "application/json; charset=UTF-8");
			request.method = "POST";

			// Suspends the coroutine until the request completes. Transport errors and non-200
			// responses are only logged, and the request is disposed on every path.
			yield return request.Send();
			if (request.isError)
			{
				Debug.Log("Receipt API:Error");
				Debug.Log(request.error);
			}
			else
			{
				if(request.responseCode == 200){
					Debug.Log("Receipt API:Success");
					Debug.Log(request.downloadHandler.text);
				} else {
					Debug.Log("Receipt API:Failed");
					Debug.Log(request.downloadHandler.text);
				}

			}
			request.Dispose();
		}

	}

}
