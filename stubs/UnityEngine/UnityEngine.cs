// Stand-in for the Unity engine: only the members this project's code calls. A host program
// (the example or a test) plays Unity's part: it makes the game objects, sets Time.deltaTime
// and sends Start, Update and OnApplicationQuit each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine {
	public class Object {
		public string name { get; set; }

		public static Object Instantiate(Object original) {
			return ((GameObject) original).Clone();
		}

		/// <summary>
		/// Does nothing in this stub, which has no scene loads, while Unity marks the object to
		/// survive them.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) {
		}
	}

	public class Transform {
		public Transform parent { get; set; }
	}

	public class GameObject : Object {
		private static List<GameObject> scene = new List<GameObject>();
		private List<Component> components = new List<Component>();

		public GameObject(string name) {
			this.name = name;
			transform = new Transform();
			lock (scene) { scene.Add(this); }
		}

		public Transform transform { get; private set; }

		public static GameObject Find(string name) {
			lock (scene) { return scene.Find(o => o.name == name); }
		}

		public T AddComponent<T>() where T : Component, new() {
			T component = new T();
			Attach(component);
			return component;
		}

		public T GetComponent<T>() where T : Component {
			return (T) components.Find(c => c is T);
		}

		/// <summary>
		/// Calls the named method, private ones too, on each component that has it.
		/// </summary>
		public void SendMessage(string methodName) {
			// A component without the method is skipped silently here, whereas Unity's default
			// logs that the message has no receiver.
			foreach (Component component in components.ToArray()) Call(component, methodName);
		}

		internal GameObject Clone() {
			GameObject copy = new GameObject(name + "(Clone)");
			foreach (Component component in components) copy.Attach(component.Copy());
			return copy;
		}

		private void Attach(Component component) {
			component.gameObject = this;
			components.Add(component);
			Call(component, "Awake");
		}

		private static void Call(Component component, string methodName) {
			MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (method != null) method.Invoke(component, null);
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }

		public T GetComponent<T>() where T : Component {
			return gameObject.GetComponent<T>();
		}

		internal Component Copy() {
			return (Component) MemberwiseClone();
		}
	}

	public class MonoBehaviour : Component {
	}

	public static class Debug {
		public static void Log(object message) {
			Write(Console.Out, message);
		}

		public static void LogError(object message) {
			Write(Console.Error, message);
		}

		public static void LogError(object message, Object context) {
			Write(Console.Error, message);
		}

		// The console may already be gone while a process exits and finalizers log.
		private static void Write(TextWriter writer, object message) {
			try {
				writer.WriteLine(message);
			} catch (Exception) {
			}
		}
	}

	public static class PlayerPrefs {
		private static Dictionary<string,object> prefs = new Dictionary<string,object>();

		public static int GetInt(string key, int defaultValue) {
			return (int) Get(key, defaultValue);
		}

		public static void SetInt(string key, int value) {
			lock (prefs) { prefs[key] = value; }
		}

		public static string GetString(string key, string defaultValue) {
			return (string) Get(key, defaultValue);
		}

		public static void SetString(string key, string value) {
			lock (prefs) { prefs[key] = value; }
		}

		private static object Get(string key, object defaultValue) {
			object value;
			lock (prefs) {
				return prefs.TryGetValue(key, out value) ? value : defaultValue;
			}
		}
	}

	public static class Mathf {
		public static float Clamp(float value, float min, float max) {
			return Math.Max(min, Math.Min(max, value));
		}
	}

	public static class Time {
		/// <summary>
		/// This is a writable field here, set by the host each frame, while in Unity it is
		/// read-only and set by the engine.
		/// </summary>
		public static float deltaTime;
	}
}
