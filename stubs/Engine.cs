// Stand-in for the Unity engine's objects, life cycle, frames and coroutines: a plain loop that the
// host drives with Engine.Frame. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool destroyed;

		public static void Destroy(Object obj)
		{
			// The object is marked destroyed at once, a GameObject leaves the object list at once,
			// and no OnDestroy is called. Unity destroys after the current Update loop and calls
			// OnDestroy.
			obj.destroyed = true;
			if (obj is GameObject go)
			{
				GameObject.all.Remove(go);
				go.components.ForEach(c => c.destroyed = true);
			}
		}
	}

	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		internal bool active = true;

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			all.Add(this);
		}

		public T AddComponent<T>() where T : Component
		{
			T component = (T)Activator.CreateInstance(typeof(T), true);
			component.gameObject = this;
			component.name = name;
			components.Add(component);
			// The engine's serializer fills serialized fields of [Serializable] classes before Awake.
			foreach (FieldInfo field in Engine.Fields(typeof(T)).Where(f => f.GetValue(component) == null))
			{
				Type type = field.FieldType;
				if ((type.Attributes & TypeAttributes.Serializable) != 0 && type.IsClass && !type.IsAbstract && type != typeof(string) && !type.IsArray)
					field.SetValue(component, Activator.CreateInstance(type, true));
			}
			// Awake runs even when the GameObject is inactive; Unity delays Awake until the object
			// is activated.
			Engine.Call(component, "Awake");
			if (component is Behaviour b && b.enabled)
				Engine.Call(component, "OnEnable");
			return component;
		}

		public T GetComponent<T>() where T : class
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public static GameObject Find(string name)
		{
			return all.FirstOrDefault(go => go.active && go.name == name);
		}

		public void SetActive(bool value)
		{
			// Only a flag changes: no OnEnable or OnDisable is called and coroutines go on. Unity
			// calls them and stops the object's coroutines on deactivation.
			active = value;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
		internal bool started;
	}

	public class MonoBehaviour : Behaviour
	{
		public void StartCoroutine(IEnumerator routine)
		{
			new Coroutine(this, routine).Step();
		}

		public void StartCoroutine(string methodName)
		{
			StartCoroutine((IEnumerator)Engine.Call(this, methodName));
		}
	}

	public class ScriptableObject : Object
	{
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			T obj = (T)Activator.CreateInstance(typeof(T), true);
			Engine.Call(obj, "OnEnable");
			return obj;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Class)]
	public sealed class HideInInspector : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CreateAssetMenu : Attribute { }

	/// <summary>
	/// Treated like any other yield value, so the coroutine resumes on the next frame; Unity
	/// resumes it at the end of the current frame.
	/// </summary>
	public sealed class WaitForEndOfFrame { }

	public class AsyncOperation
	{
		public bool isDone { get { return done; } }
		internal volatile bool done;
	}

	public static class Time
	{
		public static float deltaTime { get; internal set; }
		public static float time { get; internal set; }
		/// <summary>
		/// Fixed at 1 and cannot be set, unlike Unity's settable Time.timeScale.
		/// </summary>
		public static float timeScale { get { return 1f; } }
	}

	public interface ILogger
	{
		void LogWarning(string tag, object message);
	}

	public static class Debug
	{
		class Logger : ILogger
		{
			public void LogWarning(string tag, object message)
			{
				Console.WriteLine("[Warning] " + tag + ": " + message);
			}
		}

		public static ILogger logger { get; } = new Logger();

		public static void Log(object message)
		{
			Console.WriteLine(message);
		}

		public static void LogError(object message)
		{
			Console.WriteLine("[Error] " + message);
		}
	}

	/// <summary>The host's side of the engine: frames, and callbacks run on a later frame.</summary>
	public static class Engine
	{
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<Action> later = new List<Action>();
		static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
		internal static int frame;

		/// <summary>Nothing waits: no coroutine, no callback, no scene to load.</summary>
		public static bool Idle
		{
			get { return coroutines.Count == 0 && later.Count == 0 && !SceneManagement.SceneManager.Loading; }
		}

		/// <summary>Runs one frame: a scene load, Start, Update, callbacks due, then coroutines.</summary>
		public static void Frame(float deltaTime)
		{
			frame++;
			Time.deltaTime = deltaTime;
			Time.time += deltaTime;
			SceneManagement.SceneManager.LoadPending();
			foreach (Behaviour b in Live().Where(b => !b.started && b.enabled))
			{
				b.started = true;
				if (Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb)
					mb.StartCoroutine(routine);
			}
			foreach (Behaviour b in Live().Where(b => b.started && b.enabled))
				Call(b, "Update");
			Action[] due = later.ToArray();
			later.Clear();
			Array.ForEach(due, Guard);
			coroutines.ToList().ForEach(c => c.Step());
		}

		/// <summary>Runs an action on the next frame, as the engine and plug-ins call back.</summary>
		internal static void Later(Action action)
		{
			later.Add(action);
		}

		/// <summary>Runs a callback; an exception is logged and the frame goes on.</summary>
		internal static void Guard(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				if (e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;
				Debug.LogError(e.GetType().Name + ": " + e.Message + " " + e.StackTrace?.Split('\n')[0].Trim());
			}
		}

		/// <summary>Clears every object, callback and coroutine (for tests).</summary>
		public static void Reset()
		{
			GameObject.all.ToList().ForEach(Object.Destroy);
			coroutines.Clear();
			later.Clear();
		}

		internal static IEnumerable<Behaviour> Live()
		{
			return GameObject.all.Where(go => go.active).SelectMany(go => go.components).OfType<Behaviour>().ToList()
				.Where(b => !b.destroyed);
		}

		internal static object Call(object target, string name)
		{
			MethodInfo method = Method(target.GetType(), name);
			object result = null;
			if (method != null)
				Guard(() => result = method.Invoke(target, null));
			return result;
		}

		static MethodInfo Method(Type type, string name)
		{
			if (!methods.TryGetValue((type, name), out MethodInfo method))
			{
				for (Type t = type; t != null && method == null; t = t.BaseType)
					method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				methods[(type, name)] = method;
			}
			return method;
		}

		/// <summary>The fields the engine serializes: public, or private with [SerializeField].</summary>
		internal static IEnumerable<FieldInfo> Fields(Type type)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
						yield return f;
		}
	}

	/// <summary>A running coroutine: nested enumerators run to their end first.</summary>
	internal sealed class Coroutine
	{
		readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		object waiting;
		int since;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			this.owner = owner;
			stack.Push(routine);
			since = -1;
			Engine.coroutines.Add(this);
		}

		internal void Step()
		{
			if (owner.destroyed)
			{
				Engine.coroutines.Remove(this);
				return;
			}
			if (waiting is AsyncOperation op ? !op.isDone : since >= Engine.frame)
				return;
			while (stack.Count > 0)
			{
				bool more = false, failed = true;
				Engine.Guard(() => { more = stack.Peek().MoveNext(); failed = false; });
				if (failed)
					stack.Clear();
				else if (!more)
					stack.Pop();
				if (failed || !more)
					continue;
				if (stack.Peek().Current is IEnumerator nested)
				{
					stack.Push(nested);
					continue;
				}
				waiting = stack.Peek().Current;
				since = Engine.frame;
				return;
			}
			Engine.coroutines.Remove(this);
		}
	}
}
