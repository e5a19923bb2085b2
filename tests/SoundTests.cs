/*
 * Checks the sound commands of the top page through the "[Speaker]" lines in the output and
 * through the volume settings of SoundManager. The second argument of Send sets how long frames
 * run after the message. With 0, two commands arrive in the same moment; with Frame, exactly one
 * frame passes. The tests cover BGM play, pause, resume, stop and fades, sound-effect queueing and
 * its cap, voice, messages from a secondary view, mute and volume reset, and an unknown clip name.
 */
using UnityEngine;
using Xunit;

public class SoundTests : GameTest
{
	static SoundVolume Volume { get { return SingletonMonoBehaviour<SoundManager>.Instance.volume; } }

	public SoundTests()
	{
		Run(0.1f);
	}

	[Fact]
	public void PlayPauseResumeAndStopBgm()
	{
		Send("{`type`:`PlayBGM`,`name`:`コール音`,`loop`:true}");
		// The same track sent again while it plays, even with another loop flag, does not start it
		// a second time.
		Send("{`type`:`PlayBGM`,`name`:`コール音`,`loop`:false}");
		Assert.Equal(1, Count("[Speaker] play コール音 loop"));
		Send("{`type`:`PauseBGM`}");
		Send("{`type`:`ResumeBGM`}");
		Send("{`type`:`StopBGM`}");
		// Resume follows the ResumeBGM message directly and keeps the loop and volume 1 that pause
		// showed.
		Assert.Contains("pause コール音 loop volume 1\n[MainWebViewObject] message {\"type\":\"ResumeBGM\"}\n[Speaker] resume コール音 loop volume 1", Output);
		Assert.Contains("[Speaker] stop コール音", Output);
	}

	[Fact]
	public void FadeOutRampsDownAndStopsAndFadeInRampsUp()
	{
		Send("{`type`:`PlayBGM`,`name`:`コール音`,`loop`:true}", 0);
		// Half of a 1 s fade-out gives a volume near 0.5. The range leaves room for frame steps.
		Send("{`type`:`FadeOut`,`time`:1}", 0.5f);
		Assert.InRange(Volume.bgm, 0.4f, 0.6f);
		Run(0.6f);
		// After 1.1 s in all, the track has stopped and the BGM volume is back at 1 for the next
		// track.
		Assert.Contains("[Speaker] stop コール音", Output);
		Assert.Equal(1f, Volume.bgm);
		Send("{`type`:`FadeIn`,`time`:1,`name`:`title`}", 0.5f);
		// FadeIn starts its track at once and reaches about 0.5 halfway.
		Assert.Contains("[Speaker] play title loop", Output);
		Assert.InRange(Volume.bgm, 0.4f, 0.6f);
		Run(0.6f);
		Assert.Equal(1f, Volume.bgm);
	}

	[Fact]
	public void CrossFadeStartsTheNextTrackSilentHalfwayAndFadesItIn()
	{
		Send("{`type`:`PlayBGM`,`name`:`コール音`,`loop`:true}", 0);
		// With time 2, the current track fades out for 1 s. The next one then starts at volume 0
		// and fades in over the remaining 1 s.
		Send("{`type`:`CrossFade`,`time`:2,`name`:`title`}", 0);
		float start = Time.time;
		// Runs one frame at a time so that the start time of the next track is measured to within
		// a frame.
		while (!Output.Contains("[Speaker] play title"))
			Run(Frame);
		Assert.Equal(0f, Volume.bgm);
		Assert.InRange(Time.time - start, 0.98f, 1.05f);
		Run(0.5f);
		Assert.InRange(Volume.bgm, 0.4f, 0.6f);
		Run(0.6f);
		Assert.Equal(1f, Volume.bgm);
	}

	[Fact]
	public void SeStartsOneQueuedEffectAFrameAndNeverTwiceTheSameWaitingOne()
	{
		Send("{`type`:`PlaySE`,`name`:`opening`}", 0);
		Send("{`type`:`PlaySE`,`name`:`opening`}", 0);
		// The second identical request in the same moment is not queued again. This one differs by
		// its loop flag, so it waits, and one frame starts only the first.
		Send("{`type`:`PlaySE`,`name`:`opening`,`loop`:true}", Frame);
		Assert.Equal(1, Count("[Speaker] play opening"));
		Run(Frame * 3);
		// Three more frames start the looping one, one effect per frame.
		Assert.Equal(2, Count("[Speaker] play opening"));
		Send("{`type`:`PlaySE`,`name`:`opening`}", 0);
		// StopSE in the same moment as a new request stops both playing effects, and the queued
		// one never plays.
		Send("{`type`:`StopSE`}", Frame * 3);
		Assert.Equal(2, Count("[Speaker] play opening"));
		Assert.Equal(2, Count("[Speaker] stop opening"));
	}

	[Fact]
	public void ASeventeenthOverlappingEffectIsDropped()
	{
		for (int i = 0; i < 17; i++)
			Send("{`type`:`PlaySE`,`name`:`opening`,`loop`:true}", Frame);
		Run(0.1f);
		// Seventeen looping effects are sent, one per frame, but only 16 play at once.
		Assert.Equal(16, Count("[Speaker] play opening"));
	}

	[Fact]
	public void VoiceIsQueuedOnceAtTheVoiceLevelAndStops()
	{
		Volume.voice = 0.5f;
		Send("{`type`:`PlayVoice`,`name`:`voice01`}", 0);
		Send("{`type`:`PlayVoice`,`name`:`voice01`}");
		// Two identical voice requests give one play, at the voice level of 0.5.
		Assert.Equal(1, Count("[Speaker] play voice01 volume 0.5"));
		Send("{`type`:`StopVoice`}");
		Assert.Contains("[Speaker] stop voice01", Output);
	}

	[Fact]
	public void SoundCommandsFromASecondaryViewChangeNothing()
	{
		// Both commands come from a secondary view, so no sound plays.
		View("SecondWebViewObject").CallFromJS("{\"type\":\"PlayBGM\",\"name\":\"コール音\",\"loop\":true}");
		View("SecondWebViewObject").CallFromJS("{\"type\":\"PlaySE\",\"name\":\"opening\"}");
		Run(0.1f);
		Assert.DoesNotContain("[Speaker]", Output);
	}

	[Fact]
	public void MuteSilencesTheSourcesAndRestRestoresTheDefaults()
	{
		Volume.mute = true;
		Volume.se = 0.3f;
		Send("{`type`:`PlayBGM`,`name`:`コール音`,`loop`:true}");
		Send("{`type`:`PlaySE`,`name`:`opening`}");
		// While muted, the effect still plays at the set SE level of 0.3, and the BGM source is
		// muted too.
		Assert.Contains("[Speaker] play opening volume 0.3 muted", Output);
		Assert.True(GameObject.Find("SoundManager").GetComponent<AudioSource>().mute);
		Volume.Reset();
		Send("{`type`:`PlaySE`,`name`:`opening`,`loop`:true}");
		// After Reset, the line ends at "volume 1", so the volume is back to 1 and mute is off.
		Assert.Contains("[Speaker] play opening loop volume 1\n", Output);
	}

	[Fact]
	public void ANameThatIsNoClipIsLoggedAndTheGameGoesOn()
	{
		Send("{`type`:`PlayBGM`,`name`:`none`,`loop`:true}");
		// The unknown clip name is logged as a KeyNotFoundException, and the next command still
		// plays.
		Assert.Contains("[Error] KeyNotFoundException", Output);
		Send("{`type`:`PlayBGM`,`name`:`コール音`,`loop`:true}");
		Assert.Contains("[Speaker] play コール音", Output);
	}
}
