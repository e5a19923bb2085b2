// Stand-in for the Unity engine's device and data services: Application (an Android phone unless a
// test says otherwise), SystemInfo of this machine, PlayerPrefs in a file, Resources read from the
// folder copied beside the build, JsonUtility over System.Text.Json, and scenes the host registers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
	public enum RuntimePlatform { Android, IPhonePlayer }

	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application
	{
		/// <summary>
		/// Settable so a test can act as an iPhone; Unity's Application.platform is read-only and
		/// reports the real device.
		/// </summary>
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;
		/// <summary>
		/// Settable and always reachable by default; Unity's value is read-only and comes from the
		/// device.
		/// </summary>
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
		public static string persistentDataPath { get; } = Path.Combine(AppContext.BaseDirectory, "persistent");

		/// <summary>There is no mail app or browser: the URL is printed.</summary>
		public static void OpenURL(string url)
		{
			Console.WriteLine("[OpenURL] " + url);
		}
	}

	public static class SystemInfo
	{
		public static string deviceModel { get { return Environment.MachineName; } }
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
		public static string deviceUniqueIdentifier
		{
			get { return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName; }
		}
	}

	public static class PlayerPrefs
	{
		static readonly string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
		static Dictionary<string, object> prefs = Read();

		static Dictionary<string, object> Read()
		{
			if (!File.Exists(file))
				return new Dictionary<string, object>();
			return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))
				.ToDictionary(p => p.Key, p => p.Value.ValueKind == JsonValueKind.Number ? (object)p.Value.GetInt32() : p.Value.GetString());
		}

		public static int GetInt(string key) { return prefs.TryGetValue(key, out object v) && v is int i ? i : 0; }
		public static string GetString(string key) { return prefs.TryGetValue(key, out object v) && v is string s ? s : string.Empty; }
		public static void SetInt(string key, int value) { prefs[key] = value; }
		public static void SetString(string key, string value) { prefs[key] = value; }
		public static bool HasKey(string key) { return prefs.ContainsKey(key); }
		public static void DeleteAll() { prefs.Clear(); }

		/// <summary>
		/// Only this call writes the file, so values set without it are lost when the process ends.
		/// Unity also writes preferences on quit.
		/// </summary>
		public static void Save()
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllText(file, JsonSerializer.Serialize(prefs));
		}
	}

	public class TextAsset : Object
	{
		public string text { get; internal set; }
	}

	public static class Resources
	{
		static readonly string root = Path.Combine(AppContext.BaseDirectory, "Resources");

		public static T Load<T>(string path) where T : Object
		{
			string dir = Path.Combine(root, Path.GetDirectoryName(path));
			return Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*").Select(Read<T>).FirstOrDefault(o => o != null) : null;
		}

		public static T[] LoadAll<T>(string path) where T : Object
		{
			string dir = Path.Combine(root, path);
			return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).Select(Read<T>).Where(o => o != null).ToArray() : new T[0];
		}

		/// <summary>
		/// Only .json and .txt files load as TextAsset and only .wav as AudioClip; any other file
		/// gives null, while Unity imports many more formats.
		/// </summary>
		static T Read<T>(string file) where T : Object
		{
			Object asset = null;
			if (typeof(T) == typeof(TextAsset) && Path.GetExtension(file) is ".json" or ".txt")
				asset = new TextAsset { text = File.ReadAllText(file) };
			else if (typeof(T) == typeof(AudioClip) && Path.GetExtension(file) == ".wav")
				asset = AudioClip.FromWav(File.ReadAllBytes(file));
			if (asset != null)
				asset.name = Path.GetFileNameWithoutExtension(file);
			return asset as T;
		}
	}

	public static class JsonUtility
	{
		public static T FromJson<T>(string json)
		{
			object obj = Activator.CreateInstance(typeof(T), true);
			FromJsonOverwrite(json, obj);
			return (T)obj;
		}

		/// <summary>Sets the serialized fields named in the JSON; the others are left as they are.</summary>
		public static void FromJsonOverwrite(string json, object objectToOverwrite)
		{
			using (JsonDocument doc = JsonDocument.Parse(json))
				Fill(objectToOverwrite, doc.RootElement);
		}

		static void Fill(object target, JsonElement json)
		{
			foreach (FieldInfo field in Engine.Fields(target.GetType()))
				if (json.TryGetProperty(field.Name, out JsonElement value))
					field.SetValue(target, Value(field.FieldType, value));
		}

		static object Value(Type type, JsonElement json)
		{
			if (json.ValueKind == JsonValueKind.Null)
				return null;
			if (type == typeof(string))
				return json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
			if (type.IsEnum)
				return Enum.ToObject(type, json.GetInt32());
			if (type == typeof(bool))
				return json.GetBoolean();
			if (type.IsPrimitive)
				return Convert.ChangeType(json.GetDouble(), type);
			Type item = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
			if (item != null)
			{
				IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
				foreach (JsonElement e in json.EnumerateArray())
					list.Add(Value(item, e));
				if (!type.IsArray)
					return list;
				Array array = Array.CreateInstance(item, list.Count);
				list.CopyTo(array, 0);
				return array;
			}
			// Any class type is created and filled here, even one without [Serializable]. Unity's
			// JsonUtility skips fields of such types.
			object obj = Activator.CreateInstance(type, true);
			Fill(obj, json);
			return obj;
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public static class SceneManager
	{
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		static string active;
		static string pending;

		internal static bool Loading { get { return pending != null; } }

		/// <summary>The host's part: what building the scene of that name does.</summary>
		public static void Register(string name, Action build)
		{
			scenes[name] = build;
		}

		/// <summary>Loads on the next frame: every object is destroyed and the scene built again.</summary>
		public static void LoadScene(string sceneName)
		{
			pending = sceneName;
		}

		public static Scene GetActiveScene()
		{
			return new Scene { name = active };
		}

		internal static void LoadPending()
		{
			if (pending == null)
				return;
			active = pending;
			pending = null;
			GameObject.all.ToList().ForEach(Object.Destroy);
			Debug.Log("[Scene] load " + active);
			Engine.Guard(scenes[active]);
		}
	}
}
