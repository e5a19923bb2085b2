// Stand-in for the Unity engine's events (UnityEngine.Events) and the UI text of UnityEngine.UI.
using System;

namespace UnityEngine.Events
{
	public delegate void UnityAction<T0>(T0 arg0);

	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	[Serializable]
	public class UnityEvent<T0>
	{
		UnityAction<T0> listeners;

		public void AddListener(UnityAction<T0> call) { listeners += call; }
		public void Invoke(T0 arg0) { listeners?.Invoke(arg0); }
	}

	[Serializable]
	public class UnityEvent<T0, T1>
	{
		UnityAction<T0, T1> listeners;

		public void AddListener(UnityAction<T0, T1> call) { listeners += call; }
		public void Invoke(T0 arg0, T1 arg1) { listeners?.Invoke(arg0, arg1); }
	}
}

namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		/// <summary>
		/// Only holds the string; nothing is drawn, unlike Unity's Text.
		/// </summary>
		public string text { get; set; }
	}
}
