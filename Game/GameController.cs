/*
 * Boots the game from one scene object. On wake it overwrites its own serialized fields from the
 * GameController JSON text resource. Its Start coroutine then creates the dialog, asset, sound and
 * purchase managers and four web views, each filled from its WebView/<role> JSON. Sound and web
 * views are initialized in that frame, and purchasing one frame later with the API URL and product
 * ID picked by the release target's name. Other code reaches it through Instance to reload the
 * scene and to show or hide the primary web view or the splash.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// ゲームの起動. シーンに置く唯一のオブジェクトで、設定を読み込み、他のオブジェクトを作って動かす.
/// </summary>
public class GameController : SingletonMonoBehaviour<GameController>
{
	/// <summary>リリース先.</summary>
	public enum ReleaseTarget
	{
		develop,
		stage,
		release,
	}

	/// <summary>ゲームの状態.</summary>
	public enum GameState
	{
		ReceiptCheck,
	}

	/// <summary>リリース先の名前をキーとする文字列テーブル.</summary>
	[Serializable]
	public class StringTable
	{
		[Serializable]
		public class Pair
		{
			public string key;
			public string value;
		}

		public List<Pair> list = new List<Pair>();

		public Dictionary<string, string> GetTable()
		{
			Dictionary<string, string> table = new Dictionary<string, string>();
			foreach (Pair pair in this.list)
			{
				// A later pair with the same key overwrites an earlier one, so the last entry
				// wins.
				table[pair.key] = pair.value;
			}
			return table;
		}
	}

	public static string uuid;			/// <summary>レシートの開発者ペイロード.</summary>
	public static string session_token;	/// <summary>WebViewから受け取ったセッショントークン.</summary>
	public static string payload;		/// <summary>iOSのレシート.</summary>

	public ReleaseTarget Target;
	public StringTable ApiURL;
	public StringTable AppURL;
	public StringTable ProductID;

	private GameObject splash;
	private WebViewManager primaryWebView;

	protected override void OnAwake()
	{
		// シーンに保存された値の代わりに設定ファイルを読み込む
		JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("GameController").text, this);
	}

	private IEnumerator Start()
	{
		this.splash = new GameObject("Splash");
		new GameObject("DialogManager").AddComponent<DialogManager>();
		new GameObject("AssetBundleManager").AddComponent<AssetBundleManager>();
		SoundManager sound = new GameObject("SoundManager").AddComponent<SoundManager>();
		PurchaseController purchase = new GameObject("PurchaseController").AddComponent<PurchaseController>();
		this.primaryWebView = CreateWebView("primary");
		// Only the primary view is kept in a field; the other three are reached only through this
		// array for Init.
		WebViewManager[] webViews = { this.primaryWebView, CreateWebView("official"), CreateWebView("policy"), CreateWebView("terms") };

		sound.Init();
		foreach (WebViewManager webView in webViews)
		{
			webView.Init();
		}

		// PurchaseController の Start が初期化をやり直すので、その後で課金を初期化する
		yield return null;
		string target = this.Target.ToString();
		// For Target stage both tables are looked up with the key "stage". A missing key throws
		// KeyNotFoundException, so Initialize is never called.
		purchase.Initialize(this.ApiURL.GetTable()[target], this.ProductID.GetTable()[target]);
	}

	private WebViewManager CreateWebView(string role)
	{
		WebViewManager webView = new GameObject("WebViewManager").AddComponent<WebViewManager>();
		JsonUtility.FromJsonOverwrite(Resources.Load<TextAsset>("WebView/" + role).text, webView);
		return webView;
	}

	/// <summary>シーンを読み直す.</summary>
	public void ReloadScene()
	{
		SceneManager.LoadScene(SceneManager.GetActiveScene().name);
	}

	/// <summary>メインのWebViewを表示、非表示にする.</summary>
	public void ChangeWebView(bool visible)
	{
		this.primaryWebView.ChangeWebView(visible);
	}

	/// <summary>スプラッシュを表示、非表示にする.</summary>
	public void SetSplashVisibility(bool visible)
	{
		this.splash.SetActive(visible);
	}
}
