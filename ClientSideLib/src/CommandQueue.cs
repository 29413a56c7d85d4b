/*
 * Runs the client side of a command channel through static methods over one lazily created
 * instance. In Network mode, starting connects by TCP to the point given in SetConnectionPoint and
 * sends the game id. Send only queues a command; each Update or GetIncomingCommands call writes
 * the whole outgoing queue as length-prefixed frames and then reads a batch of complete frames
 * that have arrived. In Local mode no socket is used, and LocalServerSend and
 * LocalServerGetCommands feed and drain the same two queues. Network errors are not thrown to the
 * caller but reported through disconnectedCallback on a later update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Tallatra
{
    public class CommandQueue
    {
        /// <summary>
        /// In milliseconds; used as the socket send timeout.
        /// </summary>
        public const int DEFAULT_SEND_TIMEOUT = 6500;
        private const int BUFFER_IN_LIMIT = 4000000;
        private const int BUFFER_OUT_LIMIT = 1000000;

        /// <summary>
        /// Receives a message when the connection fails, is kicked or cannot be opened; exceptions
        /// it throws while UpdateInner is reporting are swallowed.
        /// </summary>
        public static Action<string> disconnectedCallback;

        /// <summary>
        /// Set by failures while reading or sending; the next UpdateInner call reports errorMessage
        /// once, clears the flag and returns nothing.
        /// </summary>
        private bool needToCallDisconnectedCallback;
        private DateTime nextPingTime;
        private static CommandQueue instance;
        private string errorMessage;

        private TcpClient client = null;
        private NetworkStream netStream = null;
        private Queue<CommandPair> incomingCommands = null;
        private Queue<CommandPair> outgoingCommands = null;
        private bool isRunning = false;
        /// <summary>
        /// receiveLength and readState persist between updates, so a frame whose payload has not
        /// fully arrived is resumed on the next call instead of being re-read from its length
        /// prefix.
        /// </summary>
        private int receiveLength = 0;
        private int sendLength = 0;
        /// <summary>
        /// Outgoing frames are built in place here: 4 length bytes, then at most 199996 payload
        /// bytes. The MemoryStream over this buffer cannot grow, so a larger command throws and
        /// becomes a network failure.
        /// </summary>
        private byte[] sendBuffer = new byte[200000];
        private byte[] receiveBuffer = new byte[2000000];
        private ReadState readState = ReadState.Idle;

        /// <summary>
        /// These static settings survive Stop, so a restart reuses the same mode and connection
        /// point.
        /// </summary>
        private static WorkMode mode = WorkMode.Network;
        private static string serverIP = string.Empty;
        private static int serverPort = 0;
        private static int gameId = 0;
        private static bool hasLoadedTypes = false;

        public enum WorkMode : byte
        {
            Network = 1,
            Local = 2,
        }

        public static WorkMode Mode
        {
            get { return mode; }
            set
            {
                if (mode == value)
                    return;
                // With a live instance, switching mode stops it, which discards both queues, and
                // starts a fresh one; the fresh one connects at once when the new mode is Network.
                if (instance != null)
                {
                    Stop();
                    mode = value;
                    Start();
                }
                else
                {
                    mode = value;
                }
            }
        }

        public static void Start()
        {
            CommandQueue queue = new CommandQueue();
            queue.StartInstance();
            // Assigned only after StartInstance returns, so a failed connect leaves instance as it
            // was and lets the exception reach the caller.
            instance = queue;
        }

        private static CommandQueue Instance
        {
            get
            {
                // Lazy start: any use through this property, including Send and Update, may open
                // the TCP connection.
                if (instance == null)
                    Start();
                return instance;
            }
        }

        /// <summary>
        /// Must be called before the first Network-mode start, because Init connects straight away
        /// with these values. serverAddress must be a literal IP, since IPAddress.Parse does not
        /// resolve host names.
        /// </summary>
        public static void SetConnectionPoint(string serverAddress, int port, int gameID)
        {
            serverIP = serverAddress;
            serverPort = port;
            gameId = gameID;
        }

        private void StartInstance()
        {
            if (isRunning)
                throw new Exception("Already running!");

            incomingCommands = new Queue<CommandPair>();
            outgoingCommands = new Queue<CommandPair>();
            isRunning = true;
            if (mode == WorkMode.Network)
                Init();
        }

        public static void Stop()
        {
            if (instance == null)
                return;

            // In Local mode client is null, so Close throws and the exception is ignored;
            // isRunning is cleared before that, so it is false either way.
            try
            {
                instance.isRunning = false;
                instance.client.Close();
            }
            catch (Exception)
            {
            }
            // Queued commands are dropped, not sent.
            try
            {
                instance.outgoingCommands.Clear();
                instance.incomingCommands.Clear();
            }
            catch (Exception)
            {
            }
            instance = null;
        }

        public static void Send(IGameCommand data, short context)
        {
            // Types are registered once per process. Commands from the assembly that called Send
            // are loaded with 1000 as the second argument, and those from Player's assembly with
            // 0. Stop does not reset this flag.
            if (!hasLoadedTypes)
            {
                Assembly callingAssembly = Assembly.GetCallingAssembly();
                SerializationManager.LoadSerializableCommands(callingAssembly, 1000);
                SerializationManager.LoadSerializableCommands(typeof(Player), 0);
                hasLoadedTypes = true;
            }
            try
            {
                // SendCommand only enqueues; in Network mode the bytes go out on the next Update.
                // An exception here, such as a failed lazy connect, is passed with its text to
                // disconnectedCallback, or dropped when no callback is set.
                Instance.SendCommand(data, context);
            }
            catch (Exception ex)
            {
                if (disconnectedCallback != null)
                    disconnectedCallback("Cannot connect to server!" + ex.ToString());
            }
        }

        /// <summary>
        /// Server side of Local mode: commands pushed here are what the client later receives from
        /// GetIncomingCommands.
        /// </summary>
        public static void LocalServerSend(IGameCommand data, short context)
        {
            Instance.incomingCommands.Enqueue(new CommandPair { Context = context, Data = data });
        }

        /// <summary>
        /// Returns and clears everything the client queued with Send, so each command is handed
        /// over once.
        /// </summary>
        public static List<CommandPair> LocalServerGetCommands()
        {
            List<CommandPair> commands = Instance.outgoingCommands.ToList();
            Instance.outgoingCommands.Clear();
            return commands;
        }

        private void SendCommand(IGameCommand data, short context)
        {
            SendCommand(new CommandPair { Data = data, Context = context });
        }

        private void SendCommand(CommandPair cmd)
        {
            outgoingCommands.Enqueue(cmd);
        }

        public static IEnumerable<CommandPair> GetIncomingCommands()
        {
            // Unlike Update, returns an empty list instead of starting an instance when none
            // exists.
            if (instance == null)
                return new List<CommandPair>();

            IEnumerable<CommandPair> commands;
            // Local mode only drains the incoming queue; Network mode also flushes outgoing
            // commands and reads the socket.
            if (mode == WorkMode.Local)
            {
                commands = Instance.incomingCommands.ToList();
                Instance.incomingCommands.Clear();
            }
            else
            {
                commands = Instance.UpdateInner();
            }
            return commands;
        }

        private void Init()
        {
            SerializationManager.Init();
            client = new TcpClient();
            client.NoDelay = true;
            client.SendTimeout = DEFAULT_SEND_TIMEOUT;
            // Zero means no receive timeout, so a read blocks until data arrives; UpdateInner
            // therefore checks Available before each read.
            client.ReceiveTimeout = 0;
            client.ReceiveBufferSize = BUFFER_IN_LIMIT;
            client.SendBufferSize = BUFFER_OUT_LIMIT;
            needToCallDisconnectedCallback = false;
            client.Connect(IPAddress.Parse(serverIP), serverPort);
            netStream = client.GetStream();
            // The first 4 bytes on the connection are the game id in machine byte order, sent
            // before any frame.
            netStream.Write(BitConverter.GetBytes(gameId), 0, 4);
            // Keepalive timer: fires 5.5 s after connecting or after the last frame sent.
            nextPingTime = DateTime.Now.AddMilliseconds(5500);
        }

        private List<CommandPair> UpdateInner()
        {
            try
            {
                // When the timer expires and nothing is queued, a KEEP_CONNECTION_ALIVE frame with
                // no payload is queued; if a command is pending, sending it resets the timer
                // anyway.
                if (DateTime.Now >= nextPingTime)
                {
                    nextPingTime = DateTime.Now.AddMilliseconds(5500);
                    if (outgoingCommands.Count == 0)
                        SendCommand(null, CommandCodes.KEEP_CONNECTION_ALIVE);
                }

                // A flagged failure is reported once, and this call returns nothing without
                // touching the socket.
                if (needToCallDisconnectedCallback)
                {
                    if (disconnectedCallback != null)
                    {
                        try
                        {
                            disconnectedCallback(errorMessage);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    needToCallDisconnectedCallback = false;
                    return new List<CommandPair>();
                }

                // Every queued command is written, each as its own blocking frame write, before
                // any reading starts.
                while (outgoingCommands.Count > 0)
                    StartSendingSingleMessage();

                bool keepReading = true;
                while (keepReading)
                {
                    switch (readState)
                    {
                        case ReadState.Idle:
                            readState = ReadState.ReadLength;
                            break;

                        case ReadState.ReadLength:
                            // Reads the 4-byte length only when all of it is buffered, so the call
                            // never blocks waiting for a prefix.
                            if (client.Available >= 4)
                            {
                                byte[] lengthBytes = ReadFromStream(netStream, 4);
                                // The length counts only the payload after the prefix: context,
                                // type code and body.
                                receiveLength = BitConverter.ToInt32(lengthBytes, 0);
                                readState = ReadState.ReadData;
                            }
                            else
                            {
                                keepReading = false;
                            }
                            break;

                        case ReadState.ReadData:
                            // If the payload is incomplete, the state stays ReadData and the next
                            // call waits for the same length.
                            if (client.Available >= receiveLength)
                            {
                                byte[] data = ReadFromStream(netStream, receiveLength);
                                MemoryStream ms = new MemoryStream(data);
                                BinaryReader reader = new BinaryReader(ms);
                                short context = reader.ReadInt16();
                                // A kick closes the socket and returns at once; the next call
                                // delivers the message to the callback.
                                if (context == CommandCodes.KICK_OLD_CONNECTION)
                                {
                                    needToCallDisconnectedCallback = true;
                                    errorMessage = "Your account just logged in from another location!";
                                    try
                                    {
                                        instance.client.Close();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    return new List<CommandPair>();
                                }

                                short typeCode = reader.ReadInt16();
                                IGameCommand command = null;
                                // Type code -1 marks a frame without payload and gives a pair
                                // whose Data is null. An unregistered code throws, and the outer
                                // catch turns that into a network failure.
                                if (typeCode != -1)
                                {
                                    if (!SerializationManager.SerializationTypes.ContainsKey((ushort)typeCode))
                                        throw new Exception(string.Format("Unrecognized type code:{0}", typeCode));

                                    // A new instance is created through the parameterless
                                    // constructor and fills itself by reading the layout that the
                                    // context selects.
                                    command = (IGameCommand)Activator.CreateInstance(SerializationManager.SerializationTypes[(ushort)typeCode]);
                                    command.Deserialize(reader, context);
                                }
                                incomingCommands.Enqueue(new CommandPair { Data = command, Context = context });
                                Debug.WriteLine(string.Format("received object:{0} {1}", command, context));
                                readState = ReadState.ReadLength;
                                // Caps each batch: once more than 10 commands are queued, the
                                // remaining frames wait for later calls, so a call that starts
                                // with an empty queue returns at most 11.
                                if (incomingCommands.Count > 10)
                                    keepReading = false;
                            }
                            else
                            {
                                keepReading = false;
                            }
                            break;
                    }
                }

                List<CommandPair> result = incomingCommands.ToList();
                incomingCommands.Clear();
                return result;
            }
            catch (Exception)
            {
                // Any failure, including a send timeout or a bad frame, is reported on the next
                // call instead of thrown.
                needToCallDisconnectedCallback = true;
                errorMessage = "Network failure!";
                return new List<CommandPair>();
            }
        }

        private void StartSendingSingleMessage()
        {
            CommandPair cmd = outgoingCommands.Dequeue();
            // The stream starts at offset 4, so the payload lands after the space kept for the
            // length prefix.
            MemoryStream ms = new MemoryStream(sendBuffer, 4, sendBuffer.Length - 4);
            BinaryWriter writer = new BinaryWriter(ms);
            writer.Write(cmd.Context);
            // Null Data is sent as type code -1, which matches the reader's case for frames
            // without payload.
            if (cmd.Data == null)
            {
                writer.Write((short)-1);
            }
            else
            {
                // The lookup uses the exact runtime type, so an unregistered command type throws
                // KeyNotFoundException, which UpdateInner catches.
                ushort typeCode = SerializationManager.SerializationTypes2TypeCodes[cmd.Data.GetType()];
                writer.Write(typeCode);
                cmd.Data.Serialize(writer, cmd.Context);
            }
            // Position counts payload bytes only. Example: context 32 with null Data writes 2+2
            // bytes, so sendLength is 4, the prefix is 04 00 00 00 and 8 bytes go out.
            sendLength = (int)ms.Position;
            // The prefix is written little-endian, one byte at a time.
            sendBuffer[0] = (byte)sendLength;
            sendBuffer[1] = (byte)(sendLength >> 8);
            sendBuffer[2] = (byte)(sendLength >> 16);
            sendBuffer[3] = (byte)(sendLength >> 24);
            SendChunk();
            // Any frame sent postpones the next keepalive.
            nextPingTime = DateTime.Now.AddMilliseconds(5500);
        }

        private void SendChunk()
        {
            netStream.Write(sendBuffer, 0, sendLength + 4);
        }

        /// <summary>
        /// Always takes the network path and starts an instance if needed, whatever the mode.
        /// </summary>
        public static List<CommandPair> Update()
        {
            return Instance.UpdateInner();
        }

        private byte[] ReadFromStream(NetworkStream ns, int len)
        {
            byte[] buffer = new byte[len];
            int total = 0;
            while (total < len)
            {
                // Read may return fewer bytes than asked for, so the loop runs until len bytes are
                // collected; zero means the peer closed the connection.
                int read = ns.Read(buffer, total, len - total);
                if (read == 0)
                {
                    needToCallDisconnectedCallback = true;
                    throw new Exception("Disconnected because of zero bytes received!");
                }
                total += read;
            }
            return buffer;
        }
    }
}
