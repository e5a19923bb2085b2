using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Purchasing;

#if UNITY_IOS
using UnityEngine.iOS;
#endif

public class PurchaseController : SingletonMonoBehaviour<PurchaseController>, IStoreListener
{
	protected IStoreController storeController;
	protected IExtensionProvider extensionProvider;
	private Product targetProduct = null;
	private string productID = null;
	private string serverApiUrl = null;
	private bool isServerRequest = false;

	private bool isIOSRestore = false;
	private bool isAndroidRestore = false;
	private bool isPurchase = false;
	
	private int stateErrorCode;

	private float restoreElapsed;
	private bool isRunRestore;

	public State state { get; private set; }

	public Dictionary<string, string> receiptData { get; private set; }

	public bool Initialized { get; private set; }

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

	class GooglePayLoadJSON{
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

	/// <summary>
	/// 初期化
	/// </summary>
	protected override void OnAwake() 
	{
		// 通信タイムアウト設定
		UnityEngine.Networking.ConnectionConfig config = new ConnectionConfig();
		config.ConnectTimeout = 30000;
	}

	private void Start () 
	{
		serverApiUrl = string.Empty;
		targetProduct = null;
		receiptData = new Dictionary<string, string>();
		Initialized = false;
		state = State.Init;
	}
	//	購入画面呼出し
	public void Initialize (string apiUrl, string productId)
	{
		Initialized = false;
		stateErrorCode = 0;
		productID = productId;
		serverApiUrl = apiUrl;

		var module = StandardPurchasingModule.Instance();
		module.useFakeStoreUIMode = FakeStoreUIMode.StandardUser;
		ConfigurationBuilder builder = ConfigurationBuilder.Instance(module);
		builder.AddProduct (productID, ProductType.Subscription);
		UnityPurchasing.Initialize (this, builder);

		state = State.InitWait;
	}

	//	購入画面呼出しに成功すると、ここが呼ばれる
	public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
	{
		isServerRequest = false;

		storeController = controller;
		extensionProvider = extensions;
		
		foreach (var product in controller.products.all)
		{
			if (product.hasReceipt == true)
			{
				targetProduct = product;
				
				ReceiptJSON Renken = JsonUtility.FromJson<ReceiptJSON> (product.receipt);
				GooglePayload payload = JsonUtility.FromJson<GooglePayload> (Renken.Payload);
				receiptData["signature"] = payload.signature;
				receiptData["json"] = payload.json;

				GooglePayLoadJSON gpRenken = JsonUtility.FromJson<GooglePayLoadJSON> (payload.json);
				GameController.uuid = gpRenken.developerPayload;

				if (PlayerPrefs.HasKey("Status")){
					var status = PlayerPrefs.GetString("Status");
					if (status != "member"){
						isServerRequest = true;
						Debug.Log ("[OnInitialized] +++++ isRequest Only Store has Receipt +++++");
					}
				}else{
					isServerRequest = true;
					Debug.Log ("[OnInitialized] +++++ isRequest Only Store has Receipt or No PlayerPrefs +++++");
				}

			}

			
			if (isServerRequest)
				state = State.InitComplete;
			else
				state = State.InitComplete;
		}
	}

	//	購入画面呼出しに失敗すると、ここが呼ばれる
	public void OnInitializeFailed(InitializationFailureReason error)
	{
		Debug.LogError (String.Format("Purchasing failed to initialize. Reason: {0}", error.ToString()));

		switch (error) {
		case InitializationFailureReason.AppNotKnown:
			stateErrorCode = 102;
			break;

		case InitializationFailureReason.NoProductsAvailable:
			stateErrorCode = 103;
			break;
		
		case InitializationFailureReason.PurchasingUnavailable:
			stateErrorCode = 104;
			break;

		default:
			stateErrorCode = 199;
			break;
		}

		state = State.Error;
	}
	
	//  searchCell 's "Buy Now" is Tapped.
	public void Purchase()
	{
		state = State.Purchase;
		isPurchase = true;

        //  Call "iOS or Android" Purchase Prodcess.
		var uuid = PlayerPrefs.GetString("ShinchanID");
        var developerPayload = string.IsNullOrEmpty(uuid) ? string.Empty : Util.Decrypt(uuid);
        storeController.InitiatePurchase(productID, developerPayload);
	}

	//	購入完了後、ここが呼ばれる
	public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
	{
		//	受け取った情報を、receiptDataに格納する
		foreach (var product in storeController.products.all)
		{
			targetProduct = product;
			
			ReceiptJSON Renken = JsonUtility.FromJson<ReceiptJSON> (product.receipt);
			GooglePayload payload = JsonUtility.FromJson<GooglePayload> (Renken.Payload);
			receiptData["signature"] = payload.signature;
			receiptData["json"] = payload.json;
		}

		if (isPurchase) {
			// 1.購入
			// サーバに購入済かチェック
			// 購入フローへ
			state = State.VerifyReceipt;
			return PurchaseProcessingResult.Pending;
		} else if (isIOSRestore) {
			return PurchaseProcessingResult.Complete;
		} 
		else if (isServerRequest) { // サーバチェック
			isServerRequest = false;
			state = State.InitComplete;
			return PurchaseProcessingResult.Complete;
		} else { // アプリ起動時処理
			state = State.PurchaseComplete;
		}

		return PurchaseProcessingResult.Complete;
	}

