// The library as a game uses it, in Local mode: the game sends, the local server reads and
// answers, the game reads the answer.
using System;
using Tallatra;

public static class ClientSample
{
	public static void Main()
	{
		CommandQueue.Mode = CommandQueue.WorkMode.Local;
		CommandQueue.Send(new Player { username = "alice", password = "secret" }, (short)ServerCommands.Login);
		CommandQueue.Send(new PE_Vector3(1f, 2f, 3f), CommandCodes.START_PLAY);

		foreach (CommandPair cmd in CommandQueue.LocalServerGetCommands())
			Console.WriteLine("Local server got {0}: {1}", cmd.Context, cmd.Data);
		CommandQueue.LocalServerSend(new PlayerRegisterResponse { result = PlayerRegisterResult.OK }, CommandCodes.REGISTER_RESPONSE_OK);

		foreach (CommandPair cmd in CommandQueue.GetIncomingCommands())
			Console.WriteLine("Game got {0}: {1}", cmd.Context, cmd.Data);
	}
}
