/*
 * Tests PurchaseManager, which each test creates itself and starts through its Init coroutine;
 * that coroutine reports a GameState through a callback held in state. The constructor sends
 * SetUUID first, so id1 and session t1 are known. BuyAndReload pays and purchases through a fresh
 * manager, then waits for the scene to reload. Several tests start from that point, with a
 * confirmed receipt in the store. The tests cover no receipt, declined, paid, repeated and
 * cancelled purchases, the iPhone app receipt, and errors of the server and the store.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

public class PurchaseManagerTests : GameTest
{
	PurchaseManager manager;
	GameController.GameState? state;

	public PurchaseManagerTests()
	{
		Run(0.1f);
		Send("{`type`:`SetUUID`,`name`:`id1`,`session`:`t1`}");
	}

	void Init()
	{
		// Cleared first so that a callback that never comes shows as null, as the last test
		// expects.
		state = null;
		manager = new GameObject("PurchaseManager").AddComponent<PurchaseManager>();
		manager.StartCoroutine(manager.Init(s => state = s));
		Run(0.1f);
	}

	void BuyAndReload()
	{
		Init();
		Store.PayNext();
		manager.Purchase();
		// The second "[Scene] load" is the reload after the server accepted the purchase. The
		// extra 0.1 s lets the new page be set up.
		RunUntil(() => Count("[Scene] load") == 2);
		Run(0.1f);
	}

	[Fact]
	public void InitCallsBackAndAnalysesAReceiptInTheStore()
	{
		Init();
		// Even with no receipt in the store, Init calls back with ReceiptCheck.
		Assert.Equal(GameController.GameState.ReceiptCheck, state);
		Assert.Contains("No receipt.", Output);
		Store.PayNext();
		Send("{`type`:`Regist`}");
		RunUntil(() => Count("[Scene] load") == 2);
		// Clearing uuid shows that Init takes the id back from the receipt left by the Regist
		// purchase.
		GameController.uuid = null;
		Init();
		Assert.Equal(GameController.GameState.ReceiptCheck, state);
		Assert.Equal("id1", GameController.uuid);
	}

	[Fact]
	public void PurchaseUnpaidIsLoggedAndTheMainViewComesBack()
	{
		Init();
		manager.Purchase();
		Run(0.1f);
		Assert.Contains("[Error] Purchasing failed to initialize. Reason: PaymentDeclined", Output);
		Assert.True(Page.visible);
	}

	[Fact]
	public void PurchasePaidIsVerifiedStoredConfirmedAndReloads()
	{
		BuyAndReload();
		// Single also checks that exactly one request reached the server.
		string request = Output.Split('\n').Single(line => line.StartsWith("[ReceiptServer]"));
		// The server logs each "x-" header as "key: value". The session token t1 therefore appears
		// just before the body, which holds the signed purchase json with id1 as its payload.
		Assert.Matches(": t1 \\{\"json\": \\{.*\"developerPayload\":\"id1\".*\\}, \"signature\": \".+\"\\} -> 200 \\{\"status\":\"member\"", request);
		Assert.Equal("member", PlayerPrefs.GetString("Status"));
		Assert.False(Store.IsPending("monthly_member"));
		Assert.Contains("run setUuid('id1', 0, 'dev');", Output);
	}

	[Fact]
	public void PurchaseOfABoughtProductGoesBackToInitialized()
	{
		BuyAndReload();
		Init();
		// The product was bought already. The test expects the id to be read from the receipt and
		// the main view to return, with no new request.
		manager.Purchase();
		Run(0.1f);
		Assert.Contains("Platform: Android. UUID From Receipt. id1", Output);
		Assert.True(Page.visible);
	}

	[Fact]
	public void PurchaseCancelledWithAReceiptIsVerifiedAndReloads()
	{
		BuyAndReload();
		Init();
		// A cancel while a receipt exists still leads to a verification. That gives a second 200
		// answer and a third scene load.
		Store.CancelNext();
		manager.Purchase();
		RunUntil(() => Count("[Scene] load") == 3);
		Assert.Equal(2, Count(" -> 200 "));
	}

	[Fact]
	public void OnIPhoneAPurchaseIsCheckedByItsAppReceiptAndRestored()
	{
		Application.platform = RuntimePlatform.IPhonePlayer;
		Init();
		// The iPhone path logs "No Receipt." with a capital R, unlike the Android "No receipt.".
		Assert.Contains("No Receipt.", Output);
		Assert.Equal(GameController.GameState.ReceiptCheck, state);
		Store.PayNext();
		manager.Purchase();
		RunUntil(() => Count("[Scene] load") == 2);
		// On iPhone the body is the stored payload as "receipt", which the server accepts when
		// that receipt holds a purchase.
		Assert.Contains("{\"receipt\": \"" + GameController.payload + "\"} -> 200 {\"status\":\"member\"", Output);
		Init();
		// The restored transaction id here has no prefix, unlike the one seen on Android.
		Assert.Matches("Restore:[0-9a-f]{32}\n", Output);
		Assert.Equal(GameController.GameState.ReceiptCheck, state);
	}

	[Fact]
	public void ServerAndStoreErrorsShowTheirDialogs()
	{
		Init();
		// Each server state has its own dialog: 503 gives Maintenance 0, 500 gives Network 91, and
		// a stopped server gives Network 90.
		foreach ((int outage, string dialog) in new[] { (503, "(Maintenance 0)"), (500, "(Network 91)"), (-1, "(Network 90)") })
		{
			// Each round starts from a cleared store before its own PayNext.
			Store.Clear();
			SetServer(outage);
			Store.PayNext();
			manager.Purchase();
			RunUntil(() => Dialog != null && Dialog.Contains(dialog));
		}
		// When store initialization fails, Init shows Network 102 and never calls back, so state
		// stays null.
		Store.FailNextInitialize(InitializationFailureReason.AppNotKnown);
		Init();
		Assert.Contains("(Network 102)", Dialog);
		Assert.Null(state);
	}
}
