/*
 * Drives IAPController directly on a game whose id and session are already set: after the base
 * class starts the scene, the constructor runs 0.1 s more and sends SetUUID, so id1 and t1 exist
 * before any purchase. The first test makes a paid Regist so the store holds a receipt, then
 * checks Init, both purchase results through the listeners, Restore on each platform and an
 * unknown product ID. The second posts one receipt body to the receipt server in each of three
 * states.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

public class IAPControllerTests : GameTest
{
	public IAPControllerTests()
	{
		Run(0.1f);
		Send("{`type`:`SetUUID`,`name`:`id1`,`session`:`t1`}");
	}

	// The store manager of IAPController starts once in a process: this test alone starts it.
	[Fact]
	public void InitPurchaseEventsReceiptAndRestore()
	{
		Store.PayNext();
		Send("{`type`:`Regist`}");
		// The base constructor made the first "[Scene] load". A second one marks the reload after
		// the paid Regist has gone through, so the store now holds the receipt that Init finds.
		RunUntil(() => Count("[Scene] load") == 2);
		IAPController iap = new GameObject("IAP").AddComponent<IAPController>();
		iap.productId = "monthly_member";
		Product bought = null;
		PurchaseFailureReason? failure = null;
		iap.onPurchaseComplete.AddListener(product => bought = product);
		iap.onPurchaseFailed.AddListener((product, reason) => failure = reason);
		iap.Init();
		Run(0.1f);
		Assert.DoesNotContain("[Warning]", Output);
		// The test expects hasReceipt to give the same non-empty signature that Init logged after
		// "Signature:".
		Assert.Contains("Signature:" + iap.hasReceipt() + "\n", Output);
		Assert.NotEqual(string.Empty, iap.hasReceipt());

		// With the store cleared and no PayNext queued, this purchase is declined.
		Store.Clear();
		iap.Purchase();
		Run(0.1f);
		Assert.Equal(PurchaseFailureReason.PaymentDeclined, failure);
		Store.PayNext();
		iap.Purchase();
		Run(0.1f);
		Assert.Equal("monthly_member", bought.definition.id);
		// The developer payload carries the id from SetUUID. It sits in JSON nested within JSON
		// strings, so its quotes reach the log behind several levels of backslashes.
		Assert.Contains("developerPayload\\\\\\\":\\\\\\\"id1", Output);
		// The purchase is still pending after onPurchaseComplete; nothing here confirms it.
		Assert.True(Store.IsPending("monthly_member"));

		// On Android, Restore only logs. After the switch to iPhone it logs the transaction id
		// instead.
		iap.Restore();
		Assert.Contains("Restore iOS Only", Output);
		Application.platform = RuntimePlatform.IPhonePlayer;
		iap.Restore();
		Run(0.1f);
		Assert.Matches("Restore:GPA\\.[0-9a-f]{32}\\n", Output);

		iap.productId = "other";
		iap.Init();
		Assert.Contains("[Warning] Init: The product catalog has no product with the ID \"other\"", Output);
	}

	[Fact]
	public void VerifyReceiptPostsTheJsonAndLogsTheAnswer()
	{
		IAPController iap = new GameObject("IAP").AddComponent<IAPController>();
		// With status 0 the body's receipt is an empty string. Decoding it gives no JSON, so the
		// server answers 200 "no_purchase". With 503 the request gets an answer but fails. With -1
		// the server is stopped, so the request gets no answer and is logged as an error.
		foreach ((int outage, string log) in new[] { (0, "Receipt API:Success\n{\"status\":\"no_purchase\""), (503, "Receipt API:Failed"), (-1, "Receipt API:Error") })
		{
			SetServer(outage);
			iap.StartCoroutine(iap.VerifyReceipt("{\"receipt\": \"\"}"));
			// The server answers on its own thread, so this waits in real time.
			RunUntil(() => Output.Contains(log));
		}
	}
}
