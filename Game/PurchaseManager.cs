using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.Purchasing;

#if UNITY_IOS
using UnityEngine.iOS;
#endif

public class PurchaseManager : SingletonMonoBehaviour<PurchaseManager>, IStoreListener
{
    private enum PurchaseStatus : int
    {
        awake = 0,
		//  Unity IAP Callback, OnInitialized returns true.
        initialized = 1,
		ReceiptCheck = 2,
		WaitReceiptCheck = 3,
		//	searchCell 's "Buy Now" is Tapped.
        ToPurchase = 4,
		//  Purchase success
        Purchased = 5,
		//  Purchase failed
        Failed = 6,
		//  Restore checked 
        Restore = 7,
    };

    //  productID is equal Apple Connect 's ProductID
    private string productId;

    //  server kobetsuID
    private string developerPayload;

    protected IStoreController controller;
    protected IExtensionProvider extensions;

	[HideInInspector]
	public Dictionary<string, string> receiptData = new Dictionary<string, string> ();

	//  Purchase state check
    private PurchaseStatus state;

	private Product targetProduct = null;

	//  URL
	private string host;


    protected override void OnAwake()
    {
        state = PurchaseStatus.awake;
    }

	private void Update()
	{
		if(state == PurchaseStatus.awake && Application.platform == RuntimePlatform.IPhonePlayer && receiptData.Count > 0
		&& receiptData.ContainsKey("payload") && string.IsNullOrEmpty(receiptData["payload"]) == false)
		{
			UnityEngine.Debug.Log("state change.");
			state = PurchaseStatus.initialized;
			Restore();
		}
	}

    public IEnumerator Init( UnityAction<GameController.GameState> callBack )
    {
		var ApiURLs = SingletonMonoBehaviour<GameController>.Instance.ApiURL.GetTable ();
    	host = ApiURLs [SingletonMonoBehaviour<GameController>.Instance.Target.ToString ()];
        
		var ProductIDs = SingletonMonoBehaviour<GameController>.Instance.ProductID.GetTable ();
    	productId = ProductIDs[SingletonMonoBehaviour<GameController>.Instance.Target.ToString()];

    	if (string.IsNullOrEmpty(productId))
    	    Debug.LogError("PurchaseManager productId is empty");

        var module = StandardPurchasingModule.Instance();
        module.useFakeStoreUIMode = FakeStoreUIMode.StandardUser;

        //  Initialize purchase system
        ConfigurationBuilder builder = ConfigurationBuilder.Instance(module);
        builder.AddProduct(productId, ProductType.Subscription);
        //  Connect your App store account
        UnityPurchasing.Initialize(this, builder);

        while (state != PurchaseStatus.initialized)
        {
            yield return new WaitForEndOfFrame();
        }
		callBack( GameController.GameState.ReceiptCheck );
    }

    //  Purchase kick system
    //  This function Called by Unity IAP.
    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        this.controller = controller;
        this.extensions = extensions;
		
