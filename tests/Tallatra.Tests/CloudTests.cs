using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tallatra;
using UnityEditor;
using Xunit;

/// <summary>The server stand-in, run as its own program on a free loopback port.</summary>
public class CloudServer : IDisposable
{
	public readonly int port;
	public readonly string folder = Path.Combine(Path.GetTempPath(), "tallatra-cloud-" + Guid.NewGuid().ToString("N"));
	private readonly Process server;

	public CloudServer()
	{
		// Binding port 0 lets the system pick a free port; the listener is stopped at once so the
		// server process can bind that port.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GccServer.exe");
		// Under Mono the exe is started through the mono launcher with its path as the first
		// argument; elsewhere it runs directly.
		bool mono = Type.GetType("Mono.Runtime") != null;
		string arguments = string.Format("{0} \"{1}\"", port, folder);
		server = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
		{
			UseShellExecute = false,
			RedirectStandardOutput = true
		});
		// The handler watches standard output for the line the server prints once its listener has
		// started, so no test connects too early.
		ManualResetEvent listening = new ManualResetEvent(false);
		server.OutputDataReceived += (sender, line) => { if (line.Data != null && line.Data.Contains("listening")) listening.Set(); };
		server.BeginOutputReadLine();
		Assert.True(listening.WaitOne(10000), "the server stand-in did not start");
	}

	public void Dispose()
	{
		server.Kill();
		server.WaitForExit();
		Directory.Delete(folder, true);
	}
}

public class CloudTests : ProjectTest, IClassFixture<CloudServer>
{
	private const string Password = "pw";
	private readonly CloudServer cloud;

	public CloudTests(CloudServer cloud)
	{
		this.cloud = cloud;
		// The fixture's port is stored under the key EditorHost also uses for the server port,
		// before any window or client is made.
		EditorPrefs.SetInt("GCCServerPort", cloud.port);
	}

	/// <summary>
	/// Polls up to 500 times, 10 ms apart (about 5 seconds), and returns the first command with
	/// that code; other commands in the polled batches are not kept.
	/// </summary>
	private static CommandPair Await(short context)
	{
		for (int i = 0; i < 500; i++)
		{
			CommandPair answer = CommandQueue.GetIncomingCommands().FirstOrDefault(c => c.Context == context);
			if (answer != null)
				return answer;
			Thread.Sleep(10);
		}
		throw new TimeoutException("no answer " + context);
	}

	private string[] Uploaded(string gameName)
	{
		return Directory.GetFiles(Path.Combine(cloud.folder, gameName)).Select(Path.GetFileName).OrderBy(f => f).ToArray();
	}

	private static ManageGame LogIn(string gameName, string password)
	{
		ManageGame manage = Open<ManageGame>("Manage Game in Cloud");
		StandInEditor.TypeText("Game Name", gameName);
		StandInEditor.TypeText("Password", password);
		EditorHost.Click(manage, "Log in");
		EditorHost.Pump(manage, () => manage.message);
		return manage;
	}

	/// <summary>
	/// A taken name gets REGISTER_RESPONSE_FAIL from the server, so Await would time out waiting
	/// for OK.
	/// </summary>
	private static void RegisterAs(string gameName)
	{
		ManageClient.FromEditorPrefs().Register(gameName, Password);
		Await(CommandCodes.REGISTER_RESPONSE_OK);
	}

	[Fact]
	public void RegisterAcceptsANewNameAndRefusesATakenOne()
	{
		// RegisterGame takes the game name from EditorPrefs; the second press sends the same name,
		// which the server then refuses as taken.
		EditorPrefs.SetString("gameName", "Reg");
		RegisterGame register = Open<RegisterGame>("Register Game on Cloud");
		StandInEditor.TypeText("Admin Password", Password);
		EditorHost.Click(register, 0);
		EditorHost.Pump(register, () => register.lastError);
		Assert.StartsWith("Your game is registered on cloud with game id", register.lastError);

		EditorHost.Click(register, 0);
		EditorHost.Pump(register, () => register.lastError);
		Assert.StartsWith("Your game could not be registered", register.lastError);
	}

	[Fact]
	public void RegisterWithNoSavedGameNameLogsTheError()
	{
		EditorPrefs.DeleteKey("gameName");
		RegisterGame register = Open<RegisterGame>("Register Game on Cloud");
		Assert.Contains("You have not specified a name for your game!", Shown(() => EditorHost.Click(register, 0)));
	}

	[Fact]
	public void WindowTakesNoInputWithoutTheDeployedLibrary()
	{
		// Without the deployed library the window takes no typed text, so the password field keeps
		// its value and the press never reaches the missing-name check.
		File.Delete("Assets/DLLs/ClientSideLib.dll");
		EditorPrefs.DeleteKey("gameName");
		RegisterGame register = Open<RegisterGame>("Register Game on Cloud");
		StandInEditor.TypeText("Admin Password", Password);
		Assert.DoesNotContain("You have not specified a name", Shown(() => EditorHost.Click(register, 0)));
		Assert.Equal("*******", register.password);
	}

	[Fact]
	public void LogInSetsTheGameIdAndRefusesAWrongPassword()
	{
		RegisterAs("Login");
		ManageGame manage = LogIn("Login", "wrong");
		Assert.Equal("Log in failed: wrong game name or password.", manage.message);
		Assert.Equal(0, manage.gameId);

		// Only the password is typed again; the window keeps the game name from the failed
		// attempt.
		StandInEditor.TypeText("Password", Password);
		EditorHost.Click(manage, "Log in");
		EditorHost.Pump(manage, () => manage.message);
		Assert.True(manage.gameId > 0);
	}

	[Fact]
	public void UploadSendsEveryGameCoreFileAndShowsTheCompileAnswer()
	{
		Generate(Open<GCC>("Generate Game Files"), "Upl");
		RegisterAs("Upl");
		ManageGame manage = LogIn("Upl", Password);
		EditorHost.Click(manage, "Upload Game On Cloud");
		// The message is set during the press itself; Pump then waits for the server's compile
		// answer to replace it.
		Assert.Equal("File upload started.", manage.message);
		EditorHost.Pump(manage, () => manage.message);

		Assert.Equal("Your game files are uploaded and compiled.", manage.message);
		Assert.Equal(new[] { "UplGameCore.cs", "UplRules.cs", "UplState.cs" }, Uploaded("Upl"));
		Assert.Equal(File.ReadAllBytes("Assets/GameCore/UplRules.cs"), File.ReadAllBytes(Path.Combine(cloud.folder, "Upl", "UplRules.cs")));
	}

	[Fact]
	public void UploadBeforeLogInIsRefused()
	{
		ManageGame manage = Open<ManageGame>("Manage Game in Cloud");
		EditorHost.Click(manage, "Upload Game On Cloud");
		Assert.Equal("You will first need to Log in.", manage.message);
	}

	[Fact]
	public void SendDataUploadsAllFilesThenFinishes()
	{
		Generate(Open<GCC>("Generate Game Files"), "Send");
		RegisterAs("Send");
		ManageClient client = ManageClient.FromEditorPrefs();
		// The server refuses uploads on a connection that has not logged in, so log-in must be
		// answered first.
		client.Authorize("Send", Password);
		Await(CommandCodes.ADMIN_PLAYER_IDENTIFIED);
		client.sendData("Send", Password);
		Await(CommandCodes.GAME_COMPILE_OK);
		Assert.Equal(new[] { "SendGameCore.cs", "SendRules.cs", "SendState.cs" }, Uploaded("Send"));
	}
}
