/*
 * Averages the frame rate over half-second windows. Each frame adds timeScale/deltaTime, which is
 * 60 at 60 fps whatever the time scale, and GetFPS returns the last window's mean.
 */
using UnityEngine;

public class FPSCounter
{
	private float mAccum;

	private float mRest;

	private float mFPS;

	private float mInterval = 0.5f;

	private int mFrame;

	public void CountUpdate()
	{
		// 停止中(timeScale 0)のフレームは数えない
		if (Time.deltaTime <= 0f) return;
		mRest -= Time.deltaTime;
		mAccum += Time.timeScale / Time.deltaTime;
		mFrame++;
		if (mRest <= 0f)
		{
			mFPS = mAccum / mFrame;
			mRest = mInterval;
			mAccum = 0f;
			mFrame = 0;
		}
	}

	public float GetFPS()
	{
		return mFPS;
	}
}
