// Stand-in for the game cloud server: listens on loopback, speaks CommandQueue's wire format and
// keeps registered games in memory; uploaded files are stored under a folder, per game.
// Usage: GccServer <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tallatra
{
	public static class GccServer
	{
		private class CloudGame
		{
			public int gameId;
			public string gamename;
			public string password;
			public int fileCount;
		}

		private static readonly Dictionary<string, CloudGame> games = new Dictionary<string, CloudGame>();
		private static string folder;

		public static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			folder = args[1];
			SerializationManager.LoadSerializableCommands(typeof(Player), 0);
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("GccServer listening on 127.0.0.1:{0}", port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			CloudGame game = null;
			using (client)
			{
				NetworkStream stream = client.GetStream();
				BinaryReader reader = new BinaryReader(stream);
				try
				{
					Console.WriteLine("Connection with game id {0}", reader.ReadInt32());
					while (true)
					{
						byte[] frame = reader.ReadBytes(reader.ReadInt32());
						short command;
						GameDev gd = (GameDev)SerializationManager.Deserialize(new BinaryReader(new MemoryStream(frame)), out command);
						Console.WriteLine("Received command {0}{1}", command, gd == null ? "" : " for " + (gd.gamename ?? gd.fileName));
						lock (games)
						{
							game = Handle(stream, command, gd, game);
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("Connection closed: " + ex.Message);
				}
			}
		}

		private static CloudGame Handle(Stream stream, short command, GameDev gd, CloudGame game)
		{
			CloudGame known;
			switch (command)
			{
				case CommandCodes.GAME_REGISTER:
					if (games.ContainsKey(gd.gamename) || string.IsNullOrEmpty(gd.password))
					{
						Answer(stream, CommandCodes.REGISTER_RESPONSE_FAIL, null);
					}
					else
					{
						known = new CloudGame { gameId = games.Count + 1, gamename = gd.gamename, password = gd.password };
						games.Add(known.gamename, known);
						Answer(stream, CommandCodes.REGISTER_RESPONSE_OK, new GameDev { gameId = known.gameId });
					}
					break;
				case CommandCodes.GAME_LOGIN:
					if (games.TryGetValue(gd.gamename, out known) && known.password == gd.password)
					{
						game = known;
						Answer(stream, CommandCodes.ADMIN_PLAYER_IDENTIFIED, new GameDev { gameId = game.gameId });
					}
					else
					{
						Answer(stream, CommandCodes.ADMIN_AUTHORIZE_FAIL, new GameDev());
					}
					break;
				case CommandCodes.GAME_UPLOAD:
					if (game == null)
					{
						Answer(stream, CommandCodes.ADMIN_AUTHORIZE_FAIL, new GameDev());
						break;
					}
					string gameFolder = Path.Combine(folder, game.gamename);
					Directory.CreateDirectory(gameFolder);
					File.WriteAllBytes(Path.Combine(gameFolder, Path.GetFileName(gd.fileName)), gd.file);
					game.fileCount++;
					Answer(stream, CommandCodes.GAME_UPLOAD_NEXT, null);
					break;
				case CommandCodes.GAME_UPLOAD_FINISH:
					Answer(stream, game != null && game.fileCount > 0 ? CommandCodes.GAME_COMPILE_OK : CommandCodes.GAME_COMPILE_FAIL, null);
					break;
			}
			return game;
		}

		private static void Answer(Stream stream, short command, GameDev content)
		{
			MemoryStream ms = new MemoryStream();
			SerializationManager.SerializeWithNoLength(content, command, new BinaryWriter(ms));
			stream.Write(BitConverter.GetBytes((int)ms.Length), 0, 4);
			stream.Write(ms.ToArray(), 0, (int)ms.Length);
			Console.WriteLine("Answered command {0}", command);
		}
	}
}
