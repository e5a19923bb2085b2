// The host's part of the game: registers the game's scene, loads it, starts the receipt server
// stand-in, runs frames at a steady rate and passes each line of standard input to the main web
// view as a message from its page, once that page has loaded. It exits after input ends and the
// work under way has finished.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

const float frameTime = 1f / 60;
BlockingCollection<string> lines = new BlockingCollection<string>();
new Thread(() =>
{
	for (string line; (line = Console.ReadLine()) != null;)
		if (line.Trim().Length > 0)
			lines.Add(line);
	lines.CompleteAdding();
}) { IsBackground = true }.Start();

SceneManager.Register("Game", () => new GameObject("GameController").AddComponent<GameController>());
SceneManager.LoadScene("Game");
Engine.Frame(frameTime);
GameController game = SingletonMonoBehaviour<GameController>.Instance;
ReceiptServer server = new ReceiptServer(game.ApiURL.GetTable()[game.Target.ToString()]);

// Three seconds without work in hand after input has ended.
for (int quiet = 0; quiet < 180; quiet = lines.IsCompleted && Engine.Idle ? quiet + 1 : 0)
{
	Thread.Sleep(TimeSpan.FromSeconds(frameTime));
	Engine.Frame(frameTime);
	WebViewObject page = GameObject.Find("MainWebViewObject")?.GetComponent<WebViewObject>();
	if (page != null && page.loaded && lines.TryTake(out string message))
		page.CallFromJS(message);
}
server.Stop();
