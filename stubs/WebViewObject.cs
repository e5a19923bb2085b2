// Stand-in for the web view plug-in (a renderer): it shows nothing and runs no script. It prints
// what it is asked to load, show and run, reports a load on a later frame, and hands on what the
// host passes as the page's messages (CallFromJS) and errors (CallOnError).
using System;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
	Action<string> onMessage;
	Action<string> onError;
	Action<string> onLoaded;
	string loading;

	public string url { get; private set; }
	public bool visible { get; private set; }
	public bool loaded { get; private set; }

	public void Init(Action<string> cb = null, bool transparent = false, string ua = "", Action<string> err = null, Action<string> ld = null, bool enableWKWebView = false)
	{
		onMessage = cb;
		onError = err;
		onLoaded = ld;
	}

	public void LoadURL(string url, bool clearCache = false)
	{
		Print("load " + url);
		loading = url;
		loaded = false;
	}

	public void EvaluateJS(string js)
	{
		Print("run " + js);
	}

	public void SetVisibility(bool v)
	{
		visible = v;
		Print(v ? "shown" : "hidden");
	}

	public void SetMargins(int left, int top, int right, int bottom) { }

	public void ClearCache() { }

	private void Update()
	{
		if (loading == null)
			return;
		url = loading;
		loading = null;
		loaded = true;
		onLoaded?.Invoke(url);
	}

	/// <summary>A message from the page.</summary>
	public void CallFromJS(string message)
	{
		Print("message " + message);
		Engine.Guard(() => onMessage?.Invoke(message));
	}

	/// <summary>An error of the page.</summary>
	public void CallOnError(string error)
	{
		Engine.Guard(() => onError?.Invoke(error));
	}

	void Print(string what)
	{
		Console.WriteLine("[" + name + "] " + what);
	}
}
