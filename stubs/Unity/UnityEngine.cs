// Stand-in for the Unity editor (UnityEngine part): only the members that GCC calls. What a
// window draws is written to standard output; the host's typed text and presses are taken by
// the enabled controls of the next OnGUI pass (see UnityEditor.StandInEditor).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Rect
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public class GUIContent
	{
		public static GUIContent none = new GUIContent("");

		public string text;
		public string tooltip;

		public GUIContent(string text, string tooltip = "")
		{
			this.text = text;
			this.tooltip = tooltip;
		}
	}

	public class GUIStyle
	{
		public string name;

		public static implicit operator GUIStyle(string name)
		{
			return new GUIStyle { name = name };
		}
	}

	public class GUILayoutOption
	{
	}

	public static class GUI
	{
		public static bool enabled = true;

		// Input the host gave for the next OnGUI pass, and the count of caption-less buttons drawn.
		internal static Dictionary<string, string> typed = new Dictionary<string, string>();
		internal static List<string> pressedCaptions = new List<string>();
		internal static List<int> pressedOrders = new List<int>();
		internal static int buttonOrder;

		internal static void BeginPass()
		{
			enabled = true;
			buttonOrder = 0;
		}

		internal static void EndPass()
		{
			typed.Clear();
			pressedCaptions.Clear();
			pressedOrders.Clear();
		}

		internal static string Field(string label, string value, bool masked)
		{
			string text;
			if (enabled && typed.TryGetValue(label, out text))
			{
				typed.Remove(label);
				value = text;
			}
			Console.WriteLine("{0}: {1}{2}", label, masked ? new string('*', value.Length) : value, enabled ? "" : " (disabled)");
			return value;
		}

		internal static bool Pressed(string caption)
		{
			Console.WriteLine("[{0}]{1}", caption, enabled ? "" : " (disabled)");
			return enabled && pressedCaptions.Remove(caption);
		}

		/// <summary>
		/// This stub ignores the position and content and returns true only for a press the host
		/// queued for this button's draw order, unlike Unity, which returns true when the user
		/// clicks inside the given rectangle.
		/// </summary>
		public static bool Button(Rect position, GUIContent content)
		{
			int order = buttonOrder++;
			return enabled && pressedOrders.Remove(order);
		}
	}

	public static class GUILayout
	{
		public static void Label(string text, params GUILayoutOption[] options)
		{
			Console.WriteLine(text);
		}

		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			Console.WriteLine(text);
		}

		public static string TextArea(string text, params GUILayoutOption[] options)
		{
			Console.WriteLine(text);
			return text;
		}

		public static bool Button(string text, params GUILayoutOption[] options)
		{
			return GUI.Pressed(text);
		}

		/// <summary>
		/// The width is ignored in this stub; in Unity the option gives the control a fixed width
		/// in the layout.
		/// </summary>
		public static GUILayoutOption Width(float width)
		{
			return new GUILayoutOption();
		}

		public static GUILayoutOption Height(float height)
		{
			return new GUILayoutOption();
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine("Log: " + message);
		}

		public static void LogError(object message)
		{
			Console.WriteLine("Error: " + message);
		}
	}
}
