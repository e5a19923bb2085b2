/*
 * Plays background music, sound effects and voices through one looping music AudioSource and two
 * pools of 16 sources built in OnAwake. Init must run before any playback, because it loads the
 * clip arrays from AssetBundleManager and maps clip names to array indexes. Effect and voice
 * requests are queued, and Update starts at most one of each per frame. Each frame Update also
 * drives the music fades and copies the shared SoundVolume mute flag and levels onto every source.
 * Fades and cross-fades share one timer, fadeDeltaTime, and a cross-fade chains through StopBGM
 * into FadeInBGM.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections;
using System.Collections.Generic;
using System;

public class SoundManager : SingletonMonoBehaviour<SoundManager>
{
	[SerializeField]
	private AudioMixer audioMixer;

	[SerializeField]
	private AudioMixerGroup bgmGroup;

	[SerializeField]
	private AudioMixerGroup seGroup;

	[SerializeField]
	private AudioMixerGroup voiceGroup;

    /// <summary>
    /// Update reads this every frame, so a change from outside takes effect on the next frame; the
    /// fades also rewrite its bgm level.
    /// </summary>
    public SoundVolume volume = new SoundVolume();

    private Dictionary<string, int> seIndexes = new Dictionary<string, int>();

    private Dictionary<string, int> bgmIndexes = new Dictionary<string, int>();

    private Dictionary<string, int> voiceIndexes = new Dictionary<string, int>();

    private AudioClip[] seClips;

    private AudioClip[] bgmClips;

    private AudioClip[] voiceClips;

    /// <summary>
    /// Size of both the effect pool and the voice pool. A request that arrives while every source
    /// in its pool is playing is dropped.
    /// </summary>
    private const int cNumChannel = 16;

    private AudioSource bgmSource;

    private AudioSource[] seSources = new AudioSource[cNumChannel];

    private AudioSource[] voiceSources = new AudioSource[cNumChannel];

    /// <summary>
    /// Requests wait here until Update, so equal requests made in the same frame collapse into one,
    /// and starts are spread one per frame.
    /// </summary>
    private Queue<SEParam> seRequestQueue = new Queue<SEParam>();

    private Queue<int> voiceRequestQueue = new Queue<int>();

    private bool isFadePlaying;

    private bool isFadeStopping;

    private bool isCrossFade;

    /// <summary>
    /// Track name that StopBGM hands to FadeInBGM once a cross-fade's fade-out has finished.
    /// </summary>
    private string nextSource;

    private double fadeInSeconds = 1.0;

    private double fadeOutSeconds = 1.0;

    private double crossFadeSeconds = 1.0;

    private double fadeDeltaTime;

    /// <summary>
    /// Full music level that the fades scale against. It is taken once from volume.bgm in OnAwake.
    /// </summary>
    private float baseVolume;

    protected override void OnAwake()
	{
		// baseVolume is read here, before any fade can change volume.bgm.
		this.baseVolume = this.volume.bgm;
		this.bgmSource = gameObject.AddComponent<AudioSource>();
		this.bgmSource.outputAudioMixerGroup = this.bgmGroup;
		this.bgmSource.loop = true;
		for (int i = 0; i < this.seSources.Length; i++)
		{
			this.seSources[i] = gameObject.AddComponent<AudioSource>();
			this.seSources[i].outputAudioMixerGroup = this.seGroup;
		}
		for (int i = 0; i < this.voiceSources.Length; i++)
		{
			this.voiceSources[i] = gameObject.AddComponent<AudioSource>();
			this.voiceSources[i].outputAudioMixerGroup = this.voiceGroup;
		}
	}

	public void Init()
	{
		bgmClips = SingletonMonoBehaviour<AssetBundleManager>.Instance.bgmClip.ToArray();
		seClips = SingletonMonoBehaviour<AssetBundleManager>.Instance.seClip.ToArray();
		voiceClips = SingletonMonoBehaviour<AssetBundleManager>.Instance.voiceClip.ToArray();

		// The indexer assignment means a later clip with the same name replaces the earlier index.
		for (int i = 0; i < seClips.Length; ++i)
		{
			seIndexes[seClips[i].name] = i;
		}

		for (int i = 0; i < bgmClips.Length; ++i)
		{
			bgmIndexes[bgmClips[i].name] = i;
		}

		for (int i = 0; i < voiceClips.Length; ++i)
		{
			voiceIndexes[voiceClips[i].name] = i;
		}
	}

	private void Update()
	{
        bgmSource.mute = volume.mute;

        foreach (var se in seSources)
        {
            se.mute = volume.mute;
        }
        foreach (var voice in voiceSources)
        {
            voice.mute = volume.mute;
        }
        if (this.isFadePlaying)
		{
			this.fadeDeltaTime += Time.deltaTime;
			// Clamping to fadeInSeconds makes the last step land exactly on baseVolume. For
			// example, fadeInSeconds 2 and baseVolume 0.8 give 0.2 after 0.5 s.
			if (this.fadeDeltaTime >= this.fadeInSeconds)
			{
				this.fadeDeltaTime = this.fadeInSeconds;
				this.isFadePlaying = false;
			}
			this.volume.bgm = (float)(this.fadeDeltaTime / this.fadeInSeconds) * this.baseVolume;
		}
		// On the last fade-out frame StopBGM sets the volume back to baseVolume, or to 0 when a
		// cross-fade starts the next track, and the ramp below leaves it so.
		if (this.isFadeStopping)
		{
			this.fadeDeltaTime += Time.deltaTime;
			if (this.fadeDeltaTime >= this.fadeOutSeconds)
			{
				this.fadeDeltaTime = 0.0;
				this.isFadeStopping = false;
				// isFadeStopping is cleared before this call, so the fade-in that StopBGM may
				// chain is not ramped down on later frames.
				this.StopBGM();
			}
			else
			{
				// For example, fadeOutSeconds 1 and baseVolume 0.8 give 0.6 after 0.25 s.
				this.volume.bgm = (float)(1.0 - this.fadeDeltaTime / this.fadeOutSeconds) * this.baseVolume;
			}
		}
		
        // Levels are applied after the fade math, so each source gets this frame's value.
        bgmSource.volume = this.volume.bgm;

        foreach (var se in seSources)
        {
            se.volume = this.volume.se;
        }
        foreach (var voice in voiceSources)
        {
            // Voices follow the voice level of SoundVolume.
            voice.volume = this.volume.voice;
        }

        // Only one queued effect starts per frame. With three queued, the last one starts two
        // frames after the first.
        if (seRequestQueue.Count > 0)
        {
            var param = seRequestQueue.Dequeue();
            playSeImpl(param.id, param.loop);
        }

        if (voiceRequestQueue.Count > 0)
        {
            var id = voiceRequestQueue.Dequeue();
            playVoiceImpl(id);
        }
    }

    private void playSeImpl(int index, bool loop)
    {
        // Out-of-range indexes are ignored. Otherwise the first idle source in the pool takes the
        // clip.
        if (0 > index || seClips.Length <= index) return;

        foreach (var se in seSources)
        {
            if (se.isPlaying) continue;

            se.clip = seClips[index];
            se.loop = loop;
            se.Play();
            break;
        }
    }

    private void playVoiceImpl(int index)
    {
      if (0 > index || voiceClips.Length <= index) return;

      foreach (var voice in voiceSources)
      {
        if (voice.isPlaying) continue;

        voice.clip = voiceClips[index];
        voice.Play();
        break;
      }
    }

    public int GetSeIndex(string name)
    {
        // The Dictionary indexer throws KeyNotFoundException for a name that Init did not
        // register. The string overloads of PlayBGM, PlaySE and PlayVOICE all go through such
        // lookups.
        return seIndexes[name];
    }

    public int GetVoiceIndex(string name)
    {
        return voiceIndexes[name];
    }

    public int GetBgmIndex(string name)
    {
        return bgmIndexes[name];
    }

    public void PlayBGM(string name, bool loop = true)
	{
		int index = bgmIndexes[name];

		PlayBGM(index, loop);
	}

	public void PlayBGM(int index, bool loop = true)
	{
		if (0 > index || bgmClips.Length <= index) return;

		// Asking for the clip that is already assigned returns without restarting it. StopBGM
		// clears clip, so the same track can be started again after a stop.
		if (this.bgmSource.clip == bgmClips[index]) return;

		this.bgmSource.Stop();

		this.bgmSource.clip = bgmClips[index];
		this.bgmSource.loop = loop;
		this.bgmSource.Play();
	}

	public void StopBGM()
	{
		this.bgmSource.Stop();
		this.volume.bgm = this.baseVolume;
		this.bgmSource.clip = null;
		// When a cross-fade is pending, the second half of its duration becomes the fade-in of
		// nextSource.
		if (this.isCrossFade)
		{
			this.FadeInBGM(this.crossFadeSeconds * 0.5, this.nextSource);
		}
	}

	public void FadeOutBGM(double seconds)
	{
		this.fadeDeltaTime = 0.0;
		this.fadeOutSeconds = seconds;
		this.isFadeStopping = true;
	}

	public void FadeInBGM(double seconds, string name)
	{
		this.fadeInSeconds = seconds;
		this.fadeDeltaTime = 0.0;
		this.isFadePlaying = true;
		// The ramp starts from silence. If the named track is already assigned, PlayBGM leaves it
		// playing and only its volume ramps up.
		this.volume.bgm = 0f;

		// Clearing the cross-fade state here keeps a later StopBGM from starting yet another
		// fade-in.
		if (this.isCrossFade)
		{
			this.isCrossFade = false;
			this.nextSource = null;
			this.crossFadeSeconds = 0.0;
		}

		PlayBGM(name, true);
	}

	public void CrossFadeBGM(double seconds, string name)
	{
		this.crossFadeSeconds = seconds;
		this.isCrossFade = true;
		this.nextSource = name;
		this.fadeDeltaTime = 0.0;
		// Half of seconds goes to the fade-out and half to the fade-in, so CrossFadeBGM(2, name)
		// gives 1 s of each.
		this.fadeOutSeconds = seconds * 0.5;
		this.isFadeStopping = true;
	}

	public void PlaySE(string name, bool loop = false)
	{
		PlaySE(GetSeIndex(name), loop);
	}

	public void PlaySE(int index, bool loop = false)
    {
        var param = new SEParam();
        param.id = index;
        param.loop = loop;
        // A request equal to one already waiting is skipped, as judged by SEParam's equality.
        if (seRequestQueue.Contains(param)) return;
        seRequestQueue.Enqueue(param);
    }

	public void PlayVOICE(string name)
	{
		PlayVOICE(GetVoiceIndex(name));
	}

	public void PlayVOICE(int index)
  {
    // An index that is already waiting is not queued twice.
    if (voiceRequestQueue.Contains(index)) return;

    voiceRequestQueue.Enqueue(index);
  }

	public void StopSE()
  {
    // The queue is cleared first, so Update cannot start a pending effect after the stop.
    ClearAllSeReset();

    foreach (var se in this.seSources)
    {
        se.Stop();
        se.clip = null;
    }
  }

	public void StopVOICE()
  {
    // As in StopSE, pending voices are dropped before the sources stop.
    ClearAllVoiceReset();

    foreach (var voice in this.voiceSources)
    {
        voice.Stop();
        voice.clip = null;
    }
  }

	public void ClearAllSeReset()
  {
    seRequestQueue.Clear();
  }

  public void ClearAllVoiceReset()
  {
    voiceRequestQueue.Clear();
  }

  public void PauseBGM()
	{
		// Pause keeps the clip and its position, so ResumeBGM continues from the same point.
		this.bgmSource.Pause();
	}

	public void ResumeBGM()
	{
		this.bgmSource.UnPause();
	}
}
