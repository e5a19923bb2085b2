/*
 * Sets the PlayerPrefs flag "splash" to 1 and saves it whenever this asset is enabled.
 */
using UnityEngine;


[CreateAssetMenu]
public class Splash : ScriptableObject
{
	private void OnEnable()
	{
		PlayerPrefs.SetInt("splash", 1);
		PlayerPrefs.Save();
	}
}
