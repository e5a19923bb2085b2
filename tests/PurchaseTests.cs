/*
 * Drives purchases through the messages the top page sends, rather than through a purchase
 * component. The constructor sends SetUUID and then Visible, so the id and session are set and the
 * main view is shown. BuyAndReload pays for the next purchase, sends Regist, then waits until the
 * reloaded page is handed the id with a 1; later tests build on that state. The tests follow
 * declined, paid, unchecked, repeated and cancelled purchases, server errors, store initialization
 * failures and Restore, mostly through the log lines and dialogs these leave.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using Xunit;

public class PurchaseTests : GameTest
{
	public PurchaseTests()
	{
		Run(0.1f);
		Send("{`type`:`SetUUID`,`name`:`id1`,`session`:`t1`}");
		Send("{`type`:`Visible`}");
	}

	void BuyAndReload()
	{
		Store.PayNext();
		Send("{`type`:`Regist`}");
		// After a purchase the new page gets 1 as the second argument of setUuid. The ReturnTitle
		// below shows that the next page gets 0.
		RunUntil(() => Output.Contains("run setUuid('id1', 1, 'dev');"));
		Run(0.1f);
	}

	[Fact]
	public void RegistUnpaidIsDeclinedAndTheMainViewComesBack()
	{
		Send("{`type`:`Regist`}");
		// Regist hides the main view first and then both other views, in this order.
		Assert.Contains("[MainWebViewObject] hidden\n[SecondWebViewObject] hidden\n[SecondWebViewObject2] hidden", Output);
		Assert.Contains("[Store] monthly_member: PaymentDeclined", Output);
		Assert.True(Page.visible);
		Assert.NotEqual("member", PlayerPrefs.GetString("Status"));
	}

	[Fact]
	public void RegistPaidIsVerifiedConfirmedAndTheNewPageGetsStepOne()
	{
		BuyAndReload();
		string request = Output.Split('\n').Single(line => line.StartsWith("[ReceiptServer]"));
		Assert.Contains(": t1 {\"json\": {", request);
		Assert.Contains("\"developerPayload\":\"id1\"", request);
		// The request also carries the device id from GameData, after the signed json.
		Assert.Contains("\"device_id\": \"" + GameData.instance.UniqueId + "\"} -> 200 {\"status\":\"member\"", request);
		Assert.Equal("member", PlayerPrefs.GetString("Status"));
		Assert.Equal(1, PlayerPrefs.GetInt("splash"));
		Assert.False(Store.IsPending("monthly_member"));
		Send("{`type`:`ReturnTitle`}");
		Assert.Contains("run setUuid('id1', 0, 'dev');", Output);
	}

	[Fact]
	public void LaunchWithAnUncheckedPurchaseTakesItsIdAndAsksTheServer()
	{
		// While the server is in maintenance, the paid purchase is never confirmed and stays
		// pending.
		SetServer(503);
		Store.PayNext();
		Send("{`type`:`Regist`}");
		RunUntil(() => Dialog != null);
		Assert.Contains("(Maintenance 0)", Dialog);
		Assert.True(Store.IsPending("monthly_member"));
		// With uuid cleared, the relaunch has to take id1 from the pending purchase. The log line
		// shows that a request was made because the store holds a receipt.
		GameController.uuid = null;
		SceneManager.LoadScene("Game");
		Run(0.2f);
		Assert.Equal("id1", GameController.uuid);
		Assert.Contains("isRequest Only Store has Receipt or No PlayerPrefs", Output);
		Assert.False(Store.IsPending("monthly_member"));
		Assert.True(SingletonMonoBehaviour<PurchaseController>.Instance.Initialized);
	}

	[Fact]
	public void RegistWhenAlreadyBoughtBringsTheMainViewBack()
	{
		BuyAndReload();
		Send("{`type`:`Regist`}");
		// Buying the same product again fails as DuplicateTransaction, and the main view returns.
		Assert.Contains("[Store] monthly_member: DuplicateTransaction", Output);
		Assert.True(Page.visible);
	}

	[Fact]
	public void RegistCancelledByAUserWithAReceiptVerifiesItAndReloads()
	{
		BuyAndReload();
		Store.CancelNext();
		Send("{`type`:`Regist`}");
		RunUntil(() => Count("[Scene] load") == 3);
		// On Android a cancel is handled as a restore. It is verified again, which gives the
		// second 200 answer and the third load.
		Assert.Contains("[OnPurchaseFailed] Android Restore", Output);
		Assert.Equal(2, Count(" -> 200 "));
	}

	[Fact]
	public void ServerErrorsShowTheirDialogs()
	{
		// These codes differ from those in the PurchaseManager tests. Here 500 shows Network 500
		// and a stopped server shows Network 0.
		foreach ((int outage, string dialog) in new[] { (503, "(Maintenance 0)"), (500, "(Network 500)"), (-1, "(Network 0)") })
		{
			Store.Clear();
			SetServer(outage);
			Store.PayNext();
			Send("{`type`:`Regist`}");
			RunUntil(() => Dialog != null && Dialog.Contains(dialog));
		}
	}

	[Fact]
	public void StoreInitializationFailuresShowNetworkDialogsByReason()
	{
		// Each named reason has its own code. The cast value 9 is expected to give 199.
		foreach ((InitializationFailureReason reason, int code) in new[] { (InitializationFailureReason.AppNotKnown, 102), (InitializationFailureReason.NoProductsAvailable, 103), (InitializationFailureReason.PurchasingUnavailable, 104), ((InitializationFailureReason)9, 199) })
		{
			Store.FailNextInitialize(reason);
			// Each round reloads the scene, because the failure queued in the store is met when
			// purchasing starts with the new scene.
			SceneManager.LoadScene("Game");
			Run(0.2f);
			Assert.Contains("(Network " + code + ")", Dialog);
		}
	}

	[Fact]
	public void RestoreLogsAndBringsTheMainViewBack()
	{
		// On Android, Restore only logs, hides the third view and shows the main view again.
		Send("{`type`:`Restore`}");
		Assert.Contains("Restore iOS Only", Output);
		Assert.Contains("[SecondWebViewObject3] hidden", Output);
		Assert.True(Page.visible);
	}
}
