using System;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using Xunit;

// Engine state is static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game's scene on clean stand-ins and keeps what it prints.</summary>
public abstract class GameTest : IDisposable
{
	protected const float Frame = 1f / 60;
	protected static ReceiptServer server;
	readonly TextWriter console = Console.Out;
	readonly StringWriter output = new StringWriter();

	protected GameTest()
	{
		Console.SetOut(TextWriter.Synchronized(output));
		Engine.Reset();
		PlayerPrefs.DeleteAll();
		Store.Clear();
		Application.platform = RuntimePlatform.Android;
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		GameController.uuid = GameController.session_token = GameController.payload = null;
		SceneManager.Register("Game", () => new GameObject("GameController").AddComponent<GameController>());
		SceneManager.LoadScene("Game");
		Run(0.1f);
		server ??= new ReceiptServer(Game.ApiURL.GetTable()["develop"]);
		server.Outage = 0;
	}

	public void Dispose()
	{
		Console.SetOut(console);
	}

	protected static GameController Game { get { return SingletonMonoBehaviour<GameController>.Instance; } }
	protected static WebViewObject Page { get { return View("MainWebViewObject"); } }
	protected string Output { get { return output.ToString(); } }

	protected static WebViewObject View(string name)
	{
		return GameObject.Find(name).GetComponent<WebViewObject>();
	}

	/// <summary>A message from the top page (` for "), then a few frames.</summary>
	protected static void Send(string json, float seconds = 0.1f)
	{
		Page.CallFromJS(json.Replace('`', '"'));
		Run(seconds);
	}

	protected int Count(string text)
	{
		return Output.Split(text).Length - 1;
	}

	protected static void Run(float seconds)
	{
		for (float t = 0; t < seconds; t += Frame)
			Engine.Frame(Frame);
	}

	/// <summary>Runs frames until the condition holds, in real time since the server answers on its own.</summary>
	protected static void RunUntil(Func<bool> condition)
	{
		for (int i = 0; i < 500 && !condition(); i++)
		{
			Engine.Frame(Frame);
			Thread.Sleep(10);
		}
		Assert.True(condition());
	}

	/// <summary>Puts the receipt server into a state: 0 up, an outage status, or -1 not running.</summary>
	protected static void SetServer(int outage)
	{
		server.Outage = outage;
		if (outage < 0)
		{
			server.Stop();
			server = null;
		}
	}

	/// <summary>The text of the dialog on screen, or null.</summary>
	protected static string Dialog
	{
		get { return GameObject.Find("Dialog")?.GetComponent<UnityEngine.UI.Text>().text; }
	}
}
