/*
 * Serializable volume settings; Reset returns all three levels to 1.0 and unmutes.
 */
using UnityEngine;

[System.Serializable]
public class SoundVolume{
  public bool mute;
  public float bgm = 1.0f;
  public float se = 1.0f;
  public float voice = 1.0f;
  public void Reset(){
    bgm = 1.0f;
    se = 1.0f;
    voice = 1.0f;
    mute = false;
  }
}
