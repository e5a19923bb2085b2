/*
 * Checks how the game handles its web views: the messages the top page sends, the pages the
 * secondary views load, mail, and the cases where no message comes, the network is down or a view
 * reports an error. Most tests first run 0.1 s so the views exist, then send messages and read the
 * views' state, the output and the dialog. Tests that reload the scene check what carries over to
 * the new page.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class WebViewTests : GameTest
{
	[Fact]
	public void SetUuidKeepsTheIdForTheNextStartAndStopsTheTimeout()
	{
		Run(0.1f);
		// The name holds a single quote and, after JSON unescaping, one backslash. The reloaded
		// page gets both escaped for its script: '0f8f\'ad5b\\d9cb'.
		Send("{`type`:`SetUUID`,`name`:`0f8f'ad5b\\\\d9cb`,`session`:`t1`}");
		// Eleven seconds pass with no dialog, because SetUUID stopped the timeout.
		Run(11);
		Assert.Null(Dialog);
		Assert.Equal("t1", GameController.session_token);
		SceneManager.LoadScene("Game");
		Run(0.2f);
		Assert.Contains("run setUuid('0f8f\\'ad5b\\\\d9cb', 0, 'dev');", Output);
	}

	[Fact]
	public void SetUuidWithAnEmptyNameStoresNothingButStopsTheTimeout()
	{
		Run(0.1f);
		Send("{`type`:`SetUUID`,`name`:`a`,`session`:`t1`}");
		// An empty name keeps the earlier id and also keeps session t1 instead of t2.
		Send("{`type`:`SetUUID`,`name`:``,`session`:`t2`}");
		Run(11);
		Assert.Null(Dialog);
		Assert.Equal("t1", GameController.session_token);
	}

	[Fact]
	public void ReturnTitleReloadsTheSceneAndTheIdComesBackToTheNewPage()
	{
		Run(0.1f);
		Send("{`type`:`SetUUID`,`name`:`id1`,`session`:`t1`}");
		WebViewObject page = Page;
		Send("{`type`:`ReturnTitle`}");
		// ReturnTitle reloads the scene, so Page finds a new view object.
		Assert.NotSame(page, Page);
		Assert.Contains("run setUuid('id1', 0, 'dev');", Output);
	}

	[Fact]
	public void VisibleShowsTheMainViewAndHidesTheSplash()
	{
		Run(0.1f);
		// The splash stays until the page sends Visible.
		Assert.NotNull(GameObject.Find("Splash"));
		Send("{`type`:`Visible`}");
		Assert.True(Page.visible);
		Assert.Null(GameObject.Find("Splash"));
	}

	[Theory]
	[InlineData("ChangeOfficial", "SecondWebViewObject", "hp/index.html")]
	[InlineData("ChangePolicy", "SecondWebViewObject2", "hp/policy.html")]
	[InlineData("ChangeTerms", "SecondWebViewObject3", "hp/kiyaku.html")]
	public void ChangeShowsThatViewAndChangeSceneComesBack(string type, string view, string file)
	{
		Run(0.1f);
		Send("{`type`:`Visible`}");
		Send("{`type`:`" + type + "`}");
		Assert.False(Page.visible);
		Assert.True(View(view).visible);
		// The dots of the file name are escaped for the regex. Each page gets the same 14-digit p
		// query as the top page.
		Assert.Matches(@"^http://127\.0\.0\.1:8080/" + file.Replace(".", "\\.") + @"\?p=\d{14}$", View(view).url);
		View(view).CallFromJS("{\"type\":\"ChangeScene\"}");
		Assert.False(View(view).visible);
		Assert.True(Page.visible);
	}

	[Fact]
	public void MailToOpensAMailWithTheDeviceAndTheId()
	{
		Run(0.1f);
		Send("{`type`:`MailTo`,`displayId`:`id1`}");
		string url = Output.Split('\n').Single(line => line.StartsWith("[OpenURL] ")).Trim();
		Assert.StartsWith("[OpenURL] mailto:support@mail.example?subject=", url);
		// Only the part from "&body=" onward is unescaped and searched.
		string body = Uri.UnescapeDataString(url.Substring(url.IndexOf("&body=")));
		Assert.Contains(SystemInfo.deviceModel, body);
		Assert.Contains(SystemInfo.operatingSystem, body);
		Assert.Contains("id1", body);
	}

	[Fact]
	public void NoMessageInTimeShowsNetworkDialog302OnceFromThePrimaryOnly()
	{
		// After 25 s with no SetUUID, Network 302 shows. Only one "[Dialog]" line appears, though
		// the secondary views were loaded as well.
		Run(25);
		Assert.Contains("(Network 302)", Dialog);
		Assert.Single(Output.Split('\n'), line => line.StartsWith("[Dialog]"));
	}

	[Fact]
	public void NoNetworkAtLoadHidesTheViewAndShowsNetworkDialog301()
	{
		// Set before the scene loads, so the load itself sees no network.
		Application.internetReachability = NetworkReachability.NotReachable;
		SceneManager.LoadScene("Game");
		Run(0.2f);
		Assert.False(Page.visible);
		Assert.Contains("(Network 301)", Dialog);
	}

	[Fact]
	public void AWebViewErrorHidesTheViewAndShowsNetworkDialog300()
	{
		Run(0.1f);
		Send("{`type`:`Visible`}");
		// An error from the view hides it and shows Network 300.
		Page.CallOnError("net::ERR_FAILED");
		Assert.False(Page.visible);
		Assert.Contains("(Network 300)", Dialog);
	}
}
