/*
 * After a second the top page has a 14-digit p query, the secondary views are hidden, purchasing
 * is initialized and the page gets an empty id.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class StartTests : GameTest
{
	[Fact]
	public void StartLoadsTheTopPageAndHandsItTheId()
	{
		Run(1);
		Assert.Matches(@"^http://127\.0\.0\.1:8080/index\.html\?p=\d{14}$", Page.url);
		Assert.True(new[] { "SecondWebViewObject", "SecondWebViewObject2", "SecondWebViewObject3" }.All(name => !View(name).visible));
		Assert.True(SingletonMonoBehaviour<PurchaseController>.Instance.Initialized);
		Assert.Contains("[MainWebViewObject] run setUuid('', 0, 'dev');", Output);
	}
}
