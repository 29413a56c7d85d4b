// The editor's part, on the Unity stand-in: lays out a project as importing the package would,
// opens the Game Cloud windows from their menu, and types and presses as a user would.
// Usage: EditorHost <project folder> <game name> [server port]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEditor;

namespace Tallatra
{
	public static class EditorHost
	{
		private const string Password = "tallatra";

		public static void Main(string[] args)
		{
			string gameName = args[1];
			if (args.Length > 2)
				EditorPrefs.SetInt("GCCServerPort", int.Parse(args[2]));
			LayOut(args[0]);

			StandInEditor.ExecuteMenuItem("Game Cloud/Generate Game Files");
			GCC gcc = (GCC)EditorWindow.focusedWindow;
			StandInEditor.TypeText("Game Name", gameName);
			Click(gcc, 0);
			bool unpacked = gcc.ready;
			for (int i = 0; i < 1000 && gcc.ready; i++)
				StandInEditor.Tick(gcc);
			if (!unpacked)
				Click(gcc, 1);
			StandInEditor.Draw(gcc);
			Click(gcc, 0);
			Click(gcc, 0);
			Click(gcc, 1);
			foreach (string file in Directory.GetFiles("Assets/Scripts").Concat(Directory.GetFiles("Assets/Resources")))
				Console.WriteLine("File: " + file);
			foreach (EditorBuildSettingsScene scene in EditorBuildSettings.scenes)
				Console.WriteLine("Scene in build: " + scene.path);

			StandInEditor.ExecuteMenuItem("Game Cloud/Register Game on Cloud");
			RegisterGame register = (RegisterGame)EditorWindow.focusedWindow;
			StandInEditor.TypeText("Admin Password", Password);
			Click(register, 0);
			Pump(register, () => register.lastError);
			StandInEditor.Draw(register);
			register.Close();

			StandInEditor.ExecuteMenuItem("Game Cloud/Manage Game in Cloud");
			ManageGame manage = (ManageGame)EditorWindow.focusedWindow;
			StandInEditor.TypeText("Game Name", gameName);
			StandInEditor.TypeText("Password", Password);
			Click(manage, "Upload Game On Cloud");
			Click(manage, "Log in");
			Pump(manage, () => manage.message);
			StandInEditor.Draw(manage);
			Click(manage, "Upload Game On Cloud");
			Pump(manage, () => manage.message);
			StandInEditor.Draw(manage);
		}

		/// <summary>
		/// Makes the project folder as the package import leaves it, and the working folder.
		/// </summary>
		public static void LayOut(string project)
		{
			string here = AppDomain.CurrentDomain.BaseDirectory;
			Directory.CreateDirectory(Path.Combine(project, "Assets/Editor/GCC"));
			Directory.CreateDirectory(Path.Combine(project, "Assets/DLLs"));
			File.Copy(Path.Combine(here, "GCC.dll"), Path.Combine(project, "Assets/Editor/GCC/GCC.dll"), true);
			File.Copy(Path.Combine(here, "Tallatra.bin"), Path.Combine(project, "Assets/Editor/GCC/Tallatra.bin"), true);
			File.Copy(Path.Combine(here, "ClientSideLib.dll"), Path.Combine(project, "Assets/DLLs/ClientSideLib.dll"), true);
			Directory.SetCurrentDirectory(project);
		}

		/// <summary>Presses the caption-less button at that place in the next OnGUI pass.</summary>
		public static void Click(EditorWindow window, int order)
		{
			StandInEditor.Press(order);
			StandInEditor.Draw(window);
		}

		public static void Click(EditorWindow window, string caption)
		{
			StandInEditor.Press(caption);
			StandInEditor.Draw(window);
		}

		/// <summary>Calls the window's Update, as the editor does, until what it shows changes.</summary>
		public static void Pump(EditorWindow window, Func<string> shown)
		{
			string before = shown();
			for (int i = 0; i < 500 && shown() == before; i++)
			{
				StandInEditor.Tick(window);
				Thread.Sleep(10);
			}
		}
	}
}
