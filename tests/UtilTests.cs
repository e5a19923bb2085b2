/*
 * Checks helpers on their own: the Encrypt and Decrypt round trip, SafeCreateDirectory on a new
 * and an existing folder, FPSCounter, and the splash flag set by creating a Splash asset.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class UtilTests : GameTest
{
	[Fact]
	public void DecryptGivesBackExactlyWhatWasEncrypted()
	{
		foreach (string id in new[] { "0f8fad5b-d9cb-469f-a165-70867728950e", "", "しんのすけ-ID" })
			Assert.Equal(id, Util.Decrypt(Util.Encrypt(id)));
	}

	[Fact]
	public void SafeCreateDirectoryCreatesTheFolderAndGivesNullForOneThatExists()
	{
		string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		Assert.NotNull(Util.SafeCreateDirectory(path));
		Assert.True(Directory.Exists(path));
		Assert.Null(Util.SafeCreateDirectory(path));
		Directory.Delete(path);
	}

	[Fact]
	public void FpsCounterReportsTheFrameRate()
	{
		FPSCounter counter = new FPSCounter();
		for (int i = 0; i < 30; i++)
		{
			Engine.Frame(Frame);
			counter.CountUpdate();
		}
		// 30 frames of 1/60 s give 60 frames per second, checked to two decimal places.
		Assert.Equal(60f, counter.GetFPS(), 2);
	}

	[Fact]
	public void LoadingTheSplashAssetSetsTheSplashFlag()
	{
		ScriptableObject.CreateInstance<Splash>();
		Assert.Equal(1, PlayerPrefs.GetInt("splash"));
	}
}