	//	購入失敗後、ここが呼ばれる
	public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
	{
		if (reason == PurchaseFailureReason.DuplicateTransaction) {
			state = (Initialized) ? State.PurchaseAlready : State.Error;

		} else if (reason == PurchaseFailureReason.UserCancelled) {
			Debug.Log ("[OnPurchaseFailed] User Cancelled");
			if (product.hasReceipt) {
				Debug.Log ("[OnPurchaseFailed] Android Restore");
				targetProduct = product;
				isAndroidRestore = true;
				// ここからフローに入るので、処理時間が長い：AndroidでCancelした場合はここを通る
				state = State.VerifyReceipt;
			} else {
				Debug.Log ("[OnPurchaseFailed] Android No Receipt");
				// iOSでCancelした場合はここを通る
				state = State.PurchaseComplete;
			}
		} else {
			state = State.PurchaseComplete;
		}
	}

	public void Restore()
	{
		Debug.Log ("Restore iOS Only");
		// ストアは初期化時にレシートを渡すので、そのまま復元完了とする
		state = State.RestoreTransactionsComplete;
	}


	private IEnumerator VerifyReceipt ()
	{
		//  受け取った情報がなければ読み込まない
		if (receiptData.Count < 1)
			yield break;

        string body = string.Empty;
		body = "{\"json\": "+ receiptData["json"] +", \"signature\": \""+ receiptData["signature"] +"\", \"device_id\": \""+GameData.instance.UniqueId+"\"}";
			
		byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(body);
		var request = new UnityWebRequest ();
		request.url = serverApiUrl + "/v2/api/verifyReceipt";

		request.uploadHandler = new UploadHandlerRaw (bodyRaw);
		request.downloadHandler = new DownloadHandlerBuffer ();
		request.SetRequestHeader ("x-kids-shinchan-session-token", GameController.session_token);
		request.SetRequestHeader ("Content-Type", "application/json; charset=UTF-8");
		request.method = "POST";
		yield return request.Send ();

		if (request.isError) {
			Debug.Log ("[VerifyReceipt] Error");
			Debug.Log (request.responseCode);
			stateErrorCode = (int)request.responseCode;
			state = State.Error;
		} else if (request.responseCode == 200) {
			var response = JsonUtility.FromJson<VerifyApiResponse>(request.downloadHandler.text);
			PlayerPrefs.SetString("Status", response.status);

				GooglePayLoadJSON androidReceipt = JsonUtility.FromJson<GooglePayLoadJSON> (receiptData["json"]);
				PlayerPrefs.SetString ("ShinchanID", Util.Encrypt(androidReceipt.developerPayload));
				
			PlayerPrefs.Save ();

			storeController.ConfirmPendingPurchase( targetProduct );

			state = State.VerifyReceiptComplete;
		} 
		else if(request.responseCode == 503){  
			Debug.Log ("[VerifyReceipt] Maintenance");
			state = State.Maintenance;
		}else {
			Debug.Log ("[VerifyReceipt] Failed " + request.responseCode);
			stateErrorCode = (int)request.responseCode;
			state = State.Error;
		}
		
		request.Dispose ();
	}
	
	private void Reload()
	{
		PlayerPrefs.SetInt("splash", 1);
		PlayerPrefs.Save();

		SingletonMonoBehaviour<GameController>.Instance.ReloadScene();
	}
	private void Update () 
	{
		switch (state) {
		case State.Init:
			break;

		case State.InitWait:
			break;
		
		case State.InitComplete:
			Initialized = true;
			state = State.None;
			break;

		case State.VerifyReceipt:
			state = State.VerifyReceiptWait;
			StartCoroutine ("VerifyReceipt");
			break;

		case State.VerifyReceiptWait:
			break;

		case State.VerifyReceiptComplete:
			
			if (isPurchase) {
				Debug.Log ("Purchase restart");
				isPurchase = false;
				Reload();
			} else if (isAndroidRestore) {
				Debug.Log ("Android Restore restart");
				isAndroidRestore = false;
				Reload();
			} else if (isIOSRestore) {
				Debug.Log ("iOS Restore restart");
				isIOSRestore = false;
				Reload();
			} else {
				state = State.None;
			}

			break;

		case State.Purchase:
			state = State.PurchaseWait;
			break;

		case State.PurchaseWait:
			break;

		case State.PurchaseAlready:
		case State.PurchaseComplete:
			state = State.None;
			SingletonMonoBehaviour<GameController>.Instance.ChangeWebView (true);
			break;

		case State.RestoreTransactions:
			isIOSRestore = true;
			state = State.RestoreTransactionsWait;
			break;
		
		case State.RestoreTransactionsWait:
			break;

		case State.RestoreTransactionsComplete:
			state =  State.None;
			SingletonMonoBehaviour<GameController>.Instance.ChangeWebView (true);
			break;

		case State.Error:
			state = State.None;
			SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network ,stateErrorCode);
			break;

		case State.Maintenance:
			state = State.None;
			SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Maintenance,0);
			break;

		}


		if (isRunRestore) {
			restoreElapsed += Time.deltaTime;
			if (restoreElapsed >= 30) {
				isRunRestore = false;
				restoreElapsed = 0.0f;
			}
		}
	}

	
}
