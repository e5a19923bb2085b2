/*
 * Loads every AudioClip in the Resources folders Sound/BGM, Sound/SE and Sound/Voice into three
 * public lists when the component wakes, in the order Resources returns them.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>サウンドのアセット管理.</summary>
public class AssetBundleManager : SingletonMonoBehaviour<AssetBundleManager>
{
	public List<AudioClip> bgmClip = new List<AudioClip>();
	public List<AudioClip> seClip = new List<AudioClip>();
	public List<AudioClip> voiceClip = new List<AudioClip>();

	protected override void OnAwake()
	{
		// ページが名前で指定するサウンドを読み込む
		this.bgmClip.AddRange(Resources.LoadAll<AudioClip>("Sound/BGM"));
		this.seClip.AddRange(Resources.LoadAll<AudioClip>("Sound/SE"));
		this.voiceClip.AddRange(Resources.LoadAll<AudioClip>("Sound/Voice"));
	}
}
