using UnityEngine;
using System.Collections.Generic;

/// <summary>サウンドのアセット管理.</summary>
public class AssetBundleManager : SingletonMonoBehaviour<AssetBundleManager>
{
	public List<AudioClip> bgmClip = new List<AudioClip>();
	public List<AudioClip> seClip = new List<AudioClip>();
	public List<AudioClip> voiceClip = new List<AudioClip>();
}
