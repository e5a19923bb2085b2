/*
 * Exposes the device's unique ID from SystemInfo through one shared static instance.
 */
using UnityEngine;

/// <summary>端末のデータ.</summary>
public class GameData
{
	public static GameData instance = new GameData();

	/// <summary>端末の固有ID.</summary>
	public string UniqueId
	{
		get { return SystemInfo.deviceUniqueIdentifier; }
	}
}
