/*
 * Keeps one hidden dialog object with a Text. show() picks a message by type, appends the type and
 * code, activates the dialog and logs the text.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>ダイアログ管理.</summary>
public class DialogManager : SingletonMonoBehaviour<DialogManager>
{
	/// <summary>ダイアログの種類.</summary>
	public enum DialogType
	{
		Network,
		Maintenance,
	}

	private GameObject dialog;
	private Text message;

	protected override void OnAwake()
	{
		this.dialog = new GameObject("Dialog");
		this.message = this.dialog.AddComponent<Text>();
		this.dialog.SetActive(false);
	}

	/// <summary>種類とコードからメッセージを作り、ダイアログを表示する.</summary>
	public void show(DialogType type, int code)
	{
		string text = (type == DialogType.Maintenance) ? "メンテナンス中です" : "通信エラーが発生しました";
		// For Maintenance and code 3 the text reads "メンテナンス中です (Maintenance 3)".
		this.message.text = text + " (" + type + " " + code + ")";
		this.dialog.SetActive(true);
		Debug.Log("[Dialog] " + this.message.text);
	}
}
