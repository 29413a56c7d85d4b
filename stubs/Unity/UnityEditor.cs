// Stand-in for the Unity editor (UnityEditor part): only the members that GCC calls, plus
// StandInEditor, through which a host opens menus, calls OnGUI and Update as the editor does,
// types into fields and presses buttons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityEditor
{
	[AttributeUsage(AttributeTargets.Method)]
	public class MenuItem : Attribute
	{
		public string menuItem;

		public MenuItem(string itemName)
		{
			menuItem = itemName;
		}
	}

	public enum MessageType
	{
		None,
		Info,
		Warning,
		Error
	}

	public enum ImportAssetOptions
	{
		Default
	}

	public class EditorWindow
	{
		private static List<EditorWindow> openWindows = new List<EditorWindow>();

		public static EditorWindow focusedWindow;

		public string title;
		public Vector2 minSize;
		public Rect position = new Rect(0, 0, 650, 450);

		public static EditorWindow GetWindow(Type t, bool utility, string title)
		{
			EditorWindow window = openWindows.FirstOrDefault(w => w.GetType() == t);
			if (window == null)
			{
				window = (EditorWindow)Activator.CreateInstance(t);
				window.title = title;
				openWindows.Add(window);
			}
			focusedWindow = window;
			return window;
		}

		public void Close()
		{
			openWindows.Remove(this);
			if (focusedWindow == this)
				focusedWindow = openWindows.LastOrDefault();
		}

		public void Repaint()
		{
		}
	}

	public static class EditorStyles
	{
		public static GUIStyle boldLabel = "BoldLabel";
	}

	public static class EditorGUILayout
	{
		public static string TextField(GUIContent label, string text, params GUILayoutOption[] options)
		{
			return GUI.Field(label.text, text, false);
		}

		public static string PasswordField(GUIContent label, string password, params GUILayoutOption[] options)
		{
			return GUI.Field(label.text, password, true);
		}

		public static void Space()
		{
		}

		public static Rect BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
		{
			return new Rect();
		}

		public static void EndHorizontal()
		{
		}

		public static void HelpBox(string message, MessageType type)
		{
			Console.WriteLine("[{0}] {1}", type, message);
		}
	}

	/// <summary>Kept in memory for the run.</summary>
	public static class EditorPrefs
	{
		private static Dictionary<string, object> values = new Dictionary<string, object>();

		public static bool HasKey(string key)
		{
			return values.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			values.Remove(key);
		}

		public static string GetString(string key, string defaultValue = "")
		{
			return values.ContainsKey(key) ? (string)values[key] : defaultValue;
		}

		public static void SetString(string key, string value)
		{
			values[key] = value;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			return values.ContainsKey(key) ? (int)values[key] : defaultValue;
		}

		public static void SetInt(string key, int value)
		{
			values[key] = value;
		}
	}

	/// <summary>Imports only note the path; RenameAsset renames the file on disk.</summary>
	public static class AssetDatabase
	{
		public static void ImportAsset(string path, ImportAssetOptions options)
		{
			Console.WriteLine("Imported " + path);
		}

		public static void ImportPackage(string packagePath, bool interactive)
		{
			Console.WriteLine("Imported package " + packagePath);
		}

		public static void Refresh()
		{
		}

		/// <summary>Returns an empty string on success, else the error, as the editor does.</summary>
		public static string RenameAsset(string pathName, string newName)
		{
			string target = Path.Combine(Path.GetDirectoryName(pathName), newName + Path.GetExtension(pathName));
			if (!File.Exists(pathName) || File.Exists(target))
				return "Cannot rename " + pathName + " to " + target;
			File.Move(pathName, target);
			return "";
		}
	}

	public class EditorBuildSettingsScene
	{
		public string path;
		public bool enabled;

		public EditorBuildSettingsScene(string path, bool enabled)
		{
			this.path = path;
			this.enabled = enabled;
		}
	}

	public static class EditorBuildSettings
	{
		public static EditorBuildSettingsScene[] scenes = new EditorBuildSettingsScene[0];
	}

	/// <summary>What the editor does for a host: menus, OnGUI and Update calls, typing, pressing.</summary>
	public static class StandInEditor
	{
		/// <summary>Runs the [MenuItem] method of that path in the loaded assemblies.</summary>
		public static void ExecuteMenuItem(string menuPath)
		{
			MethodInfo method = AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(a => a.GetTypes())
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				.First(m => m.GetCustomAttributes(typeof(MenuItem), false).Cast<MenuItem>().Any(i => i.menuItem == menuPath));
			method.Invoke(null, null);
		}

		public static void TypeText(string label, string text)
		{
			GUI.typed[label] = text;
		}

		public static void Press(string caption)
		{
			GUI.pressedCaptions.Add(caption);
		}

		/// <summary>Presses the caption-less GUI.Button drawn at that place (from 0) in the pass.</summary>
		public static void Press(int order)
		{
			GUI.pressedOrders.Add(order);
		}

		/// <summary>One OnGUI pass; input not taken in it is dropped.</summary>
		public static void Draw(EditorWindow window)
		{
			Console.WriteLine("--- " + window.title + " ---");
			GUI.BeginPass();
			try
			{
				Call(window, "OnGUI");
			}
			finally
			{
				GUI.EndPass();
			}
		}

		public static void Tick(EditorWindow window)
		{
			Call(window, "Update");
		}

		private static void Call(EditorWindow window, string name)
		{
			try
			{
				window.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(window, null);
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
		}
	}
}
