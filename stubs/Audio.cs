// Stand-in for the Unity engine's audio: clips read from placeholder WAV files and a speaker that
// prints what starts and stops; a source plays for the clip's length in engine time.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		public float length { get; private set; }

		internal static AudioClip FromWav(byte[] wav)
		{
			// Canonical 44-byte header: bytes per second at 28, data size at 40.
			return new AudioClip { length = (float)BitConverter.ToInt32(wav, 40) / BitConverter.ToInt32(wav, 28) };
		}
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public bool loop { get; set; }
		public bool mute { get; set; }
		public float volume { get; set; } = 1f;
		public AudioMixerGroup outputAudioMixerGroup { get; set; }
		bool playing;
		bool paused;
		float start;
		float pausedAt;

		public bool isPlaying
		{
			get { return playing && !paused && (loop || Time.time - start < clip.length); }
		}

		public void Play()
		{
			playing = clip != null;
			paused = false;
			start = Time.time;
			Print("play");
		}

		public void Stop()
		{
			if (playing)
				Print("stop");
			playing = paused = false;
		}

		public void Pause()
		{
			if (!isPlaying)
				return;
			paused = true;
			pausedAt = Time.time;
			Print("pause");
		}

		public void UnPause()
		{
			if (!paused)
				return;
			paused = false;
			start += Time.time - pausedAt;
			Print("resume");
		}

		private void Update()
		{
			if (playing && !isPlaying && !paused)
			{
				playing = false;
				Print("end");
			}
		}

		void Print(string what)
		{
			if (clip != null)
				Console.WriteLine("[Speaker] " + what + " " + clip.name + (loop ? " loop" : "") + " volume " + volume.ToString("0.##") + (mute ? " muted" : ""));
		}
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixer : Object { }

	public class AudioMixerGroup : Object { }
}
