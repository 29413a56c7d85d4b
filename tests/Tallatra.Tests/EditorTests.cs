/*
 * ProjectTest gives each test a fresh temporary project laid out as EditorHost does, with the
 * current directory moved into it, and afterwards closes every window, stops the queue, restores
 * the directory and deletes the project. EditorTests drives the Generate Game Files window through
 * it: unpacking, renaming, scenes, and refusals of bad names, other bundles and existing files.
 */
using System;
using System.IO;
using System.Linq;
using Tallatra;
using UnityEditor;
using Xunit;

/// <summary>A fresh project folder laid out as the host does, and what the windows print.</summary>
public abstract class ProjectTest : IDisposable
{
	/// <summary>
	/// Captured before LayOut changes the current directory, so Dispose can move back out of the
	/// project before deleting it.
	/// </summary>
	private readonly string workingFolder = Directory.GetCurrentDirectory();
	protected readonly string project = Path.Combine(Path.GetTempPath(), "tallatra-" + Guid.NewGuid().ToString("N"));

	protected ProjectTest()
	{
		EditorHost.LayOut(project);
	}

	public virtual void Dispose()
	{
		// Windows are kept statically and GetWindow reuses an open one of the same type, so each
		// is closed to give the next test a new window; Close moves focus to the last one still
		// open.
		while (EditorWindow.focusedWindow != null)
			EditorWindow.focusedWindow.Close();
		CommandQueue.Stop();
		Directory.SetCurrentDirectory(workingFolder);
		Directory.Delete(project, true);
	}

	/// <summary>
	/// Captures everything the action writes to the console, including what the stub windows draw;
	/// the old writer comes back even if the action throws.
	/// </summary>
	protected static string Shown(Action action)
	{
		TextWriter console = Console.Out;
		StringWriter shown = new StringWriter();
		Console.SetOut(shown);
		try
		{
			action();
		}
		finally
		{
			Console.SetOut(console);
		}
		return shown.ToString();
	}

	protected static T Open<T>(string menu) where T : EditorWindow
	{
		StandInEditor.ExecuteMenuItem("Game Cloud/" + menu);
		return (T)EditorWindow.focusedWindow;
	}

	protected static string Generate(GCC gcc, string gameName)
	{
		StandInEditor.TypeText("Game Name", gameName);
		return Shown(() => EditorHost.Click(gcc, 0));
	}
}

public class EditorTests : ProjectTest
{
	[Fact]
	public void GenerateUnpacksRenamesAddsScenesAndShowsInstructions()
	{
		EditorBuildSettings.scenes = new EditorBuildSettingsScene[0];
		GCC gcc = Open<GCC>("Generate Game Files");
		Generate(gcc, "Space");
		for (int i = 0; i < 1000 && gcc.ready; i++)
			StandInEditor.Tick(gcc);

		Assert.Equal(new[] { "Assets/Scripts/SpacePlayer.cs" }, Directory.GetFiles("Assets/Scripts"));
		Assert.Equal(new[] { "Assets/Resources/SpaceSettings.txt" }, Directory.GetFiles("Assets/Resources"));
		Assert.Contains("public class SpacePlayer", File.ReadAllText("Assets/Scripts/SpacePlayer.cs"));
		Assert.Contains("class SpaceGameCore", File.ReadAllText("Yemulator/Yemulator/GameCore/SpaceGameCore.cs"));
		Assert.Equal(new[] { "Assets/Login.unity", "Assets/Game.unity" }, EditorBuildSettings.scenes.Select(s => s.path));
		Assert.Contains("The client side demo and server emulator are deployed now", Shown(() => StandInEditor.Draw(gcc)));
	}

	[Theory]
	[InlineData("", "between 1 and 8 characters")]
	[InlineData("LongName9", "between 1 and 8 characters")]
	[InlineData("9Lives", "start with alphabetical characters")]
	[InlineData("my-game", "only contain alphanumeric characters")]
	public void GenerateRefusesBadGameNames(string gameName, string error)
	{
		Assert.Contains(error, Generate(Open<GCC>("Generate Game Files"), gameName));
		Assert.False(Directory.Exists("Assets/GameCore"));
	}

	[Fact]
	public void GenerateRefusesOtherBundleVersionsBeforeWriting()
	{
		byte[] bundle = File.ReadAllBytes("Assets/Editor/GCC/Tallatra.bin");
		// Overwrites the byte at offset 4 of the copied bundle; the error, with no Assets/Scripts
		// folder made, shows the check runs before any file is written.
		bundle[4] = 2;
		File.WriteAllBytes("Assets/Editor/GCC/Tallatra.bin", bundle);
		Assert.Contains("does not correspond to GCC.dll's version", Generate(Open<GCC>("Generate Game Files"), "Space"));
		Assert.False(Directory.Exists("Assets/Scripts"));
	}

	[Fact]
	public void GenerateAgainSkipsExistingFilesAndUnpacksTheRest()
	{
		GCC gcc = Open<GCC>("Generate Game Files");
		Generate(gcc, "Space");
		string state = File.ReadAllText("Assets/GameCore/SpaceState.cs");
		File.Delete("Assets/GameCore/SpaceState.cs");

		// The second run reports the files already there, yet writes the deleted one again with
		// the same content.
		Assert.Contains("The file Assets/GameCore/SpaceRules.cs already exists", Generate(gcc, "Space"));
		Assert.Equal(state, File.ReadAllText("Assets/GameCore/SpaceState.cs"));
	}
}