        var uuid = PlayerPrefs.GetString("ShinchanID");
        Debug.Log("PurchaseManager OnInitialized uuid = " + uuid);
        developerPayload = string.IsNullOrEmpty(uuid) ? string.Empty : Util.Decrypt(uuid);
        Debug.Log("PurchaseManager OnInitialized developerPayload = " + developerPayload);
        Debug.Log("Purchase Initialized");
		foreach (var product in controller.products.all)
		{
			targetProduct = product;

			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				if (string.IsNullOrEmpty (product.receipt) || string.IsNullOrEmpty (GameController.uuid)) {
					
					extensions.GetExtension<IAppleExtensions>()
					.RefreshAppReceipt( receipt => {
						UnityEngine.Debug.Log( "RefreshReceipt:" + receipt);
						receiptData["payload"] = receipt;
					}, () => {
						UnityEngine.Debug.Log("No Receipt.");
						//	ReceiptNilの場合もすぐ終わらせる
						state = PurchaseStatus.initialized;
					});
				}else{
					UnityEngine.Debug.Log ("Analyze Receipt.");
					ReceiptAnalyze(product.receipt);
					state = PurchaseStatus.initialized;
				}
			}
			else
			{
				if (product.hasReceipt) {
					//	レシートを解析する
					UnityEngine.Debug.Log("Analyze Receipt.");
					ReceiptAnalyze(product.receipt);
				}else {
					UnityEngine.Debug.Log("No receipt.");
				}
				state = PurchaseStatus.initialized;
			}
		}
    }

    //  Purchase failed to initialize
    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.LogError(String.Format("Purchasing failed to initialize. Reason: {0}", error.ToString()));
		SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network, 102);
    }

    //  searchCell 's "Buy Now" is Tapped.
    public void Purchase()
    {
		state = PurchaseStatus.ToPurchase;
        Debug.Log("Purchase Product ID: " + productId);
        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            Debug.Log(String.Format("Purchase with product ID: {0}", productId));
            controller.InitiatePurchase(productId);
        }
        else
        {
            var uuid = PlayerPrefs.GetString("ShinchanID");
            Debug.Log("PurchaseManager Purchase uuid = " + uuid);
            developerPayload = string.IsNullOrEmpty(uuid) ? string.Empty : Util.Decrypt(uuid);
            Debug.Log("PurchaseManager Purchase developerPayload = " + developerPayload);
            Debug.Log(String.Format("Purchase with product ID: {0}, developerPayload {1}", productId, developerPayload));
            controller.InitiatePurchase(productId, developerPayload);
        }
    }

    //  Call "iOS or Android" Purchase Prodcess.
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        foreach (var product in controller.products.all)
        {
            ReceiptJSON Renken = JsonUtility.FromJson<ReceiptJSON>(product.receipt);
            if( Application.platform == RuntimePlatform.IPhonePlayer )
            {
                receiptData["payload"] = Renken.Payload;
                Debug.Log( "iOS PayLoad" );

            }
            else
            {
                GooglePayload payload = JsonUtility.FromJson<GooglePayload>(Renken.Payload);
                receiptData["signature"] = payload.signature;
                receiptData["json"] = payload.json;
                Debug.Log("Android PayLoad = " + payload.json);
            }
        }

        if (state == PurchaseStatus.ToPurchase)
        {
            StartCoroutine("VerifyReceipt");
            return PurchaseProcessingResult.Pending;
        }
        else if (state == PurchaseStatus.initialized && Application.platform == RuntimePlatform.Android)
        {
            return PurchaseProcessingResult.Complete;
        }
        Debug.Log("ProcessPurchase() done.");
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
		if (reason == PurchaseFailureReason.DuplicateTransaction) {
		    Debug.Log(String.Format("Product[{0}] is Already Purchased.", product.definition.id));
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                Debug.Log("Platform: iOS");
            }
            else
            {
				GooglePayLoadJSON gpRenken = JsonUtility.FromJson<GooglePayLoadJSON> (receiptData["json"]);
                Debug.Log("Platform: Android. UUID From Receipt. " + gpRenken.developerPayload);
            }

        	state = PurchaseStatus.initialized;
		} else if (reason == PurchaseFailureReason.UserCancelled) {
		    Debug.Log ("User Cancelled");
			if (product.hasReceipt) {
				//  Receiptがある場合、既に購入している
				state = PurchaseStatus.Restore;
				Debug.Log ("***** hasReceipt ***** " + state);
				StartCoroutine ("VerifyReceipt");
			}

		} else {
		    Debug.LogError(String.Format("Purchasing failed to initialize. Reason: {0}", reason.ToString()));
		}
		SingletonMonoBehaviour<GameController>.Instance.ChangeWebView (true);
	}

	private IEnumerator VerifyReceipt()
	{
		Debug.Log ("VerifyReceipt()");
		string body = string.Empty;
		if (receiptData.Count <= 0 )
			yield break;

        if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            Debug.Log(string.Format("Receipt Data[VerifyReceipt] -> payload:{0}", receiptData["payload"]));
            body = "{\"receipt\": \""+ receiptData["payload"] +"\"}";
        }
        else
        { 
        	Debug.Log(string.Format("Receipt Data[VerifyReceipt] -> signature:{0} json:{1}", receiptData["signature"], receiptData["json"]));
        	body = "{\"json\": "+ receiptData["json"] +", \"signature\": \""+ receiptData["signature"] +"\"}";
    	}
        Debug.Log (body);

		byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(body);
		var request = new UnityWebRequest ();
		request.url = host + "/v2/api/verifyReceipt";
		request.uploadHandler = new UploadHandlerRaw (bodyRaw);
		request.downloadHandler = new DownloadHandlerBuffer ();
		request.SetRequestHeader ("x-kids-shinchan-session-token", GameController.session_token);
		request.SetRequestHeader ("Content-Type", "application/json; charset=UTF-8");
		request.method = "POST";
		yield return request.Send ();

		if (request.isError) {
		    Debug.Log("Receipt API:Error");
			Debug.Log (request.error);
			Debug.Log (request.responseCode);
			SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network, 90);
		}else if (request.responseCode == 200) {
			Debug.Log ("Receipt API:Success");
			Debug.Log (request.downloadHandler.text);
			//	"pending" "no_purchase" "free_time" "free_capability" "member" "expired"
		    var response = JsonUtility.FromJson<VerifyApiResponse>(request.downloadHandler.text);
		    PlayerPrefs.SetString("Status", response.status);
            if (Application.platform == RuntimePlatform.IPhonePlayer)
                GameController.payload = receiptData["payload"];
            else {
				GooglePayLoadJSON gpRenken = JsonUtility.FromJson<GooglePayLoadJSON> (receiptData["json"]);
                Debug.Log("UUID From Receipt. " + gpRenken.developerPayload);

	          	PlayerPrefs.SetString("ShinchanID", Util.Encrypt(gpRenken.developerPayload));
	      	}
	        PlayerPrefs.Save();
            
            controller.ConfirmPendingPurchase( targetProduct );

			if (state == PurchaseStatus.ToPurchase){
				Debug.Log ("Purchase restart");

				PlayerPrefs.SetInt("splash", 1);
				PlayerPrefs.Save();

				SingletonMonoBehaviour<GameController>.Instance.ReloadScene();
			}
				
			else if (state == PurchaseStatus.Restore && response.status == "member") {
				// Restoreボタンを押下して購入済がある場合
				Debug.Log ("Restore restart");

				PlayerPrefs.SetInt("splash", 1);
				PlayerPrefs.Save();

				SingletonMonoBehaviour<GameController>.Instance.ReloadScene();
			}
			else {
				state = PurchaseStatus.initialized;
			}
			
		} else if (request.responseCode == 503) {
		    Debug.Log("Receipt API:Maintenance");
			SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Maintenance,0);
		}else {
			Debug.Log("Receipt API:Failed");
			Debug.Log (request.downloadHandler.text);
			SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network, 91);
		}
		request.Dispose ();
	}

	private void ReceiptAnalyze(string receipt)
	{
		ReceiptJSON Renken = JsonUtility.FromJson<ReceiptJSON> (receipt);
        if(Application.platform == RuntimePlatform.IPhonePlayer)
        {
            receiptData["payload"] = Renken.Payload;
            Debug.Log(String.Format("Receipt Data[OnInitialize] -> TransactionID:{0}", Renken.TransactionID));
        }
        else
        {
			GooglePayload payload = JsonUtility.FromJson<GooglePayload> (Renken.Payload);
			receiptData["signature"] = payload.signature;
			receiptData["json"] = payload.json;

			GooglePayLoadJSON gpRenken = JsonUtility.FromJson<GooglePayLoadJSON> (payload.json);
			GameController.uuid = gpRenken.developerPayload;
			Debug.Log(String.Format("Receipt Data[OnInitialize] -> signature:{0} json:{1}", payload.signature, payload.json));
        }
	}

    //  iOS can restore the purchase using iAp.
    public void Restore()
    {

    	if(Application.platform == RuntimePlatform.IPhonePlayer)
    	{
			extensions.GetExtension<IAppleExtensions>()
			.RestoreTransactions( result => {
				if (result) {
					foreach (var product in controller.products.all) {

						ReceiptJSON Renken = JsonUtility.FromJson<ReceiptJSON> (product.receipt);

						Debug.Log("Restore:" + Renken.TransactionID);
					}
				} else {
					Debug.Log ("Restore:Failed.");
				}
			});
    	}
    	else
    	{
    	    Debug.Log("Restore iOS Only");
    	}
	}

	class ReceiptJSON
	{
		public string Store;
		public string TransactionID;
		public string Payload;
	}

	class GooglePayload
	{
		public string json;
		public string signature;
	}

	class GooglePayLoadJSON
	{
		public string autoRenewing;
		public string orderId;
		public string packageName;
		public string productId;
		public string purchaseTime;
		public string purchaseState;
		public string developerPayload;
		public string purchaseToken;
	}

	class VerifyApiResponse
	{
		public string status;
		public string receipt_expires;
		public int free_play_count;
	}
}
