using UnityEngine;

/// <summary>
/// シーンに一つだけ置くコンポーネントの基底. Awake で自身を Instance にし、OnAwake を呼ぶ.
/// </summary>
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T instance;

	public static T Instance
	{
		get { return instance; }
	}

	private void Awake()
	{
		instance = this as T;
		OnAwake();
	}

	/// <summary>派生クラスの初期化.</summary>
	protected virtual void OnAwake()
	{
	}
}
