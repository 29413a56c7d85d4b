/*
 * Tests the client library alone: CommandQueue in network and local mode against a loopback
 * TcpListener playing the server, the SerializationManager registry, frame layout and helpers, the
 * fields each message writes per command code, and the PE_Vector3 math. Each test gets its own
 * listener on a free port, points the queue at it with game id 42 and records disconnect messages.
 * Parallel runs are turned off assembly-wide because the queue, registry, EditorPrefs, windows and
 * Console.Out are static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Tallatra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LibraryTests : IDisposable
{
	private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
	private string disconnected;

	public LibraryTests()
	{
		listener.Start();
		CommandQueue.disconnectedCallback = message => disconnected = message;
		// The queue writes this game id as the first int32 on each connection, before any frame,
		// so the tests read it first.
		CommandQueue.SetConnectionPoint("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 42);
	}

	public void Dispose()
	{
		// Mode is static, so tests that switched to Local are put back to Network before the queue
		// is stopped.
		CommandQueue.Mode = CommandQueue.WorkMode.Network;
		CommandQueue.Stop();
		listener.Stop();
	}

	private TcpClient Accept(TcpListener from = null)
	{
		Task<TcpClient> accepted = (from ?? listener).AcceptTcpClientAsync();
		Assert.True(accepted.Wait(5000), "the queue did not connect");
		return accepted.Result;
	}

	/// <summary>
	/// A frame is an int32 length followed by that many bytes; reading from a copy of just those
	/// bytes keeps a bad read from running into the next frame.
	/// </summary>
	private static IGameCommand ReadFrame(BinaryReader reader, out short command)
	{
		int length = reader.ReadInt32();
		return SerializationManager.Deserialize(new BinaryReader(new MemoryStream(reader.ReadBytes(length))), out command);
	}

	/// <summary>
	/// Builds frames as GccServer.Answer does: the serialized code and content, preceded by their
	/// length as 4 bytes.
	/// </summary>
	private static void WriteFrame(TcpClient server, IGameCommand content, short command)
	{
		MemoryStream ms = new MemoryStream();
		SerializationManager.SerializeWithNoLength(content, command, new BinaryWriter(ms));
		server.GetStream().Write(BitConverter.GetBytes((int)ms.Length), 0, 4);
		server.GetStream().Write(ms.ToArray(), 0, (int)ms.Length);
	}

	/// <summary>
	/// Without done it polls until at least one command came in; with done, until done returns
	/// true. Either way it gives up after 300 rounds of 10 ms (about 3 seconds) and returns all it
	/// gathered, which may be empty.
	/// </summary>
	private static List<CommandPair> Poll(Func<bool> done = null)
	{
		List<CommandPair> got = new List<CommandPair>();
		for (int i = 0; i < 300 && (done == null ? got.Count == 0 : !done()); i++)
		{
			got.AddRange(CommandQueue.GetIncomingCommands());
			Thread.Sleep(10);
		}
		return got;
	}

	[Fact]
	public void NetworkQueueSendsGameIdAndFramesAndReportsKick()
	{
		// Sending in network mode opens the connection, so Accept comes after the Send; the
		// pending connection waits in the listener's backlog.
		CommandQueue.Send(new Player { username = "alice", password = "pw" }, (short)ServerCommands.Login);
		using (TcpClient server = Accept())
		{
			BinaryReader reader = new BinaryReader(server.GetStream());
			Assert.Equal(42, reader.ReadInt32());
			CommandQueue.GetIncomingCommands();
			short command;
			Player player = (Player)ReadFrame(reader, out command);
			Assert.Equal(CommandCodes.AUTHORIZE_REQUEST, command);
			Assert.Equal("alice", player.username);
			Assert.Equal("pw", player.password);

			// A failure answer reaches the game as exactly one command carrying its response and
			// result.
			WriteFrame(server, new PlayerRegisterResponse { result = PlayerRegisterResult.UsernameBusy }, CommandCodes.REGISTER_RESPONSE_FAIL);
			CommandPair answer = Poll().Single();
			Assert.Equal(CommandCodes.REGISTER_RESPONSE_FAIL, answer.Context);
			Assert.Equal(PlayerRegisterResult.UsernameBusy, ((PlayerRegisterResponse)answer.Data).result);

			// A kick frame with no content makes the queue pass the other-location message to the
			// disconnect callback; Poll keeps polling until it has.
			WriteFrame(server, null, CommandCodes.KICK_OLD_CONNECTION);
			Poll(() => disconnected != null);
			Assert.Equal("Your account just logged in from another location!", disconnected);
		}
	}

	[Fact]
	public void LocalModeQueuesBothWaysAndSwitchingToNetworkConnects()
	{
		// In Local mode no socket is used: Send feeds LocalServerGetCommands and LocalServerSend
		// feeds GetIncomingCommands.
		CommandQueue.Mode = CommandQueue.WorkMode.Local;
		CommandQueue.Send(new PingPongMessage { key = 7 }, CommandCodes.PING);
		CommandPair sent = CommandQueue.LocalServerGetCommands().Single();
		Assert.Equal(CommandCodes.PING, sent.Context);
		Assert.Equal(7, ((PingPongMessage)sent.Data).key);
		CommandQueue.LocalServerSend(new PingPongMessage { key = 8 }, CommandCodes.PONG);
		Assert.Equal(8, ((PingPongMessage)CommandQueue.GetIncomingCommands().Single().Data).key);

		// Setting the mode to Network connects at once, so there is a connection to accept without
		// any Send.
		CommandQueue.Mode = CommandQueue.WorkMode.Network;
		using (TcpClient server = Accept())
		{
			BinaryReader reader = new BinaryReader(server.GetStream());
			Assert.Equal(42, reader.ReadInt32());
			// Null content goes out as a frame that reads back as null, and a keep-alive does not
			// trigger the disconnect callback.
			CommandQueue.Send(null, CommandCodes.KEEP_CONNECTION_ALIVE);
			CommandQueue.GetIncomingCommands();
			short command;
			Assert.Null(ReadFrame(reader, out command));
			Assert.Equal(CommandCodes.KEEP_CONNECTION_ALIVE, command);
			Assert.Null(disconnected);
		}
	}

	[Fact]
	public void QueueThatCouldNotConnectConnectsOnceTheServerIsUp()
	{
		CommandQueue.Mode = CommandQueue.WorkMode.Local;
		CommandQueue.Send(new PingPongMessage { key = 7 }, CommandCodes.PING);
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		// With the listener stopped, switching to Network throws from the connect itself; the next
		// Send reports the failure to the callback instead of throwing.
		listener.Stop();
		Assert.ThrowsAny<SocketException>(() => CommandQueue.Mode = CommandQueue.WorkMode.Network);
		CommandQueue.Send(null, CommandCodes.KEEP_CONNECTION_ALIVE);
		Assert.StartsWith("Cannot connect to server!", disconnected);

		// The same port is listened on again; the next Send reconnects, and the new connection
		// again starts with the game id.
		TcpListener again = new TcpListener(IPAddress.Loopback, port);
		again.Start();
		CommandQueue.Send(null, CommandCodes.KEEP_CONNECTION_ALIVE);
		using (TcpClient server = Accept(again))
		{
			BinaryReader reader = new BinaryReader(server.GetStream());
			Assert.Equal(42, reader.ReadInt32());
			CommandQueue.GetIncomingCommands();
			short command;
			Assert.Null(ReadFrame(reader, out command));
			Assert.Equal(CommandCodes.KEEP_CONNECTION_ALIVE, command);
		}
		again.Stop();
	}

	/// <summary>
	/// Alphabetical order would put AServerMessage first; the expected order has it last because it
	/// carries [ServerCommand].
	/// </summary>
	private class BClientMessage : PingPongMessage { }
	[ServerCommand] private class AServerMessage : PingPongMessage { }

	[Fact]
	public void RegistryOrdersServerCommandsLastAndRefusesDuplicates()
	{
		// Exact equality means these two nested types are all the method returns for this
		// assembly.
		Assert.Equal(new[] { typeof(BClientMessage), typeof(AServerMessage) }, SerializationManager.GetICommandImplementors(typeof(LibraryTests).Assembly));

		// The registry is static, so Uri stays at code 30000 for the rest of the run; a new type
		// on a taken code and a taken type on a new code are both refused with a plain Exception.
		SerializationManager.AddSerializableCommands(new[] { typeof(Uri) }, 30000);
		Assert.Equal("SerMan already has code 30000", Assert.Throws<Exception>(() => SerializationManager.AddSerializableCommands(new[] { typeof(Version) }, 30000)).Message);
		Assert.Equal("SerMan already has type Uri", Assert.Throws<Exception>(() => SerializationManager.AddSerializableCommands(new[] { typeof(Uri) }, 30001)).Message);
		KeyValuePair<ushort, string>[] debug = SerializationManager.DebugSerTypes;
		Assert.Equal(SerializationManager.SerializationTypes.Count + 1, debug.Length);
		Assert.Equal(31000, debug.Last().Key);
	}

	private static BinaryReader Bytes(Action<BinaryWriter> write)
	{
		MemoryStream ms = new MemoryStream();
		write(new BinaryWriter(ms));
		ms.Position = 0;
		return new BinaryReader(ms);
	}

	[Fact]
	public void DeserializeReadsNullContentAndRefusesUnknownCodes()
	{
		short command;
		// Content starts with a short command code and then a ushort type code; ushort.MaxValue
		// there reads back as null content with command 32, while type code 40000 throws
		// InvalidDataException.
		Assert.Null(SerializationManager.Deserialize(Bytes(w => { w.Write((short)32); w.Write(ushort.MaxValue); }), out command));
		Assert.Equal(32, command);
		Assert.Throws<InvalidDataException>(() => SerializationManager.Deserialize(Bytes(w => { w.Write((short)5); w.Write((ushort)40000); }), out command));
	}

	[Fact]
	public void HelpersRoundTripAndRefuseBadLengths()
	{
		// A SortedList keeps the file order fixed, and the empty array checks that a zero-length
		// file survives the round trip.
		SortedList<string, byte[]> files = new SortedList<string, byte[]> { { "a.cs", new byte[] { 1, 2 } }, { "b.cs", new byte[0] } };
		BinaryReader br = Bytes(w =>
		{
			// Null must come back as null, not empty, and the accented character checks that
			// non-ASCII text survives.
			SerializationManager.SafeWriteString(null, w);
			SerializationManager.SafeWriteString("héllo", w);
			SerializationManager.WriteUint16List(new List<ushort> { 1, 65535 }, w);
			SerializationManager.WriteByteList(new List<byte> { 9 }, w);
			SerializationManager.WriteBytes(new byte[] { 4, 5 }, w);
			SerializationManager.WriteGameFiles(files, w);
		});
		Assert.Null(SerializationManager.SafeReadString(br));
		Assert.Equal("héllo", SerializationManager.SafeReadString(br));
		Assert.Equal(new ushort[] { 1, 65535 }, SerializationManager.ReadUint16List(br));
		Assert.Equal(new byte[] { 9 }, SerializationManager.ReadByteList(br));
		Assert.Equal(new byte[] { 4, 5 }, SerializationManager.ReadBytes(br));
		SortedList<string, byte[]> read = SerializationManager.ReadGameFiles(br);
		Assert.Equal(files.Keys, read.Keys);
		Assert.Equal(files.Values, read.Values);

		// A stream holding only the short 2001 is refused as too long a string.
		Assert.Equal("Deserializing too long string!", Assert.Throws<Exception>(() => SerializationManager.SafeReadString(Bytes(w => w.Write((short)2001)))).Message);
		// A count of 1 followed by -1 is refused with InvalidDataException rather than read as a
		// file.
		Assert.Throws<InvalidDataException>(() => SerializationManager.ReadGameFiles(Bytes(w => { w.Write(1); w.Write(-1); w.Write("a.cs"); })));
	}

	/// <summary>
	/// Writes the message under one command code and reads it into a fresh instance under the same
	/// code; the position check proves the read took exactly the bytes the write produced, so a
	/// field written but not read, or the reverse, fails here.
	/// </summary>
	private static T RoundTrip<T>(T message, short command) where T : IGameCommand, new()
	{
		BinaryReader br = Bytes(w => message.Serialize(w, command));
		T read = new T();
		read.Deserialize(br, command);
		Assert.Equal(br.BaseStream.Length, br.BaseStream.Position);
		return read;
	}

	[Fact]
	public void MessagesWriteAndReadTheirFieldsPerCommand()
	{
		Assert.Equal(5, RoundTrip(new GameDev { gameId = 5, gamename = "x" }, CommandCodes.ADMIN_PLAYER_IDENTIFIED).gameId);
		GameDev login = RoundTrip(new GameDev { gamename = "Space", password = "pw" }, CommandCodes.GAME_LOGIN);
		Assert.Equal(new[] { "Space", "pw" }, new[] { login.gamename, login.password });
		GameDev upload = RoundTrip(new GameDev { gameId = 3, fileName = "a.cs", file = new byte[] { 1, 2, 3 } }, CommandCodes.GAME_UPLOAD);
		Assert.Equal(3, upload.gameId);
		Assert.Equal("a.cs", upload.fileName);
		Assert.Equal(new byte[] { 1, 2, 3 }, upload.file);
		GameDev finish = RoundTrip(new GameDev { gameId = 3, gamename = "Space" }, CommandCodes.GAME_UPLOAD_FINISH);
		Assert.Equal("Space", finish.gamename);
		// An empty GameDev under a failure code still round-trips with no bytes left over.
		RoundTrip(new GameDev(), CommandCodes.ADMIN_AUTHORIZE_FAIL);

		// Each message writes only the fields its command needs: playerId 9 is dropped under
		// REGISTER_REQUEST and reads back 0, but is kept under LoadPlayerData.
		Player player = RoundTrip(new Player { username = "alice", password = "pw", playerId = 9 }, CommandCodes.REGISTER_REQUEST);
		Assert.Equal(new[] { "alice", "pw" }, new[] { player.username, player.password });
		Assert.Equal(0, player.playerId);
		Assert.Equal(9, RoundTrip(new Player { playerId = 9 }, (short)ServerCommands.LoadPlayerData).playerId);
		RoundTrip(new Player(), CommandCodes.ADMIN_PLAYER_IDENTIFIED);

		Assert.Equal("Space", RoundTrip(new Game { gamename = "Space", password = "pw" }, CommandCodes.REGISTER_REQUEST).gamename);
		Assert.Equal(4, RoundTrip(new Game { gameId = 4 }, CommandCodes.AUTHORIZE_RESPONSE_OK).gameId);
		Assert.Equal(11, RoundTrip(new PingPongMessage { key = 11 }, CommandCodes.PING).key);
		Assert.Equal(GameRegisterResult.WeakPassword, RoundTrip(new GameRegisterResponse { result = GameRegisterResult.WeakPassword }, 0).result);
		Assert.Equal(PlayerRegisterResult.Banned, RoundTrip(new PlayerRegisterResponse { result = PlayerRegisterResult.Banned }, 0).result);
		Assert.Equal(new PE_Vector3(1f, -2f, 3.5f), RoundTrip(new PE_Vector3(1f, -2f, 3.5f), 0));
	}

	[Fact]
	public void VectorMathClampsAndMeasures()
	{
		PE_Vector3 ten = new PE_Vector3(10f, 0f, 0f);
		// Lerp clamps t to 0..1, so t = 2 lands on the end point (10, 0, 0) and t = -1 on the
		// start.
		Assert.Equal(ten, PE_Vector3.Lerp(PE_Vector3.zero, ten, 2f));
		Assert.Equal(PE_Vector3.zero, PE_Vector3.Lerp(PE_Vector3.zero, ten, -1f));
		Assert.Equal(90f, PE_Vector3.Angle(PE_Vector3.right, PE_Vector3.up), 3);
		Assert.Equal(180f, PE_Vector3.Angle(PE_Vector3.right, PE_Vector3.left), 3);
		// The two-argument constructor leaves z at 0, so (3, 4) is 5 from the origin, and
		// ClampMagnitude brings that length of 5 down to 1.
		Assert.Equal(5f, PE_Vector3.Distance(PE_Vector3.zero, new PE_Vector3(3f, 4f)), 5);
		Assert.Equal(1f, PE_Vector3.ClampMagnitude(new PE_Vector3(3f, 4f), 1f).magnitude, 5);
		// Min and Max work per component: x comes from 1 and 3, y from 5 and -2.
		Assert.Equal(new PE_Vector3(1f, -2f, 0f), PE_Vector3.Min(new PE_Vector3(1f, 5f), new PE_Vector3(3f, -2f)));
		Assert.Equal(new PE_Vector3(3f, 5f, 0f), PE_Vector3.Max(new PE_Vector3(1f, 5f), new PE_Vector3(3f, -2f)));
		PE_Vector3 velocity = PE_Vector3.zero;
		Assert.Equal(0.1f, PE_Vector3.SmoothDamp(PE_Vector3.zero, ten, ref velocity, 0f, 1000f, 1f).x, 4);
	}
}
