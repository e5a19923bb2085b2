/*
 * Hosts the game's web pages in native web views on Android and iOS, and turns messages from their
 * JavaScript into sound, purchase, storage and navigation calls. Init builds the page URL and
 * enables the component. Start then creates one WebViewObject chosen by the inspector flags, loads
 * the page and injects a window.Unity.call bridge. Once the primary view has loaded, it finds the
 * three secondary views by GameObject name and passes the decrypted stored ID, a registration step
 * and a server tag to the page's setUuid. Only the primary view may drive sound or mail, and only
 * it runs a timeout that shows a network dialog if the page never reports back.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

public class WebViewManager : MonoBehaviour {
	
	/// <summary>
	/// Start checks these flags in the order primary, official, policy, terms and uses the first
	/// one that is set. At least one must be set, because targetView is used right after the
	/// checks.
	/// </summary>
	[SerializeField] private bool primary;		/// <summary>トップ用WebView.</summary>
	[SerializeField] private bool official;		/// <summary>企業ページ用WebView.</summary>
	[SerializeField] private bool policy;
	[SerializeField] private bool terms;
	[SerializeField] private string loadFile;	/// <summary>読込みファイル名.</summary>
	[SerializeField] private float timerCount;	/// <summary>WebView通信の画面遷移コールのタイムアウト時間.</summary>

	/// <summary>
	/// Seconds that Update counts toward timerCount; only the primary view counts them.
	/// </summary>
	private float time;					/// <summary>時間.</summary>
	/// <summary>
	/// Set by the SetUUID, Visible and ReturnTitle messages and by the timeout itself. Once it is
	/// true, Update stops counting.
	/// </summary>
	private bool isTimeout;				/// <summary>タイムアウト.</summary>
	private string url;					/// <summary>ロードURL.</summary>
	/// <summary>
	/// Whichever view Start created. The error callback, the load callback and ChangeWebView all
	/// act on it.
	/// </summary>
	private WebViewObject targetView;	/// <summary>ターゲットとなるWebView.</summary>
	/// <summary>
	/// For the primary view, the three secondary references are filled by GameObject.Find in the
	/// load callback. For a secondary view, this reference is filled the same way.
	/// </summary>
	private WebViewObject mainWebView;
	private WebViewObject officialWebView;
	private WebViewObject policyWebView;
	private WebViewObject termsWebView;

	/// <summary>WebView側からUnity側に届く通知の構造体.</summary>
	[System.Serializable]
	private class Data
	{
		/// <summary>タイプ一覧.</summary>
		public string type;				///<summary>Unity起動時の支給されているローカルのUUIDの値を取得</summary>
										///<summary>アウトゲーム（トップ画面）の表示開始</summary>
										///<summary>企業ページへのリンク</summary>
										///<summary>初回登録の通知発動</summary>
										///<summary>MP3再生要求</summary>
										///<summary>MP3再生停止</summary>
										///<summary>SE再生要求</summary>
										///<summary>SE停止</summary>
										///<summary>Voice再生指示</summary>
										///<summary>Voice再生停止</summary>
										///<summary>お問合せのメール</summary>
										///<summary>タイトルへ戻る</summary>
										///<summary>BGM一時停止</summary>
										///<summary>BGM再開</summary>
		public string name;				///<summary>MP3再生指示なら"コール音"、SE再生要求なら"opening"などファイル名が入る</summary>
		/// <summary>
		/// Duration in seconds for the fade messages. It is a float here and widens to double when
		/// passed to SoundManager.
		/// </summary>
		public float time;				///<summary>フェード時間</summary>
		public bool loop;				///<summary>ループ再生するか</summary>
		/// <summary>
		/// Copied into GameController.session_token when a SetUUID message carries a non-empty
		/// name.
		/// </summary>
		public string session;
		public string displayId;		///<summary>シンチャンID（CreateMail内で使用）</summary>
	}
	
	private void Awake()
	{
		// Disabling the component here keeps Start and Update from running until Init enables it.
		// In the shown code that only happens on Android and iPhone players, so Init must run
		// first and set url.
		this.enabled = false;
	}

	public void Init()
	{
		Dictionary<string, string> applicationURL = SingletonMonoBehaviour<GameController>.Instance.AppURL.GetTable();
		// The base URL is picked from the AppURL table by the release target's name, then loadFile
		// and a timestamp query are appended. A target name missing from the table throws
		// KeyNotFoundException.
		url = applicationURL[SingletonMonoBehaviour<GameController>.Instance.Target.ToString()] + loadFile + getParam();
		if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
		{
			this.enabled = true;
		}
	}

	private IEnumerator Start()
	{

		this.isTimeout = false;
		this.targetView = null;

		// タイプによってプライマリか切替
		if (this.primary)
		{
			// These GameObject names are lookup keys: the load callback finds the views by exactly
			// these strings, so renaming one breaks GameObject.Find there.
			this.mainWebView = new GameObject("MainWebViewObject").AddComponent<WebViewObject>();
			this.targetView = this.mainWebView;
		}
		else if (this.official)
		{
			this.officialWebView = new GameObject("SecondWebViewObject").AddComponent<WebViewObject>();
			this.targetView = this.officialWebView;
		}
		else if (this.policy)
		{
			this.policyWebView = new GameObject("SecondWebViewObject2").AddComponent<WebViewObject>();
			this.targetView = this.policyWebView;
		}
		else if (this.terms)
		{
			this.termsWebView = new GameObject("SecondWebViewObject3").AddComponent<WebViewObject>();
			this.targetView = this.termsWebView;
		}
		
		this.targetView.Init(
							// cb:コールを受けた時の処理
							(string msg) => {
								// Each message is JSON shaped like Data. A null type, or one no
								// case matches, does nothing.
								Data json = JsonUtility.FromJson<Data>(msg);
								string key = string.Empty;
								if (json.type != null)
								{
									switch (json.type)
									{
									// Unity起動時の支給されているローカルのUUIDの値を取得
									case "SetUUID":
										// Only a non-empty ID is encrypted and stored, but the
										// timeout is switched off either way.
										if (json.name != string.Empty)
										{
											key = Util.Encrypt(json.name);
											PlayerPrefs.SetString("ShinchanID", key);
											PlayerPrefs.Save();
											GameController.session_token = json.session;
										}
										Debug.Log("set timeout off");
										this.isTimeout = true;
										break;

									// アウトゲーム（トップ画面）の表示開始
									case "Visible":
											// Shows the main view, hides the splash and stops the
											// primary timeout.
											this.mainWebView.SetVisibility(true);
											SingletonMonoBehaviour<GameController>.Instance.SetSplashVisibility(false);
											Debug.Log ("visible timeout off");
											this.isTimeout = true;
										break;

									case "ChangeScene":
										// Hides the view that received the message and brings the
										// main view back.
										this.targetView.SetVisibility(false);
										this.mainWebView.SetVisibility(true);
										break;

									// 企業ページへのリンク
									case "ChangeOfficial":
                                        this.mainWebView.SetVisibility(false);
                                        this.officialWebView.SetVisibility(true);
									    // Each page switch rebuilds url from the same table, a
									    // fixed page path and a fresh timestamp, then loads it
									    // into that page's own view.
									    Dictionary<string, string> officialWebURL = SingletonMonoBehaviour<GameController>.Instance.AppURL.GetTable();
                                        this.url = officialWebURL[SingletonMonoBehaviour<GameController>.Instance.Target.ToString()] + "hp/index.html" + getParam();
                                        this.officialWebView.LoadURL(this.url, true);
										break;

									case "ChangePolicy":
										this.mainWebView.SetVisibility(false);
										this.policyWebView.SetVisibility(true);
										Dictionary<string, string> policyWebURL = SingletonMonoBehaviour<GameController>.Instance.AppURL.GetTable();
										this.url = policyWebURL[SingletonMonoBehaviour<GameController>.Instance.Target.ToString()] + "hp/policy.html" + getParam();
										this.policyWebView.LoadURL(this.url, true);
										break;

									case "ChangeTerms":
										this.mainWebView.SetVisibility(false);
										this.termsWebView.SetVisibility(true);
										Dictionary<string, string> termsWebURL = SingletonMonoBehaviour<GameController>.Instance.AppURL.GetTable();
										this.url = termsWebURL[SingletonMonoBehaviour<GameController>.Instance.Target.ToString()] + "hp/kiyaku.html" + getParam();
										this.termsWebView.LoadURL(this.url, true);
										break;

									// 初回登録の通知発動
									case "Regist":
										// The primary load callback reads Regist=1 back, turns it
										// into step 1 for members and then clears it.
										PlayerPrefs.SetInt("Regist", 1);
										PlayerPrefs.Save();
										// Main, official and policy are hidden here; Restore below
										// also hides terms.
										this.mainWebView.SetVisibility(false);
										this.officialWebView.SetVisibility(false);
										this.policyWebView.SetVisibility(false);
										SingletonMonoBehaviour<PurchaseController>.Instance.Purchase();
										break;

									// MP3再生要求
									case "PlayBGM":
										// The sound cases act only on the primary view. A name
										// that SoundManager did not register throws from its
										// dictionary lookup inside this callback.
										if (json.name != null)
										{
											if (this.primary)
											{
												SingletonMonoBehaviour<SoundManager>.Instance.PlayBGM(json.name, json.loop);
											}
										}
										break;

									// MP3一時停止
                                    case "PauseBGM":
                                        if (this.primary)
                                        {
                                            SingletonMonoBehaviour<SoundManager>.Instance.PauseBGM();
                                        }
                                        break;

                                    case "ResumeBGM":
                                        if (this.primary)
                                        {
                                            SingletonMonoBehaviour<SoundManager>.Instance.ResumeBGM();
                                        }
                                        break;

                                    case "StopBGM":
										if (this.primary)
										{
											SingletonMonoBehaviour<SoundManager>.Instance.StopBGM();
										}
										break;

									// Fadeアウト開始
									case "FadeOut":
										if (this.primary)
										{
											SingletonMonoBehaviour<SoundManager>.Instance.FadeOutBGM(json.time);
										}
										break;

									// Fadeイン開始
									case "FadeIn":
										if (this.primary)
										{
											SingletonMonoBehaviour<SoundManager>.Instance.FadeInBGM(json.time, json.name);
										}
										break;

									// Fadeアウト後にJSでMP3指定された後に、Fadeイン開始
									case "CrossFade":
										if (this.primary)
										{
											// Fades the current track out over half of json.time,
											// then fades json.name in over the other half.
											SingletonMonoBehaviour<SoundManager>.Instance.CrossFadeBGM(json.time, json.name);
										}
										break;

									// SE再生要求
									case "PlaySE":
										if (json.name != null)
										{
											if (this.primary)
											{
												SingletonMonoBehaviour<SoundManager>.Instance.PlaySE(json.name, json.loop);
											}
										}
										break;

									// SE停止
									case "StopSE":
										if (this.primary)
										{
											SingletonMonoBehaviour<SoundManager>.Instance.StopSE();
										}
										break;

									// Voice再生指示
									case "PlayVoice":
										if (json.name != null)
										{
											if (this.primary)
											{
                                                SingletonMonoBehaviour<SoundManager>.Instance.PlayVOICE(json.name);
                                            }
                                        }
                                        break;

									// Voice再生停止
									case "StopVoice":
										if (this.primary)
										{
											SingletonMonoBehaviour<SoundManager>.Instance.StopVOICE();
										}
										break;

									// お問合せのメール
									case "MailTo":
										if (this.primary)
										{
											// displayId goes into the mail body as the inquiry ID.
											Util.CreateMail(json.displayId);
										}
										break;

									// タイトルへ戻る
									case "ReturnTitle":
										// The timeout is marked done as well as the scene being
										// reloaded.
										SingletonMonoBehaviour<GameController>.Instance.ReloadScene();
										this.isTimeout = true;
										break;

									// 再登録
									case "Restore":
										// Works like Regist, but also hides the terms view and
										// calls Restore instead of Purchase.
										PlayerPrefs.SetInt("Regist", 1);
										PlayerPrefs.Save();
										this.mainWebView.SetVisibility(false);
										this.officialWebView.SetVisibility(false);
										this.policyWebView.SetVisibility(false);
										this.termsWebView.SetVisibility(false);
										SingletonMonoBehaviour<PurchaseController>.Instance.Restore();
										break;
									}
								}
							},
				false, 
				string.Empty, 
				// err:エラーを受けた時の処理
				(string msg) => {
						Debug.Log(string.Format("CallOnError[{0}]", msg));
						this.targetView.SetVisibility(false);
						// A load error hides the view and shows the network dialog with code 300.
						// Code 301 below means no connection after a load, and 302 means the
						// Update timeout.
						SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network, 300);
					}, 
							// ld:読み込みが終わった時の処理
							(string msg) => {
								Debug.Log(string.Format("CallOnLoaded[{0}]", msg));
								// A finished load still counts as a failure when the device
								// reports no network.
								if (Application.internetReachability == NetworkReachability.NotReachable)
								{
									Debug.Log ("WebView起動不可");
									this.targetView.SetVisibility(false);
									SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network, 301);
								}
								else
								{
									if (this.primary)
									{
										// GameObject.Find returns null for a missing name, so all
										// three secondary views must exist by the time the primary
										// page finishes loading.
										this.officialWebView = GameObject.Find("SecondWebViewObject").GetComponent<WebViewObject>();
										this.policyWebView = GameObject.Find("SecondWebViewObject2").GetComponent<WebViewObject>();
										this.termsWebView = GameObject.Find("SecondWebViewObject3").GetComponent<WebViewObject>();

										// The ID stored by SetUUID is decrypted back to plain text
										// for the page.
										string key = Util.Decrypt(PlayerPrefs.GetString("ShinchanID"));
										int regist = PlayerPrefs.GetInt("Regist");

										string member = PlayerPrefs.GetString("Status");
										// A missing Status counts as free.
										member = string.IsNullOrEmpty(member) ? "free" : member;

										int step = 0;
										// step is 1 only when a registration was flagged and
										// Status is member. Regist is then reset, so the next load
										// sends 0 unless Regist is set again.
										if (regist == 1 && member == "member")
										{
											step = 1;
											PlayerPrefs.SetInt("Regist", 0);
											PlayerPrefs.Save();
										}
										string server = string.Empty;
										// stage maps to stg, release to cm, and every other target
										// to dev.
										switch (SingletonMonoBehaviour<GameController>.Instance.Target)
										{
										case GameController.ReleaseTarget.stage:
											server = "stg";
											break;
										case GameController.ReleaseTarget.release:
											server = "cm";
											break;
										default:
											server = "dev";
											break;
										}

										// Backslashes are doubled before quotes are escaped, so
										// the added backslashes are not doubled again. For
										// example, a'b becomes a\'b inside the single-quoted JS
										// string, giving a call such as setUuid('a\'b', 1,
										// 'stg');.
										string safeKey = key.Replace("\\", "\\\\").Replace("'", "\\'");
										this.mainWebView.EvaluateJS("setUuid('"+ safeKey +"', " + step + ", '" + server + "');");
									}
									else
									{
										// A secondary view needs the main view reference to show
										// it again on ChangeScene and to hide it on page-switch
										// messages.
										this.mainWebView = GameObject.Find("MainWebViewObject").GetComponent<WebViewObject> ();
									}
								}
							}, 
				true);
    
		// WebViewのキャッシュをすべて消去
		this.targetView.ClearCache();
		// マージンを設定
		this.targetView.SetMargins(0, 0, 0, 0);
		// WebView非表示
		this.targetView.SetVisibility(false);
		// WebViewでWebページの読み込み
		this.targetView.LoadURL(url, true);
		// HTMLのJSからUnityを呼べるようにセット
		this.targetView.EvaluateJS(
			@"parent.$(function() {" +
			@"  window.Unity = {" +
			@"    call:function(msg) {" +
			@"      parent.unityWebView.sendMessage('WebViewObject', msg)" +
			@"    }" +
			@"  };" +
			@"});");

		// The coroutine ends at once; all later work happens in the callbacks.
		yield break;
	}

	// URLに日時パラメータを付属する
	private string getParam()
    {
        // Appends a 14-digit local timestamp, so URLs built in different seconds differ.
        return "?p=" + System.DateTime.Now.ToString("yyyyMMddHHmmss");
    }

    private void Update() {
        // Only the primary view times out. Setting isTimeout stops the counting, so the 302 dialog
        // appears once.
        if (this.isTimeout != true && this.primary == true)
        {
            this.time += Time.deltaTime;
            if (this.time >= this.timerCount)
            {
				this.isTimeout = true;
				SingletonMonoBehaviour<DialogManager>.Instance.show(DialogManager.DialogType.Network, 302);
            }
        }
    }

    public void ChangeWebView(bool visible)
    {
		// targetView is null until Start runs, so calls made before then do nothing.
		if (this.targetView != null)
		{
			this.targetView.SetVisibility(visible);
		}
			
    }
}
